/*
 * Defines the shared Item record, a generic relation record between two items, and the fixed set
 * of relation type strings. When explicit values are blank, Item derives its content kind from the
 * MIME type or file presence, and its source kind from the origin text. It also builds one search
 * text from its fields and converts string lists to and from JSON for storage.
 * RelationTypes.IsValid checks a type string against the five constants it declares.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torveto.Models
{
    /// <summary>
    /// Shared core record. Every producer writes here first; project/event/agent use relations instead of item types.
    /// </summary>
    public class Item
    {
        public string Id { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;
        public string Summary { get; set; } = string.Empty;
        public List<string> Tags { get; set; } = new();
        public List<string> People { get; set; } = new();
        /// <summary>Extracted deadline when available. Do not infer a date when there is no explicit time expression.</summary>
        public string? EventDate { get; set; }
        /// <summary>Normalized todo extracted from the saved text. Null unless a task was explicitly detected.</summary>
        public string? Todo { get; set; }

        public string? FileName { get; set; }
        public string? StoredName { get; set; }
        public string? MimeType { get; set; }
        public string? ContentType { get; set; }
        public string? SourceType { get; set; }
        public string Status { get; set; } = "ready";
        public DateTime? IndexedAt { get; set; }
        public string IndexStatus { get; set; } = "pending";
        public string? IndexError { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string? Origin { get; set; }
        public string? SourceId { get; set; }
        public string? UserId { get; set; }
        /// <summary>
        /// True only when StoredName is non-empty, so an item with a FileName but no StoredName
        /// still counts as having no file.
        /// </summary>
        public bool HasFile => !string.IsNullOrEmpty(StoredName);

        /// <summary>
        /// An explicit ContentType always wins. Otherwise the MIME prefix is matched
        /// case-insensitively, then HasFile decides between "file" and "text". Example: with
        /// ContentType null and MimeType "IMAGE/png" the result is "image". With MimeType
        /// "application/pdf" and StoredName set, the result is "file".
        /// </summary>
        public string ResolveContentType()
        {
            if (!string.IsNullOrWhiteSpace(ContentType)) return ContentType!;
            if (!string.IsNullOrWhiteSpace(MimeType) && MimeType!.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) return "image";
            if (!string.IsNullOrWhiteSpace(MimeType) && MimeType!.StartsWith("audio/", StringComparison.OrdinalIgnoreCase)) return "audio";
            return HasFile ? "file" : "text";
        }

        /// <summary>
        /// "Meeting" is tested before "Watch", so an origin containing both maps to "meeting". Any
        /// other non-blank origin becomes "collector", and no origin at all becomes "manual".
        /// </summary>
        public string ResolveSourceType()
        {
            if (!string.IsNullOrWhiteSpace(SourceType)) return SourceType!;
            if (!string.IsNullOrWhiteSpace(Origin) && Origin!.Contains("Meeting", StringComparison.OrdinalIgnoreCase)) return "meeting";
            if (!string.IsNullOrWhiteSpace(Origin) && Origin!.Contains("Watch", StringComparison.OrdinalIgnoreCase)) return "watch";
            if (!string.IsNullOrWhiteSpace(Origin)) return "collector";
            return "manual";
        }

        // List[string] ⇄ JSON. If properties eventually become strongly-typed DTOs, this is the only place to change.
        private static readonly JsonSerializerOptions ListJson = new()
        {
            // Chinese text should remain readable in the SQLite inspector instead of JSON Unicode escapes.
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        /// <summary>
        /// ToLocalTime treats an Unspecified-kind value as UTC and leaves a Local-kind value
        /// unchanged, so this assumes CreatedAt is stored as UTC or Unspecified.
        /// </summary>
        public DateTime CreatedAtLocal => CreatedAt.ToLocalTime();

        public string SearchText
        {
            get
            {
                var tags = Tags.Count > 0 ? string.Join(" ", Tags) : string.Empty;
                // Title is listed twice, so it appears twice in the joined text. Blank parts are
                // removed before joining with newlines, which avoids empty lines.
                string[] parts = { Title, Title, Summary, Content, tags, Todo ?? string.Empty };
                return string.Join("\n", parts.Where(p => !string.IsNullOrWhiteSpace(p))).Trim();
            }
        }

        /// <summary>
        /// Blank input, malformed JSON and non-array JSON all return an empty list instead of
        /// throwing. A JSON null literal also yields an empty list through the ?? fallback.
        /// </summary>
        public static List<string> ParseJsonList(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return new List<string>();
            try
            {
                return JsonSerializer.Deserialize<List<string>>(raw!) ?? new List<string>();
            }
            catch (JsonException)
            {
                return new List<string>();
            }
        }
        /// <summary>
        /// Blank entries are dropped before serializing, so a list read back through ParseJsonList
        /// can be shorter than the one originally passed in. ListJson keeps non-ASCII characters
        /// unescaped.
        /// </summary>
        public static string ToJsonList(IEnumerable<string> values) =>
            JsonSerializer.Serialize(values.Where(v => !string.IsNullOrWhiteSpace(v)).ToList(), ListJson);
    }

    /// <summary>
    /// Generic relation between two Items. Business meaning belongs in RelationType, not in Source.
    /// </summary>
    public class RecordRelation
    {
        public string RelationId { get; set; } = string.Empty;
        public string FromRecordId { get; set; } = string.Empty;
        public string ToRecordId { get; set; } = string.Empty;
        /// <summary>
        /// The default equals RelationTypes.RelatedTo. Nothing in this class checks the value
        /// against RelationTypes.
        /// </summary>
        public string RelationType { get; set; } = "related_to";
        public string? UserId { get; set; }
        public string? ProjectId { get; set; }
        public string? EventId { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public DateTime? DeletedAt { get; set; }
    }

    /// <summary>Behavioral contract for common relationship types.</summary>
    public static class RelationTypes
    {
        public const string RelatedTo = "related_to";
        public const string DerivedFrom = "derived_from";
        public const string Continues = "continues";
        public const string Contradicts = "contradicts";
        public const string BelongsTo = "belongs_to";

        public static readonly string[] All =
        {
            RelatedTo, DerivedFrom, Continues, Contradicts, BelongsTo
        };

        /// <summary>
        /// Matching is exact and case-sensitive against All, so "Related_To" is rejected. Null or
        /// blank input returns false.
        /// </summary>
        public static bool IsValid(string? value) =>
            !string.IsNullOrWhiteSpace(value) && All.Contains(value);
    }
}
