/*
 * Installs Harmony patches that route SeneaLUI's craft view, inventory slots and achievements
 * view, plus the game's achievement details GUI, into the CraftFilters, FoodBadges and
 * AchievementDetails handlers. Each group first runs RuntimeStructure.Check on its handler types
 * and prepares the handler. It then resolves the target methods through Method, which throws when
 * a target is missing, static or returns a value. Install runs the groups in order with no catch,
 * so a failure stops all later patches while patches already applied stay in place. Reset clears
 * the handlers' state but does not remove any patch.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using SeneaLUI.Components;
using UnityEngine;

namespace SoltaTor
{
    public static class ExtensionBindings
    {
        /// <summary>
        /// Matches only methods declared on the type itself with these exact parameter types. An
        /// empty argument list therefore means a parameterless method.
        /// </summary>
        private static MethodInfo Method(Type type, string name, params Type[] args)
        {
            var method = AccessTools.DeclaredMethod(type, name, args);
            if (method == null || method.IsStatic || method.ReturnType != typeof(void)) throw new MissingMethodException(type.FullName, name);
            return method;
        }

        public static void Install(Harmony harmony, Assembly senea)
        {
            InstallFilters(harmony, senea);
            InstallFoodBadges(harmony);
            InstallDetails(harmony, senea);
        }

        public static void InstallFilters(Harmony harmony, Assembly senea)
        {
            RuntimeStructure.Check(typeof(CraftFilters));
            // The true argument makes a missing type throw instead of returning null.
            var view = senea.GetType("SeneaLUI.Inv.CraftView", true);
            var layout = Method(view, "LayoutFrame", Type.EmptyTypes);
            var filter = Method(view, "Filter", Type.EmptyTypes);
            var tick = Method(view, "Tick", typeof(bool), typeof(bool));
            CraftFilters.Prepare(view);
            // Forces the transpiler over the unpatched IL and discards the result, so a transpiler
            // failure throws here before any method in this group is patched.
            _ = CraftFilters.Transpiler(PatchProcessor.GetOriginalInstructions(filter)).ToArray();
            harmony.Patch(layout, postfix: new HarmonyMethod(typeof(CraftFilters), nameof(CraftFilters.Layout)));
            harmony.Patch(filter, transpiler: new HarmonyMethod(typeof(CraftFilters), nameof(CraftFilters.Transpiler)));
            harmony.Patch(tick, postfix: new HarmonyMethod(typeof(CraftFilters), nameof(CraftFilters.Tick)));
        }

        public static void InstallFoodBadges(Harmony harmony)
        {
            RuntimeStructure.Check(typeof(SoltaTor.FoodBadges));
            SoltaTor.FoodBadges.Prepare();
            harmony.Patch(Method(typeof(Slot), "Set", typeof(ItemDrop.ItemData)), postfix: new HarmonyMethod(typeof(SoltaTor.FoodBadges), nameof(SoltaTor.FoodBadges.Set)));
            // Clear and SetIcon both get the same FoodBadges.Clear postfix.
            harmony.Patch(Method(typeof(Slot), nameof(Slot.Clear)), postfix: new HarmonyMethod(typeof(SoltaTor.FoodBadges), nameof(SoltaTor.FoodBadges.Clear)));
            harmony.Patch(Method(typeof(Slot), nameof(Slot.SetIcon), typeof(Sprite), typeof(bool)), postfix: new HarmonyMethod(typeof(SoltaTor.FoodBadges), nameof(SoltaTor.FoodBadges.Clear)));
        }

        public static void InstallDetails(Harmony harmony, Assembly senea)
        {
            RuntimeStructure.Check(typeof(SoltaTor.AchievementDetails), typeof(SoltaTor.DetailsWindow));
            var view = senea.GetType("SeneaLUI.Inv.AchievementsView", true);
            SoltaTor.AchievementDetails.Prepare(view);
            // Resolves a parameterless Tick on the achievements view. AchievementDetails.Capture
            // runs before it.
            harmony.Patch(Method(view, "Tick"), prefix: new HarmonyMethod(typeof(SoltaTor.AchievementDetails), nameof(SoltaTor.AchievementDetails.Capture)));
            // These prefixes run before the game's own open, close and navigate calls on the
            // details panel.
            harmony.Patch(Method(typeof(AchievementsGui), "OnOpenAchievementDetails", typeof(Achievement), typeof(bool)), prefix: new HarmonyMethod(typeof(SoltaTor.AchievementDetails), nameof(SoltaTor.AchievementDetails.Open)));
            harmony.Patch(Method(typeof(AchievementsGui), nameof(AchievementsGui.CloseDetails)), prefix: new HarmonyMethod(typeof(SoltaTor.AchievementDetails), nameof(SoltaTor.AchievementDetails.Closing)));
            harmony.Patch(Method(typeof(AchievementsGui), nameof(AchievementsGui.NavigateDetailsPanel)), prefix: new HarmonyMethod(typeof(SoltaTor.AchievementDetails), nameof(SoltaTor.AchievementDetails.Navigate)));
        }

        /// <summary>
        /// Clears handler state in the reverse order of installation. Patches stay applied.
        /// </summary>
        public static void Reset()
        {
            SoltaTor.AchievementDetails.Reset();
            SoltaTor.FoodBadges.Reset();
            CraftFilters.Reset();
        }
    }
}
