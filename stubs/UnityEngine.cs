/*
 * Stand-in for the UnityEngine engine and TMPro.TMP_Text, not the engine itself: only the members that src/ and
 * example/ call, each doing its plain work in-process. Time.Advance moves the game clock, running pending Starts
 * and due repeating invokes in time order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; } = "";

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static T[] FindObjectsOfType<T>() where T : Component =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();

        /// <summary>
        /// The rotation is ignored, unlike Unity, which applies it to the copy.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original, null);
            (copy as GameObject ?? ((Component)(Object)copy).gameObject).transform.position = position;
            return copy;
        }

        /// <summary>
        /// Clones the whole hierarchy: public fields are copied, references into the hierarchy point at the copies
        /// and [Serializable] data is copied too. The copy wakes once it is complete.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            Dictionary<object, object> map = new(ReferenceEqualityComparer.Instance);
            GameObject copy = Shell(source, parent, map);
            copy.name = source.name + "(Clone)";
            foreach (KeyValuePair<object, object> pair in map.ToArray())
            {
                if (pair.Key is Component and not Transform) CopyFields(pair.Key, pair.Value, map);
            }

            copy.Wake();
            return (T)map[original];
        }

        /// <summary>
        /// Destruction takes effect at once, so the object tests false straight away, whereas Unity
        /// destroys at the end of the frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (Component component in go.components.ToArray()) Destroy(component);
                go.transform.Link(null);
                GameObject.All.Remove(go);
            }
            else if (o is Component component)
            {
                component.gameObject.components.Remove(component);
                if (component is MonoBehaviour { awoken: true } behaviour) behaviour.Call("OnDestroy");
            }

            o.destroyed = true;
        }

        private static GameObject Shell(GameObject source, Transform parent, Dictionary<object, object> map)
        {
            GameObject go = new(source.name) { layer = source.layer, tag = source.tag, activeSelf = source.activeSelf };
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.Link(parent);
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localScale = source.transform.localScale;
            foreach (Component component in source.components.Where(c => c is not Transform))
            {
                Component copy = (Component)Activator.CreateInstance(component.GetType());
                map[component] = copy;
                go.Attach(copy);
            }

            foreach (Transform child in source.transform.children) Shell(child.gameObject, go.transform, map);
            return go;
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            foreach (FieldInfo field in from.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!field.IsInitOnly) field.SetValue(to, Copy(field.GetValue(from), map));
            }
        }

        private static object Copy(object value, Dictionary<object, object> map)
        {
            if (value is Array array)
            {
                Array copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Copy(array.GetValue(i), map), i);
                return copy;
            }

            if (value != null && map.TryGetValue(value, out object mapped)) return mapped;
            Type type = value?.GetType();
            if (type == null || value is Object || type.IsValueType || type.Assembly == typeof(object).Assembly ||
                !type.IsDefined(typeof(SerializableAttribute), false)) return value;
            object fresh = Activator.CreateInstance(type);
            map[value] = fresh;
            CopyFields(value, fresh, map);
            return fresh;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = [];
        internal readonly List<Component> components = [];
        public int layer;
        public string tag = "Untagged";

        public GameObject(string name = "")
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            All.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            Attach(component);
            Wake();
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

        /// <summary>
        /// No OnEnable or OnDisable is ever sent, and deactivating calls nothing, unlike Unity.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            Wake();
        }

        internal void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (MonoBehaviour behaviour in components.OfType<MonoBehaviour>().ToArray()) behaviour.WakeUp();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Wake();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public bool CompareTag(string tag) => gameObject.tag == tag;

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (t.GetComponent<T>() is { } found) return found;
            }

            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            (includeInactive || gameObject.activeInHierarchy ? gameObject.GetComponents<T>() : [])
            .Concat(transform.children.SelectMany(c => c.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = [];
        private Transform parentLink;
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;

        /// <summary>
        /// Setting the parent keeps the world position, as Unity does.
        /// </summary>
        public Transform parent
        {
            get => parentLink;
            set
            {
                Vector3 world = position;
                Link(value);
                position = world;
            }
        }

        /// <summary>
        /// Parent rotation and scale are ignored here: the world position is only the sum of local
        /// positions, unlike Unity.
        /// </summary>
        public Vector3 position
        {
            get => parentLink == null ? localPosition : parentLink.position + localPosition;
            set => localPosition = parentLink == null ? value : value - parentLink.position;
        }

        public Transform GetChild(int index) => children[index];

        internal void Link(Transform to)
        {
            parentLink?.children.Remove(this);
            parentLink = to;
            to?.children.Add(this);
        }
    }

    public class MonoBehaviour : Component
    {
        private static readonly List<MonoBehaviour> PendingStarts = [];
        private static readonly List<(double Due, long Order, MonoBehaviour Owner, MethodInfo Method, float Repeat)> Invokes = [];
        private static long order;
        internal bool awoken;

        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            Invokes.Add((Time.timeAsDouble + time, order++, this, Method(methodName), repeatRate));

        internal void WakeUp()
        {
            if (awoken) return;
            awoken = true;
            Call("Awake");
            PendingStarts.Add(this);
        }

        internal void Call(string methodName) => Method(methodName)?.Invoke(this, null);

        private MethodInfo Method(string methodName) =>
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        internal static void Run(double end)
        {
            RunStarts();
            while (true)
            {
                Invokes.RemoveAll(i => !i.Owner);
                if (Invokes.Count == 0) break;
                var next = Invokes.MinBy(i => (i.Due, i.Order));
                if (next.Due > end) break;
                Invokes.Remove(next);
                Invokes.Add((next.Due + next.Repeat, order++, next.Owner, next.Method, next.Repeat));
                Time.timeAsDouble = next.Due;
                next.Method.Invoke(next.Owner, null);
                RunStarts();
            }

            Time.timeAsDouble = end;
            RunStarts();
        }

        private static void RunStarts()
        {
            while (PendingStarts.Count > 0)
            {
                MonoBehaviour behaviour = PendingStarts[0];
                PendingStarts.RemoveAt(0);
                if (behaviour) behaviour.Call("Start");
            }
        }
    }

    public static class Time
    {
        public static double timeAsDouble { get; internal set; }

        public static void Advance(double seconds) => MonoBehaviour.Run(timeAsDouble + seconds);
    }

    public struct Vector3(float x, float y, float z)
    {
        public float x = x, y = y, z = z;

        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 down => new(0f, -1f, 0f);
        public readonly float magnitude => MathF.Sqrt(x * x + y * y + z * z);

        public float this[int axis]
        {
            readonly get => axis == 0 ? x : axis == 1 ? y : z;
            set { if (axis == 0) x = value; else if (axis == 1) y = value; else z = value; }
        }

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public override readonly string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new() { w = 1f };
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => MathF.Max(a, b);
        public static float Abs(float f) => MathF.Abs(f);
    }

    public static class Random
    {
        private static readonly System.Random Source = new();
        /// <summary>
        /// NextDouble stays below 1, so max is never returned, whereas Unity's float Range can
        /// return max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)Source.NextDouble() * (max - min);
        public static int Range(int min, int max) => Source.Next(min, max);
    }

    public static class LayerMask
    {
        private static readonly string[] Names = ["Default", "static_solid", "Default_small", "piece", "terrain", "vehicle"];
        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
        public static int GetMask(params string[] layerNames) => layerNames.Aggregate(0, (mask, n) => mask | 1 << NameToLayer(n));
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 normal;
        public Collider collider;
    }

    public class Collider : Component { }

    public sealed class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
    }

    /// <summary>
    /// Casts against the axis-aligned box colliders of the masked layers; a cast that starts inside a box misses it.
    /// </summary>
    public static class Physics
    {
        /// <summary>
        /// Hits carry only the collider and normal, with point and distance left at their defaults,
        /// unlike Unity, which fills them. The trigger argument is ignored.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Cast(origin, 0f, direction, results, maxDistance, layerMask);

        /// <summary>
        /// The sphere is approximated by growing the box by the radius on every axis, which hits
        /// corners that a true sphere sweep in Unity would miss.
        /// </summary>
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, radius, direction, results, maxDistance, layerMask);

        private static int Cast(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask)
        {
            int count = 0;
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>())
            {
                if ((layerMask & 1 << box.gameObject.layer) == 0 || count == results.Length) continue;
                Vector3 half = box.size * 0.5f + Vector3.one * radius;
                Vector3 min = box.transform.position - half, max = box.transform.position + half;
                float enter = 0f, exit = maxDistance;
                int axis = -1;
                for (int i = 0; i < 3; i++)
                {
                    if (direction[i] == 0f)
                    {
                        if (origin[i] < min[i] || origin[i] > max[i]) exit = -1f;
                        continue;
                    }

                    float a = (min[i] - origin[i]) / direction[i], b = (max[i] - origin[i]) / direction[i];
                    if (a > b) (a, b) = (b, a);
                    if (a > enter) (enter, axis) = (a, i);
                    exit = MathF.Min(exit, b);
                }

                if (axis < 0 || enter > exit) continue;
                Vector3 normal = default;
                normal[axis] = -MathF.Sign(direction[axis]);
                results[count++] = new RaycastHit { normal = normal, collider = box };
            }

            return count;
        }
    }
}

namespace TMPro
{
    /// <summary>
    /// A concrete class here, so AddComponent can create it, unlike the abstract TMP_Text in TMPro.
    /// </summary>
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text = "";
    }
}
