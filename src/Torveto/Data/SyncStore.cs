/*
 * Keeps this device's sync state in the local SQLite database: per-kind server seq cursors and
 * timestamp watermarks in sync_meta, AI chat messages, the last content time sent for each
 * attachment, and soft-delete tombstones waiting to be pushed. Each query opens its own connection
 * through Db.Open, and only ClearTombstones groups several statements in one transaction. Set
 * ScopeUserId before use, because sync_meta keys get it as a suffix and most chat and tombstone
 * queries filter on it. Cursor setters only move forward. Tombstones work as a queue:
 * PendingTombstones reads the oldest ones, and ClearTombstones removes them once they are handled.
 */
using Microsoft.Data.Sqlite;
using Torveto.Models;

namespace Torveto.Data;

/// <summary>
/// 云同步状态持久层(本机 local.db)。两件事:
///
///   sync_meta — 进度游标(这台设备上次成功的水位线)。上传与下载各记一份。
///   synced_files — 附件上传去重(fileId → 上次随包内容时间),规避每轮重传全量正文。
///
/// 为什么单独建库而不复用设置(SettingsService):设置是一整坨 JSON、整份读写,
/// 游标/去重这类高频小更新用关系表commit即生效、可单条更新,且不会被整坨回写覆盖。
///
/// 为什么"水位线 = 数据最大时戳"而不是"当前时间":软删除是就地改 IsDeleted,
/// 收集是 Add/Update —— 这些都不走 NotifyChanged。若水位线取当前时间,
/// 静默的那段差值里若恰好发生了删除,其时戳一定落在水位线之前,
/// 下一轮 updated_at > since 永远拉不到它。故上推按上次成功回执游标拉取,
/// 并回放 tombstones;水位线仅用于兼容老调用。
/// </summary>
public sealed class SyncStore
{
    /// <summary>
    /// 按 server seq 拉取的业务域。items（含软删除）是主数据；
    /// chat/files/profile/relations 也各自记游标。
    /// 历史兼容：原先只有 items 一套游标(push_since/pull_since)，升级后若沿用
    /// 同一 key，新接口会从 0 重放旧 seq 全量 changes。
    /// </summary>
    public static readonly string[] CursorKinds = { "items", "chat", "files", "profile", "relations" };

    /// <summary>绑定当前云端账号。两端各维护一份本地档，服务端仍以 Bearer uid 为权威。</summary>
    public string? ScopeUserId { get; set; }

    /// <summary>
    /// Gives the user id used both as the key suffix in Scoped and as the $u filter, so switching
    /// ScopeUserId switches every cursor and chat view at once.
    /// </summary>
    private string Uid => ScopeUserId ?? string.Empty;

    #region sync_meta

    public string? GetMeta(string key)
    {
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT value FROM sync_meta WHERE key=$k";
        // Raw keys are never stored; lookups, writes and deletes all go through Scoped, so they
        // match only entries of the current scope.
        cmd.Parameters.AddWithValue("$k", Scoped(key));
        return cmd.ExecuteScalar()?.ToString();
    }

    public void SetMeta(string key, string value)
    {
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        // INSERT OR REPLACE makes SetMeta an upsert: writing an existing key overwrites its value,
        // and no duplicate row is added.
        cmd.CommandText = "INSERT OR REPLACE INTO sync_meta(key,value) VALUES($k,$v)";
        cmd.Parameters.AddWithValue("$k", Scoped(key));
        cmd.Parameters.AddWithValue("$v", value);
        cmd.ExecuteNonQuery();
    }

    public void DeleteMeta(string key)
    {
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM sync_meta WHERE key=$k";
        cmd.Parameters.AddWithValue("$k", Scoped(key));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// For example, key "seq_items" with ScopeUserId "u1" is stored as "seq_items:u1".
    /// </summary>
    private string Scoped(string key) => key + ":" + Uid;

    /// <summary>seq_* — 服务端 changes 游标。优先于 push_* 时间水位。</summary>
    public long GetSeqCursor(string kind)
    {
        // A missing, non-numeric, zero or negative stored value all read as 0, which means start
        // from the beginning of the server's changes.
        return long.TryParse(GetMeta("seq_" + kind), out var n) && n > 0 ? n : 0;
    }

    public void SetSeqCursor(string kind, long seq)
    {
        // Keeps the cursor from moving back. With 120 stored, SetSeqCursor(kind, 100) does nothing
        // and SetSeqCursor(kind, 150) writes 150. The read and the write use separate connections.
        if (seq <= GetSeqCursor(kind)) return;
        SetMeta("seq_" + kind, seq.ToString());
    }

    /// <summary>push_* — 兼容水位(按业务时间戳),seq 游标缺失时的回退载体。</summary>
    public DateTime GetPushTs(string kind)
    {
        // A missing or unparseable value falls back to the Unix epoch, so a first sync covers all
        // data.
        var v = Db.ParseUtc(GetMeta("push_" + kind));
        return v ?? DateTime.UnixEpoch;
    }

    public void SetPushTs(string kind, DateTime utc)
    {
        // Same forward-only rule as SetSeqCursor: a time at or before the stored watermark is
        // ignored.
        if (utc <= GetPushTs(kind)) return;
        SetMeta("push_" + kind, Db.Iso(utc));
    }

    public void ResetCursors()
    {
        foreach (var k in CursorKinds)
        {
            DeleteMeta("seq_" + k);
            DeleteMeta("push_" + k);
        }
        // Also removes the single legacy "since" key. All deletions apply only to the current
        // scope's keys.
        DeleteMeta("since"); // 历史单游标(遗留)
    }

    /// <summary>兼容旧调用：等同 GetPushTs("items")。</summary>
    public DateTime GetSince() => GetPushTs("items");

    public void SetSince(DateTime utc) => SetPushTs("items", utc);

    public void ResetSince() => ResetCursors();

    #endregion

    #region 本地数据水位(以"数据里最大的时戳"推进,见类注释)

    /// <summary>
    /// MAX over no matching rows yields NULL. That case, or an unparseable value, returns the Unix
    /// epoch. The watermark comes from the data itself, not the clock.
    /// </summary>
    public DateTime MaxItemTs()
    {
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT MAX(updated_at) FROM items WHERE user_id=$u";
        cmd.Parameters.AddWithValue("$u", Uid);
        return Db.ParseUtc(cmd.ExecuteScalar()?.ToString()) ?? DateTime.UnixEpoch;
    }

    public DateTime MaxRelationTs()
    {
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT MAX(updated_at) FROM record_relations WHERE user_id=$u";
        cmd.Parameters.AddWithValue("$u", Uid);
        return Db.ParseUtc(cmd.ExecuteScalar()?.ToString()) ?? DateTime.UnixEpoch;
    }

    public DateTime MaxChatTs()
    {
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT MAX(created_at) FROM chat_messages WHERE user_id=$u";
        cmd.Parameters.AddWithValue("$u", Uid);
        return Db.ParseUtc(cmd.ExecuteScalar()?.ToString()) ?? DateTime.UnixEpoch;
    }

    #endregion

    #region chat_messages — 手机↔电脑 AI 对话

    public bool AppendChat(string id, string role, string content, DateTime createdAtUtc)
    {
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        // OR IGNORE turns a constraint conflict into a no-op. Zero rows then change and the method
        // returns false, so callers can tell a new insert from a repeat.
        cmd.CommandText =
            "INSERT OR IGNORE INTO chat_messages(id,user_id,role,content,created_at) VALUES($i,$u,$r,$c,$t)";
        cmd.Parameters.AddWithValue("$i", id);
        cmd.Parameters.AddWithValue("$u", Uid);
        cmd.Parameters.AddWithValue("$r", role);
        cmd.Parameters.AddWithValue("$c", content ?? string.Empty);
        cmd.Parameters.AddWithValue("$t", Db.Iso(createdAtUtc));
        return cmd.ExecuteNonQuery() > 0;
    }

    public bool ChatExists(string id)
    {
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        // The lookup is by id alone, with no user_id filter.
        cmd.CommandText = "SELECT 1 FROM chat_messages WHERE id=$i LIMIT 1";
        cmd.Parameters.AddWithValue("$i", id);
        return cmd.ExecuteScalar() != null;
    }

    /// <summary>水位时间之后的全部消息（拉取用）。</summary>
    public List<ChatRow> ChatSince(DateTime sinceUtc, int limit = 500)
    {
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        // created_at is compared as ISO text in SQL. The loop below parses each value again and
        // keeps only rows strictly after sinceUtc, and it drops rows whose time does not parse.
        // Results are oldest first, capped at limit.
        cmd.CommandText = "SELECT id,role,content,created_at FROM chat_messages " +
                          "WHERE user_id=$u AND created_at > $s ORDER BY created_at ASC LIMIT $n";
        cmd.Parameters.AddWithValue("$u", Uid);
        cmd.Parameters.AddWithValue("$s", Db.Iso(sinceUtc));
        cmd.Parameters.AddWithValue("$n", limit);
        var list = new List<ChatRow>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var ts = r.IsDBNull(3) ? string.Empty : r.GetString(3);
            var parsed = Db.ParseUtc(ts);
            if (parsed == null || parsed.Value <= sinceUtc) continue; // 精确时间门闸
            list.Add(new ChatRow(
                r.GetString(0),
                r.GetString(1),
                r.IsDBNull(2) ? string.Empty : r.GetString(2),
                parsed.Value,
                ts));
        }
        return list;
    }

    public List<ChatRow> ChatRecent(int limit = 200)
    {
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id,role,content,created_at FROM chat_messages " +
                          "WHERE user_id=$u ORDER BY created_at DESC LIMIT $n";
        cmd.Parameters.AddWithValue("$u", Uid);
        cmd.Parameters.AddWithValue("$n", limit);
        var list = new List<ChatRow>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var ts = r.IsDBNull(3) ? string.Empty : r.GetString(3);
            list.Add(new ChatRow(
                r.GetString(0),
                r.GetString(1),
                r.IsDBNull(2) ? string.Empty : r.GetString(2),
                Db.ParseUtc(ts) ?? DateTime.UnixEpoch,
                ts));
        }
        return list;
    }

    public int ClearChat()
    {
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM chat_messages WHERE user_id=$u";
        cmd.Parameters.AddWithValue("$u", Uid);
        return cmd.ExecuteNonQuery();
    }

    public int CountChat()
    {
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM chat_messages WHERE user_id=$u";
        cmd.Parameters.AddWithValue("$u", Uid);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>保留最近 N 条 + keepDays 天内全部。</summary>
    public int TrimChat(int keepDays, int keepRecent)
    {
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "DELETE FROM chat_messages\n" +
            "WHERE user_id=$u\n" +
            "  AND created_at < $cutoff\n" +
            "  AND id NOT IN (\n" +
            "      SELECT id FROM chat_messages WHERE user_id=$u ORDER BY created_at DESC LIMIT $keep\n" +
            "  )";
        cmd.Parameters.AddWithValue("$u", Uid);
        // keepDays is clamped to 7..90 and keepRecent is raised to at least 20. For example,
        // TrimChat(3, 5) uses a 7-day cutoff and keeps 20. A row is deleted only when it is both
        // older than the cutoff and outside the newest keep rows.
        cmd.Parameters.AddWithValue("$cutoff", Db.Iso(DateTime.UtcNow.AddDays(-Math.Clamp(keepDays, 7, 90))));
        cmd.Parameters.AddWithValue("$keep", Math.Max(20, keepRecent));
        return cmd.ExecuteNonQuery();
    }

    #endregion

    #region synced_files — 附件发送去重

    /// <summary>该附件上次随同步包发往云端时携带的内容时间:null=从未发过</summary>
    public DateTime? FileSentAt(string fileId)
    {
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        // Keyed by file id only, with no user column. Null means no row exists or the stored value
        // did not parse. Callers compare the result with the file's current content time to decide
        // whether to resend.
        cmd.CommandText = "SELECT updated_at FROM synced_files WHERE id=$i";
        cmd.Parameters.AddWithValue("$i", fileId);
        return Db.ParseUtc(cmd.ExecuteScalar()?.ToString());
    }

    public void MarkFileSent(string fileId, DateTime updatedAtUtc)
    {
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        // Replaces any earlier record, so the stored time always reflects the last send.
        cmd.CommandText = "INSERT OR REPLACE INTO synced_files(id,updated_at) VALUES($i,$t)";
        cmd.Parameters.AddWithValue("$i", fileId);
        cmd.Parameters.AddWithValue("$t", Db.Iso(updatedAtUtc));
        cmd.ExecuteNonQuery();
    }

    /// <summary>记录本地软删。与 MarkFileSent 分表：墓碑是待推送事件日志。</summary>
    public void AddTombstone(string itemId, DateTime deletedAtUtc)
    {
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        // OR REPLACE means recording a delete again for the same id can overwrite the earlier
        // deleted_at rather than add a second row.
        cmd.CommandText =
            "INSERT OR REPLACE INTO tombstones(id,user_id,deleted_at) VALUES($i,$u,$t)";
        cmd.Parameters.AddWithValue("$i", itemId);
        cmd.Parameters.AddWithValue("$u", Uid);
        cmd.Parameters.AddWithValue("$t", Db.Iso(deletedAtUtc));
        cmd.ExecuteNonQuery();
    }

    /// <summary>水位之后的墓碑(deleted_at 大于水位)。</summary>
    public List<(string Id, DateTime DeletedAt)> TombstonesSince(DateTime sinceUtc, int limit = 500)
    {
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "SELECT id,deleted_at FROM tombstones WHERE user_id=$u AND deleted_at > $s " +
            "ORDER BY deleted_at ASC LIMIT $n";
        cmd.Parameters.AddWithValue("$u", Uid);
        cmd.Parameters.AddWithValue("$s", Db.Iso(sinceUtc));
        cmd.Parameters.AddWithValue("$n", limit);
        var list = new List<(string Id, DateTime DeletedAt)>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var ds = Db.ParseUtc(r.IsDBNull(1) ? null : r.GetString(1));
            if (ds == null || ds.Value <= sinceUtc) continue;
            list.Add((r.GetString(0), ds.Value));
        }
        return list;
    }

    /// <summary>回放优先的待推送墓碑(按 deleted_at ASC)。上推必须用此而非水位。</summary>
    public List<(string Id, DateTime DeletedAt)> PendingTombstones(int limit = 500)
    {
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "SELECT id,deleted_at FROM tombstones WHERE user_id=$u " +
            "ORDER BY deleted_at ASC LIMIT $n";
        cmd.Parameters.AddWithValue("$u", Uid);
        cmd.Parameters.AddWithValue("$n", limit);
        var list = new List<(string Id, DateTime DeletedAt)>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add((r.GetString(0), Db.ParseUtc(r.IsDBNull(1) ? null : r.GetString(1)) ?? DateTime.UnixEpoch));
        return list;
    }

    public void ClearTombstones(IEnumerable<string> ids)
    {
        using var conn = Db.Open();
        // All deletes commit together. If one throws before Commit, disposing the uncommitted
        // transaction rolls back all of them. An empty ids list commits an empty transaction.
        using var tx = conn.BeginTransaction();
        foreach (var id in ids)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // Deletes by id without a user_id filter, unlike the other tombstone queries.
            cmd.CommandText = "DELETE FROM tombstones WHERE id=$i";
            cmd.Parameters.AddWithValue("$i", id);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>本地软删墓碑数 — 诊断"为什么一条记录迟迟不上云"。</summary>
    public int CountTombstones()
    {
        using var conn = Db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM tombstones WHERE user_id=$u";
        cmd.Parameters.AddWithValue("$u", Uid);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    #endregion
}
