// Stand-in for the Unity engine: objects, components, behaviours, coroutines and the frame loop.
// Engine holds the host-facing calls (scene builders, frames, keys, scroll) that Player and the tests use.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, frames run only when the host calls RunFrame, each a fixed 1/60 s, and one
    /// frame runs Start, Update, coroutines, Invoke, Destroy and queued async continuations in that
    /// order on one thread.
    /// </summary>
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; } = "";

        static bool IsNull(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o is null && destroyed;
        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object obj, float t = 0f) => Engine.ScheduleDestroy(obj, t);

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = original.Copy(null);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            Engine.objects.Add(this);
            Attach(new Transform());
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes: no OnEnable or OnDisable is called, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());

        internal Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (c is Behaviour b)
            {
                Engine.behaviours.Add(b);
                // Awake runs as soon as a behaviour is attached, even on an inactive object; Unity
                // waits until the object is first active.
                Engine.Call(b, "Awake");
            }
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public static GameObject Find(string name) =>
            Engine.objects.FirstOrDefault(o => !o.destroyed && o.name == name && o.activeInHierarchy);

        // Instantiate: the object and each component copied memberwise and rebound to the copy, children too.
        internal GameObject Copy(Transform parent)
        {
            // The copy keeps the original's name, where Unity appends "(Clone)"; components are
            // shallow copies, so a field that points at another object of the copied hierarchy
            // still points at the original, where Unity redirects it to the copy.
            var copy = new GameObject(name) { active = active };
            copy.components.Clear();
            foreach (var c in components)
            {
                var cc = c.Clone();
                if (cc is Transform t) t.children = new List<Transform>();
                if (cc is Behaviour b) b.started = false;
                copy.Attach(cc);
            }
            copy.transform.SetParent(parent);
            foreach (var child in transform.children.ToList()) child.gameObject.Copy(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject?.name ?? ""; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        internal Component Clone() => (Component)MemberwiseClone();
    }

    public class Transform : Component
    {
        /// <summary>
        /// Positions are world positions only: moving or rotating a parent leaves its children
        /// where they were, unlike Unity.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Transform parent { get; private set; }
        internal List<Transform> children = new List<Transform>();

        public void SetParent(Transform p)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }

        /// <summary>
        /// The vector is added as it stands; Unity's default Translate moves along the object's own
        /// rotated axes.
        /// </summary>
        public void Translate(Vector3 v) => position += v;

        /// <summary>
        /// Only a direct child's exact name is matched, so a path such as "a/b", which Unity
        /// follows, finds nothing here.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => !c.gameObject.destroyed && c.gameObject.name == n);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        internal bool started;
        public bool isActiveAndEnabled => enabled && !destroyed && gameObject != null && !gameObject.destroyed && gameObject.activeInHierarchy;
    }

    public class YieldInstruction { }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone => true;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal Func<bool> ready;
        internal int lastFrame;
        internal bool done;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { owner = this, root = routine };
            c.stack.Push(routine);
            Engine.coroutines.Add(c);
            Engine.Step(c);
            return c;
        }

        public Coroutine StartCoroutine(string methodName) =>
            StartCoroutine((IEnumerator)Engine.Method(GetType(), methodName).Invoke(this, null));

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.done = true;
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var c in Engine.coroutines.Where(c => c.owner == this && ReferenceEquals(c.root, routine))) c.done = true;
        }

        public void Invoke(string methodName, float time) =>
            Engine.invokes.Add((this, methodName, Engine.now + time));
    }

    /// <summary>The loop that Unity runs, and the calls its host makes: scenes, frames and input.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Behaviour> behaviours = new List<Behaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<(MonoBehaviour owner, string method, double at)> invokes = new List<(MonoBehaviour, string, double)>();
        static readonly List<(Object obj, double at)> destroys = new List<(Object, double)>();
        static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        static readonly FrameContext context = new FrameContext();
        internal static string pendingScene;
        internal static double now;
        static DateTime wallStart = DateTime.UtcNow;
        static int wallFrames;

        /// <summary>Paces frames to real time (Player); off in tests.</summary>
        public static bool RealTime { get; set; }
        public static string SceneName { get; private set; } = "";
        public static int Frame { get; private set; }

        public static void RegisterScene(string name, Action build) => builders[name] = build;
        public static IEnumerable<GameObject> Objects => objects.Where(o => !o.destroyed).ToList();

        /// <summary>Destroys every object of the scene and builds the named one at once.</summary>
        public static void LoadScene(string name)
        {
            foreach (var o in objects) DestroyNow(o);
            objects.Clear();
            behaviours.Clear();
            coroutines.Clear();
            invokes.Clear();
            destroys.Clear();
            pendingScene = null;
            SceneName = name;
            SynchronizationContext.SetSynchronizationContext(context);
            builders[name]();
        }

        public static void PressKey(KeyCode key) => Input.Queue(key, true, true);
        public static void HoldKey(KeyCode key) => Input.Queue(key, true, false);
        public static void ReleaseKey(KeyCode key) => Input.Queue(key, false, false);
        public static void Scroll(float amount) => Input.pendingScroll += amount;

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++) RunFrame();
        }

        public static void RunSeconds(double seconds) => RunFrames((int)Math.Round(seconds / Time.deltaTime));

        public static void RunFrame()
        {
            SynchronizationContext.SetSynchronizationContext(context);
            Frame++;
            now = Frame * (double)Time.deltaTime;
            Time.time = (float)now;
            AudioSettings.dspTime += Time.deltaTime;
            Input.BeginFrame();

            var list = behaviours.ToList();
            foreach (var b in list.Where(b => b.isActiveAndEnabled && !b.started))
            {
                b.started = true;
                Call(b, "Start");
            }
            foreach (var b in list.Where(b => b.isActiveAndEnabled && b.started)) Call(b, "Update");

            foreach (var c in coroutines.ToList())
            {
                if (c.done || c.owner == null || !c.owner.gameObject.activeInHierarchy) { c.done = true; continue; }
                if (c.lastFrame == Frame) continue;
                if (c.ready == null || c.ready()) Step(c);
            }
            coroutines.RemoveAll(c => c.done);

            foreach (var inv in invokes.Where(i => i.at <= now + 1e-9).ToList())
            {
                invokes.Remove(inv);
                if (inv.owner != null) Call(inv.owner, inv.method);
            }
            foreach (var d in destroys.Where(d => d.at <= now + 1e-9).ToList())
            {
                destroys.Remove(d);
                DestroyNow(d.obj);
            }
            objects.RemoveAll(o => o.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
            context.Pump();

            if (pendingScene != null)
            {
                if (builders.ContainsKey(pendingScene)) LoadScene(pendingScene);
                pendingScene = null;
            }
            if (RealTime)
            {
                wallFrames++;
                var due = wallStart.AddSeconds(wallFrames * (double)Time.deltaTime) - DateTime.UtcNow;
                if (due > TimeSpan.Zero) Thread.Sleep(due);
                else if (due < TimeSpan.FromSeconds(-1)) { wallStart = DateTime.UtcNow; wallFrames = 0; }
            }
        }

        internal static void RequestScene(string name)
        {
            if (builders.ContainsKey(name)) pendingScene = name;
            else Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
        }

        internal static void ScheduleDestroy(Object obj, float t)
        {
            if (obj != null) destroys.Add((obj, now + t));
        }

        static void DestroyNow(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (var c in go.components) c.destroyed = true;
                go.transform.SetParent(null);
            }
            // No OnDestroy or OnDisable is called, unlike Unity; a component destroyed on its own
            // also stays in its object's list, so GetComponent can still return it, comparing
            // equal to null, where Unity removes it.
            obj.destroyed = true;
        }

        internal static MethodInfo Method(Type type, string name)
        {
            for (; type != null; type = type.BaseType)
            {
                var m = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        internal static void Call(Behaviour b, string name)
        {
            try
            {
                var result = Method(b.GetType(), name)?.Invoke(b, null);
                if (result is IEnumerator e && b is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }

        internal static void Step(Coroutine c)
        {
            c.lastFrame = Frame;
            c.ready = null;
            while (!c.done)
            {
                var top = c.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                    c.done = true;
                    return;
                }
                if (!moved)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) c.done = true;
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested:
                        c.stack.Push(nested);
                        continue;
                    case WaitForSeconds w:
                        double until = now + w.seconds - 1e-9;
                        c.ready = () => now >= until;
                        return;
                    case Coroutine other:
                        c.ready = () => other.done;
                        return;
                    case AsyncOperation op:
                        c.ready = () => op.isDone;
                        return;
                    default:
                        return;
                }
            }
        }

        // Continuations of async methods run on the loop, as in Unity.
        sealed class FrameContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state) => d(state);

            public void Pump()
            {
                int n = queue.Count;
                while (n-- > 0 && queue.TryDequeue(out var item))
                {
                    try { item.Item1(item.Item2); }
                    catch (Exception e) { Debug.LogError(e); }
                }
            }
        }
    }
}
