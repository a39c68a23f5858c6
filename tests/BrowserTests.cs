using System;
using System.Linq;
using System.Reflection;
using SeneaLUI.Components;
using TMPro;
using UnityEngine;
using Xunit;

namespace SoltaTor.Tests;

/// <summary>Scene for the achievement browser: game data (achievements, creatures, pieces) and the open window's rows.</summary>
public static class BrowserScene
{
    /// <summary>An achievement "$ach_id" in the game's achievement list; `fill` sets its triggers.</summary>
    public static Achievement Achievement(string id, Action<Achievement> fill = null)
    {
        var achievement = new Achievement { m_id = id, m_name = "$ach_" + id, m_description = "$ach_" + id + "_desc" };
        fill?.Invoke(achievement);
        var lists = Achievements.m_instance.m_achievementLists;
        if (lists.Count == 0) lists.Add(new AchievementList());
        lists[0].m_achievements.Add(achievement);
        return achievement;
    }

    public static Achievement.DictStatRequirement Goal(string key, float amount = 1) => new() { m_stat = key, m_amount = amount };

    /// <summary>An inactive prefab in the ZNetScene.</summary>
    public static GameObject Prefab(string name)
    {
        var scene = ZNetScene.instance ? ZNetScene.instance : new GameObject("znetscene").AddComponent<ZNetScene>();
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        scene.m_prefabs.Add(prefab);
        return prefab;
    }

    /// <summary>A creature prefab; a biome other than None adds a world spawner entry for it there.</summary>
    public static Character Creature(string name, string token, Heightmap.Biome biome = Heightmap.Biome.None)
    {
        var creature = Prefab(name).AddComponent<Character>();
        creature.m_name = token;
        if (biome == Heightmap.Biome.None) return creature;
        var spawns = Resources.FindObjectsOfTypeAll<SpawnSystemList>().FirstOrDefault() ?? new GameObject("spawns").AddComponent<SpawnSystemList>();
        spawns.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = creature.gameObject, m_biome = biome });
        return creature;
    }

    /// <summary>A building piece prefab.</summary>
    public static Piece Piece(string name, string token, Piece.UsageTagFlags usage = 0, params ItemDrop[] materials)
    {
        var piece = Prefab(name).AddComponent<Piece>();
        piece.m_name = token;
        piece.m_usage = usage;
        piece.m_resources = materials.Select(item => new Piece.Requirement { m_resItem = item }).ToArray();
        return piece;
    }

    /// <summary>The inventory with SeneaL UI's achievements view open (applied after two frames).</summary>
    public static AchievementsGui Panel(Host host)
    {
        if (InventoryGui.instance) return InventoryGui.instance.m_achievementsPanel;
        var canvas = new GameObject("hud", typeof(RectTransform));
        var gui = new GameObject("inventory", typeof(RectTransform)).AddComponent<InventoryGui>();
        gui.transform.SetParent(canvas.transform);
        SeneaLUI.Inv.AchievementsView.Create(gui, canvas.transform).Open();
        host.Step(2);
        return gui.m_achievementsPanel;
    }

    /// <summary>Clicks the achievement (the game's OnOpenAchievementDetails), runs the load frames and returns the plug-in's window.</summary>
    public static DetailsWindow Open(Host host, Achievement achievement, int frames = 6)
    {
        Panel(host).OnOpenAchievementDetails(achievement, true);
        host.Step(frames);
        return Window;
    }

    public static DetailsWindow Window => (DetailsWindow)typeof(AchievementDetails).GetField("window", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    /// <summary>A part of the window by its field name: "dialog", "search", "completion", "biomes", "stations", "scroll", "summary"...</summary>
    public static T Part<T>(DetailsWindow window, string field) => (T)typeof(DetailsWindow).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);

    /// <summary>The shown rows, top first.</summary>
    public static Transform[] Rows(DetailsWindow window) => Enumerable.Range(0, Part<ScrollBox>(window, "scroll").Content.childCount)
        .Select(Part<ScrollBox>(window, "scroll").Content.GetChild)
        .Where(row => row.name.StartsWith("target") && row.gameObject.activeInHierarchy)
        .OrderBy(row => -((RectTransform)row).anchoredPosition.y).ToArray();

    /// <summary>A row's text: "name", "source" (subtitle) or "progress".</summary>
    public static string Text(Transform row, string part) => row.Find(part).GetComponent<TMP_Text>().text;

    public static string[] Names(DetailsWindow window) => Rows(window).Select(row => Text(row, "name")).ToArray();

    /// <summary>The tooltip a hover over the row shows.</summary>
    public static Tip Tip(Transform row) => Tooltip.Hover(row);
}

public class BrowserTests
{
    [Fact]
    public void ClickingAnAchievementOpensTheBrowserWithItsTargets()
    {
        using var host = new Host().Scene();
        foreach (var (key, word) in new[] { ("enemy_boar", "Boar"), ("enemy_troll", "Troll"), ("item_bread", "Bread"), ("item_club", "Club"), ("item_raspberries", "Raspberries"), ("piece_workbench", "Workbench"), ("animal_fish3", "Tuna"), ("stat_Builds", "Builds"), ("biome_meadows", "Meadows"), ("biome_blackforest", "Black Forest"), ("biome_ocean", "Ocean") })
            Localization.instance.m_translations[key] = word;
        BrowserScene.Creature("Boar", "$enemy_boar", Heightmap.Biome.Meadows);
        BrowserScene.Creature("Troll", "$enemy_troll", Heightmap.Biome.BlackForest);
        var bench = BrowserScene.Piece("piece_workbench", "$piece_workbench", Piece.UsageTagFlags.Crafting, host.Item("$item_wood")).gameObject.AddComponent<CraftingStation>();
        bench.m_name = "$piece_workbench";
        host.Recipe(host.Item("$item_bread", ItemDrop.ItemData.ItemType.Consumable, 30));
        host.Recipe(host.Item("$item_club", ItemDrop.ItemData.ItemType.OneHandedWeapon), bench);
        host.Item("$item_raspberries", ItemDrop.ItemData.ItemType.Consumable, 10);
        var fish = BrowserScene.Prefab("Fish3").AddComponent<Fish>();
        fish.m_name = "$animal_fish3";
        fish.m_baits.Add(new Fish.BaitSetting { m_bait = host.Item("$item_fishingbait") });
        host.Player.m_knownMaterial.Add("$animal_fish3");
        var other = BrowserScene.Achievement("other", a => a.m_unlocked = true);
        var main = BrowserScene.Achievement("main", a =>
        {
            a.m_statTrigger.Add(new Achievement.PlayerStatRequirement { m_stat = PlayerStatType.Builds, m_amountAboveEquals = 3 });
            a.m_enemyStatsTriggers.Add(new Achievement.EnemyStatRequirement { m_stat = "$enemy_boar", m_amount = 1 });
            a.m_enemyStatsTriggers.Add(new Achievement.EnemyStatRequirement { m_stat = "$enemy_troll", m_amount = 1 });
            a.m_itemCraftTriggers.AddRange(new[] { BrowserScene.Goal("$item_bread"), BrowserScene.Goal("$item_club") });
            a.m_foodEatenTriggers.Add(BrowserScene.Goal("$item_raspberries"));
            a.m_piecePlacedTriggers.Add(BrowserScene.Goal("$piece_workbench"));
            a.m_pickableTriggers.Add(BrowserScene.Goal("$animal_fish3"));
            a.m_otherAchievementTriggers.Add(other);
        });
        var stats = host.Stats;
        stats.m_stats[PlayerStatType.Builds] = 1;
        stats.m_enemyStats[0]["$enemy_boar"] = stats.m_itemCraftStats["$item_bread"] = stats.m_foodEatenStats["$item_raspberries"] = stats.m_piecesPlacedStats["$piece_workbench"] = 1;
        var panel = BrowserScene.Panel(host);
        var native = panel.m_achievementDetails.AddComponent<CanvasGroup>();
        native.alpha = .8f; native.interactable = false;

        var window = BrowserScene.Open(host, main);
        Assert.True(window.Opened);
        Assert.Null(panel.m_selected);
        Assert.Equal(0f, native.alpha);
        var dialog = BrowserScene.Part<Dialog>(window, "dialog");
        var summary = BrowserScene.Part<TMP_Text>(window, "summary");
        var completion = BrowserScene.Part<ChipBar>(window, "completion");
        var biomes = BrowserScene.Part<ChipBar>(window, "biomes");
        Assert.Equal("5 / 9", dialog.Right.text);
        Assert.StartsWith("Complete 5 · Remaining 4 · Shown 4", summary.text);
        Assert.Equal(1, completion.On);
        var rows = BrowserScene.Rows(window);
        Assert.Equal(new[] { "• ???", "• Builds", "• Club", "• Tuna" }, rows.Select(row => BrowserScene.Text(row, "name")));
        Assert.Equal(new[] { "Enemy · Undiscovered target", "Stat · Other / unclassified", "Craft · Workbench", "Pickable · Ocean" }, rows.Select(row => BrowserScene.Text(row, "source")));
        Assert.Equal(new[] { "??? / ???", "1 / 3", "0 / 1", "0 / 1" }, rows.Select(row => BrowserScene.Text(row, "progress")));
        Assert.Contains(BrowserScene.Tip(rows[0]).Rows, tip => tip.Label == "Undiscovered target");
        Assert.Contains(BrowserScene.Tip(rows[1]).Rows, tip => tip.Label == "Target ID" && tip.Value == "Builds");
        Assert.Equal("Club", BrowserScene.Tip(rows[2]).Title);
        Assert.Contains(BrowserScene.Tip(rows[3]).Rows, tip => tip.Label == "Bait" && tip.Value == "item_fishingbait");
        string[] Shown(ChipBar bar) => bar.Labels.Where((_, i) => bar.Shown(i)).ToArray();
        Assert.Equal(new[] { "All biomes", "Meadows", "Ocean", "Other / unclassified", "Undiscovered" }, Shown(biomes));
        Assert.Equal(new[] { "All stations", "Hand crafting", "Workbench" }, BrowserScene.Part<ChipBar>(window, "stations").Labels);

        var search = BrowserScene.Part<SearchBox>(window, "search");
        completion.Click(0);
        search.Type("bREAD");
        Assert.Equal(new[] { "✓ Bread" }, BrowserScene.Names(window));
        search.Type("troll");
        Assert.Empty(BrowserScene.Names(window));
        search.Clear();
        panel.NavigateDetailsPanel();
        Assert.Null(panel.m_selected);

        stats.m_itemCraftStats["$item_club"] = 1;
        host.Step(8);
        Assert.Equal("6 / 9", dialog.Right.text);
        completion.Click(2);
        Assert.Contains("✓ Club", BrowserScene.Names(window));

        host.Plugin.Settings.Bind("Display", "HideUndiscoveredTargets", true, "").Value = false;
        host.Step(6);
        Assert.Contains("• Troll", BrowserScene.Names(window));
        Assert.Contains("Black Forest", Shown(biomes));
        Assert.DoesNotContain("Undiscovered", Shown(biomes));

        host.Plugin.Settings.Bind("Display", "Language", HintLanguage.Auto, "").Value = HintLanguage.Korean;
        host.Step(8);
        Assert.Equal(new[] { "전체", "미완료", "완료" }, completion.Labels);
        Assert.StartsWith("완료 6 · 미완료 3", summary.text);

        dialog.Close.Click();
        Assert.False(window.Opened);
        Assert.False(panel.m_achievementDetails.activeSelf);
        Assert.Equal((.8f, true, false), (native.alpha, native.blocksRaycasts, native.interactable));
    }
}
