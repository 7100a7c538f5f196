/*
 * Checks rift coins and other point sources on a shared game host. Console commands spawn coins,
 * the player walks onto them, and the tests read the permanent points, max skill points, card
 * bonuses and food eitr that follow. The coin tests clear coin state with rcoin reset, because it
 * persists on the player across tests. The last two tests cover the server relaying admin coin
 * commands to other peers, and NPC quest points with boss attacker tracking.
 */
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
        // Clearing first keeps any coin taken earlier out of the baseline max points.
        _host.Session.Run("rcoin reset");
        int before = SkillTreeManager.Instance.GetTotalMaxPoints();

        _host.Session.Run("rcoin");
        Assert.Contains(EngineHost.RootObjects, o => o.GetComponent<RiftCoinPickup>() != null);
        // Eleven seconds pass before the four-unit walk that collects the coin.
        _host.Session.Run("wait 11");
        _host.Session.Run("move 0 4");
        _host.Session.Run("wait 1");
        // One coin gives 2 permanent points, and the skill tree's max total rises by the same 2.
        Assert.Equal(2, RiftCoinPoints.GetPermanentPoints(player));
        Assert.Equal(before + 2, SkillTreeManager.Instance.GetTotalMaxPoints());
        Assert.DoesNotContain(EngineHost.RootObjects, o => o.GetComponent<RiftCoinPickup>() != null);

        _host.Session.Run("rcoin");
        // Once taken, the same coin does not spawn a second time.
        Assert.DoesNotContain(EngineHost.RootObjects, o => o.GetComponent<RiftCoinPickup>() != null);

        _host.Session.Run("rcoin reset");
        Assert.Equal(0, RiftCoinPoints.GetPermanentPoints(player));
    }

    private static bool CardScreenOpen() => JaldaRel.Gui.RiftCardPickUI.IsOpen;

    [Fact]
    public void TheCardCoinGrantsOneCardThatRaisesMaxEitrAndSurvivesAReload()
    {
        GameHost.SpawnLocalPlayer("Player", new Vector3(-300f, 0f, 0f));
        _host.Session.Run("rcoin reset");
        Player.m_localPlayer.GetTotalFoodValue(out _, out _, out float eitrBefore);

        _host.Session.Run("r2coin");
        _host.Session.Run("wait 11");
        _host.Session.Run("move 0 4");
        _host.Session.Run("wait 1");
        // Picking up the card coin opens the card choice screen.
        Assert.True(CardScreenOpen());

        _host.Session.Run("key Escape");
        _host.Session.Run("wait 1");
        Assert.False(CardScreenOpen());
        // Escape closes the screen without taking the coin, which stays in the world and opens the
        // screen again within three seconds.
        Assert.Contains(EngineHost.RootObjects, o => o.GetComponent<RiftCoinPickup>() != null);
        _host.Session.Run("wait 3");
        Assert.True(CardScreenOpen());

        _host.Session.Run("key RightArrow");
        _host.Session.Run("key Return");
        _host.Session.Run("wait 3");
        _host.Session.Run("key RightArrow");
        _host.Session.Run("key Return");
        _host.Session.Run("wait 1");
        // After two rounds of RightArrow and Return the screen is closed and exactly one Eitr card
        // is held.
        Assert.False(CardScreenOpen());
        Assert.Equal(1, RiftCardBonus.GetCount(Player.m_localPlayer, RiftCardKind.Eitr));
        Player.m_localPlayer.GetTotalFoodValue(out _, out _, out float eitrAfter);
        // Max eitr grows by exactly one card's value.
        Assert.Equal(eitrBefore + RiftCardBonus.ValuePerCard(RiftCardKind.Eitr), eitrAfter);

        Game.instance.SavePlayerProfile(false, false);
        GameHost.SpawnLocalPlayer("Player", new Vector3(-300f, 0f, 0f));
        Player.m_localPlayer.GetTotalFoodValue(out _, out _, out float eitrReloaded);
        // After saving and respawning, the card's eitr is still applied.
        Assert.Equal(eitrAfter, eitrReloaded);
        _host.Session.Run("r2coin");
        // Like the point coin, the card coin does not come back once taken.
        Assert.DoesNotContain(EngineHost.RootObjects, o => o.GetComponent<RiftCoinPickup>() != null);
        _host.Session.Run("rcoin reset");
    }

    [Fact]
    public void TheServerRelaysAdminCoinCommandsAndRefusesOtherPeers()
    {
        GameHost.SpawnLocalPlayer("Player", new Vector3(-300f, 0f, 0f));
        _host.Session.Run("join Carol");
        long carol = ZNet.instance.GetPlayerList().First(p => p.m_name == "Carol").m_characterID.UserID;
        GameHost.SentRpcs.Clear();

        _host.Session.Run("rcoin info Carol");
        // The local request is forwarded to Carol's character id as CST_RiftCoinAdmin, with the
        // command and the sender's UID joined by a bar.
        Assert.Contains(GameHost.SentRpcs, r => r.target == carol && r.method == "CST_RiftCoinAdmin" && (string)r.args[0] == "info|" + ZNet.GetUID());

        _host.Session.Run("rpc Carol CST_RiftCoinAdminRelay list|");
        // Carol is not an admin, so her relay request comes back as a denial instead of being run.
        Assert.Contains(GameHost.SentRpcs, r => r.target == carol && r.method == "CST_RiftCoinAdminReply" && (string)r.args[0] == "rcoin: denied (admin only)");

        // A listed player with no character (dead or loading) has id 0, which would reach everybody.
        ZNetPeer carolPeer = ZNet.instance.GetPeers().First(p => p.m_playerName == "Carol");
        ZDOID carolCharacter = carolPeer.m_characterID;
        carolPeer.m_characterID = ZDOID.None;
        GameHost.SentRpcs.Clear();
        _host.Session.Run("rcoin reset Carol");
        // Carol's id is put back before the assert, so later tests see her normal peer.
        carolPeer.m_characterID = carolCharacter;
        Assert.DoesNotContain(GameHost.SentRpcs, r => r.method == "CST_RiftCoinAdmin");
    }

    [Fact]
    public void NpcQuestPointsAddToTheTotalAndBossHittersAreRecordedWhileQuestsAreOn()
    {
        Player player = GameHost.SpawnLocalPlayer("Player", new Vector3(-300f, 0f, -40f));
        player.m_customData.Remove(NpcQuestPoints.PointsKey);
        int before = SkillTreeManager.Instance.GetTotalMaxPoints();
        // A grant of 0 points is refused.
        Assert.False(NpcQuestPoints.Grant(player, 0));
        Assert.True(NpcQuestPoints.Grant(player, 3));
        Assert.Equal(before + 3, SkillTreeManager.Instance.GetTotalMaxPoints());
        // The granted points are removed so they do not raise the max total in later tests.
        player.m_customData.Remove(NpcQuestPoints.PointsKey);

        _host.Session.Run("spawn QuestBoss 0 3");
        Character boss = GameHost.FindCharacter("QuestBoss");
        Quest_Config.QuestEnabled.Value = false;
        _host.Session.Run("hit QuestBoss 5");
        // With quests off, hits on the boss record no attacker.
        Assert.Empty(QuestBossAttackerTracker.GetAttackerPeerIds(boss));
        Quest_Config.QuestEnabled.Value = true;
        _host.Session.Run("hit QuestBoss 5");
        // With quests on, the hit records the local player's owner id as the only attacker.
        Assert.Equal(new[] { player.GetOwner() }, QuestBossAttackerTracker.GetAttackerPeerIds(boss));
    }
}
