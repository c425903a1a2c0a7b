using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using WheresMyLoot.Core;

namespace WheresMyLoot.Unity
{
    // What the window shows, with the game data and saving around it. Kept apart from
    // GoalsWindow so the window can be rebuilt over the same lists without losing
    // goals or counts.
    //
    // The saved lists are per run slot: each character/slot keeps its own.
    // Only slot 0 and up is a real character; any other slot gets an empty list
    // that is never saved.
    internal sealed class GoalsModel
    {
        readonly string dir;

        public DropData Drops { get; }

        public GoalBook Book { get; private set; } = new GoalBook();
        /// <summary>
        /// Starting at int.MinValue means the first EnsureSlot call loads a list for any real slot.
        /// </summary>
        public int Slot { get; private set; } = int.MinValue; // which list the window shows

        public RecipeBook Recipes { get; private set; } = RecipeBook.Empty;
        public List<ItemEntry> SearchEntries { get; private set; } = new List<ItemEntry>();

        public GoalsModel(string dir, DropData drops)
        {
            this.dir = dir;
            Drops = drops ?? DropData.Empty;
        }

        // Load the right list when the window opens or the active slot changes.
        public void EnsureSlot(int slot)
        {
            if (slot == Slot) return;
            // The outgoing slot's list is saved before Book is replaced, so unsaved edits survive
            // a slot switch.
            if (Slot >= 0) Save(); // don't lose a slot we started showing
            Slot = slot;
            Book = slot >= 0
                ? GoalStore.Load(GoalStore.PathFor(dir, slot), w => Plugin.Log.LogWarning(w))
                : new GoalBook();
        }

        // Runs on window open. An empty recipe book (game data not loaded yet)
        // keeps the last good one.
        public void RefreshGameData()
        {
            RecipeBook recipes = GameBridge.Recipes();
            // Zero products is taken to mean the game data is not loaded, so Recipes and
            // normalization are left as they were.
            if (recipes.ProductCount > 0)
            {
                Recipes = recipes;
                Book.Normalize(Recipes);
            }
            else
            {
                Plugin.Log.LogWarning("No recipes found (game data not loaded yet?); " +
                                      "craftable items won't show recipes.");
            }
            SearchEntries = GameBridge.SearchEntries();
        }

        // Owned counts are resolved once per evaluation, not once per (goal, component).
        public List<RowState> Evaluate(bool countEquipped, bool countStash)
        {
            // Holds one total per key for the current call. A key shared by three goals or
            // components asks the game only once.
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);

            // Stash counts are keyed by item id and added to each key's total.
            Dictionary<ItemId, int> stash = countStash ? GameBridge.StashCounts() : null;

            return Book.Evaluate(Recipes, key =>
            {
                if (counts.TryGetValue(key, out int have)) return have;
                have = GameBridge.CountOf(key, countEquipped);
                if (stash != null)
                {
                    ItemId? id = GameBridge.IdOf(key);
                    if (id.HasValue && stash.TryGetValue(id.Value, out int stashed)) have += stashed;
                }
                counts[key] = have;
                return have;
            });
        }

        public void Save()
        {
            // Negative slots have no file, so nothing is written for them.
            if (Slot < 0) return;
            try { GoalStore.Save(GoalStore.PathFor(dir, Slot), Book); }
            catch (Exception e) { Plugin.Log.LogError("Could not save goals: " + e.Message); }
        }
    }
}
