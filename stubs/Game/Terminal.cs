// Stand-in for the game's Terminal (not the real game code): the base of the console and the chat: the static
// table of console commands (a new ConsoleCommand registers itself by its lowercase name), running a typed line
// (Args[0] is the command name), and the lines it prints. Printed lines go to the stand-in event Printed, or to
// StubEngine.Log when nothing listens.
using System;
using System.Collections.Generic;
using UnityEngine;

public abstract partial class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    [NonSerialized] public readonly List<string> m_chatBuffer = new List<string>();

    // ---- stand-in only: where printed lines are shown (the host listens) ----
    public static event Action<Terminal, string> Printed;

    public partial class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public partial class ConsoleCommand
    {
        public string Command;
        public string Description;
        readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            m_action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        if (m_chatBuffer.Count > 200) m_chatBuffer.RemoveAt(0);
        if (Printed != null) Printed(this, text);
        else StubEngine.Log?.Invoke(text);
    }

    // Runs a typed line as a command; false when no command has its first word.
    public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text ?? "", this);
        if (args.Length == 0) return false;
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command " + args[0]);
            return false;
        }
        try { command.RunAction(args); }
        catch (Exception e) { AddString("Error running " + command.Command + ": " + e); }
        return true;
    }
}
