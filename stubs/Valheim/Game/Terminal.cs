// Stand-in for the game's Terminal (console): console commands registered by name with their action, and
// Terminal.TryRunCommand(line) for the host to run a console line; console replies print as "[Console] text".
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public static readonly Dictionary<string, ConsoleCommand> commands = new(StringComparer.OrdinalIgnoreCase);

    public partial class ConsoleEventArgs
    {
        public string[] Args;
        public int Length => Args.Length;
        public ConsoleEventArgs(string line) { Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries); }
    }
    public partial class ConsoleCommand
    {
        public ConsoleEvent action;
        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            this.action = action; commands[command] = this;
        }
    }

    public static void AddString(string text) => System.Console.WriteLine("[Console] " + text);
    public static bool TryRunCommand(string line)
    {
        var args = new ConsoleEventArgs((line ?? "").Trim());
        if (args.Length == 0) return false;
        if (!commands.TryGetValue(args.Args[0], out ConsoleCommand command)) { AddString("Unknown command " + args.Args[0]); return false; }
        command.action?.Invoke(args);
        return true;
    }
}
