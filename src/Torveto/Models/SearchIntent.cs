/*
 * Classifies a free-text query into a QueryKind through ordered regex checks, then turns Task and
 * Time kinds into SearchFilters. The first pattern that matches decides the kind, so the order of
 * the checks matters. AutoFilters expects the kind that Detect produced for the same query. Its
 * date bounds come from the local clock, cover whole days or weeks or months ending at the start
 * of the next period, and are returned in UTC.
 */
using System.Text.RegularExpressions;

namespace Torveto.Models
{
    // ── Intent: unified detection, no branching ──────────────────────────────

    public sealed record SearchFilters(
        DateTime? From = null, DateTime? To = null,
        string? ContentType = null, string? SourceType = null, string? Tag = null,
        bool TodoOnly = false, string? ProjectId = null, string? EventId = null)
    {
        public bool IsEmpty => From == null && To == null && string.IsNullOrWhiteSpace(ContentType)
            && string.IsNullOrWhiteSpace(SourceType) && string.IsNullOrWhiteSpace(Tag) && !TodoOnly
            && string.IsNullOrWhiteSpace(ProjectId) && string.IsNullOrWhiteSpace(EventId);
    }

    public static class SearchIntent
    {
        // "都 / 所有 / 总结...发生了什么" → Overview. One code path handles it, no special branch.
        public static QueryKind Detect(string query)
        {
            // A null query is treated as empty, and an empty query falls back to Fact.
            query = (query ?? string.Empty).Trim();
            if (query.Length == 0) return QueryKind.Fact;
            // This runs before the Task and Time checks, so a query mixing a summary word with a
            // task word is classified as Overview.
            if (Regex.IsMatch(query, @"总结|回顾|这段时间|都发生|所有|全部|发生过")) return QueryKind.Overview;
            if (Regex.IsMatch(query, @"待办|没完成|未完成|还没|答应|要做|任务|提醒|截止|deadline|todo",
                RegexOptions.IgnoreCase)) return QueryKind.Task;
            if (Regex.IsMatch(query, @"今天|昨天|前天|本周|这周|上周|本月|这个月|上个月|最近|过去|什么时候|哪天|几号|时间"))
                return QueryKind.Time;
            // Relation comes before the broader second Overview pattern. Its extra words, such as
            // 哪些 and 有什么, apply only when nothing earlier matched.
            if (Regex.IsMatch(query, @"关系|关联|相关|联系|之间|项目|事件|谁.*谁")) return QueryKind.Relation;
            if (Regex.IsMatch(query, @"都|所有|全部|总结|回顾|哪些|有什么|发生过|这段时间")) return QueryKind.Overview;
            if (Regex.IsMatch(query, @"类似|想法|感觉|大概|可能|关于")) return QueryKind.Semantic;
            return QueryKind.Fact;
        }

        // Derive structured filters honestly from the query itself — never invent dates for plain query.
        public static SearchFilters AutoFilters(QueryKind kind, string query)
        {
            // Only Task and Time produce filters. Every other kind gets an empty SearchFilters.
            if (kind == QueryKind.Task) return new SearchFilters(TodoOnly: true);
            if (kind != QueryKind.Time) return new SearchFilters();

            var now = DateTime.Now;
            var todayStart = now.Date;
            DateTime? from = null; DateTime? to = null;
            // The first keyword found decides the range. A query naming both 今天 and 上周 resolves to
            // today.
            if (query.Contains("今天")) { from = todayStart; to = todayStart.AddDays(1); }
            else if (query.Contains("昨天")) { from = todayStart.AddDays(-1); to = todayStart; }
            else if (query.Contains("前天")) { from = todayStart.AddDays(-2); to = todayStart.AddDays(-1); }
            else if (query.Contains("本周") || query.Contains("这周"))
            {
                // DayOfWeek numbers Sunday as 0. C# remainder keeps the sign, so Wednesday (3)
                // gives -(9)%7 = -2 and Sunday gives -6%7 = -6. Both land on Monday, and Monday
                // itself gives 0.
                var monday = todayStart.AddDays(-((int)todayStart.DayOfWeek + 6) % 7);
                from = monday; to = monday.AddDays(7);
            }
            else if (query.Contains("上周"))
            {
                var monday = todayStart.AddDays(-((int)todayStart.DayOfWeek + 6) % 7);
                // Last week runs from the previous Monday up to, but not including, this Monday.
                from = monday.AddDays(-7); to = monday;
            }
            else if (query.Contains("本月") || query.Contains("这个月"))
            { from = new DateTime(todayStart.Year, todayStart.Month, 1); to = from.Value.AddMonths(1); }
            else if (query.Contains("上个月"))
            { to = new DateTime(todayStart.Year, todayStart.Month, 1); from = to.Value.AddMonths(-1); }
            else
            {
                // "最近/过去N天|周" or bare "最近": fold into its own filters field, no invented year-scale default.
                var rec = Regex.Match(query, @"(?:最近|过去)\s*(\d+)\s*(天|周)");
                // A count of zero or unparsable digits skips this branch and falls through to the
                // bare-word check below.
                if (rec.Success && int.TryParse(rec.Groups[1].Value, out int n) && n > 0)
                {
                    // Weeks become seven days each, capped at 3650 days. Example: 最近2周 starts 14
                    // days before today. The upper bound is tomorrow's start, so today is
                    // included.
                    from = todayStart.AddDays(-Math.Min(n * (rec.Groups[2].Value == "周" ? 7 : 1), 3650));
                    to = todayStart.AddDays(1);
                }
                else if (query.Contains("最近") || query.Contains("过去"))
                {
                    // A bare 最近 or 过去 with no number looks back 30 days.
                    from = todayStart.AddDays(-30);
                    to = todayStart.AddDays(1);
                }
            }

            // Filter bounds arrive as local intent and are returned in UTC.
            static DateTime? Utc(DateTime? local) => local == null
                ? null
                : DateTime.SpecifyKind(local.Value, DateTimeKind.Local).ToUniversalTime();

            // A Time query with no recognised phrase, such as 什么时候 alone, leaves both bounds null
            // and so produces empty filters.
            return new SearchFilters(From: Utc(from), To: Utc(to));
        }
    }
}
