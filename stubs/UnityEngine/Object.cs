// Stand-in for Unity's object model (UnityEngine.CoreModule): Object, Component, Behaviour, MonoBehaviour, ScriptableObject, GameObject.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        static int nextId;
        int id;
        string objName = "";
        internal bool destroyed;

        public Object() { id = ++nextId; Live.Add(this); }

        public virtual string name { get => objName; set => objName = value; }
        public override string ToString() => $"{name} ({GetType().FullName})";

        static bool Dead(Object? o) => o is null || o.destroyed;
        public static implicit operator bool(Object? exists) => !Dead(exists);
        public static bool operator ==(Object? x, Object? y)
        {
            if (x is null || y is null) return Dead(x) && Dead(y);
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object? x, Object? y) => !(x == y);
        public override bool Equals(object? other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => id;

        /// <summary>
        /// Destruction happens at once, with OnDisable and OnDestroy sent before this returns,
        /// unlike Unity, which delays Destroy until after the current update loop.
        /// </summary>
        public static void Destroy(Object obj) => Runtime.DestroyNow(obj);
        public static void Destroy(Object obj, float t) => Runtime.DestroyLater(obj, t);

        public static T Instantiate<T>(T original) where T : Object => (T)Runtime.Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Runtime.Clone(original, parent);
        /// <summary>
        /// worldPositionStays is ignored here, unlike Unity, which uses it to choose whether the
        /// clone keeps its world position or its local one under the new parent.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Runtime.Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform? parent) where T : Object
        {
            var clone = (T)Runtime.Clone(original, parent);
            var t = (clone as GameObject)?.transform ?? (clone as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return clone;
        }
        public static Object Instantiate(Object original) => Runtime.Clone(original, null);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        /// <summary>
        /// The sortMode argument is ignored, and results come in the order of the Live list, unlike
        /// Unity, which sorts by instance ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            Live.OfType<T>().Where(o => !o.destroyed && (findObjectsInactive == FindObjectsInactive.Include || Runtime.InScene(o))).ToArray();

        internal Object ShallowCopy()
        {
            var copy = (Object)MemberwiseClone();
            copy.id = ++nextId;
            copy.destroyed = false;
            Live.Add(copy);
            return copy;
        }
    }

    public class Component : Object
    {
        [ThreadStatic] internal static GameObject? Attaching;
        internal GameObject go;

        public Component() { go = Attaching!; }

        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }
        public string tag { get => go.tag; set => go.tag = value; }

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public Component GetComponent(string type) => go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (this is MonoBehaviour mb && go != null && go.activeInHierarchy && mb.awoken)
                    Runtime.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => on && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true)!;
            Runtime.Send(so, "Awake");
            Runtime.Send(so, "OnEnable");
            return so;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfFlag = true;
        public Transform transform { get; internal set; }
        /// <summary>
        /// Any string is accepted here, unlike Unity, which throws when the tag is not defined in
        /// the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        internal GameObject(string name, bool bare) { this.name = name; transform = null!; }
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { transform = (Transform)AddComponent(typeof(Transform)); }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        public GameObject gameObject => this;
        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy => activeSelfFlag && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfFlag == value) return;
            bool parentActive = transform.parent == null || transform.parent.gameObject.activeInHierarchy;
            if (!value && parentActive) Runtime.Propagate(this, false);
            activeSelfFlag = value;
            if (value && parentActive) Runtime.Propagate(this, true);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType) && transform != null)
                return componentType == typeof(RectTransform) && !(transform is RectTransform) ? Runtime.MakeRect(this) : transform;
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            var prev = Component.Attaching;
            Component.Attaching = this;
            Component c;
            try { c = (Component)Activator.CreateInstance(componentType, true)!; }
            catch (TargetInvocationException e) when (e.InnerException != null) { throw e.InnerException; }
            finally { Component.Attaching = prev; }
            c.go = this;
            components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy) Runtime.Wake(mb);
            return c;
        }

        IEnumerable<Component> Alive => components.Where(c => !c.destroyed);
        public T GetComponent<T>() { foreach (var c in Alive) if (c is T t) return t; return default!; }
        public Component GetComponent(Type type) => Alive.FirstOrDefault(type.IsInstanceOfType)!;
        public Component GetComponent(string type) => Alive.FirstOrDefault(c => c.GetType().Name == type || c.GetType().FullName == type)!;
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => Alive.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault()!;
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.Alive.OfType<T>());
            foreach (var child in go.transform.children.ToArray()) Collect(child.gameObject, includeInactive, found);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject.Alive) if (c is T found) return found;
            return default!;
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().Where(o => !o.destroyed).ToArray();
    }
}
