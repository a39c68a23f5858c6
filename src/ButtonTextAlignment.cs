/*
 * Finds the midpoint of the rectangle that encloses the four corner vertices of every visible
 * glyph in a TextMeshPro text info. Each corner goes through Include to widen the box, and the
 * whole result is rejected as soon as any corner is NaN or infinite.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SoltaTor
{
    public static class ButtonTextAlignment
    {
        // Centre of the bounding box of every visible glyph in the text info.
        // Non-finite vertices make the result unknown.
        public static bool TryVisibleCenter(TMP_TextInfo info, out Vector3 center)
        {
            center = Vector3.zero;
            if (info?.characterInfo == null) return false;
            float left = float.PositiveInfinity, bottom = float.PositiveInfinity;
            float right = float.NegativeInfinity, top = float.NegativeInfinity;
            bool any = false;
            // The loop is bounded by both the reported count and the array length, so it stays in
            // range whichever of the two is smaller.
            int count = Math.Min(info.characterCount, info.characterInfo.Length);
            for (int i = 0; i < count; i++)
            {
                var c = info.characterInfo[i];
                if (!c.isVisible) continue;
                if (!Include(c.vertex_BL.position, ref left, ref bottom, ref right, ref top) ||
                    !Include(c.vertex_TL.position, ref left, ref bottom, ref right, ref top) ||
                    !Include(c.vertex_TR.position, ref left, ref bottom, ref right, ref top) ||
                    !Include(c.vertex_BR.position, ref left, ref bottom, ref right, ref top)) return false;
                any = true;
            }
            // The negated comparisons also fail on NaN, so an empty box or one with no width or no
            // height returns false. Example: corners at x 2 and 10 and y 1 and 5 give a center of
            // (6, 3).
            if (!any || !(right > left) || !(top > bottom)) return false;
            center = new Vector3((left + right) * .5f, (bottom + top) * .5f, 0);
            return !float.IsNaN(center.x) && !float.IsInfinity(center.x) &&
                !float.IsNaN(center.y) && !float.IsInfinity(center.y);
        }
        private static bool Include(Vector3 p, ref float left, ref float bottom, ref float right, ref float top)
        {
            if (float.IsNaN(p.x) || float.IsInfinity(p.x) || float.IsNaN(p.y) || float.IsInfinity(p.y)) return false;
            left = Math.Min(left, p.x); bottom = Math.Min(bottom, p.y);
            right = Math.Max(right, p.x); top = Math.Max(top, p.y); return true;
        }
    }
}
