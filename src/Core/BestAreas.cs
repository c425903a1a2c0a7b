using System.Collections.Generic;

namespace WheresMyLoot.Core
{
    // Where one item drops best, as AreaRanking ranks its score row.
    public sealed class BestAreas
    {
        public bool Found { get; internal set; }
        /// <summary>
        /// Defaults to an empty array, so Top is not null unless it is set to null.
        /// </summary>
        public IReadOnlyList<int> Top { get; internal set; } = new int[0];
        public int MoreTied { get; internal set; }
        public bool Everywhere { get; internal set; }

        // The item's score per area behind the result, for internal use.
        internal double[] Values { get; set; }
    }
}
