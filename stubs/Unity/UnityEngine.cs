// Stand-in for the Unity engine (UnityEngine core): objects, components, transforms, maths, time and a frame driver.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;
        public string name { get; set; } = "";
        public Object() { Live.Add(this); }
        public override string ToString() => name;
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, null) || a.destroyed ? ReferenceEquals(b, null) || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object b ? this == b : o == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public int GetInstanceID() => base.GetHashCode();
        /// <summary>
        /// Destruction happens at once here, unlike Unity, which defers Destroy until after the
        /// current frame's update loop.
        /// </summary>
        public static void Destroy(Object o) { if (o) o.Kill(); }
        /// <summary>
        /// The delay argument is ignored and the object is destroyed immediately, whereas Unity
        /// destroys it after t seconds.
        /// </summary>
        public static void Destroy(Object o, float t) => Destroy(o);
        public static void DestroyImmediate(Object o) => Destroy(o);
        internal virtual void Kill() { destroyed = true; Live.Remove(this); }
        internal static void Call(object o, string m)
        {
            for (var t = o.GetType(); t != null; t = t.BaseType)
            {
                var mi = t.GetMethod(m, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (mi != null) { mi.Invoke(o, null); return; }
            }
        }
        internal static void Activation(GameObject g, Action change)
        {
            var before = g.GetComponentsInChildren<Behaviour>(true).Where(b => b.isActiveAndEnabled).ToList();
            var pending = g.GetComponentsInChildren<Component>(true).Where(c => c.awakePending).ToList();
            change();
            foreach (var c in pending.Where(c => c.gameObject.activeInHierarchy)) { c.awakePending = false; Call(c, "Awake"); }
            var after = g.GetComponentsInChildren<Behaviour>(true).Where(b => b.isActiveAndEnabled).ToList();
            foreach (var b in before.Except(after)) Call(b, "OnDisable");
            foreach (var b in after.Except(before)) Call(b, "OnEnable");
        }
    }

    public class Material : Object { }
    public sealed class CanvasRenderer : Component { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            AddComponent(types.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (var t in types) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        public Transform transform => components.Count > 0 ? (Transform)components[0] : null;
        public GameObject gameObject => this;
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (value != activeSelf) Activation(this, () => activeSelf = value);
        }
        public Component AddComponent(Type t)
        {
            if (typeof(Transform).IsAssignableFrom(t) && components.Count > 0)
            {
                if (t == typeof(RectTransform) && !(transform is RectTransform)) { var old = transform; var rt = new RectTransform { gameObject = this, name = name }; rt.Adopt(old); components[0] = rt; old.destroyed = true; Live.Remove(old); return rt; }
                return transform;
            }
            if (typeof(UI.Graphic).IsAssignableFrom(t) && !(transform is RectTransform)) AddComponent(typeof(RectTransform));
            var c = (Component)Activator.CreateInstance(t, true);
            c.gameObject = this; c.name = name;
            components.Add(c);
            if (activeInHierarchy) { Call(c, "Awake"); if (c is Behaviour b && b.enabled) Call(c, "OnEnable"); }
            else c.awakePending = true;
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component GetComponent(Type t) => components.FirstOrDefault(c => t.IsInstanceOfType(c) && !c.destroyed);
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public bool TryGetComponent<T>(out T c) => (c = GetComponent<T>()) != null;
        public T[] GetComponents<T>() => components.Where(c => c is T && !c.destroyed).Cast<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var r = new List<T>(); Collect(transform, typeof(T), includeInactive, r); return r.ToArray();
        }
        public Component[] GetComponentsInChildren(Type t, bool includeInactive = false)
        {
            var r = new List<Component>(); Collect(transform, t, includeInactive, r); return r.ToArray();
        }
        static void Collect<T>(Transform tr, Type t, bool inactive, List<T> r)
        {
            if (!inactive && !tr.gameObject.activeInHierarchy) return;
            foreach (var c in tr.gameObject.components) if (t.IsInstanceOfType(c) && !c.destroyed) r.Add((T)(object)c);
            foreach (var ch in tr.children.ToList()) Collect(ch, t, inactive, r);
        }
        public T GetComponentInParent<T>()
        {
            for (var tr = transform; tr != null; tr = tr.parent) { var c = tr.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        internal override void Kill()
        {
            if (destroyed) return;
            foreach (var ch in transform.children.ToList()) ch.gameObject.Kill();
            foreach (var c in components.ToList()) c.Kill();
            transform.parent?.children.Remove(transform);
            base.Kill();
        }
    }

    public class Component : Object
    {
        internal bool awakePending;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type t) => gameObject.GetComponent(t);
        public bool TryGetComponent<T>(out T c) => gameObject.TryGetComponent(out c);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        internal override void Kill()
        {
            if (destroyed) return;
            if (this is Behaviour b && b.isActiveAndEnabled && !gameObject.destroyed) Call(b, "OnDisable");
            if (this is MonoBehaviour && !awakePending) Call(this, "OnDestroy");
            if (!(this is Transform)) gameObject.components.Remove(this);
            base.Kill();
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set { if (value == _enabled) return; bool was = isActiveAndEnabled; _enabled = value; if (was != isActiveAndEnabled) Call(this, value ? "OnEnable" : "OnDisable"); }
        }
        public bool isActiveAndEnabled => _enabled && !destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    // Stand-in only: drives frames for tests and the example host.
    public static class Frames
    {
        public static void Step(float deltaTime = 1f / 60)
        {
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime; Time.unscaledTime += deltaTime; Time.realtimeSinceStartup += deltaTime; Time.frameCount++;
            var live = Object.Live.OfType<MonoBehaviour>().ToList();
            foreach (var b in live) if (b.isActiveAndEnabled && !b.started) { b.started = true; Object.Call(b, "Start"); }
            foreach (var b in live) if (b.isActiveAndEnabled) Object.Call(b, "Update");
            foreach (var b in live) if (b.isActiveAndEnabled) Object.Call(b, "LateUpdate");
            Canvas.FireWillRender();
        }
        public static void Reset()
        {
            foreach (var o in Object.Live.ToList()) Object.DestroyImmediate(o);
            Object.Live.Clear();
            Time.time = Time.unscaledTime = Time.deltaTime = Time.unscaledDeltaTime = Time.realtimeSinceStartup = 0; Time.frameCount = 0;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        /// <summary>
        /// Here this advances only through the deltas passed to Frames.Step, not with real elapsed
        /// time as in Unity.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform _parent;
        public virtual Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        /// <summary>
        /// Reads and writes the local rotation and ignores every parent, unlike Unity, where
        /// rotation is the world rotation.
        /// </summary>
        public Quaternion rotation { get => localRotation; set => localRotation = value; }
        /// <summary>
        /// World position here only sums parent positions and ignores parent rotation and scale,
        /// which Unity applies.
        /// </summary>
        public Vector3 position { get => _parent == null ? localPosition : _parent.position + localPosition; set => localPosition = _parent == null ? value : value - _parent.position; }
        public Transform parent { get => _parent; set => SetParent(value); }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public void SetParent(Transform p) => SetParent(p, true);
        /// <summary>
        /// worldPositionStays is ignored and no local values are adjusted, whereas Unity, when it
        /// is true, changes them so the object keeps its world position.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
            => Activation(gameObject, () => { _parent?.children.Remove(this); _parent = p; p?.children.Add(this); });
        public int GetSiblingIndex() => _parent == null ? 0 : _parent.children.IndexOf(this);
        public void SetSiblingIndex(int i) { if (_parent == null) return; _parent.children.Remove(this); _parent.children.Insert(Math.Clamp(i, 0, _parent.children.Count), this); }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/')) { t = t.children.FirstOrDefault(c => c.name == part); if (t == null) return null; }
            return t;
        }
        /// <summary>
        /// Applies local position and scale but no rotation, unlike Unity's TransformPoint;
        /// InverseTransformPoint below likewise skips rotation.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) { var l = localPosition + new Vector3(p.x * localScale.x, p.y * localScale.y, p.z * localScale.z); return _parent == null ? l : _parent.TransformPoint(l); }
        public Vector3 InverseTransformPoint(Vector3 p) { var l = (_parent == null ? p : _parent.InverseTransformPoint(p)) - localPosition; return new Vector3(l.x / localScale.x, l.y / localScale.y, l.z / localScale.z); }
        internal void Adopt(Transform old)
        {
            _parent = old._parent; localPosition = old.localPosition; localScale = old.localScale; localRotation = old.localRotation;
            children.AddRange(old.children); foreach (var c in children) c._parent = this;
            if (_parent != null) _parent.children[_parent.children.IndexOf(old)] = this;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        Vector2 ParentSize => parent is RectTransform p ? p.rect.size : Vector2.zero;
        float z;
        Vector2 AnchorRef { get { var r = parent is RectTransform p ? p.rect : default; return new Vector2(r.x + r.width * Mathf.Lerp(anchorMin.x, anchorMax.x, pivot.x), r.y + r.height * Mathf.Lerp(anchorMin.y, anchorMax.y, pivot.y)); } }
        public override Vector3 localPosition { get { var v = AnchorRef + anchoredPosition; return new Vector3(v.x, v.y, z); } set { anchoredPosition = new Vector2(value.x, value.y) - AnchorRef; z = value.z; } }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }
        public Rect rect
        {
            get
            {
                var size = Vector2.Scale(ParentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
        public enum Axis { Horizontal, Vertical }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var p = ParentSize; var d = sizeDelta;
            if (axis == Axis.Horizontal) d.x = size - p.x * (anchorMax.x - anchorMin.x); else d.y = size - p.y * (anchorMax.y - anchorMin.y);
            sizeDelta = d;
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public float magnitude => MathF.Sqrt(x * x + y * y);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, float f) => new Vector2(a.x * f, a.y * f);
        public static Vector2 operator *(float f, Vector2 a) => a * f;
        public static Vector2 operator /(Vector2 a, float f) => new Vector2(a.x / f, a.y / f);
        /// <summary>
        /// Compares components exactly, unlike Unity, where == on vectors treats values within a
        /// small tolerance as equal.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object o) => o is Vector2 v && v == this;
        public override int GetHashCode() => HashCode.Combine(x, y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z = 0) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
        public static Vector3 operator /(Vector3 a, float f) => new Vector3(a.x / f, a.y / f, a.z / f);
        /// <summary>
        /// Exact comparison here, whereas Unity's Vector3 == is approximate.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Vector4 zero => new Vector4(0, 0, 0, 0);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        public static Quaternion Euler(float x, float y, float z)
        {
            float r = MathF.PI / 360, cx = MathF.Cos(x * r), sx = MathF.Sin(x * r), cy = MathF.Cos(y * r), sy = MathF.Sin(y * r), cz = MathF.Cos(z * r), sz = MathF.Sin(z * r);
            return new Quaternion(sx * cy * cz + cx * sy * sz, cx * sy * cz - sx * cy * sz, cx * cy * sz - sx * sy * cz, cx * cy * cz + sx * sy * sz);
        }
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color black => new Color(0, 0, 0);
        public static Color clear => new Color(0, 0, 0, 0);
        public static Color red => new Color(1, 0, 0);
        public static Color Lerp(Color a, Color b, float t) { t = Mathf.Clamp01(t); return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t); }
        public static Color operator *(Color a, Color b) => new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a * b.a);
        public static Color operator *(Color a, float f) => new Color(a.r * f, a.g * f, a.b * f, a.a * f);
        /// <summary>
        /// Exact comparison here, whereas Unity compares colors with a small tolerance.
        /// </summary>
        public static bool operator ==(Color a, Color b) => a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
        public static bool operator !=(Color a, Color b) => !(a == b);
        public override bool Equals(object o) => o is Color c && c == this;
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        static byte B(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255);
        public static implicit operator Color32(Color c) => new Color32(B(c.r), B(c.g), B(c.b), B(c.a));
        public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 position => new Vector2(x, y);
        public Vector2 size => new Vector2(width, height);
        public Vector2 center => new Vector2(x + width / 2, y + height / 2);
        public float xMin => x; public float yMin => y; public float xMax => x + width; public float yMax => y + height;
        public override string ToString() => $"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})";
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public static float Clamp(float v, float a, float b) => v < a ? a : v > b ? b : v;
        public static int Clamp(int v, int a, int b) => v < a ? a : v > b ? b : v;
        public static float Clamp01(float v) => Clamp(v, 0, 1);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Abs(float v) => Math.Abs(v);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Sqrt(float v) => MathF.Sqrt(v);
        public static float Round(float v) => MathF.Round(v);
        public static int RoundToInt(float v) => (int)Math.Round(v);
        public static int FloorToInt(float v) => (int)MathF.Floor(v);
        public static int CeilToInt(float v) => (int)MathF.Ceiling(v);
        /// <summary>
        /// Uses a fixed absolute tolerance of 1e-5, unlike Unity, which scales the tolerance with
        /// the size of the operands.
        /// </summary>
        public static bool Approximately(float a, float b) => Math.Abs(a - b) < 1e-5f;
    }

    public static class Debug
    {
        /// <summary>
        /// Prints to standard output, with text prefixes in place of log types, instead of writing
        /// to Unity's log.
        /// </summary>
        public static void Log(object m) => Console.WriteLine(m);
        public static void LogWarning(object m) => Log("Warning: " + m);
        public static void LogError(object m) => Log("Error: " + m);
        public static void LogException(Exception e) => Log("Exception: " + e);
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Settable with a fixed default here; in Unity it is read-only and reports the graphics
        /// device in use.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Direct3D11;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Direct3D11 = 2, Direct3D12 = 18, OpenGLCore = 17, Vulkan = 21, Metal = 16 }
}
