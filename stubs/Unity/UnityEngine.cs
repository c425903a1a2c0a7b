// Stand-in for the Unity engine core (UnityEngine): objects, the GameObject tree, components and
// the player loop that calls their Awake, Update and OnDestroy. Only what the plug-in calls; the
// math types keep their values and draw nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public class Object
    {
        // Assets (fonts, sprites) live outside the GameObject tree.
        private static readonly List<Object> Assets = new List<Object>();

        public string name { get; set; }

        protected Object()
        {
            if (!(this is GameObject) && !(this is Component)) Assets.Add(this);
        }

        /// <summary>
        /// Destruction and the OnDestroy calls happen at once here, whereas Unity destroys objects
        /// at the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go) go.DestroyTree();
            else Assets.Remove(obj);
        }

        public static void DontDestroyOnLoad(Object target) { }

        internal static T[] AssetsOf<T>() => Assets.OfType<T>().ToArray();
    }

    public static class Resources
    {
        /// <summary>
        /// Only objects outside the GameObject tree are searched, while Unity's
        /// FindObjectsOfTypeAll also returns GameObjects and components.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AssetsOf<T>();
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool destroyed;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            Transform.Roots.Add(transform);
            foreach (Type type in components.Where(t => t != typeof(RectTransform))) AddComponent(type);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy =>
            !destroyed && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            // Awake runs even on an inactive object here, while Unity waits until the object first
            // becomes active.
            PlayerLoop.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        internal IEnumerable<Component> Components => components;

        /// <summary>The first active GameObject of that name, searching every tree.</summary>
        public static GameObject Find(string name) =>
            Transform.WalkAll().Select(x => x.Item1.gameObject)
                .FirstOrDefault(go => go.name == name);

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        internal void DestroyTree()
        {
            if (destroyed) return;
            transform.SetParent(null);
            Transform.Roots.Remove(transform);
            destroyed = true;
            for (int i = transform.childCount - 1; i >= 0; i--) transform.GetChild(i).gameObject.DestroyTree();
            foreach (Component component in components.ToList()) PlayerLoop.Call(component, "OnDestroy");
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }

        /// <summary>Components of that type on this object and its active children, in tree order.</summary>
        public T[] GetComponentsInChildren<T>() =>
            Transform.Walk(transform).SelectMany(x => x.Item1.gameObject.Components.OfType<T>()).ToArray();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal static readonly List<Transform> Roots = new List<Transform>();
        private readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Quaternion localRotation { get; set; }
        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public Transform Find(string name) => children.FirstOrDefault(c => c.gameObject.name == name);

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            (parent == null ? Roots : parent.children).Remove(this);
            parent = newParent;
            (parent == null ? Roots : parent.children).Add(this);
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parent)
                if (t == other) return true;
            return false;
        }

        public void SetAsLastSibling()
        {
            var list = parent == null ? Roots : parent.children;
            list.Remove(this);
            list.Add(this);
        }

        /// <summary>Every tree's active transforms, in tree order.</summary>
        internal static IEnumerable<(Transform, int)> WalkAll() => Roots.ToList().SelectMany(t => Walk(t));

        /// <summary>This transform and its active descendants in tree order, with their depth below it.</summary>
        internal static IEnumerable<(Transform, int)> Walk(Transform t) => Walk(t, 0);

        private static IEnumerable<(Transform, int)> Walk(Transform t, int depth)
        {
            if (!t.gameObject.activeSelf) yield break;
            yield return (t, depth);
            foreach (Transform child in t.children.ToList())
                foreach (var x in Walk(child, depth + 1)) yield return x;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        // No layout is computed: a rect is as large as its explicit size.
        public Rect rect => new Rect(0, 0, sizeDelta.x, sizeDelta.y);
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    /// <summary>
    /// The host's side of Unity's player loop: each frame advances the clock, holds the keys
    /// pressed for it and calls Update on every enabled behaviour of an active object, by
    /// reflection as Unity does.
    /// </summary>
    public static class PlayerLoop
    {
        public const float FrameSeconds = 0.05f;
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// The clock advances by the fixed FrameSeconds rather than real time, and only Update is
        /// called: Start, LateUpdate and OnEnable, which Unity also calls, never run here.
        /// </summary>
        public static void RunFrame()
        {
            Time.unscaledTime += FrameSeconds;
            Keyboard.current.BeginFrame();
            var behaviours = Transform.WalkAll()
                .SelectMany(x => x.Item1.gameObject.Components.OfType<Behaviour>()).ToList();
            foreach (Behaviour b in behaviours)
                if (b.enabled && b.gameObject.activeInHierarchy) Call(b, "Update");
            Keyboard.current.EndFrame();
        }

        internal static void Call(Component component, string method)
        {
            Type type = component.GetType();
            if (!Methods.TryGetValue((type, method), out MethodInfo info))
            {
                for (Type t = type; t != null && info == null; t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                               BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, method)] = info;
            }
            info?.Invoke(component, null);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);

        /// <summary>
        /// Colors compare exactly here, while Unity's Color equality allows a very small
        /// difference.
        /// </summary>
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override bool Equals(object other) => other is Color c && c == this;
        public override int GetHashCode() => (r, g, b, a).GetHashCode();
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);

        public static Vector2 operator +(Vector2 p, Vector2 q) => new Vector2(p.x + q.x, p.y + q.y);
        public static Vector2 operator /(Vector2 p, float d) => new Vector2(p.x / d, p.y / d);
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public float x { get; }
        public float y { get; }
        public float width { get; }
        public float height { get; }
    }

    public struct Quaternion
    {
        public float z;

        /// <summary>
        /// Only the z angle is stored, while Unity's Euler builds a full rotation from all three
        /// angles.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z) => new Quaternion { z = z };
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
        public static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Ceil(float f) => (float)Math.Ceiling(f);
    }

    /// <summary>Missing art: a blank placeholder.</summary>
    public sealed class Sprite : Object { }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
}
