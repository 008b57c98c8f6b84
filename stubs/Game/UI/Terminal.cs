// Stand-in for the game's Terminal (assembly_valheim), written from the mod's calls: the console/chat base class,
// keeping its lines and a static table of console commands by name that a host can run with TryRunCommand.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Splatform;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);
    private static bool m_terminalInitialized;

    public List<string> m_chatBuffer = new List<string>();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
        public int Length => Args.Length;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line ?? "";
            Args = FullLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }
    }

    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public ConsoleOptionsFetcher m_tabOptionsFetcher;
        private readonly ConsoleEvent action;

        /// <summary>
        /// The isCheat, isNetwork, onlyServer, isSecret and allowInDevBuild flags are ignored in
        /// this stub, unlike the game, which stores them on the command.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            this.action = action;
            m_tabOptionsFetcher = optionsFetcher;
            commands[Command] = this;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object RunAction(ConsoleEventArgs args)
        {
            action?.Invoke(args);
            return true;
        }
    }

    protected virtual void Awake()
    {
        InitTerminal();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
    }

    /// <summary>
    /// skipAllowedCheck is ignored here, so any registered command runs without the cheat and
    /// server checks the game applies.
    /// </summary>
    public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text, this);
        if (args.Length == 0) return false;
        if (!commands.TryGetValue(args.Args[0], out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command " + args.Args[0]);
            return false;
        }
        command.RunAction(args);
        return true;
    }

    public virtual void AddString(string text)
    {
        m_chatBuffer.Add(text);
    }

    protected void AddLine(string user, string text)
    {
        AddString(string.IsNullOrEmpty(user) ? text : user + ": " + text);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddString(PlatformUserID user, string text, Talker.Type type, bool timestamp = false)
    {
        string name = "";
        if (ZNet.instance != null && ZNet.instance.TryGetPlayerByPlatformUserID(user, out ZNet.PlayerInfo info)) name = info.m_name;
        AddLine(name, text);
    }
}
