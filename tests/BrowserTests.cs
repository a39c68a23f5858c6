/*
 * Drives the achievement browser window end to end. BrowserScene registers game data
 * (achievements, creature and piece prefabs, spawn entries), opens the plug-in's achievements view
 * inside a new InventoryGui, clicks an achievement and reads the window's private parts by
 * reflection. The single test follows one window that tracks nine targets of mixed kinds through
 * its counts, filters, search, tooltips, language switch and closing.
 */
using System;
using System.Linq;
using System.Reflection;
using SeneaLUI.Components;
using TMPro;
using UnityEngine;
using Xunit;
using S = SoltaTor.Tests.BrowserScene;

namespace SoltaTor.Tests;

/// <summary>Scene for the achievement browser: game data, the window opened by a click on an achievement, its rows.</summary>
public static class BrowserScene
{
    /// <summary>An achievement "$ach_id" in the game's achievement list; `fill` sets its triggers.</summary>
    public static Achievement Achievement(string id, Action<Achievement> fill = null)
    {
        // The id becomes the "$ach_" tokens used for the name and the description.
        var achievement = new Achievement { m_id = id, m_name = "$ach_" + id, m_description = "$ach_" + id + "_desc" };
        fill?.Invoke(achievement);
        var lists = Achievements.m_instance.m_achievementLists;
        // Achievements.m_instance must already exist. Every achievement made here goes into the
        // first list, which is created when there is none.
        if (lists.Count == 0) lists.Add(new AchievementList());
        lists[0].m_achievements.Add(achievement);
        return achievement;
    }

    /// <summary>
    /// Builds a goal on the stat key with the given amount, 1 by default.
    /// </summary>
    public static Achievement.DictStatRequirement Goal(string key, float amount = 1) => new() { m_stat = key, m_amount = amount };

    public static GameObject Prefab(string name)
    {
        // Reuses the scene's ZNetScene so that every prefab made here lands in one m_prefabs list.
        var scene = ZNetScene.instance ? ZNetScene.instance : new GameObject("znetscene").AddComponent<ZNetScene>();
        var prefab = new GameObject(name);
        // The prefab is deactivated before components are added. As Unity does for inactive
        // objects, those components get no Awake or Update while the prefab serves as a template.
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
        // FindObjectsOfTypeAll also finds inactive objects, so every creature given a biome joins
        // the same SpawnSystemList.
        var spawns = Resources.FindObjectsOfTypeAll<SpawnSystemList>().FirstOrDefault() ?? new GameObject("spawns").AddComponent<SpawnSystemList>();
        spawns.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = creature.gameObject, m_biome = biome });
        return creature;
    }

    public static Piece Piece(string name, string token, Piece.UsageTagFlags usage = 0, params ItemDrop[] materials)
    {
        var piece = Prefab(name).AddComponent<Piece>();
        piece.m_name = token;
        piece.m_usage = usage;
        // Each material becomes a requirement that sets only the item; amounts keep their
        // defaults.
        piece.m_resources = materials.Select(item => new Piece.Requirement { m_resItem = item }).ToArray();
        return piece;
    }

    /// <summary>The inventory with SeneaL UI's achievements view open.</summary>
    public static AchievementsGui Panel(Host host)
    {
        // Later calls return the existing panel, so the view is created and opened once per scene.
        if (InventoryGui.instance) return InventoryGui.instance.m_achievementsPanel;
        var canvas = new GameObject("hud", typeof(RectTransform));
        var gui = new GameObject("inventory", typeof(RectTransform)).AddComponent<InventoryGui>();
        gui.transform.SetParent(canvas.transform);
        SeneaLUI.Inv.AchievementsView.Create(gui, canvas.transform).Open();
        // Two frames run before the panel is returned.
        host.Step(2);
        return gui.m_achievementsPanel;
    }

    /// <summary>Clicks the achievement, runs the load frames and returns the plug-in's window.</summary>
    public static DetailsWindow Open(Host host, Achievement achievement, int frames = 6)
    {
        Panel(host).OnOpenAchievementDetails(achievement, true);
        host.Step(frames);
        return Window;
    }

    /// <summary>
    /// Reads the private static field "window" of AchievementDetails. If that field is renamed,
    /// GetField returns null and this line throws NullReferenceException.
    /// </summary>
    public static DetailsWindow Window => (DetailsWindow)typeof(AchievementDetails).GetField("window", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    /// <summary>A part of the window by field name: "dialog", "search", "completion", "biomes", "stations", "summary"...</summary>
    public static T Part<T>(DetailsWindow window, string field) => (T)typeof(DetailsWindow).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);

    /// <summary>The shown rows, top first.</summary>
    public static Transform[] Rows(DetailsWindow window) => Enumerable.Range(0, Part<ScrollBox>(window, "scroll").Content.childCount)
        .Select(Part<ScrollBox>(window, "scroll").Content.GetChild)
        .Where(row => row.name.StartsWith("target") && row.gameObject.activeInHierarchy)
        .OrderBy(row => -((RectTransform)row).anchoredPosition.y).ToArray();

    /// <summary>A row's "name", "source" (subtitle) or "progress" text.</summary>
    public static string Text(Transform row, string part) => row.Find(part).GetComponent<TMP_Text>().text;

    /// <summary>
    /// Gives the row names in on-screen order, each with its status mark, such as "✓ item_bread" or
    /// "• ???".
    /// </summary>
    public static string[] Names(DetailsWindow window) => Rows(window).Select(row => Text(row, "name")).ToArray();

    public static Tip Tip(Transform row) => Tooltip.Hover(row);
}

public class BrowserTests
{
    [Fact]
    public void ClickingAnAchievementOpensTheBrowserWithItsTargets()
    {
        using var host = new Host().Scene();
        // Boar and Troll get spawn entries in Meadows and Black Forest. Bread is hand crafted
        // while the club needs the workbench, and the fish is a known material so it is not
        // hidden.
        S.Creature("Boar", "$enemy_boar", Heightmap.Biome.Meadows);
        S.Creature("Troll", "$enemy_troll", Heightmap.Biome.BlackForest);
        var bench = S.Piece("piece_workbench", "$piece_workbench").gameObject.AddComponent<CraftingStation>();
        bench.m_name = "$piece_workbench";
        host.Recipe(host.Item("$item_bread"));
        host.Recipe(host.Item("$item_club"), bench);
        var fish = S.Prefab("Fish3").AddComponent<Fish>();
        fish.m_name = "$animal_fish3";
        fish.m_baits.Add(new Fish.BaitSetting { m_bait = host.Item("$item_bait") });
        host.Player.m_knownMaterial.Add("$animal_fish3");
        // This achievement is unlocked, so the dependency target on it counts as complete.
        var other = S.Achievement("other", a => a.m_unlocked = true);
        // Nine targets: the Builds stat, two enemies, two crafts, one food, one placed piece, one
        // pickable and the other achievement.
        var main = S.Achievement("main", a =>
        {
            a.m_statTrigger.Add(new() { m_stat = PlayerStatType.Builds, m_amountAboveEquals = 3 });
            a.m_enemyStatsTriggers.AddRange(new Achievement.EnemyStatRequirement[] { new() { m_stat = "$enemy_boar", m_amount = 1 }, new() { m_stat = "$enemy_troll", m_amount = 1 } });
            a.m_itemCraftTriggers.AddRange(new[] { S.Goal("$item_bread"), S.Goal("$item_club") });
            a.m_foodEatenTriggers.Add(S.Goal("$item_raspberries"));
            a.m_piecePlacedTriggers.Add(S.Goal("$piece_workbench"));
            a.m_pickableTriggers.Add(S.Goal("$animal_fish3"));
            a.m_otherAchievementTriggers.Add(other);
        });
        var stats = host.Stats;
        // Builds stays below its goal of 3, while Boar, bread, raspberries and workbench get one
        // each. With the unlocked dependency, that makes 5 of 9 complete.
        stats.m_stats[PlayerStatType.Builds] = 1;
        stats.m_enemyStats[0]["$enemy_boar"] = stats.m_itemCraftStats["$item_bread"] = stats.m_foodEatenStats["$item_raspberries"] = stats.m_piecesPlacedStats["$piece_workbench"] = 1;
        var panel = S.Panel(host);
        // The game's own details panel starts not interactable, so the test can check how the
        // window hides it and what it restores.
        var native = panel.m_achievementDetails.AddComponent<CanvasGroup>();
        native.interactable = false;

        var window = S.Open(host, main);
        // Opening the window hides the game's panel (alpha 0) and clears its selection.
        Assert.Equal((true, null, 0f), (window.Opened, panel.m_selected, native.alpha));
        var dialog = S.Part<Dialog>(window, "dialog");
        var summary = S.Part<TMP_Text>(window, "summary");
        var completion = S.Part<ChipBar>(window, "completion");
        var biomes = S.Part<ChipBar>(window, "biomes");
        // The completion chips are all, remaining and complete, with index 1 active by default.
        // Only the 4 remaining targets are listed: Builds, Troll, club and fish.
        Assert.Equal((1, "5 / 9"), (completion.On, dialog.Right.text));
        Assert.StartsWith("Complete 5 · Remaining 4 · Shown 4", summary.text);
        var rows = S.Rows(window);
        // Troll was never killed, so it shows as "???" under Undiscovered target with no counts.
        // The Builds stat has no biome and falls under Other / unclassified.
        Assert.Equal(new[] { "• ??? | Enemy · Undiscovered target | ??? / ???", "• animal_fish3 | Pickable · biome_ocean | 0 / 1", "• item_club | Craft · piece_workbench | 0 / 1", "• stat_Builds | Stat · Other / unclassified | 1 / 3" },
            rows.Select(row => S.Text(row, "name") + " | " + S.Text(row, "source") + " | " + S.Text(row, "progress")));
        Assert.Equal(("Undiscovered target", "Bait", "item_bait", "item_club", "Target ID", "Builds"), (S.Tip(rows[0]).Rows[0].Label, S.Tip(rows[1]).Rows[3].Label, S.Tip(rows[1]).Rows[3].Value, S.Tip(rows[2]).Title, S.Tip(rows[3]).Rows[1].Label, S.Tip(rows[3]).Rows[1].Value));
        // Collects the labels whose chip is visible. A biome chip appears only when some listed
        // target uses it, so Black Forest is missing while Troll is hidden.
        string[] Shown(ChipBar bar) => bar.Labels.Where((_, i) => bar.Shown(i)).ToArray();
        Assert.Equal(new[] { "All biomes", "biome_meadows", "biome_ocean", "Other / unclassified", "Undiscovered" }, Shown(biomes));
        // The station chips list hand crafting for the bread and the workbench for the club.
        Assert.Equal(new[] { "All stations", "Hand crafting", "piece_workbench" }, S.Part<ChipBar>(window, "stations").Labels);

        var search = S.Part<SearchBox>(window, "search");
        // With all targets listed, search ignores case and finds the completed bread. "troll"
        // matches nothing because a hidden target's name is left out of the search.
        completion.Click(0);
        search.Type("bREAD");
        Assert.Equal(new[] { "✓ item_bread" }, S.Names(window));
        search.Type("troll");
        Assert.Empty(S.Names(window));
        // Navigating the game's details panel leaves m_selected empty while the window is open.
        panel.NavigateDetailsPanel();
        Assert.Null(panel.m_selected);

        // Crafting the club and waiting eight frames raises the count to 6 / 9. Chip 2 then lists
        // completed targets only.
        stats.m_itemCraftStats["$item_club"] = 1;
        host.Step(8);
        completion.Click(2);
        search.Clear();
        Assert.Equal("6 / 9", dialog.Right.text);
        Assert.Contains("✓ item_club", S.Names(window));

        // With hiding off, Troll shows by name, its Black Forest chip appears and the Undiscovered
        // chip goes away.
        host.Plugin.Settings.Bind("Display", "HideUndiscoveredTargets", true, "").Value = false;
        host.Step(6);
        Assert.Contains("• enemy_troll", S.Names(window));
        Assert.Equal(new[] { "All biomes", "biome_meadows", "biome_blackforest", "biome_ocean", "Other / unclassified" }, Shown(biomes));

        // Switching to Korean relabels the chips and the summary after the reload frames.
        host.Plugin.Settings.Bind("Display", "Language", HintLanguage.Auto, "").Value = HintLanguage.Korean;
        host.Step(8);
        Assert.Equal(new[] { "전체", "미완료", "완료" }, completion.Labels);
        Assert.StartsWith("완료 6 · 미완료 3", summary.text);

        // Closing returns the game's panel to alpha 1 with raycasts on and deactivates
        // m_achievementDetails. interactable stays false, as set above.
        dialog.Close.Click();
        Assert.Equal((false, false, 1f, true, false), (window.Opened, panel.m_achievementDetails.activeSelf, native.alpha, native.blocksRaycasts, native.interactable));
    }
}
