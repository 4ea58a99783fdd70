/*
 * Turns user text, images, collected messages and meeting summaries into stored memory items, and
 * keeps their search vectors in step. Each intake path inserts a row, clears the search cache and
 * hands slow work to background tasks. ProcessAsync asks the AI for fields under a deadline, falls
 * back to FallbackMetadata through Merge, writes the result via ApplyMetadata and then embeds the
 * item; VectorizeWithRetryAsync and UpgradeAsync pick up whatever missed its deadline. Vector
 * outcomes are written to each row's index status, and ItemProcessed signals a finished item.
 * Deletes write sync tombstones before they remove rows, uploads and vectors.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using Torveto.Models;
using ChatMessage = Torveto.Services.AiService.ChatMessage;

namespace Torveto.Services;

/// <summary>业务编排（参考 memory-system/MemoryService）：入库 → AI 整理 → 向量化。</summary>
public class MemoryService
{
    /// <summary>
    /// Every row read and write in this class goes through this repository, including the index
    /// status that records whether a vector upsert completed or failed; the vector data itself
    /// lives in _vectors.
    /// </summary>
    private readonly Torveto.Data.ItemRepository _repo = new();
    private readonly VectorStore _vectors;
    private readonly AiService _ai;
    /// <summary>
    /// Holds dataDir/uploads, which the constructor creates; each stored image is named after its
    /// item id, and every delete path joins StoredName with this folder.
    /// </summary>
    private readonly string _uploadsDir;

    /// <summary>
    /// Deadline for AI extraction of text-only items in ProcessAsync; once it passes, the
    /// rule-based result is written and UpgradeAsync retries with 30 seconds.
    /// </summary>
    private const int FastExtractDeadlineMs = 4000;
    /// <summary>
    /// Deadline for items with a stored image, chosen by whether StoredName is non-blank.
    /// </summary>
    private const int ImageExtractDeadlineMs = 15000;
    /// <summary>
    /// Content longer than this is cut before it goes to the model; a 5000-char note sends its
    /// first 4000 chars plus a truncation marker.
    /// </summary>
    private const int MaxExtractChars = 4000;

    /// <summary>同步存储；全局只保留一份，跟着 MemoryService 的生命周期走。</summary>
    public Torveto.Data.SyncStore Sync { get; } = new();

    /// <summary>条目整理（AI 解析 + 向量化）完成后触发，参数是条目 id；
    /// 看板的整理指示灯靠它从「整理中」翻成「已整理」。</summary>
    public event Action<string>? ItemProcessed;

    /// <summary>
    /// Creating the uploads folder here lets Ingest write image files without checking for the
    /// folder first.
    /// </summary>
    public MemoryService(string dataDir, AppConfig config)
    {
        _vectors = new VectorStore(dataDir);
        _ai = new AiService(config);
        _uploadsDir = Path.Combine(dataDir, "uploads");
        Directory.CreateDirectory(_uploadsDir);
    }

    public Torveto.Data.ItemRepository Repo => _repo;
    public VectorStore Vectors => _vectors;
    public AiService Ai => _ai;

    /// <summary>当前登录用户；未登录时落到 default。</summary>
    public static string WorkspaceId => Services.MultiUser.AuthService.CurrentUserId ?? "default";
    /// <summary>
    /// Null when nobody is signed in, so rows created then carry a null UserId, while WorkspaceId
    /// maps the same case to "default" for the vector store.
    /// </summary>
    private static string? CurrentOwnerId => Services.MultiUser.AuthService.CurrentUserId;

    /// <summary>写了记忆之后让搜索缓存立刻作废，否则「刚记的东西搜不到」。</summary>
    private static void InvalidateSearchCache() => App.Search?.InvalidateCache();

    /// <summary>入库：图片存文件 + 写数据库占位行 + 后台跑 AI 整理（参考 ingest()，
    /// 规则兜底后再异步接 AI，接入失败则保留兜底结果）。</summary>
    public Item? Ingest(string content, string? imagePath, out string? error)
    {
        error = null;
        // A null or whitespace-only text counts as empty, so the item is rejected only when there
        // is also no image.
        content = (content ?? string.Empty).Trim();
        if (content.Length == 0 && imagePath == null) { error = "请填写文字或选择图片"; return null; }

        // The "N" format gives 32 hex chars, the same length as the hash-derived ids that
        // IngestMessages and IngestMeetingNote cut to 32.
        var id = Guid.NewGuid().ToString("N");
        string? storedName = null, fileName = null, mimeType = null;
        if (imagePath != null)
        {
            try
            {
                // The whole file is read before the size check, and the limit is 12 × 1024 × 1024
                // = 12,582,912 bytes.
                var raw = File.ReadAllBytes(imagePath);
                if (raw.Length > 12 * 1024 * 1024) { error = "图片不能超过 12 MB"; return null; }
                // 统一转成够看的大小再存，详情页、拖出的文件和微信推送都只用这份。
                var processed = ImageService.Process(raw);
                // The file name is the item id plus the extension from ImageService, so each item
                // owns exactly one upload, and Delete finds it through StoredName.
                storedName = id + processed.Extension;
                File.WriteAllBytes(Path.Combine(_uploadsDir, storedName), processed.Bytes);
                mimeType = processed.MimeType;
                // 前端传来的临时文件名带有 GUID 前缀（torveto-up-xxx-原文件名），
                // 去掉前缀只留用户看得懂的原名（参考 storage.store_upload）
                var baseName = Path.GetFileName(imagePath);
                // For example, "torveto-up-" followed by 32 hex chars, a dash and "photo.png"
                // becomes "photo.png"; if stripping leaves only whitespace, the unmodified base
                // name is kept.
                var cleaned = Regex.Replace(baseName, @"^torveto-up-[0-9a-fA-F]{32}-", "");
                fileName = string.IsNullOrWhiteSpace(cleaned) ? baseName : cleaned;
            }
            catch (InvalidDataException ex)
            {
                // 解码阶段的失败——格式不支持或文件损坏，原因直接告诉用户。
                error = ex.Message;
                App.LogInfo($"图片解析失败（格式不支持或文件损坏）: {ex.Message}");
                return null;
            }
            catch (Exception ex)
            {
                // 真正的内部错误保留类型记日志，但不把技术细节暴露给用户。
                error = "图片处理失败，请换一张试试";
                App.LogInfo($"图片处理失败: {ex.GetType().Name} - {ex.Message}");
                return null;
            }
        }

        var now = DateTime.UtcNow;
        var item = new Item
        {
            Id = id, Title = "正在整理…", Content = content,
            FileName = fileName, StoredName = storedName, MimeType = mimeType,
            Status = "processing", CreatedAt = now, UpdatedAt = now,
            UserId = CurrentOwnerId,
        };
        // The row starts as "processing" with a placeholder title; ApplyMetadata overwrites the
        // title, summary and tags once ProcessAsync finishes.
        _repo.Insert(item);
        InvalidateSearchCache();
        // ProcessAsync is not awaited, so the caller gets the placeholder immediately and learns
        // of completion only through ItemProcessed.
        _ = Task.Run(() => ProcessAsync(item.Id));          // 后台整理，立刻返回——整理里含向量化、会刷新搜索缓存
        App.Sync?.RequestSync(2500);
        return item;
    }

    /// <summary>对接采集源：把规范化后的消息批量入库（参考 backend/routers/collect.py 的 process_incoming）。
    /// 短信的「验证码」类直接丢弃；其余走与 Ingest 相同的 AI 整理 + 向量化流水线。</summary>
    public (int inserted, int discarded) IngestMessages(IEnumerable<CollectedMessage> messages)
    {
        int inserted = 0, discarded = 0;
        var toProcess = new List<string>();
        foreach (var m in messages)
        {
            // Verification messages are never stored and count toward the discarded total.
            if (m.Category == MessageCategory.Verification) { discarded++; continue; }
            // Hashing Source:SourceId makes the id stable, so collecting the same message again
            // yields the same id and InsertIfAbsent rejects it.
            var id = Sha256Hex(m.Source + ":" + m.SourceId)[..32];   // 与 Python add_to_memory 的 item_id 口径一致
            // CreatedAt uses the time the message occurred, not the intake time; Origin falls back
            // to the message type name when Source is empty.
            var item = new Item
            {
                Id = id, Title = "正在整理…", Content = MessageToContent(m),
                Tags = MessageToTags(m), Todo = MessageToTodo(m), Status = "processing",
                CreatedAt = m.OccurredAt.UtcDateTime, UpdatedAt = DateTime.UtcNow,
                Origin = string.IsNullOrEmpty(m.Source) ? m.Type.ToString() : m.Source,
                SourceId = m.Source + ":" + m.SourceId,
                UserId = CurrentOwnerId,
            };
            // Duplicates are counted in discarded alongside verification messages, so the caller
            // cannot tell the two apart.
            if (_repo.InsertIfAbsent(item)) { inserted++; toProcess.Add(item.Id); }
            else discarded++;                                      // 已处理过，去重（同渠道 + 原始 ID）
        }
        // Processing starts only after the whole batch is inserted; each lambda captures its own
        // loop variable, so every id is processed once.
        foreach (var itemId in toProcess) _ = Task.Run(() => ProcessAsync(itemId));
        InvalidateSearchCache();
        return (inserted, discarded);
    }

    /// <summary>把消息格式化为可搜索的正文（参考 collect.py 的「主题 + 发件人：/收件人： + 正文」）。
    /// 顺序固定为主题 → 发件人/收件人 → 正文。</summary>
    public static string MessageToContent(CollectedMessage msg)
    {
        // Output order is subject, then the sender and recipient lines, then body. For example,
        // subject "Invoice", From "a" and body "b" give "Invoice\n发件人：a\nb".
        var meta = new List<string>();
        if (!string.IsNullOrEmpty(msg.From)) meta.Add($"发件人：{msg.From}");
        if (!string.IsNullOrEmpty(msg.To))   meta.Add($"收件人：{msg.To}");
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(msg.Subject)) parts.Add(msg.Subject);
        if (meta.Count > 0) parts.Add(string.Join("\n", meta));
        if (!string.IsNullOrEmpty(msg.Body)) parts.Add(msg.Body);
        var content = string.Join("\n", parts).Trim();
        // When every part is empty, a non-empty Subject is returned as is; otherwise a fixed
        // placeholder is used, so the result is never empty.
        return content.Length > 0 ? content : (msg.Subject.Length > 0 ? msg.Subject : "（空内容）");
    }

    /// <summary>
    /// A message type missing from this map simply gets no type tag.
    /// </summary>
    private static readonly Dictionary<MessageType, string> TypeLabel = new()
    {
        [MessageType.Email] = "邮件", [MessageType.MeetingRecord] = "会议记录",
        [MessageType.SMS] = "短信", [MessageType.WeChat] = "微信", [MessageType.Feishu] = "飞书",
    };
    private static readonly Dictionary<MessageCategory, string> CategoryLabel = new()
    {
        [MessageCategory.Todo] = "待办", [MessageCategory.Schedule] = "日程", [MessageCategory.Finance] = "账单",
        [MessageCategory.Logistics] = "物流", [MessageCategory.Work] = "工作", [MessageCategory.Personal] = "个人",
        [MessageCategory.Promotion] = "推广",
    };

    /// <summary>标签：采集时自动打来源类型与分类标签，让技能「拉最近的邮件」能按标签检索（参考 _infer_tags）。
    /// 真实渠道已带标签（IMAP 解析出的分类）时沿用自带标签。</summary>
    public static List<string> MessageToTags(CollectedMessage msg)
    {
        // Incoming tags keep their order and come first, then the type label and category label.
        // For example, Email/Work with tags ["工作"] yields ["工作","邮件"] after Distinct, and the list
        // is capped at 8.
        var tags = new List<string>(msg.Tags);
        if (TypeLabel.TryGetValue(msg.Type, out var t) && t.Length > 0) tags.Add(t);
        if (CategoryLabel.TryGetValue(msg.Category, out var c) && c.Length > 0) tags.Add(c);
        return tags.Where(v => v.Length > 0).Distinct().Take(8).ToList();
    }

    /// <summary>待办：只有「待办」类消息才进待办列表。
    /// 否则验证码/推送也会冒成待办。</summary>
    public static string? MessageToTodo(CollectedMessage msg)
    {
        if (msg.Category != MessageCategory.Todo) return null;   // 只有待办类才提取，日程照旧不算待办
        var text = !string.IsNullOrWhiteSpace(msg.Subject) ? msg.Subject : msg.Body;
        text = (text ?? string.Empty).Trim();
        if (text.Length == 0) return null;
        // cut > 0 means a delimiter at index 0 does not cut, so the whole text is kept. For
        // example, "明天交报告。谢谢" becomes "明天交报告", capped at 200 chars.
        var cut = text.IndexOfAny(new[] { '。', '！', '？', '\n', '\r' });   // 取首句作为待办标题
        if (cut > 0) text = text[..cut].Trim();
        return text.Length > 0 ? Truncate(text, 200) : null;
    }

    /// <summary>
    /// Returns 64 lowercase hex chars; callers keep the first 32 as an item id.
    /// </summary>
    private static string Sha256Hex(string s)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
    }

    /// <summary>把一次会议的整理结果收进记忆。
    ///
    /// 为什么单存这一份而不是复用 <see cref="Ingest"/>：会后已经有一份结构化的
    /// <see cref="Meeting.MeetingSummary"/>（摘要 + 流水转录），再走一遍 AI 抽字段
    /// 既慢又可能把议程改乱。这里直接落库、标为 ready，只补一次向量化。
    ///
    /// 去重靠 <c>SourceId</c> 走 Sha256 的 id——口径和 <see cref="IngestMessages"/>
    /// 同源，重复点「生成记忆」不会长出第二条。</summary>
    public Item? IngestMeetingNote(Torveto.Services.Meeting.MeetingSummary summary, DateTimeOffset sessionStart, out string? error)
    {
        error = null;
        // A meeting with no transcript text is refused, even if a summary exists.
        var content = (summary.FullTranscript ?? string.Empty).Trim();
        if (content.Length == 0) { error = "这次没有录到内容"; return null; }

        // 标题优先摘要里「会议主题」那一行；没有再退到转录的第一句。
        //
        // 为什么不直接取摘要第一行：本地模型常把那一行写成「#### 会议纪要」这类字样，
        // 看不出这是会议主题。这里先校验，过不了就退回转录。
        var topic = ExtractMeetingTopic(summary.Summary);
        // A topic taken from the summary still has to pass IsTopic; otherwise the first sentence
        // of the transcript is used, and only when both are blank does the title come from the
        // content start, all capped at 60 chars.
        if (!IsTopic(topic)) topic = FirstTranscriptLine(content);
        var title = string.IsNullOrWhiteSpace(topic) ? Truncate(content, 60) : Truncate(topic, 60);

        // The session start is formatted to the second in its own offset, so two sessions that
        // start in the same second get the same source id and the same item id.
        var sourceId = $"Meeting:{sessionStart:yyyyMMdd-HHmmss}";
        // Marking the item "ready" with an empty summary means ProcessAsync never runs for it;
        // only a vector upsert follows.
        var item = new Item
        {
            Id = Sha256Hex("MeetingNotes:" + sourceId)[..32],
            Title = title,
            Content = content,
            Summary = string.Empty,
            Tags = new() { "会议记录" },
            Todo = null,
            Status = "ready",
            CreatedAt = sessionStart.UtcDateTime,
            UpdatedAt = DateTime.UtcNow,
            Origin = "MeetingNotes",
            SourceId = sourceId,
            UserId = CurrentOwnerId,
        };
        // On a repeat, error stays null and the stored row is returned, so the caller sees the
        // same result as a first-time success.
        if (!_repo.InsertIfAbsent(item))
        {
            // 已经生成过这场会议的记忆；把已有那条还回去，调用方照常提示「已生成」。
            return _repo.Get(item.Id);
        }
        InvalidateSearchCache();

        // The upsert has no cancellation token, and ItemProcessed fires whether it succeeded or
        // failed, so the indicator flips in both cases.
        _ = Task.Run(async () =>
        {
            try
            {
                await _vectors.UpsertAsync(_ai, WorkspaceId, item.Id, item.SearchText, default, _ai.EmbeddingModelName, 1);
                _repo.UpdateIndexStatus(item.Id, "completed", null);
            }
            catch (Exception ex)
            {
                _repo.UpdateIndexStatus(item.Id, "failed", ex.Message);
                Trace.TraceWarning("Meeting note vector upsert failed for {0}: {1}", item.Id, ex.Message);
            }
            ItemProcessed?.Invoke(item.Id);
        });
        App.LogInfo($"会议纪要入库 id={item.Id} title={item.Title}");
        return item;
    }

    /// <summary>转录第一句非空文本——摘要里没写「会议主题」时的兜底标题。</summary>
    private static string FirstTranscriptLine(string transcript)
    {
        // Leading full-width spaces, bullets and quote markers are stripped before a line counts
        // as non-empty.
        foreach (var raw in transcript.Split('\n'))
        {
            var line = raw.Trim().TrimStart('\u3000', ' ', '-', '*', '•', '>').Trim();
            if (line.Length == 0) continue;
            // 连续说话会被拼成「A。B。C。」——整段当标题在列表里就是一大串；
            // 首句已经够一眼看出这是哪场会。
            var cut = line.IndexOfAny(new[] { '。', '！', '？', '!', '?' });
            // Unlike MessageToTodo, this also cuts at ASCII ! and ?, but not at commas. For
            // example, "预算评审。大家到齐了" gives "预算评审".
            if (cut > 0) line = line[..cut];
            return line.Trim();
        }
        return string.Empty;
    }

    /// <summary>摘要 Markdown 里的「会议主题：xxx」取值；找不到时返回空串。</summary>
    public static string ExtractMeetingTopic(string? summary)
    {
        // Every line mentioning the topic keyword is tried in order; the value after the first
        // colon (full-width or ASCII) is taken when it passes IsTopic.
        if (string.IsNullOrWhiteSpace(summary)) return string.Empty;
        var lines = summary.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            if (!line.Contains("会议主题", StringComparison.Ordinal)) continue;
            var idx = line.IndexOfAny(new[] { '：', ':' });
            if (idx >= 0)
            {
                var after = CleanMarkdown(line[(idx + 1)..]);
                if (IsTopic(after)) return after;
            }
            // 「会议主题」单独成行时看下一行。
            for (int j = i + 1; j < lines.Length; j++)
            {
                // Only the first non-empty line after the keyword is considered. If it fails
                // IsTopic, the method returns empty at once instead of trying later keyword lines.
                // For example, "**会议主题：** 季度预算" returns "季度预算" through the inline branch.
                var next = CleanMarkdown(lines[j]);
                if (next.Length == 0) continue;
                return IsTopic(next) ? next : string.Empty;
            }
        }
        return string.Empty;
    }

    /// <summary>摘要 Markdown 里的「待办：xxx」/「## 待办事项」取值；都没有返回空串。
    ///
    /// 先试行内「待办：xxx」——最常见的写法；试不到再看「待办」标题下第一行合格的内容，
    /// 对应模板里「### 待办事项」这一节。不论哪种都不回退转录：
    /// 没有待办是常态，而不是要从几百字里猜出来。</summary>
    public static string ExtractMeetingTodo(string? summary)
    {
        if (string.IsNullOrWhiteSpace(summary)) return string.Empty;
        var lines = summary.Split('\n');
        // Once set, the flag stays true until a non-to-do heading breaks the loop; lines before
        // the first to-do keyword are never candidates.
        bool inSection = false;
        for (int i = 0; i < lines.Length; i++)
        {
            var trimmed = lines[i].Trim();
            if (trimmed.Contains("待办", StringComparison.Ordinal))
            {
                // Any line containing the keyword opens the section, so a heading such as "###
                // 待办事项" with nothing after it moves the search to the lines below.
                inSection = true;
                var idx = trimmed.IndexOfAny(new[] { '：', ':' });
                if (idx >= 0)
                {
                    var after = CleanMarkdown(trimmed[(idx + 1)..]);
                    if (IsTodo(after)) return after;
                }
                continue;
            }
            if (!inSection) continue;
            // 遇到下一个标题就结束待办节，避免把「决议」末尾当成待办。
            if (trimmed.StartsWith('#') && !trimmed.Contains("待办", StringComparison.Ordinal)) break;
            // Lines that fail IsTodo are skipped rather than ending the search. For example, "###
            // 待办事项\n- 无\n- 周五前提交预算" skips "无" (one char) and returns "周五前提交预算".
            var line = CleanMarkdown(trimmed);
            if (IsTodo(line)) return line;
        }
        return string.Empty;
    }

    /// <summary>去掉 Markdown 装饰符与首尾标点。</summary>
    private static string CleanMarkdown(string s)
    {
        // Leading markers are stripped before the numbering pattern runs, so "- 1. x" loses both
        // prefixes.
        var x = (s ?? string.Empty).Trim()
            .TrimStart('#', '-', '*', '+', '•', '>', '\u3000', ' ')
            .Trim();
        // Runs of one to three chars repeat across the string, so every *, _, ` and ~ is removed
        // wherever it appears, including inside words.
        x = Regex.Replace(x, @"[*_`~]{1,3}", string.Empty);
        // Removes list numbering such as "1.", "2)" or "3、". For example, "1. **预算评审**：" ends up
        // as "预算评审".
        x = Regex.Replace(x, @"^\d+[.)、]\s*", string.Empty);
        // A final pass drops leading and trailing colons and spaces left after label text.
        return x.Trim().Trim('：', ':', '\u3000', ' ').Trim();
    }

    /// <summary>一句话像不像「会议主题」。</summary>
    public static bool IsTopic(string? s)
    {
        // A topic must be 2–48 chars, contain at most one '|', and contain no sentence
        // punctuation, brackets or dash; "讨论预算，确定分工" fails on its comma.
        if (string.IsNullOrWhiteSpace(s)) return false;
        var len = s.Length;
        if (len < 2 || len > 48) return false;
        if (s.Count(c => c == '|') >= 2) return false;
        // 括号里常是「标题 | 时长 | 说话人」这类会议元数据，不是议题本身。
        if (s.IndexOfAny(new[] { '。', '！', '？', '，', '；', '（', '）', '(', ')', '—' }) >= 0) return false;
        // Placeholder answers such as "无" or "暂无" are rejected even when the length and
        // punctuation checks pass.
        if (SaysNothing(s)) return false;
        return true;
    }

    /// <summary>一句话像不像「待办」：比议题宽一些，允许写到句号而不吞进整段摘要。</summary>
    public static bool IsTodo(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return false;
        var len = s.Length;
        // The 200-char ceiling allows a full sentence but rejects a pasted paragraph; punctuation
        // is allowed, unlike IsTopic.
        if (len < 2 || len > 200) return false;
        // 常见的坏法是把整条表格行吐出来。
        if (s.Count(c => c == '|') >= 2) return false;
        // The same placeholder filter as IsTopic keeps "no tasks" replies out of the to-do list.
        if (SaysNothing(s)) return false;
        return true;
    }

    /// <summary>整句说的是「没有/说不清」——模型读了一段没实质内容的会议转录常答这一类话，
    /// 任务提取不能把它收成一条待办。
    ///
    /// 再拿去掉括注的版本试一次。</summary>
    private static bool SaysNothing(string s)
    {
        // Outer brackets, colons and sentence marks are trimmed first, so "（无）" reduces to "无";
        // text that is nothing but these marks counts as empty.
        var t = s.Trim().Trim('（', '）', '(', ')', '【', '】', '[', ']', '《', '》', '：', ':', '。','、','，',',', '\u3000', ' ').Trim();
        if (t.Length == 0) return true;
        // The second probe removes bracketed remarks. For example, "待定（转录较短）" becomes "待定" before
        // the checks run.
        var bare = Regex.Replace(t, @"[（(][^）)]*[）)]", string.Empty).Trim()
            .Trim('。', '、', '，', ',', '\u3000', ' ').Trim();
        // Both the trimmed text and the bracket-free text are tested, and a hit on either marks
        // the sentence as saying nothing.
        foreach (var probe in new[] { t, bare })
        {
            if (probe.Length == 0) return true;
            // Exact matches are ordinal and case-sensitive, so only these exact spellings match
            // here.
            if (probe is "无" or "暂无" or "无记录" or "无议题" or "无内容" or "不适用" or "n/a" or "none")
                return true;
            // These phrases are rejected anywhere in the sentence.
            if (new[] { "无记录", "未记录", "无议题", "无任何", "无实质", "不含任何", "不包含任何", "无相关", "未出现任务", "未出现人员" }
                .Any(v => probe.Contains(v, StringComparison.Ordinal)))
                return true;
            // These words are rejected only as prefixes; a sentence such as "暂无明确待办" is rejected
            // through "暂无".
            if (new[] { "无法", "不确定", "未提及", "未出现", "未涉及", "不包含", "不含", "未能", "暂无", "没有提到", "没有信息", "现有转录", "说明", "处理结果", "处理结论" }
                .Any(v => probe.StartsWith(v, StringComparison.Ordinal)))
                return true;
        }
        return false;
    }

    // ---------------------------------------------------------------- 处理流水线
    public async Task ProcessAsync(string itemId, CancellationToken ct = default)
    {
        // The row may already have been deleted by the time this background task runs; then
        // nothing happens.
        var item = _repo.Get(itemId);
        if (item == null) return;

        Dictionary<string, JsonElement>? metadata = null;
        bool needUpgrade = false;

        // With AI disabled, only the rules run and no upgrade is scheduled, since a retry could
        // not succeed.
        if (_ai.Enabled)
        {
            // 图片的整理要看图，花的时间天然长——给它 15 秒，文字仍是 4 秒。
            bool hasImage = !string.IsNullOrWhiteSpace(item.StoredName);
            // 有图但没配看图模型：这不是「AI 超时」，图根本没送出去，只用规则兜底。
            if (hasImage && !_ai.VisionEnabled)
            {
                // needUpgrade stays false on this path, so an image item without a vision model
                // keeps the rule result for good.
                App.LogInfo($"整理 {itemId}: 这张图没有可用的看图模型（config.json 的 VisionModel/VisionApiKey），只用规则兜底");
            }
            else
            {
                // Text items wait at most 4000 ms and image items 15000 ms.
                int deadlineMs = hasImage ? ImageExtractDeadlineMs : FastExtractDeadlineMs;
                // Linking to ct lets an external cancel stop the AI call as well as the deadline.
                using var aiCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                aiCts.CancelAfter(deadlineMs);
                var swAi = Stopwatch.StartNew();
                try
                {
                    metadata = await AiExtractAsync(item, aiCts.Token);
                    swAi.Stop();
                    // Null means the reply had no JSON object or failed to parse; the rules fill
                    // in now, and UpgradeAsync tries again later.
                    if (metadata == null)
                    {
                        needUpgrade = true;
                        App.LogInfo($"整理 {itemId}: AI 返回无法解析，已用规则兜底（{swAi.ElapsedMilliseconds}ms），后台补全中");
                    }
                    else
                        App.LogInfo($"整理 {itemId}: AI 成功（{swAi.ElapsedMilliseconds}ms）");
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // 只有我方死线到点才走兜底；外部取消（退出、手动取消）直接结束。
                    swAi.Stop();
                    // The when filter separates the deadline from an external cancel: only the
                    // deadline leads here and keeps processing.
                    needUpgrade = true;
                    App.LogInfo($"整理 {itemId}: AI 超过 {deadlineMs}ms 死线，已用规则兜底，后台补全中");
                }
                catch (OperationCanceledException)
                {
                    // An external cancel leaves the row in its placeholder "processing" state,
                    // because nothing below runs.
                    return;
                }
                catch (Exception ex)
                {
                    swAi.Stop();
                    // Any other AI failure is treated like a timeout: rules now, upgrade later.
                    needUpgrade = true;
                    Trace.TraceWarning("AI processing fallback for {0}: {1}", itemId, ex.Message);
                    App.LogInfo($"整理 {itemId}: AI 失败（{swAi.ElapsedMilliseconds}ms）{ex.GetType().Name}: {ex.Message}，已用规则兜底，后台补全中");
                }
            }
        }
        else
        {
            App.LogInfo($"整理 {itemId}: AI 未配置，使用规则兜底");
        }

        // This always runs, so the row leaves the placeholder even when metadata is null.
        ApplyMetadata(item, metadata);
        InvalidateSearchCache();                              // 刚整理出的记忆立刻可搜
        // ct 传整轮那条：死线到点会把 aiCts 取消，用它就是把向量化一起杀掉。
        if (!await TryVectorizeAsync(item, VectorBudgetOnPath, ct))
            _ = Task.Run(() => VectorizeWithRetryAsync(itemId));   // 整理路径上没建成——排到后台慢重试，别卡用户的返回
        // The upgrade runs independently of any background vector retry started above.
        if (needUpgrade) _ = Task.Run(() => UpgradeAsync(itemId));
    }

    /// <summary>把整理结果写回条目。</summary>
    private bool ApplyMetadata(Item item, Dictionary<string, JsonElement>? metadata = null)
    {
        // The rule result is rebuilt from current content on every call, so it reflects extracted
        // text appended by earlier runs.
        var fallback = FallbackMetadata(item.Content, item.FileName);
        // AI fields win one by one, and each empty AI field falls back to the rule value.
        var merged = Merge(fallback, metadata);
        // 把图片里读到的原文追加进正文：搜索能命中图里的字，
        // 详情页也能直接看到原文（参考 transformer.apply_metadata 把 extracted_text 写回 content）。
        var content = item.Content;
        // The Contains check keeps a second call (from UpgradeAsync, working on the stored
        // content) from appending the same extracted text twice.
        if (!string.IsNullOrEmpty(merged.ExtractedText) && !content.Contains(merged.ExtractedText, StringComparison.Ordinal))
            content = string.IsNullOrEmpty(content) ? merged.ExtractedText : content + "\n" + merged.ExtractedText;
        // Caps are title 120 chars, summary 1000 and people 20; an empty event date becomes null
        // and clears any earlier date.
        item.Title = Truncate(merged.Title, 120);
        item.Content = content;
        item.Summary = Truncate(merged.Summary, 1000);
        // AI or rule tags are limited to the vocabulary, while tags already on the item (such as
        // source labels from collection) are kept after them.
        item.Tags = NormalizeTags(merged.Tags, item.Tags);
        item.People = merged.People.Take(20).ToList();
        item.EventDate = string.IsNullOrWhiteSpace(merged.EventDate) ? null : merged.EventDate;
        // A non-empty merged to-do, which can come from the rule regex, replaces the stored one;
        // the stored to-do survives only when the merged value is blank.
        item.Todo = !string.IsNullOrWhiteSpace(merged.Todo) ? merged.Todo
                  : (!string.IsNullOrWhiteSpace(item.Todo) ? item.Todo : null);  // 已有待办不被覆盖（参考 merge_todo）
        // All fields are written together before any notification, so listeners that read the row
        // see the new values.
        _repo.UpdateProcessed(item);

        // Sync and reminders follow the indicator; the reminder tick is requested only when a
        // to-do exists.
        ItemProcessed?.Invoke(item.Id);                  // 整理指示灯翻「已整理」
        App.Sync?.RequestSync(2500);
        // 新提取出的待办让提醒记录立刻补上（参考 merge_todo；不等下一个周期）
        if (!string.IsNullOrWhiteSpace(item.Todo)) App.Reminder?.TickSoon(1500);
        // Always true; no caller here uses the value.
        return true;
    }

    /// <summary>整理路径上向量化的同步预算；花尽就转到后台重试
    /// （<see cref="VectorizeWithRetryAsync"/>），不卡整理路径。</summary>
    private static readonly TimeSpan VectorBudgetOnPath = TimeSpan.FromSeconds(2);

    /// <summary>后台补全一次（30s 超时）：在写完规则兜底的记录上，接上 AI 结果。</summary>
    private async Task UpgradeAsync(string itemId)
    {
        // The whole upgrade is wrapped so that a failure in the background leaves the rule result
        // in place and is only logged.
        try
        {
            // The row is re-read so the upgrade works on the content stored by the first pass,
            // including any extracted text.
            var item = _repo.Get(itemId);
            if (item == null) return;
            // The 30-second limit is independent of the cancellation token from the first pass.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var metadata = await AiExtractAsync(item, cts.Token);
            // A reply that still does not parse ends the upgrade quietly.
            if (metadata == null) return;
            // After rewriting the fields, the vector is rebuilt with a 10-second budget; a false
            // result is dropped here, so an upgrade that misses this budget schedules no further
            // retry.
            ApplyMetadata(item, metadata);
            // 补全后重建向量（参考 transformer.after_upgraded 重新 upsert 向量）
            await TryVectorizeAsync(item, TimeSpan.FromSeconds(10), CancellationToken.None);
            App.LogInfo($"后台补全完成 {itemId}: {item.Title}");
        }
        catch (OperationCanceledException) { /* 超时则保留兜底结果 */ }
        catch (Exception ex) { App.LogInfo($"后台补全失败 {itemId}: {ex.Message}"); }
    }

    /// <summary>向量化一次：成功写 completed，失败写 failed。预算花尽也算「没做成」——
    /// 返回 false，让调用方排到后台重试。超时不算错误也不是失败。</summary>
    private async Task<bool> TryVectorizeAsync(Item item, TimeSpan budget, CancellationToken ct)
    {
        // Returns true on success and also on an external cancel; returns false on budget expiry
        // (index status untouched) or on error (status "failed").
        try
        {
            // The linked source carries both the caller's token and the budget, and the when
            // filters below tell them apart.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(budget);
            // The weight argument 1 and the embedding model name are passed the same way at every
            // upsert site in this class.
            await _vectors.UpsertAsync(_ai, WorkspaceId, item.Id, item.SearchText, cts.Token, _ai.EmbeddingModelName, 1);
            // Only a finished upsert marks the row "completed".
            _repo.UpdateIndexStatus(item.Id, "completed", null);
            return true;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { return false; }                                      // 预算花尽：交给后台重试，别死等
        catch (OperationCanceledException) { return true; }   // 外部取消（应用退出）不算失败
        catch (Exception ex)
        {
            // The error message is stored with the status, so the row records why embedding
            // failed.
            _repo.UpdateIndexStatus(item.Id, "failed", ex.Message);
            Trace.TraceWarning("Vector upsert failed for {0}: {1}", item.Id, ex.Message);
            return false;
        }
    }

    /// <summary>后台慢重试向量化：先给 15 秒，不成等 3 秒再给 20 秒，仍失败就标记 failed。</summary>
    private async Task VectorizeWithRetryAsync(string itemId)
    {
        // The item is read once, so both attempts embed the same SearchText even if the row
        // changes meanwhile.
        var item = _repo.Get(itemId);
        if (item == null) return;
        // 15 秒仍没做成，再试一次给 20 秒——但此时已经不在返回路径上，搜索照常返回。
        if (await TryVectorizeAsync(item, TimeSpan.FromSeconds(15), CancellationToken.None)) return;
        // Reaching this line means the first attempt used up its 15-second budget or failed.
        App.LogInfo($"向量入库转入慢重试: {itemId}");
        // The worst case is about 15 + 3 + 20 = 38 seconds before the row is marked failed.
        await Task.Delay(TimeSpan.FromSeconds(3));
        // On a second miss, the generic message replaces any error stored by TryVectorizeAsync.
        if (!await TryVectorizeAsync(item, TimeSpan.FromSeconds(20), CancellationToken.None))
            _repo.UpdateIndexStatus(itemId, "failed", "向量索引重试失败");
    }

    /// <summary>
    /// Default covers Sunday, the only value left out of the explicit cases.
    /// </summary>
    private static string WeekdayCn(DateTime d) => d.DayOfWeek switch
    {
        DayOfWeek.Monday => "周一",
        DayOfWeek.Tuesday => "周二",
        DayOfWeek.Wednesday => "周三",
        DayOfWeek.Thursday => "周四",
        DayOfWeek.Friday => "周五",
        DayOfWeek.Saturday => "周六",
        _ => "周日",
    };

    /// <summary>
    /// Returns null only when the reply has no braces or is not valid JSON; errors from the chat
    /// call itself propagate to ProcessAsync and its catch blocks.
    /// </summary>
    private async Task<Dictionary<string, JsonElement>?> AiExtractAsync(Item item, CancellationToken ct)
    {
        // 图片喂给多模态模型「看」（参考 multimodal_processor：先抽取再喂给 LLM）
        var filePath = item.StoredName == null ? null : Path.Combine(_uploadsDir, item.StoredName);
        // The same vocabulary that NormalizeTags filters with is listed in the prompt, so changing
        // TagVocabulary changes both.
        var vocab = string.Join("/", TagVocabulary);
        // Local time is used, so relative words such as "tomorrow" resolve against the user's
        // calendar day rather than the UTC date.
        var today = DateTime.Now;   // 先把「今天」钉死写进 prompt——模型没有时钟，
                                    // 不说就会拿训练截止日当今天，算出来的 event_date 是错的
        var userText = $"今天是 {today:yyyy-MM-dd}（{WeekdayCn(today)}）。\n" +
            "整理这条个人记忆。仅返回 JSON：title(短标题，不超过 20 字), summary(一句话摘要，不超过 40 字), " +
            $"tags(标签数组，只能从这{TagVocabulary.Length}个里选，最多3个：{vocab}), " +
            "people(人物数组), event_date(yyyy-MM-dd 或空字符串), todo(待办或空字符串，没有就留空), extracted_text(图片可读文字)。不要编造没有的信息。不要输出 JSON 以外的任何文字。tags 里不要出现上面列表以外的词。\n" +
            "event_date 必须按今天换算：『明天』就是今天+1 天，『下周三』按今天推算，拿不准就留空。**只要这件事有具体时间要做（明天下午三点开会、周五前交材料、晚上八点取快递），就必须填 todo**，哪怕原话里没有「待办」两个字——todo 就是这件事本身，只写要做的那件事（动词加对象），不要重复时间地点，不要带「帮我记着」这类客套话。todo 和 event_date 都为空时，说明这只是一条信息，不是要做的事。\n" +
            "【工具要说明白】如果这条内容是在分享/介绍一个软件、App、网站、AI 工具或插件，title 里要带产品名（例如「试用 Cursor」），summary 里要写明『这是一个……工具，用来……』——这样用户以后问「我分享过什么小工具」时才找得到。";
        // The marker tells the model the text was cut, so a cut sentence is not taken for the full
        // text.
        var textSnippet = item.Content.Length > MaxExtractChars ? item.Content[..MaxExtractChars] + "\n…（内容较长，已截断）" : item.Content;
        // An empty text part is sent as an image-only marker, so the model still gets a non-empty
        // user text.
        var content = new List<object> { new { type = "text", text = userText + "\n\n用户内容：" + (textSnippet.Length > 0 ? textSnippet : "（仅图片）") } };
        // A missing upload file silently drops the image part, leaving text only.
        if (filePath != null && File.Exists(filePath))
        {
            // The whole image is base64-encoded into the request, which grows it by about a third.
            var b64 = Convert.ToBase64String(await File.ReadAllBytesAsync(filePath, ct));
            // The data URL falls back to image/jpeg when the row has no MIME type.
            content.Add(new { type = "image_url", image_url = new { url = $"data:{item.MimeType ?? "image/jpeg"};base64,{b64}" } });
        }
        // jsonMode asks for a JSON reply, and 500 tokens bounds its length.
        var raw = await _ai.ChatVisionAsync(content, jsonMode: true, maxTokens: 500, ct);
        // The greedy, single-line match spans from the first '{' to the last '}', so code fences
        // or text around the object are discarded.
        var m = Regex.Match(raw, @"\{.*\}", RegexOptions.Singleline);
        if (!m.Success) return null;
        try
        {
            // The document is disposed when this method returns, so each value is cloned to remain
            // readable afterwards; a repeated key keeps its last value.
            using var doc = JsonDocument.Parse(m.Value);
            var dict = new Dictionary<string, JsonElement>();
            foreach (var p in doc.RootElement.EnumerateObject()) dict[p.Name] = p.Value.Clone();
            return dict;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>整理结果：AI 给出的字段，缺的用规则兜底补上。</summary>
    public sealed record Merged(string Title, string Summary, List<string> Tags, List<string> People,
        string EventDate, string Todo, string ExtractedText);

    /// <summary>规则兜底（参考 ai/fallback.py fallback_metadata）：没有 AI 时本地抽取标题/摘要/标签。</summary>
    public static Merged FallbackMetadata(string content, string? fileName)
    {
        // The rules need no AI, so they produce a title, summary, one tag and an optional to-do
        // even offline.
        var text = (content ?? string.Empty).Trim();
        // title：取第一句，最长 42 字；没有文字时用文件名
        string title;
        // The title is the first segment before sentence punctuation or a newline, capped at 42
        // chars.
        if (text.Length > 0)
        {
            title = Regex.Split(text, @"[。！？!?\n]")[0];
            if (title.Length > 42) title = title[..42];
        }
        else title = fileName != null ? Path.GetFileNameWithoutExtension(fileName) : "新记忆";
        // Text that starts with a delimiter yields an empty first segment, which is then replaced
        // by the default title.
        if (title.Length == 0) title = "新记忆";

        // tags：关键词规则
        var tags = new List<string>();
        // Only the first matching group tags the item, so order decides. For example, "会议上讨论设计方案"
        // gets 灵感 because 设计 is checked before the meeting words.
        if (Regex.IsMatch(text, "灵感|想法|设计|创意|方案")) tags.Add("灵感");
        else if (Regex.IsMatch(text, "会议|开会|讨论|议题|与会")) tags.Add("会议记录");
        else if (Regex.IsMatch(text, "工作|项目|需求|上线|排期|客户")) tags.Add("工作");
        else if (Regex.IsMatch(text, "学习|读书|课程|笔记|论文|教程")) tags.Add("学习");
        else tags.Add("生活");

        // todo：抽取「待办/记得/要做/计划/提醒」后的内容
        var todo = "";
        // The keyword may be followed by a colon, and up to 100 chars are captured until sentence
        // end. For example, "记得：周五交周报。" gives "周五交周报".
        var m = Regex.Match(text, @"(?:待办|记得|要做|计划|提醒)[：:]?\s*([^。！？\n]{1,100})");
        if (m.Success) todo = m.Groups[1].Value;

        // The summary is the first 180 chars of the text; people, event date and extracted text
        // stay empty.
        return new Merged(title, text.Length > 180 ? text[..180] : text, tags, [], string.Empty, todo, string.Empty);
    }

    /// <summary>
    /// A null AI result returns the rule result unchanged.
    /// </summary>
    private static Merged Merge(Merged fallback, Dictionary<string, JsonElement>? ai)
    {
        if (ai == null) return fallback;
        // Missing or non-string values read as empty, which triggers the rule fallback for that
        // field.
        string Str(Dictionary<string, JsonElement> h, string key) => h.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? string.Empty : string.Empty;
        // Non-string and blank entries are dropped, so a list of only such entries also falls
        // back.
        List<string> ListOf(Dictionary<string, JsonElement> h, string key) =>
            h.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Array
                ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).Where(x => !string.IsNullOrWhiteSpace(x)).ToList()
                : [];
        var title = Str(ai, "title");
        var summary = Str(ai, "summary");
        var tags = ListOf(ai, "tags");
        var people = ListOf(ai, "people");
        var eventDate = Str(ai, "event_date");
        var todo = Str(ai, "todo");
        var extracted = Str(ai, "extracted_text");
        // Extracted text never falls back because the rules have none. If the AI sends only tags
        // outside the vocabulary, they still win here; NormalizeTags then drops them, so the rule
        // tag is lost and existing tags or "生活" remain.
        return new Merged(
            title.Length > 0 ? title : fallback.Title,
            summary.Length > 0 ? summary : fallback.Summary,
            tags.Count > 0 ? tags : fallback.Tags,
            people.Count > 0 ? people : fallback.People,
            eventDate.Length > 0 ? eventDate : fallback.EventDate,
            todo.Length > 0 ? todo : fallback.Todo,
            extracted);
    }

    /// <summary>
    /// Counts UTF-16 chars, not displayed characters.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length > max ? s[..max] : s;

    /// <summary>整理标签的固定词表；整理出的标签只保留词表里的词。</summary>
    public static readonly string[] TagVocabulary = { "灵感", "生活", "工作", "学习", "会议记录" };

    /// <summary>
    /// The input is trimmed and compared ordinally; vocabulary words are stored already trimmed.
    /// </summary>
    internal static bool IsKnownTag(string t) =>
        TagVocabulary.Any(v => string.Equals(v, t.Trim(), StringComparison.Ordinal));

    /// <summary>
    /// Adds a trimmed tag unless it is blank, a duplicate (ordinal) or, when vocabularyOnly is set,
    /// outside the vocabulary.
    /// </summary>
    private static void AddTag(string? t, ref List<string> result, bool vocabularyOnly = true)
    {
        if (string.IsNullOrWhiteSpace(t)) return;
        var clean = t.Trim();
        if (vocabularyOnly && !IsKnownTag(clean)) return;
        if (result.Any(x => string.Equals(x, clean, StringComparison.Ordinal))) return;
        result.Add(clean);
    }

    /// <summary>AI 给的标签优先，只保留词表里的词；已有标签（采集时打的来源/分类标签等）排在后面原样保留；最多 8 个。</summary>
    public static List<string> NormalizeTags(IEnumerable<string>? aiTags, IEnumerable<string>? existingTags = null)
    {
        var result = new List<string>();
        // AI or rule tags pass the vocabulary filter first, so they lead the list.
        foreach (var t in aiTags ?? Enumerable.Empty<string>()) AddTag(t, ref result);
        // Existing tags skip the filter and keep source labels such as message types. For example,
        // AI ["工作","旅行"] with existing ["邮件","工作"] gives ["工作","邮件"].
        foreach (var t in existingTags ?? Enumerable.Empty<string>()) AddTag(t, ref result, vocabularyOnly: false);
        // An empty result, including when every AI tag was filtered out, still yields one tag.
        if (result.Count == 0) result.Add("生活");   // 兜底
        // The cap applies after de-duplication, so up to 8 distinct tags remain.
        return result.Take(8).ToList();
    }

    // ---------------------------------------------------------------- 编辑 / 删除
    public void Update(Item item)
    {
        // Each field is written with its own call; tags and people are stored as JSON lists, and
        // tags are not normalized, so edits may hold words outside the vocabulary.
        _repo.UpdateField(item.Id, "title", item.Title);
        _repo.UpdateField(item.Id, "summary", item.Summary);
        _repo.UpdateField(item.Id, "content", item.Content);
        _repo.UpdateField(item.Id, "tags", Item.ToJsonList(item.Tags));
        _repo.UpdateField(item.Id, "people", Item.ToJsonList(item.People));
        _repo.UpdateField(item.Id, "event_date", item.EventDate);
        _repo.UpdateField(item.Id, "todo", item.Todo);
        // The background task re-reads the row, so the vector reflects whatever is stored when it
        // runs, including later edits.
        _ = Task.Run(async () =>
        {
            try
            {
                var latest = _repo.Get(item.Id);
                if (latest != null)
                {
                    await _vectors.UpsertAsync(_ai, WorkspaceId, item.Id, latest.SearchText,
                        default, _ai.EmbeddingModelName, 1);
                    _repo.UpdateIndexStatus(item.Id, "completed", null);
                }
            }
            catch (Exception ex)
            {
                _repo.UpdateIndexStatus(item.Id, "failed", ex.Message);
                Trace.TraceWarning("Vector update failed for {0}: {1}", item.Id, ex.Message);
            }
        });
        App.Sync?.RequestSync(2500);
    }

    public void Delete(Item item)
    {
        // 删掉一条记忆时先为当前用户写下删除墓碑，免得下次同步又把它从云端拉回来。
        // 墓碑必须先于本地删除写入。
        AddTombstones(new[] { item.Id });

        // The row goes before the file and vector; a file that cannot be removed leaves the row
        // deleted anyway.
        _repo.Delete(item.Id);
        InvalidateSearchCache();
        if (item.StoredName != null)
        {
            // Only IOException is swallowed here; other exceptions from File.Delete propagate to
            // the caller.
            try { File.Delete(Path.Combine(_uploadsDir, item.StoredName)); } catch (IOException) { }
        }
        // Vector removal is fire-and-forget; a failure is only traced, and BackfillVectorsAsync
        // prunes orphans later.
        _ = Task.Run(async () =>
        {
            try { await _vectors.DeleteAsync(WorkspaceId, item.Id); }
            catch (Exception ex) { Trace.TraceWarning("Vector delete failed for {0}: {1}", item.Id, ex.Message); }
        });
        App.Sync?.RequestSync(2500);
    }

    /// <summary>把云端拉到的一条记忆落进本地；已整理好的条目在后台重建向量。
    /// 本地没有接受这条时返回 false。</summary>
    public bool ApplyRemoteItem(Item item)
    {
        // Only when the repository accepts the remote row does anything else happen here.
        if (!_repo.UpsertSynced(item)) return false;
        // 只有已经整理到 ready 的条目才值得嵌向量；整理中的那条仍由本机 ProcessAsync 收尾。
        if (item.Status == "ready")
        {
            // Unlike local writes, this path raises no ItemProcessed and clears no search cache.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _vectors.UpsertAsync(_ai, WorkspaceId, item.Id, item.SearchText, default, _ai.EmbeddingModelName, 1);
                    _repo.UpdateIndexStatus(item.Id, "completed", null);
                }
                catch (Exception ex)
                {
                    _repo.UpdateIndexStatus(item.Id, "failed", ex.Message);
                    App.LogInfo($"远端记忆向量重建失败 {item.Id}: {ex.Message}");
                }
            });
        }
        return true;
    }

    /// <summary>
    /// No tombstone and no sync request here, since the delete already came from the remote side.
    /// </summary>
    public void ApplyRemoteDelete(string id)
    {
        var local = _repo.Get(id);
        // Without a local row, the vector cleanup is skipped as well.
        if (local == null) return;
        _repo.Delete(id);
        InvalidateSearchCache();
        if (!string.IsNullOrEmpty(local.StoredName))
        {
            try { File.Delete(Path.Combine(_uploadsDir, local.StoredName)); } catch (IOException) { }
        }
        _ = Task.Run(async () =>
        {
            try { await _vectors.DeleteAsync(WorkspaceId, id); }
            catch (Exception ex) { App.LogInfo($"远端删除的向量清理失败 {id}: {ex.Message}"); }
        });
    }

    // ---------------------------------------------------------------- 查看 / 向量回填
    public string UploadsDir => _uploadsDir;

    /// <summary>数据修复（参考 backfill_vectors.py）：给 ready 的条目补建向量；
    /// 补建前先清理 index_status=indexing 的卡死记录，并清掉指向已删除条目的孤儿点。</summary>
    public async Task BackfillVectorsAsync(CancellationToken ct = default)
    {
        // Stale "indexing" rows are reset first, so rows stuck by an interrupted run can be
        // re-indexed.
        _repo.ResetStaleIndexing();
        // The predicate keeps a vector only while its id still has a row; the rest are pruned.
        var pruned = await _vectors.PruneOrphansAsync(WorkspaceId, id => _repo.Get(id) != null, ct);
        if (pruned > 0) App.LogInfo($"向量库清理孤儿条目 {pruned} 条");

        // At most 500 ready rows are re-embedded per run, including rows already marked completed.
        var items = _repo.GetReady(limit: 500);
        int ok = 0, failed = 0;
        foreach (var item in items)
        {
            // Checked between items, so a cancel stops the run after the current upsert, without
            // the summary log.
            ct.ThrowIfCancellationRequested();
            try
            {
                // Each upsert is awaited in turn, so one failure marks only that row failed and
                // the loop continues.
                await _vectors.UpsertAsync(_ai, WorkspaceId, item.Id, item.SearchText, ct, _ai.EmbeddingModelName, 1);
                _repo.UpdateIndexStatus(item.Id, "completed", null);
                ok++;
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                failed++;
                _repo.UpdateIndexStatus(item.Id, "failed", ex.Message);
                App.LogInfo($"向量回填失败 id={item.Id}: {ex.Message}");
            }
        }
        App.LogInfo($"向量回填完成: 成功 {ok} / 失败 {failed} / 共 {items.Count}");
    }

    // ---------------------------------------------------------------- 演示数据
    /// <summary>种几条演示数据（参考 backend/seed_demo.py）；按 SourceId 去重，返回新插入的条数。</summary>
    public int SeedDemo()
    {
        // Dates are computed from UTC now minus each seed's day offset.
        var now = DateTime.UtcNow;
        // Tuple fields are source-id suffix, title, content, to-do, tags, people and days ago.
        var seeds = new (string, string, string, string?, string[], string[], int)[]
        {
            ("demo-weekly", "周五要交周报", "主管提醒周五下班前交周报，要包含本周进展和下周计划。", "周五交周报", new[] { "工作" }, new[] { "主管" }, 0),
            ("demo-meeting", "周三产品评审会", "周三开了产品评审会，讨论新功能上线排期，王总定了目标和时间点。", "整理评审结论", new[] { "会议记录" }, new[] { "王总", "小李" }, 2),
            ("demo-split", "会上定的分工", "会上定了分工：小李负责前端，我负责后端和接口联调，周四前对完。", null, new[] { "工作" }, new[] { "小李" }, 2),
            ("demo-sz", "深圳出差见闻", "三个月前在深圳出差，见了合作方张经理，聊了明年的合作方向。", null, new[] { "工作" }, new[] { "张经理" }, 90),
            ("demo-review", "答应帮小张 review 代码", "答应帮小张 review 他的登录模块代码，周末前给他意见。", "帮小张 review 代码", new[] { "工作" }, new[] { "小张" }, 1),
        };
        int inserted = 0;
        foreach (var (sid, title, content, todo, tags, people, daysAgo) in seeds)
        {
            // The id is new on every call, so only the "demo:" SourceId repeats between calls.
            var item = new Item
            {
                Id = Guid.NewGuid().ToString("N"),
                Title = title,
                Content = content,
                Summary = content,
                Tags = tags.ToList(),
                People = people.ToList(),
                Todo = todo,
                EventDate = now.AddDays(-daysAgo).ToString("yyyy-MM-dd"),
                Status = "ready",
                CreatedAt = now.AddDays(-daysAgo),
                UpdatedAt = now,
                Origin = "演示数据",
                SourceId = "demo:" + sid,
                UserId = CurrentOwnerId,
            };
            // Only newly inserted seeds are embedded; an existing one is left as is.
            if (_repo.InsertIfAbsent(item))
            {
                inserted++;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await _vectors.UpsertAsync(_ai, WorkspaceId, item.Id, item.SearchText,
                            default, _ai.EmbeddingModelName, 1);
                        _repo.UpdateIndexStatus(item.Id, "completed", null);
                    }
                    catch (Exception ex)
                    {
                        _repo.UpdateIndexStatus(item.Id, "failed", ex.Message);
                        Trace.TraceWarning("demo seed vector failed: {0}", ex.Message);
                    }
                });
            }
        }
        InvalidateSearchCache();
        return inserted;
    }

    public async Task<Item?> MergeAsync(IReadOnlyList<string> ids, CancellationToken ct = default)
    {
        // Only the first five ids are used; fewer than two stored rows returns null and changes
        // nothing.
        var sources = _repo.GetByIds(ids.Take(5).ToList());
        if (sources.Count < 2) return null;

        var vocab = string.Join("/", TagVocabulary);
        // The vocabulary is listed in the prompt, and NormalizeTags filters the result again
        // below.
        var prompt = $"把下面几条碎片合并成一段完整连贯的记忆。去掉重复、保留全部事实、日期、人物和待办，按时间或因果组织成通顺的一段话。仅返回 JSON：title(短标题), summary(一句话), content(完整叙述), tags(最多3个，只能从这些里选：{vocab}), people(人物数组), event_date(日期或空字符串), todo(待办或空字符串)。不要编造碎片里没有的信息。";
        // Each fragment is numbered and carries its date, falling back to CreatedAt, plus people
        // and to-do for the model to combine.
        var combined = string.Join("\n\n", sources.Select((it, i) => $"[{i + 1}] {it.Title}\n{it.Content}\n日期:{it.EventDate ?? it.CreatedAt.ToString("yyyy-MM-dd")}\n人物:{string.Join("、", it.People)}\n待办:{it.Todo ?? "无"}"));

        string title = "", summary = "", content = "";
        List<string> tags = [], people = [];
        string? eventDate = null, todo = null;

        // With AI disabled or failing, every field comes from the source items below.
        if (_ai.Enabled)
        {
            try
            {
                // Any exception in this block, including a cancel through ct, is caught below, so
                // the merge still completes from the fallbacks.
                var raw = await _ai.ChatAsync(
                    [new ChatMessage("system", prompt), new ChatMessage("user", "碎片：\n" + combined)],
                    jsonMode: true, ct);
                // The same greedy brace match as AiExtractAsync strips text around the JSON.
                var m = Regex.Match(raw, @"\{.*\}", RegexOptions.Singleline);
                if (m.Success)
                {
                    using var doc = JsonDocument.Parse(m.Value);
                    var h = doc.RootElement;
                    if (h.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String) title = t.GetString() ?? "";
                    if (h.TryGetProperty("summary", out var s) && s.ValueKind == JsonValueKind.String) summary = s.GetString() ?? "";
                    if (h.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.String) content = c.GetString() ?? "";
                    if (h.TryGetProperty("tags", out var tg) && tg.ValueKind == JsonValueKind.Array)
                        tags = tg.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                    if (h.TryGetProperty("people", out var p) && p.ValueKind == JsonValueKind.Array)
                        people = p.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                    if (h.TryGetProperty("event_date", out var ev) && ev.ValueKind == JsonValueKind.String) eventDate = ev.GetString();
                    if (h.TryGetProperty("todo", out var td) && td.ValueKind == JsonValueKind.String) todo = td.GetString();
                }
            }
            catch (Exception ex) { Trace.TraceWarning("Merge AI fallback: {0}", ex.Message); }
        }

        // The fallback title reads like "周五要交周报 等 3 件事", using the first returned source.
        if (string.IsNullOrWhiteSpace(title)) title = $"{sources[0].Title} 等 {sources.Count} 件事";
        if (string.IsNullOrWhiteSpace(content)) content = string.Join("\n\n", sources.Select(x => x.Content));
        if (string.IsNullOrWhiteSpace(summary)) summary = content.Length > 180 ? content[..180] : content;
        // Three source tags are taken before NormalizeTags filters them, so fewer than three may
        // remain.
        if (tags.Count == 0) tags = sources.SelectMany(x => x.Tags).Distinct().Take(3).ToList();
        if (people.Count == 0) people = sources.SelectMany(x => x.People).Distinct().Take(20).ToList();
        // The first non-blank to-do and event date among the sources win.
        if (string.IsNullOrWhiteSpace(todo)) todo = sources.Select(x => x.Todo).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
        if (string.IsNullOrWhiteSpace(eventDate)) eventDate = sources.Select(x => x.EventDate).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));

        // CreatedAt is the earliest source's, and SourceId joins the sorted source ids, so the
        // same set gives the same value in any order.
        var merged = new Item
        {
            Id = Guid.NewGuid().ToString("N"),
            Title = Truncate(title, 120),
            Summary = Truncate(summary, 1000),
            Content = content,
            Tags = NormalizeTags(tags),
            People = people.Take(20).ToList(),
            EventDate = string.IsNullOrWhiteSpace(eventDate) ? null : eventDate,
            Todo = string.IsNullOrWhiteSpace(todo) ? null : todo,
            Status = "ready",
            CreatedAt = sources.Min(x => x.CreatedAt),
            UpdatedAt = DateTime.UtcNow,
            Origin = "合并",
            SourceId = "merged:" + string.Join("+", sources.Select(x => x.Id).OrderBy(x => x)),
            UserId = CurrentOwnerId,
        };
        // The merged row is inserted before the sources are removed, so their facts already exist
        // in it when the sources are gone.
        _repo.Insert(merged);
        // Each Delete writes a tombstone and removes that source's upload and vector.
        foreach (var s in sources) Delete(s);   // 删除原碎片（连带其向量）

        // This upsert is awaited with no budget, so the method returns only after embedding ends.
        try
        {
            await _vectors.UpsertAsync(_ai, WorkspaceId, merged.Id, merged.SearchText,
                default, _ai.EmbeddingModelName, 1);
            _repo.UpdateIndexStatus(merged.Id, "completed", null);
        }
        catch (Exception ex)
        {
            _repo.UpdateIndexStatus(merged.Id, "failed", ex.Message);
            Trace.TraceWarning("Merge vector upsert failed: {0}", ex.Message);
        }
        InvalidateSearchCache();
        return merged;
    }

    /// <summary>登录云端账号时为当前用户写下删除墓碑（本机账号不同步，不写）。</summary>
    private void AddTombstones(IEnumerable<string> ids)
    {
        // Tombstones are written only for a signed-in cloud account; an empty scope or the local
        // user skips them.
        var owner = Repo.ScopeUserId;
        if (string.IsNullOrEmpty(owner) || owner == Services.MultiUser.AuthService.LocalUserId) return;
        // Points the sync store at the same user before the writes, so the tombstones land under
        // that account.
        Sync.ScopeUserId = owner;
        // One timestamp is shared by every id in the batch.
        var deletedAt = Torveto.Data.Db.UtcNowFloored();
        foreach (var id in ids)
        {
            // A failed tombstone is logged and the loop continues with the next id.
            try { Sync.AddTombstone(id, deletedAt); }
            catch (Exception ex) { App.LogInfo($"写删除墓碑失败 {id}: {ex.Message}"); }
        }
    }

    public int BurnAll()
    {
        // The ids are collected before deletion, so tombstones, file removal and vector pruning
        // all use the same set.
        var all = _repo.All();
        var burned = all.Select(it => it.Id).ToHashSet(StringComparer.Ordinal);
        // 和 Delete 一样：先为当前用户写下每条的删除墓碑，免得下次同步又从云端拉回来。
        AddTombstones(burned);
        // The returned count comes from the repository delete, not from the snapshot size.
        int n = _repo.DeleteAll();
        foreach (var it in all)
        {
            if (it.StoredName != null)
            {
                try { File.Delete(Path.Combine(_uploadsDir, it.StoredName)); } catch (IOException) { }
            }
        }
        // 向量里存着正文片段，一并删掉；工作区先记下（调用方随后可能就退出登录了）
        var ws = WorkspaceId;
        _ = Task.Run(async () =>
        {
            // The predicate keeps only vectors whose ids were not burned, so vectors outside the
            // snapshot survive.
            try { await _vectors.PruneOrphansAsync(ws, id => !burned.Contains(id)); }
            catch (Exception ex) { Trace.TraceWarning("Vector burn failed: {0}", ex.Message); }
        });
        InvalidateSearchCache();
        App.Sync?.RequestSync(2500);
        // Returns the number of rows the repository reported deleted.
        return n;
    }
}
