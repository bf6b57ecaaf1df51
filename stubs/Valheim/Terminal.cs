// Stand-in for Valheim's Terminal, Console and Chat (assembly_valheim): command registry, command dispatch and the text buffer.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);
    public List<string> m_chatBuffer = new List<string>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            this.action = action;
            commands[command] = this;
        }
    }

    public void TryRunCommand(string text)
    {
        string[] args = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        // Any registered command runs here. The game's Terminal also checks a cheat flag on each
        // command, and this ConsoleCommand has no such flag.
        if (commands.TryGetValue(args[0], out ConsoleCommand command))
            command.action(new ConsoleEventArgs { Args = args, FullLine = text, Context = this });
        else
            AddString("Unknown command: " + args[0]);
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine(text);
    }
}

public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;

    void Awake() => instance = this;

    public void Print(string text) => AddString(text);

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Chat : Terminal
{
    public static Chat instance;
    public bool m_hasFocus;

    void Awake() => instance = this;

    public bool HasFocus() => m_hasFocus;
}
