/*
 * Tests the mod's settings storage and page. On first start a per-machine local.soltator.cfg seeds
 * a shared soltator.cfg, and from then on the shared file backs every setting. The settings also
 * appear as entries on the SeneaL API settings page, whose titles and options follow the chosen
 * language. Each test prepares files in the Host's config directory before the plugin starts. It
 * then checks the file text, log lines, food tooltips, slot badges and page entries.
 */
using System.IO;
using System.Linq;
using SeneaL.API;
using SeneaLUI.Components;
using UnityEngine;
using Xunit;

namespace SoltaTor.Tests;

public class SettingsTests
{
    /// <summary>
    /// Sets two values away from their defaults, so a seeded shared file can be told apart from a
    /// default one.
    /// </summary>
    const string Seed = "[Display]\nLanguage = Korean\nUneatenFoodBadges = false\n";
    static string Local(string dir) => Path.Combine(dir, "local.soltator.cfg");
    static string Shared(string dir) => Path.Combine(dir, "soltator.cfg");
    static void Write(string path, string text) => File.WriteAllText(path, text);

    // The key = value lines of a .cfg text.
    static System.Collections.Generic.Dictionary<string, string> Values(string path) => File.ReadAllLines(path)
        .Where(l => l.Contains(" = ") && !l.StartsWith("#")).Select(l => l.Split(" = ")).ToDictionary(p => p[0], p => p[1]);

    /// <summary>
    /// Single throws unless exactly one of this plugin's entries has the key.
    /// </summary>
    static ModSettings.Entry Page(string key) => ModSettings.Entries.Single(e => e.Id == Plugin.Guid && e.Config.Definition.Key == key);

    // What the SeneaL tooltip of a food shows in its rows.
    static string Tooltip(ItemDrop food) => string.Join("\n", SeneaLUI.Inv.Tips.ForItem(food.m_itemData, 1, false, 0).Rows.Select(r => r.Label + ": " + r.Value));

    [Fact]
    public void SharedFileIsSeededReadAndListedOnTheSettingsPage()
    {
        // The before callback writes the local file into the config directory before the plugin
        // starts.
        using var host = new Host(before: dir => Write(Local(dir), Seed));
        var cake = host.Scene().Item("$cake", ItemDrop.ItemData.ItemType.Consumable, 20);
        string dir = BepInEx.Paths.ConfigPath;
        var values = Values(Shared(dir));
        // Of the 12 keys, the two seeded values, EnableLocationQueries and CreaturePreviewQuality
        // are not "true". Every other key is "true".
        Assert.Equal(12, values.Count);
        Assert.Equal("Korean", values["Language"]);
        Assert.Equal("false", values["UneatenFoodBadges"]);
        Assert.Equal("false", values["EnableLocationQueries"]);
        Assert.Equal("Standard256", values["CreaturePreviewQuality"]);
        Assert.All(values.Where(v => v.Key is not ("Language" or "UneatenFoodBadges" or "EnableLocationQueries" or "CreaturePreviewQuality")), v => Assert.Equal("true", v.Value));
        // The tooltip is Korean because the seeded Language is Korean.
        Assert.Equal("섭취 기록: 미섭취", Tooltip(cake));
        var slot = new Slot(new GameObject("inventory").transform, "slot", 0, 0, 64, 48, null, true);
        slot.Set(cake.m_itemData);
        // UneatenFoodBadges is false, so the slot gets no uneaten overlay.
        Assert.Null(slot.Root.Find("overlay/achievement-uneaten"));

        var entries = ModSettings.Entries.Where(e => e.Id == Plugin.Guid).ToList();
        Assert.Equal(12, entries.Count);
        Assert.All(entries, e => Assert.Equal("Achievement Hints SeneaL UI", e.Group));
        Assert.Equal("음식 섭취 기록", Page("FoodHistory").Title());
        Assert.Equal("게임 언어, 한국어, English", string.Join(", ", Page("Language").Options()));

        // A change made through the page is written to the shared file, and the local seed file
        // stays as it was.
        Page("FoodHistory").Config.BoxedValue = false;
        Assert.Equal("false", Values(Shared(dir))["FoodHistory"]);
        Assert.Equal(Seed, File.ReadAllText(Local(dir)));
        // Turning FoodHistory off removes the tooltip row entirely.
        Assert.Equal("", Tooltip(cake));
        // Switching the language also switches page titles and option labels to English.
        Page("Language").Config.BoxedValue = HintLanguage.English;
        Assert.Equal("Food history", Page("FoodHistory").Title());
        Assert.Equal("Game language, Korean, English", string.Join(", ", Page("Language").Options()));
        Assert.Equal("Standard · 256px, Low · 128px", string.Join(", ", Page("CreaturePreviewQuality").Options()));

        // Destroying the plugin's object removes all its page entries.
        Object.Destroy(host.Plugin.gameObject);
        Assert.DoesNotContain(ModSettings.Entries, e => e.Id == Plugin.Guid);

        // A second start over the same files keeps the shared file as it is.
        string kept = File.ReadAllText(Shared(dir));
        // Unloads and starts over on the same root, so the second Host meets the files the first
        // one left.
        BepInEx.Bootstrap.Chainloader.Unload();
        using var again = new Host(root: host.Root);
        Assert.Equal(kept, File.ReadAllText(Shared(dir)));
        // The value set before the restart is read back from the shared file.
        Assert.Equal(false, Page("FoodHistory").Config.BoxedValue);
        Assert.Equal(Seed, File.ReadAllText(Local(dir)));
    }

    [Fact]
    public void UnusableSharedPathKeepsTheDefaultFileUnwritten()
    {
        // A directory at the shared path makes the file impossible to open, so settings fall back
        // to the local file.
        using var host = new Host(before: dir => { Write(Local(dir), Seed); Directory.CreateDirectory(Shared(dir)); });
        var cake = host.Scene().Item("$cake", ItemDrop.ItemData.ItemType.Consumable, 20);
        Assert.Contains("Cannot open soltator.cfg; ", Host.Log);
        Assert.Contains("Ready: 11 independent features enabled", Host.Log);
        Assert.Equal(Local(BepInEx.Paths.ConfigPath), host.Plugin.Settings.ConfigFilePath);
        Assert.Equal("섭취 기록: 미섭취", Tooltip(cake));
        Page("FoodHistory").Config.BoxedValue = false;
        Assert.Equal("", Tooltip(cake));
        // Changing a setting still leaves the local file's text exactly as seeded.
        Assert.Equal(Seed, File.ReadAllText(Local(BepInEx.Paths.ConfigPath)));
    }

    [Fact]
    public void ExistingSharedFileIsNeverReseeded()
    {
        // An existing shared file is used as it stands: Language stays English, and a missing key
        // takes its default rather than the seeded value.
        using var host = new Host(before: dir => { Write(Local(dir), Seed); Write(Shared(dir), "[Display]\nLanguage = English\n"); });
        var values = Values(Shared(BepInEx.Paths.ConfigPath));
        Assert.Equal("English", values["Language"]);
        Assert.Equal("true", values["UneatenFoodBadges"]);
        Assert.Equal("Language", Page("Language").Title());
    }

    [Fact]
    public void AutoLanguageFollowsTheGame()
    {
        using var host = new Host();
        var cake = host.Scene().Item("$cake", ItemDrop.ItemData.ItemType.Consumable, 20);
        // By default the hint language follows the game's current language each time it is read.
        Localization.instance.m_language = "Korean";
        Assert.Equal("섭취 기록: 미섭취", Tooltip(cake));
        Assert.Equal("표시 언어", Page("Language").Title());
        Localization.instance.m_language = "English";
        Assert.Equal("Food history: Not eaten", Tooltip(cake));
        Localization.instance.m_language = "Korean";
        // An explicit English setting overrides the game's Korean and is written as "Language =
        // English".
        Page("Language").Config.BoxedValue = HintLanguage.English;
        Assert.Equal("Food history: Not eaten", Tooltip(cake));
        Assert.Equal("Language = English", File.ReadAllLines(Shared(BepInEx.Paths.ConfigPath)).Single(l => l.StartsWith("Language")));
    }

    [Fact]
    public void WithoutTheApiEverySettingStillWorks()
    {
        // Starts only the listed plugin types, without the SeneaL API. That leaves 10 features and
        // no page entries.
        using var host = new Host(new[] { typeof(SeneaLUI.UiPlugin), typeof(Jotunn.Main), typeof(Plugin) });
        var cake = host.Scene().Item("$cake", ItemDrop.ItemData.ItemType.Consumable, 20);
        Assert.Contains("Ready: 10 independent features enabled", Host.Log);
        Assert.DoesNotContain("SeneaL API settings", Host.Log);
        Assert.Empty(ModSettings.Entries);
        // Binding an existing section and key returns the plugin's own entry, so setting it still
        // hides the tooltip row and updates the shared file.
        host.Plugin.Settings.Bind("Display", "FoodHistory", true, "").Value = false;
        Assert.Equal("", Tooltip(cake));
        Assert.Equal("false", Values(Shared(BepInEx.Paths.ConfigPath))["FoodHistory"]);
    }
}
