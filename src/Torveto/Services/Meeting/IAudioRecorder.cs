/*
 * A disposable recorder: start begins capture, segments and errors arrive through events, and stop
 * returns an audio segment.
 */
namespace Torveto.Services.Meeting;

public interface IAudioRecorder : IDisposable
{
    bool IsRecording { get; }
    event EventHandler<AudioSegment> SegmentReady;
    event EventHandler<Exception> RecordingError;
    Task StartAsync(CancellationToken cancellationToken = default);
    Task<AudioSegment> StopAsync();
}
