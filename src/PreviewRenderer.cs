/*
 * Renders creature prefabs into square portrait sprites through Jotunn's RenderManager, with a
 * disk cache in front. Configure must run first: it checks the loaded Jotunn, binds a non-public
 * component-order method by reflection, builds the cache stamp and registers Render and Release as
 * the backend. Render tries the cache, then renders, validates, stores the PNG and makes the
 * texture non-readable.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;

namespace SoltaTor;

public static class PreviewRenderer {
    public const string JotunnGuid = "com.jotunn.jotunn";
    public const string JotunnHash = "9509221046842A70F94B98BAB4CB41005DEE026823A7A79345829ED46A30F796";
    private static string stamp;
    private static bool cacheWarning;
    private static Func<Transform, System.Collections.Generic.List<Type>> componentOrder;

    public static void Configure() {
        // Without Jotunn, no backend is registered and portraits stay off.
        if (!Chainloader.PluginInfos.TryGetValue(JotunnGuid, out var info)) return;
        if (string.IsNullOrEmpty(info.Location)) throw new NotSupportedException("Jotunn assembly location is unavailable.");
        // A hash mismatch only warns; the reflective checks below decide whether rendering is
        // enabled.
        if (Bindings.Hash(info.Location) != JotunnHash)
            CreaturePreviews.Warning("Unverified Jotunn build. Checking the portrait renderer contract before enabling it.");
        RuntimeStructure.Check(typeof(PreviewRenderer));
        if (!PrepareBackend(info.Location)) throw new NotSupportedException("Jotunn component-order inspection is unavailable.");
        // The stamp joins the game module id with each plugin's key, version, file size and write
        // time in ordinal key order, so any plugin change yields a new cache folder.
        var text = new StringBuilder(typeof(Game).Assembly.ManifestModule.ModuleVersionId.ToString("N"));
        foreach (var entry in Chainloader.PluginInfos.OrderBy(pair => pair.Key, StringComparer.Ordinal)) {
            text.Append('\n').Append(entry.Key).Append('|').Append(entry.Value.Metadata?.Version);
            if (!string.IsNullOrEmpty(entry.Value.Location)) {
                var item = new FileInfo(entry.Value.Location);
                if (item.Exists) text.Append('|').Append(item.Length).Append('|').Append(item.LastWriteTimeUtc.Ticks);
            }
        }
        stamp = text.ToString();
        cacheWarning = false;
        CreaturePreviews.SetBackend(Render, Release);
    }

    private static string CacheFile(GameObject prefab, int size) {
        return PreviewDiskCache.PathFor(Path.Combine(Paths.CachePath, Plugin.Guid), stamp, prefab.name, size);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool PrepareBackend(string location) {
        if (AssemblyName.GetAssemblyName(location).Name != typeof(RenderManager).Assembly.GetName().Name)
            throw new NotSupportedException("Jotunn assembly identity does not match the loaded portrait renderer.");
        // The method must take a Transform and return a List of Type; otherwise PrepareBackend
        // returns false and Configure throws.
        var method = typeof(RenderManager).GetMethod("GetTopolocialSort", BindingFlags.Static | BindingFlags.NonPublic, null, new[] { typeof(Transform) }, null);
        if (method == null || method.ReturnType != typeof(System.Collections.Generic.List<Type>)) return false;
        componentOrder = (Func<Transform, System.Collections.Generic.List<Type>>)Delegate.CreateDelegate(typeof(Func<Transform, System.Collections.Generic.List<Type>>), method);
        return true;
    }

    private static bool CanStrip(GameObject prefab) {
        // Rendering is refused unless the bound method gives a non-null list for every transform,
        // inactive ones included.
        if (componentOrder == null) return false;
        foreach (var child in prefab.GetComponentsInChildren<Transform>(true))
            if (componentOrder(child) == null) return false;
        return true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static Sprite Render(GameObject prefab, int size) {
        var creature = prefab ? prefab.GetComponent<Character>() : null;
        // Only sizes 128 and 256 and prefabs accepted by PreviewCandidates get through; the cache
        // path uses the stamp set in Configure.
        if (size != 128 && size != 256 || !PreviewCandidates.Matches(prefab, creature?.m_name)) return null;
        string cache = CacheFile(prefab, size);
        var cached = ReadCache(cache, size);
        if (cached) return cached;
        if (!CanStrip(prefab)) return null;
        var request = new RenderManager.RenderRequest(prefab) {
            Width = size,
            Height = size,
            Rotation = Quaternion.Euler(12f, 35f, 0f),
            DistanceMultiplier = 1.1f,
            ParticleSimulationTime = -1f,
            UseCache = false
        };
        var icon = RenderManager.Instance.Render(request);
        try {
            // A sprite of the wrong size or with too few visible pixels is destroyed and null is
            // returned.
            if (!Valid(icon, size)) { Release(icon); return null; }
            // A failed disk write only warns; the sprite is still returned for this session.
            try { PreviewDiskCache.Write(cache, icon.texture.EncodeToPNG(), size); }
            catch (Exception error) { WarnCache(error); }
            // Encoding must come before this call, because making the texture non-readable drops
            // the CPU copy that EncodeToPNG reads.
            icon.texture.Apply(false, true);
            return icon;
        } catch {
            Release(icon);
            throw;
        }
    }

    private static Sprite ReadCache(string path, int size) {
        Texture2D texture = null;
        Sprite icon = null;
        try {
            var data = PreviewDiskCache.Read(path, size);
            if (data == null) return null;
            texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (Jotunn.Utils.AssetUtils.LoadImage(texture, data) && texture.width == size && texture.height == size) {
                icon = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(.5f, .5f));
                if (Valid(icon, size)) {
                    texture.Apply(false, true);
                    return icon;
                }
            }
        } catch (Exception error) {
            WarnCache(error);
        }
        // Reached on a miss, a failed decode, a wrong size or an exception; whatever was created
        // is destroyed.
        if (icon) UnityEngine.Object.Destroy(icon);
        if (texture) UnityEngine.Object.Destroy(texture);
        return null;
    }

    private static bool Valid(Sprite icon, int size) {
        if (!icon || icon.rect.width != size || icon.rect.height != size || !icon.texture) return false;
        int visible = 0;
        foreach (var pixel in icon.texture.GetPixels32())
            if (pixel.a > 16 && ++visible >= 32) return true;
        return false;
    }

    private static void WarnCache(Exception error) {
        if (cacheWarning) return;
        cacheWarning = true;
        CreaturePreviews.Warning("Creature preview disk cache unavailable; session images still usable. " + error.Message);
    }

    public static void Release(Sprite icon) {
        // The shared built-in white and black textures are left alone.
        if (!icon || icon.rect.width <= 0f || !icon.texture || icon.texture == Texture2D.whiteTexture || icon.texture == Texture2D.blackTexture) return;
        var texture = icon.texture;
        UnityEngine.Object.Destroy(icon);
        UnityEngine.Object.Destroy(texture);
    }
}
