/*
 * Checks the crafting and food history lines shown in item tooltips and in the crafting window's
 * detail text. Start builds a host with three items, a recipe only for bread and a few stats.
 * Tests then change stats, achievement triggers or display settings and read the outcome through
 * Tips.ForItem, Progress.Item or the detail text. Tooltips are built when asked for, so they show
 * a stat change at once, while an open detail view changes only after host.Step.
 */
using System.Linq;
using SeneaLUI.Components;
using SeneaLUI.Inv;
using UnityEngine;
using Xunit;

namespace SoltaTor.Tests;

public class HistoryTests
{
    /// <summary>
    /// Hex colours expected in the detail text's color tags: Green marks a done entry, Yellow a
    /// missing one.
    /// </summary>
    const string Green = "9EDB93", Yellow = "F3C46C";
    /// <summary>
    /// Filled by Start; xUnit makes a new class instance for each test, so these are never shared
    /// between tests.
    /// </summary>
    ItemDrop bread, wood, berries; Recipe recipe;

    // Bread: food with a recipe, crafted once; Wood: plain material; Raspberries: food without a recipe, eaten twice.
    Host Start()
    {
        var host = new Host().Scene();
        // Only bread has a translation, so its title reads "Bread" while wood's title stays the
        // bare key.
        Localization.instance.m_translations["item_bread"] = "Bread";
        bread = host.Item("$item_bread", ItemDrop.ItemData.ItemType.Consumable, 30);
        wood = host.Item("$item_wood");
        berries = host.Item("$item_raspberries", ItemDrop.ItemData.ItemType.Consumable, 10);
        recipe = host.Recipe(bread);
        host.Stats.m_itemCraftStats["$item_bread"] = 1; host.Stats.m_foodEatenStats["$item_raspberries"] = 2;
        return host;
    }
    static Tip Tip(ItemDrop item) => Tips.ForItem(item.m_itemData, 1, false, 0);
    static string Rows(Tip tip) => string.Join("; ", tip.Rows.Select(r => r.Label + "=" + r.Value));
    /// <summary>
    /// Classes a row's value colour by its strongest channel: Green 9EDB93 has G (DB) above R and
    /// B, giving "green"; Yellow F3C46C has G below R but both above B, giving "yellow".
    /// </summary>
    static string Hue(Tip tip, int row) => tip.Rows[row].ValueColor.Value is var c && c.g > c.r && c.g > c.b ? "green" : c.r > c.b && c.g > c.b ? "yellow" : "other";
    static CraftView Detail(Host host, Recipe recipe)
    {
        var view = CraftView.Create(new GameObject("inventory").transform);
        view.Open(host.Player, null); view.Select(recipe); return view;
    }
    /// <summary>
    /// Bind returns the existing entry when the key is already bound, and the default equals the
    /// value, so the setting ends at value either way.
    /// </summary>
    static void Set<T>(Host host, string key, T value) => host.Plugin.Settings.Bind("Display", key, value, "").Value = value;

    [Fact]
    public void ItemTooltipShowsCraftingAndFoodHistory()
    {
        using var host = Start();
        Tip tip = Tip(bread);
        Assert.Equal("Crafting history=Crafted; Food history=Not eaten", Rows(tip));
        // Crafted is coloured green and Not eaten yellow.
        Assert.Equal(("green", "yellow"), (Hue(tip, 0), Hue(tip, 1)));
        // The body is the description key left untranslated.
        Assert.Equal(("Bread", "item_bread_desc"), (tip.Title, tip.Body));
        // The tooltip is rebuilt on every call, so the new eaten count shows without running a
        // frame.
        host.Stats.m_foodEatenStats["$item_bread"] = 1;
        Assert.Equal("Crafting history=Crafted; Food history=Eaten", Rows(Tip(bread)));
        // Raspberries have neither a recipe nor a craft count, so only the food row appears.
        Assert.Equal("Food history=Eaten", Rows(Tip(berries)));
        Tip plain = Tip(wood);
        // The stand-in numbers its own tips upwards; the plug-in's clones count up from int.MinValue.
        Assert.True(plain.Version > 0 && plain.Rows.Count == 0 && plain.Title == "item_wood");
    }

    [Fact]
    public void CraftingDetailShowsHistoryAndRebuildsWhenItChanges()
    {
        using var host = Start();
        CraftView view = Detail(host, recipe);
        // History lines come first, then a blank line, then the description.
        Assert.Equal($"Crafting history: <color=#{Green}>Crafted</color>\nFood history: <color=#{Yellow}>Not eaten</color>\n\nitem_bread_desc", view._detailText.text);
        host.Stats.m_foodEatenStats["$item_bread"] = 1;
        // Unlike the tooltip, the open detail text only changes once a frame has run.
        host.Step();
        Assert.Equal($"Crafting history: <color=#{Green}>Crafted</color>\nFood history: <color=#{Green}>Eaten</color>\n\nitem_bread_desc", view._detailText.text);
    }

    [Fact]
    public void SettingsAndLanguageChangeTheLines()
    {
        using var host = Start();
        CraftView view = Detail(host, recipe);
        // Each history kind has its own setting; with food off, raspberries are left with no row
        // at all.
        Set(host, "FoodHistory", false);
        Assert.Equal("Crafting history=Crafted", Rows(Tip(bread)));
        Assert.Empty(Tip(berries).Rows);
        host.Step();
        Assert.Equal($"Crafting history: <color=#{Green}>Crafted</color>\n\nitem_bread_desc", view._detailText.text);
        Set(host, "FoodHistory", true); Set(host, "CraftingHistory", false);
        Assert.Equal("Food history=Not eaten", Rows(Tip(bread)));
        host.Step();
        Assert.Equal($"Food history: <color=#{Yellow}>Not eaten</color>\n\nitem_bread_desc", view._detailText.text);
        Set(host, "CraftingHistory", true); Set(host, "Language", HintLanguage.Korean);
        Assert.Equal("제작 기록=제작 완료; 섭취 기록=미섭취", Rows(Tip(bread)));
        // A craft count of 0 reads as not crafted, while an eaten count of 1 reads as eaten.
        host.Stats.m_itemCraftStats["$item_bread"] = 0; host.Stats.m_foodEatenStats["$item_bread"] = 1;
        Assert.Equal("제작 기록=미제작; 섭취 기록=섭취 완료", Rows(Tip(bread)));
        host.Step();
        // Only the start is compared; the description after the blank line is not checked here.
        Assert.StartsWith($"제작 기록: <color=#{Yellow}>미제작</color>\n섭취 기록: <color=#{Green}>섭취 완료</color>\n\n", view._detailText.text);
    }

    [Fact]
    public void CraftHistoryShowsForRecipeOutputsCraftedItemsAndCraftTargetsOnly()
    {
        using var host = Start();
        ItemDrop trophy = host.Item("$item_trophy"), axe = host.Item("$item_axe", ItemDrop.ItemData.ItemType.Tool);
        host.Stats.m_itemCraftStats["$item_axe"] = 1;
        Achievements.m_instance.m_achievementLists.Add(new AchievementList { m_achievements = { new Achievement { m_itemCraftTriggers = { new() { m_stat = "$item_trophy" } } } } });
        // Wood has no recipe, craft count or craft trigger, so its craft row is Hidden unless the
        // second argument asks for it, which turns it into Missing.
        Assert.Equal(History.Hidden, Progress.Item(wood.m_itemData).Craft);
        Assert.Equal(History.Missing, Progress.Item(wood.m_itemData, true).Craft);
        // An achievement craft trigger is enough to show the trophy's craft row, and a craft count
        // alone is enough for the axe.
        Assert.Equal(History.Missing, Progress.Item(trophy.m_itemData).Craft);
        Assert.Equal(History.Done, Progress.Item(axe.m_itemData).Craft);
        // A recipe added later counts as craftable at once.
        ItemDrop rope = host.Item("$item_rope"); host.Recipe(rope);
        // A recipe registered after the others is seen at once, with no frame in between.
        Assert.Equal("Crafting history=Not crafted", Rows(Tip(rope)));
    }

    [Fact]
    public void FoodHistoryShowsForFoodAndEatTargetsOnly()
    {
        using var host = Start();
        ItemDrop mead = host.Item("$item_mead", ItemDrop.ItemData.ItemType.Consumable), honey = host.Item("$item_honey");
        host.Stats.m_foodEatenStats["$item_mead"] = 1;
        Achievements.m_instance.m_achievementLists.Add(new AchievementList { m_achievements = { new Achievement { m_foodEatenTriggers = { new() { m_stat = "$item_honey" } } } } });
        // Honey is not a consumable, yet an achievement eat trigger shows its food row; mead is a
        // consumable built without the numeric argument and stays Hidden even though eaten.
        Assert.Equal(History.Missing, Progress.Item(honey.m_itemData).Food);
        Assert.Equal(History.Hidden, Progress.Item(mead.m_itemData).Food);
        Assert.Equal(History.Hidden, Progress.Item(wood.m_itemData).Food);
    }

    [Fact]
    public void NoPlayerOrNoStatsGivesNoRows()
    {
        using var host = Start();
        // With no local player even a forced row is not visible.
        Player.m_localPlayer = null;
        Assert.False(Progress.Item(bread.m_itemData, true).Visible);
        Assert.Empty(Tip(bread).Rows);
        // A player whose stats array is empty gives no rows either, and the detail text falls back
        // to the bare description.
        Player.m_localPlayer = host.Player; Game.instance.m_playerProfile.m_playerStats = new PlayerProfile.PlayerStats[0];
        Assert.Empty(Tip(bread).Rows);
        Assert.Equal("item_bread_desc", Detail(host, recipe)._detailText.text);
    }

    [Fact]
    public void DescriptionPutsCraftThenFoodAboveTheText()
    {
        var both = new ItemHistory { Craft = History.Missing, Food = History.Done };
        // Craft comes before food; an empty description drops the blank line, and with no visible
        // history the text is returned unchanged.
        Assert.Equal($"Crafting history: <color=#{Yellow}>Not crafted</color>\nFood history: <color=#{Green}>Eaten</color>\n\nText", HintText.Description("Text", both));
        Assert.Equal($"Food history: <color=#{Green}>Eaten</color>", HintText.Description("", new ItemHistory { Food = History.Done }));
        Assert.Equal("Text", HintText.Description("Text", new ItemHistory()));
    }
}
