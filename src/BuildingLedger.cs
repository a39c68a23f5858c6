/*
 * Shows a "NEW" badge on build-menu slots for pieces the local player has never placed. Install
 * binds private members of the menu view by reflection and patches its Virtualize method. Before
 * records whether the view was dirty, and After rescans the cells at most every 0.25 s unless the
 * first row, the toggle, the player, the stats or that dirty flag changed. BuildingHistory.Read
 * judges each piece; badges are created lazily per slot and kept in live so Fail can hide them and
 * Reset can destroy them. Reset clears the bound fields, so Install must run again afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using SeneaLUI;
using SeneaLUI.Components;
using SeneaLUI.Hud;
using SeneaLUI.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SoltaTor
{
    public static class BuildingHistory
    {
        /// <summary>
        /// Tools, disabled or unnamed pieces, a missing player and missing placement stats give
        /// Hidden. A positive placed count gives Done. A zero or absent count gives Missing, unless
        /// hideUnknown is set and the spoiler policy reports the piece as unknown.
        /// </summary>
        public static History Read(Piece piece, PlayerProfile.PlayerStats stats, Player player, bool hideUnknown)
        {
            if (!piece || !piece.m_enabled || piece.m_repairPiece || piece.m_removePiece || string.IsNullOrEmpty(piece.m_name) || !player || stats?.m_piecesPlacedStats == null)
                return History.Hidden;
            float count;
            if (stats.m_piecesPlacedStats.TryGetValue(piece.m_name, out count))
            {
                // A corrupt count such as NaN or -1 hides the piece instead of marking it new.
                if (float.IsNaN(count) || float.IsInfinity(count) || count < 0) return History.Hidden;
                if (count > 0) return History.Done;
            }
            return !hideUnknown || SpoilerPolicy.Known(piece.m_name, player, stats) ? History.Missing : History.Hidden;
        }
    }

    public static class BuildingBadges
    {
        private sealed class ViewState
        {
            /// <summary>
            /// MinValue never equals a real row, so the first After for a view always does a full
            /// scan.
            /// </summary>
            public int FirstRow = int.MinValue;
            public float Next;
            public bool Enabled;
            public Player Player;
            public PlayerProfile.PlayerStats Stats;
        }

        private sealed class Badge
        {
            /// <summary>
            /// A weak reference keeps the badge from holding its slot alive; dead entries are
            /// pruned from live.
            /// </summary>
            public WeakReference Slot;
            public RectTransform Root;
            public TextMeshProUGUI Text;
        }

        private static FieldInfo cells, cellSlot, cellPiece, firstRow, tintDirty, overlay;
        private static ConditionalWeakTable<object, ViewState> views = new ConditionalWeakTable<object, ViewState>();
        private static ConditionalWeakTable<Slot, Badge> badges = new ConditionalWeakTable<Slot, Badge>();
        private static readonly List<Badge> live = new List<Badge>();
        private static bool failed;

        public static Func<bool> Enabled = () => true;

        public static void Install(Harmony harmony, Assembly assembly)
        {
            RuntimeStructure.Check(typeof(BuildingBadges), typeof(BuildingHistory));
            Type view = assembly.GetType("SeneaLUI.Hud.BuildMenuView", true);
            Type cell = view.GetNestedType("Cell2", BindingFlags.NonPublic);
            if (cell == null) throw new MissingMemberException(view.FullName, "Cell2");
            cells = RuntimeStructure.Field(view, "_cells", typeof(List<>).MakeGenericType(cell));
            cellSlot = RuntimeStructure.Field(cell, "Slot", typeof(Slot));
            cellPiece = RuntimeStructure.Field(cell, "Piece", typeof(Piece));
            firstRow = RuntimeStructure.Field(view, "_firstRow", typeof(int));
            tintDirty = RuntimeStructure.Field(view, "_tintDirty", typeof(bool));
            overlay = RuntimeStructure.Field(typeof(Slot), "_ovHost", typeof(RectTransform));
            MethodInfo virtualize = RuntimeStructure.Method(view, "Virtualize", false, typeof(void),
                typeof(BuildUi), typeof(Player));
            harmony.Patch(virtualize, prefix: new HarmonyMethod(typeof(BuildingBadges), nameof(Before)),
                postfix: new HarmonyMethod(typeof(BuildingBadges), nameof(After)));
        }

        public static void Before(object __instance, ref bool __state)
        {
            if (failed) return;
            // Read before Virtualize runs, because Virtualize may clear the dirty state; Harmony
            // passes this value to After as __state.
            try { __state = (bool)tintDirty.GetValue(__instance) || (int)firstRow.GetValue(__instance) < 0; }
            catch (Exception error) { Fail(error); }
        }

        public static void After(object __instance, Player __1, bool __state)
        {
            if (failed) return;
            try
            {
                ViewState view = views.GetValue(__instance, _ => new ViewState());
                bool toggle = Enabled();
                // Only the local player counts; for anyone else player and stats stay null, so
                // Read hides every badge.
                Player player = __1 && __1 == Player.m_localPlayer ? __1 : null;
                PlayerProfile.PlayerStats stats = player ? Progress.CurrentStats() : null;
                int row = (int)firstRow.GetValue(__instance);
                // Nothing changed and the 0.25 s throttle has not expired, so the scan is skipped.
                if (!__state && row == view.FirstRow && toggle == view.Enabled && ReferenceEquals(player, view.Player) &&
                    ReferenceEquals(stats, view.Stats) && Time.unscaledTime < view.Next) return;
                view.FirstRow = row; view.Enabled = toggle; view.Player = player; view.Stats = stats;
                view.Next = Time.unscaledTime + 0.25f;

                var list = (IList)cells.GetValue(__instance);
                if (list == null) return;
                for (int i = 0; i < list.Count; i++)
                {
                    object item = list[i];
                    if (item == null) continue;
                    var slot = (Slot)cellSlot.GetValue(item);
                    if (slot == null || !slot.Root) continue;
                    var piece = (Piece)cellPiece.GetValue(item);
                    // Slots that are hidden, or a switched-off toggle, give false, which hides any
                    // existing badge.
                    bool missing = toggle && slot.Root.gameObject.activeInHierarchy &&
                        BuildingHistory.Read(piece, stats, player, SpoilerPolicy.Enabled()) == History.Missing;
                    Set(slot, missing);
                }
                // Drops badges whose object was destroyed or whose slot was collected.
                for (int i = live.Count - 1; i >= 0; i--)
                    if (!live[i].Root || !live[i].Slot.IsAlive) live.RemoveAt(i);
            }
            catch (Exception error) { Fail(error); }
        }

        /// <summary>
        /// No badge is created for a slot that doesn't need one; once created it is reused and only
        /// toggled.
        /// </summary>
        private static void Set(Slot slot, bool missing)
        {
            Badge badge;
            if (!badges.TryGetValue(slot, out badge))
            {
                if (!missing) return;
                var host = (RectTransform)overlay.GetValue(slot);
                badge = new Badge { Slot = new WeakReference(slot) };
                badge.Root = Ui.Node(host, "achievement-unbuilt");
                badge.Root.pivot = Vector2.zero;
                badge.Root.anchorMin = badge.Root.anchorMax = Vector2.zero;
                // Anchored to the slot's bottom-left corner with a 5 px inset, size 30 by 16.
                badge.Root.anchoredPosition = new Vector2(5f, 5f);
                badge.Root.sizeDelta = new Vector2(30, 16);
                Ui.Img(badge.Root, null, new Color(.12f, .10f, .06f, 0.95f)).raycastTarget = false;
                badge.Text = Ui.Label(badge.Root, "mark", TextStyles.ChipText, 0.5f, 0, 0, 30,
                    TextAlignmentOptions.Center);
                badge.Text.rectTransform.anchorMin = badge.Text.rectTransform.anchorMax =
                    badge.Text.rectTransform.pivot = new Vector2(.5f, .5f);
                badge.Text.rectTransform.anchoredPosition = Vector2.zero;
                badge.Text.rectTransform.sizeDelta = new Vector2(30, 16);
                badge.Text.text = "NEW";
                badge.Text.fontSize = 10;
                badge.Text.fontStyle = FontStyles.Bold;
                badge.Text.textWrappingMode = TextWrappingModes.NoWrap;
                badge.Text.margin = Vector4.zero;
                badge.Text.color = AddonTheme.Warning;
                badge.Text.raycastTarget = false;
                badges.Add(slot, badge);
                live.Add(badge);
            }
            if (badge.Root.gameObject.activeSelf != missing) badge.Root.gameObject.SetActive(missing);
        }

        /// <summary>
        /// Hides every badge and sets failed, which makes Before and After return early until
        /// Reset.
        /// </summary>
        private static void Fail(Exception error)
        {
            failed = true;
            foreach (Badge badge in live) if (badge.Root) badge.Root.gameObject.SetActive(false);
            Progress.Warning("Unbuilt building badges disabled: " + error.Message);
        }

        /// <summary>
        /// Destroys the badge objects and forgets cached views and reflected fields.
        /// </summary>
        public static void Reset()
        {
            foreach (Badge badge in live)
                if (badge.Root) UnityEngine.Object.Destroy(badge.Root.gameObject);
            live.Clear();
            badges = new ConditionalWeakTable<Slot, Badge>();
            views = new ConditionalWeakTable<object, ViewState>();
            overlay = null; tintDirty = null; firstRow = null; cellPiece = null; cellSlot = null; cells = null; failed = false;
        }
    }
}
