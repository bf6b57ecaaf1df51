// Stand-in for Unity's player loop (UnityEngine.CoreModule): script messages, destruction, cloning and the StandIn frame runner.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Not Unity API: drives the stand-in game.</summary>
    public static class StandIn
    {
        public static void Frame(float deltaTime = 0.02f)
        {
            Time.Advance(deltaTime);
            var scripts = Object.Live.OfType<MonoBehaviour>().ToArray();
            foreach (var mb in scripts)
                if (Runtime.Running(mb) && !mb.started) { mb.started = true; Runtime.Send(mb, "Start"); }
            // FixedUpdate runs exactly once per frame here, unlike Unity, which runs it zero or
            // more times per frame at its own fixed timestep.
            foreach (var message in new[] { "FixedUpdate", "Update", "LateUpdate" })
                foreach (var mb in scripts)
                    if (Runtime.Running(mb) && mb.started) Runtime.Send(mb, message);
            Runtime.DestroyDue();
            Input.EndFrame();
        }
    }

    internal static class Runtime
    {
        static readonly Dictionary<(Type, string), MethodInfo?> Messages = new Dictionary<(Type, string), MethodInfo?>();
        static readonly List<(Object obj, float due)> Pending = new List<(Object, float)>();

        internal static bool Running(MonoBehaviour mb) => !mb.destroyed && mb.awoken && mb.enabled && mb.gameObject.activeInHierarchy;

        internal static bool InScene(Object o) => o switch
        {
            GameObject g => g.activeInHierarchy,
            Behaviour b => b.isActiveAndEnabled,
            Component c => c.gameObject.activeInHierarchy,
            _ => true,
        };

        internal static void Send(Object target, string message)
        {
            var type = target.GetType();
            if (!Messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; method == null && t != null && t != typeof(Object); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static void Wake(MonoBehaviour mb)
        {
            if (!mb.awoken) { mb.awoken = true; Send(mb, "Awake"); }
            if (mb.enabled && !mb.destroyed) Send(mb, "OnEnable");
        }

        // Called for a GameObject whose activeInHierarchy flips; walks the subtree of self-active objects.
        internal static void Propagate(GameObject go, bool on)
        {
            if (!go.activeSelf) return;
            foreach (var mb in go.components.OfType<MonoBehaviour>().ToArray())
            {
                if (mb.destroyed) continue;
                if (on) Wake(mb);
                else if (mb.awoken && mb.enabled) Send(mb, "OnDisable");
            }
            foreach (var child in go.transform.children.ToArray()) Propagate(child.gameObject, on);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                bool active = go.activeInHierarchy;
                foreach (var c in go.components.ToArray())
                {
                    if (c is MonoBehaviour mb && mb.awoken && !mb.destroyed)
                    {
                        if (active && mb.enabled) Send(mb, "OnDisable");
                        Send(mb, "OnDestroy");
                    }
                    Gone(c);
                }
                go.components.Clear();
                go.transform.parentT?.children.Remove(go.transform);
                go.transform.parentT = null;
            }
            else if (obj is Transform t) { DestroyNow(t.gameObject); return; }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour mb && mb.awoken)
                {
                    if (mb.isActiveAndEnabled) Send(mb, "OnDisable");
                    Send(mb, "OnDestroy");
                }
                c.gameObject?.components.Remove(c);
            }
            else if (obj is ScriptableObject) Send(obj, "OnDestroy");
            // A ScriptableObject gets only OnDestroy from the branch above and no OnDisable first,
            // unlike Unity, which sends OnDisable before OnDestroy when one is destroyed.
            Gone(obj);
        }

        static void Gone(Object obj)
        {
            obj.destroyed = true;
            Object.Live.Remove(obj);
        }

        internal static void DestroyLater(Object obj, float t) => Pending.Add((obj, Time.time + t));

        internal static void DestroyDue()
        {
            foreach (var p in Pending.ToArray())
                if (p.due <= Time.time) { Pending.Remove(p); DestroyNow(p.obj); }
        }

        internal static RectTransform MakeRect(GameObject go)
        {
            var old = go.transform;
            var prev = Component.Attaching;
            Component.Attaching = go;
            var rt = new RectTransform();
            Component.Attaching = prev;
            rt.parentT = old.parentT;
            if (old.parentT != null) old.parentT.children[old.parentT.children.IndexOf(old)] = rt;
            rt.children = old.children;
            foreach (var c in rt.children) c.parentT = rt;
            rt.rotation = old.rotation;
            go.components[go.components.IndexOf(old)] = rt;
            go.transform = rt;
            Gone(old);
            return rt;
        }

        internal static Object Clone(Object original, Transform? parent)
        {
            GameObject? srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
                return original.ShallowCopy();
            var map = new Dictionary<Object, Object>();
            var root = CloneTree(srcGo, map);
            foreach (var pair in map)
                if (pair.Value is Component comp) Remap(comp, map);
            root.name = srcGo.name + "(Clone)";
            if (parent is not null && !parent.destroyed) { root.transform.parentT = parent; parent.children.Add(root.transform); }
            if (root.activeInHierarchy) Propagate(root, true);
            return map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, true) { tag = src.tag, activeSelfFlag = src.activeSelf };
            map[src] = go;
            foreach (var c in src.components)
            {
                // ShallowCopy copies every field, private and [NonSerialized] ones included, so
                // the clone keeps runtime values that Unity's Instantiate, which copies only
                // serialized data, would leave at their field initializers.
                var copy = (Component)c.ShallowCopy();
                copy.go = go;
                if (copy is MonoBehaviour mb) { mb.awoken = false; mb.started = false; }
                if (copy is Transform t)
                {
                    t.children = new List<Transform>();
                    t.parentT = null;
                    go.transform = t;
                }
                go.components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in src.transform.children)
            {
                var cgo = CloneTree(child.gameObject, map);
                cgo.transform.parentT = go.transform;
                go.transform.children.Add(cgo.transform);
            }
            return go;
        }

        // Like Unity's serialization: references into the cloned tree point at the clones, serialized
        // (public or [SerializeField]) lists, arrays and [Serializable] data are copied, runtime event listeners are not.
        static void Remap(object target, Dictionary<Object, Object> map, int depth = 0)
        {
            for (var t = target.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(target);
                    if (v == null || f.IsDefined(typeof(NonSerializedAttribute))) continue;
                    // A UnityEvent field gets a new empty instance, so listeners set up in the
                    // Inspector are lost as well, unlike Unity, whose clones keep those persistent
                    // listeners.
                    if (v is Object o) { if (map.TryGetValue(o, out var mapped)) f.SetValue(target, mapped); }
                    else if (v is UnityEngine.Events.UnityEventBase) f.SetValue(target, Activator.CreateInstance(v.GetType(), true));
                    else if (f.IsPublic || f.IsDefined(typeof(SerializeField)))
                    {
                        var copy = CopyValue(v, map, depth);
                        if (!ReferenceEquals(copy, v)) f.SetValue(target, copy);
                    }
                }
        }

        static object? CopyValue(object? v, Dictionary<Object, Object> map, int depth)
        {
            if (v is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            if (v == null || depth > 10) return v;
            var type = v.GetType();
            if (v is Array array)
            {
                var copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(copy.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (System.Collections.IList)Activator.CreateInstance(type)!;
                foreach (var item in (System.Collections.IList)v) list.Add(CopyValue(item, map, depth + 1));
                return list;
            }
            if (type.IsClass && !type.IsGenericType && type.IsDefined(typeof(SerializableAttribute), false) && !(type.Namespace ?? "").StartsWith("System"))
            {
                var copy = MemberwiseCopy.Invoke(v, null)!;
                Remap(copy, map, depth + 1);
                return copy;
            }
            return v;
        }

        static readonly MethodInfo MemberwiseCopy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)!;
    }

    public class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; } = 0.02f;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt;
            // Every frame overwrites fixedDeltaTime with the frame's delta, so a value set through
            // the property lasts only until the next Frame call, unlike Unity, where it stays as
            // set.
            fixedDeltaTime = deltaTime;
            time += deltaTime;
            frameCount++;
        }
    }

    public class Input
    {
        static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> Up = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => Held.Contains(key) || Down.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Up.Contains(key);

        /// <summary>Not Unity API: the key goes down for the next frame.</summary>
        public static void SimulateKeyDown(KeyCode key) => Down.Add(key);

        /// <summary>Not Unity API: holds or releases a key; a release shows in GetKeyUp during the next frame.</summary>
        public static void SimulateKey(KeyCode key, bool held)
        {
            if (held && Held.Add(key)) Down.Add(key);
            else if (!held && Held.Remove(key)) Up.Add(key);
        }

        internal static void EndFrame() { Down.Clear(); Up.Clear(); }
    }

    public static class Debug
    {
        /// <summary>
        /// Writes to standard output with an "Exception: " prefix, not to the Unity console and
        /// log.
        /// </summary>
        public static void LogException(Exception exception) => System.Console.WriteLine("Exception: " + exception);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }
}
