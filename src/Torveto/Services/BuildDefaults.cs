/*
 * Compile-time constants for the default endpoint base address and the default chat, embedding and
 * speech-to-text model names, used as built-in configuration.
 */
namespace Torveto.Services;

/// <summary>
/// 构建期注入的默认凭据与模型配置,装出来自带"内置"配置,终端用户零配置。
/// 公共基线里 ApiKey 为空。
/// </summary>
public static class BuildDefaults
{
    // 默认值指向 DashScope 兼容模式接口。
    public const string ApiKey = "";
    public const string BaseUrl = "https://ws-your-workspace-id.cn-beijing.maas.aliyuncs.com/compatible-mode/v1";
    public const string Model = "qwen3.8-omni-flash";
    public const string EmbeddingModel = "qwen3.7-text-embedding";
    public const string SttModel = "qwen-audio-3.1-asr-flash-message";
}
