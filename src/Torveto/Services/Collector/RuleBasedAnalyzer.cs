/*
 * Classifies a collected message by counting category keywords in its subject and body. It also
 * extracts up to ten distinct values each for URLs, money amounts, time expressions and tracking
 * numbers. A verification-code pattern overrides the keyword category except for meeting-record
 * and Feishu messages, which fall back to Work when no keyword matched. The sender and the message
 * type are added as tags.
 */
using System.Text.RegularExpressions;
using Torveto.Models;

namespace Torveto.Services.Collector;

/// <summary>
/// Local rule-first analysis of collected messages.
/// </summary>
public class RuleBasedAnalyzer
{
    private static readonly Regex UrlRx = new("https?://[^\\s<>\"']+", RegexOptions.Compiled);
    private static readonly Regex MoneyRx = new("(?:¥|￥|RMB\\s?)\\s?\\d{1,3}(?:,\\d{3})*(?:\\.\\d+)?|(?:\\d{1,3}(?:,\\d{3})+|\\d+)(?:\\.\\d+)?\\s?元", RegexOptions.Compiled);
    private static readonly Regex TimeRx = new("\\d{4}[-/年]\\d{1,2}[-/月]\\d{1,2}[日号]?(?:\\s?\\d{1,2}[:：点]\\d{0,2})?|\\d{1,2}月\\d{1,2}[日号](?:\\s?\\d{1,2}[:：点]\\d{0,2})?|(?:明天|后天|今晚|下周[一二三四五六日天]?)\\s?\\d{0,2}[:：点]?\\d{0,2}", RegexOptions.Compiled);
    /// <summary>
    /// Requires 4 to 8 digits within eight non-digit characters after a code keyword. Only IsMatch
    /// is used, so the captured group is never read.
    /// </summary>
    private static readonly Regex CodeRx = new("(?:验证码|校验码|动态码|code)[^\\d]{0,8}(\\d{4,8})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Group 1 captures the 8 to 20 character alphanumeric number that Analyze extracts.
    /// </summary>
    private static readonly Regex TrackingRx = new("(?:运单号|快递单号|单号)[:：\\s]*([A-Za-z0-9]{8,20})", RegexOptions.Compiled);

    /// <summary>
    /// Categories are compared with a strict greater-than, so when scores tie the earlier category
    /// in this array keeps the win.
    /// </summary>
    private static readonly (MessageCategory Category, string[] Words)[] Rules =
    {
        (MessageCategory.Verification, new[] { "验证码", "校验码", "动态码", "verification code" }),
        (MessageCategory.Finance, new[] { "账单", "还款", "消费", "支付", "转账", "余额", "银行", "发票" }),
        (MessageCategory.Logistics, new[] { "快递", "取件", "运单", "派送", "航班", "高铁", "订单已发货" }),
        (MessageCategory.Schedule, new[] { "会议", "日程", "邀请", "meeting", "参会", "预约" }),
        (MessageCategory.Todo, new[] { "请于", "截止", "待办", "记得", "务必", "麻烦", "deadline", "todo" }),
        (MessageCategory.Promotion, new[] { "退订", "优惠", "限时", "折扣", "回复TD", "促销" })
    };

    public AnalysisResult Analyze(CollectedMessage message)
    {
        // Subject and body are joined, so keywords in either one count.
        string text = message.Subject + "\n" + message.Body;
        var result = new AnalysisResult { Category = MessageCategory.Uncategorized, Confidence = 0.3 };
        int bestScore = 0;
        foreach ((MessageCategory category, string[] words) in Rules)
        {
            // The score counts distinct keywords present, not occurrences. Confidence is 0.5 plus
            // 0.15 per keyword, so 1 keyword gives 0.65 and 3 or more reach the 0.95 cap.
            int score = words.Count(w => text.Contains(w, StringComparison.OrdinalIgnoreCase));
            if (score > bestScore)
            {
                bestScore = score;
                result.Category = category;
                result.Confidence = Math.Min(0.5 + 0.15 * score, 0.95);
            }
        }
        // The Work fallback keeps the initial 0.3 confidence.
        if (result.Category == MessageCategory.Uncategorized && message.Type is MessageType.MeetingRecord or MessageType.Feishu)
            result.Category = MessageCategory.Work;

        Add(result, "url", UrlRx.Matches(text).Select(m => m.Value));
        Add(result, "money", MoneyRx.Matches(text).Select(m => m.Value));
        // Matches are trimmed, and anything one character long or shorter is dropped.
        Add(result, "time", TimeRx.Matches(text).Select(m => m.Value.Trim()).Where(v => v.Length > 1));
        Add(result, "tracking", TrackingRx.Matches(text).Select(m => m.Groups[1].Value));
        // 会议纪要/飞书是工作消息：提到 code 加数字不当验证码
        if (CodeRx.IsMatch(text) && message.Type is not (MessageType.MeetingRecord or MessageType.Feishu)) result.Category = MessageCategory.Verification;

        if (!string.IsNullOrEmpty(message.From)) result.Tags.Add(message.From);
        result.Tags.Add(message.Type.ToString());
        return result;
    }

    private static void Add(AnalysisResult r, string key, IEnumerable<string> values)
    {
        // Distinct runs before Take, so these are the first ten unique values in match order. The
        // key is omitted entirely when there are none.
        var arr = values.Distinct().Take(10).ToList();
        if (arr.Count > 0) r.Entities[key] = arr;
    }
}
