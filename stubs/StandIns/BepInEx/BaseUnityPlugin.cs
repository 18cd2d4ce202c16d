/*
 * Stand-in for BepInEx: the plug-in base class, the plug-in attributes and the folder paths.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// A class without [BepInPlugin] is left with a null Config and Logger in this stub, whereas
    /// BepInEx's constructor throws an InvalidOperationException.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (info == null) return;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info);
            Logger = new ManualLogSource(info.Name);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }

        static Paths() => SetRoot(AppContext.BaseDirectory);

        public static void SetRoot(string gameDir)
        {
            GameRootPath = Path.GetFullPath(gameDir);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
        }
    }
}
