using System.Collections.Generic;
using System.Linq;

namespace WheresMyLoot.Core
{
    public enum RecommendState
    {
        Ok,
        NoGoals,
        AllDone,
        NoData,
        // What is still short is found about the same everywhere, or not in runs at all.
        NothingRanks,
    }

    /// <summary>One suggested area and the still-short goals it is among the best for.</summary>
    public sealed class AreaPick
    {
        /// <summary>Index into DropData.Areas.</summary>
        public int Area { get; internal set; }
        /// <summary>Item keys in row order; empty when the area only adds up small chances.</summary>
        public List<string> Items { get; internal set; } = new List<string>();
    }

    public sealed class Recommendation
    {
        public RecommendState State { get; internal set; }
        public List<AreaPick> Picks { get; internal set; } = new List<AreaPick>();
    }

    /// <summary>
    /// "Recommended next": the areas that make the most progress on everything that is still
    /// short, each area scoring the sum of the goals' relative drop values there.
    /// </summary>
    public static class Recommender
    {
        public static Recommendation Recommend(IEnumerable<RowState> rows, DropData drops, int take)
        {
            var all = rows.ToList();
            if (all.Count == 0) return new Recommendation { State = RecommendState.NoGoals };
            var shortItems = all.Where(r => r.Remaining > 0).Select(r => r.Goal.Item).Distinct().ToList();
            if (shortItems.Count == 0) return new Recommendation { State = RecommendState.AllDone };
            if (drops == null || drops.IsEmpty) return new Recommendation { State = RecommendState.NoData };

            // An item not found, or found everywhere, says nothing about where to go.
            var ranked = shortItems
                .Select(item => (item, best: AreaRanking.Rank(drops, item, take)))
                .Where(x => x.best.Found && !x.best.Everywhere)
                .ToList();

            var score = new double[drops.Areas.Count];
            foreach (var (_, best) in ranked)
            {
                var relative = AreaRanking.Relative(best.Values);
                // Dust (under MinRelative) is never ranked, so it adds nothing either.
                for (int i = 0; i < score.Length && i < relative.Length; i++)
                    if (relative[i] >= AreaRanking.MinRelative) score[i] += relative[i];
            }

            var picks = Enumerable.Range(0, score.Length)
                .Where(i => score[i] > 0)
                .OrderByDescending(i => score[i]).ThenBy(i => i)
                .Take(take)
                .Select(area => new AreaPick
                {
                    Area = area,
                    Items = ranked.Where(x => x.best.Top.Contains(area)).Select(x => x.item).ToList(),
                })
                .ToList();
            return new Recommendation
            {
                State = picks.Count > 0 ? RecommendState.Ok : RecommendState.NothingRanks,
                Picks = picks,
            };
        }
    }
}
