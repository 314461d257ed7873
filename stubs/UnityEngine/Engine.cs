// Stand-in for the Unity player loop: the registry of live objects, the lifecycle messages, coroutines,
// delayed destroys, Instantiate's copying, and the frame driver StandIn.Engine.Step(dt) / Run(seconds)
// that advances Time and runs FixedUpdate, rigidbody motion, Update, coroutines, Animation components,
// LateUpdate and the destroys that are due.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public class YieldInstruction { }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }
}

namespace StandIn
{
    /// <summary>Every live GameObject, and the destroys waiting for their time.</summary>
    public static class World
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<(Object obj, float at)> pending = new List<(Object, float)>();

        internal static void Register(GameObject go) => objects.Add(go);

        public static IEnumerable<GameObject> All => objects.Where(o => o).ToList();

        public static IEnumerable<T> FindAll<T>() =>
            objects.ToList().Where(o => o && o.activeInHierarchy).SelectMany(o => o.components).Where(c => c.Alive && c is T).Cast<T>();

        /// <summary>Destroys every object and clears the clock, for a fresh world.</summary>
        public static void Clear()
        {
            foreach (var go in objects.ToList())
                if (go && go.transform.parent == null) DestroyNow(go);
            objects.Clear();
            pending.Clear();
            Scheduler.Clear();
            Time.time = 0f;
            Time.deltaTime = 0f;
            Time.frameCount = 0;
            Engine.fixedAccumulator = 0f;
        }

        internal static void ScheduleDestroy(Object obj, float delay) => pending.Add((obj, Time.time + delay));

        internal static void RunDestroys()
        {
            foreach (var (obj, at) in pending.ToList())
                if (at <= Time.time + 1e-6f)
                {
                    pending.Remove((obj, at));
                    if (obj) DestroyNow(obj);
                }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy) Lifecycle.ActiveChanged(go, false);
                foreach (var child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (var c in go.components.ToList())
                {
                    Lifecycle.Send(c, "OnDestroy");
                    c.destroyed = true;
                }
                go.transform.parentTransform?.children.Remove(go.transform);
                go.transform.parentTransform = null;
                go.destroyed = true;
                objects.Remove(go);
            }
            else if (obj is Component c)
            {
                if (c is Transform) throw new InvalidOperationException("A Transform cannot be destroyed on its own.");
                if (c is Behaviour b && b.live) Lifecycle.Disable(b);
                Lifecycle.Send(c, "OnDestroy");
                c.destroyed = true;
                c.gameObject?.components.Remove(c);
            }
            else obj.destroyed = true;
        }
    }

    /// <summary>Sends the messages Unity sends, found by name whatever their access.</summary>
    internal static class Lifecycle
    {
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type t, string message)
        {
            if (methods.TryGetValue((t, message), out var m)) return m;
            for (var type = t; type != null && m == null; type = type.BaseType)
                m = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                                   null, Type.EmptyTypes, null);
            return methods[(t, message)] = m;
        }

        internal static void Send(Component c, string message)
        {
            var m = Find(c.GetType(), message);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Engine.Report(c, message, e.InnerException); }
        }

        // A component whose object is active in its hierarchy: Awake once, then OnEnable.
        internal static void Wake(Component c)
        {
            if (c is not Behaviour b || !c.Alive) return;
            if (!b.awoken)
            {
                b.awoken = true;
                Send(c, "Awake");
            }
            if (b.enabled && !b.live && c.Alive && c.gameObject.activeInHierarchy) Enable(b);
        }

        internal static void Enable(Behaviour b)
        {
            if (b.live) return;
            b.live = true;
            Send(b, "OnEnable");
        }

        internal static void Disable(Behaviour b)
        {
            if (!b.live) return;
            b.live = false;
            Send(b, "OnDisable");
        }

        // Every object below go (go included) that is switched on or off with it.
        internal static void ActiveChanged(GameObject go, bool now)
        {
            var affected = new List<GameObject>();
            Gather(go, affected);
            foreach (var o in affected)
                foreach (var c in o.components.ToList())
                {
                    if (now) Wake(c);
                    else if (c is Behaviour b) Disable(b);
                }
        }

        static void Gather(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (var child in go.transform.children.ToList())
                if (child.gameObject.selfActive) Gather(child.gameObject, into);
        }
    }

    /// <summary>Coroutines: yield null (next frame), an AsyncOperation, a nested routine.</summary>
    internal static class Scheduler
    {
        static readonly List<Coroutine> running = new List<Coroutine>();

        internal static void Add(Coroutine co) => running.Add(co);
        internal static void Clear() => running.Clear();

        internal static void Tick()
        {
            foreach (var co in running.ToList())
            {
                // A disabled host drops its coroutines here. In Unity, disabling a MonoBehaviour
                // leaves its coroutines running, and only deactivating or destroying its
                // GameObject stops them.
                if (!co.host || !co.host.isActiveAndEnabled) { running.Remove(co); continue; }
                // Only an unfinished AsyncOperation holds a coroutine; any other yielded value
                // resumes it on the next frame. So a WaitForSeconds here waits one frame, not its
                // seconds as in Unity.
                if (co.waitingOn is AsyncOperation op && !op.isDone) continue;
                Advance(co);
                if (co.done) running.Remove(co);
            }
        }

        internal static void Advance(Coroutine co)
        {
            while (co.stack.Count > 0)
            {
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Engine.Report(co.host, "coroutine", e); co.done = true; return; }
                if (!more) { co.stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.waitingOn = y;
                return;
            }
            co.done = true;
        }
    }

    /// <summary>The frame driver.</summary>
    public static class Engine
    {
        internal static float fixedAccumulator;

        /// <summary>Exceptions thrown by scripts during a frame, as Unity would log them.</summary>
        public static readonly List<Exception> Errors = new List<Exception>();

        internal static void Report(Component c, string where, Exception e)
        {
            Errors.Add(e);
            Console.Error.WriteLine($"[StandIn] {e.GetType().Name} in {(c != null ? c.GetType().Name : "?")}.{where}: {e.Message}\n{e.StackTrace}");
        }

        static List<Behaviour> Live() =>
            World.objects.ToList().Where(o => o && o.activeInHierarchy)
                 .SelectMany(o => o.components.ToList()).OfType<Behaviour>().Where(b => b.Alive && b.enabled && b.awoken).ToList();

        static void SendAll(string message)
        {
            foreach (var b in Live())
                if (b && b.isActiveAndEnabled) Lifecycle.Send(b, message);
        }

        /// <summary>One frame of dt seconds.</summary>
        public static void Step(float dt = 1f / 60f)
        {
            Time.frameCount++;
            foreach (var b in Live())
                if (!b.started && b.isActiveAndEnabled) { b.started = true; Lifecycle.Send(b, "Start"); }

            fixedAccumulator += dt;
            // There is no cap on fixed steps: Step(1f) with fixedDeltaTime 0.02 runs 50
            // FixedUpdates. Unity clamps a long frame to Time.maximumDeltaTime (a third of a
            // second by default), which bounds the steps it catches up.
            while (fixedAccumulator >= Time.fixedDeltaTime - 1e-6f)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                // Time.time is not moved during these steps, so every FixedUpdate of a frame sees
                // the previous frame's time. Unity returns Time.fixedTime there, which grows by
                // fixedDeltaTime per step.
                Time.deltaTime = Time.fixedDeltaTime;
                SendAll("FixedUpdate");
                foreach (var rb in World.FindAll<Rigidbody>().ToList()) rb.Integrate(Time.fixedDeltaTime);
            }

            Time.time += dt;
            Time.deltaTime = dt;
            SendAll("Update");
            Scheduler.Tick();
            foreach (var a in World.FindAll<Animation>().ToList()) if (a.isActiveAndEnabled) a.Advance(dt);
            SendAll("LateUpdate");
            World.RunDestroys();
        }

        /// <summary>Frames of dt seconds until seconds have passed; stops early when until says so.</summary>
        public static void Run(float seconds, Func<bool> until = null, float dt = 1f / 60f)
        {
            int frames = (int)Math.Ceiling(seconds / dt - 1e-4);
            for (int i = 0; i < frames; i++)
            {
                Step(dt);
                if (until != null && until()) return;
            }
        }
    }

    internal sealed class SameObject : IEqualityComparer<object>
    {
        public new bool Equals(object a, object b) => ReferenceEquals(a, b);
        public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
    }

    /// <summary>Instantiate as Unity does it.</summary>
    internal static class Cloner
    {
        static readonly Assembly engine = typeof(Cloner).Assembly;

        internal static Object Instantiate(Object original, Transform parent, Vector3? position = null, Quaternion? rotation = null)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return CloneTree(go, parent, position, rotation);
            if (original is Component c)
            {
                CloneTree(c.gameObject, parent, position, rotation, out var map);
                return (Object)map[c];
            }
            // An asset such as a ScriptableObject: a new instance with its fields copied.
            var asset = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, asset, new Dictionary<object, object>(new SameObject()));
            asset.name = original.name + "(Clone)";
            return asset;
        }

        static GameObject CloneTree(GameObject original, Transform parent, Vector3? position, Quaternion? rotation) =>
            CloneTree(original, parent, position, rotation, out _);

        static GameObject CloneTree(GameObject original, Transform parent, Vector3? position, Quaternion? rotation, out Dictionary<object, object> map)
        {
            map = new Dictionary<object, object>(new SameObject());
            var root = Build(original, map);
            foreach (var pair in map.ToList())
                if (pair.Key is Component src && pair.Key is not Transform)
                    CopyFields(src, pair.Value, map);
            root.name = original.name + "(Clone)";
            // The copy stays asleep until it stands where it belongs.
            bool active = original.activeSelf;
            root.selfActive = false;
            root.transform.SetParent(parent, false);
            if (position.HasValue) root.transform.position = position.Value;
            if (rotation.HasValue) root.transform.rotation = rotation.Value;
            root.SetActive(active);
            return root;
        }

        static GameObject Build(GameObject src, Dictionary<object, object> map)
        {
            var copy = new GameObject(src.name) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            copy.selfActive = src.selfActive;
            map[src] = copy;
            map[src.transform] = copy.transform;
            copy.transform.localPosition = src.transform.localPosition;
            copy.transform.localRotation = src.transform.localRotation;
            copy.transform.localScale = src.transform.localScale;
            foreach (var c in src.components)
            {
                if (c is Transform || !c.Alive) continue;
                // Made anew, so the field initialisers run; the fields are copied afterwards.
                var made = (Component)Activator.CreateInstance(c.GetType(), true);
                made.owner = copy;
                copy.components.Add(made);
                map[c] = made;
            }
            foreach (var child in src.transform.children)
            {
                var childCopy = Build(child.gameObject, map);
                childCopy.transform.parentTransform = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }
            return copy;
        }

        // Engine and game types keep every field that is not [NonSerialized]; the mod's own scripts keep
        // their public and [SerializeField] fields of types Unity can serialise.
        static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            for (var t = src.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                bool ours = t.Assembly == engine;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized) continue;
                    if (!ours && (f.IsInitOnly || (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) || !Serializable(f.FieldType))) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), map));
                }
            }
        }

        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (t.IsValueType) return t.Namespace == "UnityEngine" || t.IsSerializable;
            return t.IsSerializable || t.Assembly == engine && !typeof(IDictionary).IsAssignableFrom(t);
        }

        static object CopyValue(object v, Dictionary<object, object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case string _: return v;
                // The copy gets a fresh empty event, so listeners saved on the original's
                // UnityEvent are lost. Unity copies the persistent listeners into the clone.
                case UnityEngine.Events.UnityEventBase ev: return Activator.CreateInstance(ev.GetType());
                case Array a:
                {
                    var copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) copy.SetValue(CopyValue(a.GetValue(i), map), i);
                    return copy;
                }
                case IList list when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                {
                    var copy = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var item in list) copy.Add(CopyValue(item, map));
                    return copy;
                }
            }
            var type = v.GetType();
            // A dictionary in a mod script's public or [SerializeField] field passes the
            // Serializable check and is handed over as the same instance, shared by original and
            // copy. Unity does not serialise dictionaries, so its clone keeps the value the
            // script's own initialiser gives.
            if (type.IsValueType || type.IsPrimitive || v is Delegate || v is IDictionary) return v;
            if (!type.IsSerializable && type.Assembly != engine) return v;
            var made = Activator.CreateInstance(type, true);
            CopyFields(v, made, map);
            return made;
        }
    }
}
