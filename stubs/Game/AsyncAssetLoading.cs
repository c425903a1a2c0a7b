// Stand-in for the game's loading of its assets and of a save: fills the game stand-in (items,
// recipes, fonts, backpack, equipped items, saved stashes, save slot) from a JSON file, in the
// host's place (the example and the tests).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using TMPro;
using UnityEngine;

namespace PerfectRandom.Sulfur.Core
{
    public sealed class AsyncAssetLoading
    {
        public ItemDatabase itemDatabase;
        public RecipeDatabase recipeDatabase;

        public static void Load(string json)
        {
            JObject root = JObject.Parse(json);
            // A new game replaces the last one's inventory screen and fonts.
            if (StaticInstance<UIManager>.Instance?.InventoryUI is InventoryUI old) UnityEngine.Object.Destroy(old.gameObject);
            foreach (TMP_FontAsset font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>()) UnityEngine.Object.Destroy(font);

            int nextId = 1;
            var items = (root["items"] ?? new JArray()).Select(i => new ItemDefinition
            {
                name = (string)i["name"],
                displayName = (string)i["displayName"],
                localizedName = (string)i["localizedName"],
                id = new ItemId(nextId++),
                deprecated = (bool?)i["deprecated"] ?? false,
                allowed = (bool?)i["allowed"] ?? true,
                itemQuality = Parse<ItemQuality>(i["quality"]),
                slotType = Parse<SlotType>(i["slot"]),
                useType = Parse<UseType>(i["use"]),
            }).ToList();
            // An unknown name gives an invalid id, as a broken reference would in the game.
            ItemId Id(string name) => items.FirstOrDefault(d => d.name == name)?.id ?? default;
            ItemDefinition Def(string name) => items.First(d => d.name == name);

            var recipes = (root["recipes"] ?? new JArray()).Select(r => new RecipeData
            {
                name = (string)r["name"],
                createsItem = Id((string)r["item"]),
                quantityCreated = (int?)r["yield"] ?? 1,
                learned = (bool?)r["learned"] ?? false,
                itemsNeeded = ((JObject)r["needs"]).Properties()
                    .Select(p => new IngredientDefinition { item = Id(p.Name), quantity = (int)p.Value }).ToList(),
            });

            StaticInstance<AsyncAssetLoading>.Instance = new AsyncAssetLoading
            {
                itemDatabase = new ItemDatabase(items),
                recipeDatabase = new RecipeDatabase(recipes),
            };
            StaticInstance<LootManager>.Instance = new LootManager();
            StaticInstance<GameManager>.Instance = new GameManager();

            var backpack = new ItemGrid();
            foreach (var p in Counts(root["backpack"])) backpack.Add(Def(p.Key), p.Value);
            foreach (var p in Counts(root["equipped"])) backpack.Add(Def(p.Key), p.Value, equip: true);
            StaticInstance<UIManager>.Instance = new UIManager
            {
                InventoryUI = new GameObject("InventoryUI").AddComponent<InventoryUI>(),
                PlayerBackpackGrid = backpack,
            };

            var save = new SulfurSaveState { slotIndex = (int?)root["slot"] ?? 0 };
            foreach (JProperty stash in ((JObject)root["stashes"] ?? new JObject()).Properties())
                save.STASH[stash.Name] = new SavedInventory
                {
                    list = Counts(stash.Value).SelectMany(p => Enumerable.Repeat(p.Key, p.Value))
                        .Select(name => new InventoryData { id = Id(name) }).ToList(),
                };
            SulfurSaveState.active = save;

            // Each font draws printable ASCII and the extra characters listed for it.
            foreach (JProperty font in ((JObject)root["fonts"] ?? new JObject()).Properties())
                new TMP_FontAsset(font.Name, Enumerable.Range(32, 95).Select(c => (char)c).Concat((string)font.Value));
        }

        private static T Parse<T>(JToken token) where T : struct =>
            token == null ? default : (T)Enum.Parse(typeof(T), (string)token);

        private static IEnumerable<KeyValuePair<string, int>> Counts(JToken token) =>
            ((JObject)token ?? new JObject()).Properties().Select(p => new KeyValuePair<string, int>(p.Name, (int)p.Value));
    }
}
