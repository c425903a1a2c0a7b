using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using WheresMyLoot.Unity;

namespace WheresMyLoot.Example
{
    /// <summary>
    /// The host's part, which BepInEx, Unity and the game do in the real game: load the game data,
    /// create Plugin as the chainloader does, and run one frame after each of a player's actions.
    /// </summary>
    public sealed class Host : IDisposable
    {
        private readonly GameObject manager;

        /// <param name="folder">BepInEx/config and BepInEx/plugins are made under it.</param>
        /// <param name="alsoLoaded">GUIDs of other plug-ins that the chainloader has loaded.</param>
        public Host(string folder, string gameJson, params string[] alsoLoaded)
        {
            Paths.ConfigPath = Path.Combine(folder, "BepInEx", "config");
            Paths.PluginPath = Path.Combine(folder, "BepInEx", "plugins");
            AsyncAssetLoading.Load(File.ReadAllText(gameJson));
            if (EventSystem.current == null) EventSystem.current = new GameObject("EventSystem").AddComponent<EventSystem>();

            Chainloader.PluginInfos.Clear();
            foreach (string guid in alsoLoaded) Chainloader.PluginInfos[guid] = new PluginInfo();
            manager = new GameObject("BepInEx_Manager");
            Plugin = manager.AddComponent<Plugin>();
            Chainloader.PluginInfos[Plugin.Guid] = Plugin.Info;
            PlayerLoop.RunFrame();
        }

        public Plugin Plugin { get; }

        /// <summary>The window's canvas, or null while the window is closed.</summary>
        public static GameObject Window => GameObject.Find("WheresMyLootCanvas");

        /// <summary>Carries out one action, then runs a frame. Returns what the action shows.</summary>
        public string Do(string line)
        {
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return "";
            string rest = string.Join(" ", words.Skip(1));
            InventoryUI inventory = StaticInstance<UIManager>.Instance.InventoryUI;
            string shown = "";
            switch (words[0])
            {
                case "inventory" when rest == "close":
                    inventory.Close();
                    break;
                case "inventory" when words.Length > 1 && words[1] == "open":
                    // A stash by its name in the save: "Stash" is the main one, "Stash_2" has the identifier "2".
                    inventory.Open(words.Length < 3 ? null : words[2] == "Stash" ? "" : words[2].Replace("Stash_", ""));
                    break;
                case "key":
                    Keyboard.current.Press(KeyOf(rest));
                    break;
                case "hold":
                    Keyboard.current.Hold(KeyOf(rest));
                    break;
                case "release":
                    Keyboard.current.Release(KeyOf(rest));
                    break;
                case "type":
                    TMP_InputField field = Window?.transform.GetComponentsInChildren<TMP_InputField>().FirstOrDefault();
                    if (field == null) return "The window is closed.\n";
                    // As a click on the box would: focus first, then the typed text.
                    field.ActivateInputField();
                    field.text = rest;
                    break;
                case "click":
                    bool counted = words.Length > 2 && int.TryParse(words[words.Length - 1], out _);
                    string label = counted ? string.Join(" ", words.Skip(1).Take(words.Length - 2)) : rest;
                    if (Window == null || !EventSystem.Click(Window, label, counted ? int.Parse(words[words.Length - 1]) : 1))
                        shown = "Nothing to click: " + label + "\n";
                    break;
                case "drag":
                    GameObject header = GameObject.Find("Header");
                    if (header == null) return "The window is closed.\n";
                    EventSystem.Drag(header, new Vector2(Number(words[1]), Number(words[2])));
                    break;
                case "give":
                    StaticInstance<UIManager>.Instance.PlayerBackpackGrid.Add(Item(words[1]), (int)Number(words[2]));
                    break;
                case "stash":
                    ItemGrid grid = inventory.GetStashItemGrid(inventory.CurrentStashIdentifier);
                    if (grid == null) return "No stash is open.\n";
                    grid.Add(Item(words[1]), (int)Number(words[2]));
                    break;
                case "slot":
                    SulfurSaveState.active.slotIndex = (int)Number(rest);
                    break;
                case "wait":
                    for (float t = PlayerLoop.FrameSeconds; t < Number(rest); t += PlayerLoop.FrameSeconds) PlayerLoop.RunFrame();
                    break;
                case "show":
                    shown = Show();
                    break;
                default:
                    return "Unknown command: " + words[0] + "\n";
            }
            PlayerLoop.RunFrame();
            return shown;
        }

        /// <summary>The window's position and background opacity, then what it shows.</summary>
        public static string Show()
        {
            if (Window == null) return "The window is closed.\n";
            var panel = (RectTransform)Window.transform.Find("Window");
            float opacity = panel.Find("Fill").GetComponent<Image>().color.a;
            return string.Format(CultureInfo.InvariantCulture, "Window at ({0}, {1}), opacity {2}\n",
                       panel.anchoredPosition.x, panel.anchoredPosition.y, opacity) + Canvas.Dump(Window);
        }

        /// <summary>The player leaves the game: the plug-in is destroyed.</summary>
        public void Dispose() => UnityEngine.Object.Destroy(manager);

        private static Key KeyOf(string name) => (Key)Enum.Parse(typeof(Key), name, true);

        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        private static ItemDefinition Item(string name) =>
            StaticInstance<AsyncAssetLoading>.Instance.itemDatabase.GetRawList().First(d => d.name == name);
    }
}
