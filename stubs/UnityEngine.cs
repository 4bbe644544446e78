// Stand-in for UnityEngine and UnityEngine.AI, which can't be had here: a plain object model with
// the members that the plugin and the example call, and no engine behind it. Objects live in one
// list, components are found by type, Awake and OnDestroy are called by name as Unity does, and
// physics and the NavMesh are box tests on what the level holds.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }

    public enum QueryTriggerInteraction { Ignore }

    public class Object
    {
        public string name;

        /// <summary>
        /// Does nothing here. In Unity it keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        // Destroys at once, not at the end of the frame.
        public static void Destroy(Object obj)
        {
            // Child objects stay in the list here, whereas Unity destroys a GameObject's children
            // along with it.
            if (obj is GameObject gameObject && GameObject.All.Remove(gameObject))
            {
                foreach (Component component in gameObject.Components.ToArray())
                {
                    Destroy(component);
                }
            }
            else if (obj is Component component && component.gameObject.Components.Remove(component))
            {
                SendMessage(component, "OnDestroy");
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Component
        {
            return GameObject.All.SelectMany(o => o.Components.OfType<T>()).ToArray();
        }

        internal static void SendMessage(object target, string methodName)
        {
            target.GetType()
                .GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(target, null);
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public HideFlags hideFlags;

        public GameObject(string name)
        {
            this.name = name;
            All.Add(this);
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            Components.Add(component);
            SendMessage(component, "Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            return Components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>()
        {
            return All.Where(o => o.transform.IsChildOf(transform)).SelectMany(o => o.Components.OfType<T>()).ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class MonoBehaviour : Component { }

    public sealed class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        public Transform parent;

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t != null; t = t.parent)
            {
                if (t == ancestor)
                {
                    return true;
                }
            }

            return false;
        }
    }

    // A unit cube scaled by its object's scale; so is the collider's box.
    public class Renderer : Component
    {
        public Bounds bounds => new Bounds(transform.position, transform.localScale);
    }

    public class BoxCollider : Component
    {
        public Bounds bounds => new Bounds(transform.position, transform.localScale);
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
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

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static float Distance(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }

        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));

        public override string ToString() => FormattableString.Invariant($"({x:0.00}, {y:0.00}, {z:0.00})");
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void Encapsulate(Bounds bounds)
        {
            Vector3 low = Vector3.Min(min, bounds.min);
            Vector3 high = Vector3.Max(max, bounds.max);
            center = (low + high) * 0.5f;
            extents = (high - low) * 0.5f;
        }

        // Boxes that only touch do not intersect.
        public bool Intersects(Bounds bounds)
        {
            // Unity's Bounds.Intersects compares with <= and >=, so there, boxes that only touch
            // do intersect.
            return min.x < bounds.max.x && max.x > bounds.min.x
                && min.y < bounds.max.y && max.y > bounds.min.y
                && min.z < bounds.max.z && max.z > bounds.min.z;
        }

        public Vector3 ClosestPoint(Vector3 point)
        {
            return Vector3.Max(min, Vector3.Min(max, point));
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
    }

    public static class Random
    {
        private static readonly System.Random generator = new System.Random();

        public static float Range(float minInclusive, float maxInclusive)
        {
            // NextDouble stays below 1, so maxInclusive is never returned here, whereas Unity's
            // float Range can return it.
            return minInclusive + (float)generator.NextDouble() * (maxInclusive - minInclusive);
        }
    }

    public static class Physics
    {
        public const int AllLayers = -1;

        // Every collider is on every layer and none is a trigger, and the box is taken as unrotated.
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Bounds box = new Bounds(center, halfExtents * 2f);
            return Object.FindObjectsOfType<BoxCollider>().Any(c => c.bounds.Intersects(box));
        }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
        public float distance;
        public bool hit;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // The walkable surfaces of the level, as flat boxes, laid by whoever builds the level.
        public static readonly List<Bounds> Surfaces = new List<Bounds>();

        /// <summary>
        /// areaMask is ignored here; Unity only samples the areas the mask selects.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit();

            foreach (Bounds surface in Surfaces)
            {
                Vector3 point = surface.ClosestPoint(sourcePosition);
                float distance = Vector3.Distance(point, sourcePosition);

                if (distance <= maxDistance && (!hit.hit || distance < hit.distance))
                {
                    hit = new NavMeshHit { position = point, distance = distance, hit = true };
                }
            }

            return hit.hit;
        }
    }
}
