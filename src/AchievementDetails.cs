/*
 * Turns a game achievement into one progress target per requirement, maps each target to a display
 * name, icon and biome mask, and lets an achievements panel open a custom details window in place
 * of the default one. AchievementData.Read builds the targets and refreshes each against the
 * player's stats. TargetCatalog.Resolve looks targets up in dictionaries that Sync rebuilds only
 * when the object database, scene, zone system, language or recipe count changes.
 * AchievementDetails needs Prepare before Capture: Capture stores per-panel context that Open
 * reads, and Tick disposes an invalid window and resets the catalogs. Any exception in these hooks
 * sets a failed flag, which keeps the default behaviour until Reset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static SeneaLUI.Components.Ui;

namespace SoltaTor
{
    /// <summary>
    /// Kind decides which stats dictionary Refresh reads and which catalog Resolve searches; Read
    /// never produces Unknown.
    /// </summary>
    public enum TargetKind { Unknown, Stat, Enemy, Food, Craft, Pickup, Pickable, Build, Command, WorldKey, World, Achievement }

    // An unavailable profile remains absent rather than becoming falsely
    // complete at zero.
    public sealed class AchievementTarget
    {
        public TargetKind Kind;
        public string Key;
        public PlayerStatType Stat;
        /// <summary>
        /// For Enemy targets this is an index into the stats' enemy dictionary array, range-checked
        /// in Refresh.
        /// </summary>
        public int Modifier;
        public float Required;
        public float Current;
        /// <summary>
        /// True only when the source dictionary actually held an entry for Key, so a missing entry
        /// can be told apart from a recorded zero.
        /// </summary>
        public bool Recorded;
        public bool Available;
        public bool Complete;
        public RequirementOperator Comparison;
        /// <summary>
        /// Set only for Achievement targets; Refresh treats a destroyed or null dependency as
        /// unavailable.
        /// </summary>
        public Achievement Dependency;

        /// <summary>
        /// Values are rounded to two decimals with trailing zeros dropped, e.g. Current 3.5 and
        /// Required 10 give "3.5 / 10"; an unavailable target shows a dash instead of its current
        /// value.
        /// </summary>
        public string ProgressText =>
            (Available ? Current.ToString("0.##", CultureInfo.CurrentCulture) : "—") + " / " + Required.ToString("0.##", CultureInfo.CurrentCulture);

        /// <summary>
        /// Resets the results first so a failed lookup can't leave stale progress from an earlier
        /// call, then reads the value for this kind.
        /// </summary>
        public void Refresh(PlayerProfile.PlayerStats stats)
        {
            Current = 0f; Recorded = false; Available = stats != null;
            if (Kind == TargetKind.Achievement)
            {
                // Uses Unity's object truth test, so a destroyed dependency counts as absent, like
                // a null one.
                Available = Dependency;
                Recorded = Dependency;
                // Unlocked gives 1, which meets the Required of 1 with AtLeast that Read assigns
                // to dependencies.
                Current = Dependency && Dependency.m_unlocked ? 1f : 0f;
            }
            else if (stats != null && Kind == TargetKind.Stat)
            {
                Available = stats.m_stats != null;
                // On a miss TryGetValue leaves Current at 0 and Recorded false.
                Recorded = Available && stats.m_stats.TryGetValue(Stat, out Current);
            }
            else if (stats != null)
            {
                Dictionary<string, float> values = null;
                switch (Kind)
                {
                    // An out-of-range modifier leaves values null, so the target becomes
                    // unavailable instead of throwing.
                    case TargetKind.Enemy: if (stats.m_enemyStats != null && Modifier >= 0 && Modifier < stats.m_enemyStats.Length) values = stats.m_enemyStats[Modifier]; break;
                    case TargetKind.Food: values = stats.m_foodEatenStats; break;
                    case TargetKind.Craft: values = stats.m_itemCraftStats; break;
                    case TargetKind.Pickup: values = stats.m_itemPickupStats; break;
                    case TargetKind.Pickable: values = stats.m_pickableStats; break;
                    case TargetKind.Build: values = stats.m_piecesPlacedStats; break;
                    case TargetKind.Command: values = stats.m_knownCommands; break;
                    case TargetKind.WorldKey: values = stats.m_knownWorldKeys; break;
                    case TargetKind.World: values = stats.m_knownWorlds; break;
                }
                Available = values != null;
                // An empty key is never looked up and counts as unrecorded.
                Recorded = values != null && !string.IsNullOrEmpty(Key) && values.TryGetValue(Key, out Current);
            }
            Complete = Available && ProgressFilters.GoalMet(Recorded, Current, Required, Comparison);
        }
    }

    public static class AchievementData
    {
        /// <summary>
        /// A null achievement yields an empty list. Targets come out in a fixed order: stats,
        /// enemies, the dictionary kinds in the order below, then other achievements. Every target
        /// is refreshed once against the given stats; with null stats every non-achievement target
        /// stays unavailable.
        /// </summary>
        public static List<AchievementTarget> Read(Achievement achievement, PlayerProfile.PlayerStats stats)
        {
            var result = new List<AchievementTarget>();
            if (!achievement) return result;
            if (achievement.m_statTrigger != null)
                foreach (Achievement.PlayerStatRequirement requirement in achievement.m_statTrigger)
                    result.Add(new AchievementTarget { Kind = TargetKind.Stat, Key = requirement.m_stat.ToString(), Stat = requirement.m_stat, Required = requirement.m_amountAboveEquals, Comparison = RequirementOperator.AtLeast });
            if (achievement.m_enemyStatsTriggers != null)
                foreach (Achievement.EnemyStatRequirement requirement in achievement.m_enemyStatsTriggers) result.Add(new AchievementTarget { Kind = TargetKind.Enemy, Key = requirement.m_stat, Required = requirement.m_amount, Comparison = requirement.m_operator, Modifier = (int)requirement.m_modifier });
            Add(result, achievement.m_foodEatenTriggers, TargetKind.Food);
            Add(result, achievement.m_itemCraftTriggers, TargetKind.Craft);
            Add(result, achievement.m_itemPickupTriggers, TargetKind.Pickup);
            Add(result, achievement.m_pickableTriggers, TargetKind.Pickable);
            Add(result, achievement.m_piecePlacedTriggers, TargetKind.Build);
            Add(result, achievement.m_knownCommandsTriggers, TargetKind.Command);
            Add(result, achievement.m_knownWorldKeysTriggers, TargetKind.WorldKey);
            Add(result, achievement.m_knownWorldTriggers, TargetKind.World);
            if (achievement.m_otherAchievementTriggers != null)
                foreach (Achievement other in achievement.m_otherAchievementTriggers) if (other) result.Add(new AchievementTarget { Kind = TargetKind.Achievement, Key = other.m_id, Dependency = other, Required = 1f, Comparison = RequirementOperator.AtLeast });
            foreach (AchievementTarget target in result) target.Refresh(stats);
            return result;
        }

        private static void Add(List<AchievementTarget> result, List<Achievement.DictStatRequirement> values, TargetKind kind)
        {
            if (values == null) return;
            foreach (Achievement.DictStatRequirement requirement in values) result.Add(new AchievementTarget { Kind = kind, Key = requirement.m_stat, Required = requirement.m_amount, Comparison = requirement.m_operator });
        }

        /// <summary>
        /// Returns the enum name unless Korean text is selected; Unknown and Achievement both fall
        /// to the default label.
        /// </summary>
        public static string KindName(TargetKind kind)
        {
            if (!Progress.Korean) return kind.ToString();
            switch (kind)
            {
                case TargetKind.Stat: return "통계"; case TargetKind.Enemy: return "처치"; case TargetKind.Food: return "섭취";
                case TargetKind.Craft: return "제작"; case TargetKind.Pickup: return "획득"; case TargetKind.Pickable: return "채집·낚시";
                case TargetKind.Build: return "건설"; case TargetKind.Command: return "명령"; case TargetKind.WorldKey: return "월드 조건";
                case TargetKind.World: return "월드"; default: return "업적";
            }
        }
    }

    /// <summary>
    /// Catalog entries are shared instances stored under several keys, so changes to Biomes, Icon
    /// or IconRead show through every alias.
    /// </summary>
    public sealed class TargetInfo
    {
        public string Key, Name;
        public ItemDrop.ItemData Item;
        public Sprite Icon;
        public GameObject PreviewPrefab;
        public int Biomes;
        public HashSet<string> Trophies, Baits, CreaturePrefabs;
        public bool IconRead;
    }

    public static class TargetCatalog
    {
        /// <summary>
        /// Order matters: Classify maps recipe groups 0 to 6 onto the first seven entries,
        /// BiomeName maps the first nine to name keys, and BiomeText lists biomes in this order.
        /// </summary>
        public static readonly int[] Biomes = { 1, 8, 2, 4, 16, 512, 32, 64, 256, BiomeSupplement.NoFixed, Other, SpoilerPolicy.UnknownRegion };
        /// <summary>
        /// Fallback bit that Mask returns for targets with no biome, and that BiomeText shows when
        /// no other bit is set.
        /// </summary>
        public const int Other = 1048576;
        private static readonly Dictionary<string, TargetInfo> items = new Dictionary<string, TargetInfo>(StringComparer.Ordinal);
        private static readonly Dictionary<string, TargetInfo> creatures = new Dictionary<string, TargetInfo>(StringComparer.Ordinal);
        private static readonly Dictionary<string, TargetInfo> pieces = new Dictionary<string, TargetInfo>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by TargetInfo reference, so every alias of an item shares one recipe list.
        /// </summary>
        private static readonly Dictionary<TargetInfo, List<Recipe>> recipes = new Dictionary<TargetInfo, List<Recipe>>();
        /// <summary>
        /// Makes sure Classify works on each info only once per rebuild.
        /// </summary>
        private static readonly HashSet<TargetInfo> classified = new HashSet<TargetInfo>();
        /// <summary>
        /// Snapshot of the inputs from the last rebuild; Sync compares against these to decide
        /// whether to rebuild.
        /// </summary>
        private static ObjectDB database;
        private static ZNetScene scene;
        private static ZoneSystem world;
        private static string language;
        /// <summary>
        /// Reset sets this to -1, and a live recipe count is never negative, so the next Sync
        /// always rebuilds.
        /// </summary>
        private static int count;

        /// <summary>
        /// Falls back to the key without its leading '$' when localization is absent, returns the
        /// key unchanged, or returns the bracketed form; e.g. "$x" localized as "[x]" yields "x".
        /// </summary>
        public static string Localize(string key)
        {
            if (string.IsNullOrEmpty(key)) return Progress.Korean ? "이름 미등록" : "Unnamed";
            string text = Localization.instance?.Localize(key);
            return !string.IsNullOrEmpty(text) && text != key && text != "[" + key.TrimStart('$') + "]" ? text : key.TrimStart('$');
        }

        /// <summary>
        /// The special region values are checked first. Otherwise the value's position in Biomes
        /// picks a name key, e.g. 8 is at index 1 and becomes "$biome_blackforest". Values not
        /// among the first nine fall back to the enum name.
        /// </summary>
        public static string BiomeName(int biome)
        {
            if (biome == SpoilerPolicy.UnknownRegion) return Progress.Korean ? "미확인" : "Undiscovered";
            if (biome == Other || biome == 0) return Progress.Korean ? "기타·분류 없음" : "Other / unclassified";
            if (biome == BiomeSupplement.NoFixed) return Progress.Korean ? "소환·사육·설치" : "Summoned / bred / built";
            int index = Array.IndexOf(Biomes, biome);
            string[] keys = { "meadows", "blackforest", "swamp", "mountain", "plains", "mistlands", "ashlands", "deepnorth", "ocean" };
            return index >= 0 && index < keys.Length ? Localize("$biome_" + keys[index]) : Localize(((Heightmap.Biome)biome).ToString());
        }

        /// <summary>
        /// E.g. a mask with bits 1 and 8 lists the names for 1 and 8 in array order, joined by " ·
        /// ". The Other bit is never listed, and a mask with no listed bits yields the Other name.
        /// </summary>
        public static string BiomeText(int mask) { return string.Join(" · ", Biomes.Where(b => b != Other && (mask & b) != 0).Select(BiomeName).DefaultIfEmpty(BiomeName(Other)).ToArray()); }

        public static void Sync()
        {
            // These locals shadow the static fields, which are then reached through the class name
            // for comparison.
            ObjectDB database = ObjectDB.instance;
            ZNetScene scene = ZNetScene.instance;
            ZoneSystem world = ZoneSystem.instance;
            int count = database?.m_recipes?.Count ?? 0;
            string language = Localization.instance?.GetSelectedLanguage() + "/" + Progress.Korean;
            // Even without a rebuild, creature enrichment and trophy biomes are applied again, so
            // data that arrives later still reaches the cached entries.
            if (database == TargetCatalog.database && scene == TargetCatalog.scene && world == TargetCatalog.world && TargetCatalog.language == language && TargetCatalog.count == count) { CreatureCatalog.Enrich(creatures); TrophyBiomes.Apply(items, creatures.Values); return; }
            TargetCatalog.database = database;
            TargetCatalog.scene = scene;
            TargetCatalog.world = world;
            TargetCatalog.language = language;
            TargetCatalog.count = count;
            // A full rebuild discards every cached entry, including classification and fishing
            // data.
            items.Clear(); creatures.Clear(); pieces.Clear(); recipes.Clear(); classified.Clear();
            FishingCatalog.Reset();
            if (database?.m_items != null) foreach (GameObject prefab in database.m_items) if (prefab)
            {
                ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>()?.m_itemData;
                if (item?.m_shared != null && !string.IsNullOrEmpty(item.m_shared.m_name))
                {
                    // The first prefab with a given shared name defines the entry; later
                    // duplicates only add their prefab-name alias.
                    if (!items.TryGetValue(item.m_shared.m_name, out TargetInfo info)) items[item.m_shared.m_name] = info = new TargetInfo { Key = item.m_shared.m_name, Name = Localize(item.m_shared.m_name), Item = item };
                    // An alias never overwrites an existing key, so a prefab name that equals
                    // another item's shared name keeps the earlier entry.
                    if (!items.ContainsKey(prefab.name)) items[prefab.name] = info;
                }
            }
            if (scene?.m_prefabs != null) foreach (GameObject prefab in scene.m_prefabs) if (prefab)
            {
                // Every scene prefab is offered with biome 0; the spawner pass below adds biome
                // data.
                CreatureCatalog.Add(creatures, prefab, 0);
                Piece piece = prefab.GetComponent<Piece>();
                if (piece && !string.IsNullOrEmpty(piece.m_name))
                {
                    if (!pieces.ContainsKey(piece.m_name)) pieces[piece.m_name] = new TargetInfo { Key = piece.m_name, Name = Localize(piece.m_name), Icon = piece.m_icon };
                    if (!string.IsNullOrEmpty(prefab.name) && !pieces.ContainsKey(prefab.name)) pieces[prefab.name] = pieces[piece.m_name];
                }
            }
            // Only enabled spawners that are not dev-disabled add creatures, each tagged with the
            // spawner's biome.
            foreach (SpawnSystemList spawnSystem in Resources.FindObjectsOfTypeAll<SpawnSystemList>()) if (spawnSystem && spawnSystem.m_spawners != null) foreach (SpawnSystem.SpawnData spawner in spawnSystem.m_spawners) if (spawner?.m_prefab != null && spawner.m_enabled && !spawner.m_devDisabled) CreatureCatalog.Add(creatures, spawner.m_prefab, (int)spawner.m_biome);
            CreatureCatalog.Enrich(creatures);
            if (database?.m_recipes != null) foreach (Recipe recipe in database.m_recipes)
            {
                string item = recipe && recipe.m_item ? recipe.m_item.m_itemData?.m_shared?.m_name : null;
                // Recipes whose output isn't in the item catalog are dropped; the rest are grouped
                // per output for Classify.
                if (item != null && items.TryGetValue(item, out TargetInfo result)) { if (!recipes.TryGetValue(result, out List<Recipe> entries)) recipes[result] = entries = new List<Recipe>(); entries.Add(recipe); }
            }
            TrophyBiomes.Apply(items, creatures.Values);
        }

        /// <summary>
        /// Lookup order is the stored icon, then the item icon, then the achievement's icon, then
        /// its locked icon, else null. IconRead is set before GetIcon so an item whose icon throws
        /// or is empty is tried only once.
        /// </summary>
        public static Sprite IconFor(TargetInfo info, Achievement achievement)
        {
            if (info?.Icon) return info.Icon;
            if (info?.Item != null && !info.IconRead)
            {
                info.IconRead = true;
                try { info.Icon = info.Item.GetIcon(); }
                catch { }
                if (info.Icon) return info.Icon;
            }
            return achievement && achievement.m_icon ? achievement.m_icon : achievement ? achievement.m_iconLocked : null;
        }

        public static void Classify(TargetInfo info)
        {
            List<Recipe> entries;
            // Trophies, entries already classified and items with no recipe keep their current
            // biomes.
            if (info == null || info.Item?.m_shared?.m_itemType == ItemDrop.ItemData.ItemType.Trophy || !classified.Add(info) || !recipes.TryGetValue(info, out entries)) return;
            foreach (Recipe recipe in entries)
            {
                int group = SeneaLUI.Inv.Biomes.Of(recipe);
                // Groups outside 0 to 6 add nothing; the bits are OR-ed, so one item can gain
                // several biomes from different recipes.
                if (group >= 0 && group <= 6) info.Biomes |= Biomes[group];
            }
        }

        /// <summary>
        /// Stat and Achievement targets get a new info on each call. For Pickable and Pickup the
        /// fishing catalog is tried first. Enemy searches creatures, Build searches pieces,
        /// everything else searches items. A miss yields an uncached info, with biomes from
        /// BiomeSupplement only for enemies. Passing classify false skips recipe classification.
        /// </summary>
        public static TargetInfo Resolve(AchievementTarget entry, bool classify = true)
        {
            if (entry.Kind == TargetKind.Stat) return new TargetInfo { Key = entry.Key, Name = Localize("$stat_" + entry.Key) };
            if (entry.Kind == TargetKind.Achievement && entry.Dependency != null) return new TargetInfo { Key = entry.Key, Name = Localize(entry.Dependency.m_name), Icon = entry.Dependency.m_icon };
            if (entry.Kind == TargetKind.Pickable || entry.Kind == TargetKind.Pickup)
            {
                TargetInfo source = FishingCatalog.Resolve(entry.Key);
                if (source != null) return source;
            }
            var values = entry.Kind == TargetKind.Enemy ? creatures : entry.Kind == TargetKind.Build ? pieces : items;
            TargetInfo info;
            if (!string.IsNullOrEmpty(entry.Key) && values.TryGetValue(entry.Key, out info))
            {
                if (classify) Classify(info);
                return info;
            }
            return new TargetInfo { Key = entry.Key, Name = Localize(entry.Key), Biomes = entry.Kind == TargetKind.Enemy ? BiomeSupplement.For(null, entry.Key) : 0 };
        }

        public static int Mask(TargetInfo info) { return info.Biomes != 0 ? info.Biomes : Other; }

        /// <summary>
        /// Returns at most 16 prefab names in ordinal order. Enemies use the entry's own creature
        /// prefabs; trophy pickups collect, without duplicates, the prefabs of every creature whose
        /// trophy set contains the goal key, the info key or the item's shared name. Any other case
        /// returns an empty array.
        /// </summary>
        public static string[] LocationPrefabs(AchievementTarget goal, TargetInfo info)
        {
            if (goal == null || info == null) return Array.Empty<string>();
            if (goal.Kind == TargetKind.Enemy) return info.CreaturePrefabs?.OrderBy(value => value, StringComparer.Ordinal).Take(16).ToArray() ?? Array.Empty<string>();
            if (goal.Kind != TargetKind.Pickup || info.Item?.m_shared?.m_itemType != ItemDrop.ItemData.ItemType.Trophy) return Array.Empty<string>();
            return creatures.Values.Where(creature => creature.Trophies != null && (creature.Trophies.Contains(goal.Key) || creature.Trophies.Contains(info.Key) || creature.Trophies.Contains(info.Item.m_shared.m_name)) && creature.CreaturePrefabs != null).SelectMany(creature => creature.CreaturePrefabs).Distinct(StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal).Take(16).ToArray();
        }

        /// <summary>
        /// Also clears creature previews, and count -1 forces the next Sync to rebuild.
        /// </summary>
        public static void Reset()
        {
            CreaturePreviews.Clear();
            items.Clear(); creatures.Clear(); pieces.Clear(); recipes.Clear(); classified.Clear();
            FishingCatalog.Reset();
            database = null; scene = null; world = null; language = null; count = -1;
        }
    }

    public static class AchievementDetails
    {
        /// <summary>
        /// Replaceable switch checked by Open and PreviewActive; returning false leaves the default
        /// behaviour in place.
        /// </summary>
        public static Func<bool> Enabled = () => true;
        public static Action<string> Timing = _ => { };
        /// <summary>
        /// Keyed by the achievements panel, so context entries vanish together with their panel.
        /// </summary>
        private static ConditionalWeakTable<AchievementsGui, Context> contexts = new ConditionalWeakTable<AchievementsGui, Context>();
        private static FieldInfo nativeDialog;
        private static FieldInfo nativeGui;
        private static FieldInfo nativeApplied;
        private static DetailsWindow window;
        private static bool failed;
        /// <summary>
        /// True only while the hooks are healthy, switched on, and showing an open, valid window.
        /// </summary>
        public static bool PreviewActive { get { return !failed && Enabled() && window != null && window.Opened && window.Valid; } }

        private sealed class Context
        {
            public Transform Parent;
            public bool Active;
        }

        /// <summary>
        /// Binds three private instance fields of the given window type and throws if any is
        /// missing, static or of an unexpected type, so the bindings fail at setup instead of in a
        /// later hook.
        /// </summary>
        public static void Prepare(Type type)
        {
            nativeDialog = AccessTools.Field(type, "_dlg");
            nativeGui = AccessTools.Field(type, "_gui");
            nativeApplied = AccessTools.Field(type, "_applied");
            if (nativeDialog?.FieldType != typeof(SeneaLUI.Components.Dialog) || nativeDialog.IsStatic || nativeGui?.FieldType != typeof(InventoryGui) || nativeGui.IsStatic || nativeApplied?.FieldType != typeof(bool) || nativeApplied.IsStatic) throw new NotSupportedException("SeneaL achievement window bindings changed.");
        }

        public static void Capture(object __instance)
        {
            if (failed) return;
            try
            {
                InventoryGui gui = (InventoryGui)nativeGui.GetValue(__instance);
                SeneaLUI.Components.Dialog dialog = (SeneaLUI.Components.Dialog)nativeDialog.GetValue(__instance);
                if (!gui || dialog?.Root == null) return;
                // Keyed by the inventory's achievements panel, which is the instance that Open and
                // Closing later receive.
                Context context = contexts.GetValue(gui.m_achievementsPanel, _ => new Context());
                context.Parent = dialog.Root.parent;
                context.Active = (bool)nativeApplied.GetValue(__instance);
            }
            catch (Exception error) { Fail(error); }
        }

        /// <summary>
        /// As a prefix hook it returns true to let the default handler run and false after showing
        /// the custom window. It defers to the default whenever hooks have failed or are switched
        /// off, the achievement is missing, the second flag is false, no stats exist, or Capture
        /// has not recorded an active context with a live parent.
        /// </summary>
        public static bool Open(AchievementsGui __instance, Achievement __0, bool __1)
        {
            if (failed || !Enabled() || !__0 || !__1 || Progress.CurrentStats() == null || !contexts.TryGetValue(__instance, out Context context) || !context.Active || !context.Parent) return true;
            try
            {
                // The window belongs to one panel; a different panel gets a fresh window built
                // under its own parent.
                if (window != null && window.Owner != __instance) { window.Dispose(); window = null; }
                if (window == null) window = new DetailsWindow(__instance, context.Parent);
                window.Open(__0);
                return false;
            }
            catch (Exception error) { Fail(error); return true; }
        }

        public static void Closing(AchievementsGui __instance) { if (window?.Owner == __instance) window.Close(); }
        /// <summary>
        /// Returns false, blocking the default navigation, only while this panel's window is open.
        /// </summary>
        public static bool Navigate(AchievementsGui __instance) { return window?.Owner != __instance || !window.Opened; }

        public static void Tick()
        {
            if (failed || window == null) return;
            try
            {
                // Once the window is no longer valid, the catalogs and filters are reset too, so
                // the next open rebuilds them.
                if (!window.Valid) { window.Dispose(); window = null; TargetCatalog.Reset(); CraftingStations.Reset(); BuildingFilters.Reset(); return; }
                window.Tick();
            }
            catch (Exception error) { Fail(error); }
        }

        internal static void Fail(Exception error)
        {
            failed = true;
            window?.Dispose();
            window = null;
            // The inner exception is preferred because reflection calls wrap the real error.
            Progress.Warning("SeneaL achievement details disabled: " + (error.InnerException ?? error).Message);
        }

        /// <summary>
        /// Also clears the failed flag and replaces the context table, so the hooks can run again
        /// after an earlier failure.
        /// </summary>
        public static void Reset()
        {
            window?.Dispose();
            window = null;
            contexts = new ConditionalWeakTable<AchievementsGui, Context>();
            failed = false;
            TargetCatalog.Reset();
            CraftingStations.Reset();
            BuildingFilters.Reset();
        }
    }
}
