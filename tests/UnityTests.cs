/*
 * Checks the lower layer the jobs rely on. GameBridge is tested against a small described game
 * state loaded with AsyncAssetLoading.Load, covering which items and recipes it keeps and how it
 * counts owned items. Ui.Safe's character fallback is tested, along with how Plugin behaves when
 * the drop file or the game's recipes are missing.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI;
using TMPro;
using WheresMyLoot.Unity;
using Xunit;

namespace WheresMyLoot.Tests
{
    /// <summary>The rules of src/Unity that the jobs rest on: reading the game, and the plug-in's error paths.</summary>
    public sealed class UnityTests : HostTest
    {
        /// <summary>
        /// The game data includes a duplicate name, a deprecated item, a disallowed item, localized
        /// names with padding or blanks, and recipes with an unknown ingredient, a zero amount, and
        /// one that is turned off later.
        /// </summary>
        private const string Game = @"{
            ""items"": [
                { ""name"": ""Ore"", ""displayName"": ""Ore"", ""localizedName"": "" Erz "" },
                { ""name"": ""Wood"", ""displayName"": ""Wood"", ""localizedName"": "" "" },
                { ""name"": ""Ore"", ""displayName"": ""Second Ore"" },
                { ""name"": ""Old"", ""deprecated"": true },
                { ""name"": ""Banned"", ""allowed"": false }
            ],
            ""recipes"": [
                { ""name"": ""good"", ""item"": ""Wood"", ""needs"": { ""Ore"": 2 } },
                { ""name"": ""unknown"", ""item"": ""Wood"", ""needs"": { ""Ore"": 1, ""Nope"": 1 } },
                { ""name"": ""zero"", ""item"": ""Wood"", ""needs"": { ""Ore"": 0 } },
                { ""name"": ""off"", ""item"": ""Ore"", ""needs"": { ""Wood"": 1 } }
            ],
            ""backpack"": { ""Ore"": 2 },
            ""equipped"": { ""Ore"": 1 },
            ""stashes"": { ""Stash"": { ""Ore"": 2 }, ""Stash_2"": { ""Ore"": 1, ""Wood"": 1 }, ""Other"": { ""Ore"": 9 } }
        }";

        private static ItemId Id(string key) => GameBridge.IdOf(key).Value;

        [Fact]
        public void GameBridge_category_order()
        {
            // Builds a bare ItemDefinition so that only the name, slot and use decide the
            // category.
            string Category(string name, SlotType slot = SlotType.None, UseType use = UseType.None) =>
                GameBridge.CategoryOf(new ItemDefinition { name = name, slotType = slot, useType = use });
            // The name check comes first (ValuableRing on a weapon slot), then the weapon slot
            // (AmmoGun), then the Ammo name before the attachment use (AmmoPistol).
            Assert.Equal("Valuable", Category("ValuableRing", SlotType.Weapon));
            Assert.Equal("Weapon", Category("AmmoGun", SlotType.Weapon));
            Assert.Equal("Ammo", Category("AmmoPistol", use: UseType.Attachment));
            Assert.Equal("Attachment", Category("Scope", SlotType.Head, UseType.Attachment));
            Assert.Equal("Scroll / oil", Category("Oil", use: UseType.Scroll));
            Assert.Equal("Armor", Category("Boots", SlotType.Feet));
            Assert.Equal("Gadget", Category("Lockpick", SlotType.Tool));
            Assert.Equal("Amulet", Category("Charm", SlotType.Neck));
            Assert.Equal("Consumable", Category("Bandage", use: UseType.Consumable));
            Assert.Equal("", Category("Ore"));
        }

        [Fact]
        public void GameBridge_reads_obtainable_items_and_whole_recipes()
        {
            AsyncAssetLoading.Load(Game);
            // Deprecated and disallowed items are dropped, and the second "Ore" entry is not added
            // again.
            Assert.Equal(new[] { "Ore", "Wood" }, GameBridge.Items.Keys);
            Assert.Equal(new ItemId(1), Id("Ore"));
            // Localized names are trimmed; a blank one falls back to the display name, and an
            // unknown key comes back as itself.
            Assert.Equal("Erz", GameBridge.NameOf("Ore"));
            Assert.Equal("Wood", GameBridge.NameOf("Wood"));
            Assert.Equal("Nope", GameBridge.NameOf("Nope"));
            // Turns off the fourth recipe. A recipe is kept only if every ingredient is known and
            // every amount is above zero, which leaves only "good".
            StaticInstance<AsyncAssetLoading>.Instance.recipeDatabase.GetRawList()[3].canBeCrafted = false;
            var recipes = GameBridge.Recipes();
            Assert.Equal(1, recipes.ProductCount);
            Assert.Equal("good", recipes.For("Wood").Single().Name);
        }

        [Fact]
        public void GameBridge_counts_equipped_as_configured_and_every_stash_by_name()
        {
            AsyncAssetLoading.Load(Game);
            // With equipped items counted, backpack 2 + equipped 1 = 3; without them it is 2; an
            // unknown key counts 0.
            Assert.Equal(3, GameBridge.CountOf("Ore", true));
            Assert.Equal(2, GameBridge.CountOf("Ore", false));
            Assert.Equal(0, GameBridge.CountOf("Nope", true));
            SulfurSaveState.active.STASH["Stash"].list.Add(new InventoryData { id = Id("Ore"), equipped = true });
            Assert.Equal(3, GameBridge.StashCounts()[Id("Ore")]);
            // A live grid wins over the saved stash, and an open stash that the save lacks counts too.
            var inventory = StaticInstance<UIManager>.Instance.InventoryUI;
            // Opening stash "2" and stash "7" gives them live grids; "7" has no saved counterpart.
            inventory.Open("2");
            inventory.GetStashItemGrid("2").Add(GameBridge.Find("Ore"), 3);
            inventory.Open("7");
            inventory.GetStashItemGrid("7").Add(GameBridge.Find("Wood"), 2);
            var counts = GameBridge.StashCounts();
            Assert.Equal(6, counts[Id("Ore")]);
            Assert.Equal(3, counts[Id("Wood")]);
        }

        [Fact]
        public void Ui_Safe_replaces_what_the_font_lacks_and_logs_each_character_once()
        {
            // Sends console output and Plugin.Log into Log, so the per-character reports can be
            // counted.
            Console.SetOut(Log);
            Plugin.Log = new ManualLogSource("test");
            // The font covers only a, b, c and the middle dot.
            var font = new TMP_FontAsset("Test", "abc·");
            Assert.Equal("a·x...-?", Ui.Safe("a·×…−☃", font));
            Assert.Equal("??", Ui.Safe("☃☃", font));
            // The missing snowman shows up three times but is reported only once.
            Assert.Single(Log.ToString().Split('\n'), l => l.Contains("'☃'"));
            string plain = "plain text";
            // Text that needs no change comes back as the same instance.
            Assert.Same(plain, Ui.Safe(plain, font));
            // With no font the text passes through unchanged, and null text becomes an empty
            // string.
            Assert.Equal("☃", Ui.Safe("☃", null));
            Assert.Equal("", Ui.Safe(null, font));
        }

        [Fact]
        public void Plugin_a_missing_or_unreadable_drop_file_gives_empty_drop_data()
        {
            string file = Path.Combine(PluginDir, "drop_sources.json");
            // The shared drop file is saved here and put back in finally, whatever the test does
            // to it.
            string kept = File.ReadAllText(file);
            try
            {
                File.Delete(file);
                OpenWith("iron ore", "bandage");
                Assert.Contains("drop_sources.json is missing: best areas can't be shown", Log.ToString());
                Assert.Contains("no drop data", Shown);
                Assert.Contains("Drop data missing (drop_sources.json)", Shown);
                // Disposes the first session so a fresh Start reads the corrupted file.
                Host.Dispose();
                File.WriteAllText(file, "not json");
                Start();
                Assert.Contains("[Error  :Where's My Loot?!?!] Could not read " + file, Log.ToString());
                Assert.True(Model.Drops.IsEmpty);
            }
            finally
            {
                File.WriteAllText(file, kept);
            }
        }

        [Fact]
        public void Plugin_keeps_the_last_recipes_while_the_game_has_none()
        {
            OpenWith("iron plate");
            // Swaps in an empty recipe database after the goal is already showing.
            StaticInstance<AsyncAssetLoading>.Instance.recipeDatabase = new RecipeDatabase(new RecipeData[0]);
            Do("wait 0.1", "key F9", "key F9");
            Assert.Contains("No recipes found (game data not loaded yet?)", Log.ToString());
            // The warning is logged, but the goal still shows CRAFTABLE from the recipes read
            // earlier.
            Assert.Contains("CRAFTABLE", Shown);
        }
    }
}
