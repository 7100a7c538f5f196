/*
 * Provides the one booted game host that all test classes in the "host" collection share. The
 * constructor boots the plug-in with config and profile in a new temp directory. Helpers run host
 * lines and capture what they print, look up peer ids and center messages, and reset the local
 * player. Parallel test runs are turned off for the whole assembly.
 */
using System;
using System.IO;
using System.Linq;
using JaldaRel.Host;
using JaldaRel.SkillTree;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JaldaRel.Tests;

// Boots the plug-in once, as the example host does; the engine and the game are process-wide.
public class HostFixture
{
    public HostFixture()
    {
        // A GUID-named directory means no run reads another run's config or profile.
        var dir = Path.Combine(Path.GetTempPath(), "jaldarel-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Session = GameBoot.Boot(new HostOptions { ConfigDir = dir, ProfilePath = Path.Combine(dir, "character.json") });
    }

    public HostSession Session { get; }

    // What a host line prints.
    public string Printed(string line)
    {
        var output = new StringWriter();
        var old = System.Console.Out;
        // Console.Out is swapped only for this one line and is restored in finally, even if Run
        // throws.
        System.Console.SetOut(output);
        try
        {
            Session.Run(line);
        }
        finally
        {
            System.Console.SetOut(old);
        }
        return output.ToString();
    }

    /// <summary>
    /// Throws if no connected player has that name.
    /// </summary>
    public static long PeerOf(string name) => ZNet.instance.GetPlayerList().First(p => p.m_name == name).m_characterID.UserID;

    public static string LastCenterMessage() => MessageHud.instance.m_shownMessages.Last(m => m.type == MessageHud.MessageType.Center).text;

    // A fresh local player with the given job and learned nodes, its skills off cooldown.
    public Player NewPlayer(params string[] nodes)
    {
        Session.Run("wait 310");
        Player player = GameHost.SpawnLocalPlayer("Player", Vector3.zero);
        // ToList copies the matching keys first, so removing them does not modify the dictionary
        // while it is being enumerated.
        foreach (string key in player.m_customData.Keys.Where(k => k.StartsWith(SkillTreeManager.LevelKeyPrefix)).ToList())
            player.m_customData.Remove(key);
        player.m_customData.Remove("CST_PaladinUndyingUntil");
        foreach (string node in nodes)
            player.m_customData[SkillTreeManager.LevelKeyPrefix + node] = node == "Paladin" ? "3" : "1";
        return player;
    }
}

/// <summary>
/// Binds the "host" name to HostFixture, so xUnit builds one fixture for every class in this
/// collection.
/// </summary>
[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFixture>
{
}
