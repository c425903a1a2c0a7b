// Stand-in for the game's inventory screen (PerfectRandom.Sulfur.Core.UI and .UI.Inventory):
// the backpack grid with the equipped slots, live stash grids, and the inventory's own Update,
// which does the game's key handling (Tab closes the inventory).
using System.Collections.Generic;
using System.Linq;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PerfectRandom.Sulfur.Core.UI
{
    public sealed class UIManager
    {
        public InventoryUI InventoryUI { get; set; }
        public ItemGrid PlayerBackpackGrid { get; set; }
    }
}

namespace PerfectRandom.Sulfur.Core.UI.Inventory
{
    public sealed class InventoryItem
    {
        public ItemDefinition itemDefinition;
    }

    public sealed class GridSlot
    {
        public InventoryItem ItemInSlot { get; internal set; }
    }

    public sealed class ItemGrid
    {
        private readonly List<InventoryItem> grid = new List<InventoryItem>();
        private readonly List<InventoryItem> equipped = new List<InventoryItem>();

        /// <summary>Puts n of an item into the grid (or the equipped slots); a negative n takes some out.</summary>
        public void Add(ItemDefinition def, int n, bool equip = false)
        {
            var list = equip ? equipped : grid;
            for (int i = 0; i < n; i++) list.Add(new InventoryItem { itemDefinition = def });
            for (int i = 0; i < -n; i++)
            {
                int at = list.FindLastIndex(x => x.itemDefinition == def);
                if (at >= 0) list.RemoveAt(at);
            }
        }

        /// <summary>The grid and the equipped slots together.</summary>
        public int ItemCount(ItemId id) => grid.Concat(equipped).Count(x => x.itemDefinition.id == id);

        public List<InventoryItem> AllItemsInGridOnly() => grid.ToList();

        public List<GridSlot> GetUsedSlots() => grid.Select(x => new GridSlot { ItemInSlot = x }).ToList();
    }

    public sealed class InventoryUI : MonoBehaviour
    {
        private readonly Dictionary<string, ItemGrid> openStashes = new Dictionary<string, ItemGrid>();

        public bool IsOpened { get; private set; }
        public InventoryItem draggingItem;
        public string CurrentStashIdentifier { get; private set; }

        /// <summary>Opens the inventory, at a stash when one is named: its grid is laid out from the save.</summary>
        public void Open(string stash = null)
        {
            IsOpened = true;
            CurrentStashIdentifier = stash;
            if (stash == null) return;
            var grid = new ItemGrid();
            var db = StaticInstance<AsyncAssetLoading>.Instance.itemDatabase;
            if (SulfurSaveState.active.STASH.TryGetValue(stash == "" ? "Stash" : "Stash_" + stash, out SavedInventory saved))
                foreach (InventoryData d in saved.list.Where(d => !d.equipped)) grid.Add(db[d.id], 1);
            openStashes[stash] = grid;
        }

        public void Close()
        {
            IsOpened = false;
            CurrentStashIdentifier = null;
            openStashes.Clear();
        }

        public ItemGrid GetStashItemGrid(string id) => id != null && openStashes.TryGetValue(id, out ItemGrid g) ? g : null;

        // The game's own keys while the inventory is open.
        private void Update()
        {
            if (IsOpened && Keyboard.current.tabKey.wasPressedThisFrame) Close();
        }
    }
}
