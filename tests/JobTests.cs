/*
 * Drives the plug-in the way a player would, one test per job. Each test starts a hosted session
 * through Start or OpenWith from HostTest and feeds Do a script of steps such as "key F9", "type
 * ore" or "click Plus". It then checks the outcome in four places: the window itself
 * (Host.Window), the rendered text (Shown), the goal list (Model.Book), and the files under
 * CfgPath and SlotPath. Steps run in the order given, so every assert sees the state left by the
 * last step before it.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using WheresMyLoot.Example;
using WheresMyLoot.Unity;
using Xunit;

namespace WheresMyLoot.Tests
{
    /// <summary>One test a job of ../shared/JOBS.md, through Plugin as the example starts it.</summary>
    public sealed class JobTests : HostTest
    {
        /// <summary>
        /// An expression-bodied property, so each use reads whatever InventoryUI the current
        /// UIManager instance holds.
        /// </summary>
        private static InventoryUI Inventory => StaticInstance<UIManager>.Instance.InventoryUI;

        [Fact]
        public void J01_Load()
        {
            Start();
            // The log must report the loaded drop data and the plug-in's load message.
            Assert.Contains("Drop data: 5 areas", Log.ToString());
            Assert.Contains("Where's My Loot?!?! 1.0.0 loaded. Press F9 with the inventory open.", Log.ToString());
            // Start writes the config file, and each key must appear with its default value as
            // written here.
            string cfg = File.ReadAllText(CfgPath);
            foreach (string line in new[] { "OpenKey = F9", "CountEquipped = True", "CountStash = True", "X = -40", "Y = 0", "Opacity = 0.9" })
                Assert.Contains(line, cfg);
            // The patch owners of InventoryUI.Update must include Plugin.Guid, which shows Start
            // applied its Harmony patch to that method.
            var owners = Harmony.GetPatchInfo(AccessTools.Method(typeof(InventoryUI), "Update")).Owners;
            Assert.Contains(Plugin.Guid, owners);
        }

        [Fact]
        public void J02_Migrate()
        {
            // Sets up an old-style config (OpenKey = F8) and one saved goal list in loot_goals
            // before the plug-in starts.
            Directory.CreateDirectory(Path.Combine(ConfigDir, "loot_goals"));
            File.WriteAllText(Path.Combine(ConfigDir, "local.sulfur.lootgoals.cfg"), "[Controls]\nOpenKey = F8\n");
            File.WriteAllText(Path.Combine(ConfigDir, "loot_goals", "slot_0.json"), "{\"goals\":[{\"item\":\"Cloth\",\"target\":5}]}");
            // The extra id passed to Start goes with the warning asserted below, that the old
            // plug-in is installed too.
            Start("local.sulfur.lootgoals");
            Assert.Contains("Copied your settings from local.sulfur.lootgoals.cfg", Log.ToString());
            Assert.Contains("Copied 1 saved goal list(s)", Log.ToString());
            Assert.Contains("[Warning:Where's My Loot?!?!] The old \"Loot Goals\" plugin is installed too", Log.ToString());
            // Opening with F8 instead of the default F9 shows the copied OpenKey took effect; the
            // copied Cloth goal must also be listed.
            Do("inventory open", "key F8");
            Assert.Contains("5 / 5", Shown);
            Assert.Contains("F8", Shown);
        }

        [Fact]
        public void J03_Open_and_close()
        {
            Start();
            // With the inventory closed, the key opens nothing.
            Do("key F9");
            Assert.Null(Host.Window);
            Do("inventory open");
            // While an item is being dragged, the key also opens nothing; clearing draggingItem
            // lets it work again.
            Inventory.draggingItem = new InventoryItem();
            Do("key F9");
            Assert.Null(Host.Window);
            Inventory.draggingItem = null;
            Do("key F9");
            Assert.NotNull(Host.Window);
            Do("key F9");
            Assert.Null(Host.Window);
            // Closing the window writes the slot 0 list to disk.
            Assert.True(File.Exists(SlotPath(0)));
            Do("key F9", "key Escape");
            Assert.Null(Host.Window);
            Do("key F9", "type ore", "key Escape", "key F9");
            Assert.NotNull(Host.Window);
            Do("key F9");
            Assert.Null(Host.Window);
            // Closing the inventory, switching save slot and the Close button each close the
            // window too.
            Do("key F9", "inventory close");
            Assert.Null(Host.Window);
            Do("inventory open", "key F9", "slot 1");
            Assert.Null(Host.Window);
            Do("key F9", "click Close");
            Assert.Null(Host.Window);
        }

        [Fact]
        public void J04_Keys_stay_out_while_typing()
        {
            Start();
            var actions = StaticInstance<GameManager>.Instance.InputActions;
            // FKeys starts out disabled so the end of the test can show that each input map
            // returns to its earlier state, not that every map gets enabled.
            actions.FKeys.Get().Disable();
            Do("inventory open", "key F9", "type ore");
            // While the search field has focus, the Inventory and OnFoot maps are off, so typed
            // letters don't reach the game.
            Assert.False(actions.Inventory.Get().enabled);
            Assert.False(actions.OnFoot.Get().enabled);
            // Tab typed into the search must not close the inventory.
            Do("key Tab");
            Assert.True(Inventory.IsOpened);
            // The maps are checked after a short wait, so the restore need not happen on the same
            // frame as Escape.
            Do("key Escape", "wait 0.1");
            Assert.True(actions.Inventory.Get().enabled);
            Assert.True(actions.OnFoot.Get().enabled);
            Assert.False(actions.FKeys.Get().enabled);
            // Once typing has ended, Tab reaches the game again and closes the inventory.
            Do("key Tab");
            Assert.False(Inventory.IsOpened);
        }

        [Fact]
        public void J05_Search()
        {
            OpenWith();
            Do("type plate");
            string shown = Shown;
            // For the query "plate", "Plate Armor" must be listed above "Iron Plate", with its
            // category and a CRAFTABLE tag.
            Assert.True(shown.IndexOf("Plate Armor") < shown.IndexOf("Iron Plate"));
            Assert.Contains("CRAFTABLE", shown);
            Assert.Contains("Armor", shown);
            var name = Host.Window.transform.GetComponentsInChildren<TextMeshProUGUI>().First(t => t.text == "Plate Armor");
            // The result name takes the color LootManager gives its quality, here Rare.
            Assert.Equal(StaticInstance<LootManager>.Instance.GetQualityColor(ItemQuality.Rare), name.color);
            // DownArrow then Enter picks the second result, Iron Plate; clicking a result adds it
            // too; goals keep the order they were added in.
            Do("key DownArrow", "key Enter", "type ore", "click Iron Ore");
            Assert.Equal(new[] { "IronPlate", "IronOre" }, Model.Book.Goals.Select(g => g.Item));
            Do("type e");
            // The one-letter query "e" must give exactly eight result buttons, found by object
            // names starting with "Result".
            Assert.Equal(8, Host.Window.transform.GetComponentsInChildren<Button>().Count(b => b.gameObject.name.StartsWith("Result")));
        }

        [Fact]
        public void J06_Add_with_an_amount()
        {
            OpenWith();
            // Plus and Minus set an amount before Add, and the new goal's target must be that
            // amount, 11.
            Do("hold LeftShift", "click Plus", "release LeftShift", "click Minus", "click Plus", "type cloth", "click Add");
            Assert.Equal(11, Model.Book.Goals.Single().Target);
            Do("click Minus");
            // After the Add, Minus must leave the amount field showing 1.
            Assert.Contains("\n     1\n", Shown);
            Model.Book.Goals[0].ManualDone = true;
            // Adding an item that is already tracked adds the amount to the existing goal, 11 + 1
            // = 12, instead of creating a second goal, and it clears ManualDone.
            Do("type cloth", "key Enter");
            Assert.Equal(12, Model.Book.Goals.Single().Target);
            Assert.False(Model.Book.Goals[0].ManualDone);
        }

        [Fact]
        public void J07_Owned_counts()
        {
            OpenWith("iron ore", "rusty");
            // Shift with More raises the first goal, which gives the 11 in "6 / 11".
            Do("hold LeftShift", "click More", "release LeftShift");
            string shown = Shown;
            Assert.Contains("6 / 11", shown);
            Assert.Contains("1 / 1", shown);
            Assert.Contains("2 tracked · 1 done", shown);
            Assert.Contains("Owned = backpack + equipped + stash", shown);
            // The shown count follows a change in the backpack after a short wait, without the
            // window being reopened.
            Do("give IronOre -3", "wait 0.3");
            Assert.Contains("3 / 11", Shown);
            // Config edits apply once the window is closed and opened again. With equipped items
            // and the stash no longer counted, the totals drop to the backpack alone.
            EditCfg("CountEquipped", "false");
            EditCfg("CountStash", "false");
            Do("key F9", "key F9");
            Assert.Contains("1 / 11", Shown);
            Assert.Contains("0 / 1", Shown);
            Assert.Contains("Owned = backpack\n", Shown);
        }

        [Fact]
        public void J08_Change_target()
        {
            OpenWith("cloth");
            // Starting from 1, RightShift+More then More ends at 12, so both shift keys act as the
            // larger step.
            Do("hold RightShift", "click More", "release RightShift", "click More");
            Assert.Equal(12, Model.Book.Goals[0].Target);
            // From 12, two LeftShift+Less steps end at 1, so the target never drops below 1.
            Do("hold LeftShift", "click Less", "click Less", "release LeftShift");
            Assert.Equal(1, Model.Book.Goals[0].Target);
        }

        [Fact]
        public void J09_Check_off()
        {
            OpenWith("bandage");
            // Check toggles ManualDone, and the done count in the summary follows it both ways.
            Do("click Check");
            Assert.True(Model.Book.Goals[0].ManualDone);
            Assert.Contains("1 tracked · 1 done", Shown);
            Do("click Check");
            Assert.Contains("1 tracked · 0 done", Shown);
        }

        [Fact]
        public void J10_Materials()
        {
            OpenWith("lockpick", "crystal");
            // Material targets follow the parent goal's target and the per-craft amount; here 2
            // per craft shows as "0 / 22".
            Do("hold LeftShift", "click More", "release LeftShift", "click + Materials");
            string shown = Shown;
            Assert.Contains("for Lockpick · 2 per craft", shown);
            Assert.Contains("0 / 22", shown);
            Assert.Contains("for Lockpick · 1 per craft", shown);
            // Each further "+ Materials" expands the next level down, here Scrap Metal's own
            // materials.
            Do("click + Materials");
            Assert.Contains("for Scrap Metal · 1 per craft", Shown);
            Assert.Contains("1 / 8", Shown);
            // Crystal Dust is made from Crystal: its materials stop there.
            Do("click + Materials", "click + Materials");
            Assert.Empty(Model.Book.Goals[1].Materials.Single().Materials);
            // "- Materials" on the first goal hides its materials and also empties its Materials
            // list.
            Do("click - Materials");
            Assert.DoesNotContain("for Lockpick", Shown);
            Assert.Empty(Model.Book.Goals[0].Materials);
        }

        [Fact]
        public void J11_Choose_recipe()
        {
            OpenWith("iron plate");
            // The recipe header opens the list of recipes, showing how many are learned and the
            // crafts each one needs.
            Do("click + Materials", "hold LeftShift", "click More", "release LeftShift", "click Recipe 1 of 2 +");
            string shown = Shown;
            Assert.Contains("2 recipes · 1 learned", shown);
            Assert.Contains("NOT LEARNED", shown);
            Assert.Contains("6 crafts", shown);
            Assert.Contains("11 crafts", shown);
            // Choosing a recipe stores its name on the goal and rebuilds Materials from that
            // recipe alone.
            Do("click Variant1");
            Assert.Equal("IronPlate_Salvage", Model.Book.Goals[0].Recipe);
            Assert.Contains("Recipe 2 of 2 +", Shown);
            Assert.Equal("ScrapMetal", Model.Book.Goals[0].Materials.Single().Item);
        }

        [Fact]
        public void J12_Remove()
        {
            OpenWith("plate armor", "bandage");
            // Removing a goal whose materials are shown asks first; Cancel closes the question and
            // keeps the goal.
            Do("click + Materials", "click Remove");
            Assert.Contains("Remove its materials too?", Shown);
            Do("click Cancel");
            Assert.DoesNotContain("Remove its materials too?", Shown);
            // "Remove all" drops the goal together with its materials.
            Do("click Remove", "click Remove all");
            Assert.Equal("Bandage", Model.Book.Goals.Single().Item);
            // "Keep materials" drops only the goal; its materials stay as separate goals with the
            // targets they had, 4 and 2.
            Do("type plate armor", "key Enter", "click + Materials 2", "click Remove 2", "click Keep materials");
            Assert.Equal(new[] { "Bandage", "IronPlate", "Leather" }, Model.Book.Goals.Select(g => g.Item));
            Assert.Equal(new[] { 1, 4, 2 }, Model.Book.Goals.Select(g => g.Target));
            // A goal without shown materials is removed at once, without the question.
            Do("click Remove");
            Assert.Equal(new[] { "IronPlate", "Leather" }, Model.Book.Goals.Select(g => g.Item));
        }

        [Fact]
        public void J13_Clear_done()
        {
            OpenWith("iron ore", "bandage");
            // Only goals that are done are cleared; Bandage stays.
            Do("click Clear done");
            Assert.Equal("Bandage", Model.Book.Goals.Single().Item);
        }

        [Fact]
        public void J14_Hide_done()
        {
            OpenWith("iron ore");
            // With Hide done on and nothing open, a placeholder line is shown; goals added later
            // still show, and a second click brings the done ones back.
            Do("click Hide done");
            Assert.Contains("Everything is done (hidden).", Shown);
            Do("type bandage", "key Enter");
            Assert.DoesNotContain("Iron Ore", Shown);
            Assert.Contains("Bandage", Shown);
            Do("click Hide done");
            Assert.Contains("Iron Ore", Shown);
        }

        [Fact]
        public void J15_Where_it_drops()
        {
            OpenWith("iron ore", "cloth", "leather", "crystal");
            string shown = Shown;
            // Areas are ranked, and items found in every area, items beyond the shown ones, and
            // items not found in runs are each worded differently.
            Assert.Contains("Best areas\n           1\n          Caves\n           2\n          Sewers\n           3\n          Swamp", shown);
            Assert.Contains("Everywhere", shown);
            Assert.Contains("+1 more", shown);
            Assert.Contains("Not found in runs · 1 craft left", shown);
        }

        [Fact]
        public void J16_Recommended_next()
        {
            OpenWith();
            // Suggestions change with the state of the list: empty, all done, or what is left
            // found about equally everywhere.
            Assert.Contains("Add an item below to get suggestions.", Shown);
            Do("type iron ore", "key Enter");
            Assert.Contains("All goals done.", Shown);
            Do("type cloth", "key Enter", "hold LeftShift", "click More 2");
            Assert.Contains("What's left is found about the same everywhere", Shown);
            Do("release LeftShift", "type iron plate", "key Enter", "type wood", "key Enter", "click More 4");
            // Only the text before "Search item" is kept, so the checks look at the suggestions
            // and not at the search results.
            string recs = Shown.Split("Search item")[0];
            Assert.Contains("1\n      Sewers\n      Iron Plate\n", recs);
            Assert.Contains("2\n      Swamp\n      Wood\n", recs);
            Assert.Contains("3\n      Castle\n      Wood\n", recs);
        }

        [Fact]
        public void J17_List_per_slot()
        {
            OpenWith("cloth");
            Do("slot 1");
            Assert.Contains("\"item\": \"Cloth\"", File.ReadAllText(SlotPath(0)));
            // The slot file is written with no leftover .tmp next to it.
            Assert.False(File.Exists(SlotPath(0) + ".tmp"));
            Do("key F9");
            Assert.Contains("nothing tracked", Shown);
            // Each save slot has its own list; switching back to slot 0 brings Cloth back.
            Do("type wood", "key Enter", "slot 0", "key F9");
            Assert.Equal("Cloth", Model.Book.Goals.Single().Item);
            // An unreadable slot file logs a warning, is kept with a .bad suffix, and gives an
            // empty list.
            File.WriteAllText(SlotPath(2), "{ not json");
            Do("slot 2", "key F9");
            Assert.Contains("nothing tracked", Shown);
            Assert.Contains("[Warning:Where's My Loot?!?!] Could not read", Log.ToString());
            Assert.True(File.Exists(SlotPath(2) + ".bad"));
            // Loading limits the target to 9999, and showMaterials rebuilds the materials from the
            // recipe.
            File.WriteAllText(SlotPath(3), "{\"goals\":[{\"item\":\"PlateArmor\",\"target\":50000,\"showMaterials\":true}]}");
            Do("slot 3", "key F9");
            Assert.Equal(9999, Model.Book.Goals[0].Target);
            Assert.Equal(new[] { "IronPlate", "Leather" }, Model.Book.Goals[0].Materials.Select(m => m.Item));
        }

        [Fact]
        public void J18_Window_position_and_look()
        {
            OpenWith();
            // Dragging moves the window from its default position: X -40 + 30 = -10, Y 0 - 20 =
            // -20, and the result is saved to the config.
            Do("drag 30 -20");
            Assert.Contains("X = -10", File.ReadAllText(CfgPath));
            Assert.Contains("Y = -20", File.ReadAllText(CfgPath));
            Do("key F9");
            // Config edits take effect on reopening; an opacity of 0.2 comes back as 0.5.
            EditCfg("Opacity", "0.2");
            EditCfg("X", "100");
            EditCfg("OpenKey", "F8");
            Do("key F9");
            Assert.StartsWith("Window at (100, -20), opacity 0.5\n", Shown);
            Assert.Contains("\n      F8\n", Shown);
        }

        [Fact]
        public void J19_Characters_the_font_lacks()
        {
            OpenWith("iron plate");
            Do("click Recipe 1 of 2 +");
            string shown = Shown;
            Assert.Contains("Search item to track...", shown);
            // Characters the font lacks are replaced, so the multiplication sign never reaches the
            // screen.
            Assert.Contains("3x", shown);
            Assert.Contains("Recipe 1 of 2 -", shown);
            Assert.DoesNotContain("×", shown);
        }
    }
}
