using System;
using System.Collections.Generic;
using System.Linq;

namespace WheresMyLoot.Core
{
    /// <summary>One crafting input: `count` units of `item`.</summary>
    public sealed class Ingredient
    {
        public string Item { get; }
        public int Count { get; }
        /// <summary>
        /// Count is not checked here; RecipeInfo drops rows that are not positive.
        /// </summary>
        public Ingredient(string item, int count) { Item = item ?? throw new ArgumentNullException(nameof(item)); Count = count; }
    }

    /// <summary>
    /// One recipe variant for an item.
    /// Duplicated material rows inside one recipe are SUMMED (two rows of the same
    /// item mean their amounts add up); rows with no positive count are dropped.
    /// </summary>
    public sealed class RecipeInfo
    {
        public string Name { get; }
        public string Product { get; }
        public int Yield { get; }
        public IReadOnlyList<Ingredient> Ingredients { get; }
        /// <summary>False = blueprint not learned yet.</summary>
        public bool Learned { get; }

        public RecipeInfo(string name, string product, int yield, IEnumerable<Ingredient> ingredients, bool learned)
        {
            Name = name ?? "";
            Product = product ?? throw new ArgumentNullException(nameof(product));
            // Yield is at least 1, so Cost never divides by zero. For example, 4 iron plus 2 wood
            // yielding 2 costs 3 per unit.
            Yield = Math.Max(1, yield);
            // Rows (iron 2, iron 3, wood 0) become iron 5 and wood is dropped. Order follows each
            // item's first appearance.
            Ingredients = (ingredients ?? Enumerable.Empty<Ingredient>())
                .Where(i => i != null && i.Count > 0)
                .GroupBy(i => i.Item, StringComparer.Ordinal)
                .Select(g => new Ingredient(g.Key, g.Sum(i => i.Count)))
                .ToList();
            Learned = learned;
        }

        /// <summary>Units of `item` one craft consumes; 0 if the recipe does not use it.</summary>
        public int PerCraft(string item) =>
            Ingredients.FirstOrDefault(i => i.Item == item)?.Count ?? 0;

        /// <summary>Total ingredient units per craft divided by yield.</summary>
        public double Cost => Ingredients.Sum(i => i.Count) / (double)Yield;
    }

    /// <summary>
    /// Every recipe the game knows, grouped by product. Each product's list is in the picker's
    /// order: learned first, then fewest ingredients, then by name so the order is stable.
    /// </summary>
    public sealed class RecipeBook
    {
        public static RecipeBook Empty { get; } = new RecipeBook(Enumerable.Empty<RecipeInfo>());

        private static readonly IReadOnlyList<RecipeInfo> None = new RecipeInfo[0];
        private readonly Dictionary<string, List<RecipeInfo>> byProduct;

        public RecipeBook(IEnumerable<RecipeInfo> recipes)
        {
            byProduct = recipes
                .GroupBy(r => r.Product, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g
                    .OrderByDescending(r => r.Learned)
                    .ThenBy(r => r.Cost)
                    .ThenBy(r => r.Name, StringComparer.Ordinal)
                    .ToList(), StringComparer.Ordinal);
        }

        /// <summary>How many distinct items have at least one recipe.</summary>
        public int ProductCount => byProduct.Count;

        /// <summary>The item's recipes in picker order; empty, never null, when it has none.</summary>
        public IReadOnlyList<RecipeInfo> For(string item) =>
            item != null && byProduct.TryGetValue(item, out var list) ? list : None;

        public bool IsCraftable(string item) => For(item).Count > 0;

        /// <summary>
        /// The recipe of that name; with no name, or one the item no longer has, the cheapest
        /// recipe, learned or not. The instances are those in For, so the picker can find them.
        /// </summary>
        public RecipeInfo Resolve(string item, string recipeName)
        {
            var list = For(item);
            return (recipeName != null ? list.FirstOrDefault(r => r.Name == recipeName) : null)
                   ?? list.OrderBy(r => r.Cost).FirstOrDefault();
        }
    }

    public static class CraftMath
    {
        /// <summary>Crafts needed for `need` units at `yield` per craft, rounded up; 0 when nothing is needed.</summary>
        public static int Crafts(int need, int yield) => need <= 0 ? 0 : (need + yield - 1) / yield;
    }
}
