using System.Text.Json.Serialization;

namespace Torveto.Services.Web;

/// <summary>网页看到的一条记录（snake_case JSON），由 LocalApi.ToPublic 生成。</summary>
public sealed class PublicItem
{
    /// <summary>
    /// Id and RecordId start empty rather than null, so JSON for an item always carries strings
    /// here even if they were never assigned.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
    [JsonPropertyName("record_id")] public string RecordId { get; set; } = string.Empty;
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("content")] public string? Content { get; set; }
    [JsonPropertyName("summary")] public string? Summary { get; set; }
    /// <summary>
    /// Tags and People start as empty lists, so an item with none serialises as [] unless something
    /// sets them to null.
    /// </summary>
    [JsonPropertyName("tags")] public List<string> Tags { get; set; } = new();
    [JsonPropertyName("people")] public List<string> People { get; set; } = new();
    [JsonPropertyName("event_date")] public string? EventDate { get; set; }
    [JsonPropertyName("todo")] public string? Todo { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("content_type")] public string? ContentType { get; set; }
    [JsonPropertyName("source_type")] public string? SourceType { get; set; }
    [JsonPropertyName("file_name")] public string? FileName { get; set; }
    [JsonPropertyName("stored_name")] public string? StoredName { get; set; }
    [JsonPropertyName("mime_type")] public string? MimeType { get; set; }
    [JsonPropertyName("file_url")] public string? FileUrl { get; set; }
    [JsonPropertyName("index_status")] public string? IndexStatus { get; set; }
    [JsonPropertyName("indexed_at")] public string? IndexedAt { get; set; }
    [JsonPropertyName("index_error")] public string? IndexError { get; set; }
    [JsonPropertyName("origin")] public string? Origin { get; set; }
    [JsonPropertyName("source_id")] public string? SourceId { get; set; }
    [JsonPropertyName("created_at")] public string? CreatedAt { get; set; }
    [JsonPropertyName("updated_at")] public string? UpdatedAt { get; set; }
}
