/*
 * Holds the meeting-recording settings. From builds them from the app config: it clamps the
 * segment length to 5–120 seconds and the summary interval to 1–20 segments. It falls back to "zh"
 * and the build-default model when those config values are blank.
 */
namespace Torveto.Services.Meeting;

/// <summary>
/// 会议记录功能配置。
/// </summary>
public sealed class MeetingSettings
{
    /// <summary>从统一配置构建会议记录配置。</summary>
    public static MeetingSettings From(Torveto.Config.AppConfig config, string dataDir)
    {
        // For example, a configured segment length of 300 becomes 120 and 0 becomes 5. The sample
        // rate and device number are copied unchanged.
        return new MeetingSettings
        {
            SampleRate = config.MeetingSampleRate,
            SegmentDurationSeconds = Math.Clamp(config.MeetingSegmentSeconds, 5, 120),
            SummarizeEverySegments = Math.Clamp(config.MeetingSummarizeEvery, 1, 20),
            MicrophoneDeviceNumber = config.MicrophoneDeviceNumber,
            Language = string.IsNullOrWhiteSpace(config.MeetingLanguage) ? "zh" : config.MeetingLanguage,
            SttModel = string.IsNullOrWhiteSpace(config.MeetingSttModel)
                ? BuildDefaults.SttModel
                : config.MeetingSttModel
        };
    }

    /// <summary>音频采样率（Hz）。</summary>
    public int SampleRate { get; init; } = 16000;

    /// <summary>一个片段的录音时长（秒）。</summary>
    public int SegmentDurationSeconds { get; init; } = 20;

    /// <summary>每隔几个片段触发一次 LLM 总结。</summary>
    public int SummarizeEverySegments { get; init; } = 2;

    /// <summary>麦克风设备编号（-1 = 系统默认）。</summary>
    public int MicrophoneDeviceNumber { get; init; } = -1;

    /// <summary>语言偏好（传给 ASR）。</summary>
    public string Language { get; init; } = "zh";

    /// <summary>ASR 模型名。</summary>
    public string SttModel { get; init; } = BuildDefaults.SttModel;
}
