using System;
using System.Collections.Generic;
using System.Linq;

namespace WheresMyLoot.Core
{
    /// <summary>
    /// Which areas a shown per-craft score is the best in, for a goal row's best areas.
    /// Ranks the existing drop estimate, never filters the item list (most items drop
    /// in every area). Empty/zero scores — e.g. crafting parts with no drops or only
    /// hostile spawn supplements — yield no ranking (we have no data for them).
    /// </summary>
    public static class AreaRanking
    {
        /// <summary>relative difference below which two scores count as a tie</summary>
        public const double RelativeEpsilon = 1e-6;

        /// <summary>
        /// "Found everywhere about the same frequency": EVERY area within this share of the
        /// best. An absolute condition — NOT 1/area count: because then every item that
        /// dropped at all in the 3 existing areas would be "everywhere" (shares of
        /// 1/3 ≈ 0.33+); there the ranking did not say "where", but rather stated
        /// "anywhere" as the headline. 0.75 (evenly spread vs. dominant area).
        /// </summary>
        public const double EverywhereRatio = 0.75;

        /// <summary>Areas below this share of the best are "dust", not statistic (existing supplements / misc spawns).</summary>
        public const double MinRelative = 0.05;

        public static BestAreas Rank(DropData data, string itemKey, int take = 3)
        {
            // A null data yields the same empty result as an item with no score row.
            return Rank(data?.Score(itemKey), take);
        }

        /// <summary>Takes a score row directly.</summary>
        public static BestAreas Rank(double[] values, int take = 3)
        {
            var result = new BestAreas { Values = values };
            if (!HasAny(values))
            {
                // Only results with Found false carry null Values, so callers can test Found
                // alone.
                result.Values = null;
                // distinguishes "Data available, but this item never does at all"
                return result;
            }
            result.Found = true;
            double max = values.Max();
            // The tie tolerance scales with the best score: a max of 200 gives eps 0.0002, so
            // near-equal scores tie at any magnitude.
            double eps = max * RelativeEpsilon;

            // Found everywhere about the same frequency -> do not annotate "best in X", say "everywhere".
            // Absolute (EverywhereRatio = 0.75): every area within 25% of the best value.
            if (values.Length > 1 && values.All(v => v > 0 && v >= max * EverywhereRatio - eps))
            {
                // This needs at least two areas and no zero area; with max 8, every area must
                // score at least 6. Top stays null here.
                result.Everywhere = true;
                return result;
            }
            // With max 40 the floor is 2, so an area scoring 1.5 never appears in Top.
            double floor = max * MinRelative;
            var order = Enumerable.Range(0, values.Length)
                .Where(i => values[i] > 0 && values[i] >= floor)
                .OrderByDescending(i => values[i]).ThenBy(i => i)   // deterministic
                .ToList();

            // Ties that are almost identical must not depend on the area index (otherwise
            // the profile swaps the pair back and forth between equal areas). Within a
            // tie group order by index.
            order = StableTieOrder(order, values, eps);
            // A negative take behaves as 0: Top is empty and MoreTied stays 0.
            var top = order.Take(Math.Max(0, take)).ToList();
            result.Top = top;
            if (top.Count > 0)
            {
                // Top is in descending order, so this is its lowest score.
                double last = values[top[top.Count - 1]];
                // how many further areas are almost tied to the last value
                result.MoreTied = order.Skip(top.Count).Count(i => Math.Abs(values[i] - last) <= eps);
            }
            return result;
        }

        public static double[] Relative(double[] values)
        {
            if (!HasAny(values)) return null;
            double max = values.Max();
            // HasAny guarantees max > 0, so there is no division by zero; [2, 4, 0] becomes [0.5,
            // 1, 0].
            return values.Select(v => v / max).ToArray();
        }

        public static bool HasAny(double[] values) =>
            values != null && values.Any(v => v > 0);

        private static List<int> StableTieOrder(List<int> order, double[] values, double eps)
        {
            var result = new List<int>(order.Count);
            int i = 0;
            while (i < order.Count)
            {
                int j = i + 1;
                // Each value is compared with the group's first entry, not its neighbour, so one
                // group never spans more than eps.
                while (j < order.Count && Math.Abs(values[order[i]] - values[order[j]]) <= eps)
                    j++;
                var group = order.GetRange(i, j - i);
                // Sorting the indices puts tied areas in ascending area order.
                group.Sort();
                result.AddRange(group);
                i = j;
            }
            return result;
        }
    }
}
