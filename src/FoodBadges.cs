/*
 * Shows a "!" badge on inventory slots whose food counts as uneaten by
 * ProgressFilters.MissingFood. Set and Clear receive the slot and its item as hook parameters; a
 * badge stores its item so Tick can recheck it every 0.35 s and follow stats changes without the
 * slot being redrawn. Prepare must run before Set first creates a badge because it binds the
 * overlay host field. An exception hides all badges and stops updates until Reset.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using SeneaLUI;
using SeneaLUI.Components;
using SeneaLUI.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SoltaTor
{
    public static class FoodBadges
    {
        private static FieldInfo overlay;
        private static ConditionalWeakTable<Slot, Badge> badges = new ConditionalWeakTable<Slot, Badge>();
        private static readonly List<Badge> live = new List<Badge>();
        private static float next;
        private static bool failed;

        public static Func<bool> Enabled = () => true;

        public static void Prepare()
        {
            overlay = RuntimeStructure.Field(typeof(Slot), "_ovHost", typeof(RectTransform));
        }

        private static bool Missing(ItemDrop.ItemData item)
        {
            // A switched-off toggle counts as not missing, so badges hide on the next Set or Tick.
            return Enabled() && ProgressFilters.MissingFood(item, Progress.CurrentStats());
        }

        public static void Set(Slot __instance, ItemDrop.ItemData __0)
        {
            if (failed) return;
            try
            {
                bool visible = Missing(__0);
                Badge badge;
                if (!badges.TryGetValue(__instance, out badge))
                {
                    // Slots holding nothing uneaten never get a badge object.
                    if (!visible) return;
                    var host = (RectTransform)overlay.GetValue(__instance);
                    badge = new Badge { Slot = new WeakReference(__instance) };
                    badge.Root = Ui.Node(host, "achievement-uneaten");
                    // Sits at the slot's right edge, vertically centred, 5 px inside.
                    badge.Root.anchorMin = badge.Root.anchorMax = badge.Root.pivot = new Vector2(1f, .5f);
                    badge.Root.anchoredPosition = new Vector2(-5f, 0);
                    badge.Root.sizeDelta = new Vector2(18, 20);
                    badge.Text = Ui.Label(badge.Root, "mark", TextStyles.ChipText, 0.5f, 0, 18, 18,
                        TextAlignmentOptions.Center);
                    badge.Text.rectTransform.anchorMin = badge.Text.rectTransform.anchorMax =
                        badge.Text.rectTransform.pivot = new Vector2(.5f, .5f);
                    badge.Text.rectTransform.anchoredPosition = Vector2.zero;
                    badge.Text.rectTransform.sizeDelta = new Vector2(18, 22);
                    badge.Text.text = "!";
                    badge.Text.fontSize = 21;
                    badge.Text.fontStyle = FontStyles.Bold;
                    badge.Text.color = AddonTheme.Warning;
                    badge.Text.raycastTarget = false;
                    badges.Add(__instance, badge);
                    live.Add(badge);
                }
                // Stored so Tick can re-evaluate the same item later.
                badge.Item = __0;
                badge.Root.gameObject.SetActive(visible);
            }
            catch (Exception error) { Fail(error); }
        }

        /// <summary>
        /// Keeps the badge for reuse but hides it and drops the item, so Tick evaluates a null
        /// item.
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
            // Throttled to one pass every 0.35 s of unscaled time, so it keeps running while game
            // time is paused.
            if (failed || Time.unscaledTime < next) return;
            next = Time.unscaledTime + .35f;
            try
            {
                for (int i = live.Count - 1; i >= 0; i--)
                {
                    Badge badge = live[i];
                    // Badges whose object is destroyed or whose slot was collected are removed
                    // rather than checked.
                    if (!badge.Root || !badge.Slot.IsAlive) live.RemoveAt(i);
                    else
                    {
                        bool visible = Missing(badge.Item);
                        if (badge.Root.gameObject.activeSelf != visible) badge.Root.gameObject.SetActive(visible);
                    }
                }
            }
            catch (Exception error) { Fail(error); }
        }

        private static void Fail(Exception error)
        {
            failed = true;
            foreach (Badge badge in live) if (badge.Root) badge.Root.gameObject.SetActive(false);
            Progress.Warning("Uneaten food badges disabled: " + error.Message);
        }

        /// <summary>
        /// The overlay field is kept, so Prepare need not run again; next is zeroed so the first
        /// Tick after Reset runs at once.
        /// </summary>
        public static void Reset()
        {
            foreach (Badge badge in live)
            {
                if (badge.Root) UnityEngine.Object.Destroy(badge.Root.gameObject);
            }
            live.Clear();
            badges = new ConditionalWeakTable<Slot, Badge>();
            failed = false;
            next = 0;
        }

        private sealed class Badge
        {
            public WeakReference Slot;
            public ItemDrop.ItemData Item;
            public RectTransform Root;
            public TextMeshProUGUI Text;
        }
    }
}
