// Stand-in for TextMesh Pro (TMPro): text components with plain measuring (no fonts, fixed glyph boxes).
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028
    }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public class TMP_FontAsset : UnityEngine.Object { public Material material; }

    public static class TMP_Settings { public static TMP_FontAsset defaultFontAsset { get; set; } }

    public struct TMP_Vertex { public Vector3 position; }
    public struct TMP_CharacterInfo { public char character; public bool isVisible; public TMP_Vertex vertex_BL, vertex_TL, vertex_TR, vertex_BR; }
    public class TMP_TextInfo { public int characterCount; public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0]; public int lineCount; }

    public abstract class TMP_Text : MaskableGraphic
    {
        string _text = "";
        readonly TMP_TextInfo info = new TMP_TextInfo();
        public virtual string text { get => _text; set => _text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool enableWordWrapping { get => textWrappingMode == TextWrappingModes.Normal; set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public int maxVisibleLines { get; set; } = 99999;
        public bool richText { get; set; } = true;
        public bool enableAutoSizing { get; set; }
        public Vector4 margin { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        string[] Lines(string s) => (richText ? Regex.Replace(s ?? "", "<[^>]*>", "") : s ?? "").Split('\n');
        /// <summary>
        /// Unlike TextMesh Pro, which lays the text out in its font, width is the longest line's
        /// length times half the font size and height is the line count times 1.2 font sizes, with
        /// tags stripped when richText is on.
        /// </summary>
        public Vector2 GetPreferredValues(string s) { var l = Lines(s); return new Vector2(l.Max(x => x.Length) * fontSize * 0.5f, l.Length * fontSize * 1.2f); }
        public Vector2 GetPreferredValues() => GetPreferredValues(text);
        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight => GetPreferredValues().y;
        public TMP_TextInfo textInfo { get { ForceMeshUpdate(); return info; } }
        /// <summary>
        /// Both arguments are ignored and lines break only at '\n', so unlike TextMesh Pro,
        /// wrapping, overflow, margins, maxVisibleLines and auto-sizing have no effect on the glyph
        /// boxes or lineCount.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            var lines = Lines(text); var r = rectTransform.rect; float cw = fontSize * 0.5f, lh = fontSize * 1.2f, total = lines.Length * lh;
            int a = (int)alignment;
            float top = (a & 0x100) != 0 ? r.yMax : (a & 0x400) != 0 ? r.y + total : r.center.y + total / 2;
            var chars = lines.SelectMany((line, i) =>
            {
                float w = line.Length * cw, left = (a & 1) != 0 ? r.x : (a & 4) != 0 ? r.xMax - w : r.center.x - w / 2, y = top - (i + 1) * lh;
                return line.Select((ch, j) => new TMP_CharacterInfo
                {
                    character = ch, isVisible = !char.IsWhiteSpace(ch),
                    vertex_BL = new TMP_Vertex { position = new Vector3(left + j * cw, y) }, vertex_TL = new TMP_Vertex { position = new Vector3(left + j * cw, y + lh) },
                    vertex_TR = new TMP_Vertex { position = new Vector3(left + (j + 1) * cw, y + lh) }, vertex_BR = new TMP_Vertex { position = new Vector3(left + (j + 1) * cw, y) }
                });
            }).ToArray();
            info.characterInfo = chars; info.characterCount = chars.Length; info.lineCount = lines.Length;
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
