/*
 * Tests plugin start and unload. Each feature is installed on its own with its Harmony patches and
 * logged as enabled or disabled, and unloading removes every patch. A dedicated server enables
 * only the location query service. A feature whose installer throws is left off with its patches
 * undone, while later features still install.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace SoltaTor.Tests;

public class StartTests
{
    /// <summary>
    /// The eleven names expected in the "Feature enabled" log lines.
    /// </summary>
    static readonly string[] Features = { "Location query service", "Item tooltip history", "Crafting detail history",
        "Unkilled creature badges", "Recipe history filters", "Uneaten food badges", "Unbuilt building badges",
        "Achievement detail browser", "Creature / trophy location markers", "Creature portraits", "SeneaL API settings" };

    [Fact]
    public void EveryFeatureIsEnabledAtStartAndUnloadingRestoresTheHost()
    {
        ItemDrop.ItemData Bread(Host h)
        {
            var bread = h.Item("$item_bread", ItemDrop.ItemData.ItemType.Consumable, 20);
            h.Recipe(bread);
            // One recorded craft gives the bread history to show, so its tooltip gets two rows.
            h.Stats.m_itemCraftStats["$item_bread"] = 1;
            return bread.m_itemData;
        }
        using (var host = new Host())
        {
            foreach (string feature in Features)
                Assert.Contains("Feature enabled: " + feature + " (structural checks passed).", Host.Log);
            Assert.DoesNotContain("Feature disabled", Host.Log);
            Assert.Contains("Ready: 11 independent features enabled; character action records remain read-only.", Host.Log);
            var item = Bread(host.Scene());
            Assert.Equal(2, SeneaLUI.Inv.Tips.ForItem(item, 1, false, 0).Rows.Count);
            BepInEx.Bootstrap.Chainloader.Unload();
            // After unloading, no patched method keeps any patch owner.
            Assert.All(Harmony.GetAllPatchedMethods(), method => Assert.Empty(Harmony.GetPatchInfo(method).Owners));
            Assert.Empty(SeneaLUI.Inv.Tips.ForItem(item, 1, false, 0).Rows);
        }
    }

    [Fact]
    public void DedicatedServerEnablesOnlyTheLocationQueryService()
    {
        // The ZNet marked dedicated exists before the plugin starts, so startup takes the server
        // path.
        using var host = new Host(before: _ => new GameObject("znet").AddComponent<ZNet>().m_isDedicated = true);
        Assert.Single(BepInEx.Logging.Logger.Lines, line => line.Contains("Feature enabled"));
        Assert.Contains("Feature enabled: Location query service", Host.Log);
        Assert.Contains("Dedicated server: location provider only", Host.Log);
    }

    [Fact]
    public void AFeatureWhoseInstallThrowsIsLeftOffWithItsPatchesUndone()
    {
        var warnings = new System.Collections.Generic.List<string>();
        var target = AccessTools.Method(typeof(SeneaLUI.Inv.CraftData), "Unrepeat");
        var postfix = new HarmonyMethod(typeof(StartTests), nameof(Shout));
        using var session = new FeatureSession("test.session", _ => { }, warnings.Add);
        // The installer patches Unrepeat and then throws. Enable returns false and undoes the
        // patch, so the next call comes back unchanged.
        Assert.False(session.Enable("broken", "Broken", h => { h.Patch(target, postfix: postfix); throw new MissingFieldException("gone"); }, null));
        Assert.Equal("a", SeneaLUI.Inv.CraftData.Unrepeat("a"));
        Assert.True(session.Enable("working", "Working", h => h.Patch(target, postfix: postfix), null));
        Assert.Equal("A", SeneaLUI.Inv.CraftData.Unrepeat("a"));
        // Count includes only features whose install succeeded.
        Assert.Equal(1, session.Count);
        Assert.False(session.Has("broken"));
        Assert.Contains("Feature disabled: Broken. MissingFieldException: gone", warnings);
    }

    /// <summary>
    /// Postfix that uppercases the result, so a live patch is visible in the return value.
    /// </summary>
    static void Shout(ref string __result) => __result = __result.ToUpperInvariant();
}
