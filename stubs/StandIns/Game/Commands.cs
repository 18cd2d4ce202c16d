/*
 * Stand-in for the host game's chat/console command handler (namespace DebugCommandHandler).
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DebugCommandHandler
{
    public class ChatCommand
    {
        public string name, description;
        public Action<bool, string[]> execute;
        public Func<bool, string, string[], List<string>> suggest;
        public Func<bool> isEnabled;
        public bool debugOnly;

        public ChatCommand(string name, string description, Action<bool, string[]> execute, Func<bool, string, string[], List<string>> suggest, Func<bool> isEnabled, bool debugOnly)
        {
            this.name = name; this.description = description; this.execute = execute;
            this.suggest = suggest; this.isEnabled = isEnabled; this.debugOnly = debugOnly;
        }
    }

    // The game's command table: chat ("/name args") and the debug console ("name args") run commands from it.
    public static class CommandRegistry
    {
        public static readonly List<ChatCommand> Commands = new List<ChatCommand>();

        public static void Register(ChatCommand command)
        {
            Commands.RemoveAll(c => string.Equals(c.name, command.name, StringComparison.OrdinalIgnoreCase));
            Commands.Add(command);
        }

        public static ChatCommand Find(string name) =>
            Commands.FirstOrDefault(c => string.Equals(c.name, name, StringComparison.OrdinalIgnoreCase) && (c.isEnabled == null || c.isEnabled()));

        public static bool Execute(string text, bool isConsole)
        {
            string[] words = (text ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            ChatCommand cmd = words.Length > 0 ? Find(words[0]) : null;
            if (cmd == null) return false;
            cmd.execute?.Invoke(isConsole, words.Skip(1).ToArray());
            return true;
        }

        // Suggestions for a partly typed line: chat lines start with '/', console lines do not.
        public static List<string> Suggest(string text)
        {
            text ??= "";
            bool isConsole = !text.StartsWith("/");
            string[] words = text.TrimStart('/').TrimStart().Split(' ');
            if (words.Length == 1)
                return Commands.Where(c => c.name.StartsWith(words[0], StringComparison.OrdinalIgnoreCase) && (c.isEnabled == null || c.isEnabled()))
                    .Select(c => (isConsole ? "" : "/") + c.name).ToList();
            ChatCommand cmd = Find(words[0]);
            string[] args = words.Skip(1).ToArray();
            return cmd?.suggest?.Invoke(isConsole, args[args.Length - 1], args) ?? new List<string>();
        }
    }
}
