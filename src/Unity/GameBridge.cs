using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using PerfectRandom.Sulfur.Gameplay.Input;
using WheresMyLoot.Core;

namespace WheresMyLoot.Unity
{
    /// <summary>
    /// Reads the game's item, recipe, inventory and stash data.
    /// Items are keyed by their internal asset name (PlotArmor, IronChainMail, ...), not by the in-game
    /// name, which may be a translation.
    /// </summary>
    internal static class GameBridge
    {
        private static Dictionary<string, ItemDefinition> byKey;
        private static ItemDatabase indexedDb;

        public static ItemDatabase ItemDb => StaticInstance<AsyncAssetLoading>.Instance?.itemDatabase;

        /// <summary>The inventory is open and a save is loaded.</summary>
        public static bool InventoryOpen
        {
            get
            {
                UIManager ui = StaticInstance<UIManager>.Instance;
                return ui != null && ui.InventoryUI != null && ui.InventoryUI.IsOpened && SulfurSaveState.active != null;
            }
        }

        /// <summary>An item is being dragged in the inventory.</summary>
        public static bool DraggingItem
        {
            get
            {
                UIManager ui = StaticInstance<UIManager>.Instance;
                return ui != null && ui.InventoryUI != null && ui.InventoryUI.draggingItem != null;
            }
        }

        /// <summary>
        /// -1 means no save is loaded.
        /// </summary>
        public static int Slot => SulfurSaveState.active?.slotIndex ?? -1;
        public static SulfurSaveState Save => SulfurSaveState.active;

        /// <summary>
        /// Rebuilt when the database changes. Deprecated items and items not allowed in the game are left
        /// out; of items sharing a name, the first is kept.
        /// </summary>
        public static IReadOnlyDictionary<string, ItemDefinition> Items
        {
            get
            {
                ItemDatabase db = ItemDb;
                if (db == null)
                {
                    // This result is not cached, so the first call after the database loads still
                    // builds the real index.
                    return new Dictionary<string, ItemDefinition>();
                }
                // The cache is tied to the database instance, not its contents. A new database
                // object from the loader forces a rebuild, while changes made inside the same
                // instance are not seen.
                if (byKey != null && indexedDb == db)
                {
                    return byKey;
                }
                // Keys are matched exactly and case-sensitively, so "plotarmor" does not find
                // PlotArmor.
                var map = new Dictionary<string, ItemDefinition>(StringComparer.Ordinal);
                foreach (ItemDefinition def in db.GetRawList())
                {
                    if (def == null || string.IsNullOrEmpty(def.name) || def.deprecated)
                    {
                        continue;
                    }
                    bool obtainable;
                    // AllowedInGame can throw on some definitions. The early-access flag then
                    // decides instead, so the item is neither lost nor crashes the whole index.
                    try { obtainable = def.AllowedInGame; } catch (Exception) { obtainable = def.includedInEarlyAccess; }
                    if (!obtainable)
                    {
                        continue;
                    }
                    // Duplicate asset names keep the first in the raw list's order, and later ones
                    // are never reachable by key.
                    if (!map.ContainsKey(def.name))
                    {
                        map[def.name] = def;
                    }
                }
                byKey = map;
                indexedDb = db;
                return map;
            }
        }

        public static ItemDefinition Find(string key) =>
            key != null && Items.TryGetValue(key, out ItemDefinition def) ? def : null;

        /// <summary>In the game's language, where the game has the text.</summary>
        public static string NameOf(ItemDefinition def)
        {
            if (def == null)
            {
                return "?";
            }
            try
            {
                string localized = def.LocalizedDisplayName;
                // A blank translation falls back to the asset name. A translation is used trimmed,
                // so " Shield " shows as "Shield".
                return string.IsNullOrWhiteSpace(localized) ? def.name : localized.Trim();
            }
            catch (Exception)
            {
                // If the localized lookup throws, the untranslated display name is used, then the
                // asset name.
                return string.IsNullOrWhiteSpace(def.displayName) ? def.name : def.displayName;
            }
        }

        /// <summary>
        /// For an unknown key the key itself is shown rather than "?".
        /// </summary>
        public static string NameOf(string key) => Find(key) is { } def ? NameOf(def) : key;

        public static Sprite IconOf(string key) => Find(key)?.artwork;

        /// <summary>The game's own rarity colour, or null for a plain item.</summary>
        public static Color? QualityColor(ItemDefinition def)
        {
            if (def == null)
            {
                return null;
            }
            try
            {
                LootManager loot = StaticInstance<LootManager>.Instance;
                if (loot == null)
                {
                    return null;
                }
                Color color = loot.GetQualityColor(def.itemQuality);
                // The game reports plain quality as white, and white is taken to mean no rarity
                // colour. That lets callers keep their own text colour instead of painting it
                // white.
                return color == Color.white ? null : color;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// What kind of thing an item is, from the game's own data: valuables and ammo by name, weapons by
        /// their slot, otherwise how it is used or which slot it goes in. The return text is shown as is.
        /// </summary>
        public static string CategoryOf(ItemDefinition def)
        {
            if (def == null)
            {
                return "";
            }
            string n = def.name ?? "";
            // Order matters here. The name prefix is checked before the slot, so a Valuable in the
            // weapon slot is a Valuable. Ammo is checked after the slot, so a weapon whose name
            // starts with Ammo stays a Weapon.
            if (n.StartsWith("Valuable", StringComparison.Ordinal))
            {
                return "Valuable";
            }
            if (def.slotType == PerfectRandom.Sulfur.Core.SlotType.Weapon)
            {
                return "Weapon";
            }
            if (n.StartsWith("Ammo", StringComparison.Ordinal))
            {
                return "Ammo";
            }
            // Use type is checked before the wearable slots, so an attachment that also has a Head
            // slot is listed as Attachment.
            switch (def.useType)
            {
                case UseType.Attachment:
                    return "Attachment";
                case UseType.Scroll:
                    return "Scroll / oil";
            }
            switch (def.slotType)
            {
                case PerfectRandom.Sulfur.Core.SlotType.Head:
                case PerfectRandom.Sulfur.Core.SlotType.Body:
                case PerfectRandom.Sulfur.Core.SlotType.Accessory:
                case PerfectRandom.Sulfur.Core.SlotType.Hands:
                case PerfectRandom.Sulfur.Core.SlotType.Feet:
                    return "Armor";
                case PerfectRandom.Sulfur.Core.SlotType.Tool:
                    return "Gadget";
                case PerfectRandom.Sulfur.Core.SlotType.Neck:
                    return "Amulet";
            }
            // Items matching no rule get an empty category, not null.
            return def.useType == UseType.Consumable ? "Consumable" : "";
        }

        /// <summary>The whole catalogue for the obtain side.</summary>
        public static List<ItemEntry> SearchEntries() =>
            Items.Values.Select(d => new ItemEntry(d.name, NameOf(d), CategoryOf(d))).ToList();

        /// <summary>
        /// The game's own recipe book for the obtain side. Only craftable recipes whose product and
        /// ingredients are all known items are kept, each noting whether the save has learned it.
        /// </summary>
        public static RecipeBook Recipes()
        {
            RecipeDatabase recipes = StaticInstance<AsyncAssetLoading>.Instance?.recipeDatabase;
            ItemDatabase db = ItemDb;
            if (recipes == null || db == null)
            {
                return RecipeBook.Empty;
            }
            var list = new List<RecipeInfo>();
            RecipeData[] raw;
            // A throwing recipe list gives an empty book rather than a partial one.
            try { raw = recipes.GetRawList(); } catch (Exception) { return RecipeBook.Empty; }
            if (raw == null)
            {
                return RecipeBook.Empty;
            }
            foreach (RecipeData r in raw)
            {
                if (!r.canBeCrafted || !r.createsItem.IsValid ||
                    r.itemsNeeded == null || r.itemsNeeded.Count == 0)
                {
                    continue;
                }
                string product = KeyOf(db, r.createsItem);
                if (product == null)
                {
                    continue;
                }
                var needs = new List<Ingredient>();
                bool valid = true;
                // One unknown ingredient, or one whose quantity is zero or less, drops the whole
                // recipe. A recipe is never kept with only part of its ingredients.
                foreach (IngredientDefinition ingredient in r.itemsNeeded)
                {
                    string key = KeyOf(db, ingredient.item);
                    if (key == null || ingredient.quantity <= 0)
                    {
                        valid = false;
                        break;
                    }
                    needs.Add(new Ingredient(key, ingredient.quantity));
                }
                if (!valid)
                {
                    continue;
                }
                bool learned;
                // If the learned state cannot be read, the recipe counts as not learned.
                try { learned = r.IsLearned; } catch (Exception) { learned = false; }
                list.Add(new RecipeInfo(r.name, product, r.quantityCreated, needs, learned));
            }
            return new RecipeBook(list);
        }

        private static string KeyOf(ItemDatabase db, ItemId id)
        {
            if (!id.IsValid)
            {
                return null;
            }
            try
            {
                // The product and ingredients are turned back into asset names so recipes use the
                // same keys as Items. An id the database cannot resolve gives null, and the recipe
                // is skipped.
                return ((ItemDefinition)db[id])?.name;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// How many of an item are in the backpack, with or without what is equipped. 0 when the item or
        /// the backpack is not there.
        /// </summary>
        public static int CountOf(string key, bool countEquipped)
        {
            ItemDefinition def = Find(key);
            ItemGrid grid = StaticInstance<UIManager>.Instance?.PlayerBackpackGrid;
            if (def == null || grid == null)
            {
                return 0;
            }
            try
            {
                // Items are matched by id, not by name. Each matching item adds one.
                if (countEquipped)
                {
                    return grid.ItemCount(def.id);
                }
                int n = 0;
                foreach (InventoryItem item in grid.AllItemsInGridOnly())
                {
                    if (item != null && item.itemDefinition != null && item.itemDefinition.id == def.id)
                    {
                        n++;
                    }
                }
                return n;
            }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Counts what is in every stash of the open character and sums it, keyed by the item's own id. A
        /// stash whose grid is live is counted from that grid, so a move you make there shows at once; the
        /// others are read from the save, leaving out equipped items.
        /// </summary>
        public static Dictionary<ItemId, int> StashCounts()
        {
            // If anything below throws, the counts gathered before the failure are still returned.
            var res = new Dictionary<ItemId, int>();
            try
            {
                SulfurSaveState save = SulfurSaveState.active;
                if (save == null || save.STASH == null)
                {
                    return res;
                }
                InventoryUI ui = StaticInstance<UIManager>.Instance?.InventoryUI;
                var counted = new HashSet<string>(StringComparer.Ordinal);
                foreach (var pair in save.STASH)
                {
                    // The save names stashes "Stash" for the one whose identifier is empty and
                    // "Stash_<id>" for the others. For example, "Stash_2" becomes "2". Other
                    // entries are not stashes and are skipped.
                    string key = pair.Key == "Stash"
                        ? ""
                        : pair.Key != null && pair.Key.StartsWith("Stash_", StringComparison.Ordinal)
                            ? pair.Key.Substring("Stash_".Length)
                            : null;
                    if (key == null)
                    {
                        continue;
                    }
                    // The key is recorded before counting, so the open-stash check below does not
                    // count the same stash twice.
                    counted.Add(key);
                    // A live grid wins over the saved copy, since the save can lag behind moves
                    // made in the open stash.
                    ItemGrid grid = LiveStash(ui, key);
                    if (grid != null)
                    {
                        CountGrid(grid, res);
                    }
                    else if (pair.Value?.list != null)
                    {
                        foreach (InventoryData d in pair.Value.list)
                        {
                            if (d != null && !d.equipped)
                            {
                                // Each saved entry adds one for its id.
                                Add(res, d.id);
                            }
                        }
                    }
                }
                // A stash that is open but not in the save yet is still counted.
                string current = ui != null ? ui.CurrentStashIdentifier : null;
                // An empty identifier is matched like any other, so the main stash is counted only
                // once.
                if (current != null && !counted.Contains(current))
                {
                    ItemGrid grid = LiveStash(ui, current);
                    if (grid != null)
                    {
                        CountGrid(grid, res);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning($"Where's My Loot: could not count the stash: {e.Message}");
            }
            return res;
        }

        /// <summary>The live grid of a stash, or null when the game has none for it.</summary>
        private static ItemGrid LiveStash(InventoryUI inv, string id)
        {
            if (inv == null)
            {
                return null;
            }
            try
            {
                ItemGrid grid = inv.GetStashItemGrid(id);
                // Gives a real null reference in place of whatever the lookup returned when that
                // compares equal to null, so callers only need a plain null check.
                return grid != null ? grid : null;
            }
            catch (Exception) { return null; }
        }

        private static void CountGrid(ItemGrid grid, Dictionary<ItemId, int> res)
        {
            foreach (GridSlot slot in grid.GetUsedSlots())
            {
                InventoryItem item = slot?.ItemInSlot;
                if (item != null && item.itemDefinition != null)
                {
                    Add(res, item.itemDefinition.id);
                }
            }
        }

        private static void Add(Dictionary<ItemId, int> res, ItemId id) =>
            res[id] = res.TryGetValue(id, out int c) ? c + 1 : 1;

        /// <summary>The item's own id, for matching it against a stash that names items by id.</summary>
        public static ItemId? IdOf(string key) => Find(key) is { } def ? def.id : null;

        /// <summary>
        /// The game's input maps for the inventory, on foot and the F keys, or none while the game
        /// manager is not there.
        /// </summary>
        public static IEnumerable<InputActionMap> KeyboardMaps()
        {
            // This is an iterator, so the game manager is looked up only when the result is
            // enumerated, not when the method is called.
            PlayerInputActions actions = StaticInstance<GameManager>.Instance?.InputActions;
            if (actions == null)
            {
                yield break;
            }
            yield return actions.Inventory.Get();
            yield return actions.OnFoot.Get();
            yield return actions.FKeys.Get();
        }

        /// <summary>
        /// The first loaded font with one of the given names, then any loaded Fredoka font, then whatever
        /// TMP has set as default.
        /// </summary>
        public static TMP_FontAsset FindFont(params string[] names)
        {
            // This includes every font asset loaded in memory, not only those used in the open
            // scene.
            TMP_FontAsset[] all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            // Names are tried in the order given, so earlier names take priority.
            foreach (string name in names)
            {
                TMP_FontAsset pick = all.FirstOrDefault(a => a != null && a.name == name);
                if (pick != null)
                {
                    return pick;
                }
            }
            // This can still be null when no Fredoka font is loaded and TMP has no default font
            // set.
            return all.FirstOrDefault(a => a != null && a.name.StartsWith("Fredoka", StringComparison.Ordinal))
                   ?? TMP_Settings.defaultFontAsset;
        }
    }
}
