/*
 * Checks two badges: an "UNKILLED" tag above the enemy HUD name of creatures the local player has
 * never killed, and a "NEW" mark on build-menu pieces never placed. Each test builds its scene
 * through Host, edits host.Stats or the player, advances frames with host.Step, then finds the
 * badges again by their child names. The rules behind the badges are also tested on their own:
 * Progress.Unkilled for creatures, BuildingHistory.Read for pieces and MonsterBadgeLayout for the
 * badge's size and position.
 */
using System.Linq;
using BepInEx.Configuration;
using SeneaLUI.Components;
using SeneaLUI.Hud;
using TMPro;
using UnityEngine;
using Xunit;

namespace SoltaTor.Tests;

public class BadgeTests
{
    /// <summary>
    /// Health defaults to 100 so the creature is alive; passing 0 makes it dead.
    /// </summary>
    static Character Creature(string name, bool tamed = false, float health = 100)
    {
        var c = new GameObject(name).AddComponent<Character>(); c.m_name = name; c.m_tamed = tamed; c.m_health = health; return c;
    }
    /// <summary>
    /// Binds the bool entry under "Display" with default true. Binding an existing key returns the
    /// entry the plug-in already holds, so setting Value here changes the plug-in's own setting.
    /// </summary>
    static ConfigEntry<bool> Setting(Host host, string key) => host.Plugin.Settings.Bind("Display", key, true, "");
    /// <summary>
    /// Null when the HUD has no entry for the creature or no badge child was ever made under its
    /// name text. A badge that exists but is hidden is still returned.
    /// </summary>
    static Transform Badge(EnemyHudView hud, Character who) => hud._mobs.TryGetValue(who, out var e) ? e.Name.transform.Find("sah.unkilled-badge") : null;
    /// <summary>
    /// Unity's bool conversion is false for a destroyed object, so a destroyed badge counts as not
    /// shown, just like null.
    /// </summary>
    static bool Shown(Transform badge) => badge && badge.gameObject.activeSelf;

    /// <summary>
    /// Adds the piece to the player's hammer table and creates that table on first use. The
    /// "$piece_" token is the key the tests below use in m_piecesPlacedStats and m_knownRecipes.
    /// </summary>
    static Piece Piece(Host host, string name, bool enabled = true)
    {
        var go = new GameObject(name); var piece = go.AddComponent<Piece>(); piece.m_name = "$piece_" + name; piece.m_enabled = enabled;
        (host.Player.m_buildPieces ??= new GameObject("hammer").AddComponent<PieceTable>()).m_pieces.Add(go); return piece;
    }
    static Transform New(BuildMenuView menu, Piece piece) => menu.SlotOf(piece).Root.Find("overlay/achievement-unbuilt");
    /// <summary>
    /// Joins, in argument order, the names of the pieces whose NEW mark is active; gives an empty
    /// string when none is shown.
    /// </summary>
    static string Marked(BuildMenuView menu, params Piece[] pieces) => string.Join(",", pieces.Where(p => Shown(New(menu, p))).Select(p => p.name));

    [Fact]
    public void UnkilledCreaturesGetABadgeAboveLeftOfTheirName()
    {
        using var host = new Host();
        host.Scene();
        // Only Boar qualifies: Neck gets a kill under index 0 of m_enemyStats, Wolf is tamed and
        // Greyling has no health. All four get a HUD entry, but only Boar gets a badge child.
        Character boar = Creature("Boar"), neck = Creature("Neck"), wolf = Creature("Wolf", tamed: true), greyling = Creature("Greyling", health: 0);
        host.Stats.m_enemyStats[0]["Neck"] = 1;
        new GameObject("enemyhud").AddComponent<EnemyHud>();
        var hud = new GameObject("hud").AddComponent<EnemyHudView>();
        host.Step();
        Assert.Equal(4, hud._mobs.Count);
        Assert.True(Shown(Badge(hud, boar)));
        Assert.All(new[] { neck, wolf, greyling }, c => Assert.Null(Badge(hud, c)));
        var text = Badge(hud, boar).GetComponentInChildren<TextMeshProUGUI>();
        Assert.Equal("UNKILLED", text.text);
        Assert.Equal(12f, text.fontSize);
        Assert.Equal(new Color(.96f, .75f, .38f), text.color);
        // Name "Boar" at size 20 measures 40x24; "UNKILLED" at 12 measures 48x14.4, plus 10x4 padding.
        var rect = (RectTransform)Badge(hud, boar);
        Assert.Equal((58f, 18.4f), (rect.sizeDelta.x, (float)System.Math.Round(rect.sizeDelta.y, 3)));
        // The layout test at the end fits X = min(-name width / 2, -(badge width + 14)) and Y =
        // name height / 2 + 4. Here that gives min(-20, -72) = -72 and 12 + 4 = 16.
        Assert.Equal(new Vector2(-72f, 16f), rect.anchoredPosition);

        // A kill hides the badge without removing it, and deleting the kill record shows the badge
        // again on the next step.
        host.Stats.m_enemyStats[0]["Boar"] = 1;
        host.Step();
        Assert.False(Shown(Badge(hud, boar)));
        host.Stats.m_enemyStats[0].Remove("Boar");
        host.Step();
        Transform badge = Badge(hud, boar);
        Assert.True(Shown(badge));
        // Deactivating the creature destroys its badge rather than hiding it, so the earlier
        // reference now tests false.
        boar.gameObject.SetActive(false);
        host.Step();
        Assert.False(badge);

        boar.gameObject.SetActive(true);
        // Turning the UnkilledMonsters setting off hides the badge even though Boar is still
        // unkilled.
        Setting(host, "UnkilledMonsters").Value = false;
        host.Step();
        Assert.False(Shown(Badge(hud, boar)));
    }

    [Fact]
    public void HudUpdatesAndANewViewKeepBadgesCurrent()
    {
        using var host = new Host();
        host.Scene();
        Character boar = Creature("Boar");
        var enemyHud = new GameObject("enemyhud").AddComponent<EnemyHud>();
        var old = new GameObject("hud").AddComponent<EnemyHudView>();
        host.Step();
        Transform first = Badge(old, boar);
        Assert.True(Shown(first));
        // The game's UpdateHuds alone refreshes the last view.
        old.enabled = false;
        host.Stats.m_enemyStats[0]["Boar"] = 1;
        host.Step();
        Assert.False(Shown(first));
        host.Stats.m_enemyStats[0].Clear();
        // Calling UpdateHuds directly, with no frame stepped, shows the badge again once the kill
        // record is cleared.
        enemyHud.UpdateHuds(host.Player, null, 0f);
        Assert.True(Shown(first));
        // A new view drops the old view's badges.
        var fresh = new GameObject("hud2").AddComponent<EnemyHudView>();
        host.Step();
        // The old badge is destroyed when the new view takes over, and the new view builds its own
        // badge for the same creature.
        Assert.False(first);
        Assert.True(Shown(Badge(fresh, boar)));
        // Switching Language to Korean retranslates the existing badge on the next step.
        host.Plugin.Settings.Bind("Display", "Language", HintLanguage.Auto, "").Value = HintLanguage.Korean;
        host.Step();
        Assert.Equal("미처치", Badge(fresh, boar).GetComponentInChildren<TextMeshProUGUI>().text);
    }

    [Fact]
    public void UnkilledSkipsPlayersTamedDeadAndKilledCreatures()
    {
        using var host = new Host();
        host.Scene();
        // Unkilled reads only index 0 of m_enemyStats. A record of 0 still counts as unkilled, and
        // a kill stored only under index 1 (Troll) does not count as a kill.
        Assert.True(Progress.Unkilled(Creature("Boar")));
        host.Stats.m_enemyStats[0]["Zero"] = 0;
        Assert.True(Progress.Unkilled(Creature("Zero")));
        host.Stats.m_enemyStats[0]["Neck"] = 2;
        host.Stats.m_enemyStats[1]["Troll"] = 2;
        Assert.False(Progress.Unkilled(Creature("Neck")));
        Assert.True(Progress.Unkilled(Creature("Troll")));
        // The player, tamed, dead and null characters never count as unkilled.
        Assert.False(Progress.Unkilled(host.Player));
        Assert.False(Progress.Unkilled(Creature("Wolf", tamed: true)));
        Assert.False(Progress.Unkilled(Creature("Greyling", health: 0)));
        Assert.False(Progress.Unkilled(null));
        // With no index 0 in m_enemyStats, or with no Game instance, nothing counts as unkilled,
        // so missing data hides badges instead of showing them everywhere.
        host.Stats.m_enemyStats = new System.Collections.Generic.Dictionary<string, float>[0];
        Assert.False(Progress.Unkilled(Creature("Boar")));
        Object.Destroy(Game.instance);
        Assert.False(Progress.Unkilled(Creature("Boar")));
    }

    [Fact]
    public void BuildMenuMarksPiecesNeverPlaced()
    {
        using var host = new Host();
        host.Scene();
        // Workbench was placed three times, Chest is a known recipe and Portal is neither. While
        // undiscovered targets are hidden, only Chest is marked.
        Piece workbench = Piece(host, "Workbench"), chest = Piece(host, "Chest"), portal = Piece(host, "Portal");
        host.Stats.m_piecesPlacedStats["$piece_Workbench"] = 3;
        host.Player.m_knownRecipes.Add("$piece_Chest");
        var menu = new GameObject("buildmenu").AddComponent<BuildMenuView>();
        menu.Open(new BuildUi(), host.Player);
        host.Step();
        Assert.Equal("Chest", Marked(menu, workbench, chest, portal));
        // A placed piece gets no mark object at all, not just an inactive one.
        Assert.Null(New(menu, workbench));
        var label = New(menu, chest).GetComponentInChildren<TextMeshProUGUI>();
        Assert.Equal("NEW", label.text);

        Setting(host, "HideUndiscoveredTargets").Value = false;
        // Once undiscovered targets are no longer hidden, Portal is marked as well.
        host.Step(1, 0.3f);
        Assert.Equal("Chest,Portal", Marked(menu, workbench, chest, portal));
        // Chest's new placement is not yet picked up after the step with 0.1f but is after the
        // further step with 0.2f. The menu therefore reads placement changes only after some time
        // has passed, not on every frame.
        host.Stats.m_piecesPlacedStats["$piece_Chest"] = 1;
        host.Step(1, 0.1f);
        Assert.Equal("Chest,Portal", Marked(menu, workbench, chest, portal));
        host.Step(1, 0.2f);
        Assert.Equal("Portal", Marked(menu, workbench, chest, portal));

        // Another player's menu shows no badges.
        var other = new GameObject("other").AddComponent<Player>(); other.m_buildPieces = host.Player.m_buildPieces;
        // The stats belong to host.Player, so opening the same pieces for another player marks
        // none of them.
        menu.Open(new BuildUi(), other);
        host.Step();
        Assert.Equal("", Marked(menu, workbench, chest, portal));
    }

    [Fact]
    public void BuildingHistoryHidesToolsUnreadableCountsAndUnknownPieces()
    {
        using var host = new Host();
        host.Scene();
        var stats = host.Stats; var player = host.Player;
        // hide is passed straight through as the HideUndiscoveredTargets choice and is true unless
        // given.
        History Read(Piece p, bool hide = true) => BuildingHistory.Read(p, stats, player, hide);
        // A null count leaves the piece with no entry in m_piecesPlacedStats at all.
        Piece Named(string name, float? count = null) { var p = Piece(host, name); if (count is float c) stats.m_piecesPlacedStats[p.m_name] = c; return p; }
        // One placement gives Done. A zero count gives Hidden while unknown targets are hidden,
        // and Missing when hiding is off or when the player knows the token as a material.
        Assert.Equal(History.Done, Read(Named("Placed", 1)));
        Assert.Equal(History.Hidden, Read(Named("Unknown", 0)));
        Assert.Equal(History.Missing, Read(Named("Unknown2", 0), false));
        player.m_knownMaterial.Add("$piece_Known");
        Assert.Equal(History.Missing, Read(Named("Known", 0)));
        // NaN, infinite and negative counts give Hidden even with hiding off.
        foreach (float bad in new[] { float.NaN, float.PositiveInfinity, -1f })
            Assert.Equal(History.Hidden, Read(Named("Bad" + bad, bad), false));
        // Repair and remove tools, disabled pieces and pieces with an empty name are never
        // tracked.
        Piece repair = Named("Repair"), remove = Named("Remove"), off = Piece(host, "Off", enabled: false), blank = Named("Blank");
        repair.m_repairPiece = true; remove.m_removePiece = true; blank.m_name = "";
        Assert.All(new[] { repair, remove, off, blank }, p => Assert.Equal(History.Hidden, Read(p, false)));
        // A missing player or a missing stats object also gives Hidden.
        Assert.Equal(History.Hidden, BuildingHistory.Read(Named("NoPlayer"), stats, null, false));
        Assert.Equal(History.Hidden, BuildingHistory.Read(Named("NoStats"), null, player, false));
    }

    [Fact]
    public void BadgeLayoutScalesAndPlacesFromMeasuredSizes()
    {
        // The font size fits 0.6 times the name size capped at 14 (20 gives 12, 40 gives 14), with
        // 10 when the size is not a number.
        Assert.Equal(12f, MonsterBadgeLayout.FontSize(20f));
        Assert.Equal(14f, MonsterBadgeLayout.FontSize(40f));
        Assert.Equal(10f, MonsterBadgeLayout.FontSize(float.NaN));
        // The arguments are name width, name height and badge width. The invalid values here
        // behave as 0, which the formula above turns into (-14, 4).
        BadgePosition wide = MonsterBadgeLayout.AboveLeft(100f, 20f, 30f), narrow = MonsterBadgeLayout.AboveLeft(100f, 20f, 40f), bad = MonsterBadgeLayout.AboveLeft(-5f, float.PositiveInfinity, float.NaN);
        Assert.Equal((-50f, 14f), (wide.X, wide.Y));
        Assert.Equal((-54f, 14f), (narrow.X, narrow.Y));
        Assert.Equal((-14f, 4f), (bad.X, bad.Y));
    }
}
