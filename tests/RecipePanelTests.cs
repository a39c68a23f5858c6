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
        foreach (var word in new[] { "piece_workbench:Workbench", "piece_forge:Forge", "piece_smelter:Smelter", "item_wood:Wood", "item_iron:Iron", "item_sword:Sword", "item_tankard:Tankard" })
            Localization.instance.m_translations[word.Split(':')[0]] = word.Split(':')[1];
        ItemDrop sword = host.Item("$item_sword", ItemDrop.ItemData.ItemType.OneHandedWeapon), wood = host.Item("$item_wood"), iron = host.Item("$item_iron"), scrap = host.Item("$item_scrap");
        host.Item("$item_tankard");
        host.Player.m_knownMaterial.Add("$item_tankard");
        CraftingStation Station(string token) { var station = BrowserScene.Prefab(token.TrimStart('$')).AddComponent<CraftingStation>(); station.m_name = token; return station; }
        host.Recipe(sword, Station("$piece_workbench")).m_resources = Needs((wood, 4));
        var forged = host.Recipe(sword, Station("$piece_forge"));
        forged.m_minStationLevel = 2; forged.m_requireOnlyOneIngredient = true; forged.m_resources = Needs((iron, 2), (wood, 1));
        foreach (var name in new[] { "smelter", "smelter_ruined" })
        {
            var smelter = BrowserScene.Prefab(name).AddComponent<Smelter>();
            smelter.m_name = "$piece_smelter";
            smelter.m_conversion.Add(new ItemConverter.ItemConversion { m_from = scrap, m_to = sword });
        }
        return (sword, wood);
    }

    static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
    static void Click(Transform row) => row.GetComponent<UIInputHandler>().m_onLeftClick(null);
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
        float below = Top(rows[1]);
        Assert.False(panel.gameObject.activeSelf);

        Click(rows[0]);
        host.Step();
        rows = BrowserScene.Rows(window);
        Assert.True(panel.gameObject.activeInHierarchy);
        Assert.Equal(Top(rows[0]) + 62f, -panel.anchoredPosition.y);
        Assert.Equal(below + panel.sizeDelta.y + 8f, Top(rows[1]));
        Assert.Equal("Recipe 1 / 3 · Workbench level 1 · Makes ×1", Header());
        Assert.Equal("Wood  ×4", panel.Find("material0/name").GetComponent<TMP_Text>().text);
        var next = Field<GoldButton>(Field<RecipePanel>(window, "recipePanel"), "next");
        next.Click();
        Assert.Equal("Recipe 2 / 3 · Forge level 2 · Makes ×1", Header());
        Assert.True(panel.Find("note").gameObject.activeSelf);
        next.Click();
        Assert.Equal("Recipe 3 / 3 · Smelter · Makes ×1", Header());
        next.Click();
        Assert.StartsWith("Recipe 1 / 3", Header());

        Click(rows[1]);
        host.Step();
        Assert.Equal("Tankard: no recipe found.", Header());
        Assert.False(Field<GoldButton>(Field<RecipePanel>(window, "recipePanel"), "next").Root.gameObject.activeSelf);
        Click(BrowserScene.Rows(window)[1]);
        host.Step();
        Assert.False(panel.gameObject.activeSelf);
        Assert.Equal(below, Top(BrowserScene.Rows(window)[1]));
    }

    [Fact]
    public void ExpandedRowsPutThePanelsRoomUnderTheExpandedRow()
    {
        var rows = new ExpandedRows(62f);
        rows.Set(5, 1, 100f);
        Assert.Equal(1, rows.Expanded);
        Assert.Equal(new[] { 0f, 62f, 224f, 286f }, Enumerable.Range(0, 4).Select(rows.Offset));
        Assert.Equal(62f, rows.Height(1));
        Assert.Equal(410f, rows.ContentHeight);
        // Above, on, inside the room (124..224, still the expanded row), just after it, past the end and before the start.
        Assert.Equal(new[] { 0, 1, 1, 1, 2, 4, 4, 0 }, new[] { 61.9f, 62f, 130f, 223.9f, 224f, 409f, 5000f, -5f }.Select(rows.At));
        rows.Set(5, 7, 100f);
        Assert.Equal((-1, 310f, 3), (rows.Expanded, rows.ContentHeight, rows.At(200f)));
        rows.Set(0, -1, 0f);
        Assert.Equal(0, rows.At(10f));
    }
}
