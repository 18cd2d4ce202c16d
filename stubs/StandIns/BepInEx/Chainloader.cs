/*
 * Stand-in for BepInEx's chainloader: loads the plug-in assemblies and starts each [BepInPlugin]
 * class on its own GameObject.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static void Start(string pluginsDir)
        {
            if (!Directory.Exists(pluginsDir)) return;
            // Only the top-level .dll files are loaded, in name order, and [BepInDependency] is
            // ignored, unlike BepInEx, which also searches subfolders and orders plug-ins by their
            // dependencies.
            foreach (string file in Directory.GetFiles(pluginsDir, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
            {
                Assembly asm;
                try { asm = LoadAssembly(file); }
                catch (BadImageFormatException) { continue; }
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type type in types)
                {
                    if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    var info = type.GetCustomAttribute<BepInPlugin>();
                    if (info == null) continue;
                    Log.LogInfo($"Loading [{info.Name} {info.Version}]");
                    // BepInEx 5 puts every plug-in on one shared manager object instead.
                    var go = new GameObject(info.Name);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    Plugins.Add((BaseUnityPlugin)go.AddComponent(type));
                }
            }
        }

        // An assembly already loaded (or resolvable by name, e.g. referenced by the tests) is used instead of a second copy.
        private static Assembly LoadAssembly(string file)
        {
            AssemblyName name = AssemblyName.GetAssemblyName(file);
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
            if (loaded != null) return loaded;
            try { return Assembly.Load(name); }
            catch (IOException) { return Assembly.LoadFrom(file); }
        }
    }
}
