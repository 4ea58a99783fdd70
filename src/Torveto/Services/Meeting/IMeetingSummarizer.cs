/*
 * Turns a full meeting transcript, optionally with a previous summary, into summary text.
 */
namespace Torveto.Services.Meeting;

public interface IMeetingSummarizer
{
    Task<string> SummarizeAsync(string fullTranscript, string? previousSummary, CancellationToken cancellationToken = default);
}
