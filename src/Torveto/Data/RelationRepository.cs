/*
 * Stores typed, directed links between two items in the record_relations SQLite table, with every
 * query scoped to one user id. Links are never physically removed: Delete stamps deleted_at, and
 * Add revives a matching deleted link instead of inserting a second one. updated_at changes on
 * every write, which lets ListChangedSince and MaxUpdatedAt drive sync. UpsertSynced applies
 * incoming links, and a copy wins only when its updated_at is strictly newer. Read maps every
 * selected row into the model, and each public method opens its own connection through Db.Open.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Torveto.Data;

public class RelationRepository
{
    /// <summary>
    /// Set this before calling any method. Every query filters on it, and a null scope becomes the
    /// empty string through Uid, so reads and writes then target rows whose user_id is ''.
    /// </summary>
    public string? ScopeUserId { get; set; }
    string Uid => ScopeUserId ?? string.Empty;

    public Models.RecordRelation? Add(string fromId, string toId, string relationType, string? projectId = null, string? eventId = null)
    {
        // Blank ids and self-links are rejected with null before the database is touched.
        if (string.IsNullOrWhiteSpace(fromId) || string.IsNullOrWhiteSpace(toId) || fromId == toId) return null;
        if (!Models.RelationTypes.IsValid(relationType)) return null;

        using var con = Db.Open();
        using (var exists = con.CreateCommand())
        {
            // fromId and toId are known to differ here, so a count below two means at least one
            // endpoint has no item for this user, and the link is refused.
            exists.CommandText = "SELECT COUNT(*) FROM items WHERE id IN ($a,$b) AND user_id=$u";
            exists.Parameters.AddWithValue("$a", fromId);
            exists.Parameters.AddWithValue("$b", toId);
            exists.Parameters.AddWithValue("$u", Uid);
            if (Convert.ToInt64(exists.ExecuteScalar()) < 2) return null;
        }

        // One timestamp is reused, either as the revive time or as both created_at and updated_at
        // of a new row.
        var now = Db.IsoNow();
        using (var find = con.CreateCommand())
        {
            // This lookup does not filter on deleted_at, so a link removed earlier is found here
            // and revived rather than duplicated.
            find.CommandText = """
                SELECT * FROM record_relations
                WHERE user_id=$u AND from_record_id=$f AND to_record_id=$t AND relation_type=$type
                LIMIT 1
                """;
            find.Parameters.AddWithValue("$u", Uid);
            find.Parameters.AddWithValue("$f", fromId);
            find.Parameters.AddWithValue("$t", toId);
            find.Parameters.AddWithValue("$type", relationType);
            using var r = find.ExecuteReader();
            if (r.Read())
            {
                var existing = Read(r);
                // The reader is closed before the revive UPDATE runs on the same connection.
                r.Close();
                if (existing.DeletedAt.HasValue)
                {
                    using var revive = con.CreateCommand();
                    revive.CommandText = "UPDATE record_relations SET deleted_at=NULL, updated_at=$u WHERE relation_id=$id AND user_id=$owner";
                    revive.Parameters.AddWithValue("$u", now);
                    revive.Parameters.AddWithValue("$id", existing.RelationId);
                    revive.Parameters.AddWithValue("$owner", Uid);
                    revive.ExecuteNonQuery();
                    existing.DeletedAt = null;
                    // The returned object is patched to match the row; if the stored timestamp
                    // cannot be parsed, the current UTC time is used.
                    existing.UpdatedAt = Db.ParseUtc(now) ?? DateTime.UtcNow;
                }
                // An existing link is returned as stored, so projectId and eventId passed to this
                // call are not applied to it.
                return existing;
            }
        }
        using (var insert = con.CreateCommand())
        {
            insert.CommandText = """
                INSERT INTO record_relations(relation_id,user_id,from_record_id,to_record_id,
                             relation_type,project_id,event_id,created_at,updated_at,deleted_at)
                VALUES($id,$u,$f,$t,$type,$p,$e,$c,$u2,NULL)
                """;
            // The id is derived from user, endpoints and type, so re-creating the same link for
            // the same user always yields the same relation_id.
            insert.Parameters.AddWithValue("$id", CanonicalId(fromId, toId, relationType));
            insert.Parameters.AddWithValue("$u", Uid);
            insert.Parameters.AddWithValue("$f", fromId);
            insert.Parameters.AddWithValue("$t", toId);
            insert.Parameters.AddWithValue("$type", relationType);
            insert.Parameters.AddWithValue("$p", (object?)projectId ?? DBNull.Value);
            insert.Parameters.AddWithValue("$e", (object?)eventId ?? DBNull.Value);
            insert.Parameters.AddWithValue("$c", now);
            insert.Parameters.AddWithValue("$u2", now);
            insert.ExecuteNonQuery();
        }

        // The new row is read back so the caller gets the values exactly as stored; null results
        // only if that read finds nothing.
        using var cmd = con.CreateCommand();
        cmd.CommandText = """
            SELECT * FROM record_relations
            WHERE user_id=$u AND from_record_id=$f AND to_record_id=$t AND relation_type=$type
            LIMIT 1
            """;
        cmd.Parameters.AddWithValue("$u", Uid);
        cmd.Parameters.AddWithValue("$f", fromId);
        cmd.Parameters.AddWithValue("$t", toId);
        cmd.Parameters.AddWithValue("$type", relationType);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? Read(reader) : null;
    }

    private string CanonicalId(string fromId, string toId, string relationType)
    {
        // Fields are joined with newlines, e.g. user u1, from a, to b, type t gives "u1\na\nb\nt".
        // The SHA-256 hex is cut to its first 32 characters (128 bits) and lowercased.
        var raw = $"{Uid}\n{fromId}\n{toId}\n{relationType}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        return Convert.ToHexString(hash)[..32].ToLowerInvariant();
    }

    /// <summary>
    /// Returns live links in which the record is either the source or the target, newest first.
    /// </summary>
    public List<Models.RecordRelation> ListFor(string recordId)
    {
        using var con = Db.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = """
            SELECT * FROM record_relations
            WHERE user_id=$u AND deleted_at IS NULL
              AND (from_record_id=$id OR to_record_id=$id)
            ORDER BY created_at DESC
            """;
        cmd.Parameters.AddWithValue("$u", Uid);
        cmd.Parameters.AddWithValue("$id", recordId);
        var list = new List<Models.RecordRelation>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(Read(r));
        return list;
    }

    public sealed record MetaItem(string Id, int Count);

    /// <summary>
    /// For each of project_id and event_id, returns up to 100 distinct non-blank values among live
    /// links, with their link counts, most used first and ties ordered by value.
    /// </summary>
    public (List<MetaItem> Projects, List<MetaItem> Events) ListMeta()
    {
        using var con = Db.Open();
        return (ReadIds("project_id"), ReadIds("event_id"));

        List<MetaItem> ReadIds(string column)
        {
            using var cmd = con.CreateCommand();
            // The column name is interpolated into the SQL, so it is only safe with the two
            // literal names passed above.
            cmd.CommandText = $"""
                SELECT {column}, COUNT(*) FROM record_relations
                WHERE user_id=$u AND deleted_at IS NULL AND {column} IS NOT NULL AND TRIM({column}) <> ''
                GROUP BY {column} ORDER BY COUNT(*) DESC, {column} LIMIT 100
                """;
            cmd.Parameters.AddWithValue("$u", Uid);
            var list = new List<MetaItem>();
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(new MetaItem(r.GetString(0), Convert.ToInt32(r.GetInt64(1))));
            return list;
        }
    }

    /// <summary>
    /// Soft-deletes a live link and also bumps updated_at so the deletion appears in
    /// ListChangedSince. Returns false if the id is unknown, belongs to another user, or is already
    /// deleted.
    /// </summary>
    public bool Delete(string relationId)
    {
        using var con = Db.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "UPDATE record_relations SET deleted_at=$d, updated_at=$d WHERE relation_id=$id AND user_id=$u AND deleted_at IS NULL";
        var now = Db.IsoNow();
        cmd.Parameters.AddWithValue("$d", now);
        cmd.Parameters.AddWithValue("$id", relationId);
        cmd.Parameters.AddWithValue("$u", Uid);
        return cmd.ExecuteNonQuery() > 0;
    }

    public List<Models.RecordRelation> ListChangedSince(DateTime sinceUtc, int limit = 500)
    {
        using var con = Db.Open();
        using var cmd = con.CreateCommand();
        // Deleted rows are included so deletions propagate. The filter is strictly later than
        // since, and results come oldest first up to limit. The comparison is on stored text, so
        // it depends on updated_at and Db.Iso using the same format.
        cmd.CommandText = "SELECT * FROM record_relations WHERE user_id=$u AND updated_at > $s ORDER BY updated_at ASC LIMIT $n";
        cmd.Parameters.AddWithValue("$u", Uid);
        cmd.Parameters.AddWithValue("$s", Db.Iso(sinceUtc));
        cmd.Parameters.AddWithValue("$n", limit);
        var list = new List<Models.RecordRelation>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(Read(r));
        return list;
    }

    public DateTime MaxUpdatedAt()
    {
        using var con = Db.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT MAX(updated_at) FROM record_relations WHERE user_id=$u";
        cmd.Parameters.AddWithValue("$u", Uid);
        // Covers deleted rows too. With no rows MAX yields NULL, and the Unix epoch is returned.
        return Db.ParseUtc(cmd.ExecuteScalar()?.ToString()) ?? DateTime.UnixEpoch;
    }

    public bool UpsertSynced(Models.RecordRelation rel)
    {
        // The incoming user id is always replaced with this repository's scope.
        rel.UserId = Uid;
        using var con = Db.Open();
        using (var find = con.CreateCommand())
        {
            // A local row with the same from, to and type but a different id is renamed to the
            // incoming id, so the upsert below updates it instead of creating a second copy of the
            // link.
            find.CommandText = "SELECT relation_id FROM record_relations WHERE user_id=$u AND from_record_id=$f AND to_record_id=$t AND relation_type=$type LIMIT 1";
            find.Parameters.AddWithValue("$u", Uid);
            find.Parameters.AddWithValue("$f", rel.FromRecordId);
            find.Parameters.AddWithValue("$t", rel.ToRecordId);
            find.Parameters.AddWithValue("$type", rel.RelationType);
            var existingId = find.ExecuteScalar()?.ToString();
            if (!string.IsNullOrEmpty(existingId) && existingId != rel.RelationId)
            {
                try
                {
                    using var rename = con.CreateCommand();
                    rename.CommandText = "UPDATE record_relations SET relation_id=$new WHERE relation_id=$old AND user_id=$u";
                    rename.Parameters.AddWithValue("$new", rel.RelationId);
                    rename.Parameters.AddWithValue("$old", existingId);
                    rename.Parameters.AddWithValue("$u", Uid);
                    rename.ExecuteNonQuery();
                }
                catch (Microsoft.Data.Sqlite.SqliteException) { return false; }
            }
        }

        DateTime? localUpdated = null;
        using (var cur = con.CreateCommand())
        {
            cur.CommandText = "SELECT updated_at FROM record_relations WHERE relation_id=$id AND user_id=$u";
            cur.Parameters.AddWithValue("$id", rel.RelationId);
            cur.Parameters.AddWithValue("$u", Uid);
            using var r = cur.ExecuteReader();
            if (r.Read()) localUpdated = Db.ParseUtc(r.IsDBNull(0) ? null : r.GetString(0));
        }
        // The local copy wins when it is as new as or newer than the incoming one, and false is
        // returned.
        if (localUpdated.HasValue && localUpdated.Value >= rel.UpdatedAt) return false;

        using var cmd = con.CreateCommand();
        // The conflict branch repeats the same-user and strictly-newer checks in SQL, so an update
        // that would lose is skipped.
        cmd.CommandText = """
            INSERT INTO record_relations(relation_id,user_id,from_record_id,to_record_id,
                             relation_type,project_id,event_id,created_at,updated_at,deleted_at)
            VALUES($id,$u,$f,$t,$type,$p,$e,$c,$upd,$del)
            ON CONFLICT(relation_id) DO UPDATE SET
                from_record_id=excluded.from_record_id,
                to_record_id=excluded.to_record_id,
                relation_type=excluded.relation_type,
                project_id=excluded.project_id,
                event_id=excluded.event_id,
                created_at=excluded.created_at,
                updated_at=excluded.updated_at,
                deleted_at=excluded.deleted_at
            WHERE record_relations.user_id = excluded.user_id
              AND (record_relations.updated_at IS NULL OR record_relations.updated_at < excluded.updated_at)
            """;
        cmd.Parameters.AddWithValue("$id", rel.RelationId);
        cmd.Parameters.AddWithValue("$u", Uid);
        cmd.Parameters.AddWithValue("$f", rel.FromRecordId);
        cmd.Parameters.AddWithValue("$t", rel.ToRecordId);
        cmd.Parameters.AddWithValue("$type", rel.RelationType);
        cmd.Parameters.AddWithValue("$p", (object?)rel.ProjectId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$e", (object?)rel.EventId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$c", Db.Iso(rel.CreatedAt));
        cmd.Parameters.AddWithValue("$upd", Db.Iso(rel.UpdatedAt));
        cmd.Parameters.AddWithValue("$del", rel.DeletedAt.HasValue ? (object)Db.Iso(rel.DeletedAt.Value) : DBNull.Value);
        // true means the statement ran without error; when the conflict condition blocks the
        // update, no row changes but true is still returned.
        try { cmd.ExecuteNonQuery(); return true; }
        catch (Microsoft.Data.Sqlite.SqliteException) { return false; }
    }

    /// <summary>
    /// Columns are read by name, so SELECT * column order does not matter. A missing created_at
    /// falls back to now. updated_at falls back to created_at, then to now. A null deleted_at marks
    /// the link as live.
    /// </summary>
    private static Models.RecordRelation Read(Microsoft.Data.Sqlite.SqliteDataReader r) => new()
    {
        RelationId = r.GetString(r.GetOrdinal("relation_id")),
        UserId = r.IsDBNull(r.GetOrdinal("user_id")) ? null : r.GetString(r.GetOrdinal("user_id")),
        FromRecordId = r.GetString(r.GetOrdinal("from_record_id")),
        ToRecordId = r.GetString(r.GetOrdinal("to_record_id")),
        RelationType = r.GetString(r.GetOrdinal("relation_type")),
        ProjectId = r.IsDBNull(r.GetOrdinal("project_id")) ? null : r.GetString(r.GetOrdinal("project_id")),
        EventId = r.IsDBNull(r.GetOrdinal("event_id")) ? null : r.GetString(r.GetOrdinal("event_id")),
        CreatedAt = Db.ParseUtc(r.IsDBNull(r.GetOrdinal("created_at")) ? null : r.GetString(r.GetOrdinal("created_at"))) ?? DateTime.UtcNow,
        UpdatedAt = Db.ParseUtc(r.IsDBNull(r.GetOrdinal("updated_at")) ? null : r.GetString(r.GetOrdinal("updated_at")))
            ?? Db.ParseUtc(r.IsDBNull(r.GetOrdinal("created_at")) ? null : r.GetString(r.GetOrdinal("created_at")))
            ?? DateTime.UtcNow,
        DeletedAt = r.IsDBNull(r.GetOrdinal("deleted_at")) ? null : Db.ParseUtc(r.GetString(r.GetOrdinal("deleted_at")))
    };
}
