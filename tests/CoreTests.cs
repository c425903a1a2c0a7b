/*
 * xUnit checks of the goal list and its JSON store, item search, drop-data parsing, area ranking,
 * recipe ordering, craft math and area recommendations. The helpers R, Owned and Short turn
 * literal data into recipes, an owned-count lookup and a short row, so each expected number can be
 * traced by hand. Goal tests follow one order: add goals, open materials against a RecipeBook,
 * Evaluate with an Owned lookup, then assert on the rows or the list. Store tests write only
 * inside fresh temporary folders, and no test relies on another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WheresMyLoot.Core;
using Xunit;

namespace WheresMyLoot.Tests
{
    /// <summary>The rules of src/Core that the jobs rest on.</summary>
    public sealed class CoreTests
    {
        /// <summary>
        /// The learned flag goes to RecipeInfo last, after the ingredients, although R takes it
        /// before them.
        /// </summary>
        private static RecipeInfo R(string name, string product, int yield, bool learned, params (string, int)[] needs) =>
            new RecipeInfo(name, product, yield, needs.Select(n => new Ingredient(n.Item1, n.Item2)), learned);

        /// <summary>
        /// Sums every pair given for a key, so an unlisted item owns 0.
        /// </summary>
        private static Func<string, int> Owned(params (string, int)[] counts) =>
            key => counts.Where(c => c.Item1 == key).Sum(c => c.Item2);

        /// <summary>
        /// Owned stays 0 against a target of 1, so the row is always short.
        /// </summary>
        private static RowState Short(string item) => new RowState { Goal = new Goal(item), Target = 1 };

        [Fact]
        public void GoalBook_Add_tops_up_and_clamps()
        {
            var book = new GoalBook();
            Assert.Equal(1, book.Add("Ore", 0).Target);
            // Adding an item already listed tops up that goal instead of adding another; 1 + 9998
            // is held at MaxTarget.
            var ore = book.Add("Ore", 9998);
            Assert.Equal(GoalBook.MaxTarget, ore.Target);
            ore.ManualDone = true;
            ore.ShowMaterials = true;
            ore.Materials.Add(new Goal("Wood"));
            // Wood is only Ore's material, so this still adds a second top-level goal.
            book.Add("Wood", 2);
            book.Add("Ore", 1);
            Assert.False(ore.ManualDone);
            Assert.Equal(new[] { "Ore", "Wood" }, book.Goals.Select(g => g.Item));
        }

        [Fact]
        public void GoalBook_Evaluate_shares_one_pool_in_list_order_and_uses_the_yield()
        {
            var recipes = new RecipeBook(new[] { R("p", "Plate", 2, true, ("Ore", 2)) });
            var book = new GoalBook();
            var ore = book.Add("Ore", 3);
            var plate = book.Add("Plate", 3);
            // Opening Plate adds an Ore material row, so the rows are the Ore goal, Plate, then
            // that material.
            book.SetShowMaterials(plate, true, recipes);
            var rows = book.Evaluate(recipes, Owned(("Ore", 5)));
            // The 5 Ore go out in row order: the goal takes 3, Plate owns none and the material
            // gets the 2 left.
            Assert.Equal(new[] { 3, 0, 2 }, rows.Select(r => r.Owned));
            // 3 plates at 2 a craft round up to 2 crafts, so the material needs 2 × 2 = 4 Ore.
            Assert.Equal(2, rows[1].Crafts);
            Assert.Equal(4, rows[2].Target);
            Assert.Equal(2, rows[2].PerCraft);
            Assert.Same(plate, rows[2].Parent);
            // A goal checked by hand takes nothing from the pool.
            ore.ManualDone = true;
            rows = book.Evaluate(recipes, Owned(("Ore", 5)));
            Assert.True(rows[0].Done);
            // All 5 Ore now reach the material, which owns at most its target of 4.
            Assert.Equal(4, rows[2].Owned);
        }

        [Fact]
        public void GoalBook_Remove_keeps_materials_that_are_still_short()
        {
            var recipes = new RecipeBook(new[] { R("p", "Plate", 1, true, ("Ore", 3), ("Wood", 1), ("Cloth", 1)) });
            var book = new GoalBook();
            var cloth = book.Add("Cloth", 1);
            cloth.ManualDone = true;
            var plate = book.Add("Plate", 2);
            book.Add("Bandage", 1);
            book.SetShowMaterials(plate, true, recipes);
            // 2 plates need 6 Ore, 2 Wood and 2 Cloth; only Wood is covered, by the 5 owned.
            var rows = book.Evaluate(recipes, Owned(("Wood", 5)));
            // Short materials become top-level goals: Ore (6) takes Plate's place before Bandage,
            // and Cloth's 2 merge into the Cloth goal, 1 + 2 = 3.
            Assert.True(book.Remove(plate, true, rows));
            Assert.Equal(new[] { "Cloth", "Ore", "Bandage" }, book.Goals.Select(g => g.Item));
            Assert.Equal(new[] { 3, 6, 1 }, book.Goals.Select(g => g.Target));
            // Merging a kept material into a checked goal reopens it, as topping up does.
            Assert.False(cloth.ManualDone);
            // Wood was stocked, so it stayed a material, and a material is not removed here.
            Assert.False(book.Remove(plate.Materials[1]));
        }

        [Fact]
        public void GoalBook_SyncMaterials_cuts_cycles_and_depth_and_keeps_edits()
        {
            var chain = Enumerable.Range(1, 6).Select(i => R("r" + i, "I" + i, 1, true, ("I" + (i + 1), 1)));
            var recipes = new RecipeBook(chain.Concat(new[]
            {
                R("a1", "A", 1, true, ("B", 1), ("C", 1)), R("a2", "A", 1, true, ("B", 1), ("D", 2), ("E", 1)),
                R("b", "B", 1, true, ("A", 1)),
            }));
            var book = new GoalBook();
            var goal = book.Add("I1", 1);
            // Each pass opens the goal and steps to its one material, ending at I5, four levels
            // below I1, which the depth cap then keeps closed.
            for (int depth = 1; depth <= 4; depth++)
            {
                book.SetShowMaterials(goal, true, recipes);
                goal = goal.Materials.Single();
            }
            book.SetShowMaterials(goal, true, recipes);
            Assert.False(goal.ShowMaterials);
            Assert.Empty(goal.Materials);

            var a = book.Add("A", 1);
            book.SetShowMaterials(a, true, recipes);
            // B's recipe needs A, already above it, so B gets no materials.
            book.SetShowMaterials(a.Materials[0], true, recipes);
            Assert.Empty(a.Materials[0].Materials);
            var b = a.Materials[0];
            b.Target = 7;
            // a2 shares B with a1, so the same edited B object stays first while C is dropped and
            // D and E are added.
            book.SetRecipe(a, "a2", recipes);
            Assert.Equal(new[] { "B", "D", "E" }, a.Materials.Select(m => m.Item));
            Assert.Same(b, a.Materials[0]);
        }

        [Fact]
        public void GoalBook_Normalize_drops_bad_entries_clamps_and_cuts_deep_materials()
        {
            var chain = Enumerable.Range(1, 6).Select(i => R("r" + i, "I" + i, 1, true, ("I" + (i + 1), 1)));
            var recipes = new RecipeBook(chain);
            Goal deep = null;
            // Builds I6 up to I1, each open and holding the next; I6's materials stay null and
            // deep ends as I1.
            for (int i = 6; i >= 1; i--)
                deep = new Goal("I" + i) { ShowMaterials = true, Materials = deep != null ? new List<Goal> { deep } : null };
            deep.Target = 20000;
            var book = new GoalBook { Goals = { null, new Goal(""), deep, new Goal("Ore") { ShowMaterials = true } } };
            book.Normalize(recipes);
            Assert.Equal(new[] { "I1", "Ore" }, book.Goals.Select(g => g.Item));
            Assert.Equal(GoalBook.MaxTarget, deep.Target);
            // Ore has no recipe in this book, so its open flag is cleared.
            Assert.False(book.Goals[1].ShowMaterials);
            // Four steps down from I1 reach I5, whose materials are cut to an empty list and whose
            // flag is cleared.
            var fifth = deep.Materials[0].Materials[0].Materials[0].Materials[0];
            Assert.Equal("I5", fifth.Item);
            Assert.False(fifth.ShowMaterials);
            Assert.Empty(fifth.Materials);
        }

        [Fact]
        public void GoalBook_ClearDone_removes_only_finished_top_level_goals()
        {
            var recipes = new RecipeBook(new[] { R("p", "Plate", 1, true, ("Wood", 1)) });
            var book = new GoalBook();
            book.Add("Ore", 1);
            var plate = book.Add("Plate", 1);
            book.SetShowMaterials(plate, true, recipes);
            // Only Ore, 1 of 1 owned, is done; Plate is not, though its Wood is covered, since no
            // Plate is owned.
            Assert.Equal(1, book.ClearDone(book.Evaluate(recipes, Owned(("Ore", 1), ("Wood", 1)))));
            Assert.Same(plate, book.Goals.Single());
            Assert.Single(plate.Materials);
        }

        [Fact]
        public void GoalStore_round_trips_through_a_temporary_file()
        {
            // The slots folder does not exist yet, so Save must create it.
            string path = Path.Combine(Directory.CreateTempSubdirectory("wml").FullName, "slots", "slot_0.json");
            var book = new GoalBook { HideDone = true };
            var goal = book.Add("Plate", 3);
            goal.ManualDone = true;
            goal.Recipe = "p2";
            goal.ShowMaterials = true;
            goal.Materials.Add(new Goal("Ore", 6));
            book.Add("Cloth", 2).Materials.Add(new Goal("Thread", 4));
            // The empty save first makes the second one replace an existing file.
            GoalStore.Save(path, new GoalBook());
            GoalStore.Save(path, book);
            Assert.Equal(GoalStore.ToJson(book), GoalStore.ToJson(GoalStore.Load(path)));
            Assert.Equal("Thread", GoalStore.Load(path).Goals[1].Materials.Single().Item);
            Assert.False(File.Exists(path + ".tmp"));
            Assert.Empty(GoalStore.Load(path + ".missing").Goals);
        }

        [Fact]
        public void GoalStore_a_corrupt_file_gives_an_empty_list_a_warning_and_a_bad_copy()
        {
            string path = Path.Combine(Directory.CreateTempSubdirectory("wml").FullName, "slot_1.json");
            File.WriteAllText(path, "{\"goals\":[{\"item\":\"Ore\",\"target\":\"many\"}]}");
            var warnings = new List<string>();
            // A wrongly typed target empties the whole list, while the next test's bad entries are
            // only skipped; the warning names the .bad copy, which holds the file's text
            // unchanged.
            Assert.Empty(GoalStore.Load(path, warnings.Add).Goals);
            Assert.Contains(".bad", warnings.Single());
            Assert.Equal(File.ReadAllText(path), File.ReadAllText(path + ".bad"));
        }

        [Fact]
        public void GoalStore_skips_bad_entries_and_drops_materials_past_the_depth_cap()
        {
            string nested = "{\"item\":\"I6\"}";
            // Wraps from the inside out into six levels, I1 holding I2 down to I6.
            for (int i = 5; i >= 1; i--) nested = $"{{\"item\":\"I{i}\",\"materials\":[{nested}]}}";
            var book = GoalStore.FromJson($"{{\"goals\":[1,{{\"target\":2}},{nested}]}}");
            var goal = book.Goals.Single();
            int levels = 1;
            for (; goal.Materials.Count > 0; levels++) goal = goal.Materials[0];
            // levels counts I1 as 1 and adds one per step down, so materials deeper than MaxDepth
            // are dropped.
            Assert.Equal(GoalBook.MaxDepth + 1, levels);
        }

        [Fact]
        public void ItemSearch_ranks_and_needs_every_word()
        {
            // The second dup entry is named Core yet never appears in any result; the first, named
            // Nothing, matches no query.
            var items = new[]
            {
                new ItemEntry("dup", "Nothing"), new ItemEntry("Widget", "Hardcore Mix"), new ItemEntry("OldGateCore", "Old Gate Core"),
                new ItemEntry("GateCore", "Gate Core"), new ItemEntry("CoreStack", "Core Stack"), new ItemEntry("MyCoreKey", "Widget"),
                new ItemEntry("Core", "Core"), new ItemEntry("dup", "Core"), new ItemEntry("Ore", "Ore"),
            };
            // The query is trimmed and case is ignored; the expected order runs exact name, name
            // prefix, later word, inside a word (Hardcore Mix), then key only (MyCoreKey), and Ore
            // is left out.
            Assert.Equal(new[] { "Core", "CoreStack", "GateCore", "OldGateCore", "Widget", "MyCoreKey" },
                ItemSearch.Search(items, " CORE ").Select(e => e.Key));
            // Every word must match, so Hardcore Mix drops out for lack of gate.
            Assert.Equal(new[] { "GateCore", "OldGateCore" }, ItemSearch.Search(items, "core gate").Select(e => e.Key));
            Assert.Empty(ItemSearch.Search(items, "gate xyz"));
            Assert.Equal(2, ItemSearch.Search(items, "core", 2).Count);
        }

        [Fact]
        public void AreaRanking_orders_ties_by_area_and_cuts_dust()
        {
            // 8 and 8 + 1e-7 count as tied, so index order puts area 1 before 2.
            var best = AreaRanking.Rank(new[] { 4, 8, 8 + 1e-7, 1, 0.2 }, 2);
            Assert.True(best.Found);
            Assert.Equal(new[] { 1, 2 }, best.Top);
            Assert.Equal(0, best.MoreTied);
            // 0.2 is 0.025 of the best 8 and is cut as dust, while 1, at 0.125, stays.
            Assert.Equal(new[] { 1, 2, 0, 3 }, AreaRanking.Rank(new[] { 4, 8, 8, 1, 0.2 }, 9).Top);
            // Four areas score 5; the first two by index are kept and MoreTied counts the other 2.
            var tied = AreaRanking.Rank(new double[] { 5, 0, 5, 5, 5 }, 2);
            Assert.Equal(new[] { 0, 2 }, tied.Top);
            Assert.Equal(2, tied.MoreTied);
        }

        [Fact]
        public void AreaRanking_everywhere_and_not_found()
        {
            // The lowest, 6, is 0.75 of the best 8 and counts as everywhere; 5.9, about 0.74, does
            // not, nor does any area at 0.
            Assert.True(AreaRanking.Rank(new double[] { 8, 6, 7 }).Everywhere);
            Assert.False(AreaRanking.Rank(new double[] { 8, 5.9, 7 }).Everywhere);
            Assert.False(AreaRanking.Rank(new double[] { 8, 8, 0 }).Everywhere);
            Assert.False(AreaRanking.Rank(new double[] { 0, 0 }).Found);
            Assert.False(AreaRanking.Rank(DropData.Empty, "Ore").Found);
        }

        [Fact]
        public void DropData_Parse_pads_rows_zeroes_bad_values_and_reads_the_old_kill_key()
        {
            // With three areas, every score row is cut or padded to three values.
            var d = DropData.Parse("{\"areas\":[\"A\",\"B\",\"C\"],\"meta\":{\"luck\":7}," +
                                   "\"score\":{\"x\":[1,\"bad\",null,5],\"y\":[2],\"z\":[-3,1.5,NaN],\"n\":3},\"kill\":{\"k\":[1]}}");
            Assert.Equal(7, d.Luck);
            // In x the string and null become 0 and the fourth value, 5, is dropped; y is padded
            // with zeros; z's negative and NaN become 0.
            Assert.Equal(new double[] { 1, 0, 0 }, d.Score("x"));
            Assert.Equal(new double[] { 2, 0, 0 }, d.Score("y"));
            Assert.Equal(new double[] { 0, 1.5, 0 }, d.Score("z"));
            // A value that is not an array gives no row, and kill is not read when score is
            // present.
            Assert.Null(d.Score("n"));
            Assert.Null(d.Score("k"));
            Assert.Null(d.Score(null));
            // Without score, kill is read instead, and without meta the luck is 20.
            var old = DropData.Parse("{\"areas\":[\"A\"],\"kill\":{\"k\":[3]}}");
            Assert.Equal(new double[] { 3 }, old.Score("k"));
            Assert.Equal(20, old.Luck);
            Assert.True(DropData.Parse("{}").IsEmpty);
        }

        [Fact]
        public void RecipeBook_orders_learned_then_cost_then_name_and_resolves_with_fallbacks()
        {
            var book = new RecipeBook(new[]
            {
                R("a", "P", 1, false, ("X", 1)), R("b", "P", 1, true, ("X", 3)), R("c", "P", 1, true, ("X", 2)),
                R("a2", "P", 2, true, ("X", 4)), R("q", "Q", 1, true, ("X", 1)),
            });
            Assert.Equal(2, book.ProductCount);
            // Learned recipes come first, then X per item made: a2's 4 / 2 = 2 ties c's 2 and
            // sorts first by name, b's 3 follows, and unlearned a comes last though cheapest.
            Assert.Equal(new[] { "a2", "c", "b", "a" }, book.For("P").Select(r => r.Name));
            Assert.Same(book.For("P")[2], book.Resolve("P", "b"));
            // No name and an unknown name both fall back to a, not to a2, the first in For.
            Assert.Equal("a", book.Resolve("P", null).Name);
            Assert.Equal("a", book.Resolve("P", "gone").Name);
            Assert.Null(book.Resolve("X", null));
            Assert.Empty(book.For("X"));
            Assert.False(book.IsCraftable("X"));
            Assert.True(book.IsCraftable("Q"));
        }

        [Fact]
        public void CraftMath_rounds_up_and_needs_nothing_for_nothing()
        {
            Assert.Equal(0, CraftMath.Crafts(0, 2));
            Assert.Equal(0, CraftMath.Crafts(-4, 2));
            Assert.Equal(2, CraftMath.Crafts(4, 2));
            // 5 items at 2 a craft round up to 3 crafts, and a need of 0 or less takes none.
            Assert.Equal(3, CraftMath.Crafts(5, 2));
        }

        [Fact]
        public void Recommender_states()
        {
            var drops = new DropData(new[] { "A", "B" }, new Dictionary<string, double[]>
            {
                ["even"] = new double[] { 5, 5 },
                ["x"] = new double[] { 1, 4 },
            });
            Assert.Equal(RecommendState.NoGoals, Recommender.Recommend(new RowState[0], drops, 3).State);
            var done = new RowState { Goal = new Goal("x"), Target = 1, Owned = 1 };
            Assert.Equal(RecommendState.AllDone, Recommender.Recommend(new[] { done }, drops, 3).State);
            Assert.Equal(RecommendState.NoData, Recommender.Recommend(new[] { Short("x") }, DropData.Empty, 3).State);
            Assert.Equal(RecommendState.NoData, Recommender.Recommend(new[] { Short("x") }, null, 3).State);
            // even is the same in both areas and lost has no data, so neither ranks.
            var none = Recommender.Recommend(new[] { Short("even"), Short("lost") }, drops, 3);
            Assert.Equal(RecommendState.NothingRanks, none.State);
            Assert.Empty(none.Picks);
        }

        [Fact]
        public void Recommender_picks_best_areas_first_ties_by_index_with_the_goals_each_helps()
        {
            var drops = new DropData(new[] { "A", "B", "C", "D", "E" }, new Dictionary<string, double[]>
            {
                ["x"] = new double[] { 0, 8, 8, 0, 0 },
                ["y"] = new double[] { 0, 2, 0, 10, 0 },
                ["z"] = new double[] { 5, 5, 5, 5, 5 },
            });
            // z is the same everywhere, w has no data and x is listed twice.
            var rows = new[] { Short("x"), Short("y"), Short("z"), Short("w"), Short("x") };
            var rec = Recommender.Recommend(rows, drops, 3);
            Assert.Equal(RecommendState.Ok, rec.State);
            // C precedes D though D's 10 beats C's 8, so raw values alone do not set the order; B,
            // first, serves both x and y.
            Assert.Equal(new[] { 1, 2, 3 }, rec.Picks.Select(p => p.Area));
            // x is named once for B despite its two rows, and z appears in no pick.
            Assert.Equal(new[] { "x", "y" }, rec.Picks[0].Items);
            Assert.Equal(new[] { "x" }, rec.Picks[1].Items);
            Assert.Equal(new[] { "y" }, rec.Picks[2].Items);
            // Dust (under MinRelative of the best) adds nothing to an area's score.
            var dust = new DropData(new[] { "A", "B" }, new Dictionary<string, double[]> { ["p"] = new double[] { 2, 0.05 } });
            // p's 0.05 is 0.025 of its best, 2, so only area 0 is picked.
            Assert.Equal(new[] { 0 }, Recommender.Recommend(new[] { Short("p") }, dust, 3).Picks.Select(p => p.Area));
        }
    }
}
