// Stand-in for the engine (Unity): objects and components, transforms without rotation, box
// colliders as world-space axis-aligned boxes, ray queries against them, and the math the plugin
// uses. Plain, so that the plugin's code runs; it renders and simulates nothing.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextInstanceId = 1;
        internal static readonly List<Object> Live = new List<Object>();
        private readonly int _instanceId = _nextInstanceId++;

        public int GetInstanceID() => _instanceId;

        /// <summary>Every live component of type T, in creation order.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>().ToArray();

        /// <summary>
        /// Removal happens at once, whereas Unity destroys at the end of the frame. A destroyed
        /// object here also does not compare equal to null, as Unity's do.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (Component c in Live.OfType<Component>().Where(c => c.transform.IsChildOf(go.transform)).ToList())
                {
                    Live.Remove(c);
                    c.gameObject.Components.Remove(c);
                }
            }
            else if (obj is Component component)
            {
                component.gameObject.Components.Remove(component);
            }
            Live.Remove(obj);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        public string name;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
        }

        /// <summary>Creates the component, then calls its Awake, public or private, as the engine does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            // Only Awake is called here; Unity also runs OnEnable and, before the first Update,
            // Start, and this stub calls neither.
            T component = new T { gameObject = this };
            Components.Add(component);
            Live.Add(component);
            for (Type type = typeof(T); type != null; type = type.BaseType)
            {
                MethodInfo awake = type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (awake == null) continue;
                awake.Invoke(component, null);
                break;
            }
            return component;
        }

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                foreach (Component c in t.gameObject.Components)
                    if (c is T found) return found;
            }
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        private Transform _parent;
        private Vector3 _localPosition;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value);
        }

        /// <summary>World position; a child keeps its world position when its parent changes and follows it after.</summary>
        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.position + _localPosition;
            set => _localPosition = _parent == null ? value : value - _parent.position;
        }

        public Vector3 right => Vector3.right;

        public void SetParent(Transform newParent)
        {
            Vector3 world = position;
            _parent = newParent;
            position = world;
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t._parent)
                if (t == other) return true;
            return false;
        }
    }

    public class Collider : Component
    {
        public bool isTrigger;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        public override Bounds bounds => new Bounds(transform.position + center, size);
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 size;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 min => center - size * 0.5f;
        public Vector3 max => center + size * 0.5f;

        public bool Contains(Vector3 point) =>
            point.x >= min.x && point.x <= max.x && point.y >= min.y && point.y <= max.y && point.z >= min.z && point.z <= max.z;

        public Vector3 ClosestPoint(Vector3 point) => new Vector3(
            Math.Clamp(point.x, min.x, max.x), Math.Clamp(point.y, min.y, max.y), Math.Clamp(point.z, min.z, max.z));
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float this[int i] => i == 0 ? x : i == 1 ? y : z;
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public void Normalize() => this = normalized;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);

        /// <summary>The angle in degrees between two directions; 0 when either is near zero.</summary>
        public static float Angle(Vector3 from, Vector3 to)
        {
            float denominator = from.magnitude * to.magnitude;
            if (denominator < 1e-15f) return 0f;
            return (float)(Math.Acos(Math.Clamp(Dot(from, to) / denominator, -1f, 1f)) * 180.0 / Math.PI);
        }

        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static float Distance(Vector2 a, Vector2 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int value) => Math.Abs(value);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    }

    public static class Time
    {
        /// <summary>
        /// The clock runs continuously, so time changes within a frame, unlike Unity's Time.time,
        /// which holds the frame's start time.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        /// <summary>Seconds since start.</summary>
        public static float time => (float)Clock.Elapsed.TotalSeconds;
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide,
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
    }

    public static class Physics
    {
        /// <summary>
        /// A hit for every live collider on a layer in the mask whose world bounds the ray enters
        /// within maxDistance. A ray that starts inside a collider does not hit it.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 dir = direction.normalized;
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider collider in Object.Live.OfType<Collider>())
            {
                if ((layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                if (collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;

                Bounds b = collider.bounds;
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                for (int axis = 0; axis < 3; axis++)
                {
                    float o = origin[axis], d = dir[axis], lo = b.min[axis], hi = b.max[axis];
                    if (Math.Abs(d) < 1e-8f)
                    {
                        if (o < lo || o > hi) exit = float.NegativeInfinity;
                        continue;
                    }
                    float t1 = (lo - o) / d, t2 = (hi - o) / d;
                    enter = Math.Max(enter, Math.Min(t1, t2));
                    exit = Math.Min(exit, Math.Max(t1, t2));
                }
                if (enter >= 0f && enter <= exit && enter <= maxDistance)
                    hits.Add(new RaycastHit { collider = collider, distance = enter });
            }
            return hits.ToArray();
        }

        /// <summary>True when any collider that RaycastAll would hit lies on the segment.</summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return RaycastAll(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction).Length > 0;
        }
    }
}
