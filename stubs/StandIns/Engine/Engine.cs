/*
 * Stand-in for the Unity engine's player loop: frames, fixed steps, life-cycle calls, coroutines,
 * destruction at the end of a frame and scene changes. Simulated time: 1/60 s a frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.SceneManagement;

namespace StandIns
{
    public static class Engine
    {
        public const float FrameTime = 1f / 60f, FixedStep = 1f / 50f;
        private static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly List<Object> PendingDestroy = new List<Object>();
        private static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>(), KeysHeld = new HashSet<KeyCode>(), Fresh = new HashSet<KeyCode>();
        private static readonly Dictionary<KeyCode, int> Holds = new Dictionary<KeyCode, int>();
        private static float _fixedAccumulator;

        public static string SceneName { get; private set; } = "Boot";
        public static float GameTime { get; private set; }
        public static float RealTime { get; private set; }
        public static bool InFixedStep { get; private set; }

        internal static void Register(GameObject go) => Objects.Add(go);
        public static IEnumerable<GameObject> AllGameObjects() => Objects.Where(g => g).ToList();
        public static IEnumerable<GameObject> RootObjects() => AllGameObjects().Where(g => g.transform.parent == null);

        public static void PressKey(KeyCode key) => HoldKey(key, 1);
        /// <summary>A new press: down on the next frame even when the key was held on the last one.</summary>
        public static void HoldKey(KeyCode key, int frames) { Holds[key] = Math.Max(frames, 1); Fresh.Add(key); }
        internal static bool KeyDown(KeyCode k) => KeysDown.Contains(k);
        internal static bool KeyHeld(KeyCode k) => KeysHeld.Contains(k);

        public static void RunFrames(int n) { for (int i = 0; i < n; i++) Step(); }

        public static void Step()
        {
            // Every frame adds exactly 1/60 s to both clocks, so game time and real time always
            // match; in Unity frame lengths vary and Time.timeScale scales game time, which this
            // stub leaves out.
            GameTime += FrameTime;
            RealTime += FrameTime;
            UpdateKeys();

            // Behaviours added during this frame are not started yet, so one list serves the whole frame.
            List<MonoBehaviour> behaviours = Behaviours();
            foreach (MonoBehaviour mb in behaviours) if (!mb.started && Runs(mb)) Lifecycle.StartBehaviour(mb);
            _fixedAccumulator += FrameTime;
            while (_fixedAccumulator >= FixedStep)
            {
                _fixedAccumulator -= FixedStep;
                InFixedStep = true;
                foreach (MonoBehaviour mb in behaviours) if (mb.started && Runs(mb)) Lifecycle.Call(mb, "FixedUpdate");
                InFixedStep = false;
            }
            foreach (MonoBehaviour mb in behaviours) if (mb.started && Runs(mb)) Lifecycle.Call(mb, "Update");
            Coroutines.Tick(false);
            foreach (MonoBehaviour mb in behaviours) if (mb.started && Runs(mb)) Lifecycle.Call(mb, "LateUpdate");
            Coroutines.Tick(true);
            FlushDestroy();
        }

        private static bool Runs(MonoBehaviour mb) => mb && mb.enabled && mb.gameObject.activeInHierarchy;
        private static List<MonoBehaviour> Behaviours() =>
            Objects.Where(g => g && g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();

        private static void UpdateKeys()
        {
            KeysDown.Clear();
            foreach (KeyCode k in Holds.Keys) if (!KeysHeld.Contains(k) || Fresh.Contains(k)) KeysDown.Add(k);
            Fresh.Clear();
            KeysHeld.Clear();
            foreach (KeyCode k in Holds.Keys.ToList())
            {
                KeysHeld.Add(k);
                if (--Holds[k] <= 0) Holds.Remove(k);
            }
        }

        public static void QueueDestroy(Object obj) => PendingDestroy.Add(obj);

        private static void FlushDestroy()
        {
            var due = PendingDestroy.ToList();
            PendingDestroy.Clear();
            foreach (Object obj in due) DestroyNow(obj);
            Objects.RemoveAll(g => !g);
        }

        public static void DestroyNow(Object obj)
        {
            if (!obj) return;
            switch (obj)
            {
                case GameObject go:
                    bool active = go.activeInHierarchy;
                    foreach (Transform child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                    foreach (Component c in go.components.ToList()) DestroyComponent(c, active);
                    go.transform.parent?.children.Remove(go.transform);
                    go.destroyed = true;
                    break;
                // Destroying a Transform destroys its whole GameObject here, whereas Unity refuses
                // and logs an error that the transform component cannot be destroyed.
                case Transform t:
                    DestroyNow(t.gameObject);
                    break;
                case Component c:
                    DestroyComponent(c, c.gameObject.activeInHierarchy);
                    c.gameObject.components.Remove(c);
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        private static void DestroyComponent(Component c, bool active)
        {
            if (!c) return;
            if (c is MonoBehaviour mb)
            {
                if (active && mb.enabled && mb.awoken) Lifecycle.Call(mb, "OnDisable");
                mb.StopAllCoroutines();
                if (mb.awoken) Lifecycle.Call(mb, "OnDestroy");
            }
            c.destroyed = true;
        }

        /// <summary>
        /// The scene switch, the destruction of the old roots and sceneLoaded all happen at once
        /// inside this call, whereas Unity's SceneManager.LoadScene finishes loading in the next
        /// frame.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            foreach (GameObject root in RootObjects().ToList())
                if (!root.dontDestroyOnLoad) DestroyNow(root);
            Objects.RemoveAll(g => !g);
            PendingDestroy.RemoveAll(o => !o);
            SceneName = sceneName;
            SceneManager.RaiseSceneLoaded(new Scene(sceneName));
        }

        /// <summary>The game closes: every object is destroyed, so OnDestroy runs.</summary>
        public static void Quit()
        {
            // Only OnDisable and OnDestroy run here; Unity also sends OnApplicationQuit to every
            // object before quitting.
            foreach (GameObject root in RootObjects().ToList()) DestroyNow(root);
            Objects.Clear();
            PendingDestroy.Clear();
        }
    }

    public static class Lifecycle
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        internal static Component Create(Type type, GameObject owner)
        {
            GameObject previous = Component.pendingOwner;
            Component.pendingOwner = owner;
            try
            {
                var c = (Component)Activator.CreateInstance(type, true);
                c.gameObject = owner;
                return c;
            }
            catch (TargetInvocationException e) when (e.InnerException != null) { throw e.InnerException; }
            finally { Component.pendingOwner = previous; }
        }

        private static MethodInfo Find(Type type, string name)
        {
            if (Methods.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            return Methods[(type, name)] = m;
        }

        public static object Call(MonoBehaviour mb, string method)
        {
            MethodInfo m = Find(mb.GetType(), method);
            if (m == null) return null;
            try { return m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e); }
            return null;
        }

        internal static void Report(Exception e) => Debug.LogError(e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace);

        /// <summary>Awake and OnEnable, once the component is first active in the hierarchy.</summary>
        internal static void Wake(Component c)
        {
            if (c is not MonoBehaviour mb || mb.awoken || !c) return;
            mb.awoken = true;
            Call(mb, "Awake");
            if (mb && mb.enabled && mb.gameObject.activeInHierarchy) Call(mb, "OnEnable");
        }

        internal static void Activate(GameObject go)
        {
            foreach (GameObject g in go.Subtree().ToList())
            {
                if (!g.activeInHierarchy) continue;
                foreach (Component c in g.components.ToList())
                {
                    if (c is not MonoBehaviour mb || !mb) continue;
                    if (!mb.awoken) Wake(mb);
                    else if (mb.enabled) Call(mb, "OnEnable");
                }
            }
        }

        internal static void Deactivate(GameObject g)
        {
            foreach (Component c in g.components.ToList())
                if (c is MonoBehaviour mb && mb && mb.awoken)
                {
                    if (mb.enabled) Call(mb, "OnDisable");
                    mb.StopAllCoroutines();
                }
        }

        internal static void StartBehaviour(MonoBehaviour mb)
        {
            mb.started = true;
            if (Call(mb, "Start") is IEnumerator routine && mb) mb.StartCoroutine(routine);
        }
    }

    internal static class Coroutines
    {
        internal static void Tick(bool endOfFrame)
        {
            foreach (GameObject go in Engine.AllGameObjects().Where(g => g.activeInHierarchy).ToList())
                foreach (MonoBehaviour mb in go.components.OfType<MonoBehaviour>().ToList())
                    foreach (Coroutine co in mb.coroutines.ToList())
                    {
                        if (co.done || !mb || !mb.gameObject.activeInHierarchy) continue;
                        if (Ready(co, endOfFrame)) Advance(co);
                    }
        }

        private static bool Ready(Coroutine co, bool endOfFrame)
        {
            switch (co.waitFor)
            {
                case WaitForEndOfFrame _: return endOfFrame;
                case WaitForSeconds _: return !endOfFrame && Engine.GameTime >= co.resumeAt - 1e-5f;
                case WaitForSecondsRealtime _: return !endOfFrame && Engine.RealTime >= co.resumeAt - 1e-5f;
                case Coroutine inner: return !endOfFrame && inner.done;
                default: return !endOfFrame;
            }
        }

        internal static void Advance(Coroutine co)
        {
            co.waitFor = null;
            while (co.stack.Count > 0)
            {
                IEnumerator top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Lifecycle.Report(e); Finish(co); return; }
                if (!more) { co.stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.waitFor = y;
                if (y is WaitForSeconds ws) co.resumeAt = Engine.GameTime + ws.seconds;
                else if (y is WaitForSecondsRealtime wr) co.resumeAt = Engine.RealTime + wr.seconds;
                return;
            }
            Finish(co);
        }

        private static void Finish(Coroutine co) { co.done = true; co.owner.coroutines.Remove(co); }
    }
}
