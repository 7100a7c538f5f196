using System.Linq;
using JaldaRel.MMO_System;
using UnityEngine;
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

    [Fact]
    public void ThePartyHudShowsTheMembersVitals()
    {
        _host.NewPlayer();
        _host.Session.Run("join Hilda");
        long hilda = ZNet.instance.GetPlayerList().First(p => p.m_name == "Hilda").m_characterID.UserID;
        _host.Session.Run($"rpc Hilda JaldaRel_PartyState {hilda} {hilda}:Hilda;{ZNet.GetUID()}:Player");
        Assert.True(PartyManager.IsInParty);
        _host.Session.Run("rpc Hilda JaldaRel_PartyVitals 40;100;50;100;20;40;2;0;2;Tanker;12;25");
        Assert.Equal(40f, PartyManager.GetCachedHp(hilda));
    }
}
