/*
 * Stand-in for the Unity engine (UnityEngine): objects, game objects, components and their life
 * cycle. Plain managed code, no rendering; driven by StandIns.Engine's frame loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using StandIns;

namespace UnityEngine
{
    public enum HideFlags { DontUnloadUnusedAsset = 32, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = --_nextId;
        internal bool destroyed;
        private string _name = "";

        public string name { get => this is Component c && c.gameObject is not null ? c.gameObject.name : _name; set { if (this is Component c && c.gameObject is not null) c.gameObject.name = value; else _name = value ?? ""; } }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        /// <summary>
        /// Prints the short type name, as in "Cube (GameObject)", while Unity prints the full name,
        /// as in "Cube (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj) { if (obj) Engine.QueueDestroy(obj); }
        public static void DestroyImmediate(Object obj) { if (obj) Engine.DestroyNow(obj); }
        public static void DontDestroyOnLoad(Object obj)
        {
            GameObject go = obj as GameObject ?? (obj as Component)?.gameObject;
            if (go) go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Cloner.Clone(original, parent);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in Engine.AllGameObjects())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T t) found.Add(t);
                foreach (Component c in go.components) if (c is T ct && c) found.Add(ct);
            }
            return found.ToArray();
        }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            return so;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool dontDestroyOnLoad;
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Array.Empty<Type>()) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            AddComponentInternal(typeof(Transform), false);
            Engine.Register(this);
            foreach (Type t in components) AddComponent(t);
        }

        internal GameObject(string name, bool active, Type transformType)
        {
            this.name = name;
            _activeSelf = active;
            AddComponentInternal(transformType, false);
            Engine.Register(this);
        }

        public Transform transform => (Transform)components[0];
        /// <summary>
        /// Any number is kept here, while Unity accepts only layers 0 to 31 and logs an error for
        /// others.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, while Unity throws when the tag is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value || destroyed) return;
            bool before = activeInHierarchy;
            List<GameObject> subtree = Subtree().Where(g => g.activeInHierarchy).ToList();
            _activeSelf = value;
            if (!before && activeInHierarchy) Lifecycle.Activate(this);
            else if (before && !activeInHierarchy)
                foreach (GameObject g in subtree) Lifecycle.Deactivate(g);
        }

        internal IEnumerable<GameObject> Subtree()
        {
            yield return this;
            foreach (Transform child in transform.children.ToArray())
                foreach (GameObject g in child.gameObject.Subtree()) yield return g;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && transform is not RectTransform) ReplaceTransform();
                return transform;
            }
            return AddComponentInternal(type, true);
        }

        private Component AddComponentInternal(Type type, bool runLifecycle)
        {
            Component c = Lifecycle.Create(type, this);
            components.Add(c);
            if (runLifecycle && activeInHierarchy) Lifecycle.Wake(c);
            return c;
        }

        private void ReplaceTransform()
        {
            Transform old = transform;
            var rt = (RectTransform)Lifecycle.Create(typeof(RectTransform), this);
            rt.CopyFrom(old);
            components[0] = rt;
            old.destroyed = true;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.Where(c => c).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Subtree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    T c = t.gameObject.GetComponent<T>();
                    if (c != null) return c;
                }
            return default;
        }
    }

    public class Component : Object
    {
        [ThreadStatic] internal static GameObject pendingOwner;
        private GameObject _gameObject;

        protected Component() { _gameObject = pendingOwner; }

        public GameObject gameObject { get => _gameObject; internal set => _gameObject = value; }
        public Transform transform => _gameObject?.transform;
        /// <summary>
        /// Plain string comparison here: a tag that is not defined simply gives false, while Unity
        /// also logs an error for it.
        /// </summary>
        public bool CompareTag(string t) => gameObject.tag == t;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && gameObject != null && gameObject.activeInHierarchy && mb.awoken)
                    Lifecycle.Call(mb, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal readonly MonoBehaviour owner;
        internal object waitFor;
        internal float resumeAt;
        internal bool done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>
        /// Starts even when the object is inactive, while Unity refuses then, logging an error and
        /// returning null.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            coroutines.Add(co);
            Coroutines.Advance(co);
            return co;
        }
        public void StopAllCoroutines() { foreach (Coroutine co in coroutines) co.done = true; coroutines.Clear(); }
    }

    public class WaitForSeconds { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public class WaitForSecondsRealtime { internal readonly float seconds; public WaitForSecondsRealtime(float time) { seconds = time; } }
    public sealed class WaitForEndOfFrame { }

    /// <summary>
    /// Internal and limited to LogError in this stub, unlike Unity's public Debug class; the
    /// message goes to standard output with a fixed prefix.
    /// </summary>
    internal static class Debug
    {
        public static void LogError(object message) => Console.Out.WriteLine("[Error  :   Unity Log] " + message);
    }
}
