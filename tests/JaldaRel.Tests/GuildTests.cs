/*
 * Drives guild and party chat features through host commands in the shared session. Each test
 * starts from Fresh, which gives a new local player with no guild or party and joins named peers.
 * Lines typed as "rpc <peer> ..." make the host handle a request as if that peer sent it. Results
 * are read from three places: the roster snapshot, the console and chat buffers (read by
 * reflection), and the RPCs the server records in GameHost.SentRpcs. Notices are filtered per
 * peer, so each check can tell who was told what.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JaldaRel.Gui;
using JaldaRel.MMO_System;
using JaldaRel.SkillTree;
using UnityEngine;
using Xunit;

namespace JaldaRel.Tests;

[Collection("host")]
public class GuildTests
{
    private readonly HostFixture _host;

    public GuildTests(HostFixture host)
    {
        _host = host;
    }

    /// <summary>
    /// Reads Terminal's private m_chatBuffer by reflection and returns the live list. A count taken
    /// before a command therefore lets a test Skip to only the lines that command added.
    /// </summary>
    private static List<string> Lines(Terminal terminal)
        => (List<string>)typeof(Terminal).GetField("m_chatBuffer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(terminal);

    private static string LastConsoleLine() => Lines(Console.instance).Last();

    /// <summary>
    /// Throws if the name is not in the roster, since First has no fallback.
    /// </summary>
    private static GuildRank RankOf(string name) => GuildManager.GetRosterSnapshot().First(m => m.Name == name).Rank;

    // The notices the server sent a peer, as (key, args).
    private static List<(string key, string args)> NoticesTo(long peer)
        => GameHost.SentRpcs.Where(r => r.target == peer && r.method == "JaldaRel_GuildNotice").Select(r => ((string)r.args[0], (string)r.args[1])).ToList();

    // A fresh local player away from the origin, in no guild and no party, chatting in normal mode; the peers join.
    private void Fresh(params string[] peers)
    {
        Player player = _host.NewPlayer();
        player.transform.position = new Vector3(-200f, 0f, 60f);
        while (GuildManager.IsInGuild) _host.Session.Run("gleave");
        // Sends a party state whose only member is id 0 named Nobody, not the local player, so the
        // local player ends up outside any party.
        if (PartyManager.IsInParty) _host.Session.Run($"rpc 1 JaldaRel_PartyState 0 0:Nobody");
        _host.Session.Run("chat /a");
        foreach (string peer in peers) _host.Session.Run("join " + peer);
        // Cleared last, so the join and leave traffic above never reaches a test's RPC assertions.
        GameHost.SentRpcs.Clear();
    }

    [Fact]
    public void ALeaderCreatesAGuildInvitesAndManagesItsMembers()
    {
        Fresh("Gunnar");
        long gunnar = HostFixture.PeerOf("Gunnar");
        _host.Session.Run("gcreate");
        // With no name, gcreate prints its usage line and creates nothing.
        Assert.Equal("길드 생성(이름: 글자/숫자/_/- 3~24자): gcreate <name>", LastConsoleLine());

        _host.Session.Run("gcreate Ravens");
        _host.Session.Run("ginvite Gunnar");
        Assert.Contains(GameHost.SentRpcs, r => r.target == gunnar && r.method == "JaldaRel_GuildInvite" && (string)r.args[0] == "Ravens");
        // Accepting puts Gunnar in at Member rank, and the server sends him a guild_joined notice
        // carrying the guild name.
        _host.Session.Run("rpc Gunnar JaldaRel_GuildRequest accept Ravens");
        Assert.Equal(GuildRank.Member, RankOf("Gunnar"));
        Assert.Contains(("guild_joined", "Ravens"), NoticesTo(gunnar));

        _host.Session.Run("rpc Gunnar JaldaRel_GuildRequest public off");
        // A Member asking to change the public flag is refused with a guild_error_rank notice with
        // empty args.
        Assert.Contains(("guild_error_rank", ""), NoticesTo(gunnar));
        _host.Session.Run("gpromote Gunnar");
        Assert.Equal(GuildRank.Officer, RankOf("Gunnar"));
        _host.Session.Run("gdemote Gunnar");
        Assert.Equal(GuildRank.Member, RankOf("Gunnar"));
        _host.Session.Run("gsetpublic yes");
        // Only on or off are accepted, so "yes" prints the usage line and changes nothing.
        Assert.Equal("길드 공개 여부 설정(리더/임원): gsetpublic <on|off>", LastConsoleLine());
        _host.Session.Run("gsetpublic on");
        _host.Session.Run("gsetdesc Raiders of the north");
        Assert.True(GuildManager.MyGuildIsPublic);
        // The new description goes out to members as a notice carrying the text.
        Assert.Contains(("guild_description_set", "Raiders of the north"), NoticesTo(gunnar));

        _host.Session.Run("gkick Gunnar");
        Assert.Single(GuildManager.GetRosterSnapshot());
        // The kicked peer is sent a GuildState whose first arg is empty, which leaves him with no
        // guild.
        Assert.Contains(GameHost.SentRpcs, r => r.target == gunnar && r.method == "JaldaRel_GuildState" && (string)r.args[0] == "");
        _host.Session.Run("gdisband");
        Assert.False(GuildManager.IsInGuild);
        _host.Session.Run("gleave");
        Assert.Equal("You are not in a guild.", LastConsoleLine());
    }

    [Fact]
    public void GinfoPrintsTheGuildItsLevelAndEachMembersRank()
    {
        Fresh("Helga");
        _host.Session.Run("gcreate Wolves");
        _host.Session.Run("ginvite Helga");
        _host.Session.Run("rpc Helga JaldaRel_GuildRequest accept Wolves");
        // The count is taken first so that Skip yields only what ginfo prints. That is a header
        // line with name, level, member count against GuildMaxMembersValue, visibility and open
        // join, then one line per member with the leader first.
        int before = Lines(Console.instance).Count;
        _host.Session.Run("ginfo");
        Assert.Equal(new[]
        {
            $"[Guild] Wolves  Lv 1  (2/{SkillTreeConfig.GuildMaxMembersValue})  Private  Open join: Off",
            "  [Leader] Player - Online",
            "  [Member] Helga - Online"
        }, Lines(Console.instance).Skip(before));
        Assert.StartsWith("Wolves (2/", MessageHud.instance.m_shownMessages.Last(m => m.type == MessageHud.MessageType.Center).text);
    }

    [Fact]
    public void GautojoinByTheLeaderLetsAnyoneJoinThePublicGuild()
    {
        Fresh("Ketil");
        _host.Session.Run("gcreate Boars");
        _host.Session.Run("gsetpublic on");
        _host.Session.Run("gautojoin on");
        // Open join is set only after the guild is public. Ketil's plain join request then makes
        // him a Member with no invite.
        Assert.True(GuildManager.MyGuildOpenJoin);
        _host.Session.Run("rpc Ketil JaldaRel_GuildRequest join Boars");
        Assert.Equal(GuildRank.Member, RankOf("Ketil"));
        _host.Session.Run("gautojoin off");
        Assert.False(GuildManager.MyGuildOpenJoin);
    }

    [Fact]
    public void GuildChatReachesOnlyTheGuildAndSlashAGoesBackToNormal()
    {
        Fresh("Hallvard", "Magnus");
        _host.Session.Run("chat /g hello");
        // Without a guild, /g with text is refused in grey. The assertion reads the line just
        // before the buffer's last one.
        Assert.Equal("<color=#bbbbbb>You are not in a guild.</color>", Lines(Chat.instance)[^2]);

        _host.Session.Run("gcreate Elks");
        _host.Session.Run("ginvite Hallvard");
        _host.Session.Run("rpc Hallvard JaldaRel_GuildRequest accept Elks");
        GameHost.SentRpcs.Clear();
        _host.Session.Run("chat /g hello guild");
        Assert.Equal("<color=#ff9a2e>[Guild] Player</color>: hello guild", Lines(Chat.instance).Last());
        Assert.Contains(GameHost.SentRpcs, r => r.target == HostFixture.PeerOf("Hallvard") && r.method == "JaldaRel_GuildChat" && (string)r.args[1] == "hello guild");
        // Magnus is not a member, so he gets nothing. The message is also never broadcast as an
        // ordinary ChatMessage.
        Assert.DoesNotContain(GameHost.SentRpcs, r => r.target == HostFixture.PeerOf("Magnus") || r.method == "ChatMessage");

        _host.Session.Run("chat /a");
        _host.Session.Run("chat hello all");
        // After /a, plain chat goes to ZRoutedRpc.Everybody as ChatMessage, with the text in
        // args[3].
        Assert.Contains(GameHost.SentRpcs, r => r.target == ZRoutedRpc.Everybody && r.method == "ChatMessage" && (string)r.args[3] == "hello all");
    }

    [Fact]
    public void PartyChatReachesOnlyThePartyMembers()
    {
        Fresh("Njal", "Orm");
        long njal = HostFixture.PeerOf("Njal");
        // The party state args are the leader id, then id:name pairs separated by ';'. This state
        // puts the local player in Njal's party and leaves Orm out.
        _host.Session.Run($"rpc Njal JaldaRel_PartyState {njal} {njal}:Njal;{ZNet.GetUID()}:Player");
        GameHost.SentRpcs.Clear();
        _host.Session.Run("chat /p hello party");
        Assert.Equal("<color=#8ec9ff>[Party] Player</color>: hello party", Lines(Chat.instance).Last());
        // Exactly one RPC goes out: the party chat to Njal. The sender gets no copy by RPC, and
        // Orm gets nothing.
        Assert.Equal(new[] { (njal, "CST_Party_ChatMsg") }, GameHost.SentRpcs.Select(r => (r.target, r.method)));
        // Resends the state without the local player, so later tests start outside the party.
        _host.Session.Run($"rpc Njal JaldaRel_PartyState {njal} {njal}:Njal");
    }

    [Fact]
    public void AnInviteShowsThePromptAndAcceptJoins()
    {
        Fresh("Ragnar");
        _host.Session.Run("rpc Ragnar JaldaRel_GuildRequest create Bears");
        _host.Session.Run("rpc Ragnar JaldaRel_GuildRequest invite Player");
        // Single also proves that one invite opens exactly one prompt.
        var prompt = Object.FindObjectsOfType<GuildInvitePromptUI>().Single();
        Assert.Contains(prompt.GetComponentsInChildren<UnityEngine.UI.Text>(), t => t.text == "Ragnar invites you to the guild Bears.");
        _host.Session.Run("click Btn_Accept");
        Assert.Equal("Bears", GuildManager.MyGuildName);
        Assert.Equal(GuildRank.Member, RankOf("Player"));
        // Accepting closes the prompt as well as joining the guild.
        Assert.Empty(Object.FindObjectsOfType<GuildInvitePromptUI>());
    }

    // ── Rules ──

    [Fact]
    public void DeclineEscapeAndTheTwentySecondTimeoutEachRejectTheInvite()
    {
        Fresh("Solveig");
        long solveig = HostFixture.PeerOf("Solveig");
        _host.Session.Run("rpc Solveig JaldaRel_GuildRequest create Owls");
        // Each answer except the last follows a fresh invite. Waiting 19 s stays inside the
        // 20-second limit, so nothing is declined yet. The extra 1.5 s then brings that same
        // invite to 20.5 s, and the timeout declines it.
        foreach (string answer in new[] { "click Btn_Decline", "key Escape", "wait 19", "wait 1.5" })
        {
            if (answer != "wait 1.5") _host.Session.Run("rpc Solveig JaldaRel_GuildRequest invite Player");
            GameHost.SentRpcs.Clear();
            _host.Session.Run(answer);
            bool declined = NoticesTo(solveig).Contains(("guild_invite_declined", "Player"));
            Assert.Equal(answer != "wait 19", declined);
        }
        Assert.False(GuildManager.IsInGuild);
        _host.Session.Run("gjoin Owls");
        // Owls was never made public, so a direct join is refused as invite-only.
        Assert.Equal("[Guild] Owls takes new members by invite only.", LastConsoleLine());
    }

    [Fact]
    public void OfficersManageMembersButOnlyTheLeaderRanksAndDisbands()
    {
        Fresh("Thora", "Ulf", "Vidar");
        long thora = HostFixture.PeerOf("Thora"), ulf = HostFixture.PeerOf("Ulf");
        _host.Session.Run("gcreate Hawks");
        _host.Session.Run("ginvite Thora");
        _host.Session.Run("rpc Thora JaldaRel_GuildRequest accept Hawks");
        _host.Session.Run("gpromote Thora");
        // Thora is now an Officer, so her invite is allowed and Ulf joins as a Member.
        _host.Session.Run("rpc Thora JaldaRel_GuildRequest invite Ulf");
        _host.Session.Run("rpc Ulf JaldaRel_GuildRequest accept Hawks");
        Assert.Equal(GuildRank.Member, RankOf("Ulf"));

        _host.Session.Run("rpc Ulf JaldaRel_GuildRequest invite Vidar");
        _host.Session.Run("rpc Thora JaldaRel_GuildRequest kick Player");
        _host.Session.Run("rpc Thora JaldaRel_GuildRequest promote Ulf");
        _host.Session.Run("rpc Thora JaldaRel_GuildRequest disband -");
        // Thora's kick of the leader, her promotion and her disband are each refused: three rank
        // errors in all. Ulf's invite is refused too, because he is only a Member.
        Assert.Equal(3, NoticesTo(thora).Count(n => n.key == "guild_error_rank"));
        Assert.Contains(("guild_error_rank", ""), NoticesTo(ulf));
        // The three members are Player, Thora and Ulf. Vidar's invite was refused, so he never
        // joined.
        Assert.Equal(3, GuildManager.GetRosterSnapshot().Count);

        _host.Session.Run("rpc Thora JaldaRel_GuildRequest kick Ulf");
        Assert.DoesNotContain(GuildManager.GetRosterSnapshot(), m => m.Name == "Ulf");
        _host.Session.Run("gleave");
        _host.Session.Run("rpc Thora JaldaRel_GuildRequest forcedisband Hawks");
        // With the leader gone, the lone officer is sent a state ending "|Thora:Leader". That
        // shows the name|member:rank;... layout of the state string.
        Assert.Contains(GameHost.SentRpcs, r => r.target == thora && r.method == "JaldaRel_GuildState" && ((string)r.args[0]).EndsWith("|Thora:Leader"));
        // Being guild leader is not enough to forcedisband; the request is refused with
        // guild_error_admin_only.
        Assert.Contains(("guild_error_admin_only", ""), NoticesTo(thora));
        // Run from the host console, forcedisband succeeds by name, even though the local player
        // has already left Hawks.
        _host.Session.Run("gforcedisband Hawks");
        Assert.Contains(("guild_disbanded", "Hawks"), NoticesTo(thora));
    }

    [Fact]
    public void AGuildTakesNoMoreThanGuildMaxMembers()
    {
        Fresh("Yngve", "Zora");
        // The cap is set in finally back to 20, because the config outlives this test and later
        // guilds would otherwise stay capped at 2.
        SkillTreeConfig.GuildMaxMembers.Value = 2;
        try
        {
            _host.Session.Run("gcreate Foxes");
            _host.Session.Run("gsetpublic on");
            _host.Session.Run("gautojoin on");
            _host.Session.Run("rpc Yngve JaldaRel_GuildRequest join Foxes");
            _host.Session.Run("rpc Zora JaldaRel_GuildRequest join Foxes");
            // Yngve fills the second slot. Zora's auto-join is then refused with guild_error_full
            // carrying the cap.
            Assert.Contains(("guild_error_full", "2"), NoticesTo(HostFixture.PeerOf("Zora")));
            _host.Session.Run("ginvite Zora");
            // The leader's invite is held to the same cap and refused on the console.
            Assert.Equal("[Guild] The guild is full (2 members).", LastConsoleLine());
            Assert.Equal(2, GuildManager.GetRosterSnapshot().Count);
        }
        finally
        {
            SkillTreeConfig.GuildMaxMembers.Value = 20;
        }
    }

    [Fact]
    public void APublicGuildWithoutOpenJoinRefusesAndTellsItsOfficers()
    {
        Fresh("Arne", "Sverre");
        _host.Session.Run("gcreate Stags");
        _host.Session.Run("rpc Arne JaldaRel_GuildRequest join Stags");
        // A private guild refuses a join request with guild_error_closed.
        Assert.Contains(("guild_error_closed", "Stags"), NoticesTo(HostFixture.PeerOf("Arne")));
        Assert.Single(GuildManager.GetRosterSnapshot());

        _host.Session.Run("gsetpublic on");
        _host.Session.Run("rpc Sverre JaldaRel_GuildRequest join Stags");
        // A public guild without open join asks the request through to the leader's console with
        // the ginvite hint, and admits no one.
        Assert.Equal("[Guild] Sverre asks to join the guild (ginvite Sverre).", LastConsoleLine());
        Assert.Single(GuildManager.GetRosterSnapshot());
    }

    [Fact]
    public void ALeavingLeaderHandsOverAndGuildModeEndsWithTheGuild()
    {
        Fresh("Dagny", "Egil");
        _host.Session.Run("gcreate Crows");
        foreach (string peer in new[] { "Dagny", "Egil" })
        {
            _host.Session.Run("ginvite " + peer);
            _host.Session.Run($"rpc {peer} JaldaRel_GuildRequest accept Crows");
        }
        // Egil joined after Dagny, but once promoted he is the one made leader when the leader
        // leaves.
        _host.Session.Run("gpromote Egil");
        _host.Session.Run("chat /g");
        Assert.Equal("<color=#ff9a2e>Chat mode: Guild</color>", Lines(Chat.instance).Last());

        _host.Session.Run("gleave");
        // Leaving the guild also resets chat from Guild mode to Normal.
        Assert.Equal("<color=#bbbbbb>You are no longer in a guild. Chat mode: Normal</color>", Lines(Chat.instance).Last());
        Assert.Contains(GameHost.SentRpcs, r => r.target == HostFixture.PeerOf("Egil") && r.method == "JaldaRel_GuildState" && ((string)r.args[0]).EndsWith("|Egil:Leader;Dagny:Member"));

        _host.Session.Run("chat /s hey");
        // Shout mode sends a ChatMessage whose args[1] is the Shout talker type, with the text
        // upper-cased.
        Assert.Contains(GameHost.SentRpcs, r => r.method == "ChatMessage" && (int)r.args[1] == (int)Talker.Type.Shout && (string)r.args[3] == "HEY");
        // Puts chat back in normal mode, though Fresh resets it too.
        _host.Session.Run("chat /a");
    }
}
