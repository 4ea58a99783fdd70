/*
 * Holds one captured chunk of audio as WAV bytes, with its index, start time and length in
 * seconds.
 */
namespace Torveto.Services.Meeting;

/// <summary>一段由麦克风采集到的音频（通常 ~20 秒）。</summary>
public class AudioSegment
{
    public int SegmentIndex { get; set; }
    public byte[] WavBytes { get; set; } = Array.Empty<byte>();
    public double DurationSeconds { get; set; }
    public DateTimeOffset StartTime { get; set; }
}
