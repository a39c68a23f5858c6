using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using SeneaLUI.Components;
using SeneaLUI.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static SeneaLUI.Components.Ui;

namespace SoltaTor
{
    /// <summary>
    /// Draws a "!" badge on inventory slots whose item is a food the player has never eaten, and
    /// turns itself off for the session after the first exception.
    /// </summary>
    public static class FoodBadges
    {
        public static Func<bool> Enabled = () => true;
        /// <summary>
        /// Keyed weakly by slot so a destroyed slot does not stay alive through its badge; Reset
        /// swaps in a fresh table rather than clearing it.
        /// </summary>
        private static ConditionalWeakTable<Slot, Badge> badges = new ConditionalWeakTable<Slot, Badge>();
        private static FieldInfo overlay;
        private static float next;
        private static bool failed;

        private sealed class Badge
        {
            public WeakReference Slot;
            public ItemDrop.ItemData Item;
            public RectTransform Root;
            public TextMeshProUGUI Text;
        }

        /// <summary>
        /// Strong list of every badge ever created, walked by Tick and pruned once the slot is
        /// collected or the badge object is destroyed.
        /// </summary>
        private static readonly List<Badge> live = new List<Badge>();

        public static void Prepare()
        {
            // Must run before any Set call; Set reads the overlay host through this field and
            // would throw on null, which disables the badges.
            overlay = RuntimeStructure.Field(typeof(Slot), "_ovHost", typeof(RectTransform));
        }

        private static bool Missing(ItemDrop.ItemData item)
        {
            return Enabled() && ProgressFilters.MissingFood(item, Progress.CurrentStats());
        }

        /// <summary>
        /// A badge is created lazily, only the first time a slot shows a missing food, so slots
        /// holding eaten food or non-food never get an overlay object.
        /// </summary>
        public static void Set(Slot __instance, ItemDrop.ItemData __0)
        {
            if (failed) return;
            try
            {
                bool show = Missing(__0);
                Badge badge;
                if (!badges.TryGetValue(__instance, out badge))
                {
                    if (!show) return;
                    RectTransform host = (RectTransform)overlay.GetValue(__instance);
                    badge = new Badge { Slot = new WeakReference(__instance) };
                    badge.Root = Ui.Node(host, "achievement-uneaten");
                    // Anchor and pivot at the right edge, vertically centered, so the 18x20 badge
                    // sits 5 units in from the slot's right border.
                    badge.Root.anchorMin = badge.Root.anchorMax = badge.Root.pivot = new Vector2(1, .5f);
                    badge.Root.anchoredPosition = new Vector2(-5, 0);
                    badge.Root.sizeDelta = new Vector2(18, 20);
                    badge.Text = Label(badge.Root, "mark", TextStyles.ChipText, .5f, 0, 18, 18, TextAlignmentOptions.Center);
                    badge.Text.rectTransform.anchorMin = badge.Text.rectTransform.anchorMax = badge.Text.rectTransform.pivot = new Vector2(.5f, .5f);
                    badge.Text.rectTransform.anchoredPosition = Vector2.zero;
                    badge.Text.rectTransform.sizeDelta = new Vector2(18, 22);
                    badge.Text.text = "!";
                    badge.Text.fontSize = 21;
                    badge.Text.fontStyle = FontStyles.Bold;
                    badge.Text.color = AddonTheme.Warning;
                    // Keeps the badge from catching clicks meant for the slot underneath.
                    badge.Text.raycastTarget = false;
                    badges.Add(__instance, badge);
                    live.Add(badge);
                }
                // The item is stored so Tick can re-evaluate it later, when eating something
                // changes the stats without the slot being set again.
                badge.Item = __0;
                badge.Root.gameObject.SetActive(show);
            }
            catch (Exception error) { Fail(error); }
        }

        /// <summary>
        /// Keeps the badge object for reuse and only hides it; dropping the item makes later Tick
        /// checks run on a null item.
        /// </summary>
        public static void Clear(Slot __instance)
        {
            Badge badge;
            if (!badges.TryGetValue(__instance, out badge)) return;
            badge.Item = null;
            if (badge.Root) badge.Root.gameObject.SetActive(false);
        }

        public static void Tick()
        {
            // Throttled to one pass every 0.35 s of unscaled time, so it keeps running while the
            // game is paused.
            if (failed || Time.unscaledTime < next) return;
            next = Time.unscaledTime + .35f;
            try
            {
                // Iterates backwards so RemoveAt does not skip the next entry.
                for (int i = live.Count - 1; i >= 0; i--)
                {
                    Badge badge = live[i];
                    if (!badge.Root || !badge.Slot.IsAlive) { live.RemoveAt(i); continue; }
                    bool show = Missing(badge.Item);
                    if (badge.Root.gameObject.activeSelf != show) badge.Root.gameObject.SetActive(show);
                }
            }
            catch (Exception error) { Fail(error); }
        }

        /// <summary>
        /// Hides every badge so none stays stuck in a stale state once updates stop.
        /// </summary>
        private static void Fail(Exception error)
        {
            failed = true;
            foreach (Badge badge in live) if (badge.Root) badge.Root.gameObject.SetActive(false);
            Progress.Warning("Uneaten food badges disabled: " + error.Message);
        }

        /// <summary>
        /// Destroys all badge objects and re-arms the feature after an earlier failure.
        /// </summary>
        public static void Reset()
        {
            foreach (Badge badge in live) if (badge.Root) UnityEngine.Object.Destroy(badge.Root.gameObject);
            live.Clear();
            badges = new ConditionalWeakTable<Slot, Badge>();
            failed = false;
            next = 0;
        }
    }
}
