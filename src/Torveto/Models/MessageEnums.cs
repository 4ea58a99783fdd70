using System.Text.Json.Serialization;

namespace Torveto.Models;

/// <summary>
/// Serialized by name, so renaming a member changes the stored and sent value.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MessageType
{
    Email = 0,
    MeetingRecord = 1,
    SMS = 2,
    WeChat = 3,
    Feishu = 4
}

/// <summary>
/// This enum has no string converter and serializes as a number, so these explicit values must stay
/// fixed.
/// </summary>
public enum MessageStatus
{
    Collected = 0,    // 已收集,未生成基础提炼
    Uploaded = 1,     // 已生成基础提炼
    Failed = 2        // 基础提炼生成失败
}

/// <summary>
/// 时序记忆分类：用于剪贴板「按分类粒度检测」与检索层。
/// 标签由模型判定（ClassifyTemporalCategory），代码只做枚举解析与短期归并。
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MessageCategory
{
    /// <summary>
    /// Later members are numbered implicitly, so inserting one shifts the numbers of all that
    /// follow.
    /// </summary>
    Uncategorized = 0,
    Todo,         // 待办/TODO：我的任务、几点前交
    Schedule,     // 时间安排/行程：几号几点、出差、会议时间
    Verification, // 验证码
    Finance,      // 金融/支付/账单额度
    Logistics,    // 物流取件
    Work,         // 工作往来
    Personal,     // 个人随手记
    Promotion     // 广告/推广（常规过滤）
}
