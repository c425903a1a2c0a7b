using System;
using System.Collections.Generic;
using System.Linq;

namespace WheresMyLoot.Core
{
    /// <summary>One searchable item.</summary>
    public sealed class ItemEntry
    {
        public string Key { get; }       // invariant save identity, never the display name
        public string Name { get; }      // current display (localized) name
        public string Category { get; }  // optional category, empty if none

        public ItemEntry(string key, string name, string category = "")
        {
            Key = key ?? throw new ArgumentNullException(nameof(key));
            // A blank display name falls back to the key.
            Name = string.IsNullOrWhiteSpace(name) ? key : name.Trim();
            Category = category ?? "";
        }
    }

    /// <summary>
    /// The add-item panel's substring search, pure text logic:
    /// case-insensitive contains against name and engine key, word-AND (every typed
    /// word must match — "gate core" finds "Teleport Gate Core (1)"), ranked so the
    /// likeliest hit is on top: exact name, then name-prefix, then start-of-a-name-word,
    /// then key-only; shorter names win ties (a core over a core stack). Deterministic.
    /// </summary>
    public static class ItemSearch
    {
        public static List<ItemEntry> Search(IEnumerable<ItemEntry> items, string query, int max = 8)
        {
            string q = (query ?? "").Trim().ToLowerInvariant();
            if (q.Length == 0 || max <= 0) return new List<ItemEntry>();
            string[] words = q.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // The first entry per key wins, even when it does not match and a later one would.
            var seen = new HashSet<string>(StringComparer.Ordinal);

            return items
                .Where(item => item != null && seen.Add(item.Key))
                .Select(item => (item, rank: RankOf(item, q, words)))
                .Where(x => x.rank >= 0)
                .OrderBy(x => x.rank)
                .ThenBy(x => x.item.Name.Length)
                .ThenBy(x => x.item.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.item.Key, StringComparer.Ordinal)
                .Take(max)
                .Select(x => x.item)
                .ToList();
        }

        private static int RankOf(ItemEntry item, string q, string[] words)
        {
            string name = item.Name.ToLowerInvariant();
            // Words match anywhere and in any order, so "core gate" finds the same items as "gate
            // core".
            if (words.All(w => name.Contains(w)))
            {
                if (name == q) return 0;
                // The prefix test uses the whole query, spaces included.
                if (name.StartsWith(q, StringComparison.Ordinal)) return 1;
                // Only the first typed word is tested for a word start: "core" hits "Gate Core" at
                // rank 2.
                if (name.Split(' ', '-', '(', '\'')
                        .Any(part => part.StartsWith(words[0], StringComparison.Ordinal)))
                    return 2;
                return 3;
            }
            string key = item.Key.ToLowerInvariant();
            // The key is tried only when the name fails, so key matches always rank last.
            if (words.All(w => key.Contains(w))) return 4;
            return -1;
        }
    }
}
