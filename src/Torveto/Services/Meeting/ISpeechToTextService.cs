/*
 * Speech-to-text contracts: one-shot transcription of WAV bytes in a given language, a source that
 * raises PCM chunk events, and a session-level streaming recognizer.
 */
namespace Torveto.Services.Meeting;

public interface ISpeechToTextService
{
    Task<string> TranscribeAsync(byte[] wavAudio, string language, CancellationToken cancellationToken = default);
}

/// <summary>流式输出音频（16kHz PCM16 单声道）的采集端。</summary>
public interface IStreamingAudioSource
{
    event Action<byte[]> PcmChunkReady;
}

/// <summary>
/// 会话级流式 STT：常驻连接，推送部分文本与断句。
/// </summary>
public interface IStreamingSpeechToText : IAsyncDisposable
{
    event Action<string> PartialText;
    event Action<TranscriptSegment> SentenceFinalized;
    event Action<Exception> Error;

    Task StartAsync(string language, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns nothing; recognized text comes back only through the PartialText and
    /// SentenceFinalized events.
    /// </summary>
    void Push(byte[] pcm);
    Task StopAsync(CancellationToken cancellationToken = default);
}
