/*
 * Renders creature preview sprites lazily through an injected backend and keeps at most 32 in a
 * least-recently-used cache, keyed by size and prefab name. For is called while drawing. It
 * records the key as visible and returns the cached sprite, or queues a render and returns the
 * fallback icon. BeginVisible and EndVisible bracket a drawing pass: EndVisible drops queued
 * requests that are no longer visible and briefly delays rendering when the visible set changes.
 * Tick renders at most one request per call, at least 0.25 s apart, and Revision increments
 * whenever the images change.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SoltaTor;
public static class PreviewCandidates
{
    public static bool Matches(GameObject prefab, string key)
    {
        if (!prefab || string.IsNullOrEmpty(prefab.name) || string.IsNullOrEmpty(key)) return false;
        // A candidate must carry a non-player Character whose m_name equals the target key.
        var character = prefab.GetComponent<Character>(); return character && character is not Player && character.m_name == key;
    }
    public static GameObject Choose(GameObject current, GameObject candidate, string key)
    {
        // Keeps the current prefab unless only the candidate matches. When both match, the
        // candidate wins only if its name is the fixed preferred prefab for one of five keys.
        if (!Matches(candidate, key)) return current; if (!Matches(current, key)) return candidate;
        var expected = key == "$enemy_boar" ? "Boar" : key == "$enemy_deer" ? "Deer" : key == "$enemy_wolf" ? "Wolf" :
            key == "$enemy_blobtar" ? "BlobTar" : key == "$enemy_trollfrost" ? "TrollFrost" : null;
        return expected != null && candidate.name == expected ? candidate : current;
    }
}

public static class CreaturePreviews
{
    public const int MemoryLimit = 32;
    public static Func<bool> Enabled = () => false;
    public static Func<int> Resolution = () => 256;
    public static Action<string> Warning = _ => { };
    private static Func<GameObject, int, Sprite> render;
    private static Action<Sprite> release;
    private static readonly Dictionary<string, Cached> ready = new(StringComparer.Ordinal);
    private static readonly LinkedList<string> recent = new();
    private static readonly HashSet<string> failed = new(StringComparer.Ordinal), requested = new(StringComparer.Ordinal);
    private static readonly HashSet<string> visible = new(StringComparer.Ordinal), previousVisible = new(StringComparer.Ordinal);
    private static readonly Queue<Pending> pending = new();
    private static int lastSize = 256;
    private static bool lastEnabled;
    private static float next;
    public static int Revision { get; private set; }
    public static bool BackendReady => render != null;
    public static int CachedCount => ready.Count;
    /// <summary>
    /// Any resolution other than 128 is treated as 256.
    /// </summary>
    public static int Size => Resolution() == 128 ? 128 : 256;
    /// <summary>
    /// Clear runs before the swap, so the old sprites are released through the old disposer.
    /// </summary>
    public static void SetBackend(Func<GameObject, int, Sprite> renderer, Action<Sprite> disposer) { Clear(); render = renderer; release = disposer; }
    public static void BeginVisible() { visible.Clear(); }
    public static void EndVisible(float now)
    {
        // A changed visible set pushes the next render at least 0.15 s away.
        if (!previousVisible.SetEquals(visible)) next = Math.Max(next, now + .15f);
        previousVisible.Clear(); previousVisible.UnionWith(visible);
        // Rotates the queue exactly once, keeping visible requests in order. Dropped keys leave
        // requested so that a later For can queue them again.
        var count = pending.Count;
        for (var i = 0; i < count; i++)
        {
            var request = pending.Dequeue();
            if (visible.Contains(request.Key)) pending.Enqueue(request);
            else requested.Remove(request.Key);
        }
    }
    public static Sprite For(TargetInfo info, Sprite fallback)
    {
        if (!Enabled() || render == null || info == null || !PreviewCandidates.Matches(info.PreviewPrefab, info.Key)) return fallback;
        // For example, size 128 and prefab "Boar" give the key "128\nBoar".
        var size = Size; var key = size + "\n" + info.PreviewPrefab.name; visible.Add(key);
        // A hit moves the key to the most recent end. A destroyed sprite is dropped and falls
        // through to be requested again.
        if (ready.TryGetValue(key, out var hit)) { if (hit.Icon) { recent.Remove(hit.Node); recent.AddLast(hit.Node); return hit.Icon; } ready.Remove(key); recent.Remove(hit.Node); Revision++; }
        // Keys that failed are never retried until Clear, and the requested set prevents duplicate
        // queue entries.
        if (!failed.Contains(key) && requested.Add(key)) pending.Enqueue(new Pending { Key = key, Target = info.Key, Prefab = info.PreviewPrefab, Size = size });
        return fallback;
    }
    public static void Tick(bool detailsOpen, float now)
    {
        var enabled = Enabled() && render != null; var size = Size;
        if (enabled != lastEnabled) { lastEnabled = enabled; Revision++; if (!enabled) { CancelPending(); ClearImages(); } }
        if (size != lastSize) { lastSize = size; CancelPending(); ClearImages(); visible.Clear(); previousVisible.Clear(); Revision++; }
        // Closing the details cancels queued work and forgets visibility but keeps the cached
        // sprites.
        if (!detailsOpen) { CancelPending(); visible.Clear(); previousVisible.Clear(); return; }
        if (!enabled || now < next || pending.Count == 0) return;
        var request = pending.Dequeue(); requested.Remove(request.Key);
        // Stale or wrong-size requests are discarded without starting the 0.25 s spacing.
        if (!visible.Contains(request.Key) || request.Size != size) return;
        // The spacing is set before rendering, so failed attempts are throttled too.
        next = now + .25f;
        if (!PreviewCandidates.Matches(request.Prefab, request.Target)) { failed.Add(request.Key); Revision++; return; }
        // When the cache is full of visible sprites, this request is dropped, and the next For
        // call queues it again.
        if (!MakeRoom()) return;
        try { var sprite = render(request.Prefab, size); if (sprite) ready[request.Key] = new Cached { Icon = sprite, Node = recent.AddLast(request.Key) }; else { failed.Add(request.Key); Warning("Creature preview unavailable for " + request.Prefab.name + "; original icon retained."); } }
        catch (Exception error) { failed.Add(request.Key); Warning("Creature preview failed for " + request.Prefab.name + "; original icon retained. " + error.Message); }
        Revision++;
    }
    private static bool MakeRoom()
    {
        // Evicts the least recently used sprite that is not currently visible.
        if (ready.Count < MemoryLimit) return true;
        var node = recent.First;
        while (node != null && visible.Contains(node.Value)) node = node.Next;
        if (node == null) return false;
        Dispose(ready[node.Value].Icon); ready.Remove(node.Value); recent.Remove(node); return true;
    }
    private static void Dispose(Sprite icon) { if (icon && release != null) { try { release(icon); } catch (Exception error) { Warning(error.Message); } } }
    private static void ClearImages() { foreach (var image in ready.Values) Dispose(image.Icon); ready.Clear(); recent.Clear(); }
    private static void CancelPending() { pending.Clear(); requested.Clear(); }
    public static void Clear() { ClearImages(); failed.Clear(); CancelPending(); visible.Clear(); previousVisible.Clear(); next = 0; Revision++; }
    /// <summary>
    /// Resetting lastEnabled makes the next enabled Tick count as a change and bump Revision.
    /// </summary>
    public static void Shutdown() { Clear(); render = null; release = null; lastEnabled = false; lastSize = 256; }
    private sealed class Pending { public string Key, Target; public GameObject Prefab; public int Size; }
    private sealed class Cached { public Sprite Icon; public LinkedListNode<string> Node; }
}
