// Stand-in for the Unity engine (UnityEngine), plain: a single-threaded scene of GameObjects and
// components with the messages, maths and physics query that the mods call. Nothing is rendered or
// heard; rotations are kept as Euler angles and parents do not rotate their children.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, every GameObject sits in one static list that all lookups walk. Messages are
    /// sent at once by reflection.
    /// </summary>
    public enum FindObjectsInactive { Exclude, Include }
    public enum Space { World, Self }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Object
    {
        bool destroyed;
        public virtual string name { get; set; }
        public static implicit operator bool(Object o) { return o is object && !o.destroyed; }
        /// <summary>
        /// Destruction happens at once here, with OnDestroy sent and children gone within this
        /// call, whereas Unity defers it to the end of the frame.
        /// </summary>
        public static void Destroy(Object o) { if (o) o.Destroyed(); }
        internal virtual void Destroyed() { destroyed = true; }
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive) where T : Object
        {
            return GameObject.all.Where(g => inactive == FindObjectsInactive.Include || g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<T>()).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public GameObject(string name) { this.name = name; all.Add(this); transform = AddComponent<Transform>(); }
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy { get { return activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy); } }
        /// <summary>
        /// Only the flag changes here; Unity also sends OnEnable or OnDisable.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // Awake is sent even on an inactive GameObject, and OnEnable and Start are never sent,
            // unlike Unity, which waits for activation and sends Start before the first Update.
            if (component is MonoBehaviour) Engine.Send(component, "Awake");
            return component;
        }
        public T GetComponent<T>() { return transform.GetComponent<T>(); }
        internal override void Destroyed()
        {
            foreach (var child in transform.children.ToArray()) child.gameObject.Destroyed();
            foreach (var component in components.ToArray()) component.Destroyed();
            transform.SetParent(null, false);
            all.Remove(this);
            base.Destroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public Component GetComponent(Type type) { return gameObject.components.FirstOrDefault(c => c && type.IsInstanceOfType(c)); }
        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            return transform.Walk().Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.components).Where(c => c && type.IsInstanceOfType(c)).ToArray();
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray(); }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t; t = t.parent) { var found = t.GetComponent(typeof(T)); if (found) return (T)(object)found; }
            return default(T);
        }
        internal override void Destroyed()
        {
            if (this is MonoBehaviour) Engine.Send(this, "OnDestroy");
            gameObject.components.Remove(this);
            base.Destroyed();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition, localEulerAngles;
        public Transform parent { get; private set; }
        public Vector3 position
        {
            get { return parent ? parent.position + localPosition : localPosition; }
            set { localPosition = parent ? value - parent.position : value; }
        }
        public Vector3 forward
        {
            // Only the yaw counts here, so pitch and roll never tilt forward, unlike Unity.
            get { var yaw = localEulerAngles.y * Mathf.Deg2Rad; return new Vector3((float)Math.Sin(yaw), 0, (float)Math.Cos(yaw)); }
            set { localEulerAngles.y = (float)Math.Atan2(value.x, value.z) / Mathf.Deg2Rad; }
        }
        public void SetParent(Transform value, bool worldPositionStays)
        {
            var world = position;
            parent?.children.Remove(this);
            parent = value;
            value?.children.Add(this);
            if (worldPositionStays) position = world;
        }
        /// <summary>
        /// relativeTo is ignored: the angles are simply added, whereas Unity turns about the
        /// object's own axes for Space.Self.
        /// </summary>
        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo)
        {
            var e = localEulerAngles + new Vector3(xAngle, yAngle, zAngle);
            localEulerAngles = new Vector3(e.x % 360, e.y % 360, e.z % 360);
        }
        internal IEnumerable<Transform> Walk() { return new[] { this }.Concat(children.SelectMany(c => c.Walk())); }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled { get { return this && enabled && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class Light : Behaviour
    {
        public LightType type;
        public LightShadows shadows;
        public float range = 10, intensity = 1;
        public Color color;
    }

    public sealed class AudioClip : Object
    {
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) { return new AudioClip { name = name }; }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        public float volume = 1, pitch = 1, spatialBlend, minDistance = 1, maxDistance = 500;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true until Stop, whereas in Unity a clip that does not loop stops when
        /// it ends.
        /// </summary>
        public void Play() { isPlaying = clip; }
        public void Stop() { isPlaying = false; }
        /// <summary>A one-shot mixes over the source's clip; there is no audio device here.</summary>
        public void PlayOneShot(AudioClip shot) { }
    }

    public class Collider : Component { public bool isTrigger; }
    public sealed class SphereCollider : Collider { public float radius = .5f; }
    public struct RaycastHit { public Collider collider; public float distance; }

    public static class Physics
    {
        /// <summary>The nearest sphere collider that the segment enters; layers are not modelled.</summary>
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default(RaycastHit);
            var direction = (end - start).normalized;
            foreach (var sphere in Object.FindObjectsByType<SphereCollider>(FindObjectsInactive.Exclude))
            {
                if (sphere.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                var m = start - sphere.transform.position;
                float b = Vector3.Dot(m, direction), c = Vector3.Dot(m, m) - sphere.radius * sphere.radius;
                // As in Unity, a segment that starts inside a collider does not hit it.
                if (c <= 0 || b > 0 || b * b < c) continue;
                var distance = -b - (float)Math.Sqrt(b * b - c);
                if (distance <= Vector3.Distance(start, end) && (!hitInfo.collider || distance < hitInfo.distance))
                    hitInfo = new RaycastHit { collider = sphere, distance = distance };
            }
            return hitInfo.collider;
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; a = 1; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero { get { return default(Vector3); } }
        public static Vector3 up { get { return new Vector3(0, 1, 0); } }
        public float magnitude { get { return (float)Math.Sqrt(Dot(this, this)); } }
        public Vector3 normalized { get { var m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator *(float d, Vector3 a) { return a * d; }
        public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }
        public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }
        public static float Angle(Vector3 from, Vector3 to)
        {
            var d = from.magnitude * to.magnitude;
            return d < 1e-10f ? 0 : (float)Math.Acos(Mathf.Clamp(Dot(from, to) / d, -1, 1)) / Mathf.Deg2Rad;
        }
        /// <summary>Turns current toward target by at most maxRadiansDelta, and its length by at most maxMagnitudeDelta.</summary>
        public static Vector3 RotateTowards(Vector3 current, Vector3 target, float maxRadiansDelta, float maxMagnitudeDelta)
        {
            float length = current.magnitude, angle = Angle(current, target) * Mathf.Deg2Rad;
            length += Mathf.Clamp(target.magnitude - length, -maxMagnitudeDelta, maxMagnitudeDelta);
            Vector3 from = current.normalized, to = target.normalized;
            if (angle <= maxRadiansDelta) return to * length;
            double t = maxRadiansDelta / angle, sin = Math.Sin(angle);
            return (from * (float)(Math.Sin((1 - t) * angle) / sin) + to * (float)(Math.Sin(t * angle) / sin)) * length;
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180);
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        /// <summary>
        /// No time scale exists here, so time and unscaledTime always advance together.
        /// </summary>
        internal static void Advance(float delta) { deltaTime = delta; time += delta; unscaledTime += delta; }
    }

    public static class Random
    {
        static readonly System.Random source = new System.Random();
        /// <summary>
        /// NextDouble never returns 1, while Unity's value can be 1.0.
        /// </summary>
        public static float value { get { return (float)source.NextDouble(); } }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogError(object message) { Console.WriteLine("Error: " + message); }
    }

    /// <summary>Stand-in only: the player loop that Unity runs itself.</summary>
    public static class Engine
    {
        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> messages = new Dictionary<Type, Dictionary<string, MethodInfo>>();

        /// <summary>Advances the clocks, then sends Update to every live, active and enabled behaviour.</summary>
        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            foreach (var behaviour in Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Exclude))
                if (behaviour.isActiveAndEnabled) Send(behaviour, "Update");
        }

        /// <summary>Calls a message by name, as Unity does; what it throws is logged and the engine goes on.</summary>
        internal static void Send(Component target, string message)
        {
            var type = target.GetType();
            if (!messages.TryGetValue(type, out var methods)) messages[type] = methods = new Dictionary<string, MethodInfo>();
            if (!methods.TryGetValue(message, out var method))
            {
                for (var t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[message] = method;
            }
            try { method?.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }
    }
}
