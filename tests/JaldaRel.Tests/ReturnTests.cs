/*
 * Exercises the return skill's two casts on a shared game host. The instant return checks for
 * cores and teleportable items, then waits out a channel that movement or damage cancels. After
 * that it teleports the player to the profile's spawn point, and a second cast brings them back.
 * The portal cast opens a gate ahead of the player and later expires. Each test first waits past
 * the ten-minute cooldown shown on the HUD, since an earlier test in the collection may have left
 * it running.
 */
using System.Linq;
using JaldaRel.SkillTree;
using UnityEngine;
using Xunit;

namespace JaldaRel.Tests;

// The return skill has no key in this version; its casts are called as the code would call them.
[Collection("host")]
public class ReturnTests
{
    private readonly HostFixture _host;

    public ReturnTests(HostFixture host)
    {
        _host = host;
    }

    [Fact]
    public void InstantReturnChecksCoresAndOreIsCancelledByMovementOrDamageThenTakesThePlayerHome()
    {
        _host.Session.Run("wait 610");
        Vector3 start = new Vector3(-400f, 0f, 0f);
        Player player = GameHost.SpawnLocalPlayer("Player", start);
        Game.instance.GetPlayerProfile().SetCustomSpawnPoint(new Vector3(50f, 0f, 50f));

        ReturnPortal.TryCastInstantReturn(player);
        // With no Surtling core in the inventory the cast is refused before anything starts.
        Assert.Equal("Not enough Surtling cores.", HostFixture.LastCenterMessage());

        _host.Session.Run("equip CopperOre Material 1");
        ReturnPortal.TryCastInstantReturn(player);
        Assert.Equal("You can't return while carrying ore or other items that can't be teleported.", HostFixture.LastCenterMessage());
        // The ore is removed so the next casts reach the core and cancel paths.
        player.GetInventory().RemoveItem("$item_copperore", 1);

        // Two cores are given so one remains after the successful cast, which shows that the
        // cancelled casts took none.
        _host.Session.Run("equip SurtlingCore Material 2");
        ReturnPortal.TryCastInstantReturn(player);
        _host.Session.Run("move 1 0");
        _host.Session.Run("wait 1");
        Assert.Equal("Return cancelled.", HostFixture.LastCenterMessage());

        ReturnPortal.TryCastInstantReturn(player);
        _host.Session.Run("hurt 1");
        _host.Session.Run("wait 1");
        Assert.Equal("Return cancelled.", HostFixture.LastCenterMessage());
        // Neither cancelled cast started the cooldown.
        Assert.True(ReturnPortal.CanUse());

        Vector3 castAt = player.transform.position;
        ReturnPortal.TryCastInstantReturn(player);
        _host.Session.Run("wait 6");
        // Six seconds covers the channel, and the player lands exactly on the custom spawn point
        // set above.
        Assert.Equal(new Vector3(50f, 0f, 50f), player.transform.position);
        Assert.Equal(1, player.GetInventory().CountItems("$item_surtlingcore"));
        Assert.False(ReturnPortal.CanUse());
        // The HUD's return slot stays up through the cooldown, with the minutes left.
        Transform slot = JaldaRel.Gui.ActiveSkillHUD.Instance.transform.Find("Slot_RETURN_PORTAL");
        Assert.True(slot.gameObject.activeSelf);
        Assert.Equal("10m", slot.Find("Cooldown").GetComponent<UnityEngine.UI.Text>().text);

        // The trip back is free and ignores the cooldown.
        ReturnPortal.TryCastInstantReturn(player);
        _host.Session.Run("wait 6");
        Assert.Equal(castAt, player.transform.position);
        Assert.Equal(1, player.GetInventory().CountItems("$item_surtlingcore"));
    }

    [Fact]
    public void ASavedReturnBuffIsRestoredOnSpawnWithItsGateOverThePlayer()
    {
        _host.Session.Run("wait 610");
        Player player = GameHost.SpawnLocalPlayer("Player", new Vector3(-400f, 0f, 40f));
        _host.Session.Run("equip SurtlingCore Material 1");
        ReturnPortal.TryCastInstantReturn(player);
        _host.Session.Run("wait 6");
        // Saving the profile while the buff runs is what lets the respawn below restore it.
        Game.instance.SavePlayerProfile(false, false);

        Player reloaded = GameHost.SpawnLocalPlayer("Player", new Vector3(60f, 0f, 0f));
        _host.Session.Run("wait 1");
        Assert.True(reloaded.GetSEMan().HaveStatusEffect("CaptainReturnPortal".GetStableHashCode()));
        // The gate effect must be spawned within 5 units of the reloaded player.
        Assert.Contains(EngineHost.RootObjects, o => o.name == "ReturnFx_Gate(Clone)" && Vector3.Distance(o.transform.position, reloaded.transform.position) < 5f);
    }

    [Fact]
    public void AReturnPortalOpensAheadTakesItsCreatorHomeAndExpires()
    {
        _host.Session.Run("wait 610");
        Player player = GameHost.SpawnLocalPlayer("Player", new Vector3(-400f, 0f, -40f));
        Game.instance.GetPlayerProfile().SetCustomSpawnPoint(new Vector3(50f, 0f, 50f));
        _host.Session.Run("equip SurtlingCore Material 1");

        ReturnPortal.TryCastReturnPortal(player);
        GameObject portal = EngineHost.RootObjects.Single(o => o.name == "JaldaRel_ReturnPortal(Clone)");
        // The portal appears 2 units from the player, the core is spent at once and the cooldown
        // begins with the cast.
        Assert.Equal(2f, Vector3.Distance(portal.transform.position, player.transform.position), 3);
        Assert.Equal(0, player.GetInventory().CountItems("$item_surtlingcore"));
        Assert.False(ReturnPortal.CanUse());

        // Ore picked up after the cast keeps its creator out.
        _host.Session.Run("equip CopperOre Material 1");
        _host.Session.Run("move 0 2");
        Assert.Equal("You can't return while carrying ore or other items that can't be teleported.", HostFixture.LastCenterMessage());
        player.GetInventory().RemoveItem("$item_copperore", 1);
        _host.Session.Run("move 0 -2");

        _host.Session.Run("move 0 2");
        _host.Session.Run("wait 3");
        // Walking into the portal again without ore sends its creator to the spawn point within
        // three seconds.
        Assert.Equal(new Vector3(50f, 0f, 50f), player.transform.position);
        _host.Session.Run("wait 100");
        // Unity's overloaded equality makes a destroyed object compare equal to null, so this
        // checks that the portal expired within 100 seconds.
        Assert.True(portal == null);
    }
}
