using System;
using System.Collections.Generic;
using System.Linq;

namespace WheresMyLoot.Core
{
    /// <summary>One goal: what to craft, how many, which recipe, and (when spelled open) its materials.</summary>
    public sealed class Goal
    {
        public string Item { get; set; }
        /// <summary>How many finished products (after the crafter's extra yield).</summary>
        public int Target { get; set; } = 1;
        /// <summary>Done by hand (the checkmark) — shown crossed out; kept under "Hide done".</summary>
        public bool ManualDone { get; set; }
        /// <summary>Recipe variant name; null = cheapest craftable recipe (discovered or not).</summary>
        public string Recipe { get; set; }
        public bool ShowMaterials { get; set; }
        public List<Goal> Materials { get; set; } = new List<Goal>();

        public Goal() { }
        /// <summary>
        /// Targets below 1 become 1. The upper limit comes only from GoalBook's Clamp.
        /// </summary>
        public Goal(string item, int target = 1) { Item = item; Target = Math.Max(1, target); }
    }

    /// <summary>One flattened row of the goal list as the panel shows it.</summary>
    public sealed class RowState
    {
        public Goal Goal { get; internal set; }
        public Goal Parent { get; internal set; }
        public int Depth { get; internal set; }
        public int Target { get; internal set; }
        public int Owned { get; internal set; }
        public bool Done { get; internal set; }
        /// <summary>
        /// A manually checked row reports 0 remaining even when nothing is owned.
        /// </summary>
        public int Remaining => Done ? 0 : Math.Max(0, Target - Owned);
        public RecipeInfo Recipe { get; internal set; }
        public int VariantCount { get; internal set; }
        public int Crafts { get; internal set; }
        public int PerCraft { get; internal set; }
    }

    /// <summary>
    /// The player's custom goal list: persistent, hand-ordered, per save.
    /// Pure data + recursive evaluation; ownership is *read* (never written) through
    /// the existing inventory counter, so the game's owned-material highlighting and
    /// the goal list always agree. Materials are plain item targets the player can
    /// edit freely — nothing is ever derived silently from a recipe.
    /// </summary>
    public sealed class GoalBook
    {
        public List<Goal> Goals { get; set; } = new List<Goal>();
        public const int MaxDepth = 4;
        public const int MaxTarget = 9999;

        public bool HideDone { get; set; }

        /// <summary>Add an item (collapsed), or top the existing goal up if it is already listed.</summary>
        public Goal Add(string item, int amount)
        {
            if (string.IsNullOrEmpty(item)) throw new ArgumentException("item required", nameof(item));
            // Clamping first means 0 or a negative amount still adds 1; 9990 + 20 stops at 9999.
            amount = Clamp(amount);
            // Only top-level goals are matched, so a material of the same item is not merged.
            var existing = Goals.FirstOrDefault(g => g.Item == item);
            if (existing != null)
            {
                existing.Target = Clamp(existing.Target + amount);
                // Topping up reopens a goal the player had checked off.
                existing.ManualDone = false;
                return existing;
            }
            var goal = new Goal(item, amount);
            Goals.Add(goal);
            return goal;
        }

        public void SetTarget(Goal goal, int target) => goal.Target = Clamp(target);

        /// <summary>
        /// Remove a goal. With keepMaterials, its spelled-out materials merge into
        /// the top-level list where they are not already listed (refunding whatever
        /// the player already owns or made) — the panel warns before this.
        /// </summary>
        public bool Remove(Goal goal, bool keepMaterials = false, IList<RowState> current = null)
        {
            // Only top-level goals can be removed here; passing a material returns false.
            int index = Goals.IndexOf(goal);
            if (index < 0) return false;
            Goals.RemoveAt(index);
            if (!keepMaterials) return true;
            // Kept materials take the removed goal's place, in their original order.
            int insert = index;
            foreach (var mat in goal.Materials)
            {
                var row = current?.FirstOrDefault(r => ReferenceEquals(r.Goal, mat));
                // Without an evaluated row (no current list, or one that lacks this material), the
                // material is carried over with a target of 1.
                if (row == null || row.Remaining > 0)   // a fully stocked ingredient needs no goal
                {
                    // This carries the row's full evaluated target, not Remaining.
                    int need = row?.Target ?? 1;
                    var already = Goals.FirstOrDefault(g => g.Item == mat.Item);
                    if (already != null) { already.Target = Clamp(already.Target + need); already.ManualDone = false; continue; }
                    mat.Target = Clamp(need);
                    mat.ManualDone = false;
                    // The same Goal object moves up, keeping its recipe choice and open
                    // sub-materials.
                    Goals.Insert(insert++, mat);
                }
            }
            return true;
        }

        public void SetRecipe(Goal goal, string recipeName, RecipeBook recipes)
        {
            goal.Recipe = recipeName;
            if (goal.ShowMaterials) SyncMaterials(goal, recipes);
        }

        public void SetShowMaterials(Goal goal, bool show, RecipeBook recipes)
        {
            // Items with no recipe can never be opened.
            goal.ShowMaterials = show && recipes.IsCraftable(goal.Item);
            if (goal.ShowMaterials) SyncMaterials(goal, recipes);
            else goal.Materials.Clear();
        }

        /// <summary>
        /// (Re)build an open goal's materials from its recipe, on EXPLICIT demand only
        /// (opening it or switching recipe): kept players edits for ingredients still
        /// part of the recipe, adds new ones at 1. Never called by the evaluation pass,
        /// so a material the player deleted stays deleted until they ask.
        /// </summary>
        public void SyncMaterials(Goal goal, RecipeBook recipes)
        {
            // A goal not in the list is treated as its own top-level path.
            var path = PathTo(goal) ?? new List<Goal> { goal };
            RecipeInfo recipe = recipes.Resolve(goal.Item, goal.Recipe);
            // The path length is the goal's depth counted from 1; past MaxDepth (4) the goal is
            // closed.
            if (recipe == null || path.Count > MaxDepth)
            {
                goal.ShowMaterials = false;
                goal.Materials.Clear();
                return;
            }
            // Blocking every ancestor and the goal itself stops cycles such as A needing B needing
            // A.
            var blocked = new HashSet<string>(path.Select(g => g.Item), StringComparer.Ordinal);
            var old = goal.Materials;
            var next = new List<Goal>();
            foreach (var ing in recipe.Ingredients)
            {
                if (blocked.Contains(ing.Item)) continue;   // a material may never contain its own goal
                // An ingredient still in the recipe keeps its Goal object with its target, recipe
                // and subtree. Materials no longer in the recipe are dropped.
                next.Add(old.FirstOrDefault(m => m.Item == ing.Item) ?? new Goal(ing.Item, 1));
            }
            goal.Materials = next;
        }

        /// <summary>Load-time safety net: missing fields, absurd results, set materials beyond the depth cap.</summary>
        public void Normalize(RecipeBook recipes)
        {
            Goals.RemoveAll(g => g == null || string.IsNullOrEmpty(g.Item));
            foreach (var goal in Goals) NormalizeTree(goal, recipes, 1);
        }

        private void NormalizeTree(Goal g, RecipeBook recipes, int depth)
        {
            g.Target = Clamp(g.Target);
            if (g.Materials == null) g.Materials = new List<Goal>();
            // Depth counts from 1 at the top level, matching the path length that SyncMaterials
            // checks.
            if (g.ShowMaterials && depth <= MaxDepth) SyncMaterials(g, recipes);
            else { g.ShowMaterials = false; g.Materials.Clear(); }
            // Recursing after the sync also normalizes materials that the sync just added.
            foreach (var m in g.Materials) NormalizeTree(m, recipes, depth + 1);
        }

        /// <summary>Remove every finished top-level goal (the "Clear done" button).</summary>
        public int ClearDone(IList<RowState> current)
        {
            // Only top-level rows count, so a finished material is never removed on its own.
            var done = new HashSet<Goal>(
                current.Where(r => r.Parent == null && r.Done).Select(r => r.Goal));
            return Goals.RemoveAll(g => done.Contains(g));
        }

        /// <summary>
        /// Evaluate the whole list against the owned counter: flat rows in document
        /// order, a shared ownership pool so the same parked item is not counted
        /// twice, crafts/materials *needed* per goal (yield-aware).
        /// Completed goals always spend their own materials — "show done" only hides
        /// the row, it never detaches the material tree.
        /// </summary>
        public List<RowState> Evaluate(RecipeBook recipes, Func<string, int> ownedCount)
        {
            var rows = new List<RowState>();
            // One pool serves the whole pass and is used up in document order. With 5 iron owned,
            // a goal of 3 takes 3 and a later material needing 4 gets only 2.
            var pool = new Dictionary<string, int>(StringComparer.Ordinal);

            int Take(string item, int want)
            {
                if (want <= 0) return 0;
                if (!pool.TryGetValue(item, out int left))
                    left = Math.Max(0, ownedCount(item));
                int used = Math.Min(left, want);
                pool[item] = left - used;
                return used;
            }

            void Visit(Goal g, Goal parent, int depth, int target, int perCraft)
            {
                var recipe = recipes.Resolve(g.Item, g.Recipe);
                var row = new RowState
                {
                    Goal = g,
                    Parent = parent,
                    Depth = depth,
                    Target = target,
                    PerCraft = perCraft,
                    Recipe = recipe,
                    VariantCount = recipes.For(g.Item).Count,
                };
                if (g.ManualDone)
                {
                    // A checked row takes nothing from the pool, so its owned items stay available
                    // to later rows.
                    row.Done = true;            // crossed out on the mark alone
                }
                else
                {
                    row.Owned = Take(g.Item, target);
                    row.Done = row.Owned >= target;
                }
                // Crafts cover only the unowned part, using the recipe's yield; a done row needs
                // none.
                if (recipe != null) row.Crafts = row.Done ? 0 : CraftMath.Crafts(target - row.Owned, recipe.Yield);
                rows.Add(row);

                if (!g.ShowMaterials) return;
                foreach (var m in g.Materials)
                {
                    // A material the recipe does not use, or any material when there is no recipe,
                    // gets 0 per craft and so a target of 0.
                    int per = recipe?.PerCraft(m.Item) ?? 0;
                    // The material's stored Target is not read here; 3 crafts at 2 per craft give
                    // it a target of 6.
                    Visit(m, g, depth + 1, row.Crafts * per, per);
                }
            }

            foreach (var goal in Goals)
                Visit(goal, null, 0, Clamp(goal.Target), 0);
            return rows;
        }

        /// <summary>The chain of goals from the top-level goal down to <paramref name="goal"/>.</summary>
        public List<Goal> PathTo(Goal goal)
        {
            foreach (var g in Goals)
            {
                var path = PathIn(g, goal);
                if (path != null) return path;
            }
            return null;
        }

        private static List<Goal> PathIn(Goal node, Goal goal)
        {
            // Matching is by reference, so two goals for the same item stay distinct.
            if (ReferenceEquals(node, goal)) return new List<Goal> { node };
            foreach (var m in node.Materials)
            {
                var sub = PathIn(m, goal);
                if (sub != null) { sub.Insert(0, node); return sub; }
            }
            return null;
        }

        private static int Clamp(int n) => Math.Max(1, Math.Min(MaxTarget, n));
    }
}
