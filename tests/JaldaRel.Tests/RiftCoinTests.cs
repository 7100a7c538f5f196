using System.Linq;
using JaldaRel.SkillTree;
using UnityEngine;
using Xunit;

namespace JaldaRel.Tests;

[Collection("host")]
public class RiftCoinTests
{
    private readonly HostFixture _host;

    public RiftCoinTests(HostFixture host)
    {
        _host = host;
    }

    [Fact]
    public void ACoinIsPickedUpOncePerTierForPermanentPoints()
    {
        Player player = GameHost.SpawnLocalPlayer("Player", new Vector3(-200f, 0f, 0f));
        _host.Session.Run("rcoin reset");
        int before = SkillTreeManager.Instance.GetTotalMaxPoints();

        _host.Session.Run("rcoin");
        Assert.Contains(EngineHost.RootObjects, o => o.GetComponent<RiftCoinPickup>() != null);
        _host.Session.Run("wait 11");
        _host.Session.Run("move 0 4");
        _host.Session.Run("wait 1");
        Assert.Equal(2, RiftCoinPoints.GetPermanentPoints(player));
        Assert.Equal(before + 2, SkillTreeManager.Instance.GetTotalMaxPoints());
        Assert.DoesNotContain(EngineHost.RootObjects, o => o.GetComponent<RiftCoinPickup>() != null);

        _host.Session.Run("rcoin");
        Assert.DoesNotContain(EngineHost.RootObjects, o => o.GetComponent<RiftCoinPickup>() != null);

        _host.Session.Run("rcoin reset");
        Assert.Equal(0, RiftCoinPoints.GetPermanentPoints(player));
    }
}
