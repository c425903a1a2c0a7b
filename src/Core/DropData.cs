/*
 * Turns a JSON profile into a lookup of per-item score arrays, each lined up with the area list
 * and holding one non-negative number per area. Parse reads the area names, an optional luck value
 * and the score map, and ReadMap makes every row exactly as long as the area list. Callers then
 * look up a row by item key with Score.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace WheresMyLoot.Core
{
    /// <summary>
    /// Parsed area info: area display order and per-item score arrays,
    /// index-correlated with the area list.
    /// </summary>
    public sealed class DropData
    {
        /// <summary>
        /// An instance with no areas, so IsEmpty is true and every Score lookup returns null.
        /// </summary>
        public static DropData Empty { get; } =
            new DropData(new string[0], new Dictionary<string, double[]>(), luck: 20);

        public IReadOnlyList<string> Areas { get; }
        public int Luck { get; }
        private readonly Dictionary<string, double[]> score;

        public DropData(IReadOnlyList<string> areas, Dictionary<string, double[]> score, int luck = 20)
        {
            Areas = areas ?? throw new ArgumentNullException(nameof(areas));
            // A null map becomes an empty one, so Score returns null instead of throwing.
            this.score = score ?? new Dictionary<string, double[]>();
            Luck = luck;
        }

        public bool IsEmpty => Areas.Count == 0;

        /// <summary>The score array per area, index-correlated with Areas; null if unknown.</summary>
        public double[] Score(string itemKey)
        {
            return itemKey != null && score.TryGetValue(itemKey, out var v) ? v : null;
        }

        public static DropData Parse(string json)
        {
            var outer = JObject.Parse(json);
            // A missing "areas" entry gives an empty list, which makes every score row
            // zero-length.
            var areas = outer["areas"]?.Values<string>().ToList() ?? new List<string>();
            int luck = outer["meta"]?["luck"]?.Value<int>() ?? 20;
            var scoreObj = (outer["score"] as JObject) ?? (outer["kill"] as JObject);   // compat: old profiles used "kill"
            var score = ReadMap(scoreObj, areas.Count);
            return new DropData(areas, score, luck);
        }

        private static Dictionary<string, double[]> ReadMap(JObject obj, int areaCount)
        {
            // Ordinal comparer: item keys are matched case-sensitively, character by character.
            var result = new Dictionary<string, double[]>(StringComparer.Ordinal);
            if (obj == null) return result;
            foreach (var prop in obj.Properties())
            {
                // A property that is not an array gets no row, so Score returns null for that
                // item.
                if (prop.Value is JArray arr)
                {
                    // The row length is fixed by the area count. For example, with 3 areas the
                    // array [5, 2] becomes [5, 2, 0], and entries past the third are ignored.
                    double[] values = new double[areaCount];
                    for (int i = 0; i < areaCount && i < arr.Count; i++)
                    {
                        // Strings, booleans and nulls in the array count as 0.
                        double v = arr[i].Type == JTokenType.Float || arr[i].Type == JTokenType.Integer
                            ? arr[i].Value<double>() : 0;
                        // Defensive: never pass NaN/Infinity/negatives into sorting or ranking.
                        values[i] = (double.IsNaN(v) || double.IsInfinity(v) || v < 0) ? 0 : v;
                    }
                    result[prop.Name] = values;
                }
            }
            return result;
        }
    }
}
