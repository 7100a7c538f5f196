// Stand-in for the game's Terminal, Console and Chat: registered console commands, typed lines handed to them, and chat text sent to everybody.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    protected readonly List<string> m_chatBuffer = new List<string>();

    static Terminal()
    {
        new ConsoleCommand("help", "Shows a list of console commands", args =>
        {
            foreach (KeyValuePair<string, ConsoleCommand> kv in commands.OrderBy(c => c.Key, StringComparer.Ordinal))
            {
                args.Context.AddString(kv.Key + " - " + kv.Value.Description);
            }
        });
    }

    protected virtual string OutputTag => "console";

    /// <summary>
    /// The skipAllowedCheck argument is ignored and IsCheat is never checked in this stub, so a
    /// command marked as a cheat runs at once; the game checks a command's cheat flag before
    /// running it unless skipAllowedCheck is set.
    /// </summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        string line = text.Trim();
        string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (commands.TryGetValue(parts[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            command.RunAction(new ConsoleEventArgs { Args = parts, FullLine = line, Context = this });
        }
        else if (!silentFail)
        {
            AddString("Unknown command " + parts[0]);
        }
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine("[" + OutputTag + "] " + text);
    }

    internal List<string> GetOutput()
    {
        return m_chatBuffer;
    }

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;

        private readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command;
            Description = description;
            IsCheat = isCheat;
            this.action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        internal void RunAction(ConsoleEventArgs args)
        {
            action?.Invoke(args);
        }
    }
}

public class Console : Terminal
{
    public static Console instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void Print(string text)
    {
        AddString(text);
    }
}

public class Chat : Terminal
{
    public static Chat instance;

    public float m_hideTimer = 10f;

    public GuiInputField m_input = new GuiInputField();

    protected override string OutputTag => "chat";

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        if (ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.Register<Vector3, int, string, string>("ChatMessage", RPC_ChatMessage);
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        m_hideTimer += Time.deltaTime;
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            if (m_input.isFocused || !string.IsNullOrEmpty(m_input.text))
            {
                InputText();
                m_input.text = "";
                m_input.caretPosition = 0;
                m_input.isFocused = false;
            }
            else
            {
                m_input.isFocused = true;
            }
            m_hideTimer = 0f;
        }
        else if (m_input.isFocused && Input.GetKeyDown(KeyCode.Escape))
        {
            m_input.isFocused = false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InputText()
    {
        string text = m_input.text;
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        if (text[0] == '/')
        {
            TryRunCommand(text.Substring(1));
        }
        else
        {
            SendText(Talker.Type.Normal, text);
        }
        m_input.text = "";
        m_input.caretPosition = 0;
    }

    public bool HasFocus()
    {
        return m_input.isFocused;
    }

    public void SendText(Talker.Type type, string text)
    {
        Player player = Player.m_localPlayer;
        if (player == null || ZRoutedRpc.instance == null)
        {
            return;
        }
        if (type == Talker.Type.Shout)
        {
            text = text.ToUpperInvariant();
        }
        else if (type == Talker.Type.Whisper)
        {
            text = text.ToLowerInvariant();
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage", player.GetHeadPoint(), (int)type, player.GetPlayerName(), text);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendPing(Vector3 position)
    {
        Player player = Player.m_localPlayer;
        if (player == null || ZRoutedRpc.instance == null)
        {
            return;
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage", position, (int)Talker.Type.Ping, player.GetPlayerName(), "");
    }

    private void RPC_ChatMessage(long sender, Vector3 position, int type, string name, string text)
    {
        m_hideTimer = 0f;
        if ((Talker.Type)type == Talker.Type.Ping)
        {
            if (Minimap.instance != null)
            {
                Minimap.instance.ShowPing(sender, position, name);
            }
            return;
        }
        AddString(name + ": " + text);
    }
}

public class GuiInputField
{
    public string text { get; set; } = "";

    public int caretPosition { get; set; }

    internal bool isFocused { get; set; }
}

public class Talker : MonoBehaviour
{
    public enum Type
    {
        Whisper,
        Normal,
        Shout,
        Ping
    }
}
