/*
 * Supports a target list in which one row can be opened to show how its item is crafted.
 * ExpandedRows turns row indices into vertical offsets and back, counting the room reserved under
 * the open row. RecipeCatalog indexes recipe cards by item name, and RecipePanel draws one chosen
 * card under the row. The catalog is lazy: For marks it as wanted and answers empty until a later
 * Tick has walked CraftingStations, and both that build and Reset raise Revision. Bind returns the
 * height the drawn card takes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SeneaLUI;
using SeneaLUI.Components;
using SeneaLUI.Theme;
using TMPro;
using UnityEngine;

namespace SoltaTor
{
    /// <summary>
    /// Row offsets of the virtualized target list. At most one row is expanded, and the room for
    /// the recipe panel lies below that row, so every later row sits that much lower.
    /// </summary>
    public sealed class ExpandedRows
    {
        /// <summary>
        /// Every row, the expanded one too, has this height; the panel's room is kept apart in
        /// extra.
        /// </summary>
        readonly float rowH;
        int count;
        float extra;
        public int Expanded { get; private set; } = -1;
        public float ContentHeight => count * rowH + extra;

        public ExpandedRows(float rowHeight) { rowH = rowHeight; }

        /// <summary>
        /// A negative count becomes 0 and an out-of-range expanded index becomes -1. The room is 0
        /// when no row is open, so a closed list never shifts rows.
        /// </summary>
        public void Set(int count, int expanded, float extra)
        {
            this.count = Math.Max(0, count);
            Expanded = expanded >= 0 && expanded < this.count ? expanded : -1;
            this.extra = Expanded < 0 ? 0f : Math.Max(0f, extra);
        }

        /// <summary>
        /// With rowH 40, row 2 open and extra 100, Offset(2) is 80 and Offset(3) is 220; rows up to
        /// the open one do not move.
        /// </summary>
        public float Offset(int index) => index * rowH + (Expanded >= 0 && index > Expanded ? extra : 0f);
        public float Height(int index) => rowH;

        public int At(float offset)
        {
            // An offset inside the panel's room belongs to the expanded row; below it the room is
            // taken out, so the plain division finds the row.
            float end = (Expanded + 1) * rowH;
            // With rowH 40, row 2 open and extra 100, end is 120: offset 150 lies in the room and
            // maps to 80, row 2; offset 230 becomes 130, row 3.
            if (Expanded >= 0 && offset >= end) offset = offset < end + extra ? Expanded * rowH : offset - extra;
            // Clamped to 0..count-1, so with count 0 it still returns 0.
            return Math.Max(0, Math.Min(count - 1, (int)Math.Floor(offset / rowH)));
        }
    }

    /// <summary>
    /// The recipe cards of every craftable item, built on the first Tick after a window asked for
    /// them, from the same sources CraftingStations.Rebuild reads.
    /// </summary>
    public sealed class RecipeCatalog
    {
        static readonly RecipeCard[] None = new RecipeCard[0];
        /// <summary>
        /// Ordinal keys; one list may sit under both the shared name and the prefab name of its
        /// item.
        /// </summary>
        readonly Dictionary<string, List<RecipeCard>> cards = new Dictionary<string, List<RecipeCard>>(StringComparer.Ordinal);
        /// <summary>
        /// Set by For; Tick builds nothing until some window has asked.
        /// </summary>
        bool asked;
        public bool Ready { get; private set; }
        public int Revision { get; private set; }

        public static bool Supports(BrowserEntry entry) => entry != null && entry.Goal.Kind == TargetKind.Craft && !entry.Hidden;

        /// <summary>
        /// Sets asked even when not ready, so the first call returns the empty result and the next
        /// Tick builds. The keys are then tried in order, and the first one stored wins.
        /// </summary>
        public IReadOnlyList<RecipeCard> For(BrowserEntry entry)
        {
            asked = true;
            if (!Ready || entry == null) return None;
            // Items are indexed under their shared and prefab names; a goal may name either.
            foreach (string key in new[] { entry.Goal.Key, entry.Info?.Key, entry.Info?.Item?.m_shared?.m_name })
                if (!string.IsNullOrEmpty(key) && cards.TryGetValue(key, out List<RecipeCard> found)) return found;
            return None;
        }

        public void Tick()
        {
            if (!asked || Ready) return;
            cards.Clear();
            // The first callback makes a card from a recipe. The second makes a one-to-one card
            // from a (source, station, from, to) group, with one of from as its material, or none
            // when from is missing.
            CraftingStations.Walk((recipe, station) =>
            {
                // Null resources and resources without an item are left out; a missing resource
                // list gives null here, which becomes an empty array in the card.
                var materials = recipe.m_resources?.Where(resource => resource != null && resource.m_resItem).Select(resource => new RecipeMaterial { Item = resource.m_resItem.m_itemData, Amount = resource.m_amount }).ToArray();
                Add(recipe.m_item, new RecipeCard { Source = RecipeSource.Recipe, Station = station, StationLevel = recipe.m_minStationLevel, OutputAmount = recipe.m_amount, AnyIngredient = recipe.m_requireOnlyOneIngredient, Materials = materials ?? new RecipeMaterial[0] });
            }, (source, station, from, to) =>
                Add(to, new RecipeCard { Source = source, Station = station, OutputAmount = 1, Materials = from ? new[] { new RecipeMaterial { Item = from.m_itemData, Amount = 1 } } : new RecipeMaterial[0] }));
            Ready = true;
            Revision++;
        }

        void Add(ItemDrop item, RecipeCard card)
        {
            string name = item && item.m_itemData?.m_shared != null ? item.m_itemData.m_shared.m_name : null;
            if (string.IsNullOrEmpty(name)) return;
            // Materials keep their order, so the same ingredients in another order make a
            // different signature and a second card.
            card.Signature = card.Source + "|" + card.Station + "|" + card.StationLevel + "|" + card.OutputAmount + "|" + card.AnyIngredient + "|" + string.Join(",", card.Materials.Select(m => m.Item?.m_shared?.m_name + "x" + m.Amount));
            if (!cards.TryGetValue(name, out List<RecipeCard> list)) cards[name] = list = new List<RecipeCard>();
            // Two prefabs of one station, or a recipe listed twice, say the same thing once.
            if (list.Any(other => other.Signature == card.Signature)) return;
            list.Add(card);
            // A prefab name becomes a key only if it is free. A duplicate card returns earlier, so
            // its prefab gets no key of its own.
            if (item.gameObject && !string.IsNullOrEmpty(item.gameObject.name) && !cards.ContainsKey(item.gameObject.name)) cards[item.gameObject.name] = list;
        }

        /// <summary>
        /// Clears asked too, so nothing rebuilds until For is called again; Revision still rises.
        /// </summary>
        public void Reset()
        {
            cards.Clear();
            asked = false;
            Ready = false;
            Revision++;
        }
    }

    /// <summary>
    /// The card shown under an expanded row: a header line, an optional note, then one line per
    /// material. Material lines are pooled and moved, never rebuilt.
    /// </summary>
    public sealed class RecipePanel
    {
        /// <summary>
        /// LineH is the height of one material line and also the whole panel's height when no card
        /// is shown.
        /// </summary>
        const float Indent = 63f, LineH = 46f;
        readonly RectTransform root;
        readonly float width;
        readonly TextMeshProUGUI header, note;
        readonly GoldButton previous, next;
        readonly List<Line> lines = new List<Line>();

        sealed class Line { public RectTransform Root; public Slot Icon; public TextMeshProUGUI Text; }

        /// <summary>
        /// The panel holds no card index: the arrows report -1 or +1 through choose, and Bind is
        /// told which card to show. It starts hidden until Place shows it.
        /// </summary>
        public RecipePanel(Transform parent, float width, Action<int> choose)
        {
            this.width = width;
            root = Ui.TL(parent, "recipe-panel", Indent, 0f, width, LineH);
            Ui.Skinned(root, Skin.Sliced(56, Styles.SkillRow, -1), Styles.SkillRow.Pad, true);
            // The header stops at width-224, before the left arrow at width-200; the right arrow
            // at width-104, 88 wide, ends 16 from the edge.
            header = Label(root, "header", TextStyles.CardName, 16f, 10f, width - 240f, 26f);
            note = Label(root, "note", TextStyles.CardDesc, 16f, 40f, width - 32f, 22f);
            previous = Arrow("recipe-previous", width - 200f, "<", () => choose(-1));
            next = Arrow("recipe-next", width - 104f, ">", () => choose(1));
            root.gameObject.SetActive(false);
        }

        GoldButton Arrow(string name, float x, string label, Action click)
        {
            GoldButton button = new GoldButton(root, name, 88f, click, 30, true, TextStyles.BtnDarkText);
            button.Root.anchoredPosition = new Vector2(x, -8f);
            button.SetLabel(label);
            return button;
        }

        static TextMeshProUGUI Label(Transform parent, string name, TextStyle style, float x, float y, float w, float h)
        {
            // Position and size are set again after the helper, so the label sits exactly at (x,
            // -y) with size w by h.
            TextMeshProUGUI text = Ui.Label(parent, name, style, 0f, x, y, w, TextAlignmentOptions.TopLeft);
            text.rectTransform.anchoredPosition = new Vector2(x, -y);
            text.rectTransform.sizeDelta = new Vector2(w, h);
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.raycastTarget = false;
            AddonTheme.Font(text);
            return text;
        }

        public void Place(float y, bool visible)
        {
            root.anchoredPosition = new Vector2(Indent, -y);
            if (root.gameObject.activeSelf != visible) root.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Rewrites the header, arrows, note and pooled lines on each call and returns the height
        /// the panel now needs.
        /// </summary>
        public float Bind(BrowserEntry entry, IReadOnlyList<RecipeCard> cards, bool ready, int choice)
        {
            bool korean = Progress.Korean;
            // With 3 cards, a choice of 5 shows the third card and -1 the first; null or empty
            // cards give index 0 and no card.
            int shown = cards == null ? 0 : Math.Max(0, Math.Min(cards.Count - 1, choice));
            RecipeCard card = ready && cards != null && cards.Count > 0 ? cards[shown] : null;
            header.color = card == null ? AddonTheme.Muted : AddonTheme.Text;
            if (!ready) header.text = korean ? "레시피 불러오는 중…" : "Loading recipes…";
            else if (card == null) header.text = (entry?.Name ?? "") + (korean ? ": 레시피를 찾을 수 없습니다." : ": no recipe found.");
            else
            {
                // Hand crafting and conversions have no station level to show.
                string level = card.StationLevel > 0 && card.Source == RecipeSource.Recipe && card.Station != CraftingStations.Hands ? (korean ? " " + card.StationLevel + "레벨" : " level " + card.StationLevel) : "";
                // Example: the second of three cards at level 2 reads "Recipe 2 / 3 · ", then the
                // station name, then " level 2 · Makes ×" and the amount.
                header.text = (korean ? "레시피 " : "Recipe ") + (shown + 1) + " / " + cards.Count + " · " + CraftingStations.Name(card.Station) + level + " · " + (korean ? "결과물 ×" : "Makes ×") + card.OutputAmount;
            }
            bool arrows = card != null && cards.Count > 1;
            previous.Root.gameObject.SetActive(arrows);
            next.Root.gameObject.SetActive(arrows);
            bool any = card != null && card.AnyIngredient;
            note.gameObject.SetActive(any);
            note.color = AddonTheme.Warning;
            note.text = korean ? "재료 중 하나만 있으면 됩니다." : "Any one of these ingredients is enough.";
            float y = any ? 66f : 40f;
            RecipeMaterial[] materials = card?.Materials ?? new RecipeMaterial[0];
            // Spare pooled lines are hidden; a new line is made only when index equals the pool
            // size, because NewLine appends.
            for (int index = 0; index < Math.Max(materials.Length, lines.Count); index++)
            {
                if (index >= materials.Length) { lines[index].Root.gameObject.SetActive(false); continue; }
                Line line = index < lines.Count ? lines[index] : NewLine(index);
                RecipeMaterial material = materials[index];
                line.Root.gameObject.SetActive(true);
                // With the note shown, the third material sits at 66 + 2 × 46 = 158.
                line.Root.anchoredPosition = new Vector2(16f, -(y + index * LineH));
                Sprite icon = null;
                // An exception from GetIcon leaves icon null, so the slot is cleared.
                try { icon = material.Item?.GetIcon(); }
                catch { }
                if (icon) line.Icon.SetIcon(icon, false);
                else line.Icon.Clear();
                line.Text.color = AddonTheme.Text;
                line.Text.text = TargetCatalog.Localize(material.Item?.m_shared?.m_name) + "  ×" + material.Amount;
            }
            // A note and 3 materials give 66 + 3 × 46 + 6 = 210; a card with neither gives 46, the
            // same as no card.
            float height = card == null ? LineH : y + materials.Length * LineH + 6f;
            root.sizeDelta = new Vector2(width, height);
            return height;
        }

        Line NewLine(int index)
        {
            Line line = new Line { Root = Ui.TL(root, "material" + index, 16f, 0f, width - 32f, LineH) };
            line.Icon = new Slot(line.Root, "icon", 0f, 2f, 42, 34, (string)null, true);
            line.Text = Label(line.Root, "name", TextStyles.CardDesc, 54f, 12f, width - 120f, 22f);
            lines.Add(line);
            return line;
        }
    }
}
