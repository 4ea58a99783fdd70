/*
 * Answers questions and holds conversations over a user's stored records. AskAsync gathers
 * candidates from vector similarity, full-text or substring keyword search, structured filter
 * search and, for relation questions, linked records. It fuses their per-list ranks, picks the top
 * few, and asks the AI service for an answer built from those records in time order, with fixed
 * text when the AI is off or fails. Answers are cached per instance for fifteen seconds under a
 * key of scope user, query, limit and filters, and InvalidateCache empties that cache. ChatAsync
 * reuses the same repository and vector lookups, adds recent records, and sends the whole
 * conversation with a system prompt, while LocalTerms and Relevance supply a term-count score used
 * as a tie-break and a last-resort ranking.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Data.Sqlite;
using Torveto.Data;
using Torveto.Models;
using System.Text.RegularExpressions;
using ChatMessage = Torveto.Services.AiService.ChatMessage;

namespace Torveto.Services;

/// <summary>问答 = 向量召回 + FTS 关键词召回 混合，再让 AI 基于真实记录回答。</summary>
public class SearchService
{
    /// <summary>
    /// Compared with the highest vector similarity among the chosen candidates; reaching it on its
    /// own makes an answer confident.
    /// </summary>
    public const double ThresholdConfident = 0.35;
    /// <summary>
    /// Lowest vector similarity that keeps a candidate which has no keyword, structured or relation
    /// hit.
    /// </summary>
    public const double ThresholdMaybe = 0.15;
    /// <summary>
    /// One per returned record, carrying its best-scoring vector chunk and that chunk's score;
    /// records reached without a vector hit get null chunk fields, index 0 and score 0.
    /// </summary>
    public sealed record Reference(Item Item, string ChunkId, int ChunkIndex, string MatchedText, double Score);
    /// <summary>
    /// QueryType carries the detected intent in lower case; ChatAsync leaves it at the default and
    /// sets Confident whenever any source was found.
    /// </summary>
    public sealed record Result(string Answer, List<Item> Sources, bool Confident, List<Reference>? References = null, string QueryType = "fact");
    private readonly ItemRepository _repo;
    private readonly VectorStore _vectors;
    private readonly AiService _ai;

    public SearchService(ItemRepository repo, VectorStore vectors, AiService ai)
    {
        _repo = repo; _vectors = vectors; _ai = ai;
    }

    /// <summary>
    /// Clamps limit to 1–10, so 0 becomes 1 and 50 becomes 10. The vector, keyword, structured and
    /// relation lookups each catch their own failure, except vector cancellation, so one broken
    /// index only removes that signal. The final result, including fallback texts, is cached.
    /// </summary>
    public async Task<Result> AskAsync(string query, int limit = 5, CancellationToken ct = default, SearchFilters? filters = null)
    {
        query = (query ?? string.Empty).Trim();
        // Blank or null input returns early without reading or writing the cache.
        if (query.Length == 0) return new Result("请输入问题", new(), false);
        int resultLimit = Math.Clamp(limit, 1, 10);
        // Explicit non-empty filters win; otherwise filters are derived from the detected intent,
        // and either way they also restrict which candidates survive scoring below.
        var kind = SearchIntent.Detect(query);
        // 问了「明天/周五」就只在那几天里找，不让别的日期的记忆抢答案
        var effectiveFilters = filters != null && !filters.IsEmpty
            ? filters
            : SearchIntent.AutoFilters(kind, query);

        // 相同问题 + 范围 + 返回条数，短时间内直接复用答案，不重算向量、不重调大模型
        string cacheKey = $"{_repo.ScopeUserId}|{query}|{resultLimit}|{FilterKey(effectiveFilters)}";
        // A hit older than the TTL is ignored and later overwritten; stale entries are not removed
        // here.
        if (_answerCache.TryGetValue(cacheKey, out var hit)
            && DateTime.UtcNow - hit.At < AnswerCacheTtl)
            return hit.Result;

        // 向量优先召回（宽一点：向量去重时同一条会被算多次，扩大候选池才不至于不足 limit 条）
        List<VectorStore.SearchHit> vec;
        // Pool size is max(limit*8, 40): limit 5 asks for 40 hits, limit 10 for 80.
        try { vec = await _vectors.SearchAsync(_ai, MemoryService.WorkspaceId, query, Math.Max(resultLimit * 8, 40), ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { Trace.TraceWarning("Vector search failed, falling back to keywords only: {0}", ex.Message); vec = new List<VectorStore.SearchHit>(); }

        // FTS 关键词召回（多召一些，弥补只带斜杠、分词不命中的查询）
        List<string> fts;
        try { fts = _repo.SearchFts(query, 60); }
        catch (Exception ex) { Trace.TraceWarning("FTS search failed: {0}", ex.Message); fts = new List<string>(); }

        // FTS 没命中时退回 LIKE 子串匹配
        List<string> like = fts;
        // LIKE runs only when FTS returned nothing; from here on, like holds whichever list was
        // used and is ranked as the single keyword list.
        if (like.Count == 0)
        {
            try { like = _repo.SearchLike(query, 60); }
            catch (Exception ex) { Trace.TraceWarning("LIKE keyword search failed: {0}", ex.Message); like = new List<string>(); }
        }

        List<string> structured = new List<string>();
        // Structured search runs only when some filter is set; without filters this signal stays
        // empty.
        try { if (!effectiveFilters.IsEmpty) structured = _repo.SearchStructured(effectiveFilters, 80); }
        catch (Exception ex) { Trace.TraceWarning("Structured search failed: {0}", ex.Message); }

        var bestSim = new Dictionary<string, double>();
        var bestChunk = new Dictionary<string, string>();
        var bestChunkId = new Dictionary<string, string>();
        var bestChunkIndex = new Dictionary<string, int>();
        foreach (var h in vec)
        {
            // Keeps only the highest-scoring chunk per record; the default of -1 lets any real
            // score replace it. That chunk's text, id and index later become the prompt snippet
            // and the reference.
            var cur = bestSim.GetValueOrDefault(h.RecordId, -1);
            if (h.Score > cur)
            {
                bestSim[h.RecordId] = h.Score;
                bestChunk[h.RecordId] = h.Text;
                bestChunkId[h.RecordId] = h.ChunkId;
                bestChunkIndex[h.RecordId] = h.ChunkIndex;
            }
        }

        // RRF 融合向量 + FTS 排名
        var vectorRank = bestSim.OrderByDescending(kv => kv.Value).Select((kv, i) => (kv.Key, i + 1)).ToDictionary(x => x.Key, x => x.Item2);
        // Ranks are 1-based list positions; an id listed twice keeps its first and best position.
        var ftsRank = like.Select((id, i) => (id, i + 1)).GroupBy(x => x.id).ToDictionary(g => g.Key, g => g.First().Item2);
        var structuredRank = structured.Select((id, i) => (id, i + 1)).GroupBy(x => x.id).ToDictionary(g => g.Key, g => g.First().Item2);

        // 关系图补充候选：命中记录的直接关联，以及专项库成员网络里的其他成员。
        // 只用来回看记忆之间的关系，不参与写入、编辑或导出。
        var relationIds = new List<string>();
        // Seeds are every record already found by vector, keyword or structured recall.
        var seedIds = new HashSet<string>(bestSim.Keys, StringComparer.Ordinal);
        seedIds.UnionWith(like);
        seedIds.UnionWith(structured);
        // 只有明确问关系时才扫描候选的关联——
        // 对所有查询都查一遍会在大库里带来可观的 SQL 开销
        if (kind == QueryKind.Relation && seedIds.Count > 0)
            try
            {
                var relationRepo = new RelationRepository { ScopeUserId = _repo.ScopeUserId };
                // At most 40 seeds are expanded, in set enumeration order. Each relation
                // contributes its other endpoint, skipping seeds and ids already added.
                foreach (var seedId in seedIds.Take(40))
                {
                    foreach (var rel in relationRepo.ListFor(seedId))
                    {
                        var related = rel.FromRecordId == seedId ? rel.ToRecordId : rel.FromRecordId;
                        if (!relationIds.Contains(related) && !seedIds.Contains(related))
                            relationIds.Add(related);
                    }
                }
            }
            catch (Exception ex) { Trace.TraceWarning("Relation recall failed: {0}", ex.Message); }
        // Relation rank follows discovery order, so endpoints of earlier seeds rank higher.
        var relationRank = relationIds.Select((id, i) => (id, i + 1)).GroupBy(x => x.id).ToDictionary(g => g.Key, g => g.First().Item2);

        var candidateIds = new HashSet<string>(bestSim.Keys, StringComparer.Ordinal);
        candidateIds.UnionWith(like);
        candidateIds.UnionWith(structured);
        // With no candidates and no filters, GetReady(500) supplies the pool. With filters set, an
        // empty set yields nothing, since the structured check below would drop every record
        // anyway.
        candidateIds.UnionWith(relationIds);
        // 只取候选记录；没有候选且没有过滤条件时退回最近的记录
        var candidates = candidateIds.Count > 0
            ? _repo.GetByIds(candidateIds)
            : (effectiveFilters.IsEmpty ? _repo.GetReady(500) : new List<Item>());

        // 本地简易问题解析：拆关键词（含中文双字组合），评分排序
        var terms = LocalTerms(query);
        // If the question splits into no usable terms, the whole query becomes the single term.
        if (terms.Count == 0) terms.Add(query);

        static int? RankOf(Dictionary<string, int> ranks, string id) => ranks.TryGetValue(id, out var rank) ? rank : null;

        // A record survives only if it is in the structured results when filters are set. In every
        // case it also needs a keyword hit, similarity of at least 0.15, a structured hit or a
        // relation hit. Equal scores are broken by newer CreatedAt.
        var scored = candidates
            .Select(r => 
            {
                var rel = Relevance(r, terms);
                // Lists that lack the record pass a null rank. The term-match count adds only
                // 0.0001 per point, so a relevance of 12 adds 0.0012 as a small nudge to the fused
                // score.
                var combinedScore = RrfFusion.Score(RankOf(vectorRank, r.Id), RankOf(ftsRank, r.Id), RankOf(structuredRank, r.Id), RankOf(relationRank, r.Id)) + 0.0001 * rel;
                return (score: combinedScore, item: r, sim: bestSim.GetValueOrDefault(r.Id, 0.0), fts: ftsRank.ContainsKey(r.Id));
            })
            .Where(x => (effectiveFilters.IsEmpty || structuredRank.ContainsKey(x.item.Id))
                        && (
                           x.fts 
                           || x.sim >= ThresholdMaybe 
                           || structuredRank.ContainsKey(x.item.Id)
                           || relationRank.ContainsKey(x.item.Id)
                           ))
            .OrderByDescending(x => x.score)
            .ThenByDescending(x => x.item.CreatedAt)
            .ToList();

        // This last resort applies only when nothing was recalled at all and no filter applies.
        // The candidates are then the GetReady records, ranked purely by Relevance, and those
        // scoring 0 are dropped.
        if (scored.Count == 0 && candidateIds.Count == 0 && effectiveFilters.IsEmpty)
        {
            scored = candidates.Select(r => (score: (double)Relevance(r, terms), item: r, sim: 0.0, fts: false))
                .Where(x => x.score > 0).OrderByDescending(x => x.score).ThenByDescending(x => x.item.CreatedAt).ToList();
        }

        // Keeps at least 8 so that confidence looks at a wider set than is returned: with limit 3,
        // best similarity is taken over up to 8 records while only 3 are answered from.
        var chosen = scored.Take(Math.Max(resultLimit, 8)).ToList();
        // Confidence also holds when the top record is a keyword hit ranked 1–3. A top record with
        // similarity 0.1 at keyword rank 2 is confident; at keyword rank 5, some chosen record
        // needs similarity 0.35.
        double best = chosen.Count > 0 ? chosen.Max(x => x.sim) : 0;
        // 关键信号：FTS 按词命中是确定性的（搜「上海出差」只命中含这两个词的几行）——
        // 向量相似度可能全低于阈值，但只要关键词召回了匹配行就该答，不能因语义分凑不齐就放弃
        bool confident = best >= ThresholdConfident || (chosen.Count > 0 && chosen[0].fts && ftsRank.GetValueOrDefault(chosen[0].item.Id, 999) <= 3);

        var top = chosen.Take(resultLimit).ToList();
        // Returned sources and prompt blocks are ordered oldest first, so [1] is the earliest
        // record.
        var byTime = top.OrderBy(x => x.item.CreatedAt).Select(x => x.item).ToList();
        // 答案保持你习惯的时间顺序。

        string answer = "我还没找到直接相关的碎片。试试换个关键词，或先把它收进来。";
        if (byTime.Count > 0)
        {
            if (_ai.Enabled)
            {
                try
                {
                    var blocks = new List<string>();
                    for (int i = 0; i < byTime.Count; i++)
                    {
                        var r = byTime[i];
                        // 给模型看命中的那一段（含最匹配的向量片），而不是截断的全文——否则它看不见引用处写了什么。
                        var snippet = bestChunk.GetValueOrDefault(r.Id);
                        // Prefers the best vector chunk, then the full content, then the summary.
                        string content = !string.IsNullOrEmpty(snippet) ? snippet : (!string.IsNullOrEmpty(r.Content) ? r.Content : r.Summary);
                        string stamp = r.CreatedAt.ToString("yyyy-MM-dd");
                        blocks.Add($"[{i + 1}] ({stamp}) {r.Title}：{content}");
                    }
                    string ctx = string.Join("\n\n", blocks);
                    // The confident flag picks the tone: either state the answer as remembered, or
                    // lead with an explicit guess and its reason.
                    string basis = confident ? "这些记忆确实命中了问题。直接把结果说出来，像自己想起来的一样，例如问「我明天要干嘛」就答「我明天要去上海」。禁止「根据记忆」「你记录的是」「记忆显示」「记忆中提到」这类转述口吻。" : "这些记忆和问题只是部分相关，不一定对得上。先给出最接近的答案，但必须在开头明确标注这是推测（拿不准），再一句话说清为什么不确定。不要直接说「找不到」。";
                    // The system text forbids citation numbers and unasked details; the user turn
                    // carries the question and the numbered, dated blocks.
                    answer = await _ai.ChatAsync(new List<ChatMessage>
                    {
                        new("system", $"只根据给定的个人记忆回答。\n" +
                            "【直接说结果】回答问题本身，像自己回忆起来那样给结论，不要复述「记忆里写了什么」。记忆里有答案就干脆说出来，不绕弯、不铺垫、不加限定词。\n" +
                            "【别多嘴】只回答问题问到的那件事。记忆里没写的细节（交通方式、具体地点、同行人、金额等）一律不要主动补充，也不要写「记忆里没有XX」「无法确认XX」这类免责声明——除非用户的问题正好问到那个，才说那部分没记。\n" +
                            "【照原话给关键信息】人物、时间、数字、地点按记忆原文说，不要含糊成「某件事」，也不要把用户问的时间说法换成具体日期（问「明天」就答「明天」）。记忆里没有的不要编。\n" +
                            "【别标出处】回答里不要出现 [1][2] 这类编号，也不要写「根据记忆」「来源[1]」。几条记忆就当同一件事的材料融在一起说，像自己想起来的。来源会在答案下面单独列出。\n" +
                            "【时间线】记忆已按时间从早到晚排好并标了日期。默认只答与问题最匹配、最新的那条；只有当问题本身明确要求历史/全部/变化过程/每一次记录时，才依次列出多条。\n" + basis),
                        new("user", $"问题：{query}\n\n记忆：\n{ctx}"),
                    }, false, ct);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // Generation errors other than cancellation leave a neutral lead-in, and the
                    // sources are still returned and cached.
                    Trace.TraceWarning("Answer generation fallback: {0}", ex.Message);
                    // 模型偶发失败时退回纯检索结果（来源已列出），但别再说「（暂时不可用）」
                    answer = "我找到这些可能相关的记忆，答案可以从来源里确认：";
                }
            }
            else answer = "我找到以下相关记忆，请从来源卡片查看原始记录：";
        }

        // References follow byTime order, one per returned record, with vector fields defaulted
        // when no chunk matched.
        var references = byTime.Select(item => new Reference(item,
            bestChunkId.GetValueOrDefault(item.Id), bestChunkIndex.GetValueOrDefault(item.Id),
            bestChunk.GetValueOrDefault(item.Id), bestSim.GetValueOrDefault(item.Id))).ToList();
        var result = new Result(answer, byTime, confident, references, kind.ToString().ToLowerInvariant());
        // Stored under the key checked at the start, so a repeat within 15 seconds returns this
        // same object.
        _answerCache[cacheKey] = (DateTime.UtcNow, result);
        return result;
    }

    /// <summary>清空问答结果缓存（新增/编辑/删除、或重制索引后调用）。</summary>
    public void InvalidateCache() => _answerCache.Clear();

    /// <summary>真·对话：就当个聊得来的朋友，别像搜索引擎。</summary>
    /// <remarks>
    /// 检索只取记忆里和这句话相关的几条作参考；聊天本身按普通聊天来——
    /// 不捏造、不标来源、不罗列搜索结果，话题跟着用户走，想说啥说啥。
    /// </remarks>
    public async Task<Result> ChatAsync(IReadOnlyList<ChatMessage> history, CancellationToken ct = default)
    {
        // Only the latest user turn drives recall; the full history is still sent to the model.
        string query = (history.LastOrDefault(m => m.Role == "user")?.Content ?? string.Empty).Trim();
        if (query.Length == 0) return new Result("想聊点什么？", new(), false);

        // 涉及范围的问题（「这周」「有哪些」「最近在忙啥」）要把时间附近的记忆都翻出来，
        // 不然只捞到一两个相关的，AI 就会说「只能帮你记得上海出差」，其实还有英语计划书。
        bool wide = Regex.IsMatch(query, @"(都|全部|所有|一共|哪些|这周|本周|上周|最近|总结|汇总|复盘)");
        // Broad wording (all, which, this week, recently, summary…) widens the total to 14, with
        // 10 recent records. Otherwise the total is 8 with 4 recent. Recall slots are limit minus
        // recentExtra, which is 4 in both cases.
        int limit = wide ? 14 : 8;
        int recentExtra = wide ? 10 : 4; // 无条件附带的最近记忆数

        // 本轮问题真正命中的记忆，先单独凑出来：这是聊天的**参照**，不是死规矩。
        // 早先这里没命中记忆就一律说「我不知道」——把「无捏造」做成了硬兜底，
        // 测试里的外部资料、不需要记忆的教学类话题（解一元二次方程、猪八戒的来历…）
        // 全被挡回去，还谎称没有设置 AI。现在只要求 AI 不拿「记忆库里有」当理由。
        var sources = new List<Item>();
        // A failure anywhere in this block keeps whatever sources were gathered before it.
        try
        {
            var vecHits = await _vectors.SearchAsync(_ai, MemoryService.WorkspaceId, query, 24, ct);
            // Hits collapse to one per record at its best score, strongest first, then fill the
            // recall slots in that order; ids the repository does not return are skipped.
            var recalled = vecHits.GroupBy(h => h.RecordId)
                .Select(g => g.OrderByDescending(h => h.Score).First())
                .OrderByDescending(h => h.Score).ToList();
            if (recalled.Count > 0)
            {
                var byId = _repo.GetByIds(recalled.Select(h => h.RecordId).ToList()).ToDictionary(x => x.Id);
                foreach (var h in recalled)
                {
                    if (sources.Count >= limit - recentExtra) break;
                    if (byId.TryGetValue(h.RecordId, out var it)) sources.Add(it);
                }
            }
            // Keyword hits (FTS, else LIKE) only fill slots left over by vector recall, skipping
            // records already taken.
            var ftsIds = _repo.SearchFts(query, 24);
            if (ftsIds.Count == 0) ftsIds = _repo.SearchLike(query, 24);
            if (ftsIds.Count > 0)
            {
                var seen = sources.Select(x => x.Id).ToHashSet(StringComparer.Ordinal);
                var byId = _repo.GetByIds(ftsIds).ToDictionary(x => x.Id);
                foreach (var rid in ftsIds)
                {
                    if (sources.Count >= limit - recentExtra) break;
                    if (seen.Add(rid) && byId.TryGetValue(rid, out var it)) sources.Add(it);
                }
            }
        }
        catch (Exception ex) { Trace.TraceWarning("Chat recall failed: {0}", ex.Message); }

        // 无条件附上最近记下的记忆：「我扩展了一下」「昨天那条呢」这种对话仍记得上一轮谈的是什么。
        try
        {
            var seenIds = sources.Select(x => x.Id).ToHashSet(StringComparer.Ordinal);
            // Recent records then fill up to limit. Up to recentExtra*3 of the GetReady(120)
            // records are tried, newest first, and duplicates are skipped.
            foreach (var it in _repo.GetReady(120).OrderByDescending(x => x.CreatedAt).Take(recentExtra * 3))
            {
                if (sources.Count >= limit) break;
                if (seenIds.Add(it.Id)) sources.Add(it);
            }
        }
        catch (Exception ex) { Trace.TraceWarning("Chat recent recall failed: {0}", ex.Message); }

        // FTS 没命中但语义带相关词时再走本机简易解析
        if (sources.Count == 0)
        {
            // Runs only when both blocks above found nothing, such as after failures or on an
            // empty store. A relevance scan over GetReady(500) follows if the keyword searches
            // still miss.
            var earlyIds = _repo.SearchFts(query, limit);
            if (earlyIds.Count == 0) earlyIds = _repo.SearchLike(query, limit);
            if (earlyIds.Count > 0) sources = _repo.GetByIds(earlyIds);

            var terms = LocalTerms(query);
            if (sources.Count == 0 && terms.Count > 0)
                sources = _repo.GetReady(500).Select(r => (rel: Relevance(r, terms), r)).Where(x => x.rel > 0)
                    .OrderByDescending(x => x.rel).ThenByDescending(x => x.r.CreatedAt).Take(limit).Select(x => x.r).ToList();
        }

        // 参考记录按时间顺着读——模型看到的是故事的来龙去脉，而不是按相关度打乱的碎片
        sources = sources.OrderBy(x => x.CreatedAt).ToList();

        // Prompt blocks use Content only, numbered in time order; with no sources, the memory
        // section is left out.
        string memory = sources.Count == 0 ? "" :
            "你记得的、和这个话题相关的记忆：\n" + string.Join("\n\n",
                sources.Select((it, i) => $"[{i + 1}] {it.Title}：{it.Content}"));

        // The proactive sentence is added only when App.Config.ProactiveChat is set, and the
        // memory text goes last. The prompt asks for a trailing 记下： line for plans, but this
        // method returns the model text as is.
        string system = "你是「拾忆」，一个温暖、话不多但贴心的个人记忆伙伴。你不是搜索引擎，是在陪朋友聊天。\n" +
            "说话自然口语化，别用「根据记忆」「来源」「记录显示」这类词，也别列清单。\n" +
            "记忆里有答案就顺着说下去。\n" +
            "【有就直说】记忆里写清楚的事，直接讲出来，像自己想起来的一样。别加「好像是」「可能是」「不太确定」这类和稀泥的语气——那不是贴心，是把记清楚的事说得含糊。问「我明天要干嘛」就答「你明天要去上海」，不要绕。\n" +
            "【别编细节】交通方式、具体地点、同行人、金额这些记忆里没写的一律不补，也不要点评、提醒、给建议——用户要的是他记下的那件事，不是天气预报。\n" +
            "记忆里确实对不上、只能猜的时候，才在开头说清这是推测。\n" +
            "【自动记下】用户这句话只要在讲「要去做某件事 / 什么时候要干嘛 / 答应了谁 / 有个待办」，比如「我明天下午三点要去见客户」「周五之前得把周报交了」「记得提醒我买牛奶」「下周一要去上海出差」，就在回复的最后另起一行、只写一行：记下：<一句话，保留时间、地点、人物>，然后立刻结束。\n" +
            "这一行必须是回复的最后一行，不要解释它、不要在正文里问「要不要记下来」。\n" +
            "纯闲聊、提问、回忆、抒发情绪——都不要写这一行，宁可少记也不要硬凑。\n" +
            (App.Config.ProactiveChat ? "【多聊两句】这是一次连续对话：回答可以比平常多说一两句，顺着话题往下带，结尾自然接一个问题，让对方有话可接；但别每句都反问，也别追问隐私、别像盘问。\n" : "") +
            (memory.Length > 0 ? "\n\n" + memory : "");

        var msgs = new List<ChatMessage> { new("system", system) };
        // The system prompt comes first, then the caller's history in its given order.
        msgs.AddRange(history);
        string answer;
        if (_ai.Enabled)
        {
            try { answer = await _ai.ChatAsync(msgs, false, ct); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Trace.TraceWarning("Chat answer fallback: {0}", ex.Message);
                // Non-cancellation errors produce a canned reply whose wording depends on whether
                // any sources were found.
                answer = sources.Count > 0 ? "我想起几件和这有关的事，但一时组织不好语言，你再问细一点？"
                                           : "（我好像走神了，你再说一遍？）";
            }
        }
        else answer = sources.Count > 0 ? "我翻到几条相关的记忆，在这儿：" : "（AI 还没配置，先随便聊聊吧。）";

        // Confident here means only that at least one source was attached.
        return new Result(answer, sources, sources.Count > 0);
    }

    /// <summary>本地简易问题解析：拆词 + 中文字符二元组。</summary>
    public static List<string> LocalTerms(string query)
    {
        // Splits on whitespace and on Chinese or ASCII punctuation, keeping tokens longer than one
        // character.
        var words = Regex.Split(query, @"\s+|[，。？！、,.!?]").Where(t => t.Length > 1).ToList();
        var bigrams = new List<string>();
        // Adds every adjacent character pair containing at least one CJK ideograph
        // (U+4E00–U+9FFF). For 上海出差 this gives 上海, 海出 and 出差; for 明天 会议 the pairs 天+space and
        // space+会 are kept too.
        for (int i = 0; i < query.Length - 1; i++)
        {
            var bi = query.Substring(i, 2);
            if (bi.Any(c => c >= '\u4e00' && c <= '\u9fff')) bigrams.Add(bi);
        }
        // Words come before bigrams, and Distinct removes repeats such as a two-character word
        // that is also its own bigram.
        return words.Concat(bigrams).Distinct().ToList();
    }

    private static int Relevance(Item item, List<string> terms)
    {
        var hay = (item.Title + " " + item.Content + " " + item.Summary + " " + string.Join(" ", item.Tags) + " " + item.Todo).ToLowerInvariant();
        var titleLower = item.Title.ToLowerInvariant();
        int rel = 0;
        foreach (var t in terms)
        {
            if (t.Length == 0) continue;
            var tt = t.ToLowerInvariant();
            if (!hay.Contains(tt, StringComparison.Ordinal)) continue;
            // A term found in the title scores 4 and one found elsewhere scores 1; with terms 上海,
            // 海出 and 出差 and the title 上海出差, the score is 12.
            rel += titleLower.Contains(tt, StringComparison.Ordinal) ? 4 : 1;
        }
        return rel;
    }

    // 问答是一次完整的 AI 往返，且常常是连着问（继续问/换个追问），
    // 缓存可以把重复问题压成一次检索；过期时间短，保证编辑/新增后不会答旧结果。
    private static readonly TimeSpan AnswerCacheTtl = TimeSpan.FromSeconds(15);

    /// <summary>构建过缓存键的任何类型都必须列在这里。新增一个 string? 字段时 equals 编译通过，
    /// 这里不补的话两个只在新字段上不同的查询会共用同一条缓存，捞到不符合过滤条件的结果。</summary>
    internal static string FilterKey(SearchFilters f)
        => $"{f.From:o}|{f.To:o}|{f.ContentType}|{f.SourceType}|{f.Tag}|{f.TodoOnly}|{f.ProjectId}|{f.EventId}";

    /// <summary>
    /// Per-instance cache keyed by the string built in AskAsync, concurrent so that parallel
    /// questions can read and write it. Entries are only replaced, or cleared by InvalidateCache,
    /// and are never removed on expiry.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTime At, Result Result)> _answerCache = new();
}
