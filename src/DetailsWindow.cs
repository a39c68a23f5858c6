/*
 * Shows a modal browser for the targets of one achievement. Open hides the owner's details panel
 * through its CanvasGroup, resets all state and starts a BrowserLoad; Tick then advances that load
 * one step per frame and, once it completes, builds the station and category chip strips, lays out
 * labels and runs the first filter. Filter rebuilds the sorted visible list from entries and
 * recomputes the single expandable recipe row, while Render virtualises the list by binding pooled
 * Row objects to the visible indices only. Tick also closes or reopens the window when its
 * preconditions change, and every 0.75 seconds re-resolves entries after a language change and
 * refreshes progress from the player's stats.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using SeneaLUI;
using SeneaLUI.Components;
using SeneaLUI.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SoltaTor
{
    /// <summary>
    /// Values are produced by casting the completion chip index, so the order must match the labels
    /// set in Labels: 0 All, 1 Incomplete, 2 Complete.
    /// </summary>
    public enum CompletionFilter { All, Incomplete, Complete }

    public sealed class DetailsWindow
    {
        public readonly AchievementsGui Owner;
        readonly Dialog dialog;
        readonly SearchBox search;
        readonly ChipBar completion;
        readonly ChipBar biomes;
        readonly ScrollBox scroll;
        readonly ScrollBox stationScroll;
        readonly FilterStrip uses;
        readonly FilterStrip materials;
        readonly FilterStrip baits;
        /// <summary>
        /// Destroyed and recreated by BuildStations whenever the entries change; it is null when no
        /// entry is a craft target, so every use is guarded by hasCraftTargets.
        /// </summary>
        ChipBar stations;
        /// <summary>
        /// True when any entry is a Craft goal; controls the station strip, its ticking, its
        /// highlight and its share of the vertical space in Labels.
        /// </summary>
        bool hasCraftTargets;
        readonly TextMeshProUGUI description;
        readonly TextMeshProUGUI summary;
        readonly TextMeshProUGUI empty;
        readonly TextMeshProUGUI trackingStatus;
        readonly GoldButton stopTracking;
        readonly RecipePanel recipePanel;
        /// <summary>
        /// Goal whose recipe panel is expanded, matched by reference against entry goals; null
        /// means no row is expanded.
        /// </summary>
        AchievementTarget recipeTarget;
        /// <summary>
        /// Index of the recipe card on show; wrapped in ChooseRecipe and clamped to the card count
        /// in UpdateRecipeLayout.
        /// </summary>
        int recipeChoice;
        /// <summary>
        /// CanvasGroup of the owner's details object, made invisible and non-interactive while this
        /// window is open and restored by Close.
        /// </summary>
        readonly CanvasGroup original;
        float originalAlpha;
        bool originalBlocks;
        bool originalInteractable;
        /// <summary>
        /// Guards the saved values so that a second Open without a Close (as Tick does when the
        /// spoiler policy changes) does not save the already hidden alpha of 0.
        /// </summary>
        bool captured;
        /// <summary>
        /// A biome flag taken from TargetCatalog.Biomes, or 0 for every biome; entries match it by
        /// bitwise AND with their Region.
        /// </summary>
        int biome;
        /// <summary>
        /// Incremented for each row binding and handed to Tip.Reset, so every rebuilt tooltip gets
        /// a fresh number.
        /// </summary>
        int tipSerial;
        /// <summary>
        /// Unscaled time of the next slow refresh in Tick, spaced 0.75 seconds apart.
        /// </summary>
        float next;
        /// <summary>
        /// Language key as "language/korean flag" last applied by Labels; Tick compares it to
        /// detect a switch, and Open clears it until loading finishes.
        /// </summary>
        string lang;
        Achievement selected;
        PlayerProfile profile;
        /// <summary>
        /// Non-null while entries are still being built; Filter does nothing while it is set.
        /// </summary>
        BrowserLoad loading;
        Stopwatch openClock;
        /// <summary>
        /// Spoiler policy as it was at Open; when it differs, Tick reopens the window from scratch.
        /// </summary>
        bool protectedMode;
        const float W = 1220f;
        const float H = 780f;
        /// <summary>
        /// Base row height; the rows and the list content use it as their minimum height.
        /// </summary>
        const float RowH = 62f;

        public bool Opened { get; private set; }

        public bool Valid
        {
            // Unity's overloaded bool check, so a destroyed owner or dialog root makes the window
            // invalid.
            get { return Owner && dialog.Root; }
        }

        /// <summary>
        /// Index 0 is always "" (every station) so chip indices map straight to keys; rebuilt by
        /// BuildStations.
        /// </summary>
        string[] stationKeys = Array.Empty<string>();
        /// <summary>
        /// Empty means no station filter.
        /// </summary>
        string station = "";
        /// <summary>
        /// Every target of the achievement in load order; filtered is the subset that passes the
        /// filters, in display order.
        /// </summary>
        readonly List<BrowserEntry> entries = new List<BrowserEntry>();
        readonly List<BrowserEntry> filtered = new List<BrowserEntry>();
        /// <summary>
        /// Pool of row visuals indexed by visible slot, not by entry; grown by At and never shrunk.
        /// </summary>
        readonly List<Row> rows = new List<Row>();
        /// <summary>
        /// Per-row offsets and heights where at most one row is made taller by the recipe panel.
        /// </summary>
        readonly ExpandedRows rowLayout = new ExpandedRows(RowH);
        readonly RecipeCatalog recipes = new RecipeCatalog();
        /// <summary>
        /// Recipe catalog revision the layout was last computed for; -1 ensures the first check
        /// differs.
        /// </summary>
        int recipeRevision = -1;
        CompletionFilter mode = CompletionFilter.Incomplete;
        /// <summary>
        /// First visible index that Render last drew; setting it to -1 forces the next Render to
        /// redraw.
        /// </summary>
        int first = -1;
        int previewRevision = -1;
        int trackingRevision = -1;

        public DetailsWindow(AchievementsGui owner, Transform parent)
        {
            Owner = owner;
            // The close button is routed through the owner so that it, and not this class alone,
            // decides how the details view closes.
            dialog = new Dialog(parent, "achievement-hints-details", W, H, () => Owner.OnCloseAchievementDetails(), false, true);
            description = Ui.Label(dialog.Panel, "description", TextStyles.CardDesc, 0f, 28f, 88f, 1164f, TextAlignmentOptions.TopLeft);
            description.rectTransform.sizeDelta = new Vector2(1164f, 46f);
            description.textWrappingMode = TextWrappingModes.Normal;
            // Created with three blank labels that Labels fills; a click casts the chip index to
            // the filter mode and refilters from the top.
            completion = new ChipBar(dialog.Panel, "completion", new string[3], i =>
            {
                mode = (CompletionFilter)i;
                SafeFilter(true);
            });
            search = new SearchBox(dialog.Panel, "target-search", 350f, "search");
            search.Root.anchoredPosition = new Vector2(842f, -136f);
            search.SetLimit(100);
            // Every change of the search text refilters and scrolls back to the top.
            search.Changed += _ => SafeFilter(true);
            // One chip more than there are biomes: index 0 clears the biome filter and index i
            // selects Biomes[i - 1], so clicking chip 2 picks Biomes[1].
            biomes = new ChipBar(dialog.Panel, "biomes", new string[TargetCatalog.Biomes.Length + 1], i =>
            {
                biome = i == 0 ? 0 : TargetCatalog.Biomes[i - 1];
                SafeFilter(true);
            });
            biomes.MaxWidth = 1164f;
            // Stays hidden until BuildStations finds craft targets.
            stationScroll = new ScrollBox(dialog.Panel, "crafting-stations", 1152f, 28f, 34f);
            stationScroll.SetActive(false);
            uses = new FilterStrip(dialog.Panel, "building-uses", BuildingFilters.UsageName, () => SafeFilter(true));
            materials = new FilterStrip(dialog.Panel, "building-materials", BuildingFilters.MaterialName, () => SafeFilter(true));
            baits = new FilterStrip(dialog.Panel, "fishing-baits", FishingCatalog.BaitName, () => SafeFilter(true));
            summary = Ui.Label(dialog.Panel, "summary", TextStyles.Legend, 0f, 28f, 212f, 1164f, TextAlignmentOptions.TopLeft);
            scroll = new ScrollBox(dialog.Panel, "targets", 1152f, 430f, 124f);
            // Placed inside the scroll content so the "no match" text appears where the rows would
            // be.
            empty = Ui.Label(scroll.Content, "empty", TextStyles.CardDesc, 0f, 20f, 24f, 1112f, TextAlignmentOptions.TopLeft);
            // Also lives in the scroll content; Render positions it under the expanded row, and
            // its arrows call ChooseRecipe with a direction.
            recipePanel = new RecipePanel(scroll.Content, 1070f, ChooseRecipe);
            // Status line for location tracking beside the stop button; it never takes clicks and
            // is cut to two lines with an ellipsis.
            trackingStatus = Ui.Label(dialog.Panel, "location-status", TextStyles.Legend, 0f, 28f, 654f, 990f, TextAlignmentOptions.TopLeft);
            trackingStatus.rectTransform.anchoredPosition = new Vector2(28f, -654f);
            trackingStatus.rectTransform.sizeDelta = new Vector2(990f, 36f);
            trackingStatus.fontSize = 14f;
            trackingStatus.textWrappingMode = TextWrappingModes.Normal;
            trackingStatus.raycastTarget = false;
            trackingStatus.maxVisibleLines = 2;
            trackingStatus.overflowMode = TextOverflowModes.Ellipsis;
            // Its visibility and label are refreshed by Render from LocationTracking.Active.
            stopTracking = TrackButton(dialog.Panel, "stop-tracking", 1046f, 654f, 140f, () => LocationTracking.Stop());
            stopTracking.Root.gameObject.SetActive(false);
            // Reuses an existing CanvasGroup on the details object or adds one, so Open can hide
            // it without deactivating it.
            original = owner.m_achievementDetails.GetComponent<CanvasGroup>() ?? owner.m_achievementDetails.AddComponent<CanvasGroup>();
            // The right-hand header text is used as the "done / total" counter.
            dialog.Right.gameObject.SetActive(true);
        }

        public void Open(Achievement achievement)
        {
            // Started here and read at the end of loading for the "wall" time in the timing log.
            openClock = Stopwatch.StartNew();
            selected = achievement;
            profile = Game.instance.GetPlayerProfile();
            // Everything from a previous opening is dropped: entries, filter results, recipe
            // expansion and the recipe cache.
            entries.Clear();
            filtered.Clear();
            recipeTarget = null;
            recipeChoice = 0;
            recipes.Reset();
            rowLayout.Set(0, -1, 0f);
            recipePanel.Place(0f, false);
            // Pooled rows are kept but unbound and hidden, so neither stale entries nor their
            // tooltips show during loading.
            foreach (Row row in rows)
            {
                row.Entry = null;
                row.Root.gameObject.SetActive(false);
            }
            // Entries arrive in steps through BrowserLoad; nothing is filtered or shown until
            // AdvanceLoading sees it complete.
            loading = new BrowserLoad(AchievementData.Read(achievement, Progress.CurrentStats()));
            protectedMode = SpoilerPolicy.Enabled();
            // An empty visible pass, with no CreaturePreviews.For call between BeginVisible and
            // EndVisible, matching the bracket Render uses around its rows.
            CreaturePreviews.BeginVisible();
            CreaturePreviews.EndVisible(Time.unscaledTime);
            // Saves the panel's own settings only on the first Open after a Close; see captured.
            if (!captured)
            {
                originalAlpha = original.alpha;
                originalBlocks = original.blocksRaycasts;
                originalInteractable = original.interactable;
                captured = true;
            }
            // The original panel stays active but invisible, because Tick closes this window once
            // that panel becomes inactive.
            original.alpha = 0f;
            original.blocksRaycasts = false;
            original.interactable = false;
            Owner.m_achievementDetails.SetActive(true);
            Opened = true;
            // Moves the dialog to the end of its parent's children so it draws in front of its
            // siblings.
            dialog.Root.SetAsLastSibling();
            dialog.Show(true);
            lang = null;
            biome = 0;
            station = "";
            // Selections and options are cleared so that every filter strip stays hidden until
            // BuildCategories fills it again.
            uses.Selected = materials.Selected = baits.Selected = "";
            stationScroll.SetActive(false);
            uses.Options(Array.Empty<string>());
            materials.Options(Array.Empty<string>());
            baits.Options(Array.Empty<string>());
            // The filter bars and the list are hidden during loading, leaving only the title, the
            // description and the progress text in the summary.
            completion.Root.gameObject.SetActive(false);
            biomes.Root.gameObject.SetActive(false);
            search.Clear();
            empty.gameObject.SetActive(false);
            scroll.SetContentHeight(RowH);
            scroll.ScrollTop();
            scroll.SetActive(false);
            summary.rectTransform.anchoredPosition = new Vector2(28f, -203f);
            // Title and description are set right away so the dialog is not blank while loading
            // runs.
            dialog.SetTitle(TargetCatalog.Localize(selected.m_name), Progress.Korean ? "닫기" : "Close");
            description.text = TargetCatalog.Localize(selected.m_description);
            dialog.Right.text = "…";
            summary.text = Progress.Korean ? "목록 준비 중…" : "Preparing targets…";
        }

        void AdvanceLoading()
        {
            // One step per Tick, which spreads the load across frames; the summary shows entries
            // built out of the total.
            loading.Step();
            summary.text = (Progress.Korean ? "목록 준비 중… " : "Preparing targets… ") + loading.Entries.Count + " / " + loading.Total;
            if (!loading.Complete)
            {
                return;
            }
            // Loading is cleared before Filter runs, since Filter returns early while it is set.
            BrowserLoad load = loading;
            loading = null;
            entries.AddRange(load.Entries);
            Stopwatch clock = Stopwatch.StartNew();
            scroll.SetActive(true);
            completion.Root.gameObject.SetActive(true);
            biomes.Root.gameObject.SetActive(true);
            // Starts on Incomplete only when something is still incomplete; if every goal is done
            // it starts on All so the list is not empty.
            mode = entries.Any(entry => !entry.Goal.Complete) ? CompletionFilter.Incomplete : CompletionFilter.All;
            // Order matters: BuildStations sets hasCraftTargets and the station bar and
            // BuildCategories fills the strips, both before Labels counts and places them and
            // before Filter highlights their chips.
            BuildStations();
            BuildCategories();
            Labels();
            Filter(true);
            // The first slow refresh in Tick comes 0.75 seconds after loading ends.
            next = Time.unscaledTime + 0.75f;
            CultureInfo invariant = CultureInfo.InvariantCulture;
            // Timings are formatted with the invariant culture so the log reads the same in any
            // locale.
            AchievementDetails.Timing("Achievement browser open: goals=" + load.Total
                + ", catalog=" + load.CatalogMs.ToString("0.0", invariant)
                + " ms, entries=" + load.EntriesMs.ToString("0.0", invariant)
                + " ms, UI=" + clock.Elapsed.TotalMilliseconds.ToString("0.0", invariant)
                + " ms, steps=" + load.Steps
                + ", wall=" + openClock.Elapsed.TotalMilliseconds.ToString("0.0", invariant) + " ms.");
        }

        void Labels()
        {
            bool korean = Progress.Korean;
            // Stored so Tick can tell when either the game language or the Korean flag has
            // changed.
            lang = Localization.instance.GetSelectedLanguage() + "/" + korean;
            dialog.SetTitle(TargetCatalog.Localize(selected.m_name), korean ? "닫기" : "Close");
            description.text = TargetCatalog.Localize(selected.m_description);
            completion.SetLabels(korean ? new[] { "전체", "미완료", "완료" } : new[] { "All", "Incomplete", "Complete" });
            completion.Root.anchoredPosition = new Vector2(28f, -136f);
            // The placeholder mentions categories only when a station, use or bait strip is in
            // play.
            search.SetPlaceholder(hasCraftTargets || uses.Active || baits.Active
                ? korean ? "이름·분류·대상 ID 검색" : "Search name, category or target ID"
                : korean ? "이름 또는 대상 ID 검색" : "Search name or target ID");
            List<string> labels = new List<string> { korean ? "전체 지역" : "All biomes" };
            labels.AddRange(TargetCatalog.Biomes.Select(TargetCatalog.BiomeName));
            // "All biomes" is always shown; each other biome chip appears only if some entry's
            // Region has that biome's flag.
            biomes.Show = new bool[labels.Count];
            biomes.Show[0] = true;
            for (int index = 0; index < TargetCatalog.Biomes.Length; index++)
            {
                int flag = TargetCatalog.Biomes[index];
                biomes.Show[index + 1] = entries.Any(entry => (entry.Region & flag) != 0);
            }
            biomes.SetLabels(labels.ToArray());
            biomes.Root.anchoredPosition = new Vector2(28f, -181f);
            // Top of the first filter strip: the biome bar's y of 181, plus its height, plus a
            // 37-unit gap.
            float top = 181f + biomes.Height + 37f;
            int strips = (hasCraftTargets ? 1 : 0) + (uses.Active ? 1 : 0) + (materials.Active ? 1 : 0) + (baits.Active ? 1 : 0);
            // Strips share the space from top down to 503, less a 12-unit gap each, and each gets
            // a height between 28 and 64. With top 250 and two strips, (503 - 250 - 24) / 2 =
            // 114.5 is capped at 64; with top 400 and three strips, 22.3 is raised to 28.
            float limit = strips == 0 ? 64f : Math.Max(28f, Math.Min(64f, (503f - top - strips * 12) / strips));
            if (hasCraftTargets)
            {
                // Labels come from CraftingStations.Name, so they follow the current language.
                stations.SetLabels(stationKeys.Select(CraftingStations.Name).ToArray());
                float height = Math.Min(limit, stations.Height);
                // The scroll box is placed 23 units above top, the same offset FilterStrip.Place
                // uses.
                stationScroll.Place(28f, top - 23f, 1152f, height, 7f);
                stationScroll.SetContentHeight(stations.Height);
                top += height + 12f;
            }
            // Each Place returns the next top; a strip that is not active returns top unchanged
            // and takes no space.
            top = uses.Place(top, limit);
            top = materials.Place(top, limit);
            top = baits.Place(top, limit);
            // The summary sits just above the list, which fills down to a 132-unit bottom margin:
            // with top 250 the list starts at 271 and is 780 - 271 - 132 = 377 high.
            summary.rectTransform.anchoredPosition = new Vector2(28f, -(top - 9f));
            scroll.Place(28f, top + 21f, 1152f, H - (top + 21f) - 132f, 7f);
            empty.text = korean ? "이 필터에 해당하는 대상이 없습니다." : "No targets match these filters.";
        }

        void Filter(bool top)
        {
            // Does nothing before a selection exists or while loading, so early chip or search
            // callbacks are harmless.
            if (!selected || loading != null)
            {
                return;
            }
            // A null search text counts as empty, and an empty query skips the text match.
            string query = (search.Text ?? "").Trim().ToLowerInvariant();
            filtered.Clear();
            foreach (BrowserEntry entry in entries)
            {
                // An entry must pass the completion mode, the biome, station, use, material and
                // bait selections, and the search text.
                if (ProgressFilters.Allows(entry.Goal.Complete, mode)
                    && entry.Allows(biome, station, uses.Selected, materials.Selected, baits.Selected)
                    && (query.Length == 0 || entry.Search.Contains(query)))
                {
                    filtered.Add(entry);
                }
            }
            // Incomplete goals sort before complete ones (false before true), then by name in the
            // current culture, with Order as the tie-break so equal names keep a stable order.
            filtered.Sort((a, b) =>
            {
                int order = a.Goal.Complete.CompareTo(b.Goal.Complete);
                if (order != 0)
                {
                    return order;
                }
                order = string.Compare(a.Name, b.Name, StringComparison.CurrentCulture);
                return order == 0 ? a.Order.CompareTo(b.Order) : order;
            });
            // Chip highlights are reapplied from state, since BuildStations and Options may have
            // reset a selection to "".
            completion.SetOn((int)mode);
            biomes.SetOn(biome == 0 ? 0 : Array.IndexOf(TargetCatalog.Biomes, biome) + 1);
            if (hasCraftTargets)
            {
                // BuildStations resets a station that is no longer offered, so this index is at
                // least 0.
                stations.SetOn(Array.IndexOf(stationKeys, station));
            }
            uses.SetOn();
            materials.SetOn();
            baits.SetOn();
            // Counts cover every entry, not just the filtered ones; only "Shown" reflects the
            // filters.
            int done = entries.Count(entry => entry.Goal.Complete);
            dialog.Right.text = done + " / " + entries.Count;
            summary.text = Progress.Korean
                ? "완료 " + done + " · 미완료 " + (entries.Count - done) + " · 표시 " + filtered.Count + "   |   캐릭터 행동 기록 기준"
                : "Complete " + done + " · Remaining " + (entries.Count - done) + " · Shown " + filtered.Count + "   |   Character action history";
            empty.gameObject.SetActive(filtered.Count == 0);
            // User filter changes pass true to collapse any recipe and return to the top; Tick
            // passes false to keep both the expansion and the scroll position.
            if (top)
            {
                recipeTarget = null;
                recipeChoice = 0;
            }
            // Filtered indices have changed, so the layout is rebuilt; it also drops recipeTarget
            // if that goal no longer passes the filters.
            UpdateRecipeLayout();
            if (top)
            {
                scroll.ScrollTop();
            }
            // Forces Render to redraw even when the first visible index is the same.
            first = -1;
            Render();
        }

        /// <summary>
        /// Used by UI callbacks so an exception goes to AchievementDetails.Fail instead of escaping
        /// into the event handler.
        /// </summary>
        void SafeFilter(bool top)
        {
            try
            {
                Filter(top);
            }
            catch (Exception error)
            {
                AchievementDetails.Fail(error);
            }
        }

        /// <summary>
        /// Builds the small buttons for rows and for stopping tracking; y is a distance down from
        /// the parent's top, so it is negated for anchoredPosition.
        /// </summary>
        static GoldButton TrackButton(Transform parent, string name, float x, float y, float width, Action click)
        {
            TextStyle baseStyle = TextStyles.BtnDarkText;
            // Copies the dark button text style at 15 points, keeping its material.
            TextStyle style = new TextStyle(baseStyle.Font, 15f, baseStyle.Color, baseStyle.Spacing, baseStyle.Upper) { Material = baseStyle.Material };
            GoldButton button = new GoldButton(parent, name, width, click, 30, true, style);
            button.Root.anchoredPosition = new Vector2(x, -y);
            return button;
        }

        /// <summary>
        /// Moves a button's label so the centre of its visible glyphs sits on the centre of the
        /// button rect.
        /// </summary>
        internal static void CenterTrackingText(GoldButton button)
        {
            TextMeshProUGUI text = button.Text;
            // Skipped while the button or its text is inactive, when there is no current layout to
            // measure.
            if (!button.Root.gameObject.activeInHierarchy || !text || !text.gameObject.activeInHierarchy)
            {
                return;
            }
            // Rebuilds the mesh first so textInfo reflects the label just set.
            text.ForceMeshUpdate(false, false);
            Vector3 center;
            if (!ButtonTextAlignment.TryVisibleCenter(text.textInfo, out center))
            {
                return;
            }
            // Converts the glyph centre from text space into the button's local space, where it
            // can be compared with the rect centre.
            Vector3 local = button.Root.InverseTransformPoint(text.rectTransform.TransformPoint(center));
            Vector2 rectCenter = button.Root.rect.center;
            Vector2 shift = new Vector2(rectCenter.x - local.x, rectCenter.y - local.y);
            if (float.IsNaN(shift.x) || float.IsInfinity(shift.x) || float.IsNaN(shift.y) || float.IsInfinity(shift.y))
            {
                return;
            }
            // A shift larger than the button itself is ignored; on a 92-wide button a horizontal
            // shift of 120 leaves the text where it is.
            if (Math.Abs(shift.x) > button.Root.rect.width || Math.Abs(shift.y) > button.Root.rect.height)
            {
                return;
            }
            // The shift is added to the current position, so repeated calls on text that is
            // already centred move it by about zero.
            text.rectTransform.anchoredPosition += shift;
        }

        void ToggleRecipe(Row row)
        {
            // Rows whose entry has no recipe do nothing when clicked.
            if (!RecipeCatalog.Supports(row.Entry))
            {
                return;
            }
            try
            {
                // Keeps the clicked row at the same place in the viewport: with the row at offset
                // 620 and scroll 500 it sits 120 down; if collapsing an earlier expansion moves it
                // to 400, scroll becomes 280.
                int index = filtered.IndexOf(row.Entry);
                float relative = rowLayout.Offset(index) - scroll.Offset;
                // Clicking the expanded row collapses it; clicking another row moves the single
                // expansion there.
                recipeTarget = ReferenceEquals(recipeTarget, row.Entry.Goal) ? null : row.Entry.Goal;
                recipeChoice = 0;
                UpdateRecipeLayout();
                SetScroll(rowLayout.Offset(index) - relative);
                Render();
            }
            catch (Exception error)
            {
                AchievementDetails.Fail(error);
            }
        }

        void ChooseRecipe(int direction)
        {
            // Only acts while a row is expanded, and only when there is more than one card to
            // cycle through.
            if (rowLayout.Expanded < 0)
            {
                return;
            }
            IReadOnlyList<RecipeCard> cards = recipes.For(filtered[rowLayout.Expanded]);
            if (cards.Count <= 1)
            {
                return;
            }
            // Wraps in both directions: with 3 cards, choice 0 and direction -1 gives (0 - 1 + 3)
            // % 3 = 2.
            recipeChoice = (recipeChoice + direction + cards.Count) % cards.Count;
            UpdateRecipeLayout();
            Render();
        }

        void SetScroll(float offset)
        {
            // Clamps the offset between 0 and content height minus viewport height; content
            // shorter than the viewport gives a maximum of 0.
            float max = Math.Max(0f, rowLayout.ContentHeight - scroll.Root.sizeDelta.y);
            scroll.Content.anchoredPosition = new Vector2(0f, Math.Max(0f, Math.Min(max, offset)));
        }

        void UpdateRecipeLayout()
        {
            // The expanded goal is looked up by reference in the current filtered list.
            int index = recipeTarget == null ? -1 : filtered.FindIndex(entry => ReferenceEquals(entry.Goal, recipeTarget));
            float height = 0f;
            // Collapses when the goal was filtered out or its entry no longer supports recipes.
            if (index < 0 || !RecipeCatalog.Supports(filtered[index]))
            {
                recipeTarget = null;
                index = -1;
                recipePanel.Place(0f, false);
            }
            else
            {
                IReadOnlyList<RecipeCard> cards = recipes.For(filtered[index]);
                // Keeps the choice inside the card range, and at 0 when there are no cards.
                recipeChoice = Math.Max(0, Math.Min(Math.Max(0, cards.Count - 1), recipeChoice));
                // The expanded row grows by the panel's bound height plus an 8-unit gap.
                height = recipePanel.Bind(filtered[index], cards, recipes.Ready, recipeChoice) + 8f;
            }
            // Tick redoes the layout whenever RecipeCatalog's revision moves past this value.
            recipeRevision = recipes.Revision;
            rowLayout.Set(filtered.Count, index, height);
            // The content is at least one row high so the empty label has room.
            scroll.SetContentHeight(Math.Max(RowH, rowLayout.ContentHeight));
            // Re-clamps the current scroll position against the new content height.
            SetScroll(scroll.Offset);
            first = -1;
        }

        void BuildCategories()
        {
            // Use and material options come only from Build entries that are not hidden; bait
            // options come from every entry.
            BrowserEntry[] buildings = entries.Where(entry => !entry.Hidden && entry.Goal.Kind == TargetKind.Build).ToArray();
            uses.Options(buildings.SelectMany(entry => BuildingFilters.Uses(entry.Building)));
            materials.Options(buildings.SelectMany(entry => BuildingFilters.Materials(entry.Building)));
            baits.Options(entries.SelectMany(entry => entry.Baits));
        }

        void BuildStations()
        {
            // Called on load, language change and visibility change; the station bar is rebuilt
            // each time since the station set may differ.
            hasCraftTargets = entries.Any(entry => entry.Goal.Kind == TargetKind.Craft);
            stationScroll.SetActive(hasCraftTargets);
            if (stations != null)
            {
                stations.Root.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(stations.Root.gameObject);
                stations = null;
            }
            if (!hasCraftTargets)
            {
                station = "";
                stationKeys = Array.Empty<string>();
                return;
            }
            // "" comes first as "every station", then distinct keys ordered by their localised
            // name, with the raw key as the tie-break.
            stationKeys = new[] { "" }
                .Concat(entries
                    .Where(entry => entry.Goal.Kind == TargetKind.Craft)
                    .SelectMany(entry => entry.Stations)
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(CraftingStations.Name, StringComparer.CurrentCulture)
                    .ThenBy(value => value, StringComparer.Ordinal))
                .ToArray();
            // A station that is no longer offered is dropped rather than filtering everything out.
            if (Array.IndexOf(stationKeys, station) < 0)
            {
                station = "";
            }
            // Chip labels start blank and are filled by Labels; a click maps the chip index
            // straight into stationKeys.
            stations = new ChipBar(stationScroll.Content, "station-options", new string[stationKeys.Length], index =>
            {
                station = stationKeys[index];
                SafeFilter(true);
            });
            stations.MaxWidth = 1152f;
            stations.Root.anchoredPosition = Vector2.zero;
            stationScroll.ScrollTop();
        }

        Row At(int index)
        {
            // Returns the pooled row for a visible slot, creating it on first use; binding to an
            // entry happens in Render.
            if (index < rows.Count)
            {
                return rows[index];
            }
            Row row = new Row();
            row.Root = Ui.TL(scroll.Content, "target" + index, 0f, 0f, 1152f, 56f);
            Ui.Skinned(row.Root, Skin.Sliced(56, Styles.SkillRow, -1), Styles.SkillRow.Pad, true);
            // A fully transparent image that takes raycasts, so clicks and the tooltip cover the
            // whole row.
            Ui.Img(row.Root, (Sprite)null, new Color(0f, 0f, 0f, 0f)).raycastTarget = true;
            row.Icon = new Slot(row.Root, "icon", 8f, 7f, 42, 34, (string)null, true);
            row.Name = Ui.Label(row.Root, "name", TextStyles.CardName, 0f, 63f, 8f + TextStyles.CardName.Baseline(1.1f), 860f, TextAlignmentOptions.TopLeft);
            row.Name.rectTransform.sizeDelta = new Vector2(860f, 26f);
            row.Name.overflowMode = TextOverflowModes.Ellipsis;
            row.Name.textWrappingMode = TextWrappingModes.NoWrap;
            row.Sub = Ui.Label(row.Root, "source", TextStyles.CardDesc, 0f, 63f, 31f + TextStyles.CardDesc.Baseline(1f), 860f, TextAlignmentOptions.TopLeft);
            row.Sub.rectTransform.sizeDelta = new Vector2(860f, 20f);
            row.Sub.fontSize = 15f;
            row.Sub.overflowMode = TextOverflowModes.Ellipsis;
            row.Sub.textWrappingMode = TextWrappingModes.NoWrap;
            row.Progress = Ui.Label(row.Root, "progress", TextStyles.CardName, 1f, -15f, 20f + TextStyles.CardName.Baseline(1.1f), 210f, TextAlignmentOptions.TopRight);
            row.Progress.rectTransform.pivot = new Vector2(1f, 1f);
            row.Progress.rectTransform.sizeDelta = new Vector2(210f, 30f);
            // Track and Recipe share one spot; Render shows at most one of them, since canTrack
            // requires that the entry has no recipe.
            row.Track = TrackButton(row.Root, "track-location", 1046f, 12f, 92f, () =>
            {
                try
                {
                    LocationTracking.Toggle(row.Entry, selected);
                    // Forces the next Render to redraw labels and button states.
                    first = -1;
                }
                catch (Exception error)
                {
                    // A failure to toggle tracking is logged as a warning and the row stays as it
                    // was.
                    Progress.Warning("Location tracking: " + FeatureSession.Reason(error));
                }
            });
            row.Recipe = TrackButton(row.Root, "show-recipe", 1046f, 12f, 92f, () => ToggleRecipe(row));
            AddonTheme.Font(row.Name);
            AddonTheme.Font(row.Sub);
            AddonTheme.Font(row.Progress);
            UIInputHandler input = row.Root.gameObject.AddComponent<UIInputHandler>();
            // A left click anywhere on the row toggles its recipe; ToggleRecipe ignores entries
            // without one.
            input.m_onLeftClick = _ => ToggleRecipe(row);
            // The tooltip is built at hover time from the row's current binding.
            Tooltip.Bind(input, row.Root, () => TipFor(row), false);
            rows.Add(row);
            return row;
        }

        Tip TipFor(Row row)
        {
            // Unbound pool rows have no tooltip.
            if (row.Entry == null)
            {
                return null;
            }
            BrowserEntry entry = row.Entry;
            if (entry.ItemTooltip)
            {
                // Item tooltips use the item's quality, at least 1, and its variant.
                return SeneaLUI.Inv.Tips.ForItem(entry.Info.Item, Math.Max(1, entry.Info.Item.m_quality), false, entry.Info.Item.m_variant);
            }
            return row.Tip;
        }

        void Render()
        {
            // First filtered index visible at the current scroll offset.
            int start = rowLayout.At(scroll.Offset);
            // Nothing is redrawn while the first row, the preview revision and the tracking
            // revision all match the last draw; other code sets first to -1 to force a redraw.
            if (start == first && previewRevision == CreaturePreviews.Revision && trackingRevision == LocationTracking.Revision)
            {
                return;
            }
            first = start;
            previewRevision = CreaturePreviews.Revision;
            trackingRevision = LocationTracking.Revision;
            // The tracking status and stop button are refreshed only here, so tracking changes
            // reach the UI through the revision check.
            trackingStatus.text = LocationTracking.Active
                ? (Progress.Korean ? "추적: " : "Tracking: ") + LocationTracking.Name + " · " + LocationTracking.Status
                : "";
            stopTracking.Root.gameObject.SetActive(LocationTracking.Active);
            stopTracking.SetLabel(Progress.Korean ? "추적 해제" : "Stop tracking");
            CenterTrackingText(stopTracking);
            // One past the index at the viewport's bottom edge plus a spare row, capped at the
            // list size: if At returns 6 for the bottom edge, end is 8.
            int end = filtered.Count == 0 ? 0 : Math.Min(filtered.Count, rowLayout.At(scroll.Offset + scroll.Root.sizeDelta.y) + 2);
            int count = Math.Max(0, end - start);
            CreaturePreviews.BeginVisible();
            // Pool slot index maps to filtered[start + index].
            for (int index = 0; index < count; index++)
            {
                Row row = At(index);
                BrowserEntry entry = filtered[start + index];
                row.Entry = entry;
                row.Root.gameObject.SetActive(true);
                // Position and height come from rowLayout; the height loses 6 units as a gap
                // between rows.
                row.Root.anchoredPosition = new Vector2(0f, -rowLayout.Offset(start + index));
                row.Root.sizeDelta = new Vector2(1152f, rowLayout.Height(start + index) - 6f);
                Sprite icon = entry.Icon(selected);
                if (entry.CanPreview)
                {
                    // Inside the BeginVisible and EndVisible bracket, a creature preview may
                    // replace the icon.
                    icon = CreaturePreviews.For(entry.Info, icon);
                }
                if (icon)
                {
                    row.Icon.SetIcon(icon, false);
                }
                else
                {
                    row.Icon.Clear();
                }
                row.Name.text = (entry.Goal.Complete ? "✓ " : "• ") + entry.Name;
                row.Name.color = entry.Goal.Complete ? AddonTheme.Good : AddonTheme.Text;
                row.Sub.text = entry.Subtitle;
                row.Sub.color = AddonTheme.Muted;
                bool hasRecipe = RecipeCatalog.Supports(entry);
                bool tracking = LocationTracking.IsTracking(entry.Goal);
                // Entries with a recipe never get a tracking button; a goal already being tracked
                // keeps its Stop button even if CanTrack would now refuse it.
                bool canTrack = !hasRecipe && (tracking || LocationTracking.CanTrack(entry));
                row.Track.Root.gameObject.SetActive(canTrack);
                row.Track.SetLabel(tracking ? Progress.Korean ? "해제" : "Stop" : Progress.Korean ? "추적" : "Track");
                row.Track.TextColor = tracking ? AddonTheme.Good : AddonTheme.Text;
                row.Track.Text.color = row.Track.TextColor.Value;
                CenterTrackingText(row.Track);
                row.Recipe.Root.gameObject.SetActive(hasRecipe);
                row.Recipe.SetLabel(ReferenceEquals(recipeTarget, entry.Goal) ? Progress.Korean ? "접기" : "Hide" : Progress.Korean ? "레시피" : "Recipe");
                CenterTrackingText(row.Recipe);
                bool hasButton = canTrack | hasRecipe;
                // When a button is shown, the progress text moves left and narrows and the name
                // narrows, making room for it.
                row.Progress.rectTransform.anchoredPosition = new Vector2(hasButton ? -120f : -15f, row.Progress.rectTransform.anchoredPosition.y);
                row.Progress.rectTransform.sizeDelta = new Vector2(hasButton ? 150f : 210f, 30f);
                row.Name.rectTransform.sizeDelta = new Vector2(hasButton ? 780f : 860f, 26f);
                row.Progress.text = entry.ProgressText;
                row.Progress.color = entry.Goal.Complete ? AddonTheme.Good : AddonTheme.Warning;
                // The tooltip is rebuilt on every redraw with a fresh serial number.
                row.Tip.Reset(entry.Name, ++tipSerial);
                row.Tip.Sub = row.Sub.text;
                row.Tip.Icon = icon;
                // Hidden entries get only a spoiler notice, with no key, progress or category
                // details.
                if (entry.Hidden)
                {
                    row.Tip.AddRow(SpoilerPolicy.Unknown, Progress.Korean ? "해금하거나 관련 행동 기록이 생기면 표시됩니다. 생물은 처치 기록 기준입니다." : "Revealed by unlocks or action history. Creatures require kill history.", null);
                }
                else
                {
                    row.Tip.AddRow(Progress.Korean ? "현재 기록 / 목표" : "Recorded / target", entry.Goal.ProgressText, null);
                    row.Tip.AddRow(Progress.Korean ? "대상 ID" : "Target ID", entry.Goal.Key, null);
                    if (entry.Goal.Kind == TargetKind.Build)
                    {
                        row.Tip.AddRow(Progress.Korean ? "용도" : "Use", string.Join(" · ", BuildingFilters.Uses(entry.Building).Select(BuildingFilters.UsageName).ToArray()), null);
                        row.Tip.AddRow(Progress.Korean ? "건설 재료" : "Building materials", string.Join(" · ", BuildingFilters.Materials(entry.Building).Select(BuildingFilters.MaterialName).ToArray()), null);
                    }
                    if (entry.Info.Baits != null)
                    {
                        row.Tip.AddRow(Progress.Korean ? "낚시 지역" : "Fishing biomes", TargetCatalog.BiomeText(entry.Info.Biomes), null);
                        row.Tip.AddRow(Progress.Korean ? "미끼" : "Bait", FishingCatalog.Describe(entry.Info), null);
                        // One specific fish key gets an extra habitat row.
                        if (entry.Info.Key == "$animal_fish4")
                        {
                            row.Tip.AddRow(Progress.Korean ? "습득처" : "Habitat", Progress.Korean ? "산 · 서리 동굴의 호수" : "Mountains · frost cave lakes", null);
                        }
                    }
                    if (entry.Goal.Kind == TargetKind.Enemy && entry.Goal.Modifier != 0)
                    {
                        // The kill modifier is shown by its enum name.
                        row.Tip.AddRow(Progress.Korean ? "처치 조건" : "Kill condition", ((KillModifiers)entry.Goal.Modifier).ToString(), null);
                    }
                }
            }
            // Pool rows past the visible count are hidden but kept for reuse.
            for (int index = count; index < rows.Count; index++)
            {
                rows[index].Root.gameObject.SetActive(false);
            }
            // The recipe panel sits one base row height below the expanded row's offset, and is
            // shown only when that row lies in the drawn range start to end.
            recipePanel.Place(rowLayout.Expanded < 0 ? 0f : rowLayout.Offset(rowLayout.Expanded) + RowH, rowLayout.Expanded >= start && rowLayout.Expanded < end);
            CreaturePreviews.EndVisible(Time.unscaledTime);
        }

        public void Tick()
        {
            // Stops once the owner or the dialog root has been destroyed.
            if (!Owner || !dialog.Root)
            {
                return;
            }
            if (Opened)
            {
                // Closes when the feature is turned off, the owner or details panel goes inactive,
                // the game is gone, or the active player profile is not the one captured at Open.
                if (!EnabledNow() || !Owner.gameObject.activeInHierarchy || !Owner.m_achievementDetails.activeSelf || !Game.instance || !ReferenceEquals(profile, Game.instance.GetPlayerProfile()))
                {
                    Close();
                }
            }
            // The dialog is ticked even after Close, before the Opened check below.
            dialog.Tick();
            if (!Opened)
            {
                return;
            }
            // A changed spoiler policy reloads everything through Open, since hidden entries
            // depend on it.
            if (protectedMode != SpoilerPolicy.Enabled())
            {
                Open(selected);
                return;
            }
            // While loading, the frame is spent only on advancing it.
            if (loading != null)
            {
                AdvanceLoading();
                return;
            }
            search.Tick(true);
            if (hasCraftTargets)
            {
                stationScroll.Tick(Owner);
            }
            uses.Tick(Owner);
            materials.Tick(Owner);
            baits.Tick(Owner);
            scroll.Tick(Owner);
            recipes.Tick();
            // Recipe data changed while a row is expanded, so the panel height and row offsets are
            // recomputed.
            if (recipeTarget != null && recipeRevision != recipes.Revision)
            {
                UpdateRecipeLayout();
            }
            // Called every frame but cheap when nothing has changed; see the check at the top of
            // Render.
            Render();
            // The work below runs only every 0.75 seconds.
            if (Time.unscaledTime < next)
            {
                return;
            }
            next = Time.unscaledTime + 0.75f;
            string language = Localization.instance.GetSelectedLanguage() + "/" + Progress.Korean;
            bool changed = lang != language;
            if (changed)
            {
                // On a language switch the catalogs are re-synced and each entry is rebuilt with
                // the same goal and order but freshly resolved info.
                TargetCatalog.Sync();
                if (hasCraftTargets)
                {
                    CraftingStations.Rebuild();
                }
                if (entries.Any(entry => entry.Goal.Kind == TargetKind.Build))
                {
                    BuildingFilters.Rebuild();
                }
                for (int index = 0; index < entries.Count; index++)
                {
                    BrowserEntry entry = entries[index];
                    // Entries are replaced, so filtered still holds the old objects until Filter
                    // runs; changed is already true, so it does.
                    entries[index] = new BrowserEntry(entry.Goal, TargetCatalog.Resolve(entry.Goal, false), entry.Order);
                }
                BuildStations();
                BuildCategories();
                Labels();
            }
            // Each goal is refreshed from the current stats, and any difference in progress,
            // completion or availability marks the list for refiltering.
            PlayerProfile.PlayerStats stats = Progress.CurrentStats();
            bool visibility = false;
            foreach (BrowserEntry entry in entries)
            {
                float current = entry.Goal.Current;
                bool complete = entry.Goal.Complete;
                bool available = entry.Goal.Available;
                entry.Goal.Refresh(stats);
                // A change in which entries are hidden alters the category options and biome
                // chips, so the strips and labels are rebuilt.
                visibility |= entry.RefreshVisibility();
                changed |= current != entry.Goal.Current || complete != entry.Goal.Complete || available != entry.Goal.Available;
            }
            if (visibility)
            {
                BuildStations();
                BuildCategories();
                Labels();
                changed = true;
            }
            if (changed)
            {
                // Passing false keeps the scroll position and any expanded recipe across periodic
                // refreshes.
                Filter(false);
            }
        }

        static bool EnabledNow()
        {
            return AchievementDetails.Enabled();
        }

        public void Close()
        {
            // Can be called more than once; the saved panel settings are restored only if they
            // were captured.
            Opened = false;
            loading = null;
            recipeTarget = null;
            recipePanel.Place(0f, false);
            recipes.Reset();
            if (search.Root)
            {
                search.Blur();
            }
            dialog.Show(false);
            if (captured && original)
            {
                original.alpha = originalAlpha;
                original.blocksRaycasts = originalBlocks;
                original.interactable = originalInteractable;
                captured = false;
            }
            // The details object is deactivated only if it is still active, and only while the
            // owner exists.
            if (Owner && Owner.m_achievementDetails.activeSelf)
            {
                Owner.m_achievementDetails.SetActive(false);
            }
        }

        public void Dispose()
        {
            // Closes first so the owner's panel is restored before the dialog is destroyed.
            Close();
            if (dialog.Root)
            {
                UnityEngine.Object.Destroy(dialog.Root.gameObject);
            }
        }

        /// <summary>
        /// One scrollable chip strip for a category filter; key "" at index 0 means any, and the
        /// strip counts as active only when at least one real option exists.
        /// </summary>
        sealed class FilterStrip
        {
            readonly ScrollBox scroll;
            readonly string id;
            readonly Action changed;
            readonly Func<string, string> label;
            ChipBar bar;
            string[] keys = Array.Empty<string>();
            public string Selected = "";

            public bool Active
            {
                get { return bar != null && keys.Length > 1; }
            }

            public FilterStrip(Transform parent, string id, Func<string, string> label, Action changed)
            {
                this.id = id;
                this.label = label;
                this.changed = changed;
                scroll = new ScrollBox(parent, id, 1152f, 28f, 34f);
                scroll.SetActive(false);
            }

            /// <summary>
            /// Destroys the old bar and builds a new one, since the number of chips can change.
            /// </summary>
            public void Options(IEnumerable<string> options)
            {
                if (bar != null)
                {
                    bar.Root.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(bar.Root.gameObject);
                    bar = null;
                }
                // Options are de-duplicated by ordinal and ordered by their label in the current
                // culture, with the raw value as the tie-break.
                keys = new[] { "" }
                    .Concat(options
                        .Distinct(StringComparer.Ordinal)
                        .OrderBy(label, StringComparer.CurrentCulture)
                        .ThenBy(value => value, StringComparer.Ordinal))
                    .ToArray();
                // A selection no longer offered falls back to "" rather than hiding every entry.
                if (Array.IndexOf(keys, Selected) < 0)
                {
                    Selected = "";
                }
                scroll.SetActive(keys.Length > 1);
                if (keys.Length <= 1)
                {
                    return;
                }
                // Chip index maps straight into keys, so index 0 clears the selection.
                bar = new ChipBar(scroll.Content, id + "-options", keys.Select(label).ToArray(), index =>
                {
                    Selected = keys[index];
                    changed();
                });
                bar.MaxWidth = 1152f;
                bar.Root.anchoredPosition = Vector2.zero;
                scroll.ScrollTop();
            }

            /// <summary>
            /// Returns the next top: with top 250, limit 64 and a 40-high bar, the box is placed at
            /// 227 with height 40 and 302 is returned.
            /// </summary>
            public float Place(float top, float limit)
            {
                if (!Active)
                {
                    return top;
                }
                // Labels are reapplied on each placement so they follow the current language.
                bar.SetLabels(keys.Select(label).ToArray());
                float height = Math.Min(limit, bar.Height);
                scroll.Place(28f, top - 23f, 1152f, height, 7f);
                scroll.SetContentHeight(bar.Height);
                return top + height + 12f;
            }

            public void SetOn()
            {
                if (Active)
                {
                    // Highlights the chip for the current selection.
                    bar.SetOn(Array.IndexOf(keys, Selected));
                }
            }

            public void Tick(AchievementsGui owner)
            {
                if (Active)
                {
                    scroll.Tick(owner);
                }
            }
        }

        /// <summary>
        /// Visual parts of one pooled row; Entry is null while the row is unbound, and Tip is
        /// reused across bindings.
        /// </summary>
        sealed class Row
        {
            public RectTransform Root;
            public Slot Icon;
            public TextMeshProUGUI Name;
            public TextMeshProUGUI Sub;
            public TextMeshProUGUI Progress;
            public GoldButton Track;
            public GoldButton Recipe;
            public BrowserEntry Entry;
            public Tip Tip = new Tip();
        }
    }
}
