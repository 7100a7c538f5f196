/*
 * Checks how the party's map features react to party state, member vitals and RPCs sent from
 * peers: death notices and pins, shared pings and their beacon pillars, member pins and edge
 * arrows, and rings under members' characters. The helpers read results back from the scene. They
 * find small-map pin children by name and root objects for beacons and rings, and SmallMapGuiPos
 * turns a world spot into the pin position expected there. The tests share one host, so Join only
 * connects peers that are missing, and Dispose clears the party and closes the large map after
 * each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JaldaRel.MMO_System;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace JaldaRel.Tests;

// The party's map pins, pings, death alerts and rings, as the members' peers send them.
[Collection("host")]
public class PartyMapTests : IDisposable
{
    private readonly HostFixture _host;

    public PartyMapTests(HostFixture host)
    {
        _host = host;
    }

    // Each test leaves the party and goes back to the small map.
    public void Dispose()
    {
        // The state names a leader of 0 and the lone entry 0:nobody but not the local player,
        // which takes the player out of any party.
        _host.Session.Run("rpc 1 JaldaRel_PartyState 0 0:nobody");
        // Pressing M toggles the map, so the key is sent only while the large map is open.
        if (Minimap.instance.m_mode == Minimap.MapMode.Large) _host.Session.Run("key M");
    }

    private long Join(string name)
    {
        // Peers outlive each test on the shared host, so the join is skipped when a peer with that
        // name is already connected.
        if (ZNet.instance.GetPeers().All(p => p.m_playerName != name)) _host.Session.Run("join " + name);
        return HostFixture.PeerOf(name);
    }

    // The party state as the leader's peer sends it; the local player is a member.
    private void FormParty(long leader, params long[] members)
    {
        // Entries are "peerId:name", with each name read from ZNet's peer. The local player is
        // appended as "Player", and the state is sent from the leader's own peer.
        string list = string.Join(";", members.Select(m => m + ":" + ZNet.instance.GetPeer(m).m_playerName));
        _host.Session.Run($"rpc {leader} JaldaRel_PartyState {leader} {list};{ZNet.GetUID()}:Player");
    }

    /// <summary>
    /// Vitals fields in the same order as in the combat tests, with max hp fixed at 100, so an hp
    /// of 50 means half health.
    /// </summary>
    private static string Vitals(float hp, Vector3 pos, string job) => $"{hp};100;50;100;0;0;{pos.x};{pos.y};{pos.z};{job};5;10";

    private static List<RectTransform> MapMarkers(string name)
        => Minimap.instance.m_pinRootSmall.Cast<Transform>().Where(t => t.name == name).Cast<RectTransform>().ToList();

    private static Vector2 SmallMapGuiPos(Vector3 world)
    {
        RawImage map = Minimap.instance.m_mapImageSmall;
        // Converts the world spot to map coordinates and then to a local GUI position within the
        // small map's current uvRect and rect; a pin at that spot should have this
        // anchoredPosition.
        Minimap.instance.WorldToMapPoint(world, out float mx, out float my);
        return Minimap.instance.MapPointToLocalGuiPos(mx, my, map.uvRect, map.rectTransform.rect);
    }

    /// <summary>
    /// Each beacon is a root object holding LineRenderers. Only the child named "Pillar" is
    /// counted, and its position 0 is treated as the beacon's foot.
    /// </summary>
    private static List<LineRenderer> BeaconPillars()
        => EngineHost.RootObjects.Where(o => o.name == "CST_PartyPingBeaconVFX")
            .SelectMany(o => o.GetComponentsInChildren<LineRenderer>()).Where(l => l.gameObject.name == "Pillar").ToList();

    /// <summary>
    /// Rings are root objects named by peer id; the result is null once the ring is gone.
    /// </summary>
    private static LineRenderer Ring(long peer)
        => EngineHost.RootObjects.FirstOrDefault(o => o.name == "CST_PartyRing_" + peer)?.GetComponent<LineRenderer>();

    [Fact]
    public void AMembersDeathPinsTheSpotWithANoticeAndTheLocalDeathIsSentToEachMember()
    {
        Player player = _host.NewPlayer();
        player.transform.position = new Vector3(600f, 0f, 600f);
        long astrid = Join("Astrid"), bjorn = Join("Bjorn");
        FormParty(astrid, astrid, bjorn);

        // Printed captures the console output of the command, where the party chat line appears.
        string printed = _host.Printed($"rpc {astrid} CSTP2_Death Astrid 620,0,590");
        Assert.Equal("Astrid has died.", HostFixture.LastCenterMessage());
        Assert.Contains("[chat] <color=#ff8e8e>[Party] Astrid has died.</color>", printed);
        _host.Session.Run("wait 0.1");
        // After 0.1 s there is exactly one death pin, at the reported spot.
        RectTransform pin = Assert.Single(MapMarkers("pin_Death"));
        Assert.Equal(SmallMapGuiPos(new Vector3(620f, 0f, 590f)), pin.anchoredPosition);

        // The death pin is gone 31 s later.
        _host.Session.Run("wait 31");
        Assert.Empty(MapMarkers("pin_Death"));

        GameHost.SentRpcs.Clear();
        // A 1000 damage hit kills the local player, and its death is sent to every member with the
        // name "Player" and its position.
        _host.Session.Run("hurt 1000");
        foreach (long member in new[] { astrid, bjorn })
            Assert.Contains(GameHost.SentRpcs, r => r.target == member && r.method == "CSTP2_Death"
                && (string)r.args[0] == "Player" && (Vector3)r.args[1] == new Vector3(600f, 0f, 600f));
    }

    [Fact]
    public void APingWithTheModifierGoesOnlyToThePartyWithABeaconAndAMembersPingShowsBlue()
    {
        Player player = _host.NewPlayer();
        player.transform.position = new Vector3(-600f, 0f, 600f);
        long astrid = Join("Astrid"), bjorn = Join("Bjorn");
        FormParty(astrid, astrid, bjorn);
        // Beacons from earlier tests may still exist, so the count is compared against this
        // starting number.
        int beacons = BeaconPillars().Count;

        // M opens the large map, where the ping click is handled.
        _host.Session.Run("key M");
        GameHost.SentRpcs.Clear();
        // Alt+Mouse2 sends the ping only to party members, one RPC each, compared in ascending id
        // order.
        _host.Session.Run("key Alt+Mouse2");
        var shares = GameHost.SentRpcs.Where(r => r.method == "CST_Party_PingShare").ToList();
        Assert.Equal(new[] { astrid, bjorn }, shares.Select(r => r.target).OrderBy(t => t));
        // No ChatMessage means the vanilla ping was not sent as well.
        Assert.DoesNotContain(GameHost.SentRpcs, r => r.method == "ChatMessage");
        Vector3 pinged = (Vector3)shares[0].args[0];
        // The newest pillar stands at the pinged x and z; its height is not compared.
        Vector3 foot = BeaconPillars().Last().GetPosition(0);
        Assert.Equal(new Vector2(pinged.x, pinged.z), new Vector2(foot.x, foot.z));
        Assert.Equal(beacons + 1, BeaconPillars().Count);
        _host.Session.Run("key M");

        // A ping from a member shows as a blue pin at its spot.
        _host.Session.Run($"rpc {astrid} CST_Party_PingShare -590,0,610 ping-a");
        _host.Session.Run("wait 0.1");
        RectTransform pin = Assert.Single(MapMarkers("pin_Ping"));
        Assert.Equal(new Color(0.25f, 0.55f, 1f, 1f), pin.GetComponent<Image>().color);
        Assert.Equal(SmallMapGuiPos(new Vector3(-590f, 0f, 610f)), pin.anchoredPosition);

        GameHost.SentRpcs.Clear();
        // Removal deletes the pin and is not forwarded again.
        _host.Session.Run($"rpc {astrid} CST_Party_PingRemove ping-a");
        Assert.Empty(MapMarkers("pin_Ping"));
        Assert.DoesNotContain(GameHost.SentRpcs, r => r.method == "CST_Party_PingRemove");
    }

    [Fact]
    public void TheUpkeepExpiresPingsDropsARevivedMembersDeathPinAndSweepsOfflineMembers()
    {
        Player player = _host.NewPlayer();
        player.transform.position = new Vector3(600f, 0f, -600f);
        long astrid = Join("Astrid");
        // 4242 is an id with no connected peer, listed next to Astrid.
        const long ghost = 4242;
        _host.Session.Run($"rpc {astrid} JaldaRel_PartyState {astrid} {astrid}:Astrid;{ghost}:Ghost;{ZNet.GetUID()}:Player");

        // Within 5.5 s the upkeep drops the unconnected member, leaving Astrid as the only other
        // member.
        _host.Session.Run("wait 5.5");
        Assert.Equal(new[] { astrid }, PartyManager.GetOtherMembers().Select(m => m.Key));

        // The shared ping is still shown at 28 s and gone by 31 s.
        _host.Session.Run($"rpc {astrid} CST_Party_PingShare 590,0,-610 ping-b");
        _host.Session.Run("wait 28");
        Assert.Single(MapMarkers("pin_Ping"));
        _host.Session.Run("wait 3");
        Assert.Empty(MapMarkers("pin_Ping"));

        // A report of 50 hp arriving 1 s after the death still leaves the pin in place.
        _host.Session.Run($"rpc {astrid} CSTP2_Death Astrid 610,0,-590");
        _host.Session.Run("wait 1");
        _host.Session.Run($"rpc {astrid} JaldaRel_PartyVitals " + Vitals(50f, new Vector3(610f, 0f, -590f), "Tanker"));
        _host.Session.Run("wait 0.1");
        Assert.Single(MapMarkers("pin_Death"));
        // The same live report, about 4 s after the death, removes the pin.
        _host.Session.Run("wait 3");
        _host.Session.Run($"rpc {astrid} JaldaRel_PartyVitals " + Vitals(50f, new Vector3(610f, 0f, -590f), "Tanker"));
        _host.Session.Run("wait 0.1");
        Assert.Empty(MapMarkers("pin_Death"));
    }

    [Fact]
    public void MembersShowOnTheMapInTheirJobColourWithAnEdgeArrowWhenFarAway()
    {
        Player player = _host.NewPlayer();
        player.transform.position = new Vector3(-600f, 0f, -600f);
        long sigrun = Join("Sigrun"), toke = Join("Toke");
        // Sigrun's body stands 10 m from the player.
        GameHost.FindCharacter("Sigrun").transform.position = new Vector3(-610f, 0f, -600f);
        // Toke's character is out of the loaded area: the scene holds no body of his, so the map no player pin.
        UnityEngine.Object.Destroy(GameHost.FindCharacter("Toke").gameObject);
        FormParty(sigrun, sigrun, toke);
        // The expected colours for each job are read from CaptainJobNameHud.
        CaptainJobNameHud.TryGetJobColor("Paladin", out Color paladin);
        CaptainJobNameHud.TryGetJobColor("Tanker", out Color tanker);

        _host.Session.Run($"rpc {sigrun} JaldaRel_PartyVitals " + Vitals(80f, new Vector3(-610f, 0f, -600f), "Paladin"));
        _host.Session.Run($"rpc {toke} JaldaRel_PartyVitals " + Vitals(0f, new Vector3(-590f, 0f, -620f), "Tanker"));
        _host.Session.Run("wait 0.1");
        // Sigrun's player pin is tinted Paladin and uses a sprite other than the vanilla player
        // sprite.
        Image sigrunPin = MapMarkers("pin_Player").Select(p => p.GetComponent<Image>()).Single(i => i.color.Equals(paladin));
        Assert.NotSame(Minimap.instance.GetSprite(Minimap.PinType.Player), sigrunPin.sprite);
        // Toke is dead at 0 hp and has no body, and he gets a pin_Icon3 pin in Tanker colour at
        // his reported spot.
        RectTransform tokePin = Assert.Single(MapMarkers("pin_Icon3"));
        Assert.Equal(tanker, tokePin.GetComponent<Image>().color);
        Assert.Equal(SmallMapGuiPos(new Vector3(-590f, 0f, -620f)), tokePin.anchoredPosition);

        // With Toke reported 500 m east of the player, off the small map, his pin goes. An arrow
        // named by his id sits at (190, 100) on the right edge, still in Tanker colour.
        _host.Session.Run($"rpc {toke} JaldaRel_PartyVitals " + Vitals(0f, new Vector3(-100f, 0f, -600f), "Tanker"));
        _host.Session.Run("wait 0.1");
        Assert.Empty(MapMarkers("pin_Icon3"));
        RectTransform arrow = Assert.Single(MapMarkers("PartyArrow_" + toke));
        Assert.True((new Vector2(190f, 100f) - arrow.anchoredPosition).magnitude < 0.01f, "the arrow sits on the right edge");
        Assert.Equal(tanker, arrow.GetComponent<Image>().color);

        // After 11 s with no new report, the arrow goes.
        _host.Session.Run("wait 11");
        Assert.Empty(MapMarkers("PartyArrow_" + toke));
    }

    [Fact]
    public void PartyMembersStandInARingOfThePartyColour()
    {
        Player player = _host.NewPlayer();
        player.transform.position = new Vector3(900f, 0f, 900f);
        long sigrun = Join("Sigrun");
        Character sigrunBody = GameHost.FindCharacter("Sigrun");
        sigrunBody.transform.position = new Vector3(905f, 0f, 900f);
        // The state is sent from Sigrun's peer with an entry named Player and one for Sigrun, and
        // a ring appears for each of them.
        _host.Session.Run($"rpc {sigrun} JaldaRel_PartyState 1 1:Player;{sigrun}:Sigrun");
        _host.Session.Run("wait 0.3");

        LineRenderer ring = Ring(sigrun);
        Assert.NotNull(ring);
        Assert.NotNull(Ring(ZNet.GetUID()));
        // The party ring colour is (0.9, 0.15, 0.15).
        Assert.Equal(new Color(0.9f, 0.15f, 0.15f, 1f), ring.startColor);
        // When the body moves 5 m the ring follows within 0.1 s: its first point is 0.6 m along +x
        // from the body and 0.12 m up.
        sigrunBody.transform.position = new Vector3(910f, 0f, 900f);
        _host.Session.Run("wait 0.1");
        Assert.True(Vector3.Distance(new Vector3(910.6f, 0.12f, 900f), ring.GetPosition(0)) < 0.001f);

        // A state without the player removes both rings.
        _host.Session.Run($"rpc {sigrun} JaldaRel_PartyState {sigrun} {sigrun}:Sigrun");
        _host.Session.Run("wait 0.3");
        Assert.Null(Ring(sigrun));
        Assert.Null(Ring(ZNet.GetUID()));
    }

    [Fact]
    public void ADeathCountsOnlyFromAMemberKeepsOnePinEachAndGoesWhenTheMemberLeaves()
    {
        Player player = _host.NewPlayer();
        player.transform.position = new Vector3(0f, 0f, 900f);
        long astrid = Join("Astrid"), bjorn = Join("Bjorn"), sigrun = Join("Sigrun");
        FormParty(astrid, astrid, bjorn);
        // Notices already shown are counted first, so only new ones are checked.
        int notices = MessageHud.instance.m_shownMessages.Count;

        // Sigrun is connected but not in the party, so her death brings neither a notice nor a
        // pin.
        _host.Session.Run($"rpc {sigrun} CSTP2_Death Sigrun 10,0,910");
        _host.Session.Run("wait 0.1");
        Assert.Equal(notices, MessageHud.instance.m_shownMessages.Count);
        Assert.Empty(MapMarkers("pin_Death"));

        // Two deaths from Bjorn leave one pin, at the later spot.
        _host.Session.Run($"rpc {bjorn} CSTP2_Death Bjorn 10,0,910");
        _host.Session.Run($"rpc {bjorn} CSTP2_Death Bjorn -10,0,890");
        _host.Session.Run("wait 0.1");
        RectTransform pin = Assert.Single(MapMarkers("pin_Death"));
        Assert.Equal(SmallMapGuiPos(new Vector3(-10f, 0f, 890f)), pin.anchoredPosition);

        // Re-forming the party without Bjorn drops his pin and his stored death spot, while
        // Astrid's spot stays.
        _host.Session.Run($"rpc {astrid} CSTP2_Death Astrid 20,0,900");
        FormParty(astrid, astrid);
        _host.Session.Run("wait 0.1");
        Assert.Single(MapMarkers("pin_Death"));
        Assert.False(PartyDeathNotice.TryGetDeathPosition(bjorn, out _));
        Assert.True(PartyDeathNotice.TryGetDeathPosition(astrid, out Vector3 spot));
        Assert.Equal(new Vector3(20f, 0f, 900f), spot);
    }

    [Fact]
    public void APingGoesTheVanillaWayWithoutTheModifierOrAPartyAndASharedIdShowsOnce()
    {
        Player player = _host.NewPlayer();
        player.transform.position = new Vector3(0f, 0f, -900f);
        long astrid = Join("Astrid");

        // Without a party, Alt+Mouse2 falls back to the vanilla ChatMessage ping to everybody.
        _host.Session.Run("key M");
        GameHost.SentRpcs.Clear();
        _host.Session.Run("key Alt+Mouse2");
        Assert.Contains(GameHost.SentRpcs, r => r.method == "ChatMessage" && r.target == ZRoutedRpc.Everybody);
        Assert.DoesNotContain(GameHost.SentRpcs, r => r.method == "CST_Party_PingShare");

        // In a party, Mouse2 without Alt is vanilla as well.
        FormParty(astrid, astrid);
        GameHost.SentRpcs.Clear();
        _host.Session.Run("key Mouse2");
        Assert.Contains(GameHost.SentRpcs, r => r.method == "ChatMessage" && r.target == ZRoutedRpc.Everybody);
        Assert.DoesNotContain(GameHost.SentRpcs, r => r.method == "CST_Party_PingShare");
        _host.Session.Run("key M");

        // The same ping id sent twice gives one pin.
        _host.Session.Run($"rpc {astrid} CST_Party_PingShare 10,0,-890 ping-c");
        _host.Session.Run($"rpc {astrid} CST_Party_PingShare 10,0,-890 ping-c");
        _host.Session.Run("wait 0.1");
        Assert.Single(MapMarkers("pin_Ping"));
    }

    [Fact]
    public void ABeaconReplacesOneWithin3MetresKeepsAtMostFiveAndEndsAfterItsSeconds()
    {
        Player player = _host.NewPlayer();
        player.transform.position = new Vector3(-900f, 0f, 0f);
        long astrid = Join("Astrid");
        FormParty(astrid, astrid);

        // (-890,0,0) and (-888,0,1) are about 2.2 m apart, under 3 m, so the second beacon
        // replaces the first and the one pillar left stands at x −888.
        _host.Session.Run($"rpc {astrid} CST_Party_PingShare -890,0,0 beacon-1");
        _host.Session.Run($"rpc {astrid} CST_Party_PingShare -888,0,1 beacon-2");
        _host.Session.Run("wait 0.1");
        Vector3 foot = Assert.Single(BeaconPillars()).GetPosition(0);
        Assert.Equal(-888f, foot.x);

        // Five beacons at x −880 to −840 along z 20 lie 10 m apart and far from −888, so none of
        // them replaces another.
        for (int i = 0; i < 5; i++)
            _host.Session.Run($"rpc {astrid} CST_Party_PingShare {-880 + i * 10},0,20 beacon-x{i}");
        _host.Session.Run("wait 0.1");
        // The cap of five pushes out the −888 beacon, the oldest one.
        Assert.Equal(5, BeaconPillars().Count);
        Assert.DoesNotContain(BeaconPillars(), p => p.GetPosition(0).x == -888f);

        // All of the beacons are gone 10 s later.
        _host.Session.Run("wait 10");
        Assert.Empty(BeaconPillars());
    }
}
