/*
 * Tests the rendered creature portraits that replace icons in the achievement browser's rows,
 * their PNG cache on disk and the queue that throttles and caps rendering. Scene and Open build a
 * browser with Boar, Neck and a stat row. Frames of 0.05 s then let the queue work, and renders
 * are counted through Jotunn's RenderManager. Later tests call PreviewDiskCache, CreaturePreviews
 * and PreviewCandidates directly, with a delegate given as the render backend.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static System.Buffers.Binary.BinaryPrimitives;
using UnityEngine;
using Xunit;

namespace SoltaTor.Tests;

public class PortraitTests
{
    static GameObject Creature(string name, string token, Type type = null)
    {
        // The component type can be swapped so Choose can be shown a prefab carrying Player.
        var prefab = new GameObject(name, type ?? typeof(Character));
        prefab.GetComponent<Character>().m_name = token;
        return prefab;
    }

    static TargetInfo Info(string name) => new TargetInfo { Key = "$enemy_" + name, PreviewPrefab = Creature(name, "$enemy_" + name) };

    /// <summary>
    /// One visibility pass: every info asked for between Begin and End counts as shown at time now,
    /// the time the throttle and eviction rules are measured against.
    /// </summary>
    static void Pass(float now, params TargetInfo[] infos)
    {
        CreaturePreviews.BeginVisible();
        foreach (var info in infos) CreaturePreviews.For(info, null);
        CreaturePreviews.EndVisible(now);
    }

    static byte[] Png(int size) => new Texture2D(size, size).EncodeToPNG();

    /// <summary>
    /// The sprite covers the whole texture, so its rect width equals the texture width.
    /// </summary>
    static Sprite Icon(int size) => Sprite.Create(new Texture2D(size, size), new Rect(0, 0, size, size), default);

    /// <summary>The browser's achievement: kill Boar (it drops a trophy) and Neck, each once of two, and a stat goal.</summary>
    static Achievement Scene(Host host, out Sprite trophy)
    {
        var item = host.Item("$item_trophy_boar", ItemDrop.ItemData.ItemType.Trophy);
        item.m_itemData.m_shared.m_icons = new[] { trophy = Icon(64) };
        BrowserScene.Creature("Boar", "$enemy_boar").gameObject.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = item.gameObject });
        BrowserScene.Creature("Neck", "$enemy_neck");
        // One boar kill, one neck kill and one build, each below its target, so all three rows
        // stay open.
        host.Stats.m_enemyStats[0]["$enemy_boar"] = host.Stats.m_enemyStats[0]["$enemy_neck"] = host.Stats.m_stats[PlayerStatType.Builds] = 1;
        var words = Localization.instance.m_translations;
        (words["enemy_boar"], words["enemy_neck"], words["stat_Builds"]) = ("Boar", "Neck", "Builds");
        return BrowserScene.Achievement("hunt", a =>
        {
            a.m_icon = Icon(32);
            a.m_statTrigger.Add(new Achievement.PlayerStatRequirement { m_stat = PlayerStatType.Builds, m_amountAboveEquals = 3 });
            a.m_enemyStatsTriggers.Add(new Achievement.EnemyStatRequirement { m_stat = "$enemy_boar", m_amount = 2 });
            a.m_enemyStatsTriggers.Add(new Achievement.EnemyStatRequirement { m_stat = "$enemy_neck", m_amount = 2 });
        });
    }

    /// <summary>Clicks the achievement and runs short frames until its three rows are bound; returns the rows by name.</summary>
    static Transform[] Open(Host host, Achievement achievement)
    {
        BrowserScene.Panel(host).OnOpenAchievementDetails(achievement, true);
        // Rows are bound over several frames; this waits at most 30 frames of 0.01 s.
        for (int i = 0; i < 30 && BrowserScene.Rows(BrowserScene.Window).Length < 3; i++) host.Step(1, .01f);
        // Sorting by name gives Boar, Builds, Neck, which is why callers take rows 0 and 2 for
        // creatures and row 1 for the stat.
        return BrowserScene.Rows(BrowserScene.Window).OrderBy(row => BrowserScene.Text(row, "name")).ToArray();
    }

    /// <summary>
    /// Returns null when no enabled image under the icon carries a sprite.
    /// </summary>
    static Sprite Shown(Transform row) => row.Find("icon").GetComponentsInChildren<UnityEngine.UI.Image>().FirstOrDefault(image => image.enabled && image.sprite)?.sprite;

    /// <summary>
    /// Portrait files are named by the first 32 characters of the name's hash; "*" lists every PNG
    /// under the cache folder, sorted.
    /// </summary>
    static string[] Files(string name = "*") => Directory.GetFiles(Path.Combine(BepInEx.Paths.CachePath, "local.soltator", "portraits-v1"),
        name == "*" ? "*.png" : PreviewDiskCache.Hash(name)[..32] + ".png", SearchOption.AllDirectories).Order().ToArray();

    /// <summary>
    /// Reads the big-endian width and height that the PNG format puts at bytes 16 and 20, after the
    /// 8-byte signature and the IHDR chunk's length and type.
    /// </summary>
    static string Ihdr(string file) { var data = File.ReadAllBytes(file); return ReadInt32BigEndian(data.AsSpan(16)) + "x" + ReadInt32BigEndian(data.AsSpan(20)); }

    [Fact]
    public void CreatureRowsShowPortraitsRenderedOnceAndReadFromDiskNextStart()
    {
        // A temp folder that receives a copy of the host's root, so a second host can start over
        // the same cache.
        var copy = Directory.CreateTempSubdirectory("h9").FullName;
        int rendered;
        using (var host = new Host().Scene())
        {
            var achievement = Scene(host, out var trophy);
            var rows = Open(host, achievement);
            var (boar, neck, stat) = (rows[0], rows[2], rows[1]);
            Assert.Equal(new[] { "• Boar", "• Neck", "• Builds" }, new[] { boar, neck, stat }.Select(row => BrowserScene.Text(row, "name")));
            // Before any render, Boar shows its dropped trophy's icon and Neck, which drops
            // nothing, the achievement icon.
            Assert.Same(trophy, Shown(boar));
            Assert.Same(achievement.m_icon, Shown(neck));
            var start = Jotunn.Managers.RenderManager.RenderCount;
            var portraits = new List<int>();
            // Counts creature rows showing a 256-pixel portrait after each 0.05 s frame.
            for (int i = 0; i < 12; i++)
            {
                host.Step(1, .05f);
                portraits.Add(new[] { boar, neck }.Count(row => Shown(row).rect.width == 256 && Shown(row).texture.width == 256));
            }
            // The first render waits 0.15 s, so two or three frames show none; the second follows
            // 0.25 s later, four or five frames on; then both stay.
            Assert.Matches("^0{2,3}1{4,5}2+$", string.Concat(portraits));
            Assert.Same(achievement.m_icon, Shown(stat));
            // Exactly one render per creature; the stat row never gets one.
            Assert.Equal(2, Jotunn.Managers.RenderManager.RenderCount - start);
            Assert.Equal(new[] { "256x256", "256x256" }, Files().Select(Ihdr));
            Assert.All(Files(), file => Assert.Equal("256", Path.GetFileName(Path.GetDirectoryName(file))));
            Assert.NotEqual(File.ReadAllBytes(Files("Boar")[0]), File.ReadAllBytes(Files("Neck")[0]));
            rendered = Jotunn.Managers.RenderManager.RenderCount;
            // The whole root, folders first and then files, is copied before this host is
            // disposed.
            foreach (var folder in Directory.GetDirectories(host.Root, "*", SearchOption.AllDirectories)) Directory.CreateDirectory(folder.Replace(host.Root, copy));
            foreach (var file in Directory.GetFiles(host.Root, "*", SearchOption.AllDirectories)) File.Copy(file, file.Replace(host.Root, copy));
        }
        // Started again over the same folder: Boar's portrait comes from its file; Neck's file, cut
        // short, is ignored and rendered again.
        using (var host = new Host(root: copy).Scene())
        {
            var files = new[] { Files("Boar").Single(), Files("Neck").Single() };
            var boarFile = File.ReadAllBytes(files[0]);
            // Neck's file is cut to 100 bytes before the browser opens.
            File.WriteAllBytes(files[1], File.ReadAllBytes(files[1])[..100]);
            var rows = Open(host, Scene(host, out _));
            host.Step(12, .05f);
            Assert.All(new[] { rows[0], rows[2] }, row => Assert.Equal(256, Shown(row).texture.width));
            // Only Neck is rendered again; Boar's file is left byte for byte, and Neck's is
            // rewritten as a full 256 image.
            Assert.Equal(1, Jotunn.Managers.RenderManager.RenderCount - rendered);
            Assert.Equal(boarFile, File.ReadAllBytes(files[0]));
            Assert.Equal("256x256", Ihdr(files[1]));
            Assert.True(new FileInfo(files[1]).Length > 100);
        }
    }

    [Fact]
    public void QualityChangeRendersAgainAtItsSizeAndTurningOffRestoresIcons()
    {
        using var host = new Host().Scene();
        var achievement = Scene(host, out var trophy);
        var rows = Open(host, achievement);
        host.Step(12, .05f);
        var boar = Files("Boar").Single();
        // A 256-pixel file is planted where Boar's 128 portrait would go.
        var boar128 = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(boar)), "128", Path.GetFileName(boar));
        Directory.CreateDirectory(Path.GetDirectoryName(boar128));
        File.WriteAllBytes(boar128, File.ReadAllBytes(boar));
        var (start, portrait) = (Jotunn.Managers.RenderManager.RenderCount, Shown(rows[0]));
        // Switching quality renders both again at 128; the planted file fails the size check and
        // is replaced rather than used.
        host.Plugin.Settings.Bind("Display", "CreaturePreviewQuality", PreviewQuality.Standard256, "").Value = PreviewQuality.Low128;
        host.Step(12, .05f);
        Assert.Equal(new[] { 128, 128 }, new[] { rows[0], rows[2] }.Select(row => Shown(row).texture.width));
        Assert.Equal(2, Jotunn.Managers.RenderManager.RenderCount - start);
        // The old 256 sprite has been destroyed, and a destroyed Unity object converts to false.
        Assert.False(portrait);
        Assert.Equal(new[] { "128x128", "128x128" }, Files().Where(file => file.Contains(Path.DirectorySeparatorChar + "128" + Path.DirectorySeparatorChar)).Select(Ihdr));
        // With samples off every row goes back to its trophy or achievement icon.
        host.Plugin.Settings.Bind("Display", "CreaturePreviewSamples", true, "").Value = false;
        host.Step(2, .05f);
        Assert.Equal(new[] { trophy, achievement.m_icon, achievement.m_icon }, rows.Select(Shown));
    }

    [Fact]
    public void DiskCacheChecksSignatureAndSizeAndKeysPaths()
    {
        var root = Directory.CreateTempSubdirectory("h9").FullName;
        try
        {
            // The path is root, portraits-v1, a 24-hex folder from the stamp, a size folder and a
            // 32-hex file from the name; size changes only the size folder, name only the file,
            // stamp only the stamp folder.
            var path = PreviewDiskCache.PathFor(root, "stamp", "Boar", 256);
            Assert.Matches(@"^" + System.Text.RegularExpressions.Regex.Escape(Path.Combine(root, "portraits-v1")) + @"[/\\][0-9a-f]{24}[/\\]256[/\\][0-9a-f]{32}\.png$", path);
            Assert.Equal(Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(path)), "128", Path.GetFileName(path)), PreviewDiskCache.PathFor(root, "stamp", "Boar", 128));
            Assert.NotEqual(Path.GetFileName(path), Path.GetFileName(PreviewDiskCache.PathFor(root, "stamp", "Neck", 256)));
            Assert.NotEqual(Path.GetDirectoryName(path), Path.GetDirectoryName(PreviewDiskCache.PathFor(root, "other", "Boar", 256)));

            var png = Png(256);
            // Needs the PNG signature, the IHDR chunk type and a matching width and height; a
            // 64-pixel image is refused even when 64 is asked for.
            Assert.True(PreviewDiskCache.HasDimensions(png, 256));
            Assert.False(PreviewDiskCache.HasDimensions(png, 128));
            Assert.False(PreviewDiskCache.HasDimensions(Png(64), 64));
            // 23 bytes stop short of the end of the height field.
            Assert.False(PreviewDiskCache.HasDimensions(png[..23], 256));
            var badSignature = (byte[])png.Clone(); badSignature[1] = (byte)'Q';
            var badChunk = (byte[])png.Clone(); badChunk[12] = (byte)'X';
            Assert.False(PreviewDiskCache.HasDimensions(badSignature, 256));
            Assert.False(PreviewDiskCache.HasDimensions(badChunk, 256));

            // A missing file reads as null, and a Write with the wrong size throws
            // InvalidDataException and leaves no file behind.
            Assert.Null(PreviewDiskCache.Read(path, 256));
            Assert.Throws<InvalidDataException>(() => PreviewDiskCache.Write(path, Png(128), 256));
            Assert.False(File.Exists(path));
            PreviewDiskCache.Write(path, png, 256);
            Assert.Equal(png, PreviewDiskCache.Read(path, 256));
            Assert.Null(PreviewDiskCache.Read(path, 128));
            // A file with a megabyte appended, or one cut to 20 bytes, is refused on read.
            File.WriteAllBytes(path, png.Concat(new byte[1024 * 1024]).ToArray());
            Assert.Null(PreviewDiskCache.Read(path, 256));
            File.WriteAllBytes(path, png[..20]);
            Assert.Null(PreviewDiskCache.Read(path, 256));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void PreviewsAreThrottledLimitedAndFailuresMarked()
    {
        var made = new List<string>(); var released = new List<string>(); var warnings = new List<string>();
        CreaturePreviews.Enabled = () => true; CreaturePreviews.Resolution = () => 256; CreaturePreviews.Warning = warnings.Add;
        // The backend records each prefab it is asked for, throws for "Bad" and returns null for
        // "Empty"; the release callback records sprite names, which are the prefab names.
        CreaturePreviews.SetBackend((prefab, size) =>
        {
            made.Add(prefab.name);
            if (prefab.name == "Bad") throw new InvalidOperationException("broken model");
            return prefab.name == "Empty" ? null : Sprite.Create(new Texture2D(size, size) { name = prefab.name }, new Rect(0, 0, size, size), default);
        }, sprite => released.Add(sprite.name));
        // The preview settings and backend are static, so Shutdown runs even when an assertion
        // fails.
        try
        {
            // The first pass waits 0.15 s, then one render every 0.25 s.
            TargetInfo boar = Info("Boar"), neck = Info("Neck");
            // Timeline from the pass at 1.0: nothing at 1.1, Boar at 1.16 after the initial wait,
            // nothing at 1.3, and Neck at 1.42, the first tick at least 0.25 s after Boar.
            Pass(1f, boar, neck);
            CreaturePreviews.Tick(true, 1.1f);
            Assert.Empty(made);
            CreaturePreviews.Tick(true, 1.16f);
            Assert.Equal(new[] { "Boar" }, made);
            CreaturePreviews.Tick(true, 1.3f);
            Assert.Single(made);
            CreaturePreviews.Tick(true, 1.42f);
            Assert.Equal(new[] { "Boar", "Neck" }, made);
            Assert.Equal("Boar", CreaturePreviews.For(boar, null).name);

            // A null sprite or an exception marks the creature failed: warned once, never asked again.
            TargetInfo empty = Info("Empty"), bad = Info("Bad");
            // Four passes a second apart give each failing creature four chances, yet each is
            // asked only once.
            for (int i = 0; i < 4; i++) { Pass(2f + i, empty, bad); CreaturePreviews.Tick(true, 2.5f + i); }
            Assert.Equal(new[] { "Boar", "Neck", "Empty", "Bad" }, made);
            Assert.Equal(2, warnings.Count);
            Assert.Contains("broken model", warnings[1]);
            Assert.Null(CreaturePreviews.For(bad, null));

            // At most 32 are held; with all of them on screen the next one waits, otherwise the
            // least recently shown one goes.
            var many = Enumerable.Range(0, 31).Select(i => Info("C" + i)).ToArray();
            // 33 are visible but Boar and Neck are already held, so the 40 ticks render 30 of the
            // 31 new ones and reach the cap of 32; C30 waits, made reaches 34 and nothing is
            // released.
            Pass(10f, many.Append(boar).Append(neck).ToArray());
            for (int i = 0; i < 40; i++) CreaturePreviews.Tick(true, 10.2f + i * .3f);
            Assert.Equal(32, CreaturePreviews.CachedCount);
            Assert.Equal(34, made.Count);
            Assert.Empty(released);
            // After these passes only C30 is on screen; the next tick releases Neck and renders
            // C30.
            Pass(30f, boar);
            Pass(31f, many[30]);
            CreaturePreviews.Tick(true, 32f);
            Assert.Equal(new[] { "Neck" }, released);
            Assert.Equal("C30", CreaturePreviews.For(many[30], null).name);
            Assert.Null(CreaturePreviews.For(neck, null));
        }
        finally { CreaturePreviews.Shutdown(); }
    }

    [Fact]
    public void ChooseKeepsValidPrefabsAndPrefersListedNames()
    {
        GameObject boar = Creature("Boar", "$enemy_boar"), piggy = Creature("Boar_piggy", "$enemy_boar"), neck = Creature("Neck", "$enemy_neck");
        // Choose keeps only prefabs with a Character that is not a Player and that carry the
        // token, so a null or wrong-token first argument is replaced. Boar displaces Boar_piggy,
        // but Boar2 does not, so only a listed name wins over the first argument.
        Assert.Same(piggy, PreviewCandidates.Choose(null, piggy, "$enemy_boar"));
        Assert.Same(piggy, PreviewCandidates.Choose(neck, piggy, "$enemy_boar"));
        Assert.Same(boar, PreviewCandidates.Choose(piggy, boar, "$enemy_boar"));
        Assert.Same(boar, PreviewCandidates.Choose(boar, piggy, "$enemy_boar"));
        Assert.Same(piggy, PreviewCandidates.Choose(piggy, Creature("Boar2", "$enemy_boar"), "$enemy_boar"));
        Assert.Same(boar, PreviewCandidates.Choose(boar, neck, "$enemy_boar"));
        Assert.Null(PreviewCandidates.Choose(null, new GameObject("Boar"), "$enemy_boar"));
        Assert.Null(PreviewCandidates.Choose(null, Creature("Boar", "$enemy_boar", typeof(Player)), "$enemy_boar"));
    }
}
