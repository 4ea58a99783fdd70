namespace Torveto.Models
{
    /// <summary>
    /// Reciprocal Rank Fusion: score = Σ 1/(k + rank). k=60 (canonical choice from the original paper).
    /// Missing channel contributes nothing; items in more channels get higher scores. No learned weights to tune.
    /// </summary>
    public static class RrfFusion
    {
        public const int DefaultK = 60;

        public static double Score(int? vectorRank, int? ftsRank, int? structuredRank, int? relationRank,
                                   int k = DefaultK)
        {
            double s = 0;
            // Only positive ranks count; null, zero and negative add nothing. With k=60, vector
            // rank 1 plus fts rank 3 gives 1/61 + 1/63 ≈ 0.0323.
            if (vectorRank is > 0) s += 1.0 / (k + vectorRank.Value);
            if (ftsRank is > 0) s += 1.0 / (k + ftsRank.Value);
            if (structuredRank is > 0) s += 1.0 / (k + structuredRank.Value);
            if (relationRank is > 0) s += 1.0 / (k + relationRank.Value);
            return s;
        }

        /// <summary>
        /// Fuse several ordered ID lists (best-first), returning each id's combined score.
        /// Input lists may overlap; ranking is recomputed from scratch.
        /// </summary>
        public static Dictionary<string, double> Fuse(params IEnumerable<string>[] channels)
        {
            var totals = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var channel in channels)
            {
                var seen = new HashSet<string>(StringComparer.Ordinal);
                int rank = 0;
                foreach (var id in channel)
                {
                    // Blank ids and repeats within one channel are skipped without using up a
                    // rank. For ["a","a","b"], b gets rank 2.
                    if (string.IsNullOrWhiteSpace(id) || !seen.Add(id)) continue;
                    rank++;
                    // An id found in several channels adds up its contributions, so it outranks
                    // one found in a single channel.
                    totals[id] = totals.GetValueOrDefault(id) + 1.0 / (DefaultK + rank);
                }
            }
            return totals;
        }
    }
}
