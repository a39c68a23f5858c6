/*
 * Tests the history filter chips added to the crafting window and the "!" badge put on inventory
 * slots for food that has never been eaten. Each test builds a fresh Host and fills its player
 * stats through Kitchen. It then drives the real view, slot or filter code and reads back what is
 * visible. Stat or setting changes reach an already open view or filled slot only after host.Step
 * runs a frame. The last two tests call the filter rules and the IL rewrite directly, without any
 * window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using SeneaLUI.Components;
using SeneaLUI.Inv;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace SoltaTor.Tests;

public class FilterBadgeTests
{
    // Bread (crafted, never eaten), Stew (food, never crafted), Axe (not food, never crafted), Club (crafted).
    static Dictionary<string, ItemDrop> Kitchen(Host host)
    {
        host.Scene();
        var items = new Dictionary<string, ItemDrop>
        {
            ["Bread"] = host.Item("$Bread", ItemType.Consumable, 30), ["Stew"] = host.Item("$Stew", ItemType.Consumable, 40),
            ["Axe"] = host.Item("$Axe", ItemType.Tool), ["Club"] = host.Item("$Club", ItemType.OneHandedWeapon),
            ["Wood"] = host.Item("$Wood"), ["Raspberries"] = host.Item("$Raspberries", ItemType.Consumable, 10),
        };
        // Only these four get recipes, so the crafting list always holds exactly Bread, Stew, Axe
        // and Club in that order; Wood and Raspberries serve only the slot badge tests.
        foreach (string name in new[] { "Bread", "Stew", "Axe", "Club" }) host.Recipe(items[name]);
        // Stats are keyed by the item's name token including the leading "$", the same string
        // passed to host.Item.
        host.Stats.m_itemCraftStats["$Bread"] = 1; host.Stats.m_itemCraftStats["$Club"] = 2;
        host.Stats.m_foodEatenStats["$Raspberries"] = 3;
        return items;
    }

    static CraftView Open(Host host) { var view = CraftView.Create(new GameObject("gui").transform); view.Open(host.Player, null); return view; }
    static ChipBar Bar(CraftView view) => ChipBar.Of(view._panel.Find("achievement-history-filter"));
    /// <summary>
    /// Row order is kept, so the expected strings also check ordering; when no row is visible the
    /// result is an empty string.
    /// </summary>
    static string Shown(CraftView view) => string.Join(",", view._rows.Where(r => r.Visible).Select(r => r.Recipe.m_item.name));
    static Transform Badge(Slot slot) => slot.Root.Find("overlay/achievement-uneaten");
    /// <summary>
    /// A missing badge object counts as hidden, so the check also works on slots that never created
    /// one.
    /// </summary>
    static bool BadgeShown(Slot slot) => Badge(slot) is Transform b && b.gameObject.activeInHierarchy;

    [Fact]
    public void ChipsFilterTheCraftingWindowByHistory()
    {
        using var host = new Host();
        Kitchen(host);
        var view = Open(host);
        ChipBar bar = Bar(view);
        Assert.True(bar.Root.gameObject.activeInHierarchy);
        // Chips 0, 1 and 2 are these labels in this order; Click and On below use the same
        // indices.
        Assert.Equal(new[] { "All history", "Not crafted", "Not eaten" }, bar.Labels);
        Assert.Equal(new Vector2(22f, -56f), bar.Root.anchoredPosition);
        // The list makes room for the bar: with the bar at y = -56, the list's top sits at -(56 +
        // bar height + 10) and its height shrinks by that amount plus 22.
        Assert.Equal(-(56f + bar.Height + 10f), view._listView.anchoredPosition.y);
        Assert.Equal(view._panel.sizeDelta.y - 56f - bar.Height - 10f - 22f, view._listView.sizeDelta.y);
        Assert.Equal("Bread,Stew,Axe,Club", Shown(view));
        // Not crafted: Bread (1) and Club (2) have craft counts, which leaves Stew and Axe.
        bar.Click(1);
        Assert.Equal(1, bar.On);
        Assert.Equal("Stew,Axe", Shown(view));
        // Not eaten: Axe and Club are not food, and neither Bread nor Stew has an eaten count, so
        // both food rows pass.
        bar.Click(2);
        Assert.Equal("Bread,Stew", Shown(view));
        bar.Click(1);
        // Writing the stat alone changes nothing on screen; the 0.4 s frame lets the view re-read
        // history, after which Stew counts as crafted and only Axe is left.
        host.Stats.m_itemCraftStats["$Stew"] = 1;
        host.Step(1, 0.4f);
        Assert.Equal("Axe", Shown(view));
        // Search and chip combine: "bread" matches only Bread, which is already crafted, so
        // nothing is shown.
        view.Search("bread");
        host.Step();
        Assert.Equal("", Shown(view));
        bar.Click(2);
        Assert.Equal("Bread", Shown(view));
        // Chip 0 drops the history rule, but the search text still applies.
        bar.Click(0);
        Assert.Equal("Bread", Shown(view));
        view.Search("");
        host.Step();
        Assert.Equal("Bread,Stew,Axe,Club", Shown(view));
    }

    [Fact]
    public void LanguageAndSwitchOffRelayTheBar()
    {
        using var host = new Host();
        Kitchen(host);
        var view = Open(host);
        Bar(view).Click(1);
        // Binding a key that is already bound returns the same config entry, so assigning Value
        // here changes the live setting the plugin reads.
        host.Plugin.Settings.Bind("Display", "Language", HintLanguage.Auto, "").Value = HintLanguage.Korean;
        host.Step();
        // The labels are rebuilt in the new language while the chosen chip and its filtering
        // survive the rebuild.
        Assert.Equal(new[] { "기록 전체", "미제작", "미섭취" }, Bar(view).Labels);
        Assert.Equal("Stew,Axe", Shown(view));
        // Turning the filters off hides the bar, moves the list back up to -56 and drops the
        // active filter instead of keeping it.
        host.Plugin.Settings.Bind("Display", "RecipeHistoryFilters", true, "").Value = false;
        host.Step();
        Assert.False(Bar(view).Root.gameObject.activeInHierarchy);
        Assert.Equal(-56f, view._listView.anchoredPosition.y);
        Assert.Equal("Bread,Stew,Axe,Club", Shown(view));
    }

    [Fact]
    public void UneatenFoodSlotsShowABadgeUntilEaten()
    {
        using var host = new Host();
        var items = Kitchen(host);
        var inventory = new GameObject("inventory").transform;
        // Three slots 70 apart: a food with a recipe that was never eaten, a material, and a food
        // with an eaten count.
        var slots = new[] { "Bread", "Wood", "Raspberries" }.Select((name, i) =>
        {
            var slot = new Slot(inventory, "slot" + i, i * 70f, 0f, 64, 48, "frame", true);
            slot.Set(items[name].m_itemData);
            return slot;
        }).ToArray();
        // Only Bread gets a badge; Raspberries has been eaten 3 times and Wood is not food.
        Assert.Equal(new[] { true, false, false }, slots.Select(BadgeShown));
        var mark = Badge(slots[0]).GetComponentInChildren<TMPro.TextMeshProUGUI>();
        Assert.Equal("!", mark.text);
        Assert.Equal(AddonTheme.Warning, mark.color);
        // A frame with nothing changed keeps the badge; the following steps show each refresh
        // re-checks the eaten count in both directions.
        host.Step(1, 0.4f);
        Assert.True(BadgeShown(slots[0]));
        host.Stats.m_foodEatenStats["$Bread"] = 1;
        host.Step(1, 0.4f);
        Assert.False(BadgeShown(slots[0]));
        host.Stats.m_foodEatenStats.Remove("$Bread");
        host.Step(1, 0.4f);
        Assert.True(BadgeShown(slots[0]));
        // Clearing the slot, or hiding its icon after a Set, removes the badge even for uneaten
        // food.
        slots[0].Clear();
        Assert.False(BadgeShown(slots[0]));
        slots[0].Set(items["Bread"].m_itemData);
        slots[0].SetIcon(null, false);
        Assert.False(BadgeShown(slots[0]));
    }

    [Fact]
    public void NoBadgeWhileTheSettingIsOff()
    {
        using var host = new Host();
        var items = Kitchen(host);
        // With the setting off, Set shows no badge; turning it on takes effect at the next Set,
        // while turning it off again takes effect at the next frame without another Set.
        host.Plugin.Settings.Bind("Display", "UneatenFoodBadges", true, "").Value = false;
        var slot = new Slot(new GameObject("inventory").transform, "slot", 0f, 0f, 64, 48, "frame", true);
        slot.Set(items["Bread"].m_itemData);
        Assert.False(BadgeShown(slot));
        host.Plugin.Settings.Bind("Display", "UneatenFoodBadges", true, "").Value = true;
        slot.Set(items["Bread"].m_itemData);
        Assert.True(BadgeShown(slot));
        host.Plugin.Settings.Bind("Display", "UneatenFoodBadges", true, "").Value = false;
        host.Step(1, 0.4f);
        Assert.False(BadgeShown(slot));
    }

    [Fact]
    public void HistoryRulesDecideWhatPasses()
    {
        // Uncrafted passes only when Craft is Missing, and a Hidden craft row blocks it even when
        // Food is Missing; Uneaten mirrors this for Food. All passes even a default ItemHistory.
        Assert.True(ProgressFilters.Allows(new ItemHistory { Craft = History.Missing }, RecipeHistoryFilter.Uncrafted));
        Assert.False(ProgressFilters.Allows(new ItemHistory { Craft = History.Done }, RecipeHistoryFilter.Uncrafted));
        Assert.False(ProgressFilters.Allows(new ItemHistory { Craft = History.Hidden, Food = History.Missing }, RecipeHistoryFilter.Uncrafted));
        Assert.True(ProgressFilters.Allows(new ItemHistory { Food = History.Missing }, RecipeHistoryFilter.Uneaten));
        Assert.False(ProgressFilters.Allows(new ItemHistory { Food = History.Hidden, Craft = History.Missing }, RecipeHistoryFilter.Uneaten));
        Assert.False(ProgressFilters.Allows(new ItemHistory { Food = History.Done }, RecipeHistoryFilter.Uneaten));
        Assert.True(ProgressFilters.Allows(new ItemHistory(), RecipeHistoryFilter.All));

        using var host = new Host();
        var items = Kitchen(host);
        var stats = host.Stats; var bread = items["Bread"].m_itemData;
        // True only for food with no eaten count; an eaten count, a non-food item, a null item or
        // null stats all give false.
        Assert.True(ProgressFilters.MissingFood(bread, stats));
        Assert.False(ProgressFilters.MissingFood(items["Raspberries"].m_itemData, stats));
        Assert.False(ProgressFilters.MissingFood(items["Wood"].m_itemData, stats));
        Assert.False(ProgressFilters.MissingFood(bread, null));
        Assert.False(ProgressFilters.MissingFood(null, stats));
        // A stored count of zero still counts as never eaten.
        stats.m_foodEatenStats["$Bread"] = 0;
        Assert.True(ProgressFilters.MissingFood(bread, stats));
        // A consumable built with the numeric argument but an empty name token gives false.
        var nameless = host.Item("", ItemType.Consumable, 5).m_itemData;
        Assert.False(ProgressFilters.MissingFood(nameless, stats));
    }

    [Fact]
    public void TranspilerRefusesFilterWithoutExactlyOneVisibleStore()
    {
        using var host = new Host();
        // A factory, so each call yields a separate CodeInstruction and the second case really
        // holds two stores to Row.Visible.
        Func<CodeInstruction> visible = () => new CodeInstruction(OpCodes.Stfld, AccessTools.Field(typeof(CraftView.Row), "Visible"));
        var other = new CodeInstruction(OpCodes.Stfld, AccessTools.Field(typeof(CraftView), "_bodyTop"));
        // ToList enumerates the whole result, so a refusal raised while yielding still happens
        // inside Assert.Throws. Zero stores and two stores are both refused.
        Assert.Throws<NotSupportedException>(() => CraftFilters.Transpiler(new[] { other, new CodeInstruction(OpCodes.Ret) }).ToList());
        Assert.Throws<NotSupportedException>(() => CraftFilters.Transpiler(new[] { visible(), visible(), new CodeInstruction(OpCodes.Ret) }).ToList());
        // With exactly one Visible store, only one field store remains and a load of argument 0
        // plus a call are added before the ret, so three instructions come out as four.
        var code = CraftFilters.Transpiler(new[] { other, visible(), new CodeInstruction(OpCodes.Ret) }).ToList();
        Assert.Equal(new[] { OpCodes.Stfld, OpCodes.Ldarg_0, OpCodes.Call, OpCodes.Ret }, code.Select(c => c.opcode));
    }
}
