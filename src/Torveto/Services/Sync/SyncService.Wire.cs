/*
 * Defines the shapes exchanged in one sync round trip. The request carries one pull cursor per
 * data kind plus the local changes to push. The response carries changes after those cursors
 * together with advanced cursors. Deleted records and relations travel as tombstones (Deleted plus
 * DeletedAt) rather than being dropped, and ToWireRelation maps a local relation onto its wire
 * shape.
 */
using System;
using System.Collections.Generic;
using Torveto.Models;

namespace Torveto.Services.Sync
{
    /// <summary>
    /// 同步协议的线上数据（POST {AuthServerUrl}/api/sync 的请求与响应）。
    /// JsonOpts 不设命名策略，键名就是这里的属性名。
    /// </summary>
    public sealed partial class SyncService
    {
        /// <summary>一轮同步请求：各类数据的拉取游标 + 本机待推的改动。</summary>
        public sealed class WireRequest
        {
            /// <summary>
            /// There are five independent cursors, one per kind of data, and a new request starts
            /// them all at 0 unless they are set.
            /// </summary>
            public long SinceSeqItems { get; set; }
            public long SinceSeqChat { get; set; }
            public long SinceSeqFiles { get; set; }
            public long SinceSeqProfile { get; set; }
            public long SinceSeqRelations { get; set; }
            /// <summary>
            /// The lists start empty rather than null, so a request with nothing to push still
            /// serializes empty arrays. Profile stays null unless assigned.
            /// </summary>
            public List<WireItem> Items { get; set; } = new();
            public List<WireChat> Chat { get; set; } = new();
            public List<WireFile> Files { get; set; } = new();
            public List<WireRelation> Relations { get; set; } = new();
            public WireProfile? Profile { get; set; }
        }

        /// <summary>服务器应答：别的设备在游标之后推上来的改动 + 新游标；More 表示还有没发完的。</summary>
        public sealed class WireResponse
        {
            /// <summary>
            /// Unlike in the request, these are nullable: a cursor key the server leaves out
            /// deserializes as null, so it can be told apart from an explicit 0.
            /// </summary>
            public long? SinceSeqItems { get; set; }
            public long? SinceSeqChat { get; set; }
            public long? SinceSeqFiles { get; set; }
            public long? SinceSeqProfile { get; set; }
            public long? SinceSeqRelations { get; set; }
            public bool More { get; set; }
            /// <summary>
            /// A list whose key is absent is null, not empty, so readers must check for null before
            /// iterating.
            /// </summary>
            public List<WireItem>? Items { get; set; }
            public List<WireChat>? Chat { get; set; }
            public List<WireFile>? Files { get; set; }
            public List<WireRelation>? Relations { get; set; }
            public WireProfile? Profile { get; set; }
        }

        /// <summary>一条记录；Deleted 为真时是墓碑。</summary>
        public sealed class WireItem
        {
            public string Id { get; set; } = string.Empty;
            public string? Title { get; set; }
            public string? Content { get; set; }
            public string? Summary { get; set; }
            public List<string>? Tags { get; set; }
            public List<string>? People { get; set; }
            public string? EventDate { get; set; }
            public string? Todo { get; set; }
            public string? FileName { get; set; }
            public string? StoredName { get; set; }
            public string? MimeType { get; set; }
            public string? Status { get; set; }
            public string? Origin { get; set; }
            public string? SourceId { get; set; }
            public DateTime? CreatedAt { get; set; }
            public DateTime? UpdatedAt { get; set; }
            /// <summary>
            /// A tombstone still carries its Id, and its other fields are nullable and need not be
            /// filled.
            /// </summary>
            public bool Deleted { get; set; }
            public DateTime? DeletedAt { get; set; }
        }

        /// <summary>附件：Id 是本机 uploads 下的文件名，内容 Base64。</summary>
        public sealed class WireFile
        {
            public string Id { get; set; } = string.Empty;
            public string? MimeType { get; set; }
            /// <summary>
            /// The whole file content is inlined as Base64, so the JSON grows by about a third over
            /// the file size.
            /// </summary>
            public string? DataBase64 { get; set; }
            public DateTime? UpdatedAt { get; set; }
        }

        public sealed class WireChat
        {
            public string Id { get; set; } = string.Empty;
            public string Role { get; set; } = string.Empty;
            public string? Content { get; set; }
            public DateTime? CreatedAt { get; set; }
        }

        public sealed class WireProfile
        {
            public string? Email { get; set; }
            public string? DisplayName { get; set; }
            public DateTime? UpdatedAt { get; set; }
        }

        public sealed class WireRelation
        {
            /// <summary>
            /// A relation is keyed by RelationId and points at two record Ids by string; ProjectId
            /// and EventId are optional.
            /// </summary>
            public string RelationId { get; set; } = string.Empty;
            public string FromRecordId { get; set; } = string.Empty;
            public string ToRecordId { get; set; } = string.Empty;
            public string RelationType { get; set; } = string.Empty;
            public string? ProjectId { get; set; }
            public string? EventId { get; set; }
            public DateTime? CreatedAt { get; set; }
            public DateTime? UpdatedAt { get; set; }
            /// <summary>
            /// ToWireRelation sets Deleted exactly when the local DeletedAt is non-null and sends
            /// DeletedAt too, so for relations built that way the flag and the timestamp agree.
            /// </summary>
            public bool Deleted { get; set; }
            public DateTime? DeletedAt { get; set; }
        }

        /// <summary>ToRelation 的反向：本机关系 → 线上数据。</summary>
        private static WireRelation ToWireRelation(RecordRelation r) => new WireRelation
        {
            RelationId = r.RelationId,
            FromRecordId = r.FromRecordId,
            ToRecordId = r.ToRecordId,
            RelationType = r.RelationType,
            ProjectId = r.ProjectId,
            EventId = r.EventId,
            CreatedAt = r.CreatedAt,
            UpdatedAt = r.UpdatedAt,
            Deleted = r.DeletedAt != null,
            DeletedAt = r.DeletedAt
        };
    }
}
