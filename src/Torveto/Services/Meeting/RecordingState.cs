/*
 * Recorder lifecycle: idle, actively recording, or partway through stopping.
 */
namespace Torveto.Services.Meeting;

public enum RecordingState
{
    Idle,
    Recording,
    Stopping
}
