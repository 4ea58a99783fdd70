/*
 * Keeps a per-workspace index of text chunks and their embedding vectors in a JSON file under a
 * "vectors" folder, next to a small meta file that holds an active-source string. Text is split
 * into short chunks, embedded through AiService and stored under its item id. Search embeds the
 * query and ranks every stored chunk by cosine similarity. Every read and write of a workspace's
 * files goes through that workspace's semaphore. Upsert takes the lock to check for unchanged
 * content, releases it while embedding, then takes it again to reload and replace only its own
 * item.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Torveto.Services;

/// <summary>向量索引的本地持久化与检索（按工作区单文件）。</summary>
public class VectorStore
{
    /// <summary>
    /// Upper bound for a chunk before the final short-chunk merge, which can push a chunk up to
    /// five characters past it.
    /// </summary>
    public const int MaxChunkChars = 200;
    /// <summary>
    /// Chunks shorter than this are appended to the previous chunk instead of standing alone.
    /// </summary>
    public const int MinChunkChars = 6;

    /// <summary>分句：按中英文标点与换行切分。</summary>
    private static readonly Regex SentenceSplit = new(@"([。！？；\n]+|(?<=[.!?])\s+)", RegexOptions.Compiled);
    /// <summary>句子判终：末尾是中文句号/问号/叹号/分号或换行。</summary>
    private static readonly Regex SentenceEnd = new(@"[。！？；\n]$", RegexOptions.Compiled);

    private readonly string _dir;
    /// <summary>
    /// One gate per workspace id, created on first use and never removed; the default comparer
    /// makes ids case-sensitive.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();

    public VectorStore(string dataDir)
    {
        _dir = Path.Combine(dataDir, "vectors");
        Directory.CreateDirectory(_dir);
    }

    private SemaphoreSlim LockFor(string workspaceId) =>
        _locks.GetOrAdd(workspaceId, _ => new SemaphoreSlim(1, 1));

    private string VectorsPath(string ws) => Path.Combine(_dir, $"{ws}.vectors.json");
    private string MetaPath(string ws) => Path.Combine(_dir, $"{ws}.meta.json");

    /// <summary>整文本 → 若干 ≤200 字索引块。</summary>
    public static List<string> SplitIntoChunks(string text)
    {
        // Null is treated as empty, and empty input yields an empty list.
        text = (text ?? string.Empty).Trim();
        if (text.Length == 0)
            return new List<string>();

        // 按中英文标点/换行切分（C# 正则 Split 是全切，须逐块拼接）
        var sentences = new List<string>();
        var current = string.Empty;
        // Because the pattern has a capturing group, Split also returns the delimiters as tokens.
        // For "你好。世界" the tokens are "你好", "。", "世界": "。" ends the sentence "你好。", and "世界" is
        // flushed after the loop.
        foreach (var tok in SentenceSplit.Split(text))
        {
            current += tok;
            // '.', '!' and '?' are not in SentenceEnd. English sentences end on the whitespace
            // token the lookbehind captures, so "Hi. There" gives "Hi." and then "There".
            if (SentenceEnd.IsMatch(tok) || tok.Trim().Length == 0)
            {
                if (current.Trim().Length > 0)
                    sentences.Add(current.Trim());
                current = string.Empty;
            }
        }
        if (current.Trim().Length > 0)
            sentences.Add(current.Trim());

        if (sentences.Count == 0)
            sentences.Add(text);

        // 合并短句至 ≤200
        var chunks = new List<string>();
        var buf = string.Empty;
        foreach (var s in sentences)
        {
            // The joining space counts toward the limit. With a 150-char buffer and a 50-char
            // sentence, next is 201 characters, so the buffer is emitted and the sentence starts a
            // new one.
            var next = buf.Length == 0 ? s : $"{buf} {s}";
            if (next.Length <= MaxChunkChars)
            {
                buf = next;
            }
            else
            {
                if (buf.Length > 0)
                    chunks.Add(buf);
                buf = s;
                // 没有标点的超长句按 200 字硬切
                for (; buf.Length > MaxChunkChars; buf = buf[MaxChunkChars..])
                    chunks.Add(buf[..MaxChunkChars]);
            }
        }

        if (buf.Length > 0)
            chunks.Add(buf);

        var merged = new List<string>();
        foreach (var c in chunks)
        {
            // A short chunk is merged only when something precedes it, so a short first chunk
            // stays on its own. A 198-char chunk followed by a 5-char one becomes 204 characters.
            if (merged.Count > 0 && c.Length < MinChunkChars)
                merged[^1] = $"{merged[^1]} {c}";
            else
                merged.Add(c);
        }

        return merged.Count > 0 ? merged : new List<string> { text };
    }

    /// <summary>
    /// Callers must hold the workspace gate. A missing, malformed or unreadable file yields an
    /// empty store rather than an error.
    /// </summary>
    private async Task<StoreFile> LoadAsync(string ws)
    {
        var path = VectorsPath(ws);
        if (!File.Exists(path))
            return new StoreFile();

        try
        {
            await using var fs = File.OpenRead(path);
            // A file holding JSON null also becomes an empty store.
            var store = await JsonSerializer.DeserializeAsync<StoreFile>(fs) ?? new StoreFile();
            Normalize(store);
            return store;
        }
        catch (JsonException)
        {
            return new StoreFile();
        }
        catch (IOException)
        {
            return new StoreFile();
        }
    }

    /// <summary>只读时也拿写入那把锁：写文件时先截断，不加锁会读到半截文件、当成没有向量。</summary>
    private async Task<StoreFile> LoadLockedAsync(string ws, CancellationToken ct = default)
    {
        var gate = LockFor(ws);
        await gate.WaitAsync(ct);
        try { return await LoadAsync(ws); }
        finally { gate.Release(); }
    }

    /// <summary>为旧格式（无 stable chunkId）的 chunk 补默认值。</summary>
    private static void Normalize(StoreFile store)
    {
        // Entries without a chunk id get a positional id and version 0. Upsert compares versions,
        // so these entries never count as unchanged against version 1 and are re-embedded on the
        // next upsert.
        foreach (var (itemId, entries) in store.Items)
        {
            for (var i = 0; i < entries.Count; i++)
            {
                var e = entries[i];
                if (e is null)
                    continue;
                if (string.IsNullOrWhiteSpace(e.ChunkId))
                {
                    e.ChunkId = $"{itemId}:{i}";
                    e.ChunkIndex = i;
                    e.EmbeddingVersion = 0;
                }
            }
        }
    }

    /// <summary>
    /// File.Create truncates before writing, so a concurrent unlocked read could see a partial
    /// file. Callers hold the gate for this reason. The meta file is rewritten on every save.
    /// </summary>
    private async Task SaveAsync(string ws, StoreFile store, string source)
    {
        var path = VectorsPath(ws);
        await using (var fs = File.Create(path))
        {
            await JsonSerializer.SerializeAsync(fs, store);
        }

        var meta = new { active_source = source };
        await File.WriteAllTextAsync(MetaPath(ws), JsonSerializer.Serialize(meta));
    }

    /// <summary>
    /// Returns null when the meta file is missing, is not valid JSON, or lacks the property. It
    /// does not take the gate itself.
    /// </summary>
    public string? ActiveSource(string ws)
    {
        var path = MetaPath(ws);
        if (!File.Exists(path))
            return null;

        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return doc.RootElement.TryGetProperty("active_source", out var src) ? src.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public async Task UpsertAsync(
        AiService ai, string ws, string itemId, string text,
        CancellationToken ct = default,
        string? embeddingModel = null,
        int embeddingVersion = 1)
    {
        // Whitespace-only text counts as empty and removes the item's existing chunks.
        text = (text ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            // 空 text → 删除旧记录（不产生新 chunk）
            var emptyGate = LockFor(ws);
            await emptyGate.WaitAsync(ct);
            try
            {
                var store = await LoadAsync(ws);
                if (store.Items.Remove(itemId))
                    await SaveAsync(ws, store, ActiveSource(ws) ?? "none");
            }
            finally
            {
                emptyGate.Release();
            }
            return;
        }

        var chunks = SplitIntoChunks(text);

        var sameGate = LockFor(ws);
        await sameGate.WaitAsync(ct);
        bool sameAsCurrent;
        try
        {
            var store = await LoadAsync(ws);
            // The item is unchanged only if the chunk count, each chunk's text, the model and the
            // version all match. A null model matches only a null model.
            sameAsCurrent = store.Items.TryGetValue(itemId, out var e)
                            && e.Count == chunks.Count
                            && e.Select((c, i) =>
                                c.Text == chunks[i]
                                && c.EmbeddingModel == embeddingModel
                                && c.EmbeddingVersion == embeddingVersion)
                                .All(ok => ok);
        }
        finally
        {
            sameGate.Release();
        }

        if (sameAsCurrent)
            return; // same text + same model → skip

        // Embedding runs outside the gate, so a slow call does not block other reads and writes of
        // the workspace.
        var embeddings = await ai.EmbedAsync(chunks, ct);

        // Throwing here leaves the stored chunks for this item untouched.
        if (embeddings.Count == 0)
            throw new InvalidOperationException("Embedding 返回空结果，保留旧索引");

        // Chunk ids are positional, itemId:index, so a chunk's id depends on its place in the
        // split.
        var newEntry = chunks.Select((c, i) => new ChunkEntry
        {
            ChunkId = $"{itemId}:{i}",
            ChunkIndex = i,
            Text = c,
            Vector = embeddings[i],
            EmbeddingModel = embeddingModel,
            EmbeddingVersion = embeddingVersion
        }).ToList();

        var gate = LockFor(ws);
        await gate.WaitAsync(ct);
        try
        {
            // The store is reloaded rather than reusing the earlier snapshot, so items written by
            // others during embedding are kept. Only this item's list is replaced.
            var store = await LoadAsync(ws);
            store.Items[itemId] = newEntry;
            await SaveAsync(ws, store, ActiveSource(ws) ?? "none");
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task DeleteAsync(string ws, string itemId, CancellationToken ct = default)
    {
        var gate = LockFor(ws);
        await gate.WaitAsync(ct);
        try
        {
            var store = await LoadAsync(ws);
            // Nothing is written when the id was not present.
            if (store.Items.Remove(itemId))
                await SaveAsync(ws, store, ActiveSource(ws) ?? "none");
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<int> PruneOrphansAsync(string ws, Func<string, bool> itemExists, CancellationToken ct = default)
    {
        var gate = LockFor(ws);
        await gate.WaitAsync(ct);
        try
        {
            var store = await LoadAsync(ws);
            // The callback runs while the gate is held. If no orphans are found, the method
            // returns 0 without saving.
            var orphans = store.Items.Keys.Where(id => !itemExists(id)).ToList();
            if (orphans.Count == 0)
                return 0;
            foreach (var id in orphans)
                store.Items.Remove(id);
            await SaveAsync(ws, store, ActiveSource(ws) ?? "none");
            return orphans.Count;
        }
        finally
        {
            gate.Release();
        }
    }

    public sealed record SearchHit(
        string RecordId,
        string ChunkId,
        int ChunkIndex,
        string Text,
        double Score,
        string? EmbeddingModel,
        int EmbeddingVersion);

    public async Task<List<SearchHit>> SearchAsync(AiService ai, string ws, string query, int limit = 20, CancellationToken ct = default)
    {
        query = (query ?? string.Empty).Trim();
        if (query.Length == 0)
            return new List<SearchHit>();

        // The read takes the gate, but the query is embedded outside it. An empty query or an
        // empty store returns no hits without calling the embedder.
        var store = await LoadLockedAsync(ws, ct);
        if (store.Items.Count == 0)
            return new List<SearchHit>();

        float[] queryVec;
        try
        {
            var queryEmbeddings = await ai.EmbedAsync(new[] { query }, ct);
            if (queryEmbeddings.Count == 0)
                return new List<SearchHit>();
            queryVec = queryEmbeddings[0];
        }
        catch (Exception ex)
        {
            // Query embedding 失败时记录警告并返回空结果。
            System.Diagnostics.Trace.TraceWarning("Query embedding failed in search: {0}", ex.Message);
            return new List<SearchHit>();
        }

        var hits = new List<SearchHit>();
        foreach (var (itemId, chunks) in store.Items)
        {
            for (var i = 0; i < chunks.Count; i++)
            {
                var chunk = chunks[i];
                // Vectors with a different length than the query vector are skipped rather than
                // scored.
                if (chunk.Vector.Length != queryVec.Length)
                    continue;
                var score = Cosine(queryVec, chunk.Vector);
                hits.Add(new SearchHit(
                    RecordId: itemId,
                    ChunkId: chunk.ChunkId ?? $"{itemId}:{i}",
                    ChunkIndex: chunk.ChunkIndex,
                    Text: chunk.Text,
                    Score: score,
                    EmbeddingModel: chunk.EmbeddingModel,
                    EmbeddingVersion: chunk.EmbeddingVersion));
            }
        }

        // Hits are sorted by descending score. List.Sort is not stable, so equal scores come back
        // in no fixed order.
        hits.Sort((a, b) => b.Score.CompareTo(a.Score));
        return hits.Count > limit ? hits.GetRange(0, limit) : hits;
    }

    /// <summary>
    /// Returns 0 for vectors of different length or for empty ones. Otherwise the result lies
    /// roughly in [-1, 1]; [1,0] against [1,0] gives just under 1 because of the 1e-9 term, which
    /// also keeps zero vectors from dividing by zero.
    /// </summary>
    public static double Cosine(float[] a, float[] b)
    {
        if (a.Length != b.Length || a.Length == 0)
            return 0;

        var n = a.Length;
        double dot = 0, na = 0, nb = 0;
        for (var i = 0; i < n; i++)
        {
            // Each product is computed in float and then widened into the double sums.
            dot += a[i] * b[i];
            na += a[i] * a[i];
            nb += b[i] * b[i];
        }

        return dot / (Math.Sqrt(na) * Math.Sqrt(nb) + 1e-9);
    }

    public async Task<bool> IsEmptyAsync(string ws)
    {
        // A missing or unreadable file also counts as empty.
        return (await LoadLockedAsync(ws)).Items.Count == 0;
    }

    /// <summary>
    /// Serialized with default System.Text.Json options, so the JSON property names are these
    /// PascalCase names.
    /// </summary>
    private sealed class ChunkEntry
    {
        public string Text { get; set; } = string.Empty;
        public float[] Vector { get; set; } = Array.Empty<float>();
        public string? ChunkId { get; set; }
        public int ChunkIndex { get; set; }
        public string? EmbeddingModel { get; set; }
        public int EmbeddingVersion { get; set; }
    }

    /// <summary>Dictionary 键注意大小写敏感。</summary>
    private sealed class StoreFile
    {
        public Dictionary<string, List<ChunkEntry>> Items { get; set; } = new();
    }
}
