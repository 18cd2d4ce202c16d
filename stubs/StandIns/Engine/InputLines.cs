/*
 * Stand-in game's input: the player's part as text lines (see README). Each line runs one frame
 * unless it says otherwise; `frames`, `key`, `hold` and `quit` are the engine's own lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace StandIns
{
    public static class InputLines
    {
        private static readonly Dictionary<string, Action<string>> Handlers = new Dictionary<string, Action<string>>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> RunsOwnFrames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "frames", "key", "hold", "quit" };
        public static bool QuitRequested { get; private set; }

        public static void Register(string verb, Action<string> handler) => Handlers[verb] = handler;
        /// <summary>For lines that step the frames themselves (e.g. `level`).</summary>
        public static void Register(string verb, Action<string> handler, bool runsOwnFrames)
        {
            Register(verb, handler);
            if (runsOwnFrames) RunsOwnFrames.Add(verb);
        }

        static InputLines()
        {
            Register("frames", rest => Engine.RunFrames(int.Parse(rest.Trim(), CultureInfo.InvariantCulture)));
            Register("key", rest => { Engine.PressKey(ParseKey(rest)); Engine.Step(); });
            Register("hold", rest =>
            {
                string[] parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                int n = int.Parse(parts[1], CultureInfo.InvariantCulture);
                Engine.HoldKey(ParseKey(parts[0]), n);
                Engine.RunFrames(n);
            });
            Register("quit", _ => { QuitRequested = true; Engine.Quit(); });
        }

        private static KeyCode ParseKey(string text) =>
            Enum.TryParse(text.Trim(), true, out KeyCode key) ? key : throw new ArgumentException("unknown key: " + text.Trim());

        /// <summary>Runs one input line; returns false once the game has quit.</summary>
        public static bool Run(string line)
        {
            if (QuitRequested) return false;
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return true;
            string verb, rest;
            if (line.StartsWith("/")) { verb = "/"; rest = line.Substring(1); }
            else
            {
                int space = line.IndexOf(' ');
                verb = space < 0 ? line : line.Substring(0, space);
                rest = space < 0 ? "" : line.Substring(space + 1);
            }
            if (!Handlers.TryGetValue(verb, out Action<string> handler))
            {
                Console.Out.WriteLine("[game] unknown input line: " + line);
                return true;
            }
            try { handler(rest); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
            {
                Console.Out.WriteLine("[game] cannot read input line '" + line + "': " + e.Message);
            }
            if (!RunsOwnFrames.Contains(verb)) Engine.Step();
            return !QuitRequested;
        }

        /// <summary>Reads lines until `quit` or the end of input; the game closes at the end of input too.</summary>
        public static void RunAll(TextReader reader)
        {
            string line;
            while ((line = reader.ReadLine()) != null) if (!Run(line)) return;
            Run("quit");
        }
    }
}
