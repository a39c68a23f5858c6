/*
 * Builds a lookup from item keys to the stations that produce them, and supplies theme colors,
 * sprites and fonts for the add-on's UI. Rebuild clears both maps and then walks every enabled
 * recipe plus every cooking-station, smelter and fermenter conversion found on ZNetScene prefabs.
 * Each output is recorded under its shared item name and its prefab name. While keys are resolved,
 * a display name is cached for each station. For, Name and Allows read those maps, so they return
 * only Unknown or fallback names until Rebuild has run. AddonTheme asks the SeneaL theme API on
 * every access and uses built-in values when no theme is available.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using Senea = SeneaL.API.Api;

namespace SoltaTor
{
    public static class CraftingStations
    {
        /// <summary>
        /// Hands is the key for recipes with no required station. Unknown is returned for items
        /// with no mapped station and for stations with no usable name.
        /// </summary>
        public const string Hands = "@hands", Unknown = "@unknown";
        /// <summary>
        /// Item key to the set of station keys that produce it. Ordinal comparison makes keys match
        /// only exactly.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> outputs = new(System.StringComparer.Ordinal);
        /// <summary>
        /// Display name for each station key, filled as a side effect of Station. A later write for
        /// the same key overwrites the earlier one.
        /// </summary>
        private static readonly Dictionary<string, string> names = new(System.StringComparer.Ordinal);

        public static void Reset() { outputs.Clear(); names.Clear(); }

        public static void Rebuild()
        {
            Reset();
            // Recipes map their output item, but conversions map only their 'to' item, so a
            // conversion's input gets no station from this.
            Walk((recipe, station) => Add(recipe.m_item, station), (source, station, from, to) => Add(to, station));
        }

        /// <summary>
        /// Walks every enabled recipe and every conversion of the cooking stations, smelters and
        /// fermenters among the scene's prefabs, each with its station key.
        /// </summary>
        internal static void Walk(System.Action<Recipe, string> recipes, System.Action<RecipeSource, string, ItemDrop, ItemDrop> conversions)
        {
            var db = ObjectDB.instance;
            if (db && db.m_recipes != null) foreach (var recipe in db.m_recipes)
            {
                if (!recipe || !recipe.m_enabled || !recipe.m_item) continue;
                // A null station from GetRequiredStation(1) sends the recipe to the Hands key.
                var station = recipe.GetRequiredStation(1);
                recipes(recipe, station ? Station(station.m_name, station.gameObject) : Hands);
            }

            var scene = ZNetScene.instance;
            // Recipes are already reported at this point, so a missing scene drops only the
            // conversions.
            if (!scene || scene.m_prefabs == null) return;
            foreach (var prefab in scene.m_prefabs)
            {
                if (!prefab) continue;
                // The three components are checked independently, so a prefab carrying more than
                // one reports conversions under each source.
                var cooking = prefab.GetComponent<CookingStation>();
                if (cooking && cooking.m_conversion != null)
                    foreach (var conversion in cooking.m_conversion)
                        if (conversion != null) conversions(RecipeSource.CookingStation, Station(cooking.m_name, prefab), conversion.m_from, conversion.m_to);
                var smelter = prefab.GetComponent<Smelter>();
                if (smelter && smelter.m_conversion != null)
                    foreach (var conversion in smelter.m_conversion)
                        if (conversion != null) conversions(RecipeSource.Smelter, Station(smelter.m_name, prefab), conversion.m_from, conversion.m_to);
                var fermenter = prefab.GetComponent<Fermenter>();
                if (fermenter && fermenter.m_conversion != null)
                    foreach (var conversion in fermenter.m_conversion)
                        if (conversion != null) conversions(RecipeSource.Fermenter, Station(fermenter.m_name, prefab), conversion.m_from, conversion.m_to);
            }
        }

        private static string Station(string key, GameObject prefab)
        {
            if (string.IsNullOrEmpty(key)) key = prefab ? prefab.GetComponent<Piece>()?.m_name : null;
            if (string.IsNullOrEmpty(key))
            {
                if (!prefab || string.IsNullOrEmpty(prefab.name)) return Unknown;
                key = "@prefab:" + prefab.name; names[key] = prefab.name;
            }
            else names[key] = TargetCatalog.Localize(key);
            return key;
        }

        private static void Add(ItemDrop item, string station)
        {
            // Items without a shared name are skipped entirely, so such an item is not recorded
            // under its prefab name either.
            var itemName = item && item.m_itemData?.m_shared != null ? item.m_itemData.m_shared.m_name : null;
            if (string.IsNullOrEmpty(itemName)) return;
            Add(itemName, station);
            if (item.gameObject && !string.IsNullOrEmpty(item.gameObject.name)) Add(item.gameObject.name, station);
        }
        private static void Add(string key, string station)
        {
            // The set is created on first sight of a key and filled right away, so no stored set
            // is empty. HashSet ignores a station added twice.
            if (!outputs.TryGetValue(key, out var stations)) outputs[key] = stations = new(System.StringComparer.Ordinal);
            stations.Add(station);
        }
        /// <summary>
        /// Sorts stations by display name in the current culture and breaks ties by raw key
        /// ordinally. An empty or unmapped key yields just Unknown, so the result is never empty.
        /// </summary>
        public static string[] For(string key) => !string.IsNullOrEmpty(key) && outputs.TryGetValue(key, out var stations)
            ? stations.OrderBy(Name, System.StringComparer.CurrentCulture).ThenBy(value => value, System.StringComparer.Ordinal).ToArray()
            : new[] { Unknown };
        /// <summary>
        /// Hands and Unknown have fixed labels, in Korean or English according to Progress.Korean,
        /// and an empty key is the all-stations label. Other keys use the name cached by Station,
        /// else TargetCatalog.Localize.
        /// </summary>
        public static string Name(string key) =>
            string.IsNullOrEmpty(key) ? Progress.Korean ? "전체 제작대" : "All stations" :
            key == Hands ? Progress.Korean ? "맨손 제작" : "Hand crafting" :
            key == Unknown ? Progress.Korean ? "제작법 미확인" : "Unmapped recipe" :
            names.TryGetValue(key, out var name) ? name : TargetCatalog.Localize(key);
        public static string Describe(IEnumerable<string> stations) => string.Join(" · ", stations.Select(Name).ToArray());

        public static bool Allows(TargetKind kind, string[] stations, string selected)
        {
            if (string.IsNullOrEmpty(selected)) return true;
            return kind == TargetKind.Craft && stations != null && System.Array.IndexOf(stations, selected) >= 0;
        }
    }

    public static class AddonTheme
    {
        /// <summary>
        /// Uses the theme color only when the "theme" feature is present and TryColor succeeds;
        /// otherwise returns the given RGB fallback.
        /// </summary>
        private static Color Color(SeneaL.API.ThemeColor key, Color fallback)
        {
            Color value = default;
            return Senea.Has("theme") && SeneaL.API.Themes.TryColor(key, ref value) ? value : fallback;
        }
        public static Color Warning => Color(SeneaL.API.ThemeColor.Warning, new(0.95f, 0.77f, 0.42f));
        public static Color Good => Color(SeneaL.API.ThemeColor.Good, new(0.62f, 0.86f, 0.58f));
        public static Color Text => Color(SeneaL.API.ThemeColor.Text, new(0.88f, 0.84f, 0.74f));
        public static Color Muted => Color(SeneaL.API.ThemeColor.Muted, new(0.57f, 0.55f, 0.50f));
        /// <summary>
        /// The Unity truthiness check makes a destroyed or missing theme sprite fall back as well.
        /// </summary>
        public static Sprite Sprite(SeneaL.API.ThemePart part, Sprite fallback) { var value = Senea.Has("theme") ? SeneaL.API.Themes.Sprite(part) : null; return value ? value : fallback; }
        public static void Font(TMPro.TMP_Text text)
        {
            // Without a theme, or when the theme font is null, the text keeps its current font.
            if (!Senea.Has("theme")) return;
            var font = SeneaL.API.Themes.Font(SeneaL.API.ThemeFont.Main);
            if (font) text.font = font;
        }
    }
}
