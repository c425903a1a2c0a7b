// Stand-in for the game's item and recipe data (PerfectRandom.Sulfur.Core.Items).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PerfectRandom.Sulfur.Core.Items
{
    public enum ItemQuality { Common, Uncommon, Rare, Epic, Legendary }

    public enum UseType { None, Consumable, Attachment, Scroll }

    public sealed class ItemDefinition
    {
        public string name;
        public string displayName;
        public string localizedName;
        public ItemId id;
        public bool deprecated;
        public bool allowed = true;
        public bool includedInEarlyAccess = true;
        /// <summary>Missing art: a blank placeholder.</summary>
        public Sprite artwork = new Sprite();
        public ItemQuality itemQuality;
        public SlotType slotType;
        public UseType useType;

        public string LocalizedDisplayName => localizedName ?? displayName;
        public bool AllowedInGame => allowed;
    }

    public sealed class ItemDatabase
    {
        private readonly List<ItemDefinition> items;

        public ItemDatabase(IEnumerable<ItemDefinition> items) { this.items = items.ToList(); }

        public List<ItemDefinition> GetRawList() => items;

        public ItemDefinition this[ItemId id] => items.FirstOrDefault(d => d.id == id);
    }

    public sealed class IngredientDefinition
    {
        public ItemId item;
        public int quantity;
    }

    public sealed class RecipeData
    {
        public string name;
        public bool canBeCrafted = true;
        public ItemId createsItem;
        public int quantityCreated = 1;
        public List<IngredientDefinition> itemsNeeded = new List<IngredientDefinition>();
        public bool learned;

        public bool IsLearned => learned;
    }

    public sealed class RecipeDatabase
    {
        private readonly RecipeData[] recipes;

        public RecipeDatabase(IEnumerable<RecipeData> recipes) { this.recipes = recipes.ToArray(); }

        public RecipeData[] GetRawList() => recipes;
    }
}
