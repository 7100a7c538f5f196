/*
 * Tests the party HUD, fed by vitals from peers, and the skill portal summon prompt, driving the
 * shared host with RPCs, key presses and waits. HpText reads a member's row from the HUD. The
 * summon test checks accepting, declining with Escape and declining by timeout.
 */
using System.Linq;
using JaldaRel.Gui;
using JaldaRel.MMO_System;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace JaldaRel.Tests;

[Collection("host")]
public class PartyTests
{
    private readonly HostFixture _host;

    public PartyTests(HostFixture host)
    {
        _host = host;
    }

    private static string HpText(long member)
    {
        // Rows are named Row_ plus the member's peer id, so the id must belong to a current
        // member.
        Transform hud = Object.FindObjectsOfType<PartyHUD>()[0].transform;
        return hud.Find("PartyHUDCanvas/PartyHudContainer/Row_" + member + "/Hp").GetComponent<Text>().text;
    }

    [Fact]
    public void ThePartyHudShowsEachMembersVitalsAndSendsItsOwn()
    {
        _host.NewPlayer();
        _host.Session.Run("join Hilda");
        _host.Session.Run("join Ivar");
        long hilda = HostFixture.PeerOf("Hilda"), ivar = HostFixture.PeerOf("Ivar");
        _host.Session.Run($"rpc Hilda JaldaRel_PartyState {hilda} {hilda}:Hilda;{ivar}:Ivar;{ZNet.GetUID()}:Player");
        // Hilda reports 40 of 100 hp.
        _host.Session.Run("rpc Hilda JaldaRel_PartyVitals 40;100;50;100;20;40;2;0;2;Tanker;12;25");
        GameHost.SentRpcs.Clear();
        // After 1.1 s the HUD shows Hilda as "40 / 100" and Ivar, who sent nothing, as "?". The
        // local player's own vitals have also gone to Ivar.
        _host.Session.Run("wait 1.1");
        Assert.Equal("40 / 100", HpText(hilda));
        Assert.Equal("?", HpText(ivar));
        Assert.Contains(GameHost.SentRpcs, r => r.target == ivar && r.method == "JaldaRel_PartyVitals");

        _host.Session.Run("rpc Hilda JaldaRel_PartyVitals 0;100;50;100;20;40;2;0;2;Tanker;12;25");
        _host.Session.Run("wait 0.6");
        Assert.Equal("0 / 100", HpText(hilda));

        // A state without the player leaves the party and clears the cached hp, which then reads
        // −1.
        _host.Session.Run($"rpc Hilda JaldaRel_PartyState {hilda} {hilda}:Hilda;{ivar}:Ivar");
        Assert.False(PartyManager.IsInParty);
        Assert.Equal(-1f, PartyManager.GetCachedHp(hilda));
    }

    [Fact]
    public void ASkillPortalSummonTakesThePlayerNearThePortalOnlyIfAccepted()
    {
        Player player = _host.NewPlayer();
        player.transform.position = new Vector3(200f, 0f, -300f);
        _host.Session.Run("join Juna");

        // A summon request opens the large map.
        _host.Session.Run("rpc Juna CaptainSkillPortal_SummonRequest Juna 200,0,-250");
        Assert.Equal(Minimap.MapMode.Large, Minimap.instance.m_mode);
        // Escape declines, so z is still −300 after 3 s.
        _host.Session.Run("key Escape");
        _host.Session.Run("wait 3");
        Assert.Equal(-300f, player.transform.position.z);

        _host.Session.Run("rpc Juna CaptainSkillPortal_SummonRequest Juna 200,0,-250");
        _host.Session.Run("click Btn_Accept");
        _host.Session.Run("wait 3");
        // Accepting puts the player 3 m short of the portal's z of −250, at −253, and closes the
        // large map.
        Assert.Equal(-253f, player.transform.position.z, 1);
        Assert.NotEqual(Minimap.MapMode.Large, Minimap.instance.m_mode);

        // Unanswered, the prompt declines by itself when its time is up.
        _host.Session.Run("rpc Juna CaptainSkillPortal_SummonRequest Juna 200,0,-200");
        // After 31 s the unanswered prompt is gone and the player has not moved.
        _host.Session.Run("wait 31");
        Assert.DoesNotContain(EngineHost.RootObjects, o => o.GetComponent<PartySummonPromptUI>() != null);
        Assert.Equal(-253f, player.transform.position.z, 1);
    }
}
