/*
 * Tests the recipe view of the achievement browser. A scene helper builds one craftable sword with
 * three sources, plus one known tankard that has no recipe. The tests then drive the browser
 * window's row clicks, the RecipeCatalog lookup, the RecipePanel header and arrows, and the
 * ExpandedRows layout arithmetic. The catalog builds over ticks rather than at once, so the window
 * test calls host.Step after each click before it reads the panel. Private panel parts such as
 * recipePanel, next, previous, header and note are reached by reflection through Field.
 */
using System.Linq;
using System.Reflection;
using SeneaLUI.Components;
using TMPro;
using UnityEngine;
using Xunit;

namespace SoltaTor.Tests;

public class RecipePanelTests
{
    static Piece.Requirement[] Needs(params (ItemDrop item, int amount)[] needs) => needs.Select(n => new Piece.Requirement { m_resItem = n.item, m_amount = n.amount }).ToArray();

    /// <summary>A sword made at the workbench (wood ×4), at the forge level 2 (iron ×2 or wood ×1) and by the smelter
    /// (two prefabs of one smelter, from scrap); a known tankard with no recipe.</summary>
    static (ItemDrop sword, ItemDrop wood) Forge(Host host)
    {
        host.Scene();
        // Each entry is "token:text". The token becomes a translation key, so the station and item
        // names in headers render as Workbench, Forge, Wood and so on.
        foreach (var word in new[] { "piece_workbench:Workbench", "piece_forge:Forge", "piece_smelter:Smelter", "item_wood:Wood", "item_iron:Iron", "item_sword:Sword", "item_tankard:Tankard" })
            Localization.instance.m_translations[word.Split(':')[0]] = word.Split(':')[1];
        ItemDrop sword = host.Item("$item_sword", ItemDrop.ItemData.ItemType.OneHandedWeapon), wood = host.Item("$item_wood"), iron = host.Item("$item_iron"), scrap = host.Item("$item_scrap");
        // The tankard is registered and made known to the player but gets no recipe, so it reaches
        // the "no recipe found" path and still counts as supported by the catalog.
        host.Item("$item_tankard");
        host.Player.m_knownMaterial.Add("$item_tankard");
        // The prefab is named after the token without its leading $, so a station exists both as a
        // prefab and under its m_name.
        CraftingStation Station(string token) { var station = BrowserScene.Prefab(token.TrimStart('$')).AddComponent<CraftingStation>(); station.m_name = token; return station; }
        host.Recipe(sword, Station("$piece_workbench")).m_resources = Needs((wood, 4));
        var forged = host.Recipe(sword, Station("$piece_forge"));
        // Level 2 drives the "Forge level 2" header. Requiring only one ingredient makes the panel
        // show its note.
        forged.m_minStationLevel = 2; forged.m_requireOnlyOneIngredient = true; forged.m_resources = Needs((iron, 2), (wood, 1));
        // Two smelter prefabs carry the same scrap-to-sword conversion, yet the catalog test
        // expects a single Smelter card, so identical cards collapse to one.
        foreach (var name in new[] { "smelter", "smelter_ruined" })
        {
            var smelter = BrowserScene.Prefab(name).AddComponent<Smelter>();
            smelter.m_name = "$piece_smelter";
            smelter.m_conversion.Add(new ItemConverter.ItemConversion { m_from = scrap, m_to = sword });
        }
        return (sword, wood);
    }

    /// <summary>
    /// Reads a private instance field by name. A wrong name makes GetField return null, and the
    /// call then throws.
    /// </summary>
    static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
    static void Click(Transform row) => row.GetComponent<UIInputHandler>().m_onLeftClick(null);
    /// <summary>
    /// anchoredPosition.y grows negative downward, so negating it gives the row's distance below
    /// the content top.
    /// </summary>
    static float Top(Transform row) => -((RectTransform)row).anchoredPosition.y;

    [Fact]
    public void ClickingACraftTargetOpensItsRecipeCardsUnderTheRowAndTheArrowsCycleThem()
    {
        using var host = new Host();
        Forge(host);
        var window = BrowserScene.Open(host, BrowserScene.Achievement("smith", a => a.m_itemCraftTriggers.AddRange(new[] { BrowserScene.Goal("$item_sword"), BrowserScene.Goal("$item_tankard") })));
        var panel = (RectTransform)BrowserScene.Part<ScrollBox>(window, "scroll").Content.Find("recipe-panel");
        string Header() => panel.Find("header").GetComponent<TMP_Text>().text;
        var rows = BrowserScene.Rows(window);
        Assert.Equal(new[] { "• Sword", "• Tankard" }, BrowserScene.Names(window));
        // Kept so later asserts can measure how far the second row moves when the panel opens and
        // that it returns when the panel closes.
        float below = Top(rows[1]);
        Assert.False(panel.gameObject.activeSelf);

        Click(rows[0]);
        // The first click finds the catalog not yet built, so the panel shows the loading header
        // until the host steps.
        Assert.Equal("Loading recipes…", Header());
        host.Step();
        rows = BrowserScene.Rows(window);
        Assert.True(panel.gameObject.activeInHierarchy);
        // The panel sits 62 below the clicked row's top, which is one row height, so it opens
        // directly under that row.
        Assert.Equal(Top(rows[0]) + 62f, -panel.anchoredPosition.y);
        // The second row is pushed down by the panel's height plus an 8 gap.
        Assert.Equal(below + panel.sizeDelta.y + 8f, Top(rows[1]));
        Assert.Equal("Recipe 1 / 3 · Workbench level 1 · Makes ×1", Header());
        Assert.Equal("Wood  ×4", panel.Find("material0/name").GetComponent<TMP_Text>().text);
        var next = Field<GoldButton>(Field<RecipePanel>(window, "recipePanel"), "next");
        next.Click();
        Assert.Equal("Recipe 2 / 3 · Forge level 2 · Makes ×1", Header());
        Assert.True(panel.Find("note").gameObject.activeSelf);
        next.Click();
        // The smelter card names no level, unlike the station cards.
        Assert.Equal("Recipe 3 / 3 · Smelter · Makes ×1", Header());
        next.Click();
        // Stepping past the last card wraps round to card 1.
        Assert.StartsWith("Recipe 1 / 3", Header());

        // Clicking the expanded row again collapses it, hides the panel and puts the second row
        // back at its old position.
        Click(rows[0]);
        host.Step();
        Assert.False(panel.gameObject.activeSelf);
        Assert.Equal(below, Top(BrowserScene.Rows(window)[1]));
        Click(BrowserScene.Rows(window)[1]);
        host.Step();
        // With no cards the header names the item, and the arrows stay hidden.
        Assert.Equal(("Tankard: no recipe found.", false), (Header(), next.Root.gameObject.activeSelf));
    }

    [Fact]
    public void TheCatalogBuildsOnceAskedFindsTheItemByAnyOfItsKeysAndKeepsRepeatedCardsOnce()
    {
        using var host = new Host();
        var (sword, wood) = Forge(host);
        // Adds station-less recipes. The two identical wood ×3 recipes yield one "@hands" card,
        // the one making 2 yields another, and the disabled one yields none.
        host.Recipe(sword).m_resources = Needs((wood, 3));
        host.Recipe(sword).m_resources = Needs((wood, 3));
        host.Recipe(sword).m_amount = 2;
        host.Recipe(sword).m_enabled = false;
        BrowserEntry Entry(string key, string info = null, ItemDrop.ItemData item = null, TargetKind kind = TargetKind.Craft) =>
            new(new AchievementTarget { Kind = kind, Key = key }, new TargetInfo { Key = info, Name = key, Item = item }, 0);
        var catalog = new RecipeCatalog();
        // One tick is not enough to build. Ready only turns true after the second tick, and
        // building changes Revision.
        catalog.Tick();
        Assert.False(catalog.Ready);
        Assert.Empty(catalog.For(Entry("$item_sword")));
        int revision = catalog.Revision;
        catalog.Tick();
        Assert.True(catalog.Ready);
        Assert.NotEqual(revision, catalog.Revision);
        var cards = catalog.For(Entry("$item_sword"));
        // Each card reads as source, station ("@hands" when none), level, output amount,
        // any-ingredient flag and materials. The smelter card has level 0 and needs scrap ×1.
        Assert.Equal(new[] { "Recipe $piece_workbench 1 1 False $item_wood×4", "Recipe $piece_forge 2 1 True $item_iron×2,$item_wood×1",
            "Recipe @hands 1 1 False $item_wood×3", "Recipe @hands 1 2 False ", "Smelter $piece_smelter 0 1 False $item_scrap×1" },
            cards.Select(c => $"{c.Source} {c.Station} {c.StationLevel} {c.OutputAmount} {c.AnyIngredient} " + string.Join(",", c.Materials.Select(m => m.Item.m_shared.m_name + "×" + m.Amount))));
        // By the prefab name, the info's key and the item's shared name.
        Assert.All(new[] { Entry("item_sword"), Entry("$none", "$item_sword"), Entry("$none", null, sword.m_itemData) }, entry => Assert.Same(cards, catalog.For(entry)));
        // A known item with no recipe returns no cards, yet Supports still accepts it. An
        // unregistered item or a non-craft target kind is refused.
        Assert.Empty(catalog.For(Entry("$item_tankard")));
        Assert.Equal(new[] { true, false, false }, new[] { Entry("$item_tankard"), Entry("$item_secret"), Entry("$item_sword", kind: TargetKind.Food) }.Select(RecipeCatalog.Supports));
        catalog.Reset();
        // Building raised Revision once and Reset raised it again, so it ends two above the value
        // read before the build.
        Assert.Equal((false, revision + 2), (catalog.Ready, catalog.Revision));
        Assert.Empty(catalog.For(Entry("$item_sword")));
    }

    [Fact]
    public void ThePanelShowsArrowsOnlyForMoreThanOneCardAndFollowsTheLanguage()
    {
        using var host = new Host();
        var (_, wood) = Forge(host);
        int chosen = 0;
        // Takes a parent transform, a width and a callback. The callback receives the arrow step
        // and does not change the shown card itself.
        var panel = new RecipePanel(new GameObject("list", typeof(RectTransform)).transform, 1070f, step => chosen += step);
        panel.Place(0f, true);
        GoldButton previous = Field<GoldButton>(panel, "previous"), next = Field<GoldButton>(panel, "next");
        string Header() => Field<TextMeshProUGUI>(panel, "header").text;
        var card = new RecipeCard { Station = CraftingStations.Hands, StationLevel = 1, OutputAmount = 2, AnyIngredient = true, Materials = new[] { new RecipeMaterial { Item = wood.m_itemData, Amount = 3 } } };
        // A start index of 4 with a single card still shows card 1 of 1.
        panel.Bind(null, new[] { card }, true, 4);
        // Stations.Hands reads as hand crafting, and AnyIngredient turns on the note. The arrows
        // stay hidden because there is only one card.
        Assert.Equal(("Recipe 1 / 1 · Hand crafting · Makes ×2", false, true), (Header(), next.Root.gameObject.activeSelf, Field<TextMeshProUGUI>(panel, "note").gameObject.activeSelf));
        Localization.instance.m_language = "Korean";
        panel.Bind(null, new[] { card, card }, true, 1);
        // Binding after the language change builds the header from the Korean strings.
        Assert.Equal("레시피 2 / 2 · 맨손 제작 · 결과물 ×2", Header());
        // The previous arrow reports a step of -1 through the callback.
        previous.Click();
        Assert.Equal(-1, chosen);
        panel.Bind(null, new RecipeCard[0], false, 0);
        // Binding with ready set to false shows the Korean loading text and hides the arrows.
        Assert.Equal(("레시피 불러오는 중…", false), (Header(), previous.Root.gameObject.activeSelf));
    }

    [Fact]
    public void ExpandedRowsPutThePanelsRoomUnderTheExpandedRow()
    {
        // Every row is 62 high. Set takes the row count, the expanded row and the extra room for
        // the panel.
        var rows = new ExpandedRows(62f);
        rows.Set(5, 1, 100f);
        Assert.Equal(1, rows.Expanded);
        // Row 2 starts at 62 + 62 + 100 = 224, because the 100 room sits under row 1. Row 3 starts
        // at 224 + 62 = 286.
        Assert.Equal(new[] { 0f, 62f, 224f, 286f }, Enumerable.Range(0, 4).Select(rows.Offset));
        Assert.Equal(62f, rows.Height(1));
        // Five rows of 62 plus the 100 room give 410.
        Assert.Equal(410f, rows.ContentHeight);
        // Above, on, inside the room (124..224, still the expanded row), just after it, past the end and before the start.
        Assert.Equal(new[] { 0, 1, 1, 1, 2, 4, 4, 0 }, new[] { 61.9f, 62f, 130f, 223.9f, 224f, 409f, 5000f, -5f }.Select(rows.At));
        rows.Set(5, 7, 100f);
        // An expanded index past the last row counts as none. Height drops to 5 × 62 = 310, and
        // 200 falls in row 3 (186..248).
        Assert.Equal((-1, 310f, 3), (rows.Expanded, rows.ContentHeight, rows.At(200f)));
        rows.Set(0, -1, 0f);
        // With no rows, At still answers 0.
        Assert.Equal(0, rows.At(10f));
    }
}
