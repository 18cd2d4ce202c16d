/*
 * Stand-in game's input lines for the host game's save files: save, load (a save picked at the main
 * menu is played from the lobby), delete.
 */
using System;
using System.IO;

namespace StandIns
{
    public static class SaveLines
    {
        private static void Say(string line) => Console.Out.WriteLine(line);
        private static string Stats() => $"${SemiFunc.StatGetRunCurrency()}K, levels completed {RunManager.instance.levelsCompleted}";

        public static void RegisterInputLines()
        {
            InputLines.Register("save", rest =>
            {
                StatsManager s = StatsManager.instance;
                s.saveFileCurrent = Name(rest);
                s.SaveGame(s.saveFileCurrent);
                Say($"[game] saved {s.saveFileCurrent} ({Stats()})");
            });
            InputLines.Register("load", Load, true);
            InputLines.Register("delete", rest =>
            {
                StatsManager.instance.SaveFileDelete(Name(rest));
                Say("[game] deleted " + Name(rest));
            });
        }

        private static string Name(string rest) => rest.Trim().Length > 0 ? rest.Trim() : throw new ArgumentException("a save name is needed");

        private static void Load(string rest)
        {
            string name = Name(rest);
            if (!File.Exists(StatsManager.SavePath(name))) { Say("[game] no save called " + name); Engine.Step(); return; }
            if (SemiFunc.IsMainMenu()) InputLines.Run("level lobby");
            StatsManager.instance.LoadGame(name);
            Engine.Step();
            Say($"[game] loaded {name} ({Stats()})");
        }
    }
}
