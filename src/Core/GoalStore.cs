/*
 * Saves a GoalBook as JSON and loads it back, with each goal's materials nested inside it. ToJson
 * and GoalToJson write only the fields that differ from their defaults. FromJson and GoalFromJson
 * rebuild the tree, drop entries that have no item, and stop reading materials past
 * GoalBook.MaxDepth. Load wraps reading so that any failure returns an empty book and keeps a .bad
 * copy. Save writes to a temporary file first and then swaps it in over the target.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace WheresMyLoot.Core
{
    /// <summary>
    /// The goal list's on-disk shape: one JSON file per loot slot, in
    /// its own folder, written through a temporary file and an atomic rename; a corrupt
    /// file degrades to an empty list instead of failing the load.
    /// </summary>
    public static class GoalStore
    {
        /// <summary>
        /// Written into every file; FromJson does not read it back.
        /// </summary>
        public const int Version = 1;

        /// <summary>
        /// The slot number is used as given, so slot 2 in a folder maps to slot_2.json there.
        /// </summary>
        public static string PathFor(string dir, int slot) =>
            Path.Combine(dir, $"slot_{slot}.json");

        public static string ToJson(GoalBook book)
        {
            var root = new JObject
            {
                ["version"] = Version,
                ["hideDone"] = book.HideDone,
                ["goals"] = new JArray(book.Goals.Select(GoalToJson)),
            };
            return root.ToString(Newtonsoft.Json.Formatting.Indented);
        }

        public static GoalBook FromJson(string json)
        {
            var root = JObject.Parse(json);
            // A missing "hideDone" means false; a value of the wrong type throws, and Load catches
            // that.
            var book = new GoalBook { HideDone = root["hideDone"]?.Value<bool>() ?? false };
            // A missing or non-array "goals" gives an empty book, and entries that are not objects
            // are skipped.
            if (root["goals"] is JArray arr)
                foreach (var goal in arr.OfType<JObject>().Select(o => GoalFromJson(o, 1)))
                    if (goal != null) book.Goals.Add(goal);
            return book;
        }

        /// <summary>Missing or corrupt files both yield an empty list — never an exception.</summary>
        public static GoalBook Load(string path, Action<string> warn = null)
        {
            try
            {
                // A missing file is treated as a first run: no warning and no .bad copy.
                if (!File.Exists(path)) return new GoalBook();
                return FromJson(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                warn?.Invoke($"Could not read {path} ({ex.Message}); starting with an empty list. The old file was kept as .bad");
                // The copy can fail too, and that failure is swallowed so Load still returns a
                // book.
                try { File.Copy(path, path + ".bad", overwrite: true); } catch { /* best effort */ }
                return new GoalBook();
            }
        }

        public static void Save(string path, GoalBook book)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The temporary file sits beside the target, so the move or replace stays within one
            // directory.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, ToJson(book));
            if (!File.Exists(path))
            {
                // First save: there is no file to replace yet, so a plain move is enough.
                File.Move(tmp, path);
                return;
            }
            try
            {
                // A null backup name means File.Replace keeps no backup of the previous contents.
                File.Replace(tmp, path, null);
            }
            catch (Exception)
            {
                // If Replace fails, the code deletes the file and then moves the temporary one in,
                // so for a moment no file exists at the path.
                File.Delete(path);
                File.Move(tmp, path);
            }
        }

        private static JObject GoalToJson(Goal g)
        {
            var o = new JObject { ["item"] = g.Item, ["target"] = g.Target };
            // Flags are written only when set; on reading, a missing key falls back to false or
            // null, which restores the same values.
            if (g.ManualDone) o["done"] = true;
            if (!string.IsNullOrEmpty(g.Recipe)) o["recipe"] = g.Recipe;
            if (g.ShowMaterials) o["showMaterials"] = true;
            // Materials are written whenever there are any, as the reader reads them regardless of
            // the flag.
            if (g.Materials.Count > 0) o["materials"] = new JArray(g.Materials.Select(GoalToJson));
            return o;
        }

        private static Goal GoalFromJson(JObject o, int depth)
        {
            string item = o["item"]?.Value<string>();
            if (string.IsNullOrEmpty(item)) return null;
            // The Goal constructor raises a target of 0 or below to 1; values above MaxTarget are
            // not limited here.
            var goal = new Goal(item, o["target"]?.Value<int>() ?? 1)
            {
                ManualDone = o["done"]?.Value<bool>() ?? false,
                Recipe = o["recipe"]?.Value<string>(),
                ShowMaterials = o["showMaterials"]?.Value<bool>() ?? false,
            };
            // Top-level goals start at depth 1, so materials are read at depths 1 to 4. A goal at
            // depth 5 loads with an empty material list.
            if (depth <= GoalBook.MaxDepth && o["materials"] is JArray mats)
                goal.Materials = mats.OfType<JObject>()
                    .Select(m => GoalFromJson(m, depth + 1)).Where(m => m != null).ToList();
            return goal;
        }
    }
}
