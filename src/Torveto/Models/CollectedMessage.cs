/*
 * Defines the shared shape of a collected message, with source identity, sender and recipient,
 * text, timestamps, attachments, tags, extracted entities, category, processing status and
 * free-form metadata. It also defines the category, confidence, tags and entities result of
 * analysing one message. The JsonPropertyName attributes fix each JSON key to the property name
 * whatever naming policy the serializer uses.
 */
using System.Text.Json.Serialization;

namespace Torveto.Models;

/// <summary>
/// Canonical message record produced by any collector (Outlook / OA / Feishu / booking services...).
/// A collector's only job is to emit one of these; everything downstream does not care where it came from.
/// </summary>
public class CollectedMessage
{
    /// <summary>
    /// Each new instance gets its own 32-character hex GUID with no hyphens. This id is separate
    /// from SourceId, which holds the originating system's identifier.
    /// </summary>
    [JsonPropertyName("Id")] public string Id { get; set; } = Guid.NewGuid().ToString("N");
    [JsonPropertyName("Source")] public string Source { get; set; } = string.Empty;
    [JsonPropertyName("SourceId")] public string SourceId { get; set; } = string.Empty;
    [JsonPropertyName("Type")] public MessageType Type { get; set; }
    [JsonPropertyName("From")] public string? From { get; set; }
    [JsonPropertyName("To")] public string? To { get; set; }
    [JsonPropertyName("Subject")] public string Subject { get; set; } = string.Empty;
    [JsonPropertyName("Body")] public string Body { get; set; } = string.Empty;
    [JsonPropertyName("OccurredAt")] public DateTimeOffset OccurredAt { get; set; }
    /// <summary>
    /// Defaults to the UTC time of object creation. OccurredAt has no default and stays at
    /// DateTimeOffset's default value unless a collector sets it.
    /// </summary>
    [JsonPropertyName("CollectedAt")] public DateTimeOffset CollectedAt { get; set; } = DateTimeOffset.UtcNow;
    [JsonPropertyName("Attachments")] public List<string> Attachments { get; set; } = new();
    [JsonPropertyName("Tags")] public List<string> Tags { get; set; } = new();
    [JsonPropertyName("Entities")] public Dictionary<string, List<string>> Entities { get; set; } = new();
    [JsonPropertyName("Category")] public MessageCategory Category { get; set; }
    [JsonPropertyName("Status")] public MessageStatus Status { get; set; }
    [JsonPropertyName("Metadata")] public Dictionary<string, string> Metadata { get; set; } = new();
}

public class AnalysisResult
{
    public MessageCategory Category { get; set; }
    /// <summary>
    /// A score that goes with Category. Nothing here limits its range.
    /// </summary>
    public double Confidence { get; set; }
    public List<string> Tags { get; set; } = new();
    public Dictionary<string, List<string>> Entities { get; set; } = new();
}
