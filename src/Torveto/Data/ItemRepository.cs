/*
 * Stores and queries items in a SQLite items table, one user scope at a time: Uid is read on each
 * call, and every read, count, search and delete, plus most updates, binds it as the user_id
 * filter. Each method that reaches the database opens its own connection through Db.Open and
 * disposes it before returning. Rows are turned into items by Read, while the three insert paths
 * share Bind and one column list; the search methods return only ids, which GetByIds turns into
 * ready items. Writes that change content set index_status to outdated or pending,
 * UpdateIndexStatus records indexing results, and ResetStaleIndexing returns interrupted
 * processing rows to pending.
 */
using Microsoft.Data.Sqlite;
using Torveto.Models;

namespace Torveto.Data;

/// <summary>
/// Keeps no open connection or cache; the only state is ScopeUserId, so one instance serves one
/// user scope at a time and changing the property redirects every later call.
/// </summary>
public class ItemRepository
{
    public const string TodoFilter = "待办";

    /// <summary>当前作用域用户 id；null 时回落到空字符串。</summary>
    public string? ScopeUserId { get; set; }
    /// <summary>
    /// Scoped queries bind this value as $u; with no scope set they compare user_id against the
    /// empty string rather than dropping the user filter.
    /// </summary>
    private string Uid => ScopeUserId ?? string.Empty;

    /// <summary>
    /// Maps the current reader row by column name, so it works for any SELECT * over items or i.*
    /// in a join regardless of column order. Nullable text columns become null, except content and
    /// summary, which become empty strings, and index_status, which defaults to pending. Tags and
    /// people are JSON lists decoded by Item.ParseJsonList. created_at and updated_at are parsed
    /// with RoundtripKind, so an ISO string ending in Z keeps DateTimeKind.Utc, while indexed_at
    /// goes through Db.ParseUtc.
    /// </summary>
    private static Item Read(SqliteDataReader r) => new()
    {
        Id          = r.GetString(r.GetOrdinal("id")),
        Title       = r.GetString(r.GetOrdinal("title")),
        Content     = r.IsDBNull(r.GetOrdinal("content")) ? string.Empty : r.GetString(r.GetOrdinal("content")),
        Summary     = r.IsDBNull(r.GetOrdinal("summary")) ? string.Empty : r.GetString(r.GetOrdinal("summary")),
        Tags        = Item.ParseJsonList(r.IsDBNull(r.GetOrdinal("tags"))       ? null : r.GetString(r.GetOrdinal("tags"))),
        People      = Item.ParseJsonList(r.IsDBNull(r.GetOrdinal("people"))     ? null : r.GetString(r.GetOrdinal("people"))),
        EventDate   = r.IsDBNull(r.GetOrdinal("event_date"))   ? null : r.GetString(r.GetOrdinal("event_date")),
        Todo        = r.IsDBNull(r.GetOrdinal("todo"))         ? null : r.GetString(r.GetOrdinal("todo")),
        FileName    = r.IsDBNull(r.GetOrdinal("file_name"))    ? null : r.GetString(r.GetOrdinal("file_name")),
        StoredName  = r.IsDBNull(r.GetOrdinal("stored_name"))  ? null : r.GetString(r.GetOrdinal("stored_name")),
        MimeType    = r.IsDBNull(r.GetOrdinal("mime_type"))    ? null : r.GetString(r.GetOrdinal("mime_type")),
        Status      = r.GetString(r.GetOrdinal("status")),
        ContentType = r.IsDBNull(r.GetOrdinal("content_type")) ? null : r.GetString(r.GetOrdinal("content_type")),
        SourceType  = r.IsDBNull(r.GetOrdinal("source_type"))  ? null : r.GetString(r.GetOrdinal("source_type")),
        IndexStatus = r.IsDBNull(r.GetOrdinal("index_status")) ? "pending" : r.GetString(r.GetOrdinal("index_status")),
        IndexedAt   = r.IsDBNull(r.GetOrdinal("indexed_at"))   ? null : Db.ParseUtc(r.GetString(r.GetOrdinal("indexed_at"))),
        IndexError  = r.IsDBNull(r.GetOrdinal("index_error"))  ? null : r.GetString(r.GetOrdinal("index_error")),
        CreatedAt   = DateTime.Parse(r.GetString(r.GetOrdinal("created_at")), null, System.Globalization.DateTimeStyles.RoundtripKind),
        UpdatedAt   = DateTime.Parse(r.GetString(r.GetOrdinal("updated_at")), null, System.Globalization.DateTimeStyles.RoundtripKind),
        Origin      = r.IsDBNull(r.GetOrdinal("origin"))    ? null : r.GetString(r.GetOrdinal("origin")),
        SourceId    = r.IsDBNull(r.GetOrdinal("source_id"))  ? null : r.GetString(r.GetOrdinal("source_id")),
        UserId      = r.IsDBNull(r.GetOrdinal("user_id"))    ? null : r.GetString(r.GetOrdinal("user_id")),
    };

    // ===== Origin-based queries =====

    public List<Item> ListByOrigin(string origin, int limit = 50)
    {
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        // Newest first for the scoped user and one origin value. Limit is clamped to 1..500, so 0
        // returns at most one row and 1000 returns at most 500.
        cmd.CommandText = "SELECT * FROM items WHERE user_id=$u AND origin=$o ORDER BY created_at DESC LIMIT $l";
        cmd.Parameters.AddWithValue("$u", Uid);
        cmd.Parameters.AddWithValue("$o", origin);
        cmd.Parameters.AddWithValue("$l", Math.Clamp(limit, 1, 500));
        var list = new List<Item>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(Read(r));
        return list;
    }

    /// <summary>
    /// Deduplicates by source_id within the user scope: a match is updated in place, and anything
    /// else goes to Insert. Without a SourceId there is nothing to match, so the item is inserted.
    /// </summary>
    public void UpsertBySource(Item item)
    {
        // Fills UserId only when the caller left it null; an explicit UserId on the item is kept
        // for the insert path.
        item.UserId ??= ScopeUserId;
        using var conn = Db.Open();
        // Check if a message with this source_id already exists — update it
        if (!string.IsNullOrEmpty(item.SourceId))
        {
            using var check = conn.CreateCommand();
            check.CommandText = "SELECT id FROM items WHERE source_id=$s AND user_id=$u LIMIT 1";
            check.Parameters.AddWithValue("$s", item.SourceId);
            check.Parameters.AddWithValue("$u", Uid);
            // ExecuteScalar yields the first column of the first row, or null when no row matches,
            // so existing holds the id of the earlier copy.
            var existing = check.ExecuteScalar() as string;
            if (existing != null)
            {
                using var upd = conn.CreateCommand();
                upd.CommandText = "UPDATE items SET title=$t, content=$c, summary=$s, tags=$g, updated_at=$u, index_status='outdated', index_error=NULL WHERE id=$id";
                upd.Parameters.AddWithValue("$t", item.Title);
                upd.Parameters.AddWithValue("$c", item.Content);
                upd.Parameters.AddWithValue("$s", item.Summary);
                upd.Parameters.AddWithValue("$g", Item.ToJsonList(item.Tags));
                upd.Parameters.AddWithValue("$u", Db.IsoNow());
                upd.Parameters.AddWithValue("$id", existing);
                upd.ExecuteNonQuery();
                // Rewrites the caller's Id to the stored row's id, so later calls with this object
                // reach the existing row rather than an id that was never stored.
                item.Id = existing;
                return;
            }
        }
        Insert(item);
    }

    /// <summary>
    /// Plain insert with every column bound by Bind and no existence check, so a duplicate id runs
    /// into the primary key constraint noted in Bind.
    /// </summary>
    public void Insert(Item item)
    {
        item.UserId ??= ScopeUserId;
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO items(id,title,content,summary,tags,people,event_date,todo,
                  file_name,stored_name,mime_type,status,created_at,updated_at,origin,source_id,user_id,
                  content_type,source_type,index_status,indexed_at,index_error)
VALUES($id,$title,$content,$summary,$tags,$people,$event_date,$todo,
       $file_name,$stored_name,$mime_type,$status,$created_at,$updated_at,$origin,$source_id,$user_id,
       $content_type,$source_type,$index_status,$indexed_at,$index_error)";
        Bind(cmd, item);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// 按 (user_id, source_id) 判断是否已存在。存在则返回 false（跳过）；
    /// 否则按原 id 插入并返回 true。
    /// </summary>
    public bool InsertIfAbsent(Item item)
    {
        item.UserId ??= ScopeUserId;
        using var conn = Db.Open();
        // 按 source_id 判重（QQ/微信跨设备稳定）—— 不再依赖 Id
        if (!string.IsNullOrEmpty(item.SourceId))
        {
            // When SourceId is set, any row for the same user and source_id counts as already
            // imported, whatever its id.
            using var chk = conn.CreateCommand();
            chk.CommandText = "SELECT 1 FROM items WHERE source_id=$s AND user_id=$u LIMIT 1";
            chk.Parameters.AddWithValue("$s", item.SourceId);
            chk.Parameters.AddWithValue("$u", Uid);
            if (chk.ExecuteScalar() is not null) return false;
        }
        else
        {
            // 无 SourceId 的记录：退化到 Id 唯一性
            using var chk = conn.CreateCommand();
            chk.CommandText = "SELECT 1 FROM items WHERE id=$i AND user_id=$u LIMIT 1";
            chk.Parameters.AddWithValue("$i", item.Id);
            chk.Parameters.AddWithValue("$u", Uid);
            if (chk.ExecuteScalar() is not null) return false;
        }
        // Uses the same column list and Bind as Insert; a column added to the table has to be
        // added to all three INSERT texts (Insert, InsertIfAbsent, UpsertSynced) and to Bind.
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO items(id,title,content,summary,tags,people,event_date,todo,
                  file_name,stored_name,mime_type,status,created_at,updated_at,origin,source_id,user_id,
                  content_type,source_type,index_status,indexed_at,index_error)
VALUES($id,$title,$content,$summary,$tags,$people,$event_date,$todo,
       $file_name,$stored_name,$mime_type,$status,$created_at,$updated_at,$origin,$source_id,$user_id,
       $content_type,$source_type,$index_status,$indexed_at,$index_error)";
        Bind(cmd, item);
        cmd.ExecuteNonQuery();
        return true;
    }

    /// <summary>
    /// Supplies all twenty-two parameters the three INSERT statements expect. Optional strings
    /// become DBNull so SQLite stores NULL, tags and people are serialized as JSON lists,
    /// timestamps go through Db.Iso, and content_type and source_type come from the item's Resolve
    /// methods rather than the raw properties. A blank IndexStatus is written as pending, matching
    /// the default Read applies.
    /// </summary>
    private static void Bind(SqliteCommand cmd, Item item)
    {
        // 注意：Id 作为 INSERT 必填参数保留（传入 item.Id，PK 约束可能触发 SQLITE_CONSTRAINT）。
        cmd.Parameters.AddWithValue("$id",         item.Id);
        cmd.Parameters.AddWithValue("$title",      item.Title);
        cmd.Parameters.AddWithValue("$content",    item.Content);
        cmd.Parameters.AddWithValue("$summary",    item.Summary);
        cmd.Parameters.AddWithValue("$tags",       Item.ToJsonList(item.Tags));
        cmd.Parameters.AddWithValue("$people",     Item.ToJsonList(item.People));
        cmd.Parameters.AddWithValue("$event_date", (object?)item.EventDate ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$todo",       (object?)item.Todo      ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$file_name",  (object?)item.FileName  ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$stored_name",(object?)item.StoredName?? DBNull.Value);
        cmd.Parameters.AddWithValue("$mime_type",  (object?)item.MimeType  ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$status",     item.Status);
        cmd.Parameters.AddWithValue("$created_at", Db.Iso(item.CreatedAt));
        cmd.Parameters.AddWithValue("$updated_at", Db.Iso(item.UpdatedAt));
        cmd.Parameters.AddWithValue("$origin",     (object?)item.Origin    ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$source_id",  (object?)item.SourceId  ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$user_id",    (object?)item.UserId    ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$content_type", item.ResolveContentType());
        cmd.Parameters.AddWithValue("$source_type", item.ResolveSourceType());
        cmd.Parameters.AddWithValue("$index_status", string.IsNullOrWhiteSpace(item.IndexStatus) ? "pending" : item.IndexStatus!);
        // A null IndexedAt makes the conditional yield null, which the ?? turns into DBNull;
        // otherwise the ISO string is stored.
        cmd.Parameters.AddWithValue("$indexed_at", (object?)(item.IndexedAt.HasValue ? Db.Iso(item.IndexedAt!.Value) : null) ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$index_error", (object?)item.IndexError ?? DBNull.Value);
    }

    /// <summary>
    /// Returns null both when the id does not exist and when it belongs to another user; status is
    /// not checked, so unfinished items are returned too.
    /// </summary>
    public Item? Get(string id)
    {
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM items WHERE id=$id AND user_id=$u";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$u", Uid);
        using var r = cmd.ExecuteReader();
        return r.Read() ? Read(r) : null;
    }

    /// <summary>
    /// Builds one WHERE clause and argument list, then runs it once as COUNT(*) for the unpaged
    /// total and once with ORDER BY, LIMIT and OFFSET for the page, so Total can exceed
    /// Items.Count.
    /// </summary>
    public (List<Item> Items, int Total) List(string? query = null, string? tag = null, int limit = 100, int offset = 0)
    {
        using var conn = Db.Open();

        var where = " WHERE user_id=$u";
        var args = new List<(string, object)> { ("$u", Uid) };
        if (!string.IsNullOrWhiteSpace(query))
        {
            where += " AND (title LIKE $q OR content LIKE $q OR summary LIKE $q OR tags LIKE $q)";
            // The trimmed query is wrapped in % on both sides, so it matches as a substring of
            // title, content, summary or the raw tags JSON; a query of " plan " binds %plan%.
            args.Add(("$q", $"%{query.Trim()}%"));
        }
        if (string.Equals(tag, TodoFilter, StringComparison.Ordinal))
        {
            where += " AND todo IS NOT NULL AND TRIM(todo)<>''";
        }
        else if (!string.IsNullOrWhiteSpace(tag) && tag != "全部")
        {
            // 兼容旧数据：写入时虽已归一化，查询侧仍用 LIKE 兜底避免历史别名漏查
            where += " AND tags LIKE $t";
            args.Add(("$t", $"%{tag}%"));
        }

        int total;
        using (var cnt = conn.CreateCommand())
        {
            cnt.CommandText = "SELECT COUNT(*) FROM items" + where;
            foreach (var (k, v) in args) cnt.Parameters.AddWithValue(k, v);
            // COUNT(*) comes back from SQLite as a 64-bit integer, hence Convert.ToInt32 rather
            // than a cast.
            total = Convert.ToInt32(cnt.ExecuteScalar());
        }

        // Paging bounds: limit 0 becomes 1, limit 500 becomes 200, and offset -10 becomes 0.
        int takeSafe = Math.Clamp(limit, 1, 200);
        int skipSafe = Math.Max(0, offset);

        var rows = new List<Item>();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM items" + where + " ORDER BY created_at DESC LIMIT $lim OFFSET $off";
        // Each SqliteCommand has its own parameter collection, so the shared arguments are bound
        // again here for the page query.
        foreach (var (k, v) in args) cmd.Parameters.AddWithValue(k, v);
        cmd.Parameters.AddWithValue("$lim", takeSafe);
        cmd.Parameters.AddWithValue("$off", skipSafe);
        using var r = cmd.ExecuteReader();
        while (r.Read()) rows.Add(Read(r));

        return (rows, total);
    }

    // ===== Knowledge Base / FTS queries =====

    /// <summary>
    /// FTS5 全文检索。
    /// 调用方负责 query 扩写；此处只做 sanitize 与参数化查询。
    /// 注意：MATCH 表达式中的双引号需要转义为 "" 才能安全放进 phrase。
    /// 失败时记录日志并返回空集（让上层回落到 LIKE）。
    /// </summary>
    public List<string> SearchFts(string query, int limit = 50)
    {
        // Returns an empty list without touching the database when FTS is unavailable or the
        // trimmed query is shorter than three characters (for example "ab"), the same result a
        // failed search gives.
        if (!Db.FtsAvailable) return new List<string>();
        query = (query ?? "").Trim();
        if (query.Length < 3) return new List<string>();

        try
        {
            using var conn = Db.Open();
            // Joins the FTS table back to items by rowid to apply the user and ready filters, and
            // sorts by bm25 ascending, which puts the best FTS5 matches first.
            using var cmd = conn.CreateCommand();
            // 使用 phrase 形式（"query"）比 OR 拆分更快，且自动消除冗余 OR 链
            cmd.CommandText = @"SELECT i.id
FROM items_fts
JOIN items i ON i.rowid = items_fts.rowid
WHERE items_fts MATCH $q
  AND i.user_id=$u
  AND i.status='ready'
ORDER BY bm25(items_fts)
LIMIT $n";
            // Wraps the whole query in double quotes and doubles any inner quote, so the text is
            // one FTS5 phrase rather than operators: input say "hi" is bound as "say ""hi""".
            cmd.Parameters.AddWithValue("$q", "\"" + query.Replace("\"", "\"\"") + "\"");
            cmd.Parameters.AddWithValue("$u", Uid);
            cmd.Parameters.AddWithValue("$n", Math.Clamp(limit, 1, 200));
            var ids = new List<string>();
            using var r = cmd.ExecuteReader();
            while (r.Read()) ids.Add(r.GetString(0));
            return ids;
        }
        catch (SqliteException ex)
        {
            // Any SqliteException, such as one raised by a MATCH expression FTS5 rejects, is
            // logged as a trace warning and turned into an empty list instead of propagating.
            System.Diagnostics.Trace.TraceWarning("FTS search failed: {0}", ex.Message);
            return new List<string>();
        }
    }

    /// <summary>
    /// LIKE-based search over ready items. Returns ids ordered by timestamp desc.
    /// This is the robust fallback when FTS MATCH fails or for exact substrings.
    /// </summary>
    public List<string> SearchLike(string query, int limit = 50)
    {
        query = (query ?? "").Trim();
        // Only a null or all-whitespace query is rejected here, unlike SearchFts, which needs
        // three characters, so one- and two-character searches can still be served by this method.
        if (query.Length == 0) return new List<string>();
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT id FROM items
WHERE user_id=$u AND status='ready'
  AND (title LIKE $q OR content LIKE $q OR summary LIKE $q
       OR tags LIKE $q OR people LIKE $q OR todo LIKE $q)
ORDER BY created_at DESC
LIMIT $n";
        cmd.Parameters.AddWithValue("$q", $"%{query}%");
        cmd.Parameters.AddWithValue("$u", Uid);
        cmd.Parameters.AddWithValue("$n", Math.Clamp(limit, 1, 200));
        var ids = new List<string>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) ids.Add(r.GetString(0));
        return ids;
    }

    /// <summary>
    /// 结构化过滤查询：日期 / 标签 / 类型 / todo 状态 / 项目 / 事件等组合条件。
    /// </summary>
    public List<string> SearchStructured(SearchFilters filters, int limit = 60)
    {
        // Null or empty filters return nothing rather than every ready item.
        if (filters is null || filters.IsEmpty) return new List<string>();
        var where = new List<string>
        {
            "i.user_id=$u",
            "i.status='ready'",
        };
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();

        // Each optional filter appends a clause and binds its parameter in the same step; $u and
        // $n are bound after CommandText is set, which works because named parameters are matched
        // by name, not by order.
        if (filters.From is { } from)
        {
            where.Add("i.created_at >= $from");
            // From is inclusive and To exclusive, both compared as Db.Iso strings against
            // created_at, so consecutive windows sharing a boundary do not return the same row
            // twice.
            cmd.Parameters.AddWithValue("$from", Db.Iso(from));
        }
        if (filters.To is { } to)
        {
            where.Add("i.created_at < $to");
            cmd.Parameters.AddWithValue("$to", Db.Iso(to));
        }
        if (!string.IsNullOrWhiteSpace(filters.ContentType))
        {
            where.Add("COALESCE(NULLIF(i.content_type,''), 'text') = $contentType");
            // NULLIF turns an empty content_type into NULL and COALESCE maps NULL to text, so rows
            // with no stored type match a filter of text; source_type likewise falls back to
            // manual.
            cmd.Parameters.AddWithValue("$contentType", filters.ContentType);
        }
        if (!string.IsNullOrWhiteSpace(filters.SourceType))
        {
            where.Add("COALESCE(NULLIF(i.source_type,''), 'manual') = $sourceType");
            cmd.Parameters.AddWithValue("$sourceType", filters.SourceType);
        }
        if (!string.IsNullOrWhiteSpace(filters.Tag))
        {
            where.Add("i.tags LIKE $tag");
            // Tag is a substring match against the stored JSON list, the same way List matches
            // tags.
            cmd.Parameters.AddWithValue("$tag", $"%{filters.Tag}%");
        }
        if (filters.TodoOnly)
        {
            where.Add("TRIM(COALESCE(i.todo,'')) <> ''");
        }
        if (!string.IsNullOrWhiteSpace(filters.ProjectId))
        {
            where.Add("EXISTS (SELECT 1 FROM record_relations rr WHERE rr.user_id=i.user_id AND (rr.from_record_id=i.id OR rr.to_record_id=i.id) AND rr.project_id=$project AND rr.deleted_at IS NULL)");
            // Matches a relation in either direction, with the item as from or to record, for the
            // same user, ignoring relations whose deleted_at is set.
            cmd.Parameters.AddWithValue("$project", filters.ProjectId);
        }
        if (!string.IsNullOrWhiteSpace(filters.EventId))
        {
            where.Add("EXISTS (SELECT 1 FROM record_relations rr WHERE rr.user_id=i.user_id AND (rr.from_record_id=i.id OR rr.to_record_id=i.id) AND rr.event_id=$event AND rr.deleted_at IS NULL)");
            cmd.Parameters.AddWithValue("$event", filters.EventId);
        }

        cmd.CommandText = $"SELECT i.id FROM items i WHERE {string.Join(" AND ", where)} ORDER BY i.created_at DESC LIMIT $n";
        cmd.Parameters.AddWithValue("$u", Uid);
        cmd.Parameters.AddWithValue("$n", Math.Clamp(limit, 1, 200));
        var ids = new List<string>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) ids.Add(r.GetString(0));
        return ids;
    }

    /// <summary>
    /// 按「项目/事件」反查：返回通过 record_relations 关联到指定项目或事件的最近记录。
    /// 至少提供 projectId 或 eventId 之一。
    /// </summary>
    public (List<Item> Items, int Total) ListByRelation(string? projectId, string? eventId, int limit, int offset)
    {
        // With neither id given, returns an empty page and zero total without querying. With both
        // given, an item must be related to the project and to the event, not just one of them.
        if (string.IsNullOrWhiteSpace(projectId) && string.IsNullOrWhiteSpace(eventId))
            return (new List<Item>(), 0);

        using var conn = Db.Open();
        var where = new List<string>
        {
            "i.user_id=$u",
            "i.status='ready'",
        };
        using var cmd = conn.CreateCommand();
        if (!string.IsNullOrWhiteSpace(projectId))
        {
            where.Add("EXISTS (SELECT 1 FROM record_relations rr WHERE rr.user_id=i.user_id AND (rr.from_record_id=i.id OR rr.to_record_id=i.id) AND rr.project_id=$p AND rr.deleted_at IS NULL)");
            cmd.Parameters.AddWithValue("$p", projectId);
        }
        if (!string.IsNullOrWhiteSpace(eventId))
        {
            where.Add("EXISTS (SELECT 1 FROM record_relations rr WHERE rr.user_id=i.user_id AND (rr.from_record_id=i.id OR rr.to_record_id=i.id) AND rr.event_id=$e AND rr.deleted_at IS NULL)");
            cmd.Parameters.AddWithValue("$e", eventId);
        }
        var whereSql = string.Join(" AND ", where);
        // Parameters added while the clauses were built are cleared and bound again below, so the
        // page query gets $p and $e only for the ids that produced clauses, plus $u, $n and $o.
        cmd.Parameters.Clear();

        cmd.CommandText = $"SELECT i.* FROM items i WHERE {whereSql} ORDER BY i.created_at DESC LIMIT $n OFFSET $o";
        if (!string.IsNullOrWhiteSpace(projectId)) cmd.Parameters.AddWithValue("$p", projectId);
        if (!string.IsNullOrWhiteSpace(eventId)) cmd.Parameters.AddWithValue("$e", eventId);
        cmd.Parameters.AddWithValue("$u", Uid);
        cmd.Parameters.AddWithValue("$n", Math.Clamp(limit, 1, 200));
        cmd.Parameters.AddWithValue("$o", Math.Max(0, offset));

        var rows = new List<Item>();
        using (var r = cmd.ExecuteReader())
        {
            while (r.Read()) rows.Add(Read(r));
        }

        // The count runs after the page on the same connection, using the same WHERE text without
        // LIMIT or OFFSET, so total covers every match; the ?? 0 applies only if ExecuteScalar
        // returns null.
        using (var cnt = conn.CreateCommand())
        {
            cnt.CommandText = $"SELECT COUNT(*) FROM items i WHERE {whereSql}";
            if (!string.IsNullOrWhiteSpace(projectId)) cnt.Parameters.AddWithValue("$p", projectId);
            if (!string.IsNullOrWhiteSpace(eventId)) cnt.Parameters.AddWithValue("$e", eventId);
            cnt.Parameters.AddWithValue("$u", Uid);
            var total = Convert.ToInt32(cnt.ExecuteScalar() ?? 0);
            return (rows, total);
        }
    }

    /// <summary>Return the most recent ready items.</summary>
    public List<Item> GetReady(int limit = 500)
    {
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM items WHERE status='ready' AND user_id=$u ORDER BY created_at DESC LIMIT $n";
        cmd.Parameters.AddWithValue("$u", Uid);
        // Unlike the search methods, limit is bound as given with no clamping, and SQLite treats a
        // negative LIMIT as no limit.
        cmd.Parameters.AddWithValue("$n", limit);
        var rows = new List<Item>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) rows.Add(Read(r));
        return rows;
    }

    /// <summary>
    /// 时序视图：一次连接取节点前 N 条 + 后 M 条记录，供「溯源记忆」放在同一张图谱。
    /// 前序与后序均按时间升序返回。
    /// 仅 ready 状态；按当前作用域用户隔离。
    /// </summary>
    public (List<Item> Before, List<Item> After) ListAround(DateTime createdAt, int before = 3, int after = 3)
    {
        var beforeItems = new List<Item>();
        var afterItems = new List<Item>();
        using var conn = Db.Open();
        // The anchor timestamp is formatted once and shared by both queries; comparisons are
        // strict, so the anchor item and any others with exactly the same created_at are left out
        // of both lists.
        var iso = Db.Iso(createdAt);
        using (var a = conn.CreateCommand())
        {
            a.CommandText = @"SELECT * FROM items WHERE user_id=$u AND status='ready' AND created_at < $t ORDER BY created_at DESC LIMIT $n";
            a.Parameters.AddWithValue("$u", Uid);
            a.Parameters.AddWithValue("$t", iso);
            // Both counts are clamped to 0..20; 0 binds LIMIT 0 and yields an empty side.
            a.Parameters.AddWithValue("$n", Math.Clamp(before, 0, 20));
            using var r = a.ExecuteReader();
            while (r.Read()) beforeItems.Add(Read(r));
        }
        // The before query reads newest first to get the nearest N rows, then reversal makes them
        // ascending: rows at 10:00, 11:00 and 12:00 before a 13:00 anchor arrive as 12, 11, 10 and
        // are returned as 10, 11, 12.
        beforeItems.Reverse(); // 转成时间升序
        using (var b = conn.CreateCommand())
        {
            b.CommandText = @"SELECT * FROM items WHERE user_id=$u AND status='ready' AND created_at > $t ORDER BY created_at ASC LIMIT $n";
            b.Parameters.AddWithValue("$u", Uid);
            b.Parameters.AddWithValue("$t", iso);
            b.Parameters.AddWithValue("$n", Math.Clamp(after, 0, 20));
            using var r = b.ExecuteReader();
            while (r.Read()) afterItems.Add(Read(r));
        }
        return (beforeItems, afterItems);
    }

    /// <summary>Return all items for the given ids that are ready.</summary>
    public List<Item> GetByIds(IEnumerable<string> ids)
    {
        // ids is enumerated once into a list; an empty input returns before a connection is opened
        // and before an empty IN () could be built.
        var list = ids.ToList();
        if (list.Count == 0) return new List<Item>();
        using var conn = Db.Open();
        // Each id gets its own parameter name, so three ids produce IN ($p0,$p1,$p2). There is no
        // ORDER BY, so results do not follow input order, and ids that are missing, not ready or
        // owned by another user are simply absent.
        var placeholders = string.Join(",", list.Select((_, i) => $"$p{i}"));
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT * FROM items WHERE status='ready' AND user_id=$u AND id IN ({placeholders})";
        cmd.Parameters.AddWithValue("$u", Uid);
        for (var i = 0; i < list.Count; i++) cmd.Parameters.AddWithValue($"$p{i}", list[i]);
        var rows = new List<Item>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) rows.Add(Read(r));
        return rows;
    }

    /// <summary>
    /// Writes the processed fields back and moves the row to status ready with index_status
    /// pending, clearing any earlier index error. File, origin and source columns are left
    /// untouched, and nothing changes if the id belongs to another user.
    /// </summary>
    public void UpdateProcessed(Item item)
    {
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"UPDATE items SET title=$title, content=$content, summary=$summary, tags=$tags,
                people=$people, event_date=$event_date, todo=$todo,
                status='ready', index_status='pending', index_error=NULL, updated_at=$updated_at
WHERE id=$id AND user_id=$u";
        cmd.Parameters.AddWithValue("$id",        item.Id);
        cmd.Parameters.AddWithValue("$u",         Uid);
        cmd.Parameters.AddWithValue("$title",     item.Title);
        cmd.Parameters.AddWithValue("$content",   item.Content);
        cmd.Parameters.AddWithValue("$summary",   item.Summary);
        cmd.Parameters.AddWithValue("$tags",      Item.ToJsonList(item.Tags));
        cmd.Parameters.AddWithValue("$people",    Item.ToJsonList(item.People));
        cmd.Parameters.AddWithValue("$event_date",(object?)item.EventDate ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$todo",      (object?)item.Todo      ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$updated_at",Db.IsoNow());
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Column names allowed into the UPDATE text; the comparison is ordinal, so case must match the
    /// column name exactly.
    /// </summary>
    private static readonly HashSet<string> AllowedUpdateFields =
        new(StringComparer.Ordinal) { "title", "summary", "content", "tags", "people", "event_date", "todo" };

    /// <summary>
    /// 通用字段更新。field 必须在白名单中，避免 SQL 注入。
    /// tags/people 要求传入 List&lt;string&gt;，会自动序列化为 JSON。
    /// </summary>
    public void UpdateField(string id, string field, object? value)
    {
        if (!AllowedUpdateFields.Contains(field))
            throw new ArgumentException($"不允许更新字段 {field}");
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        // The column name is interpolated only after the whitelist check, and the value itself is
        // a parameter. Any edit marks the index outdated and clears the error.
        cmd.CommandText = $"UPDATE items SET {field}=$v, updated_at=$u, index_status='outdated', index_error=NULL WHERE id=$id AND user_id=$usr";
        // IEnumerable<string> values are stored as JSON lists. A plain string is
        // IEnumerable<char>, not IEnumerable<string>, so it is stored as is, and null becomes
        // DBNull.
        cmd.Parameters.AddWithValue("$v", value is IEnumerable<string> list ? Item.ToJsonList(list) : value ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$u", Db.IsoNow());
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$usr", Uid);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Update index_status and optional error message.</summary>
    public void UpdateIndexStatus(string id, string status, string? error = null)
    {
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        // indexed_at is stamped with the current time only when the new status is completed, and
        // other statuses keep the previous value. index_error is always overwritten, so a call
        // without an error clears it.
        cmd.CommandText = @"UPDATE items
SET index_status=$s,
    index_error=$e,
    indexed_at=CASE WHEN $s='completed' THEN $t ELSE indexed_at END
WHERE id=$id AND user_id=$u";
        cmd.Parameters.AddWithValue("$s", status);
        cmd.Parameters.AddWithValue("$e", (object?)error ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$t", Db.IsoNow());
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$u", Uid);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Recover items left in processing state by a prior crash.</summary>
    public void ResetStaleIndexing()
    {
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        // Only rows in the current scope are reset; only index_status changes, so any stored
        // index_error stays.
        cmd.CommandText = @"UPDATE items SET index_status='pending' WHERE index_status='processing' AND user_id=$u";
        cmd.Parameters.AddWithValue("$u", Uid);
        cmd.ExecuteNonQuery();
    }

    public bool Delete(string id)
    {
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM items WHERE id=$id AND user_id=$u";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$u", Uid);
        // True when a row was removed; false for a missing id or another user's row.
        return cmd.ExecuteNonQuery() > 0;
    }

    public List<Item> All()
    {
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        // Every row in the scope, of any status, newest first, with no limit.
        cmd.CommandText = "SELECT * FROM items WHERE user_id=$u ORDER BY created_at DESC";
        cmd.Parameters.AddWithValue("$u", Uid);
        var rows = new List<Item>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) rows.Add(Read(r));
        return rows;
    }

    public int DeleteAll()
    {
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM items WHERE user_id=$u";
        cmd.Parameters.AddWithValue("$u", Uid);
        // Returns the number of rows deleted for the scope; other users' rows are untouched.
        return cmd.ExecuteNonQuery();
    }

    public List<Item> Since(DateTime sinceUtc, int limit = 500)
    {
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM items WHERE created_at>=$s AND user_id=$u ORDER BY created_at DESC LIMIT $n";
        // The bound value uses the round-trip "o" format and is compared as text against
        // created_at. Limit is bound unclamped and status is not filtered.
        cmd.Parameters.AddWithValue("$s", sinceUtc.ToString("o"));
        cmd.Parameters.AddWithValue("$u", Uid);
        cmd.Parameters.AddWithValue("$n", limit);
        var rows = new List<Item>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) rows.Add(Read(r));
        return rows;
    }

    /// <summary>
    /// 增量同步查询：updated_at > since 的全部记录（含刚加工完的 ready）。
    /// 排除 processing 状态。
    /// 按 updated_at ASC 返回，便于游标推进。
    /// </summary>
    public List<Item> ListChangedSince(DateTime sinceUtc, int limit = 500)
    {
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        // Excludes only processing rows, so rows of any other status with a newer updated_at are
        // included; strict > means a row stamped exactly at sinceUtc is not returned again.
        cmd.CommandText = @"SELECT * FROM items WHERE user_id=$u AND status<>'processing' AND updated_at > $s ORDER BY updated_at ASC LIMIT $n";
        cmd.Parameters.AddWithValue("$u", Uid);
        cmd.Parameters.AddWithValue("$s", Db.Iso(sinceUtc));
        cmd.Parameters.AddWithValue("$n", limit);
        var rows = new List<Item>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // 双保险：直接用 DateTime 比较（兼容历史 datetime('now') 格式）
            var item = Read(r);
            // Repeats the strict > on parsed DateTime values. Rows dropped here still counted
            // toward LIMIT, so fewer than limit rows can come back. Rows stay in ascending order,
            // so a caller can move its cursor to the last returned UpdatedAt.
            if (item.UpdatedAt > sinceUtc) rows.Add(item);
        }
        return rows;
    }

    /// <summary>
    /// 远端记录入库（幂等 upsert）。
    /// - 若不存在：直接插入。
    /// - 若存在且本地更新 → 返回 false（本地较新，不覆盖）。
    /// - 若存在且本地更旧 → 覆盖（解决编辑 tag 等场景的跨端冲突）。
    /// </summary>
    public bool UpsertSynced(Item item)
    {
        // The incoming item is bound to the current scope, whatever user id it arrived with.
        item.UserId = Uid;
        using var conn = Db.Open();

        DateTime? localUpdated = null;
        using (var chk = conn.CreateCommand())
        {
            chk.CommandText = "SELECT updated_at FROM items WHERE id=$id AND user_id=$u";
            chk.Parameters.AddWithValue("$id", item.Id);
            chk.Parameters.AddWithValue("$u", Uid);
            using var r = chk.ExecuteReader();
            // A missing row leaves localUpdated null; a row with a NULL updated_at is passed to
            // Db.ParseUtc as null.
            if (r.Read()) localUpdated = Db.ParseUtc(r.IsDBNull(0) ? null : r.GetString(0));
        }

        // Ties keep the local row: with local at 10:05, an incoming 10:05 or 10:00 returns false,
        // and an incoming 10:06 proceeds to the upsert.
        if (localUpdated is not null && localUpdated.Value >= item.UpdatedAt) return false;

        // 跨设备同一微信/QQ 消息 source_id 相同但 UUID 不同 → 清空远端 source_id
        // 避免 source_id 唯一索引冲突
        if (!string.IsNullOrEmpty(item.SourceId))
        {
            // If another row of this user already holds the same source_id under a different id,
            // the incoming SourceId is cleared before binding, so the synced row is stored with a
            // NULL source_id and the existing row keeps it.
            using var dup = conn.CreateCommand();
            dup.CommandText = "SELECT 1 FROM items WHERE user_id=$u AND source_id=$s AND id<>$id LIMIT 1";
            dup.Parameters.AddWithValue("$u", Uid);
            dup.Parameters.AddWithValue("$s", item.SourceId);
            dup.Parameters.AddWithValue("$id", item.Id);
            if (dup.ExecuteScalar() is not null)
                item.SourceId = null;
        }

        // Inserts a new row or, on an id conflict, overwrites the content columns and resets the
        // index to pending with no indexed_at; user_id is never changed. The trailing WHERE limits
        // the update to a row owned by the same user; for another user's row nothing is written,
        // yet the method still returns true.
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO items(id,title,content,summary,tags,people,event_date,todo,
                  file_name,stored_name,mime_type,status,created_at,updated_at,origin,source_id,user_id,
                  content_type,source_type,index_status,indexed_at,index_error)
VALUES($id,$title,$content,$summary,$tags,$people,$event_date,$todo,
       $file_name,$stored_name,$mime_type,$status,$created_at,$updated_at,$origin,$source_id,$user_id,
       $content_type,$source_type,$index_status,$indexed_at,$index_error)
ON CONFLICT(id) DO UPDATE SET
    title=excluded.title, content=excluded.content, summary=excluded.summary,
    tags=excluded.tags, people=excluded.people, event_date=excluded.event_date,
    todo=excluded.todo, file_name=excluded.file_name, stored_name=excluded.stored_name,
    mime_type=excluded.mime_type, status=excluded.status, created_at=excluded.created_at,
    updated_at=excluded.updated_at, origin=excluded.origin, source_id=excluded.source_id,
    content_type=excluded.content_type, source_type=excluded.source_type,
    index_status='pending', indexed_at=NULL, index_error=NULL
WHERE items.user_id = excluded.user_id";
        Bind(cmd, item);
        cmd.ExecuteNonQuery();
        return true;
    }

    public int Count()
    {
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        // Counts every row in the scope, regardless of status.
        cmd.CommandText = "SELECT COUNT(*) FROM items WHERE user_id=$u";
        cmd.Parameters.AddWithValue("$u", Uid);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>带待办的条目数（首页顶部统计用）。</summary>
    public int CountWithTodo()
    {
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM items WHERE user_id=$u AND todo IS NOT NULL AND TRIM(todo)<>''";
        cmd.Parameters.AddWithValue("$u", Uid);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// 所有 ready 且 todo 非空的条目，按「事情日期升序 + 创建时间升序」排列：
    /// 即将发生（或最早写下）的待办排在最前，无日期的兜底按时间。
    /// 不做任何阈值过滤——传什么就返回什么，调用方负责展示上限。
    /// </summary>
    public List<Item> OpenTodos()
    {
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT * FROM items WHERE user_id=$u AND status='ready' AND todo IS NOT NULL AND TRIM(todo)<>'' ORDER BY IFNULL(event_date,'9999-99-99') ASC, created_at ASC";
        cmd.Parameters.AddWithValue("$u", Uid);
        var rows = new List<Item>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) rows.Add(Read(r));
        return rows;
    }

    /// <summary>所有出现过的标签，按频率降序（筛选条用）。</summary>
    public List<string> AllTags()
    {
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        // Reads every tag list in the scope, of any status, and counts the tags in memory.
        cmd.CommandText = "SELECT tags FROM items WHERE user_id=$u";
        cmd.Parameters.AddWithValue("$u", Uid);
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            foreach (var t in Item.ParseJsonList(r.IsDBNull(0) ? null : r.GetString(0)))
            {
                if (string.IsNullOrWhiteSpace(t)) continue;
                // Tags are counted after trimming, with ordinal comparison, so " work" and "work"
                // merge but "Work" stays separate. Rows [a, b] and [a] give a:2, b:1 and the
                // result [a, b].
                counts[t.Trim()] = counts.GetValueOrDefault(t.Trim()) + 1;
            }
        }
        return counts.OrderByDescending(kv => kv.Value).Select(kv => kv.Key).ToList();
    }

    /// <summary>按日计数：since 起到今天（洞察热力图数据源）。</summary>
    public List<(string Day, int Count)> DailyCounts(DateTime sinceUtc)
    {
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        // SUBSTR keeps the first ten characters of the stored created_at text, the yyyy-MM-dd
        // part, so grouping follows the date as written in the stored string; days with no items
        // produce no row.
        cmd.CommandText = @"SELECT SUBSTR(created_at,1,10) AS d, COUNT(*) AS c
FROM items WHERE created_at>=$s AND user_id=$u
GROUP BY d ORDER BY d";
        // sinceUtc is formatted with the round-trip "o" format and compared as text, the same way
        // Since does.
        cmd.Parameters.AddWithValue("$s", sinceUtc.ToString("o"));
        cmd.Parameters.AddWithValue("$u", Uid);
        var list = new List<(string, int)>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add((r.GetString(0), r.GetInt32(1)));
        return list;
    }

}
