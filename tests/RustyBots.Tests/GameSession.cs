/*
 * The tests' game: boots the stand-in game once per test process in a fresh game folder, with the
 * plug-in's DLL in BepInEx/plugins, feeds it input lines and returns what it printed.
 */
using System;
using System.IO;
using StandIns;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RustyBots.Tests
{
    /// <summary>One stand-in game per test process, booted in a fresh game folder and fed input lines.</summary>
    internal static class GameSession
    {
        private static readonly StringWriter Output = new StringWriter();
        private static bool _booted;
        public static string GameDir { get; private set; }
        public static string BootOutput { get; private set; }
        public static string ConfigFile => Path.Combine(GameDir, "BepInEx", "config", Plugin.PluginGuid + ".cfg");

        /// <summary>Boots the game once (the plug-in's DLL copied to BepInEx/plugins, as the build does for the program).</summary>
        public static string Boot()
        {
            if (_booted) return "";
            _booted = true;
            GameDir = Path.Combine(Path.GetTempPath(), "rustybots-tests-" + Guid.NewGuid().ToString("N"));
            string plugins = Path.Combine(GameDir, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            File.Copy(typeof(Plugin).Assembly.Location, Path.Combine(plugins, "RustyBots.dll"));
            Console.SetOut(Output);
            StandIns.Boot.Start(GameDir);
            return BootOutput = Take();
        }

        /// <summary>Runs the input lines and returns what the game printed meanwhile.</summary>
        public static string Run(params string[] lines)
        {
            Boot();
            Take();
            foreach (string line in lines) InputLines.Run(line);
            return Take();
        }

        private static string Take()
        {
            string text = Output.ToString();
            Output.GetStringBuilder().Clear();
            return text;
        }
    }
}
