using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Microsoft.Data.Sqlite;

namespace Torveto.Data;

public static class Db
{
    public const int SchemaVersion = 5;
    /// <summary>
    /// Produces exactly 27 characters: 19 for date and time, a dot, six fraction digits and the
    /// literal Z. The length checks in MigrateTimestamps depend on that count.
    /// </summary>
    public const string IsoFormat = "yyyy-MM-ddTHH:mm:ss.ffffff'Z'";

    /// <summary>
    /// 当前进程是否真的建出了 FTS5 表。
    /// 防御式编程：万一某台 Windows 自带 SQLite 没编进 FTS5，宿主必须照常启动，
    /// 关键词检索自动退回 LIKE（只是慢一些），绝不能因为这个能力缺失让软件打不开。
    /// </summary>
    public static bool FtsAvailable { get; private set; }

    public static void Initialize(string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        DbPath = Path.Combine(dataDir, "recollect.sqlite3");
        // Read before BackupIfMigrationNeeded and before any schema step, so this is the version
        // the file had at startup. A missing or unreadable file counts as 0, which also triggers
        // MigrateMeetingPlain.
        int prevVersion = File.Exists(DbPath) ? ReadUserVersion(DbPath) : 0;
        BackupIfMigrationNeeded();
        // Goes through Open so this connection has foreign_keys on, which the CASCADE clauses in
        // record_relations rely on.
        using var con = Open();
        using (var cmd = con.CreateCommand())
        {
            // IF NOT EXISTS leaves an older items table untouched. Columns that table may lack are
            // added afterwards by TryAddColumn.
            cmd.CommandText = """
                CREATE TABLE IF NOT EXISTS items (
                    id TEXT PRIMARY KEY,
                    title TEXT NOT NULL,
                    content TEXT NOT NULL DEFAULT '',
                    summary TEXT NOT NULL DEFAULT '',
                    tags TEXT NOT NULL DEFAULT '[]',
                    people TEXT NOT NULL DEFAULT '[]',
                    event_date TEXT,
                    todo TEXT,
                    file_name TEXT,
                    stored_name TEXT,
                    mime_type TEXT,
                    status TEXT NOT NULL DEFAULT 'ready',
                    created_at TEXT NOT NULL,
                    updated_at TEXT NOT NULL,
                    origin TEXT,
                    source_id TEXT
                );
                """;
            cmd.ExecuteNonQuery();

            TryAddColumn(con, "origin", "ALTER TABLE items ADD COLUMN origin TEXT");
            TryAddColumn(con, "source_id", "ALTER TABLE items ADD COLUMN source_id TEXT");
            TryAddColumn(con, "user_id", "ALTER TABLE items ADD COLUMN user_id TEXT");
            TryAddIndex(con, "idx_items_user_id", "CREATE INDEX IF NOT EXISTS idx_items_user_id ON items(user_id)");
            // The WHERE clause keeps rows with no source_id outside the uniqueness rule, so one
            // source_id may repeat only across different user_id values. TryAddIndex swallows any
            // SqliteException raised here, so a failed build does not stop startup.
            TryAddIndex(con, "idx_items_source_id_user",
                "CREATE UNIQUE INDEX IF NOT EXISTS idx_items_source_id_user ON items(user_id, source_id) WHERE source_id IS NOT NULL");
            using (var dropOld = con.CreateCommand())
            {
                // Dropped only after the per-user unique index above has been attempted, so
                // source_id uniqueness is now scoped by user_id instead.
                dropOld.CommandText = "DROP INDEX IF EXISTS idx_items_source_id";
                dropOld.ExecuteNonQuery();
            }

            MigrateEscapedLists(con);
            CreateSyncTables(con);
            MigrateReminderState(con);
            MigrateTimestamps(con);
            MigrateIndexColumns(con);
            MigrateSearchIndex(con);
            MigrateRelations(con);
            if (prevVersion < 5) MigrateMeetingPlain(con);
            SetUserVersion(con, SchemaVersion);
        }
    }

    /// <summary>
    /// 内容类型与索引状态（幂等）：
    /// - 新增 content_type / source_type / index_status 等列；
    /// - 复合索引服务按 user_id 的只读检索。
    /// 注意：这一步只建结构并做无损回填，绝不改写任何已有数据。
    /// </summary>
    private static void MigrateIndexColumns(SqliteConnection con)
    {
        TryAddColumn(con, "content_type", "ALTER TABLE items ADD COLUMN content_type TEXT");
        TryAddColumn(con, "source_type", "ALTER TABLE items ADD COLUMN source_type TEXT");
        // ALTER TABLE ADD COLUMN with NOT NULL requires a non-null default. 'pending' satisfies
        // that, and it also fills every existing row at the moment the column appears.
        TryAddColumn(con, "index_status", "ALTER TABLE items ADD COLUMN index_status TEXT NOT NULL DEFAULT 'pending'");
        TryAddColumn(con, "indexed_at", "ALTER TABLE items ADD COLUMN indexed_at TEXT");
        TryAddColumn(con, "index_error", "ALTER TABLE items ADD COLUMN index_error TEXT");
        TryAddIndex(con, "idx_items_user_created", "CREATE INDEX IF NOT EXISTS idx_items_user_created ON items(user_id, created_at DESC)");
        TryAddIndex(con, "idx_items_user_index", "CREATE INDEX IF NOT EXISTS idx_items_user_index ON items(user_id, index_status)");

        // 无损回填：只补齐缺失值，已有非空值一律保留
        using var cmd = con.CreateCommand();
        // CASE branches are tried in order. For example, mime_type 'image/png' with a stored_name
        // still becomes 'image'. A null mime_type with stored_name 'a.pdf' becomes 'file', and
        // origin 'MeetingNotes' becomes 'meeting' before the '%Watch%' test is reached. LIKE
        // ignores ASCII case here, so 'Image/PNG' also matches.
        cmd.CommandText = """
            UPDATE items SET content_type =
                CASE
                    WHEN mime_type LIKE 'image/%' THEN 'image'
                    WHEN mime_type LIKE 'audio/%' THEN 'audio'
                    WHEN stored_name IS NOT NULL AND TRIM(stored_name) <> '' THEN 'file'
                    ELSE 'text'
                END
            WHERE content_type IS NULL OR TRIM(content_type) = '';

            UPDATE items SET source_type =
                CASE
                    WHEN origin LIKE '%Meeting%' THEN 'meeting'
                    WHEN origin LIKE '%Watch%' THEN 'watch'
                    WHEN origin IS NULL OR TRIM(origin) = '' THEN 'manual'
                    ELSE 'collector'
                END
            WHERE source_type IS NULL OR TRIM(source_type) = '';

            UPDATE items SET index_status = 'pending'
            WHERE index_status IS NULL OR TRIM(index_status) = '';
            """;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// FTS5 全文检索（使用 trigram 分词，中文 3 字符以上可索引）。
    /// 设计：
    /// - 外部内容表 items_fts 由触发器在 items 的增删改时自动维护，业务层不用操心；
    /// - 首次建表后立刻 rebuild 把历史数据灌进去；
    /// - 整块 try/catch：极端情况下缺 FTS5 就整体退回 LIKE，宿主照常启动。
    /// </summary>
    private static void MigrateSearchIndex(SqliteConnection con)
    {
        // Reset first so a failure in either try block below leaves the flag false for this
        // process.
        FtsAvailable = false;
        bool existed;
        using (var check = con.CreateCommand())
        {
            check.CommandText =
                "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='items_fts'";
            // Checked before CREATE runs, so the rebuild further down happens only on the start
            // that first creates items_fts.
            existed = Convert.ToInt64(check.ExecuteScalar()) > 0;
        }

        try
        {
            using (var create = con.CreateCommand())
            {
                // This is an external-content table keyed by the implicit integer rowid of items,
                // not by its TEXT id. It stores only the index, and the triggers must feed it the
                // same values that items holds.
                create.CommandText = """
                    CREATE VIRTUAL TABLE IF NOT EXISTS items_fts USING fts5(
                        title, content, summary, tags, people, todo,
                        content='items', content_rowid='rowid',
                        tokenize='trigram'
                    );
                    """;
                create.ExecuteNonQuery();
                // Set as soon as the virtual table exists. A later trigger failure clears it
                // again.
                FtsAvailable = true;
            }
        }
        catch (SqliteException ex)
        {
            Console.WriteLine("[拾遗] FTS5/trigram 不可用，关键词检索退回 LIKE: " + ex.Message);
            // Returning here skips the triggers and the rebuild. Without FTS5, items_fts was never
            // created and trigger creation would fail.
            return;
        }

        try
        {
            using (var trigger = con.CreateCommand())
            {
                // external content 表维护：DELETE / UPDATE 用 'delete' 命令带上旧值把旧行从索引摘掉，
                // UPDATE 之后再插入新值；行之间按 rowid 对应。
                trigger.CommandText = """
                    CREATE TRIGGER IF NOT EXISTS items_fts_ai AFTER INSERT ON items BEGIN
                        INSERT INTO items_fts(rowid,title,content,summary,tags,people,todo)
                        VALUES (new.rowid,new.title,new.content,new.summary,new.tags,new.people,new.todo);
                    END;

                    CREATE TRIGGER IF NOT EXISTS items_fts_ad AFTER DELETE ON items BEGIN
                        INSERT INTO items_fts(items_fts,rowid,title,content,summary,tags,people,todo)
                        VALUES ('delete',old.rowid,old.title,old.content,old.summary,old.tags,old.people,old.todo);
                    END;

                    CREATE TRIGGER IF NOT EXISTS items_fts_au
                    AFTER UPDATE OF title,content,summary,tags,people,todo ON items BEGIN
                        INSERT INTO items_fts(items_fts,rowid,title,content,summary,tags,people,todo)
                        VALUES ('delete',old.rowid,old.title,old.content,old.summary,old.tags,old.people,old.todo);
                        INSERT INTO items_fts(rowid,title,content,summary,tags,people,todo)
                        VALUES (new.rowid,new.title,new.content,new.summary,new.tags,new.people,new.todo);
                    END;
                    """;
                // The update trigger fires only when one of the six indexed columns changes. Edits
                // to status, timestamps or index_status leave the index alone.
                trigger.ExecuteNonQuery();
            }
        }
        catch (SqliteException ex)
        {
            Console.WriteLine("[拾遗] FTS5 触发器创建失败: " + ex.Message);
            FtsAvailable = false;
            return;
        }
        if (!existed)
        {
            try
            {
                using var reb = con.CreateCommand();
                // The 'rebuild' command re-reads every items row into the index. Here it loads
                // rows that existed before the triggers did.
                reb.CommandText = "INSERT INTO items_fts(items_fts) VALUES('rebuild')";
                reb.ExecuteNonQuery();
            }
            catch (SqliteException ex)
            {
                // Only logged. FtsAvailable stays true even though the rebuild did not complete.
                Console.WriteLine("[拾遗] FTS5 回填失败: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// 记录关系表（record_relations）。
    /// 把"项目/日程/会议/地点"这些跨记录关系从 items.content 自由文本里抽出来变成一等公民：
    /// - from_record_id / to_record_id 指向 items.id（ON DELETE CASCADE，删一边关系自动清掉）；
    /// - relation_type 表示关系类型；
    /// - UNIQUE(user_id,from,to,type) 防同一条关系被重复插入。
    /// 不动 items 结构，纯新增：不会改任何已有数据。
    /// </summary>
    private static void MigrateRelations(SqliteConnection con)
    {
        using var cmd = con.CreateCommand();
        // These CREATE statements do not add columns to an older record_relations table. The
        // ALTERs that follow cover updated_at and deleted_at.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS record_relations (
                relation_id    TEXT PRIMARY KEY,
                user_id        TEXT,
                from_record_id TEXT NOT NULL,
                to_record_id   TEXT NOT NULL,
                relation_type  TEXT NOT NULL,
                project_id     TEXT,
                event_id       TEXT,
                created_at     TEXT NOT NULL,
                updated_at     TEXT,
                deleted_at     TEXT,
                UNIQUE(user_id, from_record_id, to_record_id, relation_type),
                FOREIGN KEY (from_record_id) REFERENCES items(id) ON DELETE CASCADE,
                FOREIGN KEY (to_record_id)   REFERENCES items(id) ON DELETE CASCADE
            );
            CREATE INDEX IF NOT EXISTS idx_rel_user_from ON record_relations(user_id, from_record_id);
            CREATE INDEX IF NOT EXISTS idx_rel_user_to   ON record_relations(user_id, to_record_id);
            CREATE INDEX IF NOT EXISTS idx_rel_project   ON record_relations(user_id, project_id);
            CREATE INDEX IF NOT EXISTS idx_rel_event     ON record_relations(user_id, event_id);
            """;
        cmd.ExecuteNonQuery();
        // 升级已有库安全补 updated_at / deleted_at，然后
        // 把历史行（created_at）回填成 updated_at，避免 WHERE updated_at > ? 把老关系全过滤掉
        TryAddRelationColumn(con, "updated_at", "ALTER TABLE record_relations ADD COLUMN updated_at TEXT");
        TryAddRelationColumn(con, "deleted_at", "ALTER TABLE record_relations ADD COLUMN deleted_at TEXT");
        using (var backfill = con.CreateCommand())
        {
            // Example: a relation created before updated_at existed has updated_at NULL, so a
            // filter like updated_at > X would never return it. Copying created_at gives it a
            // comparable value.
            backfill.CommandText = "UPDATE record_relations SET updated_at=created_at WHERE updated_at IS NULL OR TRIM(updated_at)=''";
            backfill.ExecuteNonQuery();
        }
        // Created only after the ALTER above, because on an upgraded table the updated_at column
        // may not have existed until then.
        TryAddIndex(con, "idx_rel_updated", "CREATE INDEX IF NOT EXISTS idx_rel_updated ON record_relations(user_id, updated_at)");
    }

    /// <summary>
    /// v5：清会议记录的多余字段。
    /// 一次性回填：MeetingNotes 来源的条目 todo 一律清空；summary 命中会议结构标题的也清掉。
    /// </summary>
    private static void MigrateMeetingPlain(SqliteConnection con)
    {
        using var cmd = con.CreateCommand();
        // Matches origin exactly, unlike the '%Meeting%' pattern used for source_type. Each LIKE
        // clears the whole summary when any one of the listed headings appears in it.
        cmd.CommandText = """
            UPDATE items SET todo = NULL WHERE origin = 'MeetingNotes';
            UPDATE items SET summary = ''
            WHERE origin = 'MeetingNotes'
              AND (summary LIKE '%会议主题%'
                OR summary LIKE '%关键决定%'
                OR summary LIKE '%待办事项%'
                OR summary LIKE '%讨论要点%'
                OR summary LIKE '%未决问题%');
            """;
        cmd.ExecuteNonQuery();
    }

    private static void TryAddRelationColumn(SqliteConnection con, string column, string ddl)
    {
        using var check = con.CreateCommand();
        // Same check-then-ALTER pattern as TryAddColumn, but bound to the record_relations table.
        check.CommandText = "SELECT COUNT(*) FROM pragma_table_info('record_relations') WHERE name=$c";
        check.Parameters.AddWithValue("$c", column);
        if (Convert.ToInt64(check.ExecuteScalar()) > 0) return;
        using var add = con.CreateCommand();
        add.CommandText = ddl;
        add.ExecuteNonQuery();
    }

    // ───── 数据库快照 + 备份 ─────

    /// <summary>读 PRAGMA user_version。文件不存在或读不到一律返 0。</summary>
    private static int ReadUserVersion(string path)
    {
        try
        {
            using var con = new SqliteConnection($"Data Source={path}");
            con.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "PRAGMA user_version";
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
        catch { return 0; }
    }

    private static void SetUserVersion(SqliteConnection con, int version)
    {
        using var cmd = con.CreateCommand();
        cmd.CommandText = $"PRAGMA user_version={version}";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// 在任何 ALTER 之前做一份快照。优先 VACUUM INTO（原子、不被 WAL 卡住），
    /// 失败时退回文件复制（WAL 模式下可能不完整，但比什么都不留强）。
    /// 同一个版本只备份一次——重启不会再生成第二份。
    /// </summary>
    private static void BackupIfMigrationNeeded()
    {
        if (!File.Exists(DbPath)) return;          // 全新安装库还不存在，没东西可备份
        // Because Initialize raises user_version only after every step succeeds, a start that
        // throws earlier leaves the version low, and the next start takes another snapshot.
        int current = ReadUserVersion(DbPath);
        if (current >= SchemaVersion) return;      // 已是最新版，跳过
        // For example, a file at version 4 gets DbPath plus ".bak-v4-" plus the local date and
        // time to the second. Two upgrades within the same second would share one name.
        string backupPath = DbPath + $".bak-v{current}-{DateTime.Now:yyyyMMdd-HHmmss}";
        try
        {
            using var con = new SqliteConnection($"Data Source={DbPath}");
            con.Open();
            using var cmd = con.CreateCommand();
            // SQLite accepts the target file name of VACUUM INTO as an expression, which is why it
            // can be bound like a value.
            cmd.CommandText = "VACUUM INTO $p";
            cmd.Parameters.AddWithValue("$p", backupPath);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            // The copy runs only if VACUUM INTO threw. It overwrites any file already at
            // backupPath.
            try { File.Copy(DbPath, backupPath, overwrite: true); }
            catch (Exception ex2)
            {
                Console.WriteLine($"[拾遗] 数据库迁移备份失败: {ex.Message} / {ex2.Message}");
                return;
            }
        }
        // Reached only when one of the two backup methods succeeded. A total failure logs and
        // returns above, and the migration continues without a snapshot.
        Console.WriteLine($"[拾遗] 数据库升级前备份: {backupPath}");
    }

    private static void MigrateReminderState(SqliteConnection con)
    {
        // 老库可能还是早期建的表（reminder_state(item_id PK, snoozed_until, done_at)）
        // 缺的列逐个补上，新加列保持 NULL 即可
        foreach (var (col, ddl) in new (string, string)[]
        {
            ("next_at",          "ALTER TABLE reminder_state ADD COLUMN next_at TEXT"),
            ("mode",             "ALTER TABLE reminder_state ADD COLUMN mode TEXT"),
            ("interval_minutes", "ALTER TABLE reminder_state ADD COLUMN interval_minutes INTEGER"),
            ("reminded_count",   "ALTER TABLE reminder_state ADD COLUMN reminded_count INTEGER NOT NULL DEFAULT 0"),
            ("planned_at",       "ALTER TABLE reminder_state ADD COLUMN planned_at TEXT"),
            ("last_decision",    "ALTER TABLE reminder_state ADD COLUMN last_decision TEXT"),
            ("todo_text",        "ALTER TABLE reminder_state ADD COLUMN todo_text TEXT"),
        })
        {
            using var check = con.CreateCommand();
            check.CommandText = "SELECT COUNT(*) FROM pragma_table_info('reminder_state') WHERE name=$c";
            check.Parameters.AddWithValue("$c", col);
            if (Convert.ToInt64(check.ExecuteScalar()) > 0) continue;
            using var add = con.CreateCommand();
            add.CommandText = ddl;
            add.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// 历史脏数据归位：created_at / updated_at 原本是 .NET 默认 ISO（"2026-01-13T20:18:27.9856824Z"，
    /// 长度 ≠ 27），在字符串排序里会和统一格式的 27 位串比较错位，
    /// 让同秒落地的多条记录排序不稳定。
    /// 启动一次性规范化：round-trip 解析后落到微秒，重写为统一格式。
    /// 只动长度 ≠ 27 的行，正常数据不受影响；解析失败的单条跳过。
    /// </summary>
    private static void MigrateTimestamps(SqliteConnection con)
    {
        var rows = new List<(string id, string createdAt, string updatedAt)>();
        using (var scan = con.CreateCommand())
        {
            // A 27-character string is taken as already normalized. For example, a value with
            // seven fraction digits is 28 characters, so it is selected and rewritten with six.
            scan.CommandText = "SELECT id, created_at, updated_at FROM items WHERE length(created_at)<>27 OR length(updated_at)<>27";
            using var r = scan.ExecuteReader();
            while (r.Read())
            {
                var id = r.GetString(0);
                var ca = ParseUtc(r.IsDBNull(1) ? null : r.GetString(1));
                var ua = ParseUtc(r.IsDBNull(2) ? null : r.GetString(2));
                if (ca is null || ua is null) continue;
                rows.Add((id, Iso(ca.Value), Iso(ua.Value)));
            }
        }
        if (rows.Count == 0) return;
        // Updates run only after the reader has been disposed, all in one transaction, so either
        // every collected row is rewritten or none is.
        using var tx = con.BeginTransaction();
        foreach (var (id, ca, ua) in rows)
        {
            using var up = con.CreateCommand();
            up.Transaction = tx;
            up.CommandText = "UPDATE items SET created_at=$c, updated_at=$u WHERE id=$i";
            up.Parameters.AddWithValue("$c", ca);
            up.Parameters.AddWithValue("$u", ua);
            up.Parameters.AddWithValue("$i", id);
            up.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// 给文件同步阶段建的表。
    /// - chat_messages：问答历史（user_id 留空 = 匿名客户端，无账号区分）
    /// - tombstones：本端删除过的 id；用于两地双删一致性
    /// - sync_meta：本地 KV（last_push_at 等）
    /// </summary>
    private static void CreateSyncTables(SqliteConnection con)
    {
        using var cmd = con.CreateCommand();
        // All plain CREATE IF NOT EXISTS statements, so running this on every start is harmless.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS chat_messages (
                id         TEXT PRIMARY KEY,
                user_id    TEXT,
                role       TEXT NOT NULL,
                content    TEXT NOT NULL,
                created_at TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_chat_user_ts ON chat_messages(user_id, created_at);

            CREATE TABLE IF NOT EXISTS tombstones (
                id         TEXT PRIMARY KEY,
                user_id    TEXT,
                deleted_at TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_tomb_user_ts ON tombstones(user_id, deleted_at);

            CREATE TABLE IF NOT EXISTS sync_meta (
                key   TEXT PRIMARY KEY,
                value TEXT NOT NULL
            );

            -- 附件发送水位：这是哪个 stored_name、按哪个 updated_at 推上去的。
            -- 没有它的话每轮同步都要把同一张图重新读盘 + base64，纯浪费。
            CREATE TABLE IF NOT EXISTS synced_files (
                id         TEXT PRIMARY KEY,
                updated_at TEXT NOT NULL
            );

            -- 提醒状态。除了「用户按了稍后/完成」，还存 AI 排的提醒计划：
            -- next_at 下次什么时候提醒、mode 只提醒一次还是要反复、
            -- reminded_count 已经提醒过几次、last_decision AI 上一次的判断。
            -- 这些只在本机，不改 items 本身，所以不会把同步数据搞脏。
            CREATE TABLE IF NOT EXISTS reminder_state (
                item_id          TEXT PRIMARY KEY,
                snoozed_until    TEXT,
                done_at          TEXT,
                next_at          TEXT,
                mode             TEXT,
                interval_minutes INTEGER,
                reminded_count   INTEGER NOT NULL DEFAULT 0,
                planned_at       TEXT,
                last_decision    TEXT,
                todo_text        TEXT
            );
            """;
        cmd.ExecuteNonQuery();
    }

    // ───── 时间 / 格式工具 ─────

    /// <summary>当前 UTC 时刻，落到微秒。</summary>
    public static DateTime UtcNowFloored() => Floor(DateTime.UtcNow);

    /// <summary>把任意 DateTime 落到 10 ticks（1 微秒），保证与另一端的输出字节级一致。</summary>
    public static DateTime Floor(DateTime value)
    {
        var utc = value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
        // Drops the sub-microsecond digit, because one tick is 100 ns. For example, fraction ticks
        // 9856824 become 9856820, which IsoFormat prints as 985682. A DateTime whose Kind is Local
        // or Unspecified is converted from local time first.
        var floored = new DateTime(utc.Ticks - (utc.Ticks % 10L), DateTimeKind.Utc);
        return floored;
    }

    /// <summary>当前 UTC 的 ISO 字符串，精度落到微秒、固定 27 字节。</summary>
    public static string IsoNow() => Iso(Floor(DateTime.UtcNow));

    /// <summary>把一个 DateTime 转成 UTC 并格式化成契约要求的 ISO。</summary>
    public static string Iso(DateTime utc) => Floor(utc).ToString(IsoFormat, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>解析收到的 ISO 字符串。失败返回 null。</summary>
    public static DateTime? ParseUtc(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // RoundtripKind keeps a trailing Z as Utc and turns an explicit offset into Local time.
        // Text with no zone is Unspecified, which ToUniversalTime then treats as local time.
        if (!DateTime.TryParse(raw,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var dt))
        {
            return null;
        }
        // 统一为 UTC Kind
        return dt.Kind == DateTimeKind.Utc ? dt : dt.ToUniversalTime();
    }

    private static void MigrateEscapedLists(SqliteConnection con)
    {
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT id, tags, people FROM items WHERE tags LIKE '%\\u%' OR people LIKE '%\\u%'";
        var rows = new List<(string id, string tags, string people)>();
        using (var r = cmd.ExecuteReader())
        {
            while (r.Read())
            {
                var id = r.GetString(0);
                var tags = Models.Item.ToJsonList(Models.Item.ParseJsonList(r.IsDBNull(1) ? null : r.GetString(1)));
                var people = Models.Item.ToJsonList(Models.Item.ParseJsonList(r.IsDBNull(2) ? null : r.GetString(2)));
                rows.Add((id, tags, people));
            }
        }
        if (rows.Count == 0) return;
        using var tx = con.BeginTransaction();
        foreach (var (id, tags, people) in rows)
        {
            using var up = con.CreateCommand();
            up.Transaction = tx;
            up.CommandText = "UPDATE items SET tags=$t, people=$p WHERE id=$i";
            up.Parameters.AddWithValue("$t", tags);
            up.Parameters.AddWithValue("$p", people);
            up.Parameters.AddWithValue("$i", id);
            up.ExecuteNonQuery();
        }
        tx.Commit();
    }

    private static void TryAddColumn(SqliteConnection con, string column, string ddl)
    {
        using var check = con.CreateCommand();
        check.CommandText = "SELECT COUNT(*) FROM pragma_table_info('items') WHERE name=$c";
        check.Parameters.AddWithValue("$c", column);
        if (Convert.ToInt64(check.ExecuteScalar()) > 0) return;
        using var add = con.CreateCommand();
        add.CommandText = ddl;
        add.ExecuteNonQuery();
    }

    private static void TryAddIndex(SqliteConnection con, string name, string ddl)
    {
        // CREATE INDEX IF NOT EXISTS 自带幂等，但极个别路径（PRAGMA 锁竞争）会抛错，包一层吞掉
        using var cmd = con.CreateCommand();
        cmd.CommandText = ddl;
        // Any SqliteException is swallowed, including one from a failed unique index build. The
        // index stays missing until some later start succeeds.
        try { cmd.ExecuteNonQuery(); } catch (SqliteException) { /* 已存在或竞争，下次启动再试 */ }
    }

    /// <summary>
    /// Empty until Initialize assigns it. Open, ReadUserVersion and the backup all build their
    /// connection string from it.
    /// </summary>
    public static string DbPath { get; private set; } = string.Empty;

    /// <summary>
    /// The caller owns the returned open connection and must dispose it. foreign_keys is a
    /// per-connection setting, so connections made elsewhere do not enforce the record_relations
    /// CASCADE. journal_mode=WAL is stored in the file itself once set.
    /// </summary>
    public static SqliteConnection Open()
    {
        var con = new SqliteConnection($"Data Source={DbPath}");
        con.Open();
        using (var cmd = con.CreateCommand())
        {
            cmd.CommandText = "PRAGMA foreign_keys=ON; PRAGMA journal_mode=WAL;";
            cmd.ExecuteNonQuery();
        }
        return con;
    }
}
