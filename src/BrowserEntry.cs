/*
 * Wraps each achievement target as a browser row that caches its name, subtitle and lower-case
 * search text, and swaps them for placeholders while SpoilerPolicy hides the target. Filter-facing
 * values (region, stations, building, baits) also collapse to empty or unknown while hidden.
 * BrowserLoad builds these rows over repeated Step calls. The first call refreshes the shared
 * catalogs, and each later call adds up to 16 rows or stops once about 4 ms have passed.
 */
using System;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace SoltaTor;

public sealed class BrowserEntry
{
    public readonly AchievementTarget Goal;
    public readonly TargetInfo Info;
    public readonly int Order;
    private readonly string[] allStations;
    private readonly BuildingCategory allBuilding;
    public bool Hidden { get; private set; }
    public string Name { get; private set; }
    public string Search { get; private set; }
    public string Subtitle { get; private set; }
    /// <summary>
    /// While hidden, this reports only the UnknownRegion bit rather than the real mask, so a biome
    /// filter matches a hidden row only when that bit is included.
    /// </summary>
    public int Region => Hidden ? SpoilerPolicy.UnknownRegion : TargetCatalog.Mask(Info);
    public string[] Stations => Hidden ? Array.Empty<string>() : allStations;
    public BuildingCategory Building => Hidden ? null : allBuilding;
    public string[] Baits => Hidden ? Array.Empty<string>() : FishingCatalog.BaitsFor(Info);
    public bool CanPreview => !Hidden && Goal.Kind == TargetKind.Enemy;
    public bool ItemTooltip => !Hidden && Info.Item != null && Info.Baits == null;
    public string ProgressText => Hidden ? "??? / ???" : Goal.ProgressText;

    public BrowserEntry(AchievementTarget goal, TargetInfo info, int order)
    {
        Goal = goal; Info = info; Order = order;
        // Stations and building category are resolved once, here. This relies on CraftingStations
        // and BuildingFilters already being rebuilt, which BrowserLoad does in its first Step.
        allStations = goal.Kind == TargetKind.Craft ? CraftingStations.For(goal.Key) : Array.Empty<string>();
        allBuilding = goal.Kind == TargetKind.Build ? BuildingFilters.For(goal.Key) : null;
        Refresh();
    }

    public bool RefreshVisibility()
    {
        // Returns false when the hidden state is unchanged, so callers can skip redrawing. True
        // means the name, subtitle and search text were recomputed.
        if (Hidden == SpoilerPolicy.Hidden(Goal, Info)) return false;
        Refresh();
        return true;
    }

    private void Refresh()
    {
        // Hidden is set before the text below because Stations and Building read it and must
        // already reflect the new state.
        Hidden = SpoilerPolicy.Hidden(Goal, Info);
        Name = Hidden ? "???" : Info.Name;
        if (!Hidden) TargetCatalog.Classify(Info);
        // The result is the kind name, " · ", then a detail that depends on the kind: the station
        // list for crafts, use and material names for builds, and biome text for everything else.
        Subtitle = AchievementData.KindName(Goal.Kind) + " · " + (Hidden ? SpoilerPolicy.Unknown :
            (Goal.Kind == TargetKind.Craft ? CraftingStations.Describe(Stations) :
             (Goal.Kind == TargetKind.Build ? BuildingFilters.Describe(Building) :
              TargetCatalog.BiomeText(Info.Biomes))));
        // Hidden rows are searchable only by "???" and the unknown label, so typing a real name
        // cannot reveal them.
        Search = Hidden ? ("??? " + SpoilerPolicy.Unknown).ToLowerInvariant() : (Name + " " + Goal.Key + " " + Subtitle + " " + TargetCatalog.BiomeText(Info.Biomes) + " " + FishingCatalog.Describe(Info)).ToLowerInvariant();
    }

    public Sprite Icon(Achievement achievement)
    {
        return Hidden ? TargetCatalog.IconFor(null, achievement) : TargetCatalog.IconFor(Info, achievement);
    }

    public bool Allows(int biome, string station, string usage, string material, string bait)
    {
        // A biome of 0 means no biome filter. Otherwise any shared bit passes; for example, a
        // biome of 4 against a region of 6 passes.
        if (biome != 0 && (Region & biome) == 0) return false;
        // Hidden rows pass only when no station, usage, material or bait filter is set, because
        // their real values are withheld.
        if (Hidden) return string.IsNullOrEmpty(station) && string.IsNullOrEmpty(usage) && string.IsNullOrEmpty(material) && string.IsNullOrEmpty(bait);
        return CraftingStations.Allows(Goal.Kind, Stations, station) && BuildingFilters.Allows(Goal.Kind, Building, usage, material) && FishingCatalog.Allows(Goal.Kind, Info, bait);
    }
}

public sealed class BrowserLoad
{
    private readonly System.Collections.Generic.IList<AchievementTarget> goals;
    private bool prepared;
    public readonly System.Collections.Generic.List<BrowserEntry> Entries = new();
    public int Total => goals.Count;
    /// <summary>
    /// Requiring prepared keeps an empty goal list incomplete until one Step has run the catalog
    /// preparation.
    /// </summary>
    public bool Complete => prepared && Entries.Count == goals.Count;
    public double CatalogMs { get; private set; }
    public double EntriesMs { get; private set; }
    public int Steps { get; private set; }
    public BrowserLoad(System.Collections.Generic.IList<AchievementTarget> goals) { this.goals = goals; }
    public void Step()
    {
        if (Complete) return;
        Steps++;
        // The first Step only prepares the catalogs and returns, so no rows are built until the
        // next call.
        if (!prepared)
        {
            var timer = Stopwatch.StartNew();
            TargetCatalog.Sync();
            // Station and building lookups are rebuilt only when some goal actually needs them.
            if (goals.Any(goal => goal.Kind == TargetKind.Craft)) CraftingStations.Rebuild();
            if (goals.Any(goal => goal.Kind == TargetKind.Build)) BuildingFilters.Rebuild();
            CatalogMs = timer.Elapsed.TotalMilliseconds;
            prepared = true;
            return;
        }
        var sliceTimer = Stopwatch.StartNew();
        var batch = 0;
        // The time check comes after each add, so every step adds at least one row. For example,
        // 40 goals need at least three more steps (16, 16, 8).
        while (Entries.Count < goals.Count && batch < 16)
        {
            var goal = goals[Entries.Count];
            // Order is the goal's index, taken from the row count before Add.
            Entries.Add(new BrowserEntry(goal, TargetCatalog.Resolve(goal, false), Entries.Count));
            batch++;
            if (sliceTimer.Elapsed.TotalMilliseconds >= 4d) break;
        }
        // EntriesMs accumulates across steps, while CatalogMs is measured once.
        EntriesMs += sliceTimer.Elapsed.TotalMilliseconds;
    }
}
