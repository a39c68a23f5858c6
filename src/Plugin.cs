/*
 * Loads an add-on that shows food, crafting and kill history on top of the SeneaL UI plugin's
 * tooltips, crafting view, enemy HUD and achievement screens. Awake binds every setting into one
 * shared config file and hands closures over those entries to static feature classes. It then
 * enables each feature through a FeatureSession, passing a setup callback that receives a Harmony
 * instance, a reset callback and an optional tick callback. Progress turns the local player's stat
 * dictionaries into Done, Missing or Hidden states, using name sets cached by IsCraftable and
 * FoodEligibility. HintText renders those states as colored lines, and Bindings finds the exact
 * host methods to patch by reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using SeneaLUI.Components;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace SoltaTor;

/// <summary>
/// A hard dependency stops BepInEx from loading this plugin when the SeneaL UI plugin is absent.
/// The soft dependencies only order loading, so their presence is checked again at runtime.
/// </summary>
[BepInPlugin(Guid, "Achievement Hints SeneaL UI", "1.8.0")]
[BepInDependency(SeneaGuid, BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("seneaL.valheim.api", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(PreviewRenderer.JotunnGuid, BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "local.soltator";
    public const string SeneaGuid = "seneaL.valheim.ui";
    /// <summary>
    /// Null until Awake builds it. It goes back to null when any setup step throws or the plugin is
    /// destroyed, and Update checks for that.
    /// </summary>
    private FeatureSession features;

    /// <summary>
    /// The config actually in use: the shared file when Attach succeeds, otherwise the default
    /// plugin config.
    /// </summary>
    public ConfigFile Settings { get; private set; }

    private void Awake()
    {
        // Must run before any Bind call so that every entry is written to the same file.
        Settings = ConfigStorage.Attach(this, message => Logger.LogWarning(message));
        ConfigEntry<bool> food = Settings.Bind("Display", "FoodHistory", true, "음식 툴팁과 제작 상세에 섭취 완료/미섭취를 표시합니다. / Show food history.");
        ConfigEntry<bool> craft = Settings.Bind("Display", "CraftingHistory", true, "아이템 툴팁과 제작 상세에 제작 완료/미제작을 표시합니다. / Show crafting history.");
        ConfigEntry<bool> enemies = Settings.Bind("Display", "UnkilledMonsters", true, "첫 처치 기록이 없는 야생 생물 이름 왼쪽 위에 별도 배지를 표시합니다. / A separate badge above-left of never-killed creature names.");
        ConfigEntry<HintLanguage> language = Settings.Bind("Display", "Language", HintLanguage.Auto, "Auto uses the game language; Korean or English can be selected.");
        ConfigEntry<bool> filters = Settings.Bind("Display", "RecipeHistoryFilters", true, "제작창 상단에 미제작/미섭취 필터를 추가합니다. / Recipe history filters.");
        ConfigEntry<bool> badges = Settings.Bind("Display", "UneatenFoodBadges", true, "미섭취 음식 슬롯 오른쪽 가운데에 노란 ! 표시. 기존 음식 아이콘과 희귀도 테두리는 유지합니다. / Uneaten food badges.");
        ConfigEntry<bool> details = Settings.Bind("Display", "AchievementDetails", true, "업적 클릭 시 이름·진행도·검색·지역 필터가 있는 상세창을 표시합니다. / Achievement detail browser.");
        ConfigEntry<bool> spoilers = Settings.Bind("Display", "HideUndiscoveredTargets", true, "업적의 미발견 대상 이름·아이콘·분류를 숨깁니다. 알고 있는 제작법이나 관련 행동 기록이 있으면 표시. 생물은 처치 기록 기준. / Hide undiscovered achievement targets; creatures use kill history.");
        ConfigEntry<bool> previews = Settings.Bind("Display", "CreaturePreviewSamples", true, "업적 상세에 캐시한 생물 사진을 표시합니다. 끄면 트로피/업적 아이콘을 표시합니다. / Cached creature portraits. Disable to use trophy or achievement icons.");
        ConfigEntry<PreviewQuality> quality = Settings.Bind("Display", "CreaturePreviewQuality", PreviewQuality.Standard256, "생물 사진 해상도. Standard256: 기본 256px, Low128: 저사양용 128px. / Creature portrait resolution.");
        ConfigEntry<bool> tracking = Settings.Bind("Display", "LocationTracking", true, "생물·트로피 목표 한 개를 골라 가까운 위치 최대 3곳을 지도에 표시합니다. 일반 핀에 저장하거나 공유하지 않습니다. / Track one creature or trophy goal with up to three separate map markers. Not stored in normal map pins.");
        ConfigEntry<bool> serverLocations = Settings.Bind("Server", "EnableLocationQueries", false, "서버용: 요청한 플레이어에게 제한된 생물 위치 정보만 제공합니다. 전용 서버의 UI를 초기화하거나 변경하지 않습니다. 솔플 로컬 조회는 이 설정 없이 작동합니다. / Server only: provide bounded creature-location replies to requesting players without initializing or changing dedicated-server UI. Local single-player queries work without this option.");
        // The static classes get closures over the entries rather than copied values, so a changed
        // setting takes effect the next time it is read, without binding again.
        CreaturePreviews.Enabled = () => previews.Value; CreaturePreviews.Warning = message => Logger.LogWarning(message);
        CreaturePreviews.Resolution = () => quality.Value == PreviewQuality.Low128 ? 128 : 256;
        CraftFilters.Enabled = () => filters.Value;
        FoodBadges.Enabled = () => badges.Value;
        AchievementDetails.Enabled = () => details.Value;
        SpoilerPolicy.Enabled = () => spoilers.Value;
        AchievementDetails.Timing = message => Logger.LogInfo(message);
        Progress.ShowFood = () => food.Value;
        Progress.ShowCraft = () => craft.Value;
        Progress.ShowMonsters = () => enemies.Value;
        Progress.Language = () => language.Value.ToString();
        Progress.Warning = message => Logger.LogWarning(message);
        LocationTracking.Enabled = () => tracking.Value;

        // Any exception from here on disposes every feature started so far and clears Progress
        // caches, which leaves the host UI unmodified.
        try
        {
            features = new FeatureSession(Guid, message => Logger.LogInfo(message),
                message => Logger.LogWarning(message));
            // Enabled before the server check so that a dedicated server still serves location
            // queries while skipping all client UI.
            features.Enable("locationqueries", "Location query service", h =>
            {
                RuntimeStructure.Check(new[] { typeof(LocationQueries) });
                LocationQueries.Configure(() => serverLocations.Value,
                    message => Logger.LogWarning(message));
            }, LocationQueries.Shutdown, LocationQueries.Tick);
            // ZNet.instance can be null this early, so the Unity bool check guards it. A Null
            // graphics device covers headless runs where no ZNet exists yet.
            if ((ZNet.instance && ZNet.instance.IsDedicated()) ||
                SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                Logger.LogInfo("Dedicated server: location provider only; client UI features skipped. EnableLocationQueries=" + serverLocations.Value);
                return;
            }
            // The host assembly comes from the running plugin instance, so the file that is hashed
            // and reflected over is the one actually loaded.
            if (!Chainloader.PluginInfos.TryGetValue(SeneaGuid, out PluginInfo senea))
                throw new NotSupportedException("SeneaL UI dependency is unavailable.");
            Assembly seneaAssembly = senea.Instance.GetType().Assembly;
            bool audited = false;
            // A hashing failure, such as an unreadable file, only logs a warning and leaves
            // audited false. The features are still attempted under their own structural checks.
            try { audited = Bindings.VerifyInputs(seneaAssembly.Location, typeof(Game).Assembly.Location); }
            catch (Exception unavailable)
            {
                Logger.LogWarning("Build fingerprint unavailable: " +
                    FeatureSession.Reason(unavailable));
            }
            if (!audited)
                Logger.LogWarning("Unverified Valheim / SeneaL UI build. Running independent structural checks; only passing features will be enabled. Structural checks do not establish in-game compatibility.");
            // Each Enable call takes a key, a log label, a setup callback receiving the Harmony
            // instance, a reset callback and a per-frame tick (null when none).
            features.Enable("tooltip", "Item tooltip history", h =>
            {
                Bindings.InstallTooltip(h, seneaAssembly);
            }, TooltipHints.Reset, null);
            features.Enable("crafting", "Crafting detail history", h =>
            {
                Bindings.InstallCrafting(h, seneaAssembly);
            }, CraftHints.Reset, null);
            // MonsterHints gets its badge factory only after MonsterBadge is configured, and both
            // are undone together by ResetMonsters.
            features.Enable("monsters", "Unkilled creature badges", h =>
            {
                RuntimeStructure.Check(new[] { typeof(MonsterBadge) }); MonsterBadge.Configure();
                MonsterHints.CreateBadge = MonsterBadge.Create; Bindings.InstallMonsters(h, seneaAssembly);
            }, ResetMonsters, null);
            features.Enable("recipefilters", "Recipe history filters", h =>
            {
                ExtensionBindings.InstallFilters(h, seneaAssembly);
            }, CraftFilters.Reset, null);
            features.Enable("foodbadges", "Uneaten food badges", h =>
            {
                ExtensionBindings.InstallFoodBadges(h);
            }, FoodBadges.Reset, FoodBadges.Tick);
            features.Enable("buildingbadges", "Unbuilt building badges", h =>
            {
                BuildingBadges.Install(h, seneaAssembly);
            }, BuildingBadges.Reset, null);
            features.Enable("details", "Achievement detail browser", h =>
            {
                ExtensionBindings.InstallDetails(h, seneaAssembly);
            }, AchievementDetails.Reset, AchievementDetails.Tick);
            // Tracking is attempted only when both the detail browser and the query service report
            // as enabled through Has.
            if (features.Has("details") && features.Has("locationqueries"))
                features.Enable("locationtracking", "Creature / trophy location markers", h =>
                {
                    RuntimeStructure.Check(new[] { typeof(LocationTracking), typeof(LocationOverlay) });
                    LocationTracking.Configure();
                }, LocationTracking.Reset, LocationTracking.Tick);
            // Portraits need the detail browser plus the Jotunn plugin. Throwing inside setup when
            // the backend is not ready keeps the original icons.
            if (features.Has("details") && Chainloader.PluginInfos.ContainsKey(PreviewRenderer.JotunnGuid))
                features.Enable("portraits", "Creature portraits", h =>
                {
                    PreviewRenderer.Configure();
                    if (!CreaturePreviews.BackendReady)
                        throw new NotSupportedException("Renderer contract unavailable; original icons retained.");
                }, CreaturePreviews.Shutdown, () => CreaturePreviews.Tick(AchievementDetails.PreviewActive,
                    Time.unscaledTime));
            // The settings page registers the same entry objects bound above, so edits there and
            // in the file share one value.
            if (Chainloader.PluginInfos.ContainsKey("seneaL.valheim.api"))
                features.Enable("settings", "SeneaL API settings", h =>
                {
                    RuntimeStructure.Check(new[] { typeof(ApiSettings) });
                    ApiSettings.Register(food, craft, enemies, language);
                    ApiSettings.RegisterExtras(filters, badges, details);
                    ApiSettings.RegisterPrivacy(spoilers);
                    ApiSettings.RegisterPreview(previews, quality);
                    ApiSettings.RegisterLocations(tracking, serverLocations);
                }, ApiSettings.Remove, null);
            Logger.LogInfo("Ready: " + features.Count +
                " independent features enabled; character action records remain read-only.");
        }
        catch (Exception failure)
        {
            // Dispose runs before the field is cleared. Progress.Reset also clears
            // FoodEligibility, so no cached names outlive a failed start.
            features?.Dispose();
            features = null;
            Progress.Reset();
            Logger.LogWarning("Achievement hints inactive; native SeneaL UI retained. " + failure);
        }
    }
    /// <summary>
    /// Forwards the frame to FeatureSession, which is assumed to drive the tick callbacks
    /// registered with Enable.
    /// </summary>
    private void Update() { if (features != null) features.Tick(); }
    /// <summary>
    /// Same teardown as the failure path, so stopping twice is harmless once features is null.
    /// </summary>
    private void OnDestroy() { features?.Dispose(); features = null; Progress.Reset(); }
    /// <summary>
    /// Enable accepts one reset callback, so the hint state and the badge objects are released
    /// together here.
    /// </summary>
    private static void ResetMonsters()
    {
        MonsterHints.Reset(); MonsterBadge.Shutdown();
    }
}

/// <summary>
/// Moves the plugin configuration to one shared FileName file beside the default one,
/// keeping the default configuration when the shared file cannot be used.
/// </summary>
public static class ConfigStorage
{
    public const string FileName = "soltator.cfg";
    /// <summary>
    /// Replaces the plugin's Config by writing the private backing field of its auto-property
    /// through reflection. The field must exist, be an instance field and have type ConfigFile. Any
    /// failure, including errors from Open, logs a warning and returns the original config.
    /// </summary>
    public static ConfigFile Attach(BaseUnityPlugin plugin, Action<string> warning)
    {
        ConfigFile previous = plugin.Config;
        try
        {
            FieldInfo field = typeof(BaseUnityPlugin).GetField("<Config>k__BackingField",
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null || field.FieldType != typeof(ConfigFile) || field.IsStatic)
                throw new NotSupportedException("BepInEx plugin configuration storage is unavailable.");
            ConfigFile shared = Open(previous, plugin.Info.Metadata, warning);
            // The field is written only when Open returned a new file; when Open falls back, the
            // object is unchanged.
            if (!ReferenceEquals(shared, previous)) field.SetValue(plugin, shared);
            // Read back through the property, so callers get exactly what the plugin will use from
            // now on.
            return plugin.Config;
        }
        catch (Exception failure)
        {
            if (warning != null) warning("Cannot attach soltator.cfg; retaining the default plugin configuration. " + failure.Message);
            return previous;
        }
    }

    /// <summary>
    /// Builds the shared path beside the default file. For a default config at dir/a.cfg, the
    /// result is dir/soltator.cfg.
    /// </summary>
    public static ConfigFile Open(ConfigFile previous, BepInPlugin metadata, Action<string> warning)
    {
        try
        {
            string path = Path.Combine(Path.GetDirectoryName(previous.ConfigFilePath), FileName);
            // Stops a directory with this name from being treated as the config file.
            if (Directory.Exists(path)) throw new IOException("The configuration path is a directory.");
            // First-run migration copies the existing settings only when no shared file exists
            // yet, and the copy never overwrites.
            if (!File.Exists(path) && File.Exists(previous.ConfigFilePath))
            {
                try { File.Copy(previous.ConfigFilePath, path, false); }
                catch (IOException)
                {
                    // Another first-party module may already have won first-run migration.
                    // Never replace or truncate a newly shared file.
                    if (!File.Exists(path)) throw;
                }
            }
            // The false argument keeps the constructor from writing the file on creation. Autosave
            // behavior is carried over from the default config.
            return new ConfigFile(path, false, metadata) { SaveOnConfigSet = previous.SaveOnConfigSet };
        }
        catch (Exception failure) when (failure is IOException || failure is UnauthorizedAccessException)
        {
            // Turning off autosave on the fallback config keeps later setting changes in memory,
            // so the default file is not written.
            previous.SaveOnConfigSet = false;
            if (warning != null) warning("Cannot open soltator.cfg; using the previous configuration without saving changes. " + failure.Message);
            return previous;
        }
    }
}

/// <summary>
/// Hidden means the line is not shown. Missing means no positive count was recorded. Done means a
/// positive count exists.
/// </summary>
public enum History { Hidden, Missing, Done }
public enum HintLanguage { Auto, Korean, English }
public enum PreviewQuality { Standard256, Low128 }

/// <summary>
/// The default value (null name, both states Hidden) means nothing to display, because Visible is
/// then false.
/// </summary>
public struct ItemHistory : IEquatable<ItemHistory>
{
    public string Name;
    public History Food;
    public History Craft;
    public bool Korean;
    public bool Visible { get { return Food != History.Hidden || Craft != History.Hidden; } }
    /// <summary>
    /// Language is part of equality, so two otherwise identical states in different languages
    /// compare unequal.
    /// </summary>
    public bool Equals(ItemHistory other)
    {
        return Name == other.Name && Food == other.Food && Craft == other.Craft && Korean == other.Korean;
    }
}

/// <summary>
/// The delegate fields default to showing everything in Auto language, with warnings discarded,
/// until Plugin.Awake replaces them.
/// </summary>
public static class Progress
{
    public static Func<bool> ShowFood = () => true;
    public static Func<bool> ShowCraft = () => true;
    public static Func<bool> ShowMonsters = () => true;
    public static Func<string> Language = () => "Auto";
    public static Action<string> Warning = _ => { };

    /// <summary>
    /// Names counted as craftable, plus the snapshot used to decide when to rebuild them. A
    /// recipeCount of -1 cannot match a real count, so the first lookup always rebuilds.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> craftable =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
    private static ObjectDB database;
    private static Achievements achievements;
    private static int recipeCount = -1;
    private static float nextRefresh;
    /// <summary>
    /// An explicit Korean or English setting wins, compared case-insensitively. Auto follows the
    /// game's selected language and falls back to English when Localization is not ready.
    /// </summary>
    public static bool Korean
    {
        get
        {
            string selected = Language();
            if (string.Equals(selected, "Korean", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(selected, "English", StringComparison.OrdinalIgnoreCase)) return false;
            return Localization.instance != null && Localization.instance.GetSelectedLanguage() == "Korean";
        }
    }

    /// <summary>
    /// Returns null without a local player or game instance. Otherwise it uses only the first entry
    /// of the profile's stats array.
    /// </summary>
    public static PlayerProfile.PlayerStats CurrentStats()
    {
        if (!Player.m_localPlayer || !Game.instance) return null;
        PlayerProfile.PlayerStats[] all = Game.instance.GetPlayerProfile()?.m_playerStats;
        if (all == null || all.Length == 0) return null;
        return all[0];
    }

    /// <summary>
    /// Example: a dictionary holding the name with 2 gives Done; a missing name or a value of 0
    /// gives Missing; a null dictionary or empty name gives Hidden.
    /// </summary>
    private static History Read(System.Collections.Generic.Dictionary<string, float> values,
        string name)
    {
        if (values == null || string.IsNullOrEmpty(name)) return History.Hidden;
        float value;
        return values.TryGetValue(name, out value) && value > 0 ?
            History.Done : History.Missing;
    }

    /// <summary>
    /// Returns the empty default, which is not visible, when there is no item data, no name or no
    /// current stats.
    /// </summary>
    public static ItemHistory Item(ItemDrop.ItemData item, bool recipeOutput = false)
    {
        ItemDrop.ItemData.SharedData shared = item == null ? null : item.m_shared;
        PlayerProfile.PlayerStats stats = CurrentStats();
        if (shared == null || stats == null || string.IsNullOrEmpty(shared.m_name))
            return new ItemHistory();
        string name = shared.m_name;
        ItemHistory result = new ItemHistory { Name = name, Korean = Korean };

        // Only items FoodEligibility tracks get a food state, so non-food items never show a food
        // line.
        if (ShowFood() && FoodEligibility.Tracks(item)) result.Food = Read(stats.m_foodEatenStats, name);
        else result.Food = History.Hidden;

        // The craft line appears for recipe outputs, for items already crafted, and for names in
        // the craftable set. Other items, like raw materials, stay Hidden instead of reading Not
        // crafted. An item crafted once but lacking a recipe still shows Done.
        if (!ShowCraft())
            result.Craft = History.Hidden;
        else if (recipeOutput || Read(stats.m_itemCraftStats, name) == History.Done ||
            IsCraftable(name))
            result.Craft = Read(stats.m_itemCraftStats, name);
        else result.Craft = History.Hidden;
        return result;
    }

    /// <summary>
    /// True only for a living, untamed non-player character whose name is absent, or not positive,
    /// in the first enemy stats dictionary.
    /// </summary>
    public static bool Unkilled(Character character)
    {
        if (!ShowMonsters() || !character || character.IsPlayer() || character.IsTamed() ||
            character.IsDead()) return false;
        System.Collections.Generic.Dictionary<string, float>[] all = CurrentStats()?.m_enemyStats;
        return all != null && all.Length != 0 &&
            Read(all[0], character.m_name) == History.Missing;
    }

    /// <summary>
    /// The cache is rebuilt when the ObjectDB or Achievements instance changes, when the recipe
    /// count changes, or five seconds after the last rebuild. Unity equality makes a destroyed
    /// instance compare as null. The set combines recipe output names with achievement
    /// craft-trigger stat names.
    /// </summary>
    private static bool IsCraftable(string name)
    {
        ObjectDB objects = ObjectDB.instance;
        Achievements progress = Achievements.m_instance;
        int count = objects ? (objects.m_recipes == null ? 0 : objects.m_recipes.Count) : 0;
        if (objects != database || progress != achievements || count != recipeCount || Time.unscaledTime >= nextRefresh)
        {
            database = objects;
            achievements = progress;
            recipeCount = count;
            nextRefresh = Time.unscaledTime + 5f;
            craftable.Clear();
            if (objects && objects.m_recipes != null)
                foreach (Recipe recipe in objects.m_recipes)
                {
                    string output = recipe && recipe.m_item ?
                        recipe.m_item.m_itemData?.m_shared?.m_name : null;
                    if (!string.IsNullOrEmpty(output)) craftable.Add(output);
                }
            if (progress && progress.m_achievementLists != null)
                foreach (AchievementList list in progress.m_achievementLists)
                    if (list && list.m_achievements != null)
                        foreach (Achievement achievement in list.m_achievements)
                            if (achievement && achievement.m_itemCraftTriggers != null)
                                foreach (Achievement.DictStatRequirement trigger in
                                    achievement.m_itemCraftTriggers)
                                    if (!string.IsNullOrEmpty(trigger.m_stat)) craftable.Add(trigger.m_stat);
        }
        return craftable.Contains(name);
    }

    /// <summary>
    /// Resetting the snapshot (-1 count, zero time) forces the next lookup to rebuild from current
    /// game data.
    /// </summary>
    public static void Reset()
    {
        FoodEligibility.Reset();
        craftable.Clear();
        database = null;
        achievements = null;
        recipeCount = -1;
        nextRefresh = 0f;
    }
}

public static class HintText
{
    /// <summary>
    /// Hex RGB values placed in rich-text color tags by Line; Done uses the first color, every
    /// other state uses the second.
    /// </summary>
    public const string DoneColor = "9EDB93";
    public const string MissingColor = "F3C46C";

    public static string FoodLabel(bool ko) { return ko ? "섭취 기록" : "Food history"; }
    public static string CraftLabel(bool ko) { return ko ? "제작 기록" : "Crafting history"; }
    /// <summary>
    /// Any state other than Done reads as not eaten. Hidden never gets here, because Description
    /// skips hidden lines.
    /// </summary>
    public static string FoodValue(History status, bool ko)
    {
        if (status != History.Done) return ko ? "미섭취" : "Not eaten";
        return ko ? "섭취 완료" : "Eaten";
    }
    public static string CraftValue(History status, bool ko)
    {
        if (status != History.Done) return ko ? "미제작" : "Not crafted";
        return ko ? "제작 완료" : "Crafted";
    }
    private static string Line(string label, string value, History status)
    {
        return label + ": <color=#" + (status == History.Done ? DoneColor : MissingColor) +
            ">" + value + "</color>";
    }
    /// <summary>
    /// Example, English: Craft Done, Food Missing and original "A stew." produce "Crafting history:
    /// &lt;color=#9EDB93&gt;Crafted&lt;/color&gt;", a newline, "Food history:
    /// &lt;color=#F3C46C&gt;Not eaten&lt;/color&gt;", a blank line, then "A stew.". The craft line
    /// always comes first.
    /// </summary>
    public static string Description(string original, ItemHistory state)
    {
        if (!state.Visible) return original;
        string result = "";
        if (state.Craft != History.Hidden) result = Line(CraftLabel(state.Korean), CraftValue(state.Craft, state.Korean), state.Craft);
        if (state.Food != History.Hidden)
            result += (result.Length > 0 ? "\n" : "") + Line(FoodLabel(state.Korean), FoodValue(state.Food, state.Korean), state.Food);
        // With a null or empty original, only the history lines are returned, with no trailing
        // blank line.
        return !string.IsNullOrEmpty(original) ? result + "\n\n" + original : result;
    }
    public static string MonsterBadge(bool korean) { return korean ? "미처치" : "UNKILLED"; }
}

/// <summary>Edible consumables plus the items required by achievement eat triggers.</summary>
public static class FoodEligibility
{
    private static readonly System.Collections.Generic.HashSet<string> required =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
    private static Achievements source;
    private static int listCount = -1;
    private static float nextRefresh;

    /// <summary>
    /// Consumables with a positive food value are tracked without touching the cache. Any other
    /// item is tracked only when an achievement eat trigger names it.
    /// </summary>
    public static bool Tracks(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.SharedData shared = item == null ? null : item.m_shared;
        if (shared == null || string.IsNullOrEmpty(shared.m_name)) return false;
        if (shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && shared.m_food > 0f)
            return true;
        Refresh();
        return required.Contains(shared.m_name);
    }

    private static void Refresh()
    {
        Achievements progress = Achievements.m_instance;
        int count = progress ? (progress.m_achievementLists == null ? 0 : progress.m_achievementLists.Count) : 0;
        // Rebuilds only when the Achievements instance or its list count changes, or five seconds
        // pass. A count of achievements inside existing lists is not part of the check.
        if (progress == source && count == listCount && Time.unscaledTime < nextRefresh) return;
        source = progress;
        listCount = count;
        nextRefresh = Time.unscaledTime + 5f;
        required.Clear();
        // Without achievements the set stays empty until the next rebuild, so only real foods are
        // tracked.
        if (!progress || progress.m_achievementLists == null) return;
        foreach (AchievementList list in progress.m_achievementLists)
        {
            if (!list || list.m_achievements == null) continue;
            foreach (Achievement achievement in list.m_achievements)
            {
                if (!achievement || achievement.m_foodEatenTriggers == null) continue;
                foreach (Achievement.DictStatRequirement trigger in achievement.m_foodEatenTriggers)
                    if (!string.IsNullOrEmpty(trigger.m_stat)) required.Add(trigger.m_stat);
            }
        }
    }
    public static void Reset()
    {
        required.Clear();
        source = null;
        listCount = -1;
        nextRefresh = 0f;
    }
}

public static class Bindings
{
    /// <summary>
    /// DeclaredMethod matches only methods declared on that exact type with these exact argument
    /// types. Staticness and return type are checked too, so a changed host signature throws
    /// MissingMethodException instead of patching a different overload.
    /// </summary>
    private static MethodInfo Method(Type type, string name, bool isStatic, Type result,
        params Type[] args)
    {
        MethodInfo method = AccessTools.DeclaredMethod(type, name, args);
        if (method == null || method.IsStatic != isStatic || method.ReturnType != result)
            throw new MissingMethodException(type.FullName, name);
        return method;
    }

    /// <summary>
    /// Installs the three core patches in order. Plugin.Awake calls each installer separately so
    /// that each one is its own feature.
    /// </summary>
    public static void Install(Harmony harmony, Assembly senea)
    {
        InstallTooltip(harmony, senea); InstallCrafting(harmony, senea); InstallMonsters(harmony, senea);
    }

    public static void InstallTooltip(Harmony harmony, Assembly senea)
    {
        RuntimeStructure.Check(new[] { typeof(TooltipHints) });
        // The true argument makes a renamed or missing host type throw, instead of returning null.
        Type tips = senea.GetType("SeneaLUI.Inv.Tips", true);
        MethodInfo method = Method(tips, "ForItem", true, typeof(Tip), typeof(ItemDrop.ItemData),
            typeof(int), typeof(bool), typeof(int));
        // Priority.Last runs this postfix after other postfixes on the same method, so it sees
        // their final tooltip.
        harmony.Patch(method, postfix: new HarmonyMethod(typeof(TooltipHints), "Postfix") { priority = Priority.Last });
    }

    public static void InstallCrafting(Harmony harmony, Assembly senea)
    {
        RuntimeStructure.Check(new[] { typeof(CraftHints) });
        Type view = senea.GetType("SeneaLUI.Inv.CraftView", true);
        MethodInfo detail = Method(view, "BuildDetail", false, typeof(void), typeof(Recipe),
            typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool));
        MethodInfo tick = Method(view, "TickDetail", false, typeof(void), typeof(Player),
            typeof(CraftingStation));
        // Prepare gets the view type and target method before the dry run below, which runs the
        // transpiler against the unpatched instructions.
        CraftHints.Prepare(view, detail);
        // Force verifier execution before Harmony touches the original IL.
        CraftHints.Transpiler(PatchProcessor.GetOriginalInstructions(detail)).ToArray();
        // The transpiler and the Built postfix go on the same call, so both changes land together
        // or not at all.
        harmony.Patch(detail, postfix: new HarmonyMethod(typeof(CraftHints), "Built"),
            transpiler: new HarmonyMethod(typeof(CraftHints), "Transpiler"));
        harmony.Patch(tick, postfix: new HarmonyMethod(typeof(CraftHints), "Tick") { priority = Priority.Last });
    }

    public static void InstallMonsters(Harmony harmony, Assembly senea)
    {
        RuntimeStructure.Check(new[] { typeof(MonsterHints) });
        Type hud = senea.GetType("SeneaLUI.Hud.EnemyHudView", true);
        MethodInfo tick = Method(hud, "TickMobs", false, typeof(void), typeof(Transform), typeof(int));
        // Besides the host HUD, the game's own EnemyHud.UpdateHuds is patched; its signature is
        // checked the same strict way.
        MethodInfo update = Method(typeof(EnemyHud), "UpdateHuds", false, typeof(void), typeof(Player),
            typeof(Sadle), typeof(float));
        MonsterHints.Prepare(hud);
        harmony.Patch(tick, postfix: new HarmonyMethod(typeof(MonsterHints), "After") { priority = Priority.Last });
        harmony.Patch(update, postfix: new HarmonyMethod(typeof(MonsterHints), "HudUpdated") { priority = Priority.Last });
    }

    /// <summary>
    /// Returns the SHA-256 of the file's bytes as 64 uppercase hex characters, with the dashes of
    /// BitConverter's output removed.
    /// </summary>
    public static string Hash(string path)
    {
        using (FileStream stream = File.OpenRead(path))
        using (var sha = System.Security.Cryptography.SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }

    /// <summary>
    /// True only when the host assembly matches one of the three listed digests and the game
    /// assembly matches the single one. A missing file makes Hash throw, which the caller catches.
    /// </summary>
    public static bool VerifyInputs(string senea, string game)
    {
        string s = Hash(senea), g = Hash(game);
        return (s == "FB4B06CEB57A9F811351093176F4ECB784369D32AB5319A4715513F9C47D5F95" ||
            s == "537000308C1D8F7C1593BE79E83A2BEF69F6317C5CFBB90DC06A9777D842D226" ||
            s == "D92052B5D6A30271EC3CCB67C5C1B933EA0210D5DF2BAB9648A051B4D81C55FD") &&
               g == "94998885B103D6E5F5480123EAEE0A093E82AF2DDEEEE37536C15BF555F24F3A";
    }
}
