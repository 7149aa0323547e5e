// Stand-in for the Unity engine, which can't be had here: objects with Unity's null rule,
// GameObjects with components and children, MonoBehaviour Awake, Start and Update, coroutines,
// a frame loop that moves Time, scenes that unload, and the math types the plug-in uses. It draws
// nothing and simulates no physics.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        private static int nextId;
        private int id = ++nextId;
        private string objectName;
        internal bool destroyed;

        public HideFlags hideFlags;

        public virtual string name { get => objectName; set => objectName = value; }

        public int GetInstanceID() => id;

        internal void Renumber() => id = ++nextId;

        // Unity's null rule: a destroyed object equals null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        public override int GetHashCode() => id;

        /// <summary>
        /// Unity's ToString adds the type in parentheses after the name, while this gives the name
        /// alone.
        /// </summary>
        public override string ToString() => name;

        // As in Unity, the object goes at the end of the frame.
        public static void Destroy(Object obj)
        {
            if (obj != null && !Frames.destroyQueue.Contains(obj)) Frames.destroyQueue.Add(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) { c.destroyed = true; c.gameObject.components.Remove(c); }
            else obj.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // Unity keeps only root objects and warns for any other, but here a child marks its
            // whole root as kept.
            if (go != null) go.transform.root.gameObject.persistent = true;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            GameObject copy = source.Clone(null);
            // A copy of a registered prefab always comes out active, since MakeAsset deactivates
            // every prefab. Unity gives the copy the prefab's own active state.
            if (source.asset) copy.activeSelf = true;
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.Awaken();
            return original is GameObject ? copy as T : copy.GetComponent(original.GetType()) as T;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            GameObject.all.ToList()
                .Where(g => g != null && (findObjectsInactive == FindObjectsInactive.Include || g.activeInHierarchy))
                .SelectMany(g => g.components.OfType<T>()).ToArray();

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool persistent, asset;

        public GameObject(string name = "New Game Object", params Type[] components)
        {
            this.name = name;
            Type transformType = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            transform = (Transform)AddComponent(transformType);
            foreach (Type t in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(t);
            all.Add(this);
        }

        public Transform transform { get; private set; }

        public bool activeSelf { get; internal set; } = true;

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject gameObject => this;

        public void SetActive(bool value)
        {
            // Only Awake runs on activation here, whereas Unity also calls OnEnable and OnDisable
            // when the active state changes.
            activeSelf = value;
            if (value) Awaken();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.RunAwake();
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            return components.OfType<T>()
                .Concat(transform.children.ToList().SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }

        // A prefab: kept out of the scene, inactive, and copied by Instantiate.
        internal void MakeAsset()
        {
            asset = persistent = true;
            activeSelf = false;
            all.Remove(this);
        }

        internal void Awaken()
        {
            if (!activeInHierarchy) return;
            foreach (MonoBehaviour mb in components.OfType<MonoBehaviour>().ToList()) mb.RunAwake();
            foreach (Transform child in transform.children.ToList()) child.gameObject.Awaken();
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.children.ToList()) child.gameObject.DestroyTree();
            // Components are marked destroyed without OnDestroy being called, whereas Unity calls
            // it on each MonoBehaviour that woke.
            foreach (Component c in components) c.destroyed = true;
            destroyed = true;
            all.Remove(this);
            transform.parent?.children.Remove(transform);
        }

        // A plain copy: each component's fields are copied as they are, children are copied too.
        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(parent == null ? name + "(Clone)" : name);
            copy.components.Clear();
            foreach (Component c in components)
            {
                // MemberwiseClone shares lists, arrays and references to other objects of the
                // copied tree with the original. Unity copies serialized fields anew, points
                // references inside the tree at the copies, and leaves non-serialized fields at
                // their defaults.
                Component cc = c.Copy();
                cc.gameObject = copy;
                cc.awakeDone = cc.startDone = false;
                copy.components.Add(cc);
            }
            copy.transform = (Transform)copy.components.First(c => c is Transform);
            copy.transform.children = new List<Transform>();
            copy.transform.parentTransform = null;
            copy.activeSelf = activeSelf;
            foreach (Transform child in transform.children) child.gameObject.Clone(copy.transform).transform.SetParent(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        internal bool awakeDone, startDone;

        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        // A copy is a new object, with an id of its own.
        internal Component Copy()
        {
            var copy = (Component)MemberwiseClone();
            copy.Renumber();
            return copy;
        }
    }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal List<Transform> children = new List<Transform>();

        /// <summary>
        /// This is a plain field, so moving a parent leaves its children's positions as they were.
        /// In Unity, position is in world space and follows the parent.
        /// </summary>
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value); }

        public Transform root => parentTransform == null ? this : parentTransform.root;

        public void SetParent(Transform newParent)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
        public Vector2 anchoredPosition;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal float resumeAt;
        internal bool done;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Unity refuses to start a coroutine on an inactive object and logs an error, but here
            // it starts anyway.
            var co = new Coroutine { owner = this, routine = routine };
            Frames.coroutines.Add(co);
            Frames.Resume(co);
            return co;
        }

        internal void RunAwake()
        {
            if (awakeDone) return;
            awakeDone = true;
            Frames.Call(this, "Awake");
        }

        internal void RunStart()
        {
            if (startDone) return;
            startDone = true;
            Frames.Call(this, "Start");
        }
    }

    // Stand-in for Unity's player loop: each frame moves Time on, runs Start and Update on every
    // active MonoBehaviour and resumes the coroutines that are due. The host program drives it.
    public static class Frames
    {
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> destroyQueue = new List<Object>();

        public static int Count { get; private set; }

        public static void Step(float deltaTime = 0.1f)
        {
            Count++;
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            List<MonoBehaviour> live = GameObject.all.ToList().Where(g => g != null && g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();
            foreach (MonoBehaviour mb in live) if (mb != null && mb.enabled) mb.RunStart();
            foreach (MonoBehaviour mb in live) if (mb != null && mb.enabled && mb.gameObject.activeInHierarchy) Call(mb, "Update");
            foreach (Coroutine co in coroutines.ToList()) if (!co.done && Time.time >= co.resumeAt) Resume(co);
            coroutines.RemoveAll(c => c.done);
            EndOfFrame();
        }

        // Objects destroyed during the frame go now.
        public static void EndOfFrame()
        {
            foreach (Object o in destroyQueue.ToList()) Object.DestroyNow(o);
            destroyQueue.Clear();
        }

        // Runs frames until the given time has passed.
        public static void Run(float seconds, float deltaTime = 0.1f)
        {
            float until = Time.time + seconds - deltaTime / 2f;
            while (Time.time < until) Step(deltaTime);
        }

        // What loading a new scene does to the old one: every object not kept by
        // DontDestroyOnLoad is destroyed.
        public static void UnloadScene()
        {
            foreach (GameObject go in GameObject.all.ToList()) if (!go.persistent && go.transform.parent == null) Object.DestroyNow(go);
        }

        internal static void Resume(Coroutine co)
        {
            // Only destroying the owner ends a coroutine here, whereas Unity also stops coroutines
            // when their object is deactivated.
            if (co.owner == null) { co.done = true; return; }
            if (!co.routine.MoveNext()) { co.done = true; return; }
            // Anything yielded other than WaitForSeconds, including another coroutine, waits just
            // until the next frame. Unity waits for a yielded coroutine to finish.
            co.resumeAt = co.routine.Current is WaitForSeconds w ? Time.time + w.seconds : Time.time + 1e-4f;
        }

        internal static void Call(MonoBehaviour mb, string method)
        {
            for (Type t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(mb, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                return;
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogException(Exception exception) => Console.WriteLine("[Error  : Unity] " + exception);
    }

    public static class Random
    {
        private static System.Random rng = new System.Random();

        public static void InitState(int seed) { rng = new System.Random(seed); }

        /// <summary>
        /// NextDouble never reaches 1, while Unity's value can be 1.0.
        /// </summary>
        public static float value => (float)rng.NextDouble();

        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : rng.Next(minInclusive, maxExclusive);

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)rng.NextDouble() * (maxInclusive - minInclusive);
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Abs(float f) => Math.Abs(f);
        // Unity rounds halves to the even number, as Math.Round does.
        public static float Round(float f) => (float)Math.Round(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Ceil(float f) => (float)Math.Ceiling(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static bool Approximately(float a, float b) =>
            Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1E-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() << 2 ^ z.GetHashCode() >> 2;
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1f, 1f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
    }

    public enum WrapMode { Default = 0, Once = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

    public struct Keyframe
    {
        /// <summary>
        /// Evaluate in this stub ignores both tangents, which in Unity shape the curve between
        /// keys.
        /// </summary>
        public float time, value, inTangent, outTangent;

        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0f; }
    }

    public class AnimationCurve
    {
        private Keyframe[] curveKeys;

        public AnimationCurve(params Keyframe[] keys) { curveKeys = keys.OrderBy(k => k.time).ToArray(); }

        // A copy, as Unity's is.
        public Keyframe[] keys { get => (Keyframe[])curveKeys.Clone(); set => curveKeys = (Keyframe[])value.Clone(); }

        /// <summary>
        /// Nothing here reads the wrap modes. In Unity, Loop and PingPong repeat the curve outside
        /// its keys.
        /// </summary>
        public WrapMode preWrapMode, postWrapMode;

        // Straight lines between keys, held flat past either end.
        public float Evaluate(float time)
        {
            if (curveKeys.Length == 0) return 0f;
            if (time <= curveKeys[0].time) return curveKeys[0].value;
            for (int i = 1; i < curveKeys.Length; i++)
            {
                Keyframe a = curveKeys[i - 1], b = curveKeys[i];
                if (time <= b.time) return a.value + (b.value - a.value) * (time - a.time) / (b.time - a.time);
            }
            return curveKeys[curveKeys.Length - 1].value;
        }
    }

    public class Texture : Object { }

    public class Collision
    {
        public GameObject gameObject;
    }
}

namespace UnityEngine.UI
{
    // Stand-in for Unity's UI image that shows a texture.
    public class RawImage : Behaviour
    {
        public Texture texture;
        public Color color = Color.white;
    }
}
