/*
 * Holds the app-wide settings that are read from and written to a JSON file in the data directory.
 * Load returns a deserialized instance or a fresh one, so any key missing from the file keeps its
 * property's initializer value. Save writes the whole object back through a temporary file. The
 * JsonIgnore properties work out effective values on every read and are never stored.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Torveto.Services;

namespace Torveto.Config;

/// <summary>
/// 全局设置：存放在数据目录的 config.json，键名即属性名。
/// 缺省值来自 <see cref="BuildDefaults"/>，终端用户不必配置就能用。
/// </summary>
public sealed class AppConfig
{
    public const string FileName = "config.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    // -------- AI（OpenAI 兼容接口） --------
    public string BaseUrl { get; set; } = BuildDefaults.BaseUrl;
    public string ApiKey { get; set; } = BuildDefaults.ApiKey;
    public string Model { get; set; } = BuildDefaults.Model;
    public string EmbeddingModel { get; set; } = BuildDefaults.EmbeddingModel;

    /// <summary>AI 请求走拾遗服务端中转（Bearer 用登录 token），不用本机 ApiKey。</summary>
    public bool AiUseProxy { get; set; }

    /// <summary>中转地址；为空时用账号服务器下的 /api/ai/v1。</summary>
    public string AiProxyBaseUrl { get; set; } = string.Empty;

    /// <summary>流式语音转写 WebSocket 地址（直连）。</summary>
    public string AsrWebSocketUrl { get; set; } = "wss://dashscope.aliyuncs.com/api-ws/v1/inference";

    /// <summary>流式语音转写 WebSocket 地址（服务端中转）。</summary>
    public string AsrProxyWebSocketUrl { get; set; } = string.Empty;

    // -------- 账号与同步 --------
    public string AuthServerUrl { get; set; } = string.Empty;
    public bool SyncEnabled { get; set; } = true;
    /// <summary>
    /// Neither interval is range-checked here, so zero or negative values are stored and loaded as
    /// given.
    /// </summary>
    public int SyncIntervalMinutes { get; set; } = 5;

    // -------- 提醒、整理、主动聊天 --------
    public bool ReminderEnabled { get; set; } = true;
    public int ReminderIntervalMinutes { get; set; } = 30;
    public bool AutoTidy { get; set; } = true;
    public bool ProactiveChat { get; set; } = true;

    // -------- 采集 --------
    public bool AutoCollect { get; set; }
    public int CollectIntervalMinutes { get; set; } = 10;
    public string MeetingFolder { get; set; } = string.Empty;
    public string MeetingPattern { get; set; } = "*.txt";
    public bool MeetingRecursive { get; set; }
    public string SmsFolder { get; set; } = string.Empty;
    public bool SmsDeleteAfterProcess { get; set; }

    // -------- 会议记录 --------
    public int MeetingSampleRate { get; set; } = 16000;
    public int MeetingSegmentSeconds { get; set; } = 20;
    public int MeetingSummarizeEvery { get; set; } = 2;
    public string MeetingLanguage { get; set; } = "zh";
    public string MeetingSttModel { get; set; } = BuildDefaults.SttModel;
    public int MicrophoneDeviceNumber { get; set; } = -1;

    // -------- 灵动岛 --------
    public bool IslandEnabled { get; set; }
    public bool IslandAutoStart { get; set; }
    public string IslandPath { get; set; } = string.Empty;

    // -------- 邮件（Resend） --------
    public string ResendApiKey { get; set; } = string.Empty;
    public string ResendFrom { get; set; } = string.Empty;

    /// <summary>配置里的 ResendApiKey；为空时取环境变量 RESEND_API_KEY。</summary>
    [JsonIgnore]
    public string EffectiveResendApiKey => string.IsNullOrWhiteSpace(ResendApiKey)
        ? Environment.GetEnvironmentVariable("RESEND_API_KEY") ?? string.Empty
        : ResendApiKey.Trim();

    /// <summary>中转地址（去掉末尾斜杠）。</summary>
    [JsonIgnore]
    public string NormalizedAiProxyBaseUrl => string.IsNullOrWhiteSpace(AiProxyBaseUrl)
        ? (string.IsNullOrWhiteSpace(AuthServerUrl) ? string.Empty : AuthServerUrl.Trim().TrimEnd('/') + "/api/ai/v1")
        : AiProxyBaseUrl.Trim().TrimEnd('/');

    /// <summary>AI 可用：中转模式有中转地址即可；直连要有接口地址和 Key。</summary>
    [JsonIgnore]
    public bool AiEnabled => AiUseProxy
        ? NormalizedAiProxyBaseUrl.Length > 0
        : !string.IsNullOrWhiteSpace(BaseUrl) && !string.IsNullOrWhiteSpace(ApiKey);

    /// <summary>读数据目录下的 config.json；文件不存在或读不了时返回缺省设置。</summary>
    public static AppConfig Load(string dataDir)
    {
        // Only I/O, JSON and access errors are swallowed; any other exception type reaches the
        // caller. A file holding the literal null deserializes to null and also yields defaults.
        try
        {
            string path = Path.Combine(dataDir, FileName);
            if (File.Exists(path))
                return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path), JsonOptions) ?? new AppConfig();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        return new AppConfig();
    }

    /// <summary>写回数据目录下的 config.json（先写临时文件再替换）。</summary>
    public void Save(string dataDir)
    {
        // Creating the directory first lets a save succeed before the data directory exists.
        // config.json is replaced by a move rather than rewritten in place, so an interrupted
        // write leaves the old file intact. UTF-8 is written without a byte-order mark, and write
        // or move failures are not caught.
        Directory.CreateDirectory(dataDir);
        string path = Path.Combine(dataDir, FileName);
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOptions), new System.Text.UTF8Encoding(false));
        File.Move(tmp, path, overwrite: true);
    }
}
