// Stand-in for the SeneaL UI mod: inventory views (SeneaLUI.Inv): item tooltips, the crafting window, the achievements view.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SeneaLUI.Components;
using SeneaLUI.Theme;
using TMPro;
using UnityEngine;

namespace SeneaLUI.Inv
{
    public static class Tips
    {
        static int serial;
        internal static string Loc(string text) => string.IsNullOrEmpty(text) ? "" : Localization.instance.Localize(text);
        internal static Sprite Icon(ItemDrop.ItemData item) { try { return item?.GetIcon(); } catch (IndexOutOfRangeException) { return null; } }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Tip ForItem(ItemDrop.ItemData item, int quality, bool crafting, int variant)
        {
            return new Tip { Title = Loc(item?.m_shared?.m_name), Body = Loc(item?.m_shared?.m_description), Icon = Icon(item), Version = ++serial };
        }
    }

    public static class CraftData
    {
        // Drops a line that repeats the line before it.
        public static string Unrepeat(string text)
        {
            var lines = new List<string>();
            foreach (string line in (text ?? "").Split('\n')) if (lines.Count == 0 || lines[lines.Count - 1].Trim() != line.Trim()) lines.Add(line);
            return string.Join("\n", lines);
        }
    }

    public static class Biomes
    {
        static readonly Dictionary<string, int> stations = new Dictionary<string, int>
        { ["$piece_workbench"] = 0, ["$piece_forge"] = 1, ["$piece_artisanstation"] = 4, ["$piece_blackforge"] = 5, ["$piece_magetable"] = 5 };
        // The biome group of a recipe, from its crafting station; -1 for none.
        public static int Of(Recipe recipe) => recipe && recipe.m_craftingStation && stations.TryGetValue(recipe.m_craftingStation.m_name, out int group) ? group : -1;
    }

    public sealed class CraftView : MonoBehaviour
    {
        public sealed class Row { public Recipe Recipe; public ItemDrop.ItemData Item; public bool Visible; }
        public Recipe _dRecipe; public ItemDrop.ItemData _dItem; public int _dQuality, _dVariant, _dMult; public bool _dGhost;
        public RectTransform _panel, _listView, _listBar, _divider, _detailView, _detailBar;
        public float _w = 900f, _bodyTop; public bool _shown;
        public readonly List<Row> _rows = new List<Row>();
        public TextMeshProUGUI _detailText;
        public string _search = "";
        string filtered; Player player; CraftingStation station;

        // Stand-in only: builds the (hidden) crafting window under parent.
        public static CraftView Create(Transform parent)
        {
            RectTransform panel = Ui.TL(parent, "craft-view", 0f, 0f, 900f, 640f);
            CraftView view = panel.gameObject.AddComponent<CraftView>(); view._panel = panel;
            view._listView = Ui.TL(panel, "list", 0f, 0f, 0f, 0f); view._listBar = Ui.TL(panel, "list-bar", 0f, 0f, 0f, 0f);
            view._divider = Ui.TL(panel, "divider", 0f, 0f, 0f, 0f); view._detailView = Ui.TL(panel, "detail", 0f, 0f, 0f, 0f);
            view._detailBar = Ui.TL(panel, "detail-bar", 0f, 0f, 0f, 0f);
            view._detailText = Ui.Label(view._detailView, "description", TextStyles.CardDesc, 0f, 12f, 12f, 380f, TextAlignmentOptions.TopLeft);
            panel.gameObject.SetActive(false);
            return view;
        }

        // Stand-in only: opens the window on the enabled recipes whose item the player knows.
        public void Open(Player player, CraftingStation station)
        {
            this.player = player; this.station = station; _rows.Clear();
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
                if (recipe && recipe.m_enabled && recipe.m_item && player.IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name)) _rows.Add(new Row { Recipe = recipe });
            _shown = true; _panel.gameObject.SetActive(true);
            LayoutFrame(); Filter();
        }
        public void Close() { _shown = false; _panel.gameObject.SetActive(false); }
        // Stand-in only: the player selects a recipe, or types into the recipe search (filtered on the next Tick).
        public void Select(Recipe recipe) => BuildDetail(recipe, null, 1, 0, 1, false);
        public void Search(string text) => _search = text ?? "";

        void Update() { if (!_shown) return; Tick(true, false); TickDetail(player, station); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BuildDetail(Recipe recipe, ItemDrop.ItemData item, int quality, int variant, int mult, bool ghost)
        {
            ItemDrop.ItemData output = item ?? (recipe ? recipe.m_item?.m_itemData : null);
            _dRecipe = recipe; _dItem = item; _dQuality = quality; _dVariant = variant; _dMult = mult; _dGhost = ghost;
            _detailText.text = CraftData.Unrepeat(output == null ? "" : Tips.Loc(output.m_shared.m_description));
        }

        // A selected recipe that is gone empties the detail.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TickDetail(Player player, CraftingStation station)
        {
            if (_dRecipe is not null && !_dRecipe) { _dRecipe = null; _dItem = null; _detailText.text = ""; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LayoutFrame()
        {
            _panel.sizeDelta = new Vector2(_w, 640f); _bodyTop = 56f;
            float half = (_w - 66f) / 2f;
            Place(_listView, 22f, half - 8f); Place(_listBar, 14f + half, 8f); Place(_divider, 22f + half, 22f);
            Place(_detailView, 44f + half, half - 8f); Place(_detailBar, 36f + half * 2f, 8f);
            Resize();
        }
        void Place(RectTransform view, float x, float width) { view.anchoredPosition = new Vector2(x, -_bodyTop); view.sizeDelta = new Vector2(width, 0f); }

        public void Resize()
        {
            float height = _panel.sizeDelta.y - _bodyTop - 22f;
            foreach (RectTransform view in new[] { _listView, _listBar, _divider, _detailView, _detailBar }) view.sizeDelta = new Vector2(view.sizeDelta.x, height);
        }

        // A row is shown when its item's name contains the search text.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Filter()
        {
            string query = (filtered = _search).Trim();
            foreach (Row row in _rows) row.Visible = query.Length == 0 || Tips.Loc(Output(row)?.m_shared?.m_name).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        static ItemDrop.ItemData Output(Row row) => row.Item ?? (row.Recipe ? row.Recipe.m_item?.m_itemData : null);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Tick(bool active, bool typing) { if (active && _search != filtered) Filter(); }
    }

    public sealed class AchievementsView : MonoBehaviour
    {
        Dialog _dlg; InventoryGui _gui; bool _applied;
        public Dialog Dialog => _dlg;

        // Stand-in only: builds the (hidden) achievements view of the inventory under parent; Open shows it.
        public static AchievementsView Create(InventoryGui gui, Transform parent)
        {
            AchievementsView view = null;
            var dialog = new Dialog(parent, "achievements", 900f, 700f, () => view.Close(), true, false);
            view = dialog.Root.gameObject.AddComponent<AchievementsView>(); view._dlg = dialog; view._gui = gui;
            return view;
        }
        public void Open() => _dlg.Show(true);
        public void Close() { _dlg.Show(false); _applied = false; }
        void Update() => Tick();

        // Applies the view over the inventory's achievements panel once it is there.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Tick()
        {
            if (!_gui || !_gui.m_achievementsPanel) { _applied = false; return; }
            if (!_applied) { _dlg.SetTitle("Achievements", "Close"); _applied = true; }
            _dlg.Tick();
        }
    }
}
