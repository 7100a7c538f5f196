/*
 * Checks weapon and defense skill nodes by spawning a player with chosen nodes learned, then
 * measuring damage and stamina as console commands hit, attack and block. Each test places its
 * player at its own x along z = -300, which keeps the monsters spawned by different tests in the
 * shared host apart. Some tests set SkillEffect fields directly to turn buffs on and then back
 * off.
 */
using JaldaRel.SkillTree;
using UnityEngine;
using Xunit;

namespace JaldaRel.Tests;

[Collection("host")]
public class WeaponSkillTests
{
    private readonly HostFixture _host;

    public WeaponSkillTests(HostFixture host)
    {
        _host = host;
    }

    // The new player stands alone at the given spot, facing +z.
    private Player PlayerAt(float x, params string[] nodes)
    {
        Player player = _host.NewPlayer(nodes);
        player.transform.position = new Vector3(x, 0f, -300f);
        return player;
    }

    private float DamageOf(Character target, string line)
    {
        float before = target.GetHealth();
        _host.Session.Run(line);
        // Damage is read as the health lost across one console line, so anything else that hurts
        // the target during that line counts too.
        return before - target.GetHealth();
    }

    [Fact]
    public void DaggerHitsBackstabChainAndBurstIntoTheStackBuff()
    {
        Player player = PlayerAt(0f, "knife_step1_backstab", "knife_step3_combo", "knife_step6_stack");
        _host.Session.Run("equip KnifeFlint Knives 4");
        _host.Session.Run("spawn Stabbed 0 3");
        Character target = GameHost.FindCharacter("Stabbed");

        // Each 4-damage hit lands for 6, a 1.5 multiplier. The third hit of the chain adds another
        // 10 %, so 6 × 1.1 = 6.6.
        Assert.Equal(6f, DamageOf(target, "hit Stabbed 4"), 2);
        Assert.Equal(6f, DamageOf(target, "hit Stabbed 4"), 2);
        Assert.Equal(6.6f, DamageOf(target, "hit Stabbed 4"), 2);
        _host.Session.Run("hit Stabbed 4");
        Assert.False(KnifeStackExplosion.IsBuffActive(player));
        _host.Session.Run("hit Stabbed 4");
        // The fifth consecutive hit starts the stack buff, and the fourth does not.
        Assert.True(KnifeStackExplosion.IsBuffActive(player));

        float stamina = player.GetStamina();
        _host.Session.Run("key Mouse0");
        // With the buff up, the next attack costs 4 stamina.
        Assert.Equal(4f, stamina - player.GetStamina(), 2);
    }

    [Fact]
    public void TheOpenerCutsTheFirstAttackOfAFight()
    {
        Player player = PlayerAt(20f, "atk_opener");
        _host.Session.Run("equip KnifeFlint Knives 4");
        _host.Session.Run("spawn Opened 0 1.5");
        _host.Session.Run("wait 11");

        float stamina = player.GetStamina();
        _host.Session.Run("key Mouse0");
        // The opener makes the first swing cost 7 stamina, while the next swing a second later
        // costs the full 10.
        Assert.Equal(7f, stamina - player.GetStamina(), 0);
        _host.Session.Run("wait 1");
        stamina = player.GetStamina();
        _host.Session.Run("key Mouse0");
        Assert.Equal(10f, stamina - player.GetStamina(), 0);
    }

    [Fact]
    public void TheMiddleButtonSpinsATwoHandedMaceOnlyWithTheNode()
    {
        PlayerAt(40f);
        _host.Session.Run("equip SledgeIron Clubs 30");
        _host.Session.Run("spawn SpinFront 0 2");
        _host.Session.Run("spawn SpinBack 0 -2");
        Character front = GameHost.FindCharacter("SpinFront");
        Character back = GameHost.FindCharacter("SpinBack");
        _host.Session.Run("key Mouse2");
        // Without the node, the middle button does not reach the monster behind the player.
        Assert.Equal(back.GetMaxHealth(), back.GetHealth());

        // A second player with the node is placed at the same spot, facing the same two monsters.
        Player player = PlayerAt(40f, "mace_Step3_branch_guard");
        _host.Session.Run("equip SledgeIron Clubs 30");
        _host.Session.Run("key Mouse2");
        Assert.True(front.GetHealth() < front.GetMaxHealth());
        Assert.True(back.GetHealth() < back.GetMaxHealth());
        Assert.True(SkillEffect.IsWhirlwindActive(player));
        // With the node, the mace's secondary attack type reads as None.
        Assert.Equal(Attack.AttackType.None, player.GetCurrentWeapon().m_shared.m_secondaryAttack.m_attackType);
    }

    [Fact]
    public void BlockingThroughANearbyStaggerChargesTheMonster()
    {
        Player player = PlayerAt(60f, "defense_Step3_shield");
        _host.Session.Run("equip ShieldWood Shield 20");
        _host.Session.Run("spawn Staggered 0 5");
        Character target = GameHost.FindCharacter("Staggered");
        // Mouse1 is held to block while the hit arrives. It is released in finally so a failed
        // wait cannot leave it held for later tests.
        EngineHost.HoldKey(KeyCode.Mouse1, true);
        try
        {
            _host.Session.Run("wait 0.1");
            GameHost.Hit(null, target, 45f);
            _host.Session.Run("wait 1");
        }
        finally
        {
            EngineHost.HoldKey(KeyCode.Mouse1, false);
        }
        // The player ends between -297 and -296 on z, so the block moved them 3 to 4 units toward
        // the monster ahead.
        Assert.InRange(player.transform.position.z, -297f, -296f);
        // Block power 20 at the default ratio of 50 %: 10 blunt on top of the 45.
        Assert.Equal(target.GetMaxHealth() - 55f, target.GetHealth(), 1);
    }

    // The arrow-rain and quiver casts are not in this version: the tests turn their buffs on.
    [Fact]
    public void TheArrowRainDungeonBuffRaisesTheDamageThePlayerDeals()
    {
        PlayerAt(80f);
        _host.Session.Run("spawn Rained 0 3");
        Character target = GameHost.FindCharacter("Rained");
        SkillEffect.arrowRainDungeonBuffBonus = 25f;
        SkillEffect.arrowRainDungeonBuffUntil = Time.time + 10f;
        // A 25 % bonus turns 10 damage into 12.5.
        Assert.Equal(12.5f, DamageOf(target, "hit Rained 10"), 2);
        _host.Session.Run("wait 11");
        // After 11 seconds the ten-second buff has ended and damage is back to 10.
        Assert.Equal(10f, DamageOf(target, "hit Rained 10"), 2);
    }

    [Fact]
    public void AnExplosiveQuiverArrowBurstsOnItsTarget()
    {
        PlayerAt(100f);
        _host.Session.Run("equip Bow Bows 20");
        _host.Session.Run("spawn Shot 0 6");
        _host.Session.Run("spawn Beside 1.5 6");
        Character shot = GameHost.FindCharacter("Shot");
        Character beside = GameHost.FindCharacter("Beside");
        SkillEffect.explosiveQuiverUntil = Time.time + 10f;
        _host.Session.Run("key Mouse0");
        _host.Session.Run("wait 1");
        // The quiver flag is cleared right after the shot so later tests fire plain arrows.
        SkillEffect.explosiveQuiverUntil = 0f;
        // The target loses more than 20 health and the monster 1.5 units beside it is hurt too, so
        // the arrow burst instead of only striking its target.
        Assert.True(shot.GetHealth() < shot.GetMaxHealth() - 20f);
        Assert.True(beside.GetHealth() < beside.GetMaxHealth());
    }

    [Fact]
    public void KnifeChainBreaksAfterItsWindowAssassinationFinishesAndAnEvasionWindowDodgesOnce()
    {
        Player player = PlayerAt(120f, "knife_step3_combo", "knife_step4_assassin");
        _host.Session.Run("equip KnifeFlint Knives 10");
        _host.Session.Run("spawn Wounded 0 3");
        Character target = GameHost.FindCharacter("Wounded");
        _host.Session.Run("hit Wounded 10");
        _host.Session.Run("hit Wounded 10");
        // consecutiveHits is keyed by player and counts the hits in the current chain.
        Assert.Equal(2, SkillEffect.consecutiveHits[player]);
        _host.Session.Run("wait 4");
        // After 4 seconds the chain window has passed, so the hit deals a plain 10 and the count
        // restarts at 1.
        Assert.Equal(10f, DamageOf(target, "hit Wounded 10"), 2);
        Assert.Equal(1, SkillEffect.consecutiveHits[player]);

        _host.Session.Run("hit Wounded 45");
        // Three 10-damage hits and this 45 leave 25 health.
        Assert.Equal(25f, target.GetHealth(), 1);
        _host.Session.Run("hit Wounded 6");
        // A 6-damage hit kills the target at 25 health, so the assassin node finishes it.
        Assert.True(target.IsDead());

        SkillEffect.knifeEvasionUntil[player] = Time.time + 2f;
        // Inside the evasion window the first query returns a certain dodge and the second does
        // not, so the window grants one dodge.
        Assert.Equal(1f, NerveEnhancementSystem.GetCustomDodgeChance(player));
        Assert.True(NerveEnhancementSystem.GetCustomDodgeChance(player) < 1f);
    }

    [Fact]
    public void TheHookTooltipFollowsItsConfig()
    {
        float old = Hook_Config.Cooldown.Value;
        Hook_Config.Cooldown.Value = 77f;
        try
        {
            // The description picks up the config value when it is read, shown in seconds.
            Assert.Contains(">77s<", SkillTreeManager.Instance.SkillNodes["tanker_hook"].Description);
        }
        finally
        {
            Hook_Config.Cooldown.Value = old;
        }
    }
}
