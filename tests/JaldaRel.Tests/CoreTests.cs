/*
 * Checks core plug-in behaviour in the shared fixture host: the periodic performance log, text
 * lookup with format arguments, server config sync over RPC, skill levels kept in the saved
 * character, game-time cooldowns and the UI theme switch. The tests drive the host through
 * Session.Run lines and GameHost helpers and read results from the plug-in's statics. The sync and
 * theme tests put their settings back at the end.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using JaldaRel.Localization;
using JaldaRel.SkillTree;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace JaldaRel.Tests;

/// <summary>
/// Shares the "host" collection with the other test classes, so xUnit runs them one after another
/// against the same HostFixture.
/// </summary>
[Collection("host")]
public class CoreTests
{
    private readonly HostFixture _host;

    public CoreTests(HostFixture host)
    {
        _host = host;
    }

    /// <summary>
    /// Collects the text of every log line written while the action runs.
    /// </summary>
    private List<string> LogDuring(System.Action action)
    {
        var lines = new List<string>();
        System.Action<LogLevel, string, string> sink = (level, source, text) => lines.Add(text);
        ManualLogSource.LogWritten += sink;
        try
        {
            action();
        }
        finally
        {
            // Unsubscribing in finally stops collection even when the action throws.
            ManualLogSource.LogWritten -= sink;
        }
        return lines;
    }

    [Fact]
    public void PerfDiagLogsEveryMinuteWhileOn()
    {
        var on = LogDuring(() =>
        {
            _host.Session.Run("cstperf on");
            // 61 s of game time passes the one-minute mark, so a t=1min line is due.
            _host.Session.Run("wait 61");
        });
        Assert.Contains(on, l => l.StartsWith("[PerfDiag] t=1min"));
        var off = LogDuring(() =>
        {
            _host.Session.Run("cstperf off");
            // Once it is off, another full minute brings no report.
            _host.Session.Run("wait 61");
        });
        Assert.DoesNotContain(off, l => l.StartsWith("[PerfDiag] t="));
    }

    [Fact]
    public void TextsAreFormattedWithTheirArguments()
    {
        Assert.Equal("Cooldown: 5s left", L.Get("cooldown_remaining", 5));
        Assert.DoesNotContain("{0}", L.Get("rift_coin_sp_gain", 3));
        // An unknown key comes back as the key itself, with the argument ignored.
        Assert.Equal("no_such_key", L.Get("no_such_key", 1));
        // An empty argument array gives the same text as no arguments.
        Assert.Equal(L.Get("stat_eitr"), L.Get("stat_eitr", new object[0]));
    }

    [Fact]
    public void ServerConfigValuesReachTheClient()
    {
        // Setting the value makes the server send a sync RPC; the last one carries the new value.
        GameHost.SentRpcs.Clear();
        SkillTreeConfig.GuildMaxMembers.Value = 25;
        var sent = GameHost.SentRpcs.Last(r => r.method == SkillTreeConfig.SyncRpcName);
        var payload = (string)sent.args[0];
        Assert.StartsWith("Z:", payload);
        // Puts the setting back to 20; the payload captured above still holds 25.
        SkillTreeConfig.GuildMaxMembers.Value = 20;

        // Makes 9000 the server's peer id, so RPCs from 9000 count as coming from the server.
        GameHost.ServerPeerId = 9000;
        try
        {
            // Delivering the captured payload as the server gives 25, even though the local
            // setting is 20 again.
            GameHost.DeliverRpc(9000, SkillTreeConfig.SyncRpcName, payload);
            Assert.Equal(25, SkillTreeConfig.GuildMaxMembersValue);
            Assert.Equal(25f, SkillTreeConfig.GetEffectiveValue("Guild_MaxMembers", 20f));

            // A received value is in force at once, in what shows it too.
            GameHost.DeliverRpc(9000, SkillTreeConfig.SyncRpcName, "Guild_MaxMembers=7;Tanker_Hook_Cooldown=77;");
            // A plain key=value; payload is taken too, and the new cooldown appears at once in the
            // skill's description.
            Assert.Equal(7, SkillTreeConfig.GuildMaxMembersValue);
            Assert.Contains(">77s<", SkillTreeManager.Instance.SkillNodes["tanker_hook"].Description);

            // The same RPC from a peer that is not the server is ignored, so the value stays 7.
            GameHost.DeliverRpc(1234, SkillTreeConfig.SyncRpcName, "Guild_MaxMembers=3;");
            Assert.Equal(7, SkillTreeConfig.GuildMaxMembersValue);
        }
        finally
        {
            // An empty payload from the server runs before the server id is reset; afterwards an
            // unknown key falls back to the default it is given.
            GameHost.DeliverRpc(9000, SkillTreeConfig.SyncRpcName, "");
            GameHost.ServerPeerId = 0;
        }
        Assert.Equal(1f, SkillTreeConfig.GetEffectiveValue("no_such_key", 1f));

        // Hosting, the server sends a joining peer its values once.
        GameHost.SentRpcs.Clear();
        _host.Session.Run("join SyncPeer");
        // Exactly one sync RPC goes to the joining peer.
        Assert.Single(GameHost.SentRpcs, r => r.target == HostFixture.PeerOf("SyncPeer") && r.method == SkillTreeConfig.SyncRpcName);
    }

    [Fact]
    public void SkillLevelsLiveInTheSavedCharacter()
    {
        var player = Player.m_localPlayer;
        // The level is written to the custom data and saved, then removed from the live player, so
        // only the saved profile still holds it.
        player.m_customData[SkillTreeManager.LevelKeyPrefix + "atk_opener"] = "2";
        Game.instance.SavePlayerProfile(false, false);
        player.m_customData.Remove(SkillTreeManager.LevelKeyPrefix + "atk_opener");
        Assert.Equal(0, SkillTreeManager.Instance.GetSkillLevel("atk_opener"));

        // A new local player loaded from the saved character reads level 2 again.
        GameHost.SpawnLocalPlayer("Player", Vector3.zero);
        Assert.NotSame(player, Player.m_localPlayer);
        Assert.Equal(2, SkillTreeManager.Instance.GetSkillLevel("atk_opener"));
    }

    [Fact]
    public void CooldownsRunDownWithGameTime()
    {
        // One cooldown of 10 s, readable both by its key and by the skill id.
        ActiveSkillCooldownRegistry.SetCooldownForSkill("JUDGE", "paladin_judgment", 10f);
        Assert.InRange(ActiveSkillCooldownRegistry.GetCooldownRemaining("JUDGE"), 9.9f, 10f);
        Assert.InRange(ActiveSkillCooldownRegistry.GetSkillCooldownRemaining("paladin_judgment"), 9.9f, 10f);
        _host.Session.Run("wait 4");
        // After 4 s, 10 − 4 leaves about 6.
        Assert.InRange(ActiveSkillCooldownRegistry.GetCooldownRemaining("JUDGE"), 5.8f, 6.1f);

        // A new length of 5 s keeps the time already spent: 5 − 4 leaves about 1.
        ActiveSkillCooldownRegistry.RecalculateCooldown("JUDGE", 5f);
        Assert.InRange(ActiveSkillCooldownRegistry.GetCooldownRemaining("JUDGE"), 0.8f, 1.1f);
        _host.Session.Run("wait 2");
        // Two more seconds run it out.
        Assert.True(ActiveSkillCooldownRegistry.GetCooldownRemaining("JUDGE") <= 0f);
    }

    [Fact]
    public void TheThemeEntrySwitchesTheSkillTreeBackgroundAndMarksTheQuestWindowStale()
    {
        Image background = new GameObject("SkillTreeBg").AddComponent<Image>();
        Sprite light = Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
        SkillTreeConfig.UITheme.Value = "Light";
        JaldaRel.Gui.UITheme.RegisterSkillTreeBg(background, light);
        Assert.Same(light, background.sprite);
        // The flag is cleared first, so the switch to Dark has to set it.
        JaldaRel.Gui.QuestPanelUI.ThemeStale = false;

        SkillTreeConfig.UITheme.Value = "Dark";
        Assert.NotSame(light, background.sprite);
        Assert.True(JaldaRel.Gui.QuestPanelUI.ThemeStale);
        Assert.NotEqual(JaldaRel.Gui.UITheme.Label, new Color(0.18f, 0.10f, 0.04f));

        // Back to Light, the registered sprite returns; the test ends on Dark again.
        SkillTreeConfig.UITheme.Value = "Light";
        Assert.Same(light, background.sprite);
        SkillTreeConfig.UITheme.Value = "Dark";
    }
}
