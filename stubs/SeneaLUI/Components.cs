// Stand-in for the SeneaL UI mod: its plug-in, UI components (SeneaLUI.Components) and text styles (SeneaLUI.Theme).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using SeneaLUI.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SeneaLUI
{
    [BepInPlugin("seneaL.valheim.ui", "SeneaL UI", "1.0.0")]
    public sealed class UiPlugin : BaseUnityPlugin { }
}

namespace SeneaLUI.Theme
{
    public sealed class TextStyle
    {
        public TMP_FontAsset Font; public float Size, Spacing; public Color Color; public bool Upper; public Material Material;
        public TextStyle(TMP_FontAsset font, float size, Color color, float spacing, bool upper) { Font = font; Size = size; Color = color; Spacing = spacing; Upper = upper; Material = font ? font.material : null; }
        public float Baseline(float lineHeight) => Size * lineHeight * .8f;
    }

    public static class TextStyles
    {
        static TMP_FontAsset font;
        static TMP_FontAsset Font => font ? font : font = new TMP_FontAsset { name = "senea-text", material = new Material() };
        public static TextStyle CardName => new TextStyle(Font, 20f, new Color(.93f, .88f, .76f), 0f, false);
        public static TextStyle CardDesc => new TextStyle(Font, 16f, new Color(.8f, .77f, .7f), 0f, false);
        public static TextStyle ChipText => new TextStyle(Font, 15f, new Color(.9f, .86f, .76f), 0f, false);
        public static TextStyle Legend => new TextStyle(Font, 15f, new Color(.65f, .62f, .56f), 0f, false);
        public static TextStyle BtnDarkText => new TextStyle(Font, 17f, new Color(.15f, .11f, .06f), 1f, true);
    }
}

namespace SeneaLUI.Components
{
    public static class Ui
    {
        static RectTransform Make(Transform parent, string name, params Type[] types)
        {
            var go = new GameObject(name, types); var rt = (RectTransform)go.AddComponent(typeof(RectTransform));
            rt.SetParent(parent, false); return rt;
        }
        public static RectTransform Node(Transform parent, string name)
        {
            var rt = Make(parent, name); rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.sizeDelta = Vector2.zero; return rt;
        }
        public static RectTransform TL(Transform parent, string name, float x, float y, float w, float h)
        {
            var rt = Make(parent, name); rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y); rt.sizeDelta = new Vector2(w, h); return rt;
        }
        public static TextMeshProUGUI Label(Transform parent, string name, TextStyle style, float anchorX, float x, float y, float w, TextAlignmentOptions align)
        {
            var rt = Make(parent, name, typeof(TextMeshProUGUI)); rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(anchorX, 1f);
            rt.anchoredPosition = new Vector2(x, -y); rt.sizeDelta = new Vector2(w, style.Size * 1.2f);
            var t = rt.GetComponent<TextMeshProUGUI>(); t.font = style.Font; t.fontSharedMaterial = style.Material; t.fontSize = style.Size;
            t.color = style.Color; t.alignment = align; if (style.Upper) t.fontStyle = FontStyles.UpperCase; return t;
        }
        public static Image Img(Transform parent, Sprite sprite, Color color)
        {
            var img = Node(parent, "img").gameObject.AddComponent<Image>(); img.sprite = sprite; img.color = color; img.raycastTarget = false; return img;
        }
        public static Image Skinned(RectTransform target, Sprite skin, float pad, bool sliced)
        {
            var img = Img(target, skin, Color.white); img.rectTransform.SetAsFirstSibling(); img.type = sliced ? Image.Type.Sliced : Image.Type.Simple;
            img.rectTransform.offsetMin = new Vector2(-pad, -pad); img.rectTransform.offsetMax = new Vector2(pad, pad); return img;
        }
    }

    public static class Styles
    {
        public sealed class Frame { public Color Fill; public float Pad; }
        public static readonly Frame SkillRow = new Frame { Fill = new Color(.16f, .14f, .11f, .92f), Pad = 4f };
    }

    public static class Skin
    {
        public static Sprite Sliced(int size, Styles.Frame style, int tint)
        {
            var tex = new Texture2D(size, size) { name = "skin" + size }; var px = new Color32[size * size];
            Array.Fill(px, (Color32)(tint < 0 ? style.Fill : style.Fill * .8f)); tex.SetPixels32(px);
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(.5f, .5f));
        }
    }

    public sealed class Tip
    {
        public struct Row { public string Label, Value; public Color? ValueColor; }
        public string Title, Sub, Body, Note, Warn, Source, VneiKey, VneiAlt;
        public bool HasScroll, RichText = true; public float Scroll, Width = 360f, Split = .5f; public int Rarity, Version;
        public Color? TitleColor; public Sprite Icon;
        public readonly List<Row> Rows = new List<Row>(); public readonly List<string> Footer = new List<string>();
        public void AddRow(string label, string value, Color? color) => Rows.Add(new Row { Label = label, Value = value, ValueColor = color });
        public void Reset(string title, int version)
        {
            Title = title; Version = version; Sub = Body = Note = Warn = Source = null; Icon = null; Rows.Clear(); Footer.Clear();
        }
    }

    public static class Tooltip
    {
        static readonly ConditionalWeakTable<Transform, Func<Tip>> bound = new ConditionalWeakTable<Transform, Func<Tip>>();
        public static void Bind(Component input, RectTransform target, Func<Tip> tip, bool follow) => bound.AddOrUpdate(target, tip);
        // Stand-in only: the tip shown while the pointer is over target.
        public static Tip Hover(Transform target) => bound.TryGetValue(target, out var tip) ? tip() : null;
    }

    public sealed class Slot
    {
        public readonly RectTransform Root;
        readonly RectTransform _ovHost;
        readonly Image _icon;
        public ItemDrop.ItemData Item { get; private set; }
        public Sprite Icon => _icon.enabled ? _icon.sprite : null;
        public Slot(Transform parent, string name, float x, float y, int size, int iconSize, string frame, bool raycast)
        {
            Root = Ui.TL(parent, name, x, y, size, size);
            Ui.Img(Root, null, new Color(0f, 0f, 0f, .35f)).raycastTarget = raycast;
            _icon = Ui.Img(Root, null, Color.white); var ir = _icon.rectTransform;
            ir.anchorMin = ir.anchorMax = new Vector2(.5f, .5f); ir.sizeDelta = new Vector2(iconSize, iconSize); _icon.enabled = false;
            _ovHost = Ui.Node(Root, "overlay");
        }
        void Show(Sprite sprite, bool dim) { _icon.sprite = sprite; _icon.enabled = sprite; _icon.color = dim ? new Color(1f, 1f, 1f, .4f) : Color.white; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Set(ItemDrop.ItemData item) { Item = item; Show(Inv.Tips.Icon(item), false); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Clear() { Item = null; Show(null, false); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetIcon(Sprite sprite, bool dim) => Show(sprite, dim);
    }

    public sealed class GoldButton
    {
        public readonly RectTransform Root; public readonly Image Back; public readonly TextMeshProUGUI Text;
        public Color? TextColor; readonly Action click;
        public string Label => Text.text;
        public GoldButton(Transform parent, string name, float width, Action click, int height, bool gold, TextStyle style)
        {
            Root = Ui.TL(parent, name, 0f, 0f, width, height); this.click = click;
            Back = Ui.Img(Root, null, gold ? new Color(.78f, .6f, .3f) : new Color(.2f, .18f, .15f)); Back.raycastTarget = true;
            Text = Ui.Label(Root, "text", style, .5f, 0f, (height - style.Size * 1.2f) / 2f, width, TextAlignmentOptions.Center);
            Text.rectTransform.anchorMin = new Vector2(0f, 1f); Text.rectTransform.anchorMax = new Vector2(1f, 1f); Text.rectTransform.sizeDelta = new Vector2(0f, style.Size * 1.2f);
        }
        public void SetLabel(string label) => Text.text = label;
        // Stand-in only: the player clicks the button (a hidden button takes no clicks).
        public void Click() { if (Root.gameObject.activeInHierarchy) click?.Invoke(); }
    }

    public sealed class Dialog
    {
        public readonly RectTransform Root, Panel; public readonly TextMeshProUGUI Title, Right; public readonly GoldButton Close;
        public Dialog(Transform parent, string name, float w, float h, Action close, bool dim, bool right)
        {
            Root = Ui.Node(parent, name);
            if (dim) Ui.Img(Root, null, new Color(0f, 0f, 0f, .55f)).raycastTarget = true;
            Panel = Ui.TL(Root, "panel", 0f, 0f, w, h); Panel.anchorMin = Panel.anchorMax = Panel.pivot = new Vector2(.5f, .5f); Panel.anchoredPosition = Vector2.zero;
            Ui.Skinned(Panel, Skin.Sliced(56, Styles.SkillRow, -1), 0f, true).raycastTarget = true;
            Title = Ui.Label(Panel, "title", TextStyles.CardName, 0f, 28f, 22f, w - 360f, TextAlignmentOptions.TopLeft);
            Right = Ui.Label(Panel, "right", TextStyles.Legend, 1f, -170f, 26f, 200f, TextAlignmentOptions.TopRight); Right.gameObject.SetActive(right);
            Close = new GoldButton(Panel, "close", 120f, close, 30, true, TextStyles.BtnDarkText); Close.Root.anchoredPosition = new Vector2(w - 148f, -18f);
            Root.gameObject.SetActive(false);
        }
        public bool Shown => Root && Root.gameObject.activeSelf;
        public void Show(bool on) => Root.gameObject.SetActive(on);
        public void SetTitle(string title, string close) { Title.text = title; Close.SetLabel(close); }
        // Keeps the right-hand label just left of the close button, however long the close label is.
        public void Tick()
        {
            if (!Shown) return;
            float close = Math.Max(120f, Close.Text.GetPreferredValues(Close.Text.text).x + 24f);
            Close.Root.sizeDelta = new Vector2(close, Close.Root.sizeDelta.y); Close.Root.anchoredPosition = new Vector2(Panel.sizeDelta.x - 28f - close, -18f);
            Right.rectTransform.anchoredPosition = new Vector2(-(close + 44f), -26f);
        }
    }

    public sealed class SearchBox
    {
        public readonly RectTransform Root; readonly TextMeshProUGUI text, placeholder; int limit = 64;
        public string Text { get; private set; } = "";
        public bool Focused { get; private set; }
        public event Action<string> Changed;
        public SearchBox(Transform parent, string name, float width, string hint)
        {
            Root = Ui.TL(parent, name, 0f, 0f, width, 34f); Ui.Img(Root, null, new Color(0f, 0f, 0f, .5f)).raycastTarget = true;
            text = Ui.Label(Root, "text", TextStyles.CardDesc, 0f, 10f, 8f, width - 20f, TextAlignmentOptions.TopLeft);
            placeholder = Ui.Label(Root, "placeholder", TextStyles.Legend, 0f, 10f, 8f, width - 20f, TextAlignmentOptions.TopLeft); placeholder.text = hint;
        }
        public string Placeholder => placeholder.text;
        public void SetLimit(int value) => limit = value;
        public void SetPlaceholder(string value) => placeholder.text = value;
        // Stand-in only: the player focuses the box and types value into it.
        public void Type(string value) { Focused = true; Set(value); }
        public void Clear() => Set("");
        public void Blur() => Focused = false;
        public void Tick(bool active) { if (!active) Blur(); placeholder.gameObject.SetActive(Text.Length == 0 && !Focused); }
        void Set(string value)
        {
            value ??= ""; if (value.Length > limit) value = value.Substring(0, limit);
            text.text = value; if (value == Text) return; Text = value; Changed?.Invoke(value);
        }
    }

    public sealed class ChipBar
    {
        const float ChipH = 30f, Gap = 6f, Pad = 14f;
        public readonly RectTransform Root; public float MaxWidth = 600f; public bool[] Show;
        public float Height { get; private set; } = ChipH;
        public int On { get; private set; } = -1;
        readonly List<GoldButton> chips = new List<GoldButton>();
        static readonly ConditionalWeakTable<Transform, ChipBar> bars = new ConditionalWeakTable<Transform, ChipBar>();
        // Stand-in only: the bar whose root is root (null for none).
        public static ChipBar Of(Transform root) => bars.TryGetValue(root, out var bar) ? bar : null;
        public ChipBar(Transform parent, string name, string[] labels, Action<int> click)
        {
            Root = Ui.TL(parent, name, 0f, 0f, MaxWidth, ChipH); bars.Add(Root, this);
            for (int i = 0; i < labels.Length; i++) { int index = i; chips.Add(new GoldButton(Root, "chip" + i, Pad * 2, () => click(index), (int)ChipH, false, TextStyles.ChipText)); }
            SetLabels(labels);
        }
        public string[] Labels => chips.ConvertAll(c => c.Label).ToArray();
        public bool Shown(int index) => chips[index].Root.gameObject.activeSelf;
        public void SetLabels(string[] labels)
        {
            for (int i = 0; i < chips.Count; i++) chips[i].SetLabel(i < labels.Length ? labels[i] ?? "" : "");
            float x = 0f, y = 0f;
            for (int i = 0; i < chips.Count; i++)
            {
                GoldButton chip = chips[i]; bool shown = Show == null || i >= Show.Length || Show[i];
                chip.Root.gameObject.SetActive(shown); if (!shown) continue;
                float w = chip.Text.GetPreferredValues(chip.Text.text).x + Pad * 2;
                if (x > 0f && x + w > MaxWidth) { x = 0f; y += ChipH + Gap; }
                chip.Root.anchoredPosition = new Vector2(x, -y); chip.Root.sizeDelta = new Vector2(w, ChipH); x += w + Gap;
            }
            Height = y + ChipH; Root.sizeDelta = new Vector2(MaxWidth, Height);
        }
        public void SetOn(int index)
        {
            On = index;
            for (int i = 0; i < chips.Count; i++) chips[i].Back.color = i == index ? new Color(.78f, .6f, .3f) : new Color(.2f, .18f, .15f);
        }
        // Stand-in only: the player clicks chip index.
        public void Click(int index) => chips[index].Click();
    }

    public sealed class ScrollBox
    {
        public readonly RectTransform Root, Content; float content, wheel;
        public ScrollBox(Transform parent, string name, float w, float h, float top)
        {
            Root = Ui.TL(parent, name, 28f, top, w, h); Content = Ui.TL(Root, "content", 0f, 0f, w, h); content = h;
        }
        public float Offset => Content.anchoredPosition.y;
        public bool Active => Root.gameObject.activeSelf;
        public void SetActive(bool on) => Root.gameObject.SetActive(on);
        public void Place(float x, float top, float w, float h, float bar)
        {
            Root.anchoredPosition = new Vector2(x, -top); Root.sizeDelta = new Vector2(w, h); Content.sizeDelta = new Vector2(w - bar, content);
        }
        public void SetContentHeight(float h) { content = h; Content.sizeDelta = new Vector2(Content.sizeDelta.x, h); }
        public void ScrollTop() => Content.anchoredPosition = Vector2.zero;
        // Stand-in only: the mouse wheel moves the content by delta pixels on the next Tick.
        public void Wheel(float delta) => wheel += delta;
        public void Tick(Component owner)
        {
            float delta = wheel; wheel = 0f;
            if (!owner || !Root.gameObject.activeInHierarchy) return;
            Content.anchoredPosition = new Vector2(0f, Mathf.Clamp(Offset + delta, 0f, Math.Max(0f, content - Root.sizeDelta.y)));
        }
    }
}
