/*
 * Tracks one achievement target's locations on the player's request and shows up to three of the
 * nearest hits as numbered markers on the small and large minaps. LocationTracking keeps a private
 * copy of the goal and snapshots the player, profile and world. On each Tick it refreshes
 * progress, polls LocationQueries with a timeout, and turns each reply into a status line. It then
 * passes the positions, name, icon and status to LocationOverlay. The overlay builds one view per
 * map image and places its markers just before the canvases render, by projecting world x/z
 * through the map's UV rectangle. Configure must run before Tick does anything.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

namespace SoltaTor
{
    // Player-requested, client-side navigation. It never grants credit and never writes
    // a save. Tracking stops on respawn, disconnect, or a world or profile change.
    public static class LocationTracking
    {
        public static bool Ready { get; private set; }
        public static int Revision { get; private set; }
        public static string Status { get; private set; } = "";
        /// <summary>
        /// Having a goal is what makes tracking active; Stop clears it.
        /// </summary>
        public static bool Active => goal != null;
        /// <summary>
        /// While the target counts as a spoiler, the name reads "???" so the real name stays
        /// hidden.
        /// </summary>
        public static string Name => goal == null ? "" : (Hidden ? "???" : info.Name);
        public static bool Hidden => goal != null && SpoilerPolicy.Hidden(goal, info);
        private static AchievementTarget goal;
        private static TargetInfo info;
        private static Achievement achievement;
        private static string[] prefabs;
        private static PlayerProfile owner;
        private static ZNet network;
        private static long world;
        /// <summary>
        /// Each query callback captures this value, and Stop or a timeout increments it, so a reply
        /// that arrives late sees a different value and is ignored.
        /// </summary>
        private static int generation;
        private static float nextQuery;
        private static float nextProgress;
        private static float pendingDeadline;
        /// <summary>
        /// The hidden flag stored here is the spoiler state from the last presentation; Tick
        /// compares it with the live Hidden value to spot a change.
        /// </summary>
        private static bool pending, hidden;
        private static string language;
        private static readonly List<Vector3> positions = new List<Vector3>(3);
        private static LocationQueryResult result;
        /// <summary>
        /// This can be replaced from outside and is checked on every Tick; once it returns false,
        /// the next Tick stops tracking.
        /// </summary>
        public static System.Func<bool> Enabled = () => true;

        /// <summary>
        /// Reset drops any earlier session before Ready is set, so tracking never survives a
        /// reconfigure.
        /// </summary>
        public static void Configure() { Reset(); Ready = true; }
        /// <summary>
        /// A target is trackable only if it is not yet complete and the catalog maps it to at least
        /// one location prefab.
        /// </summary>
        public static bool CanTrack(BrowserEntry entry) => Ready && Enabled() && entry != null && !entry.Goal.Complete && TargetCatalog.LocationPrefabs(entry.Goal, entry.Info).Length > 0;
        /// <summary>
        /// The five fields are compared by value because goal is a private copy, not the entry's
        /// own instance.
        /// </summary>
        public static bool IsTracking(AchievementTarget value) => goal != null && value != null && goal.Kind == value.Kind && goal.Key == value.Key && goal.Modifier == value.Modifier && goal.Required == value.Required && goal.Comparison == value.Comparison;

        public static void Toggle(BrowserEntry entry, Achievement selected)
        {
            // Toggling the target that is already tracked stops it, even when tracking is no
            // longer possible.
            if (IsTracking(entry?.Goal)) { Stop(); return; }
            if (!CanTrack(entry) || Player.m_localPlayer == null || Game.instance == null || ZNet.instance == null) return;
            // Stopping first increments the generation and cancels any query in flight, so replies
            // meant for the previous target are ignored.
            Stop();
            // The copy keeps the periodic Refresh in Tick working on the tracker's own object
            // rather than the browser entry's.
            goal = new AchievementTarget { Kind = entry.Goal.Kind, Key = entry.Goal.Key, Modifier = entry.Goal.Modifier, Required = entry.Goal.Required, Comparison = entry.Goal.Comparison, Stat = entry.Goal.Stat };
            info = entry.Info; achievement = selected; prefabs = TargetCatalog.LocationPrefabs(goal, info);
            // These identities are the baseline that Tick compares against to detect a respawn,
            // disconnect, world change or profile swap.
            owner = Game.instance.GetPlayerProfile(); network = ZNet.instance; world = network.GetWorldUID(); hidden = Hidden;
            // The key joins the selected language and the Korean flag, so a change to either
            // triggers a re-presentation.
            language = Localization.instance?.GetSelectedLanguage() + "/" + Progress.Korean;
            // With both timers at zero, the first Tick refreshes progress and starts a query
            // straight away.
            result = null; nextQuery = nextProgress = 0;
            SetStatus(Progress.Korean ? "위치 확인 중…" : "Looking for locations…");
        }
        public static void Tick()
        {
            // Until Configure runs, and after Reset, nothing runs here, not even the overlay.
            if (!Ready) return;
            if (goal != null)
            {
                // Respawn, death, disconnect, profile replacement, and even a new server with
                // equal identifiers all invalidate the stored origin/geometry. Never retain a
                // stale filtered result or hidden-target identity across those boundaries.
                if (!Enabled() || Player.m_localPlayer == null || Game.instance == null || ZNet.instance == null ||
                    network != ZNet.instance || world != ZNet.instance.GetWorldUID() || owner != Game.instance.GetPlayerProfile())
                    Stop();
                else if (Time.unscaledTime >= nextProgress)
                {
                    // Unscaled time keeps the half-second progress check running while the game's
                    // time scale is changed or paused.
                    nextProgress = Time.unscaledTime + 0.5f;
                    goal.Refresh(Progress.CurrentStats());
                    if (goal.Complete) Stop();
                    else
                    {
                        var nowLanguage = Localization.instance?.GetSelectedLanguage() + "/" + Progress.Korean;
                        // The text is rebuilt only when the spoiler state flips or the language
                        // changes; once a target is revealed, its name is localized again.
                        if (Hidden != hidden || nowLanguage != language)
                        {
                            hidden = Hidden; language = nowLanguage; if (!hidden) info.Name = TargetCatalog.Localize(info.Key); Present();
                        }
                    }
                }
                // Goal is checked again because Stop may have just cleared it. Only one request is
                // outstanding at a time, and the next may start 10 seconds after the previous one
                // began.
                if (goal != null && !pending && Time.unscaledTime >= nextQuery)
                {
                    // Example: a request sent at t=100 can be followed by another from t=110 once
                    // its reply arrives, and it times out at t=175.
                    nextQuery = Time.unscaledTime + 10; pending = true; pendingDeadline = Time.unscaledTime + 75; int token = generation;
                    LocationQueries.Request(prefabs, Player.m_localPlayer.transform.position, 3, value =>
                    {
                        // A callback from a stopped, replaced or timed-out request finds a
                        // different generation and does nothing.
                        if (token != generation || goal == null) return;
                        pending = false; result = value; Present();
                    });
                }
                // When the deadline passes, the request is dropped and a failed result shows the
                // retry text. Because nextQuery has long since passed, the next Tick sends a fresh
                // request.
                if (goal != null && pending && Time.unscaledTime >= pendingDeadline)
                {
                    // Cancel the outstanding query so a later attempt actually runs.
                    generation++; pending = false; LocationQueries.CancelRequest();
                    result = new LocationQueryResult { Succeeded = false }; Present();
                }
            }
            // The overlay ticks even without a goal, so after Stop it can hide its views and
            // detach from canvas rendering.
            LocationOverlay.Tick();
        }

        private static void Present()
        {
            positions.Clear();
            // With no goal, the overlay is reset and no status is written.
            if (goal == null) { LocationOverlay.Reset(); return; }
            bool ko = Progress.Korean;
            string scope, status;
            if (result != null && result.Succeeded && result.Hits != null)
                for (int i = 0; i < result.Hits.Count && positions.Count < 3; i++) positions.Add(result.Hits[i].Position);
            // Any scope other than the local world file or a supported server is labelled as
            // nearby or observed records.
            scope = result == null ? "" : result.Scope == LocationQueryScope.LocalWorldFile ? (ko ? "로컬 월드 저장 정보" : "Local world records") : result.Scope == LocationQueryScope.SupportedServer ? (ko ? "서버 저장 정보" : "Server records") : (ko ? "주변 동기화·관측 정보" : "Nearby / observed records");
            // Status order: no reply yet, then a failed reply, then hits found, then a successful
            // search with no hits.
            if (result == null) status = ko ? "위치 확인 중…" : "Looking for locations…";
            else if (!result.Succeeded) status = ko ? "위치 조회 불가 · 잠시 후 다시 확인합니다" : "Location query unavailable · retrying shortly";
            else if (positions.Count > 0) status = scope + (ko ? " · 가까운 " : " · nearest ") + positions.Count + (ko ? "곳 (이동·처치로 달라질 수 있음)" : " (positions can change)");
            else status = scope + (ko ? " · 현재 찾은 개체 없음" : " · no matching creature found");
            if (positions.Count > 0 && Player.m_localPlayer != null)
            {
                var origin = Player.m_localPlayer.transform.position; double best = double.PositiveInfinity;
                // Only horizontal distance counts, height is ignored. Example: a hit at (30, 5,
                // 40) seen from (0, 0, 0) gives 900 + 1600 = 2500, which shows as about 50m.
                foreach (var point in positions) { double dx = point.x - origin.x, dz = point.z - origin.z; best = Math.Min(best, dx * dx + dz * dz); }
                double distance = Math.Sqrt(best);
                if (!double.IsNaN(distance) && !double.IsInfinity(distance)) status += (ko ? " · 최근접 약 " : " · nearest ~") + Math.Round(distance).ToString("N0") + "m";
            }
            if (result != null && result.Succeeded && !result.SearchComplete) status += ko ? " · 조회 범위 일부" : " · partial search";
            // The habitat hint appears only after a successful empty search, never for a hidden
            // target, and only when the biome mask is nonzero.
            if (result != null && result.Succeeded && positions.Count == 0 && !Hidden && info.Biomes != 0)
                status += (ko ? " · 서식 지역: " : " · habitat: ") + TargetCatalog.BiomeText(info.Biomes);
            SetStatus(status);
            // A hidden target gets the icon looked up without its info, so its own picture is not
            // shown.
            LocationOverlay.Update(positions, Name, Hidden ? TargetCatalog.IconFor(null, achievement) : TargetCatalog.IconFor(info, achievement), status);
        }
        /// <summary>
        /// Revision changes with every status write, so readers can redraw only when it differs
        /// from the value they last saw.
        /// </summary>
        private static void SetStatus(string value) { Status = value; Revision++; }

        public static void Stop()
        {
            // The generation is incremented before cancelling so that any callback already queued
            // sees a stale token.
            generation++;
            pending = false; LocationQueries.CancelRequest();
            goal = null; info = null; achievement = null; prefabs = null; owner = null; network = null; world = 0;
            result = null; positions.Clear(); Status = ""; Revision++;
            LocationOverlay.Reset();
        }
        /// <summary>
        /// After Reset nothing ticks until Configure runs again.
        /// </summary>
        public static void Reset() { Ready = false; Stop(); }
    }

    // Additive icons that follow the map image's rendered UV rectangle; they never alter
    // the minimap's sprite, pins, input, or compass.
    public static class LocationOverlay
    {
        /// <summary>
        /// Limit must match the length of the numbers array, which supplies each marker's label.
        /// </summary>
        private const int Limit = 3;
        private static int count;
        /// <summary>
        /// Only the first count entries are valid, and each of them is finite.
        /// </summary>
        private static readonly Vector3[] points = new Vector3[Limit];
        private static readonly string[] numbers = { "1", "2", "3" };
        private static Sprite icon;
        private static string title = "", status = "";
        /// <summary>
        /// The views belong to this Minimap instance; when a different instance appears, every view
        /// is torn down.
        /// </summary>
        private static Minimap owner;
        private sealed class Marker { public RectTransform Root; public Image Back, Icon, Fallback; public TextMeshProUGUI Label; }
        /// <summary>
        /// There is one view per map image, small or large. Its root is stretched over the
        /// RawImage, and all marker objects are created up front and kept hidden.
        /// </summary>
        private sealed class View
        {
            public readonly RawImage Map;
            public readonly RectTransform Root;
            private readonly bool isLarge;
            private readonly Marker[] markers = new Marker[Limit];
            private Color lastColor;
            public View(RawImage map, bool isLarge)
            {
                // Parenting the root to the map image's rectTransform makes Root.rect match the
                // image for projection.
                Map = map; this.isLarge = isLarge; Root = Rect("achievement-hints-location-overlay", map.rectTransform);
                try
                {
                    Root.anchorMin = Vector2.zero; Root.anchorMax = Vector2.one; Root.offsetMin = Root.offsetMax = Vector2.zero;
                    // The CanvasGroup lets clicks and drags pass through the markers to the map.
                    var group = Root.gameObject.AddComponent<CanvasGroup>(); group.blocksRaycasts = false; group.interactable = false;
                    float size = isLarge ? 28 : 20;
                    for (int i = 0; i < Limit; i++)
                    {
                        var marker = markers[i] = new Marker();
                        marker.Root = Rect("target-" + numbers[i], Root);
                        marker.Root.anchorMin = marker.Root.anchorMax = new Vector2(.5f, .5f);
                        marker.Root.sizeDelta = new Vector2(size, size);
                        marker.Back = marker.Root.gameObject.AddComponent<Image>(); marker.Back.color = new Color(.09f, .075f, .045f, .94f); marker.Back.raycastTarget = false;
                        var outline = marker.Root.gameObject.AddComponent<Outline>(); outline.effectColor = AddonTheme.Warning; outline.effectDistance = new Vector2(1.5f, -1.5f);
                        var iconRect = Rect("icon", marker.Root); iconRect.anchorMin = Vector2.zero; iconRect.anchorMax = Vector2.one; iconRect.offsetMin = new Vector2(3, 3); iconRect.offsetMax = new Vector2(-3, -3);
                        marker.Icon = iconRect.gameObject.AddComponent<Image>(); marker.Icon.raycastTarget = false; marker.Icon.preserveAspect = true;
                        // The fallback is a small square turned 45 degrees, drawn as a diamond
                        // when no icon sprite exists.
                        var fallback = Rect("fallback", marker.Root); fallback.anchorMin = fallback.anchorMax = new Vector2(.5f, .5f); fallback.sizeDelta = new Vector2(isLarge ? 12 : 8, isLarge ? 12 : 8); fallback.localRotation = Quaternion.Euler(0, 0, 45);
                        marker.Fallback = fallback.gameObject.AddComponent<Image>(); marker.Fallback.raycastTarget = false;
                        if (isLarge)
                        {
                            marker.Label = Label(marker.Root, "label", 13);
                            if (marker.Label == null) { marker.Root.gameObject.SetActive(false); continue; }
                            var text = marker.Label.rectTransform;
                            text.anchorMin = text.anchorMax = new Vector2(.5f, 0); text.pivot = new Vector2(.5f, 1);
                            text.anchoredPosition = new Vector2(0, -4); text.sizeDelta = new Vector2(220, 44);
                            marker.Label.alignment = TextAlignmentOptions.Top; marker.Label.textWrappingMode = TextWrappingModes.Normal; marker.Label.maxVisibleLines = 2; marker.Label.overflowMode = TextOverflowModes.Ellipsis;
                        }
                        marker.Root.gameObject.SetActive(false);
                    }
                    Refresh();
                }
                catch { Dispose(); throw; }
            }
            /// <summary>
            /// Returns null, with a one-time warning, when no font is found or building the label
            /// throws; the marker then shows only its icon.
            /// </summary>
            private static TextMeshProUGUI Label(Transform parent, string name, int size)
            {
                var font = LabelFont();
                if (font == null) { WarnLabel("No usable font; map icons remain available."); return null; }
                RectTransform rect = null;
                try
                {
                    // The object stays inactive while it is being configured and is activated only
                    // after every setting is applied.
                    rect = Rect(name, parent); rect.gameObject.SetActive(false);
                    var label = rect.gameObject.AddComponent<TextMeshProUGUI>();
                    label.font = font; label.fontSharedMaterial = font.material; label.raycastTarget = false;
                    label.richText = false; label.fontSize = size; label.alignment = TextAlignmentOptions.Center;
                    label.outlineWidth = .2f; label.outlineColor = new Color(0, 0, 0, 1);
                    rect.gameObject.SetActive(true);
                    return label;
                }
                catch (Exception error) { if (rect != null) { rect.gameObject.SetActive(false); UnityEngine.Object.Destroy(rect.gameObject); } WarnLabel(error.GetType().Name + ": " + error.Message); return null; }
            }
            public void Refresh()
            {
                lastColor = AddonTheme.Warning;
                for (int i = 0; i < Limit; i++)
                {
                    var marker = markers[i]; marker.Icon.sprite = icon; marker.Icon.enabled = icon != null; marker.Fallback.enabled = icon == null; marker.Fallback.color = lastColor;
                    // Example label: "2. Name", then a line break and the status line, shortened
                    // to two lines with an ellipsis.
                    if (marker.Label != null) { marker.Label.text = numbers[i] + ". " + title + (status.Length == 0 ? "" : "\n" + status); marker.Label.color = AddonTheme.Text; }
                }
            }
            public void Draw(Minimap map)
            {
                if (Root == null || Map == null) return;
                // Markers show only when there are points, the map image is enabled, not
                // transparent and active, and the minimap mode matches this view's size.
                bool visible = count > 0 && Map.enabled && Map.color.a > .001f && Map.gameObject.activeInHierarchy &&
                    map.m_mode == (isLarge ? Minimap.MapMode.Large : Minimap.MapMode.Small);
                SetActive(Root.gameObject, visible); if (!visible) return;
                // Comparing with the stored warning colour lets a theme change recolour the
                // fallbacks without a rebuild.
                if (lastColor != AddonTheme.Warning) Refresh(); var bounds = Root.rect;
                for (int i = 0; i < Limit; i++)
                {
                    // A marker is shown only if its index is below count and its point projects
                    // inside the visible part of the map.
                    var marker = markers[i]; Vector2 pos = default; bool shown = i < count && TryProject(points[i], Map.uvRect, bounds, map.m_textureSize, map.m_pixelSize, out pos);
                    SetActive(marker.Root.gameObject, shown); if (shown && marker.Root.anchoredPosition != pos) marker.Root.anchoredPosition = pos;
                }
            }
            public void Dispose()
            {
                if (Root == null) return;
                Root.gameObject.SetActive(false); UnityEngine.Object.Destroy(Root.gameObject);
            }
        }

        private static View small, large;
        private static bool subscribed, failed, labelWarning;

        /// <summary>
        /// Fonts are tried in order, and each source's exceptions are swallowed. A candidate counts
        /// only if it has a material.
        /// </summary>
        private static TMP_FontAsset LabelFont()
        {
            // Prefer the SeneaL API when compatible, then Theme, then TMP_Settings.defaultFontAsset.
            try
            {
                if (SeneaL.API.Api.Has("theme"))
                {
                    var apiFont = SeneaL.API.Themes.Font(SeneaL.API.ThemeFont.Main);
                    if (apiFont != null && apiFont.material != null) return apiFont;
                }
            }
            catch { }
            try
            {
                var theme = SeneaLUI.Theme.TextStyles.Legend?.Font;
                if (theme != null && theme.material != null) return theme;
            }
            catch { }
            try
            {
                var fallback = TMP_Settings.defaultFontAsset;
                return fallback != null && fallback.material != null ? fallback : null;
            }
            catch { return null; }
        }
        /// <summary>
        /// Warns only once until Reset clears the flag.
        /// </summary>
        private static void WarnLabel(string reason) { if (!labelWarning) { labelWarning = true; Progress.Warning("Achievement location labels unavailable; marker icons retained. " + reason); } }

        private static RectTransform Rect(string name, Transform parent)
        {
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false); rect.pivot = new Vector2(.5f, .5f); return rect;
        }
        // Only write the active state when it actually changes.
        private static void SetActive(GameObject obj, bool active) { if (obj.activeSelf != active) obj.SetActive(active); }
        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// World x and z are divided by the pixel size and offset by half the texture, so the world
        /// origin sits at the texture centre. The result is taken into the image's UV window and
        /// then into the root's rectangle. Example: textureSize 1000 and pixelSize 10 map x=1000 to
        /// 0.6; with a UV x of 0.5 and width 0.2 that gives 0.5, the horizontal centre. Points
        /// outside the window are rejected, not clamped.
        /// </summary>
        internal static bool TryProject(Vector3 point, Rect uv, Rect bounds, int textureSize, float pixelSize, out Vector2 result)
        {
            result = Vector2.zero;
            if (textureSize <= 0 || !Finite(pixelSize) || pixelSize <= 0 || !Finite(point.x) || !Finite(point.y) || !Finite(point.z) || !Finite(uv.x) || !Finite(uv.y) || !Finite(uv.width) || !Finite(uv.height) || uv.width <= 0 || uv.height <= 0 || !Finite(bounds.x) || !Finite(bounds.y) || !Finite(bounds.width) || !Finite(bounds.height) || bounds.width <= 0 || bounds.height <= 0) return false;
            float textureX = ((point.x / pixelSize + textureSize / 2) / textureSize), textureY = ((point.z / pixelSize + textureSize / 2) / textureSize);
            float localX = (textureX - uv.x) / uv.width, localY = (textureY - uv.y) / uv.height;
            // uv.y is the bottom edge in both canvas and minimap-UV space; no vertical flip.
            if (!Finite(localX) || !Finite(localY) || localX < 0 || localX > 1 || localY < 0 || localY > 1) return false;
            result = new Vector2(bounds.xMin + localX * bounds.width, bounds.yMin + localY * bounds.height);
            return Finite(result.x) && Finite(result.y);
        }

        public static void Update(IReadOnlyList<Vector3> positions, string safeDisplayName, Sprite safeIcon, string safeStatus)
        {
            // Non-finite positions are skipped, so count can be less than the number passed in.
            count = 0; if (positions != null) for (int i = 0; i < positions.Count && i < Limit; i++) { var point = positions[i]; if (Finite(point.x) && Finite(point.y) && Finite(point.z)) points[count++] = point; }
            title = Short(safeDisplayName, 96); status = Short(safeStatus, 160); icon = safeIcon;
            if (failed) return;
            // The views are only refreshed here; positions are placed in Draw.
            try { small?.Refresh(); large?.Refresh(); } catch (Exception error) { Fail(error); }
        }
        /// <summary>
        /// Example: a 100-character value with limit 96 becomes 95 characters plus an ellipsis, 96
        /// in all.
        /// </summary>
        private static string Short(string value, int limit) { if (string.IsNullOrEmpty(value)) return ""; return value.Length > limit ? value.Substring(0, limit - 1) + "…" : value; }

        public static void Tick()
        {
            if (failed) return;
            try
            {
                var map = Minimap.instance;
                if (owner != map) { ClearViews(); owner = map; }
                // With no map or no points, the views are hidden but kept, and the per-frame Draw
                // is detached.
                if (map == null || count == 0)
                {
                    if (small?.Root != null) SetActive(small.Root.gameObject, false);
                    if (large?.Root != null) SetActive(large.Root.gameObject, false);
                    Unsubscribe(); return;
                }
                // A view is rebuilt when its root was destroyed (Unity's null check) or the
                // minimap swapped its image.
                if (small != null && (small.Root == null || small.Map != map.m_mapImageSmall)) { small.Dispose(); small = null; }
                if (large != null && (large.Root == null || large.Map != map.m_mapImageLarge)) { large.Dispose(); large = null; }
                if (small == null && map.m_mapImageSmall != null) small = new View(map.m_mapImageSmall, false);
                if (large == null && map.m_mapImageLarge != null) large = new View(map.m_mapImageLarge, true);
                // Subscribing to willRenderCanvases repositions markers every frame as the map
                // pans, not only when Tick runs.
                if (!subscribed) { Canvas.willRenderCanvases += Draw; subscribed = true; }
                Draw();
            }
            catch (Exception error) { Fail(error); }
        }
        // Runs before canvases render; assigns only anchoredPosition on enabled markers.
        private static void Draw()
        {
            // Owner is checked because Draw can be called from canvas rendering between Tick
            // calls.
            if (failed || owner == null) return;
            try { small?.Draw(owner); large?.Draw(owner); } catch (Exception error) { Fail(error); }
        }
        private static void Unsubscribe()
        {
            if (!subscribed) return; Canvas.willRenderCanvases -= Draw; subscribed = false;
        }
        private static void ClearViews()
        {
            Unsubscribe(); small?.Dispose(); large?.Dispose(); large = null; small = null;
        }
        private static void Fail(Exception error)
        {
            // After a failure the overlay stays off until Reset; the warning includes the full
            // exception.
            failed = true; ClearViews(); Progress.Warning("Achievement location overlay disabled: " + error);
        }

        public static void Reset()
        {
            ClearViews(); owner = null; icon = null; count = 0; title = status = "";
            // Clearing failed and labelWarning lets the next session try building the views and
            // labels again.
            failed = labelWarning = false;
        }
    }
}
