// Stand-in for the SeneaL API mod (SeneaL.API): its plug-in, capabilities, theme and settings page.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;

namespace SeneaL.API
{
    [BepInPlugin("seneaL.valheim.api", "SeneaL API", "1.0.0")]
    [BepInDependency("seneaL.valheim.ui")]
    public sealed class ApiPlugin : BaseUnityPlugin
    {
        void Awake() => Api.Loaded = true;
        void OnDestroy() { Api.Loaded = false; ModSettings.Entries.Clear(); }
    }

    public static class Api
    {
        internal static bool Loaded;
        public static bool Has(string capability) => Loaded && (capability == "theme" || capability == "settings");
    }

    public enum ThemeColor { Text, Muted, Good, Warning }
    public enum ThemePart { ItemHover }
    public enum ThemeFont { Main }

    public static class Themes
    {
        static readonly Dictionary<ThemeColor, Color> colors = new Dictionary<ThemeColor, Color>
        {
            [ThemeColor.Text] = new Color(.9f, .86f, .76f), [ThemeColor.Muted] = new Color(.6f, .58f, .52f),
            [ThemeColor.Good] = new Color(.55f, .85f, .5f), [ThemeColor.Warning] = new Color(.96f, .75f, .38f)
        };
        static readonly Dictionary<ThemePart, Sprite> sprites = new Dictionary<ThemePart, Sprite>();
        static TMP_FontAsset font;
        public static event Action Changed;
        public static float PixelsPerUnit { get; set; } = 50f;
        public static bool TryColor(ThemeColor key, ref Color value) => colors.TryGetValue(key, out value);
        public static Sprite Sprite(ThemePart part)
        {
            if (!sprites.TryGetValue(part, out var s) || !s) sprites[part] = s = UnityEngine.Sprite.Create(new Texture2D(16, 16) { name = "theme-" + part }, new Rect(0, 0, 16, 16), new Vector2(.5f, .5f), PixelsPerUnit);
            return s;
        }
        public static TMP_FontAsset Font(ThemeFont key) => font ? font : font = new TMP_FontAsset { name = "theme-" + key, material = new Material() };
        // Stand-in only: a test changes a theme colour; listeners hear Changed.
        public static void SetColor(ThemeColor key, Color value) { colors[key] = value; Changed?.Invoke(); }
    }

    public static class ModSettings
    {
        public sealed class Entry
        {
            public string Id, Group; public ConfigEntryBase Config;
            public Func<string> Title, Description; public Func<string[]> Options;
        }
        // Stand-in only: what the settings page lists.
        public static readonly List<Entry> Entries = new List<Entry>();
        public static Entry Add(string id, string group, ConfigEntryBase config, Func<string> title, Func<string> description)
        {
            var entry = new Entry { Id = id, Group = group, Config = config, Title = title, Description = description };
            Entries.Add(entry); return entry;
        }
        public static void RemoveAll(string id) => Entries.RemoveAll(e => e.Id == id);
    }
}
