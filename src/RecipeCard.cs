using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SoltaTor
{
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
        /// Signature is internal and not set by the shown code.
        /// </summary>
        internal string Signature;
    }
}
