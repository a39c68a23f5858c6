/*
 * Tests the data behind the browser. They cover how an AchievementTarget reads its count from
 * PlayerStats, when ProgressFilters.GoalMet holds, when SpoilerPolicy hides a target and how a
 * BrowserEntry filters while hidden. The remaining tests check the lookup tables: region masks and
 * biome text, fish regions, creature prefabs behind trophies, and the CraftingStations and
 * BuildingFilters indexes, which are rebuilt only after the scene's recipes and pieces exist.
 */
using System;
using System.Linq;
using Xunit;
using static RequirementOperator;
using static SoltaTor.TargetKind;
using B = SoltaTor.BuildingFilters;
using C = SoltaTor.CraftingStations;

namespace SoltaTor.Tests;

public class CatalogTests
{
    /// <summary>
    /// Required is 1 and Refresh reads the stats at once. For Enemy goals, Modifier picks the index
    /// into m_enemyStats.
    /// </summary>
    static AchievementTarget Goal(TargetKind kind, string key, PlayerProfile.PlayerStats stats, int modifier = 0)
    {
        var goal = new AchievementTarget { Kind = kind, Key = key, Required = 1, Modifier = modifier };
        goal.Refresh(stats);
        return goal;
    }

    [Fact]
    public void TargetsReadTheirOwnSourceAndNeedOneToComplete()
    {
        var stats = new PlayerProfile.PlayerStats();
        // The sources are listed in TargetKind order from Food, because the test below builds
        // kinds as Food + i; reordering the enum would pair kinds with the wrong source.
        var sources = new[] { stats.m_foodEatenStats, stats.m_itemCraftStats, stats.m_itemPickupStats, stats.m_pickableStats, stats.m_piecesPlacedStats, stats.m_knownCommands, stats.m_knownWorldKeys, stats.m_knownWorlds };
        // Each source gets its own count, 1 to 8, so every progress text shows which dictionary
        // its kind read.
        for (int i = 0; i < 8; i++) sources[i]["k"] = i + 1;
        stats.m_stats[PlayerStatType.Jumps] = 3;
        stats.m_enemyStats[2]["k"] = 9;
        var jumps = new AchievementTarget { Kind = Stat, Stat = PlayerStatType.Jumps, Required = 3 };
        jumps.Refresh(stats);
        // The progress text keeps the raw count over the requirement and does not cap it, so it
        // shows "2 / 1".
        Assert.Equal(new[] { "1 / 1", "2 / 1", "3 / 1", "4 / 1", "5 / 1", "6 / 1", "7 / 1", "8 / 1", "9 / 1", "3 / 3" }, Enumerable.Range(0, 8).Select(i => Goal(Food + i, "k", stats)).Append(Goal(Enemy, "k", stats, 2)).Append(jumps).Select(goal => goal.ProgressText));
        Assert.True(jumps.Complete);
        stats.m_knownWorlds = null;
        // An enemy index of 5 or -1, a World goal after m_knownWorlds is nulled, and null stats
        // all leave the goal unavailable and incomplete, with a dash for the count.
        foreach (var none in new[] { Goal(Enemy, "k", stats, 5), Goal(Enemy, "k", stats, -1), Goal(World, "k", stats), Goal(Food, "k", null) })
            Assert.Equal((false, false, "— / 1"), (none.Available, none.Complete, none.ProgressText));
        // An empty key is never recorded even when a value is stored under it, and Refresh(null)
        // clears an earlier count to 0.
        stats.m_foodEatenStats[""] = 1;
        jumps.Refresh(null);
        Assert.Equal((false, 0f, false, false), (Goal(Food, "", stats).Recorded, jumps.Current, jumps.Recorded, jumps.Complete));
        // Achievement goals read the dependency's unlocked flag, not the stats. Unlocked gives 1 /
        // 1, locked gives 0 / 1 and a null dependency gives a dash.
        string After(Achievement other) { var goal = new AchievementTarget { Kind = TargetKind.Achievement, Dependency = other, Required = 1 }; goal.Refresh(null); return goal.Complete + " " + goal.ProgressText; }
        Assert.Equal(new[] { "True 1 / 1", "False 0 / 1", "False — / 1" }, new[] { new Achievement { m_unlocked = true }, new Achievement(), null }.Select(After));
    }

    [Fact]
    public void GoalsNeedARecordAndMeetTheirOperator()
    {
        // The calls are GoalMet(recorded, value, 1, operator). Without a record even 5 fails
        // AtLeast; otherwise each operator compares the value with 1, and an undefined operator
        // value fails.
        Assert.Equal(new[] { false, true, false, true, false, true, false, true, false, false },
            new[] { (false, 5f, AtLeast), (true, 1f, AtLeast), (true, 0f, AtLeast), (true, 1f, AtMost), (true, 2f, AtMost), (true, 1f, Exactly), (true, 2f, Exactly), (true, 2f, NotExactly), (true, 1f, NotExactly), (true, 1f, (RequirementOperator)9) }
                .Select(c => ProgressFilters.GoalMet(c.Item1, c.Item2, 1f, c.Item3)));
    }

    [Fact]
    public void TargetsStayHiddenUntilKnownOrRecorded()
    {
        using var host = new Host().Scene();
        var stats = host.Stats;
        var item = new ItemDrop.ItemData();
        item.m_shared.m_name = "$item_z";
        bool Hidden(TargetKind kind, string key = "k", TargetInfo info = null, int modifier = 0) => SpoilerPolicy.Hidden(Goal(kind, key, stats, modifier), info);
        // With nothing recorded and undiscovered targets hidden, Enemy, Stat and Craft goals are
        // hidden; Unknown goals never are.
        Assert.True(Hidden(Enemy) && Hidden(Stat) && Hidden(Craft) && !Hidden(Unknown));
        stats.m_enemyStats[0]["k"] = 1;
        // A kill under index 0 reveals an enemy goal that counts under index 1.
        Assert.False(Hidden(Enemy, modifier: 1));
        stats.m_enemyStats[0]["k"] = 0;
        stats.m_enemyStats[1]["k"] = stats.m_itemPickupStats["$item_y"] = 1;
        stats.m_foodEatenStats["zero"] = 0;
        host.Player.m_knownMaterial.Add("$item_z");
        // Zero counts reveal nothing: with index 0 reset to 0, only the goal on index 1, which has
        // its own kill, shows, and a food eaten 0 times stays hidden. Picking up the item reveals
        // its craft target, and a known material reveals the build target that uses it.
        Assert.Equal(new[] { false, true, true, false, false }, new[] { Hidden(Enemy, modifier: 1), Hidden(Enemy, modifier: 2), Hidden(Food, "zero"), Hidden(Craft, "y", new TargetInfo { Key = "$item_y" }), Hidden(Build, "z", new TargetInfo { Item = item }) });
        // Knowing the recipe reveals a craft goal. Turning the setting off reveals everything,
        // even targets with no record.
        host.Player.m_knownRecipes.Add("k");
        Assert.False(Hidden(Craft));
        host.Plugin.Settings.Bind("Display", "HideUndiscoveredTargets", true, "").Value = false;
        Assert.False(Hidden(Enemy, "none"));
    }

    [Fact]
    public void HiddenEntriesPassOnlyTheUndiscoveredBiomeAndNoCategoryFilter()
    {
        using var host = new Host().Scene();
        var entry = new BrowserEntry(Goal(Craft, "$item_x", host.Stats), new TargetInfo { Key = "$item_x", Name = "Axe", Biomes = 1 }, 0);
        // The arguments are, in order, region mask, station, building use, building material and
        // bait; region 0 and empty text mean no filter.
        bool[] Filters() => new[] { entry.Allows(0, "", "", "", ""), entry.Allows(SpoilerPolicy.UnknownRegion, "", "", "", ""), entry.Allows(1, "", "", "", ""),
            entry.Allows(0, C.Unknown, "", "", ""), entry.Allows(0, "", B.Unknown, "", ""), entry.Allows(0, "", "", B.Unknown, ""), entry.Allows(0, "", "", "", FishingCatalog.UnknownBait) };
        // While hidden, the entry shows "???" and its real name is left out of the search text.
        Assert.Equal(("???", false), (entry.Name, entry.Search.Contains("axe")));
        // A hidden entry passes only the no-filter case and the undiscovered region; it fails even
        // its own biome 1.
        Assert.Equal(new[] { true, true, false, false, false, false, false }, Filters());
        host.Player.m_knownRecipes.Add("$item_x");
        // RefreshVisibility returns true when knowing the recipe changes the entry. The entry then
        // leaves the undiscovered region and passes its biome and the unknown-station filter,
        // since no recipe for $item_x was registered.
        Assert.True(entry.RefreshVisibility());
        Assert.Equal(new[] { true, false, true, true, false, false, false }, Filters());
    }

    [Fact]
    public void RegionMasksKeepRegionsAndTheNoFixedMarkerOnlyAlone()
    {
        const int none = BiomeSupplement.NoFixed;
        // Combine keeps NoFixed only when nothing else is given. With 8 it yields 8, (128 | 1, 0)
        // yields 1, two masks are joined (2 | 4 = 6), and UnknownRegion yields 0.
        Assert.Equal(new[] { none, 8, 1, 6, 0 }, new[] { (none, 0), (none, 8), (128 | 1, 0), (2, 4), (SpoilerPolicy.UnknownRegion, 0) }.Select(c => BiomeSupplement.Combine(c.Item1, c.Item2)));
        // NativeRegion reads both the prefab name and the token. Fish3 with $animal_fish4 gives
        // 256 | 4, more than the 4 the token gives alone, and unmapped tokens give 0.
        Assert.Equal(new[] { 16 | 8 | 1, 512 | 256, 4, 256 | 4, 0, 0 }, new[] { ("Fish1", null), (null, "$animal_fish12"), (null, "$animal_fish4"), ("Fish3", "$animal_fish4"), (null, "$animal_fish13"), (null, "$animal_fish") }.Select(c => FishingCatalog.NativeRegion(c.Item1, c.Item2)));
    }

    [Fact]
    public void BiomeTextIsNeverBlankAndTrophiesLeadToTheirCreatures()
    {
        using var host = new Host().Scene();
        // An empty mask and the Other bit alone both read "Other / unclassified". Other is dropped
        // when real biomes are set, and the biome names are joined with " · ".
        Assert.Equal(new[] { "Other / unclassified", "Other / unclassified", "biome_meadows · biome_blackforest", "Undiscovered" }, new[] { 0, TargetCatalog.Other, 8 | 1 | TargetCatalog.Other, SpoilerPolicy.UnknownRegion }.Select(TargetCatalog.BiomeText));
        var trophy = host.Item("$item_trophy", ItemDrop.ItemData.ItemType.Trophy);
        host.Item("$item_wood");
        // Two creature prefabs drop the trophy, and Sync rebuilds the catalog from the scene.
        foreach (var name in new[] { "Boar2", "Boar" }) BrowserScene.Creature(name, "$enemy_boar").gameObject.AddComponent<CharacterDrop>().m_drops.Add(new() { m_prefab = trophy.gameObject });
        TargetCatalog.Sync();
        string[] Prefabs(TargetKind kind, string key, TargetInfo info = null) { var goal = new AchievementTarget { Kind = kind, Key = key }; return TargetCatalog.LocationPrefabs(goal, info ?? TargetCatalog.Resolve(goal)); }
        // A trophy pickup leads to every creature that drops it, in ordinal name order so "Boar"
        // comes before "Boar2". An enemy goal on their shared token gives the same list.
        Assert.Equal(new[] { "Boar", "Boar2", "Boar", "Boar2" }, Prefabs(Pickup, "$item_trophy").Concat(Prefabs(Enemy, "$enemy_boar")));
        // Items that no creature drops, and craft goals, list no creatures.
        Assert.Empty(Prefabs(Pickup, "$item_wood").Concat(Prefabs(Craft, "$item_trophy")));
        var many = Enumerable.Range(0, 20).Select(i => "c" + i).ToArray();
        // At most 16 prefabs are returned, the first ones in ordinal order: c0, c1, c10 to c19,
        // then c2 to c5.
        Assert.Equal(many.Order(StringComparer.Ordinal).Take(16), Prefabs(Enemy, "x", new TargetInfo { CreaturePrefabs = many.ToHashSet() }));
    }

    [Fact]
    public void StationsAndBuildingCategoriesSortByNameAndFilterOnlyTheirKind()
    {
        using var host = new Host().Scene();
        // The translations give the shown names that the stations and materials are sorted by.
        foreach (var (key, word) in new[] { ("piece_workbench", "Workbench"), ("piece_cauldron", "Cauldron"), ("item_wood", "Ash wood"), ("item_stone", "Stone") }) Localization.instance.m_translations[key] = word;
        CraftingStation Station(string token) { var station = BrowserScene.Prefab(token).AddComponent<CraftingStation>(); station.m_name = token; return station; }
        var soup = host.Item("$item_soup");
        host.Recipe(soup, Station("$piece_workbench"));
        host.Recipe(soup, Station("$piece_cauldron"));
        host.Recipe(soup);
        // This forge recipe is disabled and must not count as a station.
        host.Recipe(soup, Station("$piece_forge")).m_enabled = false;
        BrowserScene.Prefab("oven").AddComponent<CookingStation>().m_conversion.Add(new() { m_to = soup });
        // Rebuild indexes the recipes and cooking stations present at that moment, so it runs
        // after they are added.
        C.Rebuild();
        var stations = C.For("item_soup");
        // Stations sort by shown name without regard to case, so the untranslated "oven" lands
        // between "Hand crafting" and "Workbench". The stationless recipe counts as hand crafting,
        // lookup works without the leading $, and an item with no recipe gets "Unmapped recipe".
        Assert.Equal(new[] { "Cauldron", "Hand crafting", "oven", "Workbench", "Unmapped recipe" }, stations.Concat(C.For("$item_none")).Select(C.Name));
        // An empty station filter passes anything. A set one passes crafts made at the chosen
        // station, fails the disabled recipe's station and fails non-craft kinds.
        Assert.Equal(new[] { true, true, false, false }, new[] { C.Allows(Build, null, ""), C.Allows(Craft, stations, "$piece_cauldron"), C.Allows(Craft, stations, "$piece_forge"), C.Allows(Build, stations, "$piece_cauldron") });
        BrowserScene.Piece("wall", "$piece_wall", Piece.UsageTagFlags.Structure | Piece.UsageTagFlags.Crafting, host.Item("$item_stone"), host.Item("$item_wood"));
        BrowserScene.Piece("bare", "$piece_bare");
        BrowserScene.Piece("hammer", "$piece_repair").m_repairPiece = true;
        B.Rebuild();
        var wall = B.For("wall");
        var bare = B.For("$piece_bare");
        // Uses come out as their flag values in text. Materials sort by shown name ("Ash wood"
        // before "Stone") rather than requirement order, and a piece with neither gets Unknown for
        // both.
        Assert.Equal(new[] { "1", "32", "item_wood", "item_stone", B.Unknown, B.Unknown }, B.Uses(wall).Concat(B.Materials(wall)).Concat(B.Uses(bare)).Concat(B.Materials(bare)));
        // The repair tool is left out of the building index.
        Assert.Null(B.For("hammer"));
        // Non-build kinds pass only while both filters are empty. A build passes when the use and
        // material filters match its values, and a bare piece matches the Unknown values.
        Assert.Equal(new[] { true, true, true, false, false, false }, new[] { B.Allows(Craft, wall, "", ""), B.Allows(Build, wall, "32", "item_wood"), B.Allows(Build, bare, B.Unknown, B.Unknown),
            B.Allows(Build, wall, "4", ""), B.Allows(Build, wall, "", "item_copper"), B.Allows(Craft, wall, "1", "") });
    }
}
