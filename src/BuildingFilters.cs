/*
 * Builds lookups from the scene's prefabs. Each piece name, and each prefab name not already
 * taken, maps to a shared BuildingCategory that collects usage flag bits and material keys, and
 * each material key maps to a display name. Filter options are strings: decimal values for single
 * usage flags and item keys for materials, with "@unknown" standing in when none exist. Rebuild
 * must run before For can return anything, and usage display names are cached after their first
 * lookup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace SoltaTor;

public static class BuildingFilters
{
    public const string Unknown = "@unknown";
    private static readonly Dictionary<string, BuildingCategory> pieces = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, string> materials = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, string> uses = new(StringComparer.Ordinal);
    /// <summary>
    /// Keeps only single-bit members, such as 1, 2 and 4, and drops 0 and combined values such as
    /// 3, so each option maps to exactly one bit.
    /// </summary>
    private static readonly Piece.UsageTagFlags[] flags = ((Piece.UsageTagFlags[])Enum.GetValues(typeof(Piece.UsageTagFlags))).Where(value => (int)value > 0 && ((int)value & ((int)value - 1)) == 0).ToArray();
    public static void Reset() { pieces.Clear(); materials.Clear(); uses.Clear(); }
    public static void Rebuild()
    {
        Reset();
        var scene = ZNetScene.instance;
        // With no scene loaded, the maps stay empty after Reset, and For then returns null.
        if (!scene || scene.m_prefabs == null) return;
        foreach (var prefab in scene.m_prefabs)
        {
            var piece = prefab ? prefab.GetComponent<Piece>() : null;
            if (!piece || string.IsNullOrEmpty(piece.m_name) || piece.m_repairPiece || piece.m_removePiece) continue;
            // Pieces that share an m_name share one category, so their usage bits and materials
            // merge. The prefab name becomes an alias for that same object, and the first prefab
            // to claim a name keeps it.
            if (!pieces.TryGetValue(piece.m_name, out var info)) pieces[piece.m_name] = info = new BuildingCategory();
            if (!string.IsNullOrEmpty(prefab.name) && !pieces.ContainsKey(prefab.name)) pieces[prefab.name] = info;
            info.Usage |= (int)piece.m_usage;
            if (piece.m_resources == null) continue;
            foreach (var requirement in piece.m_resources)
            {
                var resource = requirement?.m_resItem;
                if (!resource || resource.m_itemData?.m_shared == null) continue;
                // The prefab object name is the preferred key, with the shared item name as a
                // fallback.
                var key = resource.gameObject ? resource.gameObject.name : null;
                if (string.IsNullOrEmpty(key)) key = resource.m_itemData.m_shared.m_name;
                if (string.IsNullOrEmpty(key)) continue;
                info.Materials.Add(key);
                var name = resource.m_itemData.m_shared.m_name;
                // When several pieces use the same key, the last display name written wins.
                materials[key] = string.IsNullOrEmpty(name) ? key : TargetCatalog.Localize(name);
            }
        }
    }
    public static BuildingCategory For(string key) { return string.IsNullOrEmpty(key) || !pieces.TryGetValue(key, out var info) ? null : info; }
    public static string[] Uses(BuildingCategory info)
    {
        // For example, a Usage of 5 yields ["1", "4"] when both are flag members. No matching bit
        // yields the single "@unknown" option.
        var result = info == null ? Array.Empty<string>() : flags.Where(flag => (info.Usage & (int)flag) != 0).Select(flag => ((int)flag).ToString(CultureInfo.InvariantCulture)).ToArray();
        return result.Length == 0 ? new[] { Unknown } : result;
    }
    public static string[] Materials(BuildingCategory info)
    {
        if (info == null || info.Materials.Count == 0) return new[] { Unknown };
        // Sorted by display name in the current culture, with ties broken by the raw key so the
        // order stays stable.
        return info.Materials.OrderBy(MaterialName, StringComparer.CurrentCulture).ThenBy(value => value, StringComparer.Ordinal).ToArray();
    }
    public static string UsageName(string key)
    {
        if (string.IsNullOrEmpty(key)) return Progress.Korean ? "전체 용도" : "All uses";
        if (key == Unknown || !int.TryParse(key, out var value)) return Progress.Korean ? "용도 미확인" : "Unmapped use";
        if (uses.TryGetValue(key, out var cached)) return cached;
        var flag = (Piece.UsageTagFlags)value;
        var member = typeof(Piece.UsageTagFlags).GetField(flag.ToString());
        string display = null;
        // Reflection looks on each attribute of the enum member for a DisplayName field or
        // property, and the first non-empty value wins.
        if (member != null) foreach (var attribute in member.GetCustomAttributes(false))
            { var attributeType = attribute.GetType(); display = attributeType.GetField("DisplayName")?.GetValue(attribute) as string ?? attributeType.GetProperty("DisplayName")?.GetValue(attribute, null) as string; if (!string.IsNullOrEmpty(display)) break; }
        // The fallback enum name is cached too, so the reflection runs once per key.
        return uses[key] = string.IsNullOrEmpty(display) ? flag.ToString() : TargetCatalog.Localize(display);
    }
    public static string MaterialName(string key)
    {
        if (string.IsNullOrEmpty(key)) return Progress.Korean ? "전체 재료" : "All materials";
        if (key == Unknown) return Progress.Korean ? "재료 미확인·없음" : "Unmapped / no materials";
        return materials.TryGetValue(key, out var value) ? value : TargetCatalog.Localize(key);
    }
    public static string Describe(BuildingCategory info) { return string.Join(" · ", Uses(info).Select(UsageName).Concat(Materials(info).Select(MaterialName)).ToArray()); }
    public static bool Allows(TargetKind kind, BuildingCategory info, string usage, string material)
    {
        // With no usage or material filter, every kind passes. Otherwise only Build rows can
        // match, and a null category matches only "@unknown".
        if (string.IsNullOrEmpty(usage) && string.IsNullOrEmpty(material)) return true;
        return kind == TargetKind.Build && (string.IsNullOrEmpty(usage) || Array.IndexOf(Uses(info), usage) >= 0) && (string.IsNullOrEmpty(material) || Array.IndexOf(Materials(info), material) >= 0);
    }
}
