/*
 * Stand-in for the Unity engine (UnityEngine): time, key input, the application, Resources, screen
 * capture, system info and scene loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StandIns;
using UnityEngine.Events;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime => Engine.InFixedStep ? Engine.FixedStep : Engine.FrameTime;
        public static float time => Engine.GameTime;
        public static float unscaledTime => Engine.RealTime;
        public static float unscaledDeltaTime => Engine.FrameTime;
        public static float realtimeSinceStartup => Engine.RealTime;
        public static float fixedDeltaTime => Engine.FixedStep;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Engine.KeyDown(key);
        public static bool GetKey(KeyCode key) => Engine.KeyHeld(key);
    }

    public static class Application
    {
        public static bool runInBackground { get; set; }
        /// <summary>
        /// Settable and empty by default here, while in Unity it is read-only and points to a
        /// per-platform folder.
        /// </summary>
        public static string persistentDataPath { get; set; } = "";
        public static void Quit() => Engine.Quit();
    }

    public static class Resources
    {
        private static readonly List<(string path, Object asset)> Assets = new List<(string, Object)>();

        /// <summary>Stand-in only: the game (and REPOLib) register their assets by path.</summary>
        public static void Register(string path, Object asset)
        {
            Assets.RemoveAll(a => a.path == path);
            Assets.Add((path, asset));
        }

        public static T Load<T>(string path) where T : Object =>
            Assets.Where(a => a.path == path && a.asset).Select(a => Pick<T>(a.asset)).FirstOrDefault(x => x);


        public static T[] LoadAll<T>(string path) where T : Object
        {
            string prefix = path.TrimEnd('/') + "/";
            return Assets.Where(a => (path.Length == 0 || a.path.StartsWith(prefix, StringComparison.Ordinal)) && a.asset)
                .Select(a => Pick<T>(a.asset)).Where(x => x).ToArray();
        }

        private static T Pick<T>(Object asset) where T : Object =>
            asset as T ?? (asset is GameObject go && typeof(Component).IsAssignableFrom(typeof(T)) ? (T)(object)go.GetComponent(typeof(T)) : null);
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Always Null, which Unity reports only when running without graphics, as in batch mode
        /// with -nographics.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }

    public static class ScreenCapture
    {
        /// <summary>
        /// Always null here, while Unity returns a new texture holding the current screen.
        /// </summary>
        public static Texture2D CaptureScreenshotAsTexture() => null;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4 }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public Scene(string name) { this.name = name; }
        public string name { get; }
    }

    public enum LoadSceneMode { Single }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        internal static void RaiseSceneLoaded(Scene scene)
        {
            foreach (Delegate d in sceneLoaded?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                try { ((UnityAction<Scene, LoadSceneMode>)d)(scene, LoadSceneMode.Single); }
                catch (Exception e) { Lifecycle.Report(e); }
            }
        }
    }
}
