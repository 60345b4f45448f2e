// Stand-in for the Unity engine (assembly UnityEngine): the object tree with its components, Awake, Update,
// OnDestroy and InvokeRepeating driven by a frame loop that the start runs, and the plain data types the
// plug-in uses. It renders nothing and simulates no physics.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>
        /// Does nothing here, since there are no scenes to load; in Unity it keeps the object
        /// across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() => MonoBehaviour.Live.OfType<T>().ToArray();

        /// <summary>
        /// Destroys at once here; Unity delays destruction until after the current frame's update.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        // Detaches the object or component and runs OnDestroy on what had woken.
        public static void DestroyImmediate(Object obj)
        {
            if (obj is GameObject go)
            {
                go.transform.Attach(null);
                foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>(true)) b.Sleep();
            }
            else if (obj is Component c)
            {
                c.gameObject.components.Remove(c);
                (c as MonoBehaviour)?.Sleep();
            }
        }

        // Copies the whole tree; a field that points inside the original points at its copy.
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<object, object>();
            GameObject copy = Copy(original, map);
            copy.name = original.name + "(Clone)";
            foreach (Component c in map.Values.OfType<Component>())
                for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(c) is Object o && map.TryGetValue(o, out object mine)) f.SetValue(c, mine);
            copy.transform.SetParent(parent, worldPositionStays);
            return copy;
        }

        private static GameObject Copy(GameObject original, Dictionary<object, object> map)
        {
            var go = new GameObject(original.name) { layer = original.layer, active = original.active };
            go.transform.localPosition = original.transform.localPosition;
            go.transform.localRotation = original.transform.localRotation;
            map[original] = go;
            map[original.transform] = go.transform;
            foreach (Component c in original.components.Where(c => !(c is Transform)))
            {
                Component mine = c.Copy();
                mine.gameObject = go;
                go.components.Add(mine);
                map[c] = mine;
            }
            foreach (Transform child in original.transform.children) Copy(child.gameObject, map).transform.Attach(go.transform);
            return go;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            active = value;
            // No OnEnable or OnDisable is sent, and deactivating runs nothing, unlike Unity.
            Wake();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            (c as MonoBehaviour)?.Wake();
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

        private IEnumerable<GameObject> Tree() => new[] { this }.Concat(transform.children.SelectMany(t => t.gameObject.Tree()));

        // Awake runs on every behaviour of the tree that is now active in the hierarchy.
        internal void Wake()
        {
            foreach (MonoBehaviour b in GetComponentsInChildren<MonoBehaviour>()) b.Wake();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal virtual Component Copy() => (Component)MemberwiseClone();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        /// <summary>
        /// Always +z here, whatever the rotation; in Unity it follows the transform's rotation.
        /// </summary>
        public Vector3 forward => new Vector3(0f, 0f, 1f);

        public Vector3 position
        {
            // Only the parents' positions are added here; Unity also applies their rotation and
            // scale.
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            Attach(newParent);
            if (worldPositionStays) position = world;
            gameObject.Wake();
        }

        internal void Attach(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        private sealed class Repeating { public string Method; public float Next, Rate; }

        private bool _awake;
        private List<Repeating> _repeating = new List<Repeating>();

        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            _repeating.Add(new Repeating { Method = methodName, Next = Time.time + time, Rate = repeatRate });

        internal override Component Copy()
        {
            var copy = (MonoBehaviour)base.Copy();
            copy._awake = false;
            copy._repeating = new List<Repeating>();
            return copy;
        }

        internal void Wake()
        {
            if (_awake || !gameObject.activeInHierarchy) return;
            _awake = true;
            Live.Add(this);
            Send("Awake");
        }

        internal void Sleep()
        {
            if (!_awake) return;
            _awake = false;
            Live.Remove(this);
            Send("OnDestroy");
        }

        // One frame for this behaviour: its due repeating calls, then Update.
        internal void Frame()
        {
            // No Start message is ever sent, though Unity calls Start once before a behaviour's
            // first Update.
            if (!gameObject.activeInHierarchy) return;
            foreach (Repeating r in _repeating.ToArray())
                for (; r.Next <= Time.time && _awake; r.Next += r.Rate) Send(r.Method);
            Send("Update");
        }

        // Runs a method of the behaviour by name, as the engine sends its messages; an exception is logged.
        private void Send(string method)
        {
            if (!Messages.TryGetValue((GetType(), method), out MethodInfo m))
            {
                for (Type t = GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(GetType(), method)] = m;
            }
            try { m?.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Exception] {e.InnerException}"); }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }

        // The frame loop: time advances, then every active behaviour runs its due repeating calls and Update.
        public static void Frame(float seconds)
        {
            deltaTime = seconds;
            time += seconds;
            foreach (MonoBehaviour b in MonoBehaviour.Live.ToArray()) b.Frame();
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Clamp01(float f) => Math.Clamp(f, 0f, 1f);
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();
        /// <summary>
        /// NextDouble never returns 1, so maxInclusive itself never comes back, unlike Unity's
        /// float Range, which can return it.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)Source.NextDouble() * (maxInclusive - minInclusive);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => FormattableString.Invariant($"({x:0.00}, {y:0.00}, {z:0.00})");
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
    }

    public struct Quaternion
    {
        /// <summary>
        /// The struct has no fields, so identity equals default here; in Unity, identity is (0, 0,
        /// 0, 1) and differs from the all-zero default.
        /// </summary>
        public static Quaternion identity => default;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }
}
