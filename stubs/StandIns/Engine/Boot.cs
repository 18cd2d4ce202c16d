/*
 * Stand-in game's start: the game folder, the host game at its main menu, BepInEx's chainloader.
 */
using System.IO;
using UnityEngine;

namespace StandIns
{
    public static class Boot
    {
        public static string GameDir { get; private set; }

        public static void Start(string gameDir)
        {
            GameDir = Path.GetFullPath(gameDir);
            BepInEx.Paths.SetRoot(GameDir);
            // Unity's persistentDataPath is read-only and set by the platform; here it is a folder
            // under the game directory.
            Application.persistentDataPath = Path.Combine(GameDir, "userdata");
            Directory.CreateDirectory(Application.persistentDataPath);
            GameLines.RegisterInputLines();
            PhotonRoom.RegisterInputLines();
            NetLines.RegisterInputLines();
            MenuLines.RegisterInputLines();
            DamageLines.RegisterInputLines();
            ItemLines.RegisterInputLines();
            SaveLines.RegisterInputLines();
            GameWorld.Boot();
            BepInEx.Bootstrap.Chainloader.Start(BepInEx.Paths.PluginPath);
            Engine.RunFrames(2);
        }
    }
}
