using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace JaldaRel.Host;

// One line of input: a host verb for what a player does in the game, else a console command.
public class HostSession
{
    private long _nextPeerId = 1001;

    public Player LocalPlayer => Player.m_localPlayer;

    public void Run(string line)
    {
        var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var rest = line.Trim().Substring(parts[0].Length).Trim();
        switch (parts[0])
        {
            case "chat":
                SendChat(rest);
                break;
            case "key":
                PressKey(rest);
                break;
            case "hold":
            case "release":
                EngineHost.HoldKey((KeyCode)Enum.Parse(typeof(KeyCode), parts[1], true), parts[0] == "hold");
                Step();
                break;
            case "move":
                Move(F(parts[1]), F(parts[2]));
                break;
            case "equip":
                GameHost.Equip(LocalPlayer, parts[1], parts[2], parts.Length > 3 ? F(parts[3]) : 10f);
                Step();
                break;
            case "click":
                Click(rest);
                break;
            case "wait":
                EngineHost.Advance(F(parts[1]));
                break;
            case "spawn":
                GameHost.SpawnMonster(parts[1], Beside(parts.Length > 3 ? F(parts[2]) : 3f, parts.Length > 3 ? F(parts[3]) : 0f));
                Step();
                break;
            case "build":
                GameHost.SpawnCookingStation(parts[1], Beside(F(parts[2]), F(parts[3])), parts.Skip(4).ToArray());
                Step();
                break;
            case "join":
                GameHost.JoinPeer(parts[1], _nextPeerId++, Beside(2f, 2f));
                Step();
                break;
            case "hit":
                GameHost.Hit(LocalPlayer, Find(parts[1]), parts.Length > 2 ? F(parts[2]) : 10f);
                Step();
                break;
            case "hurt":
                GameHost.Hit(parts.Length > 2 ? Find(parts[2]) : null, LocalPlayer, F(parts[1]));
                Step();
                break;
            case "rpc":
                GameHost.DeliverRpc(PeerId(parts[1]), parts[2], parts.Skip(3).Cast<object>().ToArray());
                Step();
                break;
            case "scene":
                ScenePrinter.Print(System.Console.Out);
                break;
            default:
                global::Console.instance.TryRunCommand(line.Trim());
                Step();
                break;
        }
    }

    private static void Step() => EngineHost.Step(EngineHost.FrameSeconds);

    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    private Vector3 Beside(float dx, float dz) => LocalPlayer.transform.position + new Vector3(dx, 0f, dz);

    private static Character Find(string name)
        => GameHost.FindCharacter(name) ?? throw new ArgumentException("no character named " + name);

    private static long PeerId(string sender)
    {
        if (long.TryParse(sender, out var id)) return id;
        var peer = ZNet.instance.GetPeers().FirstOrDefault(p => p.m_playerName == sender);
        return peer != null ? peer.m_uid : throw new ArgumentException("no peer named " + sender);
    }

    // Enter opens the chat box, the line is typed (a frame passes with it in the box) and Enter sends it.
    private static void SendChat(string text)
    {
        var chat = Chat.instance;
        if (!chat.HasFocus()) PressKey("Return");
        chat.m_input.text = text;
        Step();
        PressKey("Return");
    }

    // "Ctrl+Shift+V": the modifiers are held while the key goes down for one frame and up on the next.
    private static void PressKey(string spec)
    {
        var keys = spec.Split('+');
        var modifiers = keys.Take(keys.Length - 1).Select(m => m switch
        {
            "Ctrl" => KeyCode.LeftControl,
            "Shift" => KeyCode.LeftShift,
            "Alt" => KeyCode.LeftAlt,
            _ => (KeyCode)Enum.Parse(typeof(KeyCode), m, true)
        }).ToList();
        foreach (var m in modifiers) EngineHost.HoldKey(m, true);
        EngineHost.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), keys[^1], true));
        Step();
        Step();
        foreach (var m in modifiers) EngineHost.HoldKey(m, false);
        Step();
    }

    // The player walks there at running speed, one frame at a time.
    private void Move(float dx, float dz)
    {
        var delta = new Vector3(dx, 0f, dz);
        int frames = Mathf.Max(1, Mathf.CeilToInt(delta.magnitude / (7f * EngineHost.FrameSeconds)));
        for (int i = 0; i < frames; i++)
        {
            LocalPlayer.transform.position += delta * (1f / frames);
            Step();
        }
    }

    private static void Click(string name)
    {
        var button = EngineHost.RootObjects.SelectMany(r => r.GetComponentsInChildren<Button>(false))
            .FirstOrDefault(b => b.gameObject.name == name && b.isActiveAndEnabled);
        if (button == null)
        {
            System.Console.WriteLine("no active button named " + name);
            return;
        }
        button.onClick.Invoke();
        Step();
    }
}
