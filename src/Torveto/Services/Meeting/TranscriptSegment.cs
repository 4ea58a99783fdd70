/*
 * Two plain data holders with no logic: one transcribed piece, including how long its
 * transcription took, and a summary object that gathers the processed count, the joined transcript
 * and the generated text.
 */
namespace Torveto.Services.Meeting;

/// <summary>ASR 转写结果片段。</summary>
public class TranscriptSegment
{
    /// <summary>片段序号（与音频段一一对应）。</summary>
    public int SegmentIndex { get; set; }

    /// <summary>转写文本。</summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>该片段开始时间。</summary>
    public DateTimeOffset StartTime { get; set; }

    /// <summary>该片段时长（秒）。</summary>
    public double DurationSeconds { get; set; }

    /// <summary>转写延迟（ms）。</summary>
    public long TranscriptionLatencyMs { get; set; }
}

/// <summary>会议总结结果。</summary>
public class MeetingSummary
{
    /// <summary>已处理的片段数。</summary>
    public int ProcessedSegments { get; set; }

    /// <summary>全量转写文本（所有片段拼接）。</summary>
    public string FullTranscript { get; set; } = string.Empty;

    /// <summary>AI 生成的会议总结。</summary>
    public string Summary { get; set; } = string.Empty;

    /// <summary>
    /// Set to the local clock time when the object is constructed, so it keeps that value unless a
    /// caller overwrites it.
    /// </summary>
    public DateTimeOffset GeneratedAt { get; set; } = DateTimeOffset.Now;

    /// <summary>是否为最终总结（会议结束时生成）。</summary>
    public bool IsFinal { get; set; }
}
