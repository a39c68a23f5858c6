/*
 * Runs a set of optional patch features and the handlers they install. FeatureSession gives each
 * feature its own Harmony instance, installs its patches, and calls its per-frame tick. A feature
 * whose install or tick throws is unpatched, reset and dropped, without affecting the others.
 * RuntimeStructure walks the IL of this plugin's own methods to confirm that the members they
 * reference still resolve with the expected static or instance shape. TooltipHints, CraftHints and
 * MonsterHints are patch handlers that add item-history rows to tooltips, rebuild crafting details
 * when history changes, and attach badges to enemy name labels. Each handler stops working after
 * its first exception until Reset clears its cached state.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

namespace SoltaTor
{
    public sealed class FeatureSession : IDisposable
    {
        /// <summary>
        /// Prefix for every Harmony id, so each feature gets the id owner + "." + id and
        /// UnpatchSelf on it removes only that feature's patches.
        /// </summary>
        private readonly string owner;
        private readonly Action<string> info, warning;
        /// <summary>
        /// Features appear here in registration order, and only after their install succeeded; Tick
        /// and Dispose walk the list from the end.
        /// </summary>
        private readonly List<Feature> enabled = new List<Feature>();
        public FeatureSession(string owner, Action<string> info, Action<string> warning)
        { this.owner = owner; this.info = info; this.warning = warning; }
        public int Count { get { return enabled.Count; } }
        public bool Has(string id) { return enabled.Exists(delegate(Feature feature) { return feature.Id == id; }); }

        /// <summary>
        /// A duplicate id is a caller error and throws instead of returning false. If install or
        /// the info log throws, Remove undoes any patches already applied and runs reset, and the
        /// feature is never added. For example, owner "SoltaTor" with id "tips" gets the Harmony id
        /// "SoltaTor.tips".
        /// </summary>
        public bool Enable(string id, string label, Action<Harmony> install, Action reset, Action tick = null)
        {
            if (Has(id)) throw new InvalidOperationException("Feature already registered: " + id);
            Feature feature = new Feature { Id = id, Patches = new Harmony(owner + "." + id), Reset = reset, Tick = tick };
            try
            {
                install(feature.Patches);
                info("Feature enabled: " + label + " (structural checks passed).");
                enabled.Add(feature);
                return true;
            }
            catch (Exception error)
            {
                Remove(feature);
                warning("Feature disabled: " + label + ". " + FeatureSession.Reason(error));
                return false;
            }
        }
        /// <summary>
        /// Walks to the innermost exception, so a TargetInvocationException wrapping a
        /// NullReferenceException is reported as "NullReferenceException: " plus that message.
        /// </summary>
        public static string Reason(Exception error)
        { while (error.InnerException != null) error = error.InnerException; return error.GetType().Name + ": " + error.Message; }

        public void Tick()
        {
            // Iterating backwards lets RemoveAt(i) drop a failing feature without skipping the
            // next one. A feature whose tick throws is unpatched, reset and removed for the rest
            // of the session.
            for (int i = enabled.Count - 1; i >= 0; i--)
            {
                Feature feature = enabled[i];
                try { if (feature.Tick != null) feature.Tick(); }
                catch (Exception error)
                { Remove(feature); enabled.RemoveAt(i); warning("Feature disabled during update: " + feature.Id + ". " + FeatureSession.Reason(error)); }
            }
        }
        /// <summary>
        /// Does not touch the enabled list; callers remove the entry themselves. The two separate
        /// try blocks make reset still run when unpatching fails.
        /// </summary>
        private void Remove(Feature feature)
        {
            try { feature.Patches.UnpatchSelf(); }
            catch (Exception error) { warning("Feature patch cleanup: " + feature.Id + ". " + FeatureSession.Reason(error)); }
            try { if (feature.Reset != null) feature.Reset(); }
            catch (Exception error) { warning("Feature UI cleanup: " + feature.Id + ". " + FeatureSession.Reason(error)); }
        }
        public void Dispose()
        {
            // Features are removed in reverse registration order. Clearing the validation cache
            // afterwards makes the next session check every method again.
            for (int i = enabled.Count - 1; i >= 0; i--) Remove(enabled[i]);
            enabled.Clear(); RuntimeStructure.Reset();
        }
        private sealed class Feature { public string Id; public Harmony Patches; public Action Reset; public Action Tick; }
    }

    public static class RuntimeStructure
    {
        /// <summary>
        /// DeclaredOnly keeps inherited members out, so each type contributes only what it declares
        /// itself.
        /// </summary>
        private const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>
        /// Parameter types must match exactly, and so must the return type and the static flag.
        /// Open generic methods are refused. Any mismatch throws MissingMethodException, which a
        /// feature's install lets Enable catch.
        /// </summary>
        public static MethodInfo Method(Type type, string name, bool isStatic, Type result, params Type[] args)
        {
            MethodInfo method = AccessTools.DeclaredMethod(type, name, args);
            if (method == null || method.IsStatic != isStatic || method.ReturnType != result || method.ContainsGenericParameters)
                throw new MissingMethodException(type.FullName, name + " (required signature)");
            return method;
        }
        /// <summary>
        /// Accepts only an instance field of exactly the given type.
        /// </summary>
        public static FieldInfo Field(Type type, string name, Type fieldType)
        {
            FieldInfo field = AccessTools.Field(type, name);
            if (field == null || field.IsStatic || field.FieldType != fieldType) throw new MissingFieldException(type.FullName, name + " : " + fieldType.FullName);
            return field;
        }

        /// <summary>
        /// Methods proven by earlier Check calls are shared across features and skipped until
        /// Reset.
        /// </summary>
        private static readonly HashSet<MethodBase> validated = new HashSet<MethodBase>();

        /// Validate that every operand reachable from the given roots still resolves.
        public static void Check(params Type[] roots)
        {
            // A breadth-first walk over the original IL from
            // PatchProcessor.GetOriginalInstructions, so patches already applied do not change
            // what is inspected.
            Walk walk = new Walk();
            foreach (Type root in roots) walk.Root(root);
            while (walk.Methods.Count > 0)
            {
                MethodBase method = walk.Methods.Dequeue();
                // Skips methods already validated or already visited in this walk. Open generic
                // methods and methods without a body, such as abstract or extern ones, are skipped
                // too.
                if (validated.Contains(method) || !walk.Seen.Add(method) || method.ContainsGenericParameters || method.GetMethodBody() == null) continue;
                foreach (CodeInstruction instruction in PatchProcessor.GetOriginalInstructions(method))
                {
                    // A member or type token opcode whose operand came back null means the
                    // reference no longer resolves at runtime.
                    if (instruction.operand == null && (instruction.opcode.OperandType == OperandType.InlineMethod || instruction.opcode.OperandType == OperandType.InlineField || instruction.opcode.OperandType == OperandType.InlineType || instruction.opcode.OperandType == OperandType.InlineTok))
                        throw new MissingMemberException("Unresolved " + instruction.opcode.OperandType + " reference in " + method.DeclaringType.FullName + "." + method.Name);
                    FieldInfo field = instruction.operand as FieldInfo;
                    if (field != null)
                    {
                        // Compares the opcode's storage kind with the resolved field. For example,
                        // an Ldfld on a field that is now static throws, while other field opcodes
                        // only record shapes.
                        bool staticAccess = instruction.opcode == OpCodes.Ldsfld || instruction.opcode == OpCodes.Ldsflda || instruction.opcode == OpCodes.Stsfld;
                        bool instanceAccess = instruction.opcode == OpCodes.Ldfld || instruction.opcode == OpCodes.Ldflda || instruction.opcode == OpCodes.Stfld;
                        if ((staticAccess || instanceAccess) && field.IsStatic != staticAccess) throw new NotSupportedException("Field storage changed: " + field.DeclaringType.FullName + "." + field.Name);
                        walk.Shape(field.DeclaringType); walk.Shape(field.FieldType); continue;
                    }
                    MethodBase target = instruction.operand as MethodBase;
                    if (target != null)
                    {
                        // A callvirt instruction that resolves to a static method means the target
                        // stopped being an instance method.
                        if (instruction.opcode == OpCodes.Callvirt && target.IsStatic)
                            throw new NotSupportedException("Instance method changed: " + target);
                        walk.Shape(target.DeclaringType);
                        foreach (ParameterInfo argument in target.GetParameters()) walk.Shape(argument.ParameterType);
                        MethodInfo targetMethod = target as MethodInfo; if (targetMethod != null) walk.Shape(targetMethod.ReturnType);
                        // Follow same-plugin helpers and generated closures from those helpers.
                        if (Owned(target.DeclaringType)) { walk.Methods.Enqueue(target); if (target is ConstructorInfo && target.DeclaringType.IsDefined(typeof(CompilerGeneratedAttribute), false)) walk.Root(target.DeclaringType); }
                        // The declaring, parameter and return types are recorded as shapes. Only
                        // calls into owned types are followed, and constructors of
                        // compiler-generated classes also root that class so its closure bodies
                        // are checked.
                        continue;
                    }
                    Type type = instruction.operand as Type;
                    if (type != null) walk.Shape(type);
                }
            }
            // Results are cached only after the whole walk finished without throwing, so a failed
            // check leaves nothing marked as validated.
            validated.UnionWith(walk.Seen);
        }
        /// <summary>
        /// Holds the state of one Check run. The sets stop repeat visits, which keeps recursive and
        /// self-referencing types from looping.
        /// </summary>
        private sealed class Walk
        {
            public readonly Queue<MethodBase> Methods = new Queue<MethodBase>();
            public readonly HashSet<MethodBase> Seen = new HashSet<MethodBase>();
            private readonly HashSet<Type> shapes = new HashSet<Type>();
            private readonly HashSet<Type> roots = new HashSet<Type>();
            public void Root(Type type)
            {
                // Enqueues every declared method and constructor and recurses into nested types,
                // which is where generated closures and iterators live.
                if (!roots.Add(type)) return; Shape(type);
                foreach (MethodBase method in type.GetMethods(Declared).Cast<MethodBase>().Concat(type.GetConstructors(Declared))) Methods.Enqueue(method);
                foreach (Type nested in type.GetNestedTypes(Declared)) Root(nested);
            }
            /// <summary>
            /// Arrays, byrefs and pointers defer to their element type, and generic arguments are
            /// visited. Only owned types have their field types explored and their static
            /// constructor queued.
            /// </summary>
            public void Shape(Type type)
            {
                if (type == null || !shapes.Add(type)) return;
                if (type.HasElementType) { Shape(type.GetElementType()); return; }
                if (type.IsGenericType) foreach (Type argument in type.GetGenericArguments()) Shape(argument);
                if (!RuntimeStructure.Owned(type)) return;
                foreach (FieldInfo field in type.GetFields(Declared)) Shape(field.FieldType);
                if (type.TypeInitializer != null) Methods.Enqueue(type.TypeInitializer);
            }
        }
        /// <summary>
        /// A type counts as owned when it is in this assembly and namespace. RuntimeStructure and
        /// its nested types, FeatureSession and SoltaTor.Plugin are excluded, which keeps the
        /// checker from walking itself.
        /// </summary>
        private static bool Owned(Type type)
        {
            return type != null && type.Assembly == typeof(RuntimeStructure).Assembly && type.Namespace == typeof(RuntimeStructure).Namespace && !type.FullName.StartsWith(typeof(RuntimeStructure).FullName, StringComparison.Ordinal) && type != typeof(FeatureSession) && type.FullName != "SoltaTor.Plugin";
        }

        public static void Reset() { validated.Clear(); }
    }

    public static class TooltipHints
    {
        /// <summary>
        /// Remembers the original's Version and the history state used to build the clone, so both
        /// can be compared on the next request.
        /// </summary>
        private sealed class Entry { public int Version; public ItemHistory State; public SeneaLUI.Components.Tip Display; }
        /// <summary>
        /// Keyed weakly by the original tooltip, so entries disappear when the tooltip is
        /// collected.
        /// </summary>
        private static ConditionalWeakTable<SeneaLUI.Components.Tip, Entry> cache = new ConditionalWeakTable<SeneaLUI.Components.Tip, Entry>();
        /// <summary>
        /// Clones get strictly increasing versions starting at int.MinValue + 1, distinct from the
        /// originals they shadow.
        /// </summary>
        private static int serial = int.MinValue; private static bool failed;

        /// Clone the recreated SeneaL tooltip; never mutate its value-copied structure in place.
        public static SeneaLUI.Components.Tip Decorate(SeneaLUI.Components.Tip original, ItemHistory state)
        {
            // A null tooltip, or a state that is not visible, passes through untouched and is not
            // cached.
            if (original == null || !state.Visible) return original;
            Entry entry = cache.GetValue(original, delegate { return new Entry(); });
            // A cache hit needs the same original version and an equal state, and then returns the
            // same clone object again.
            if (entry.Display != null && entry.Version == original.Version && entry.State.Equals(state)) return entry.Display;
            SeneaLUI.Components.Tip tip = new SeneaLUI.Components.Tip
            {
                Title = original.Title, Sub = original.Sub, Body = original.Body, Note = original.Note,
                Warn = original.Warn, HasScroll = original.HasScroll, Scroll = original.Scroll,
                TitleColor = original.TitleColor, Icon = original.Icon, Rarity = original.Rarity,
                Source = original.Source, RichText = original.RichText, Width = original.Width,
                Split = original.Split, VneiKey = original.VneiKey, VneiAlt = original.VneiAlt,
                Version = ++serial
            };
            // Rows and footer entries are copied into the clone's own lists, so rows added below
            // never reach the original.
            tip.Rows.AddRange(original.Rows); tip.Footer.AddRange(original.Footer);
            // The craft row is added before the food row, and each appears only when its status is
            // not Hidden.
            if (state.Craft != History.Hidden) Add(tip, HintText.CraftLabel(state.Korean), HintText.CraftValue(state.Craft, state.Korean), state.Craft);
            if (state.Food != History.Hidden) Add(tip, HintText.FoodLabel(state.Korean), HintText.FoodValue(state.Food, state.Korean), state.Food);
            entry.Version = original.Version; entry.State = state; entry.Display = tip; return tip;
        }
        private static void Add(SeneaLUI.Components.Tip tip, string label, string value, History status)
        {
            // The new row is read into a local, recolored and written back into the list. The
            // value is green for Done and amber for every other status.
            tip.AddRow(label, value, null); int last = tip.Rows.Count - 1;
            SeneaLUI.Components.Tip.Row row = tip.Rows[last];
            row.ValueColor = status == History.Done ? new Color(0.62f, 0.86f, 0.58f) : new Color(0.95f, 0.77f, 0.42f);
            tip.Rows[last] = row;
        }
        /// <summary>
        /// Harmony postfix where __0 is the patched method's item argument. The first exception
        /// switches decoration off and later results pass through unchanged.
        /// </summary>
        public static void Postfix(ItemData __0, ref SeneaLUI.Components.Tip __result)
        {
            if (failed) return;
            try { __result = Decorate(__result, Progress.Item(__0, false)); }
            catch (Exception error) { failed = true; Progress.Warning("Item history display disabled: " + error.Message); }
        }
        /// <summary>
        /// Replacing the table drops every cached clone, and clearing the flag re-enables
        /// decoration.
        /// </summary>
        public static void Reset() { cache = new ConditionalWeakTable<SeneaLUI.Components.Tip, Entry>(); failed = false; }
    }

    public static class CraftHints
    {
        private sealed class Entry { public ItemHistory State; }
        /// <summary>
        /// The last history state seen for each crafting view, keyed weakly by the view instance.
        /// </summary>
        private static ConditionalWeakTable<object, Entry> views = new ConditionalWeakTable<object, Entry>();
        /// <summary>
        /// Filled by Prepare, which must run before Tick reads fields or invokes build.
        /// </summary>
        private static MethodInfo build; private static FieldInfo recipe, item, quality, variant, multiplier, ghost;
        private static bool failed;

        /// <summary>
        /// Besides resolving the detail fields, this requires local 0 of BuildDetail to be an
        /// ItemData, because the transpiler loads that local as the output item.
        /// </summary>
        public static void Prepare(Type type, MethodInfo buildDetail)
        {
            build = buildDetail;
            recipe = Field(type, "_dRecipe", typeof(Recipe));
            item = Field(type, "_dItem", typeof(ItemData));
            quality = Field(type, "_dQuality", typeof(int));
            variant = Field(type, "_dVariant", typeof(int));
            multiplier = Field(type, "_dMult", typeof(int));
            ghost = Field(type, "_dGhost", typeof(bool));
            MethodBody currentBody = build.GetMethodBody();
            if (currentBody == null || currentBody.LocalVariables.Count == 0 || currentBody.LocalVariables[0].LocalType != typeof(ItemData))
                throw new NotSupportedException("CraftView.BuildDetail output-item local changed.");
        }
        private static FieldInfo Field(Type type, string name, Type fieldType)
        {
            FieldInfo field = AccessTools.Field(type, name);
            if (field == null || field.FieldType != fieldType || field.IsStatic) throw new MissingFieldException(type.FullName, name);
            return field;
        }
        /// This targets the native CraftView.BuildDetail description layout and passes its text,
        /// with the output item, through Description.
        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList(); List<int> anchors = new List<int>();
            for (int i = 0; i < code.Count; i++)
            {
                MethodInfo method = code[i].operand as MethodInfo;
                if (method != null && method.Name == "Unrepeat" && method.DeclaringType.FullName == "SeneaLUI.Inv.CraftData" && method.IsStatic && method.ReturnType == typeof(string) && method.GetParameters().Length == 1 && method.GetParameters()[0].ParameterType == typeof(string))
                    anchors.Add(i);
            }
            if (anchors.Count != 1) throw new NotSupportedException("Expected one native crafting-description layout anchor.");
            code.InsertRange(anchors[0] + 1, new[] { new CodeInstruction(OpCodes.Ldloc_0), new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(CraftHints), "Description")) });
            return code;
        }
        /// <summary>
        /// Returns the untouched text once disabled or on any error.
        /// </summary>
        public static string Description(string original, ItemData output)
        {
            if (failed) return original;
            try { return HintText.Description(original, Progress.Item(output, true)); }
            catch (Exception error) { Fail(error); return original; }
        }
        /// <summary>
        /// Records the state for the item just shown; when the item argument is null it falls back
        /// to the recipe's item. Unity's bool conversion treats a destroyed recipe as absent.
        /// </summary>
        public static void Built(object __instance, Recipe __0, ItemData __1)
        {
            if (failed) return;
            try
            {
                Entry entry = views.GetValue(__instance, delegate { return new Entry(); });
                entry.State = Progress.Item(__1 ?? (__0 ? __0.m_item?.m_itemData : null), true);
            }
            catch (Exception error) { Fail(error); }
        }
        /// <summary>
        /// Only views already recorded by Built are watched. When the recomputed state differs,
        /// BuildDetail is invoked again with the six stored detail fields in their declared order.
        /// </summary>
        public static void Tick(object __instance)
        {
            if (failed) return;
            try
            {
                Entry entry; if (!views.TryGetValue(__instance, out entry)) return;
                Recipe activeRecipe = (Recipe)recipe.GetValue(__instance);
                ItemData activeItem = (ItemData)item.GetValue(__instance);
                ItemHistory state = Progress.Item(activeItem ?? (activeRecipe ? activeRecipe.m_item?.m_itemData : null), true);
                if (state.Equals(entry.State)) return; entry.State = state;
                // With neither a recipe nor an item selected, the new state is stored but nothing
                // is rebuilt.
                if (activeRecipe || activeItem != null)
                    build.Invoke(__instance, new object[] { activeRecipe, activeItem, quality.GetValue(__instance), variant.GetValue(__instance), multiplier.GetValue(__instance), ghost.GetValue(__instance) });
            }
            catch (Exception error) { Fail(error); }
        }
        /// <summary>
        /// Reflection Invoke wraps errors in TargetInvocationException, so the inner message is
        /// preferred when one exists.
        /// </summary>
        private static void Fail(Exception error)
        {
            failed = true; Progress.Warning("Crafting history display disabled: " + (error.InnerException ?? error).Message);
        }
        public static void Reset() { views = new ConditionalWeakTable<object, Entry>(); failed = false; }
    }

    /// <summary>
    /// Alive returning false makes Refresh dispose the badge and create a new one.
    /// </summary>
    public interface IMonsterBadge { bool Alive { get; } void Show(string value); void Hide(); void Dispose(); }

    public static class MonsterHints
    {
        /// <summary>
        /// Label is the text the badge was created for, and Seen is the Refresh generation that
        /// last met this entry.
        /// </summary>
        private sealed class Entry { public TMPro.TMP_Text Label; public IMonsterBadge Badge; public int Seen; }
        private static FieldInfo mobs, who, name;
        /// <summary>
        /// Keyed by the view's own dictionary entry objects and cleared whenever a different view
        /// shows up.
        /// </summary>
        private static readonly Dictionary<object, Entry> marks = new Dictionary<object, Entry>();
        /// <summary>
        /// Buffer for keys to delete, since marks cannot be modified while it is being enumerated.
        /// </summary>
        private static readonly List<object> stale = new List<object>();
        /// <summary>
        /// Weak, so a destroyed view can still be collected; HudUpdated then does nothing.
        /// </summary>
        private static WeakReference lastView;
        private static int generation;
        private static bool failed;
        /// <summary>
        /// Must be assigned before an active badge is needed, otherwise Refresh throws and the
        /// marker disables itself.
        /// </summary>
        public static Func<TMPro.TMP_Text, IMonsterBadge> CreateBadge;

        /// <summary>
        /// _mobs must be an instance generic dictionary. Its value type must have instance fields
        /// Who of type Character and Name of type TMP_Text.
        /// </summary>
        public static void Prepare(Type viewType)
        {
            mobs = AccessTools.Field(viewType, "_mobs");
            if (mobs == null || mobs.IsStatic || !typeof(System.Collections.IDictionary).IsAssignableFrom(mobs.FieldType) || !mobs.FieldType.IsGenericType || mobs.FieldType.GetGenericArguments().Length != 2)
                throw new MissingFieldException(viewType.FullName, "_mobs (instance dictionary)");
            Type entry = mobs.FieldType.GetGenericArguments()[1];
            who = AccessTools.Field(entry, "Who"); name = AccessTools.Field(entry, "Name");
            if (who == null || who.IsStatic || who.FieldType != typeof(Character) || name == null || name.IsStatic || name.FieldType != typeof(TMPro.TMP_Text))
                throw new NotSupportedException("SeneaL enemy name bindings changed.");
        }
        /// <summary>
        /// Postfix on the view. A different instance first disposes every badge of the previous
        /// view.
        /// </summary>
        public static void After(object __instance)
        {
            if (failed) return;
            if (lastView == null || lastView.Target != __instance) { Clear(); lastView = new WeakReference(__instance); }
            Refresh(__instance);
        }
        public static void HudUpdated()
        {
            if (failed) return; object target = lastView == null ? null : lastView.Target; if (target != null) Refresh(target);
        }
        /// <summary>
        /// Works as mark and sweep. If generation was 7, every entry still in the dictionary gets
        /// Seen = 8, and marks left at 7 have their badges disposed and are removed.
        /// </summary>
        private static void Refresh(object view)
        {
            try
            {
                System.Collections.IDictionary bars = mobs.GetValue(view) as System.Collections.IDictionary;
                if (bars == null) { Clear(); return; }
                int version = ++generation; bool shown = Progress.ShowMonsters(); string text = HintText.MonsterBadge(Progress.Korean);
                foreach (object entry in bars.Values)
                {
                    Character creature = (Character)who.GetValue(entry); TMPro.TMP_Text label = (TMPro.TMP_Text)name.GetValue(entry);
                    // A badge shows only when markers are enabled, the label exists and has text,
                    // and the creature is unkilled.
                    bool active = shown && label && !string.IsNullOrEmpty(label.text) && Progress.Unkilled(creature);
                    Entry current;
                    if (!marks.TryGetValue(entry, out current))
                    {
                        // Inactive creatures without a mark are never tracked.
                        if (!active) continue;
                        current = new Entry(); marks.Add(entry, current);
                    }
                    current.Seen = version;
                    // A badge is rebuilt when its entry now holds a different label object or the
                    // badge reports it is no longer alive.
                    if (current.Badge != null && (!ReferenceEquals(current.Label, label) || !current.Badge.Alive)) { current.Badge.Dispose(); current.Badge = null; }
                    if (active)
                    {
                        if (current.Badge == null) { if (CreateBadge == null) throw new InvalidOperationException("Creature badge renderer is unavailable."); current.Label = label; current.Badge = CreateBadge(label); }
                        current.Badge.Show(text);
                    }
                    else if (current.Badge != null) current.Badge.Hide();
                }
                stale.Clear();
                // The sweep runs after the loop, so the stale keys are removed outside
                // enumeration.
                foreach (KeyValuePair<object, Entry> pair in marks)
                    if (pair.Value.Seen != version) { if (pair.Value.Badge != null) pair.Value.Badge.Dispose(); stale.Add(pair.Key); }
                foreach (object key in stale) marks.Remove(key);
                stale.Clear();
            }
            catch (Exception error) { Fail(error); }
        }
        private static void Clear()
        {
            foreach (Entry entry in marks.Values) if (entry.Badge != null) entry.Badge.Dispose();
            marks.Clear(); stale.Clear();
        }
        /// <summary>
        /// Any failure removes all badges before disabling the marker.
        /// </summary>
        private static void Fail(Exception error) { failed = true; Clear(); Progress.Warning("Unkilled marker disabled: " + error.Message); }
        /// <summary>
        /// Also forgets the view and renderer, so a new session must assign CreateBadge again.
        /// </summary>
        public static void Reset() { Clear(); lastView = null; CreateBadge = null; generation = 0; failed = false; }
    }

    public struct BadgePosition { public float X, Y; }

    public static class MonsterBadgeLayout
    {
        public const float AlertGap = 14f;
        public const float VerticalGap = 4f;
        /// <summary>
        /// NaN, infinities and negative values all count as 0.
        /// </summary>
        private static float Safe(float value)
        { return float.IsNaN(value) || float.IsInfinity(value) || value < 0f ? 0f : value; }
        /// <summary>
        /// Gives 60% of the name size, clamped to 10 to 14. For example, 20 gives 12, 30 gives 14,
        /// and NaN gives 10.
        /// </summary>
        public static float FontSize(float nameSize) { return Math.Max(10f, Math.Min(14f, Safe(nameSize) * 0.6f)); }
        /// <summary>
        /// X moves left by half the name width or the badge width plus 14, whichever is larger. Y
        /// moves up by half the name height plus 4. For a 100 by 20 name and a 40-wide badge, X =
        /// -max(50, 54) = -54 and Y = 14.
        /// </summary>
        public static BadgePosition AboveLeft(float nameWidth, float nameHeight, float badgeWidth)
        {
            return new BadgePosition { X = -Math.Max(Safe(nameWidth) * 0.5f, Safe(badgeWidth) + AlertGap), Y = Safe(nameHeight) * 0.5f + VerticalGap };
        }
    }
}
