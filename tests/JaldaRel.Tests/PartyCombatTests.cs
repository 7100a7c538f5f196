/*
 * Exercises party combat end to end through the shared host: friendly-fire blocking, shields that
 * only reach party members, synergy effects when the leader hits a mob, target cycling with a
 * guide line, and the Tanker guard link with its HUD. Each test puts a new local player at its own
 * map spot and joins named peer characters. It then feeds party state and member vitals as if
 * those peers had sent them by RPC, and drives damage and time with host script commands. Every
 * test shares one host, so each one ends by sending a party state without the local player, which
 * takes it out of the party. Config or effect changes are put back in finally blocks.
 */
using System.Globalization;
using System.Linq;
using JaldaRel.Gui;
using JaldaRel.MMO_System;
using JaldaRel.SkillTree;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace JaldaRel.Tests;

/// <summary>
/// Being in the "host" xUnit collection, these tests run one at a time against one HostFixture
/// instance, which the other classes in that collection also use, so its session state carries from
/// test to test.
/// </summary>
[Collection("host")]
public class PartyCombatTests
{
    private readonly HostFixture _host;

    public PartyCombatTests(HostFixture host)
    {
        _host = host;
    }

    // A fresh local player away from the origin, and the peers who join beside it.
    private Player Start(Vector3 at, params string[] peers)
    {
        // NewPlayer supplies the local player, and `at` moves it to the test's own spot; the
        // tests' spots lie 30 m apart along x or z.
        Player player = _host.NewPlayer();
        player.transform.position = at;
        // Each join brings a named peer online, so the name can then be resolved by
        // HostFixture.PeerOf and used as an rpc sender.
        foreach (string peer in peers)
            _host.Session.Run("join " + peer);
        return player;
    }

    // The party state as its leader's peer sends it; the local player is a member when withSelf.
    private void Party(string leader, bool withSelf, params string[] others)
    {
        // Builds "peerId:name" entries joined by ';'; for others {"Finn", "Gro"} the result is
        // Finn's id ":Finn;" then Gro's id ":Gro".
        string members = string.Join(";", others.Select(n => HostFixture.PeerOf(n) + ":" + n));
        // The local player is appended under the name "Player"; sending the list without it is how
        // each test takes the player back out of the party.
        if (withSelf) members += ";" + ZNet.GetUID() + ":Player";
        // A null leader makes the local player the leader, which the synergy heal and guard
        // activation tests rely on.
        long leaderId = leader == null ? ZNet.GetUID() : HostFixture.PeerOf(leader);
        // The state is sent from the first named peer, so others must hold at least one name or
        // others[0] throws.
        _host.Session.Run($"rpc {others[0]} JaldaRel_PartyState {leaderId} {members}");
    }

    private void Vitals(string member, float hp, float maxHp, Vector3 pos, string job = "Warrior", float weaponDamage = 0f)
    {
        // Invariant culture gives the same decimal mark under any machine locale, so the
        // ';'-separated fields read the same on the receiving side.
        string F(float v) => v.ToString(CultureInfo.InvariantCulture);
        // Field order: hp;maxHp, the fixed pairs 50;100 and 0;0, the x;y;z position, the job, a
        // fixed 10, then the weapon damage, which only the synergy bonus check sets.
        _host.Session.Run($"rpc {member} JaldaRel_PartyVitals {F(hp)};{F(maxHp)};50;100;0;0;{F(pos.x)};{F(pos.y)};{F(pos.z)};{job};10;{F(weaponDamage)}");
    }

    private static void Launch(Character owner, Vector3 from, Vector3 to, float damage, int statusEffectHash)
    {
        // A bare projectile object carrying blunt damage and a status effect hash; the owner
        // passed to Setup is what the shield test varies between a member and a stranger.
        GameObject go = new GameObject("staff_shield_projectile");
        go.transform.position = from;
        Projectile projectile = go.AddComponent<Projectile>();
        HitData hit = new HitData();
        hit.m_damage.m_blunt = damage;
        hit.m_statusEffectHash = statusEffectHash;
        // Velocity is the unit direction toward `to` times 30, so the 0.5 s wait after a launch
        // covers 15 m, well past Dag's 3 m gap.
        projectile.Setup(owner, (to - from).normalized * 30f, 0f, hit, null, null);
    }

    /// <summary>
    /// Takes the first TankerGuardHUD in the scene. An empty path returns TankerGuardCanvas itself;
    /// any other path is looked up under it, so "Ring/Time" becomes "TankerGuardCanvas/Ring/Time".
    /// </summary>
    private static Transform GuardHud(string path) => Object.FindObjectsOfType<TankerGuardHUD>()[0].transform.Find(path.Length == 0 ? "TankerGuardCanvas" : "TankerGuardCanvas/" + path);

    /// <summary>
    /// The same hash is set on each launched projectile and looked up in the player's SEMan, so the
    /// launch and the check refer to one effect.
    /// </summary>
    private static readonly int ShieldHash = "Staff_shield".GetStableHashCode();

    [Fact]
    public void APartyMembersHitIsBlockedAndAStrangersLands()
    {
        Player player = Start(new Vector3(-300f, 0f, 300f), "Astrid", "Bram");
        // Astrid shares the party with the player, while Bram is joined but stays a stranger.
        Party("Astrid", true, "Astrid");
        float full = player.GetHealth();

        _host.Session.Run("hurt 10 Astrid");
        Assert.Equal(full, player.GetHealth());

        // Bram's hit lands in full: health becomes full − 10, compared to 3 decimals.
        _host.Session.Run("hurt 10 Bram");
        Assert.Equal(full - 10f, player.GetHealth(), 3);
        Party("Astrid", false, "Astrid");
    }

    [Fact]
    public void AMembersStaffShieldReachesThePlayerWithNoDamageAndAStrangersPassesBy()
    {
        Player player = Start(new Vector3(-300f, 0f, 330f), "Cora", "Dag");
        Party("Cora", true, "Cora");
        Character cora = GameHost.FindCharacter("Cora"), dag = GameHost.FindCharacter("Dag");
        // Dag stands 3 m on the player's −x side, so his shot has a short, known path to cross.
        dag.transform.position = player.transform.position + new Vector3(-3f, 0f, 0f);
        float full = player.GetHealth();

        // PvP is off for both senders: only a party member's shield counts the player as a target.
        Launch(dag, dag.GetCenterPoint() + Vector3.right * 0.6f, player.GetCenterPoint(), 20f, ShieldHash);
        _host.Session.Run("wait 0.5");
        // The stranger's shield neither applies its effect nor deals its 20 blunt damage.
        Assert.False(player.GetSEMan().HaveStatusEffect(ShieldHash));
        Assert.Equal(full, player.GetHealth());

        // Cora's shot starts 0.6 m off her centre on x and z and is aimed at the player's centre,
        // wherever she stands after joining.
        Launch(cora, cora.GetCenterPoint() - new Vector3(0.6f, 0f, 0.6f), player.GetCenterPoint(), 20f, ShieldHash);
        _host.Session.Run("wait 0.5");
        // The member's shield applies its effect to the player, and the 20 blunt damage is
        // dropped, so health stays at full.
        Assert.True(player.GetSEMan().HaveStatusEffect(ShieldHash));
        Assert.Equal(full, player.GetHealth());
        Party("Cora", false, "Cora");
    }

    [Fact]
    public void TheLeadersHitOnAMobHealsTheLowestMember()
    {
        Player player = Start(new Vector3(-300f, 0f, 360f), "Eir");
        // With a null leader the local player leads, so its own hits drive the synergy.
        Party(null, true, "Eir");
        // Eir is at 90 of 100 and 5 m away, so the player, set to half health next, is the lowest
        // member in range.
        Vitals("Eir", 90f, 100f, player.transform.position + new Vector3(5f, 0f, 0f));
        player.SetHealth(player.GetMaxHealth() * 0.5f);
        float before = player.GetHealth();
        _host.Session.Run("spawn SynergyMob 0 3");
        // Cleared so that only the RPCs sent by the coming hit are checked.
        GameHost.SentRpcs.Clear();

        _host.Session.Run("hit SynergyMob 5");
        // The heal is 10 % of the member's max health: with a max of 100, 50 becomes 60. The
        // result is checked to 2 decimals.
        Assert.Equal(before + player.GetMaxHealth() * 0.1f, player.GetHealth(), 2);
        // The hit also sends the synergy effect RPC, whose first argument is the Heal enum value
        // as an int.
        Assert.Contains(GameHost.SentRpcs, r => r.method == "CST_SynergyFx" && (int)r.args[0] == (int)SynergyEffect.Heal);
        Party("Eir", false, "Eir");
    }

    [Fact]
    public void CyclingTargetsMembersAndTheGuideLinePointsAtTheTarget()
    {
        Player player = Start(new Vector3(-300f, 0f, 390f), "Finn", "Gro");
        Party("Finn", true, "Finn", "Gro");

        // Each call moves to the next member in the party list and names it in the centre message:
        // Finn first, then Gro.
        PartyTargeting.CycleTarget();
        Assert.Equal("Target: Finn", HostFixture.LastCenterMessage());
        PartyTargeting.CycleTarget();
        Assert.Equal("Target: Gro", HostFixture.LastCenterMessage());

        // Gro reports a position 10 m along +x, and the guide line aims at that spot.
        Vitals("Gro", 50f, 100f, player.transform.position + new Vector3(10f, 0f, 0f));
        PartyTargeting.ShowGuideLineToSelectedTarget(player);
        _host.Session.Run("wait 0.1");
        LineRenderer line = GameObject.Find("CST_PartyGuideLine").GetComponent<LineRenderer>();
        // The line starts 1.3 m above the player's feet and stays at that height even though Gro's
        // reported y is 0. It runs from 1.5 m to 4.5 m out along +x, a 3 m segment toward the
        // target.
        Vector3 origin = player.transform.position + Vector3.up * 1.3f;
        Assert.Equal(origin + Vector3.right * 1.5f, line.GetPosition(0));
        Assert.Equal(origin + Vector3.right * 4.5f, line.GetPosition(1));

        // After 10 s the line object no longer exists, so it lasts less than that.
        _host.Session.Run("wait 10");
        Assert.Null(GameObject.Find("CST_PartyGuideLine"));
        Party("Finn", false, "Finn", "Gro");
    }

    [Fact]
    public void TheTankerGuardsTheMageAndTakesTheRedirectedDamage()
    {
        Player player = Start(new Vector3(-300f, 0f, 420f), "Hakon", "Idun");
        // The local player leads and does the guarding; Hakon and Idun are the candidates.
        Party(null, true, "Hakon", "Idun");
        // Hakon has less health at 20 %, but he is a Warrior; Activate still picks Idun, the Mage.
        Vitals("Hakon", 20f, 100f, player.transform.position, "Warrior");
        Vitals("Idun", 80f, 100f, player.transform.position, "Mage");
        long idun = HostFixture.PeerOf("Idun");
        GameHost.SentRpcs.Clear();

        TankerGuardLink.Activate(player);
        // The guard start goes only to Idun's peer, with a duration of 30 s in args[0].
        Assert.Contains(GameHost.SentRpcs, r => r.target == idun && r.method == "CST_GuardStart" && (float)r.args[0] == 30f);
        Assert.Equal("Guarding Idun", HostFixture.LastCenterMessage());

        float full = player.GetHealth();
        // Guard damage sent by a peer other than the guarded one is ignored.
        _host.Session.Run("rpc Hakon CST_GuardDamage 5");
        Assert.Equal(full, player.GetHealth());
        // Damage forwarded by the guarded Idun lands on the Tanker in full: 12 sent, 12 taken.
        _host.Session.Run("rpc Idun CST_GuardDamage 12");
        Assert.Equal(full - 12f, player.GetHealth(), 3);

        // A stop from the guarded side resets the local role to None and shows the end notice.
        _host.Session.Run("rpc Idun CST_GuardStop");
        Assert.Equal(TankerGuardLink.Role.None, TankerGuardLink.LocalRole);
        Assert.Equal("Guard ended.", HostFixture.LastCenterMessage());
        Party("Hakon", false, "Hakon", "Idun");
    }

    [Fact]
    public void TheGuardHudShowsTheTimerAndTheBannerWhileAGuardLasts()
    {
        Start(new Vector3(-300f, 0f, 450f), "Jorunn");
        Party("Jorunn", true, "Jorunn");

        // Here the player is the protected side: Jorunn starts a 12 s guard on it.
        _host.Session.Run("rpc Jorunn CST_GuardStart 12");
        Assert.True(GuardHud("").gameObject.activeSelf);
        // Remaining time is shown as mm:ss, so 12 s reads "00:12".
        Assert.Equal("00:12", GuardHud("Ring/Time").GetComponent<Text>().text);
        Assert.True(GuardHud("Banner").gameObject.activeSelf);
        Assert.Equal("Jorunn takes 50% of your damage.", GuardHud("Banner/Desc").GetComponent<Text>().text);

        // At 6 s the banner is hidden and the ring fill is about half, since 6 of the 12 s have
        // passed; it is checked within 0.4–0.55.
        _host.Session.Run("wait 6");
        Assert.False(GuardHud("Banner").gameObject.activeSelf);
        Assert.InRange(GuardHud("Ring/Fill").GetComponent<Image>().fillAmount, 0.4f, 0.55f);

        // At 13 s, past the 12 s guard, the whole canvas is off and the end notice is the last
        // centre message.
        _host.Session.Run("wait 7");
        Assert.False(GuardHud("").gameObject.activeSelf);
        Assert.Equal("Guard ended.", HostFixture.LastCenterMessage());
        Party("Jorunn", false, "Jorunn");
    }

    // ---- the rules these rest on

    [Fact]
    public void FriendlyFireRules()
    {
        Player player = Start(new Vector3(-330f, 0f, 300f), "Kari");
        Party("Kari", true, "Kari");
        // The spawned wolf gives the test an attacker that is a monster, not a party member.
        _host.Session.Run("spawn FfWolf -3 0");
        float full = player.GetHealth();

        // A monster's hit always lands; a member's is blocked.
        _host.Session.Run("hurt 4 FfWolf");
        _host.Session.Run("hurt 4 Kari");
        // Only the wolf's 4 counted, so health is full − 4.
        Assert.Equal(full - 4f, player.GetHealth(), 3);

        // With the protection off, a member's hit lands too.
        SkillTreeConfig.PartyFriendlyFireProtection.Value = false;
        // The finally block turns the protection back on even if the assert fails, because the
        // config persists on the shared host into later tests.
        try
        {
            _host.Session.Run("hurt 4 Kari");
            Assert.Equal(full - 8f, player.GetHealth(), 3);
        }
        finally
        {
            SkillTreeConfig.PartyFriendlyFireProtection.Value = true;
        }

        // Once the party is gone, so is the protection.
        Party("Kari", false, "Kari");
        _host.Session.Run("hurt 4 Kari");
        // This is the third hit to land: full − 12.
        Assert.Equal(full - 12f, player.GetHealth(), 3);
    }

    [Fact]
    public void SynergyRules()
    {
        Player player = Start(new Vector3(-330f, 0f, 330f), "Leif");
        // The peer id is needed to match the RPC target below.
        long leif = HostFixture.PeerOf("Leif");
        Party(null, true, "Leif");
        // `near` is 5 m from the player, inside the partner range, unlike the 30 m used later.
        Vector3 near = player.transform.position + new Vector3(5f, 0f, 0f);
        _host.Session.Run("spawn RuleMob 0 3");
        Character mob = GameHost.FindCharacter("RuleMob");

        // The lowest member below 70 % is healed by 10 % of their max health, once per cooldown.
        Vitals("Leif", 40f, 100f, near);
        GameHost.SentRpcs.Clear();
        _host.Session.Run("hit RuleMob 1");
        // Leif at 40 of 100 is below 70 %, so RPC_Heal goes to his peer with 10, which is 10 % of
        // his max of 100.
        Assert.Contains(GameHost.SentRpcs, r => r.target == leif && r.method == "RPC_Heal" && (float)r.args[0] == 10f);
        GameHost.SentRpcs.Clear();
        // A second hit straight after falls inside the cooldown and sends no heal.
        _host.Session.Run("hit RuleMob 1");
        Assert.DoesNotContain(GameHost.SentRpcs, r => r.method == "RPC_Heal");

        // After the cooldown a member out of range is no partner, so nothing fires.
        _host.Session.Run("wait 31");
        Vitals("Leif", 40f, 100f, player.transform.position + new Vector3(30f, 0f, 0f));
        _host.Session.Run("hit RuleMob 1");
        // SentRpcs was last cleared before the second hit, so this check also covers that earlier
        // hit.
        Assert.DoesNotContain(GameHost.SentRpcs, r => r.method == "RPC_Heal");

        // Only the leader's client heals: as a plain member the player's hit heals nobody.
        Party("Leif", true, "Leif");
        // With Leif back in range and the player at 20 %, the lowest member, nothing is healed,
        // because Leif now leads.
        Vitals("Leif", 40f, 100f, near);
        player.SetHealth(player.GetMaxHealth() * 0.2f);
        float low = player.GetHealth();
        _host.Session.Run("hit RuleMob 1");
        Assert.Equal(low, player.GetHealth());
        Assert.DoesNotContain(GameHost.SentRpcs, r => r.method == "RPC_Heal");

        // The effect is chosen through the static PartySynergy.SelectedEffect. The finally block
        // puts back Heal, the effect the leader heal test above expects.
        try
        {
            // Bind roots the mob, knockback throws it 4 m from the hitter, bonus adds 25 % of the
            // pair's higher weapon damage.
            PartySynergy.SelectedEffect = SynergyEffect.Bind;
            _host.Session.Run("hit RuleMob 1");
            // Bind appears as the CST_SynergyBind status effect on the mob.
            Assert.True(mob.GetSEMan().HaveStatusEffect("CST_SynergyBind".GetStableHashCode()));

            PartySynergy.SelectedEffect = SynergyEffect.Knockback;
            // Knockback moves the mob 4 m along +z; after 1 s for the push to finish, z is checked
            // to 1 decimal.
            Vector3 before = mob.transform.position;
            _host.Session.Run("hit RuleMob 1");
            _host.Session.Run("wait 1");
            Assert.Equal(before.z + 4f, mob.transform.position.z, 1);

            PartySynergy.SelectedEffect = SynergyEffect.Bonus;
            // Leif now reports a weapon damage of 40. Twenty-five percent of 40 is 10, so the mob
            // loses the hit's 1 plus 10.
            Vitals("Leif", 40f, 100f, near, "Warrior", 40f);
            float health = mob.GetHealth();
            _host.Session.Run("hit RuleMob 1");
            Assert.Equal(health - 1f - 10f, mob.GetHealth(), 2);
        }
        finally
        {
            PartySynergy.SelectedEffect = SynergyEffect.Heal;
        }
        Party("Leif", false, "Leif");
    }

    [Fact]
    public void TargetingRules()
    {
        Player player = Start(new Vector3(-330f, 0f, 360f), "Magni", "Nanna");
        // In a party state that leaves the player out there is no one to cycle to, and no target
        // is set for the guide line.
        Party("Magni", false, "Magni", "Nanna");

        PartyTargeting.CycleTarget();
        Assert.Equal("No party members to target.", HostFixture.LastCenterMessage());
        PartyTargeting.ShowGuideLineToSelectedTarget(player);
        Assert.Equal("No target selected.", HostFixture.LastCenterMessage());

        // The cycle wraps from the last member to the first.
        Party("Magni", true, "Magni", "Nanna");
        // Three cycles go Magni, then Nanna, then wrap back to Magni.
        PartyTargeting.CycleTarget();
        PartyTargeting.CycleTarget();
        PartyTargeting.CycleTarget();
        Assert.Equal("Target: Magni", HostFixture.LastCenterMessage());

        // A position more than 8 s old is no guide.
        Vitals("Magni", 50f, 100f, player.transform.position + new Vector3(0f, 0f, 10f));
        _host.Session.Run("wait 9");
        PartyTargeting.ShowGuideLineToSelectedTarget(player);
        Assert.Equal("Your target's position is unknown.", HostFixture.LastCenterMessage());

        // A fallen member's death spot is always known, and the line points there.
        _host.Session.Run($"rpc Magni CSTP2_Death Magni ({(player.transform.position.x - 10f).ToString(CultureInfo.InvariantCulture)},0,{player.transform.position.z.ToString(CultureInfo.InvariantCulture)})");
        PartyTargeting.ShowGuideLineToSelectedTarget(player);
        _host.Session.Run("wait 0.1");
        LineRenderer line = GameObject.Find("CST_PartyGuideLine").GetComponent<LineRenderer>();
        // The line's end lies 4.5 m along −x at guide height, so it points at the death spot even
        // though the last vitals were stale.
        Assert.Equal(player.transform.position + Vector3.up * 1.3f + Vector3.right * -4.5f, line.GetPosition(1));
        // Waits out the line's lifetime so the next check starts without it.
        _host.Session.Run("wait 10");

        // A target who left the party is cleared.
        Party("Magni", true, "Nanna");
        PartyTargeting.ShowGuideLineToSelectedTarget(player);
        Assert.Equal("Your target is no longer in the party.", HostFixture.LastCenterMessage());
        Party("Magni", false, "Magni", "Nanna");
    }

    [Fact]
    public void GuardRules()
    {
        // Sigrid is joined but never added to the party.
        Player player = Start(new Vector3(-330f, 0f, 390f), "Olaf", "Ragna", "Sigrid");
        long olaf = HostFixture.PeerOf("Olaf");

        TankerGuardLink.Activate(player);
        Assert.Equal("No party member to guard.", HostFixture.LastCenterMessage());

        // A dead Mage is passed over for the living Warrior.
        Party(null, true, "Olaf", "Ragna");
        // Ragna is a Mage at 0 hp, so Activate passes her over and picks Olaf, the living Warrior.
        Vitals("Olaf", 90f, 100f, player.transform.position, "Warrior");
        Vitals("Ragna", 0f, 100f, player.transform.position, "Mage");
        GameHost.SentRpcs.Clear();
        TankerGuardLink.Activate(player);
        Assert.Contains(GameHost.SentRpcs, r => r.target == olaf && r.method == "CST_GuardStart");

        // The Tanker's side ends by itself and tells the protected peer.
        _host.Session.Run("wait 31");
        Assert.Equal(TankerGuardLink.Role.None, TankerGuardLink.LocalRole);
        Assert.Contains(GameHost.SentRpcs, r => r.target == olaf && r.method == "CST_GuardStop");

        // A start from outside the party is ignored; a member's is capped at 300 s.
        _host.Session.Run("rpc Sigrid CST_GuardStart 30");
        Assert.Equal(TankerGuardLink.Role.None, TankerGuardLink.LocalRole);
        // A requested 1000 s is clamped to 300 in TotalSeconds, and the player becomes the
        // protected side.
        _host.Session.Run("rpc Olaf CST_GuardStart 1000");
        Assert.Equal(TankerGuardLink.Role.Protected, TankerGuardLink.LocalRole);
        Assert.Equal(300f, TankerGuardLink.TotalSeconds);

        // Protected: half of a hit goes to the Tanker, less 20 % on the way.
        float full = player.GetHealth();
        GameHost.SentRpcs.Clear();
        _host.Session.Run("hurt 10");
        Assert.Equal(full - 5f, player.GetHealth(), 3);
        Assert.Contains(GameHost.SentRpcs, r => r.target == olaf && r.method == "CST_GuardDamage" && (float)r.args[0] == 4f);

        // A Tanker below 30 % health takes nothing.
        Vitals("Olaf", 20f, 100f, player.transform.position, "Warrior");
        GameHost.SentRpcs.Clear();
        _host.Session.Run("hurt 10");
        Assert.Equal(full - 15f, player.GetHealth(), 3);
        Assert.DoesNotContain(GameHost.SentRpcs, r => r.method == "CST_GuardDamage");

        // Leaving the party ends the link.
        Party("Olaf", false, "Olaf", "Ragna");
        Assert.Equal(TankerGuardLink.Role.None, TankerGuardLink.LocalRole);
        Assert.Equal("Guard ended.", HostFixture.LastCenterMessage());
    }
}
