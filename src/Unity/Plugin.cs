using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using WheresMyLoot.Core;

namespace WheresMyLoot.Unity
{
    // A shopping list you keep in the game's own inventory screen: "I want 4 Cloth."
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The plugin's identity: Harmony uses Guid as its patch owner, and BepInEx names the
        /// config file after it.
        /// </summary>
        public const string Guid = "local.sulfur.wheresmyloot";
        public const string Name = "Where's My Loot?!?!";
        public const string Version = "1.0.0";

        // What the previous release was called. Its config/save files get copied on
        // first run, and Awake warns if its plugin is still installed.
        const string OldGuid = "local.sulfur.lootgoals";
        const string OldSaveFolder = "loot_goals";

        public const string SaveFolder = "wheres_my_loot";

        internal static ManualLogSource Log;
        internal static Plugin Instance;

        // ---- config (BepInEx .cfg in BepInEx\config) ------------------------
        internal ConfigEntry<Key> OpenKey;
        internal ConfigEntry<bool> CountEquipped;
        internal ConfigEntry<bool> CountStash;
        internal ConfigEntry<float> WindowX, WindowY;
        internal ConfigEntry<float> Opacity;

        // ---- state ----------------------------------------------------------
        internal GoalsModel Model;
        GoalsWindow window;
        Harmony harmony;
        readonly List<InputActionMap> blockedMaps = new List<InputActionMap>();
        bool typingLastFrame;

        // True while our text box has focus: then keyboard input belongs to us.
        internal static bool BlockGameKeys;

        // ---- migrating from the "Loot Goals" plugin -------------------------
        // Renamed, same feature: players keep their settings and saved goals. The
        // files are copied, the old ones stay where they are.
        void MigrateFromOldName()
        {
            try
            {
                // The old settings are copied only when this plugin has no config file yet, so a
                // player's later changes are never overwritten.
                string oldCfg = Path.Combine(Paths.ConfigPath, OldGuid + ".cfg");
                if (!File.Exists(Config.ConfigFilePath) && File.Exists(oldCfg))
                {
                    File.Copy(oldCfg, Config.ConfigFilePath);
                    // Config.Reload makes the copied values visible to the Config.Bind calls in
                    // Awake, which run after this method.
                    Config.Reload();
                    Log.LogInfo("Copied your settings from " + OldGuid + ".cfg");
                }

                string oldDir = Path.Combine(Paths.ConfigPath, OldSaveFolder);
                string newDir = Path.Combine(Paths.ConfigPath, SaveFolder);
                // Runs only while the new folder is missing. Once it exists the copy is never
                // tried again, even if an earlier copy stopped partway.
                if (!Directory.Exists(newDir) && Directory.Exists(oldDir))
                {
                    Directory.CreateDirectory(newDir);
                    int n = 0;
                    foreach (string f in Directory.GetFiles(oldDir, "*.json"))
                    {
                        File.Copy(f, Path.Combine(newDir, Path.GetFileName(f)));
                        n++;
                    }
                    Log.LogInfo("Copied " + n + " saved goal list(s) from config\\" + OldSaveFolder);
                }
            }
            catch (Exception e) { Log.LogWarning("Could not copy the old Loot Goals settings/goals: " + e.Message); }
        }

        void Awake()
        {
            // Log is set first because MigrateFromOldName and LoadDrops both write to it.
            Log = Logger;
            Instance = this;
            // Must run before the Config.Bind calls so they read the copied settings rather than
            // the defaults.
            MigrateFromOldName();

            OpenKey = Config.Bind("Controls", "OpenKey", Key.F9,
                "Opens/closes the Where's My Loot?!?! window. Only works while the inventory is open.");
            CountEquipped = Config.Bind("General", "CountEquipped", true,
                "Count items in equipped slots as owned too (this is what the game's own crafting does). " +
                "Off: only the backpack grid counts.");
            CountStash = Config.Bind("General", "CountStash", true,
                "Count items in your stashes (the church stash and weapon racks) as owned too. " +
                "Works during runs as well (it reads the saved stash).");
            WindowX = Config.Bind("Window", "X", -40f, "Window position (set by dragging its header).");
            WindowY = Config.Bind("Window", "Y", 0f, "Window position (set by dragging its header).");
            Opacity = Config.Bind("Window", "Opacity", 0.9f, new ConfigDescription(
                "How solid the window background is: 1 = fully opaque, 0.5 = half see-through. " +
                "Read again each time the window opens, so you can change it while the game runs.",
                new AcceptableValueRange<float>(0.5f, 1f)));

            // Falls back to the plugins root when the assembly location has no directory part.
            string pluginDir = Path.GetDirectoryName(Info.Location) ?? Paths.PluginPath;
            DropData drops = LoadDrops(Path.Combine(pluginDir, "drop_sources.json"));

            Model = new GoalsModel(Path.Combine(Paths.ConfigPath, SaveFolder), drops);

            if (Chainloader.PluginInfos.ContainsKey(OldGuid))
                Log.LogWarning("The old \"Loot Goals\" plugin is installed too (plugins\\loot_goals). " +
                               "Remove it, or both windows open on F9.");

            // Suppress game keys while typing; touches only InventoryUI.Update, high priority.
            harmony = new Harmony(Guid);
            try
            {
                harmony.Patch(AccessTools.Method(typeof(InventoryUI), "Update"),
                    prefix: new HarmonyMethod(typeof(Plugin), nameof(InventoryUpdatePrefix)) { priority = Priority.First });
            }
            catch (Exception e) { Log.LogWarning("Could not patch InventoryUI.Update; typing in the search box may also trigger game keys. " + e.Message); }

            Log.LogInfo(Name + " " + Version + " loaded. Press " + OpenKey.Value + " with the inventory open.");
        }

        static DropData LoadDrops(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    var d = DropData.Parse(File.ReadAllText(path));
                    Log.LogInfo("Drop data: " + d.Areas.Count + " areas from " + path);
                    return d;
                }
                Log.LogWarning(path + " is missing: best areas can't be shown. Rebuild it with `SulfurExtract droptable`.");
            }
            catch (Exception e) { Log.LogError("Could not read " + path + ": " + e.Message); }
            // A missing or unreadable drop file gives DropData.Empty, so the model never gets a
            // null.
            return DropData.Empty;
        }

        // Skip InventoryUI.Update entirely while typing so it reads no game keys.
        static bool InventoryUpdatePrefix() => !BlockGameKeys;

        void Update()
        {
            // Close also releases the key block, so an error here can't leave the game's keyboard
            // maps disabled.
            try { Tick(); }
            catch (Exception e) { Log.LogError("Where's My Loot: " + e); Close(); } // never take the UI down with us
        }

        void Tick()
        {
            Keyboard kb = Keyboard.current;

            // ---- window handling --------------------------------------------
            if (window != null && window.IsOpen)
            {
                bool typing = window.IsTyping;
                // Called every frame so the block follows focus as the search box gains or loses
                // it.
                SetKeyBlock(typing);

                bool escape = kb != null && kb.escapeKey.wasPressedThisFrame;
                bool open = kb != null && OpenKey.Value != Key.None
                                       && kb[OpenKey.Value].wasPressedThisFrame;

                // Close when the player goes back to the game (Escape / toggle key),
                // or when the inventory itself got closed underneath us. A press
                // while typing, or in the frame after, doesn't count.
                bool inventoryGone = !GameBridge.InventoryOpen || GameBridge.Slot != Model.Slot;
                // A change of character slot while the window is open also closes it, so one
                // slot's list is never shown over another.
                if (inventoryGone) Close();
                else if (!typing && !typingLastFrame && (escape || open)) Close();
                else window.Tick();

                typingLastFrame = typing;
                return;
            }
            // Releases any block left over once the window is no longer open.
            SetKeyBlock(false);

            // ---- open on the toggle key --------------------------------------
            if (kb == null || OpenKey.Value == Key.None || !kb[OpenKey.Value].wasPressedThisFrame)
                return;
            // Opening is refused while an item is being dragged.
            if (!GameBridge.InventoryOpen || GameBridge.DraggingItem)
                return;

            Open();
        }

        void Open()
        {
            // Reloading here is what lets Opacity and the window position be edited in the .cfg
            // while the game runs.
            try { Config.Reload(); }
            catch (Exception e) { Log.LogWarning("Could not reload the config: " + e.Message); }

            // EnsureSlot must come first: it can replace Book, and RefreshGameData normalizes
            // whichever Book is current.
            Model.EnsureSlot(GameBridge.Slot);
            Model.RefreshGameData();
            // The window is built once and reused on every later open.
            if (window == null) window = new GoalsWindow(this) { RequestClose = Close };
            window.Show();
            // Clears a typing flag left over from the last session, so the first Escape or toggle
            // press after opening is not ignored.
            typingLastFrame = false;
        }

        void Close()
        {
            // Keys are unblocked before Hide and Save, so game input returns even if one of those
            // throws.
            SetKeyBlock(false);
            window?.Hide();
            Model?.Save();
        }

        // While the window is up and the search box has focus, stop the game's own
        // keys: the keyboard action maps are disabled, and InventoryUpdatePrefix
        // skips InventoryUI.Update. Unblocking re-enables only the maps we disabled.
        void SetKeyBlock(bool block)
        {
            // The early return stops a repeated block from disabling the same maps twice and
            // recording them twice in blockedMaps.
            if (block == BlockGameKeys) return;
            BlockGameKeys = block;

            if (block)
            {
                foreach (InputActionMap map in GameBridge.KeyboardMaps())
                {
                    // Only maps enabled at this moment are disabled and recorded. Unblocking
                    // therefore never turns on a map the game had switched off itself.
                    if (map != null && map.enabled)
                    {
                        map.Disable();
                        blockedMaps.Add(map);
                    }
                }
            }
            else
            {
                foreach (InputActionMap map in blockedMaps)
                    if (map != null && !map.enabled) map.Enable();
                blockedMaps.Clear();
            }
        }

        void OnDestroy()
        {
            // Close saves the current slot's goals before the plugin goes away.
            Close();
            window?.Dispose();
            harmony?.UnpatchSelf();
            // Instance is cleared only if it still points to this plugin.
            if (Instance == this) Instance = null;
        }
    }
}
