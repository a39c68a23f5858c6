using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace SoltaTor.Tests;

public class PortraitTests
{
    static GameObject Creature(string name, string token, Type type = null)
    {
        var prefab = new GameObject(name, type ?? typeof(Character));
        prefab.GetComponent<Character>().m_name = token;
        return prefab;
    }

    static TargetInfo Info(string name) => new TargetInfo { Key = "$enemy_" + name, PreviewPrefab = Creature(name, "$enemy_" + name) };

    static void Pass(float now, params TargetInfo[] infos)
    {
        CreaturePreviews.BeginVisible();
        foreach (var info in infos) CreaturePreviews.For(info, null);
        CreaturePreviews.EndVisible(now);
    }

    static byte[] Png(int size) => new Texture2D(size, size).EncodeToPNG();

    [Fact]
    public void DiskCacheChecksSignatureAndSizeAndKeysPaths()
    {
        var root = Directory.CreateTempSubdirectory("h9").FullName;
        try
        {
            var path = PreviewDiskCache.PathFor(root, "stamp", "Boar", 256);
            Assert.Matches(@"^" + System.Text.RegularExpressions.Regex.Escape(Path.Combine(root, "portraits-v1")) + @"[/\\][0-9a-f]{24}[/\\]256[/\\][0-9a-f]{32}\.png$", path);
            Assert.Equal(Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(path)), "128", Path.GetFileName(path)), PreviewDiskCache.PathFor(root, "stamp", "Boar", 128));
            Assert.NotEqual(Path.GetFileName(path), Path.GetFileName(PreviewDiskCache.PathFor(root, "stamp", "Neck", 256)));
            Assert.NotEqual(Path.GetDirectoryName(path), Path.GetDirectoryName(PreviewDiskCache.PathFor(root, "other", "Boar", 256)));

            var png = Png(256);
            Assert.True(PreviewDiskCache.HasDimensions(png, 256));
            Assert.False(PreviewDiskCache.HasDimensions(png, 128));
            Assert.False(PreviewDiskCache.HasDimensions(Png(64), 64));
            Assert.False(PreviewDiskCache.HasDimensions(png[..23], 256));
            var badSignature = (byte[])png.Clone(); badSignature[1] = (byte)'Q';
            var badChunk = (byte[])png.Clone(); badChunk[12] = (byte)'X';
            Assert.False(PreviewDiskCache.HasDimensions(badSignature, 256));
            Assert.False(PreviewDiskCache.HasDimensions(badChunk, 256));

            Assert.Null(PreviewDiskCache.Read(path, 256));
            Assert.Throws<InvalidDataException>(() => PreviewDiskCache.Write(path, Png(128), 256));
            Assert.False(File.Exists(path));
            PreviewDiskCache.Write(path, png, 256);
            Assert.Equal(png, PreviewDiskCache.Read(path, 256));
            Assert.Null(PreviewDiskCache.Read(path, 128));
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
        CreaturePreviews.SetBackend((prefab, size) =>
        {
            made.Add(prefab.name);
            if (prefab.name == "Bad") throw new InvalidOperationException("broken model");
            return prefab.name == "Empty" ? null : Sprite.Create(new Texture2D(size, size) { name = prefab.name }, new Rect(0, 0, size, size), default);
        }, sprite => released.Add(sprite.name));
        try
        {
            // The first pass waits 0.15 s, then one render every 0.25 s.
            TargetInfo boar = Info("Boar"), neck = Info("Neck");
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
            for (int i = 0; i < 4; i++) { Pass(2f + i, empty, bad); CreaturePreviews.Tick(true, 2.5f + i); }
            Assert.Equal(new[] { "Boar", "Neck", "Empty", "Bad" }, made);
            Assert.Equal(2, warnings.Count);
            Assert.Contains("broken model", warnings[1]);
            Assert.Null(CreaturePreviews.For(bad, null));

            // At most 32 are held; with all of them on screen the next one waits, otherwise the
            // least recently shown one goes.
            var many = Enumerable.Range(0, 31).Select(i => Info("C" + i)).ToArray();
            Pass(10f, many.Append(boar).Append(neck).ToArray());
            for (int i = 0; i < 40; i++) CreaturePreviews.Tick(true, 10.2f + i * .3f);
            Assert.Equal(32, CreaturePreviews.CachedCount);
            Assert.Equal(34, made.Count);
            Assert.Empty(released);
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
