/*
 * Decides whether a target's details are withheld. A target shows when the policy is off, the goal
 * is missing, unknown or complete, or recorded progress is above zero. Enemies stay hidden until
 * the first enemy stats table has a positive count for the key. Food, craft, build, pickup and
 * pickable goals stay hidden until any of three keys is known, and every other kind stays hidden.
 */
using System;
using System.Collections.Generic;

namespace SoltaTor;

public static class SpoilerPolicy
{
    /// <summary>
    /// Bit 22 serves as the region mask for hidden rows.
    /// </summary>
    public const int UnknownRegion = 1 << 22;
    public static Func<bool> Enabled = () => true;
    public static string Unknown => Progress.Korean ? "미확인 항목" : "Undiscovered target";
    /// <summary>
    /// A stored count of zero counts as unknown.
    /// </summary>
    private static bool Has(Dictionary<string, float> values, string key) { return values != null && !string.IsNullOrEmpty(key) && values.TryGetValue(key, out var value) && value > 0f; }
    public static bool Hidden(AchievementTarget goal, TargetInfo info)
    {
        if (!Enabled() || goal == null || goal.Kind == TargetKind.Unknown || goal.Complete || goal.Recorded && goal.Current > 0f) return false;
        var stats = Progress.CurrentStats();
        // Only the first table of m_enemyStats is consulted.
        if (goal.Kind == TargetKind.Enemy) return stats?.m_enemyStats == null || stats.m_enemyStats.Length == 0 || !Has(stats.m_enemyStats[0], goal.Key);
        if (goal.Kind != TargetKind.Food && goal.Kind != TargetKind.Craft && goal.Kind != TargetKind.Build &&
            goal.Kind != TargetKind.Pickup && goal.Kind != TargetKind.Pickable) return true;
        // The goal key, target key and item name are tried in turn, skipping any that are null or
        // empty.
        var keys = new[] { goal.Key, info?.Key, info?.Item?.m_shared?.m_name };
        foreach (var key in keys)
        {
            if (string.IsNullOrEmpty(key)) continue;
            if (Known(key, Player.m_localPlayer, stats)) return false;
        }
        return true;
    }
    public static bool Known(string key, Player player, PlayerProfile.PlayerStats stats)
    {
        // Knowledge held by the local player is checked first, and a missing player falls through
        // to the recorded stats.
        if (player && (player.IsMaterialKnown(key) || player.IsRecipeKnown(key))) return true;
        return stats != null && (Has(stats.m_itemPickupStats, key) || Has(stats.m_itemCraftStats, key) ||
            Has(stats.m_foodEatenStats, key) || Has(stats.m_pickableStats, key) || Has(stats.m_piecesPlacedStats, key));
    }
}
