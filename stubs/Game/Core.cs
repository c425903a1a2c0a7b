// Stand-in for the game's own core types (PerfectRandom.Sulfur.Core and .Gameplay.Input): the
// singletons, item ids, the loaded save with its stashes, and the player's input maps. They hold
// real state that the host fills in (see AsyncAssetLoading.Load).
using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Gameplay.Input;
using UnityEngine;

namespace PerfectRandom.Sulfur.Core
{
    public static class StaticInstance<T> where T : class
    {
        public static T Instance { get; set; }
    }

    public enum SlotType { None, Weapon, Head, Body, Accessory, Hands, Feet, Tool, Neck }

    public readonly struct ItemId : IEquatable<ItemId>
    {
        private readonly int value;

        public ItemId(int value) { this.value = value; }

        public bool IsValid => value > 0;

        public bool Equals(ItemId other) => value == other.value;
        public override bool Equals(object obj) => obj is ItemId other && Equals(other);
        public override int GetHashCode() => value;
        public static bool operator ==(ItemId a, ItemId b) => a.Equals(b);
        public static bool operator !=(ItemId a, ItemId b) => !a.Equals(b);
    }

    public sealed class LootManager
    {
        // One colour per quality; the plain one is white.
        private static readonly Color[] Colors =
        {
            Color.white, new Color(0.40f, 0.80f, 0.35f), new Color(0.30f, 0.55f, 1f),
            new Color(0.70f, 0.35f, 0.95f), new Color(1f, 0.60f, 0.15f),
        };

        public Color GetQualityColor(ItemQuality quality) => Colors[(int)quality];
    }

    public sealed class GameManager
    {
        public PlayerInputActions InputActions { get; } = new PlayerInputActions();
    }

    /// <summary>One saved inventory entry: an item by id, and whether it sits in an equipped slot.</summary>
    public sealed class InventoryData
    {
        public ItemId id;
        public bool equipped;
    }

    public sealed class SavedInventory
    {
        public List<InventoryData> list = new List<InventoryData>();
    }

    public sealed class SulfurSaveState
    {
        /// <summary>The loaded save; null on the title screen.</summary>
        public static SulfurSaveState active;

        public int slotIndex;
        /// <summary>Saved stashes by name: "Stash" and "Stash_&lt;id&gt;".</summary>
        public Dictionary<string, SavedInventory> STASH = new Dictionary<string, SavedInventory>();
    }
}

namespace PerfectRandom.Sulfur.Gameplay.Input
{
    using UnityEngine.InputSystem;

    public sealed class PlayerInputActions
    {
        public sealed class Actions
        {
            private readonly InputActionMap map = new InputActionMap();

            public InputActionMap Get() => map;
        }

        public Actions Inventory { get; } = new Actions();
        public Actions OnFoot { get; } = new Actions();
        public Actions FKeys { get; } = new Actions();
    }
}
