/*
 * Checks how effects and sounds sent by other peers play on this client, in the shared host. Meet
 * sets up a player far from the origin with a joined peer and a monster, and reuses that scene
 * while the same player stays local. Fill turns a row's placeholders into positions and ids, and
 * Shown finds active objects by name. Each test compares those objects before and after it
 * delivers an RPC. The tests cover registration of the names, where each effect appears and when
 * it goes, echoes from the player's own id, the receive distance, a bit-packed storm strike replay
 * and a sound played without its prefab.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace JaldaRel.Tests;

// Effects and sounds that other peers send: each arrives as a routed RPC through the host's `rpc` verb.
[Collection("host")]
public class EffectNetworkTests
{
    private readonly HostFixture _host;
    /// <summary>
    /// Static, so each Meet in the run joins a new name: FxPeer1, FxPeer2 and so on.
    /// </summary>
    private static int _peers;

    public EffectNetworkTests(HostFixture host)
    {
        _host = host;
    }

    // One row per file that plays a received effect or sound: the RPC line ({P} is 2 m beside the player, {U} the
    // sender's peer id, {Z} its character, {M} a monster), the objects it shows, and how long they last at most.
    public static TheoryData<string, string, float> Families => new TheoryData<string, string, float>
    {
        { "CaptainVFX_PlayCustom vfx_sledge_hit {P} 2", "vfx_sledge_hit(Clone)", 2.5f },
        { "CaptainVFX_RogueFog 0 {P} 10", "Rogue_FogHaze(Clone)", 7.5f },
        { "CaptainVFX_Whirlwind 0 {Z}", "Pole_Whirlwind(Clone)", 33f },
        { "CST_WhirlwindFx 1 {P} 1,0,0", "Whirl_Hit1(Clone)", 4.5f },
        { "CST_SpearFrostFx {P} 1,0,0 2,0,0", "Frost_Hit(Clone)|FireRainSfx_spear_frost_hit|FireRainSfx_spear_frost_pierce", 4.5f },
        { "CaptainVFX_SpearRush {P} {P+8} 2,1,0.5", "Spear_Rush(Clone)", 2.5f },
        { "CaptainVFX_ShieldCharge 1 {P} 0,0,0", "Shield_Gather(Clone)", 3.5f },
        { "CST_FuryHammerVFX 0 {P} 1,1,0", "Fury_Hit1(Clone)", 4f },
        { "CaptainVFX_ReturnFx 1 {P} 0,0,0", "ReturnFx_Arrive(Clone)|sfx_dverger_heal_finish(Clone)", 5.5f },
        { "CaptainVFX_RushSlash {P} 1,0,0 0,0,0", "Rush_Slash(Clone)", 2f },
        { "CaptainVFX_ExplosiveArrow 3 {P} 1", "Bow_ExplosiveBlast(Clone)|ExplosiveArrowSfx_explosive_arrow_blast|CST_QuiverBlastLight", 7f },
        { "CaptainVFX_KnifeStack 3 {P} 1", "Knife_BurstBig(Clone)", 4f },
        { "CaptainVFX_TankerCry 0 {P} 10,0,0", "Tank_CryBurst(Clone)", 5.5f },
        { "CaptainVFX_StaffFanCast 0 {P} 1", "Fan_Blast(Clone)|FireRainSfx_staff_fancast_blast", 2f },
        { "CaptainFanCast_Summon {U}", "Fan_Summon(Clone)|Fan_Arc(Clone)|FireRainSfx_staff_fancast_form", 9.5f },
        { "CaptainVFX_ArrowRain 0 {P} 5,3,0", "Rain_Circle(Clone)", 4f },
        { "CaptainVFX_FireRain 0 {P} 0,0,0", "FireRain_Cast(Clone)|FireRainSfx_firerain_cast", 3f },
        { "CaptainVFX_StaffHeal 0 {P} 10,0,0", "Heal_Nova(Clone)|Heal_Caster(Clone)|FireRainSfx_staff_heal_cast", 3f },
        { "CST_ProducerBuffVFX 5 0", "ProducerBuff_Cast(Clone)|ProducerBuff_Aura(Clone)", 5.5f },
        { "CST_ShockwaveSlamVFX 0 {P} 0,0,0", "ShockwaveSlam_C(Clone)", 6.5f },
        { "CST_ShockwaveSlamAudio 1 {P} 0,0,0", "ShockwaveSlamSfx_shockwave_slam_impact|ShockwaveSlamSfx_shockwave_slam_debris", 1f },
        { "CST_PaladinJudgmentAudio 0 {P} 0,0,0", "PaladinJudgmentSfx_paladin_judgment_summon", 1f },
        { "CST_PaladinJudgmentFx 1 {P} 1,1,1", "Judgment_Mace_Strike(Clone)", 6.5f },
        { "CST_PaladinHealFx 0 {U},0,0 3,0,1", "fx_paladin_heal_cast(Clone)", 3.5f },
        { "CST_BerserkerFx 0 {P} 5,0,0", "fx_berserker_rage_start(Clone)", 5.5f },
        { "CST_AssassinHeartVFX 0 {P} 1,0,1", "Assassin_Vanish(Clone)", 1.5f },
        { "CST_GuardVfx 1 1 5", "Guard_Shield(Clone)|Guard_TankerAura(Clone)", 6f },
        { "CST_StormStrikeFx 1 {P} 0,0,0", "StormStrike_Hit(Clone)", 1.5f },
        { "CST_SynergyFx 1 {P} 2,0,0", "Synergy_Bind(Clone)", 4.5f },
        { "CST_TankerHook {M} {P} 0,0,1", "Hook_Throw(Clone)|Hook_Anchor(Clone)|HookSfx_hook_latch|CST_HookBindVFX", 3.5f },
    };

    // Every active object in the scene, children included (the bundles' own blank prefabs stay inactive).
    private static List<GameObject> Shown(string name) => EngineHost.RootObjects
        .SelectMany(r => r.GetComponentsInChildren<Transform>(true))
        .Where(t => t.name == name && t.gameObject.activeInHierarchy)
        .Select(t => t.gameObject).ToList();

    // A fresh player far from the origin, another peer beside it and a monster in front of it.
    private static (string peer, Player player, Vector3 at) _met;

    /// <summary>
    /// Gives back the peer's name and the player. A new player from another test, or another
    /// position, makes the scene be set up again.
    /// </summary>
    private (string peer, Player player) Meet(Vector3 at)
    {
        // Rows of one test share the scene set up for the first of them while that player is still the local one.
        if (_met.player != null && _met.player == Player.m_localPlayer && _met.at == at) return (_met.peer, _met.player);
        Player player = _host.NewPlayer();
        player.transform.position = at;
        string peer = "FxPeer" + (++_peers);
        _host.Session.Run("join " + peer);
        // The monster is named after the peer, and Fill finds it by that name for {M}.
        _host.Session.Run("spawn " + peer + "Target 0 6");
        _met = (peer, player, at);
        return (peer, player);
    }

    private static string Fill(string line, string peer, Vector3 p)
    {
        // Takes the last player with the peer's name.
        Player other = Player.GetAllPlayers().Last(x => x.GetPlayerName() == peer);
        // Up to two decimals: (702, 0, 700) becomes "702,0,700", and {P+8} then gives "710,0,700".
        string V(Vector3 v) => $"{v.x:0.##},{v.y:0.##},{v.z:0.##}";
        return line.Replace("{P+8}", V(p + new Vector3(8f, 0f, 0f))).Replace("{P}", V(p))
            .Replace("{U}", other.GetOwner().ToString()).Replace("{Z}", other.GetZDOID().ToString())
            .Replace("{M}", GameHost.FindCharacter(peer + "Target").GetZDOID().ToString());
    }

    [Fact]
    public void TheWorldLoadRegistersEveryEffectAndSoundRpc()
    {
        string[] names =
        {
            "CaptainVFX_PlayCustom", "CaptainVFX_PlayOnPlayer", "CaptainVFX_RogueFog", "CaptainVFX_Whirlwind", "CST_WhirlwindFx",
            "CST_SpearFrostFx", "CST_WhirlwindPull", "CaptainVFX_SpearRush", "CaptainVFX_ShieldCharge", "CST_FuryHammerVFX",
            "CaptainVFX_ReturnFx", "CaptainVFX_RushSlash", "CaptainVFX_ExplosiveArrow", "CaptainVFX_KnifeStack", "CaptainVFX_TankerCry",
            "CaptainVFX_StaffFanCast", "CaptainVFX_ArrowRain", "CaptainVFX_FireRain", "CaptainVFX_StaffHeal", "CST_ProducerBuffVFX",
            "CST_ShockwaveSlamAudio", "CST_ShockwaveSlamVFX", "CST_PaladinJudgmentAudio", "CST_PaladinJudgmentFx", "CST_PaladinGuardZone",
            "CST_BerserkerFx", "CST_GuardVfx", "CST_AssassinHeartVFX", "CST_StormStrikeFx", "CST_PaladinHealFx", "CST_SynergyFx",
            "CST_SynergyApply", "CaptainFanCast_Summon", "CaptainFanCast_Summon2", "CaptainFanCast_Cancel",
        };
        Assert.All(names, n => Assert.True(GameHost.IsRpcRegistered(n), n + " is not registered"));
    }

    [Theory]
    [MemberData(nameof(Families))]
    public void APeersEffectShowsNearThePlayerThenGoesAway(string line, string shown, float lifetime)
    {
        // Sent 2 m beside the player, at (702, 0, 700).
        Vector3 at = new Vector3(700f, 0f, 700f);
        (string peer, _) = Meet(at);
        string[] names = shown.Split('|');
        // Objects left over from earlier rows in the shared scene are set aside, so only new ones
        // count.
        var before = names.SelectMany(Shown).ToHashSet();

        _host.Session.Run("rpc " + peer + " " + Fill(line, peer, at + new Vector3(2f, 0f, 0f)));
        // A short wait lets the received RPC spawn its objects.
        _host.Session.Run("wait 0.2");
        var fresh = names.ToDictionary(n => n, n => Shown(n).Where(g => !before.Contains(g)).ToList());
        Assert.All(names, n => Assert.NotEmpty(fresh[n]));
        // Every new object lies within 12 m of the player.
        Assert.All(fresh.Values.SelectMany(g => g), g => Assert.InRange(Vector3.Distance(g.transform.position, at), 0f, 12f));
        // A sound object's clip is CST_ plus the part after Sfx_: FireRainSfx_spear_frost_hit
        // should play CST_spear_frost_hit.
        foreach (var sound in names.Where(n => n.Contains("Sfx_")))
            Assert.Equal("CST_" + sound.Substring(sound.IndexOf("Sfx_") + 4), fresh[sound][0].GetComponent<AudioSource>().clip.name);

        // Invariant culture so the wait reads 2.5, not 2,5.
        _host.Session.Run("wait " + lifetime.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // A destroyed Unity object compares equal to null, so every one must be gone after its
        // lifetime.
        Assert.All(fresh.Values.SelectMany(g => g), g => Assert.True(g == null, g?.name + " outlived its lifetime"));
    }

    [Fact]
    public void TheSendersOwnEchoShowsNothing()
    {
        // A separate spot, so these checks do not count the previous test's objects.
        Vector3 at = new Vector3(760f, 0f, 700f);
        foreach (object[] row in Families)
        {
            string line = (string)row[0];
            if (line.StartsWith("CST_TankerHook")) continue; // the hook plays on every peer, the caster too
            (string peer, _) = Meet(at);
            string[] names = ((string)row[1]).Split('|');
            var before = names.SelectMany(Shown).ToHashSet();
            // Sent from id 1, the local player's own id, as an echo of its own cast.
            _host.Session.Run("rpc 1 " + Fill(line, peer, at + new Vector3(2f, 0f, 0f)));
            _host.Session.Run("wait 0.2");
            Assert.All(names, n => Assert.DoesNotContain(Shown(n), g => !before.Contains(g)));
        }
    }

    [Fact]
    public void EffectsFartherThanTheReceiveDistanceAreNotShown()
    {
        Vector3 at = new Vector3(820f, 0f, 700f);
        (string peer, _) = Meet(at);
        int Fog() => Shown("Rogue_FogHaze(Clone)").Count;
        int Frost() => Shown("Frost_Hit(Clone)").Count;

        int fog = Fog();
        // The player stands at x 820: 91 m away the fog is not shown, while 89 m away it is.
        _host.Session.Run($"rpc {peer} CaptainVFX_RogueFog 0 911,0,700 10");
        Assert.Equal(fog, Fog());
        _host.Session.Run($"rpc {peer} CaptainVFX_RogueFog 0 909,0,700 10");
        Assert.Equal(fog + 1, Fog());

        // Spear frost reaches farther: 120 m.
        int frost = Frost();
        // 110 m away the frost still shows; 121 m away it does not.
        _host.Session.Run($"rpc {peer} CST_SpearFrostFx 930,0,700 1,0,0 2,0,0");
        Assert.Equal(frost + 1, Frost());
        _host.Session.Run($"rpc {peer} CST_SpearFrostFx 941,0,700 1,0,0 2,0,0");
        Assert.Equal(frost + 1, Frost());
    }

    [Fact]
    public void AStormStrikeReplayedFromItsBitPackedRpcMatchesTheCastersOwn()
    {
        // A Rogue with storm strike who casts it with knives at Knives 20.
        Player player = _host.NewPlayer("Rogue", "rogue_storm_strike");
        player.transform.position = new Vector3(880f, 0f, 700f);
        _host.Session.Run("equip KnifeFlint Knives 20");
        string peer = "FxPeer" + (++_peers);
        _host.Session.Run("join " + peer);
        GameHost.SentRpcs.Clear();
        _host.Session.Run("key V");
        // Exactly one storm strike RPC with zero in the low four bits of its first argument must
        // be sent; its arguments are replayed below.
        var sent = GameHost.SentRpcs.Single(r => r.method == "CST_StormStrikeFx" && ((int)r.args[0] & 0xF) == 0);
        // Watches the caster's own storm to the end before the replay.
        var own = Watch();

        // Moved 60 m away, the same player now stands in for a receiver.
        player.transform.position = new Vector3(880f, 0f, 760f); // a receiver 60 m away
        long peerId = ZNet.instance.GetPeers().First(x => x.m_playerName == peer).m_uid;
        // The same arguments come back as if sent by the joined peer.
        GameHost.DeliverRpc(peerId, "CST_StormStrikeFx", sent.args);
        var replay = Watch();

        // Both storms use the configured vortex count, and the replay matches the cast's scale,
        // reach and duration within the given margins.
        Assert.Equal(RogueStormStrike_ConfigCount(), own.count);
        Assert.Equal(own.count, replay.count);
        Assert.Equal(own.castScale, replay.castScale, 3);
        Assert.Equal(own.reach, replay.reach, 0);
        Assert.InRange(replay.seconds - own.seconds, -0.2f, 0.2f);
    }

    private static int RogueStormStrike_ConfigCount() => JaldaRel.SkillTree.RogueStormStrike_Config.CountValue;

    // Follows the storm's vortices until the last is gone: how many, how far from the cast they went, how long it took.
    private (int count, float castScale, float reach, float seconds) Watch()
    {
        // Holds the cast and every vortex seen; the count below subtracts the cast.
        var seen = new HashSet<GameObject>();
        GameObject cast = null;
        Vector3 origin = Vector3.zero;
        float reach = 0f, seconds = 0f, castScale = 0f;
        // Steps 0.1 s of game time at a time, for at most 30 s.
        while (seconds < 30f)
        {
            // The first cast not yet seen is kept once found.
            cast ??= Shown("StormStrike_Cast(Clone)").FirstOrDefault(g => !seen.Contains(g));
            // A zero scale marks that the cast has not been recorded yet, so scale and origin are
            // taken only once.
            if (cast != null && castScale == 0f)
            {
                castScale = cast.transform.localScale.x;
                origin = cast.transform.position;
                seen.Add(cast);
            }
            var vortices = Shown("StormStrike_Vortex(Clone)");
            foreach (var v in vortices)
            {
                seen.Add(v);
                // Distance is measured flat, ignoring height.
                reach = Mathf.Max(reach, Vector3.Distance(new Vector3(v.transform.position.x, 0f, v.transform.position.z), new Vector3(origin.x, 0f, origin.z)));
            }
            // Ends once the cast is known, at least one vortex has been seen (the set holds more
            // than the cast) and none is left active.
            if (castScale != 0f && vortices.Count == 0 && seen.Count > 1) break;
            _host.Session.Run("wait 0.1");
            seconds += 0.1f;
        }
        return (seen.Count - 1, castScale, reach, seconds);
    }

    [Fact]
    public void ASenderWithoutTheFrostPrefabsIsHeardButNotSeen()
    {
        // The sender stands 2 m from the player at (942, 0, 700).
        Vector3 at = new Vector3(940f, 0f, 700f);
        (string peer, _) = Meet(at);
        int frost = Shown("Frost_Hit(Clone)").Count;
        var sounds = Shown("FireRainSfx_spear_frost_pierce").ToHashSet();
        _host.Session.Run("wait 1");
        _host.Session.Run($"rpc {peer} CST_SpearFrostFx 942,0,700 1,0,0 -2,0,0");
        // No new frost hit appears, yet a new pierce sound plays.
        Assert.Equal(frost, Shown("Frost_Hit(Clone)").Count);
        Assert.Contains(Shown("FireRainSfx_spear_frost_pierce"), g => !sounds.Contains(g));
    }
}
