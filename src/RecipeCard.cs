using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SoltaTor
{
    public enum RecipeSource { Recipe, CookingStation, Smelter, Fermenter }
    public sealed class RecipeMaterial { public ItemDrop.ItemData Item; public int Amount; }
    public sealed class RecipeCard
    {
        public RecipeSource Source;
        public string Station;
        public int StationLevel;
        public int OutputAmount;
        public bool AnyIngredient;
        public RecipeMaterial[] Materials;
        /// <summary>
        /// Set by RecipeCatalog; cards with one signature say the same thing and are kept once.
        /// </summary>
        internal string Signature;
    }
}
