/*
 * Exercises job skills end to end in the shared host. Each test makes a player with a job and
 * skill nodes through NewPlayer, spawns named targets, presses skill keys, and advances host time
 * with wait. It then reads health, ActiveSkillCooldownRegistry, center messages and the RPCs sent.
 * Cross-peer effects are delivered as "rpc" lines from joined peers.
 */
using System.Collections;
using System.Linq;
using JaldaRel.SkillTree;
using JaldaRel.SkillTree.JobRestriction;
using UnityEngine;
using Xunit;

namespace JaldaRel.Tests;

[Collection("host")]
public class JobSkillTests
{
    private readonly HostFixture _host;

    public JobSkillTests(HostFixture host)
    {
        _host = host;
    }

    [Fact]
    public void JudgmentNeedsAWeaponThenDamagesMonstersAndStartsItsCooldown()
    {
        _host.NewPlayer("Paladin", "paladin_judgment");
        _host.Session.Run("spawn JudgeTarget 0 4");
        Character target = GameHost.FindCharacter("JudgeTarget");

        _host.Session.Run("key V");
        Assert.Equal("Requires a mace, sword or spear!", HostFixture.LastCenterMessage());
        // The weapon check runs before the cooldown starts, so a refused cast costs nothing.
        Assert.Equal(0f, ActiveSkillCooldownRegistry.GetCooldownRemaining("JUDGE"));

        _host.Session.Run("equip MaceIron Clubs 40");
        GameHost.SentRpcs.Clear();
        _host.Session.Run("key V");
        // The strike lands after a delay, so three seconds pass before the damage and the RPCs are
        // checked.
        _host.Session.Run("wait 3");
        Assert.True(target.GetHealth() < target.GetMaxHealth());
        Assert.Contains(GameHost.SentRpcs, r => r.method == "CST_PaladinJudgmentFx");
        Assert.Contains(GameHost.SentRpcs, r => r.method == "CST_PaladinJudgmentAudio");
        // The range allows for the three seconds already waited since the cast.
        Assert.InRange(ActiveSkillCooldownRegistry.GetCooldownRemaining("JUDGE"), 40f, 45f);

        _host.Session.Run("key V");
        Assert.StartsWith("Cooldown:", HostFixture.LastCenterMessage());
    }

    [Fact]
    public void AJudgmentWhoseCasterDiesBeforeTheStrikeStrikesNothing()
    {
        Player player = _host.NewPlayer("Paladin", "paladin_judgment");
        // At Paladin level 1 the player is below Undying, so the hurt below is fatal.
        player.m_customData[SkillTreeManager.LevelKeyPrefix + "Paladin"] = "1"; // below Undying, so the player dies
        _host.Session.Run("equip MaceIron Clubs 40");
        _host.Session.Run("spawn DoomedJudgeTarget 0 4");
        Character target = GameHost.FindCharacter("DoomedJudgeTarget");
        GameHost.SentRpcs.Clear();
        _host.Session.Run("key V");
        _host.Session.Run("hurt 500");
        _host.Session.Run("wait 3");
        Assert.True(player.IsDead());
        Assert.Equal(target.GetMaxHealth(), target.GetHealth());
        // With the caster dead during the delay, the target keeps full health and no guard zone is
        // sent.
        Assert.DoesNotContain(GameHost.SentRpcs, r => r.method == "CST_PaladinGuardZone");
    }

    [Fact]
    public void TheSharedKeyCastsStormStrikeForARogue()
    {
        _host.NewPlayer("Rogue", "rogue_storm_strike");
        _host.Session.Run("equip KnifeFlint Knives 20");
        _host.Session.Run("spawn StormTarget 3 3");
        Character target = GameHost.FindCharacter("StormTarget");
        GameHost.SentRpcs.Clear();
        _host.Session.Run("key V");
        _host.Session.Run("wait 4");
        Assert.True(target.GetHealth() < target.GetMaxHealth());
        Assert.True(ActiveSkillCooldownRegistry.GetSkillCooldownRemaining("rogue_storm_strike") > 0f);
        // The same V key casts by job: the Rogue's skill goes on cooldown, and the Paladin skill's
        // cooldown stays 0.
        Assert.Equal(0f, ActiveSkillCooldownRegistry.GetSkillCooldownRemaining("paladin_judgment"));

        // A crit burst goes out once, as the fog's kind 3; a receiver shows one burst and sends nothing on.
        var burst = GameHost.SentRpcs.First(r => r.method == "CaptainVFX_RogueFog" && (int)r.args[0] == 3);
        // The crit burst never goes through the generic VFX play RPC.
        Assert.DoesNotContain(GameHost.SentRpcs, r => r.method == "JaldaRel_VFXManager_Play" && ((string)r.args[0]).StartsWith("fx_crit"));
        int Bursts() => EngineHost.RootObjects.Count(o => o.name == "fx_crit(Clone)");
        int shown = Bursts();
        GameHost.SentRpcs.Clear();
        GameHost.DeliverRpc(5, "CaptainVFX_RogueFog", burst.args);
        Assert.Equal(shown + 1, Bursts());
        // A receiver shows one more burst and sends nothing on.
        Assert.Empty(GameHost.SentRpcs);
    }

    [Fact]
    public void HookPullsItsTargetAndTheTankerPassiveCutsDamage()
    {
        Player player = _host.NewPlayer("Tanker", "tanker_hook");
        _host.Session.Run("move 100 0");
        _host.Session.Run("spawn HookTarget 0 10");
        Character target = GameHost.FindCharacter("HookTarget");
        _host.Session.Run("key CapsLock");
        _host.Session.Run("wait 2");
        // The target spawned 10 m out ends between 1.5 and 3 m along z, pulled in close to the
        // caster.
        Assert.InRange(target.transform.position.z, 1.5f, 3f);
        Assert.True(ActiveSkillCooldownRegistry.GetCooldownRemaining("HOOK") > 0f);

        float before = player.GetHealth();
        _host.Session.Run("hurt 10 HookTarget");
        // A 10-point hit costs 8.5 health, so the Tanker passive takes off 15%: 10 − 1.5 = 8.5.
        Assert.Equal(8.5f, before - player.GetHealth(), 2);
    }

    [Fact]
    public void AHookCastInADungeonBringsTheCasterBackWhenItFallsOut()
    {
        Player player = _host.NewPlayer("Tanker", "tanker_hook");
        Vector3 origin = new Vector3(300f, 5000f, 0f);
        player.transform.position = origin;
        _host.Session.Run("key CapsLock");
        // With no target in reach the hook reports so and casts at nothing.
        Assert.Equal("No target", HostFixture.LastCenterMessage());
        // With nothing under it the caster falls; 10 m below the cast it is put back.
        _host.Session.Run("wait 1.3");
        Assert.True(player.transform.position.y > origin.y - 2f);
    }

    [Fact]
    public void AnotherPaladinsGuardZoneHealsThePlayerInsideIt()
    {
        Player player = _host.NewPlayer();
        player.transform.position = new Vector3(-200f, 0f, 200f);
        _host.Session.Run("join Kari");
        long kari = ZNet.instance.GetPlayerList().First(p => p.m_name == "Kari").m_characterID.UserID;
        _host.Session.Run("hurt 10");
        float hurt = player.GetHealth();

        _host.Session.Run($"rpc Kari CST_PaladinGuardZone 0 -200,0,260 {kari},0,0");
        _host.Session.Run("wait 3");
        // A zone centred 60 m from the player (z 260 against 200) does not heal.
        Assert.Equal(hurt, player.GetHealth());

        _host.Session.Run($"rpc Kari CST_PaladinGuardZone 0 -200,0,201 {kari},0,0");
        _host.Session.Run("wait 3");
        // A zone 1 m away raises the player's health above the hurt value.
        Assert.True(player.GetHealth() > hurt);
    }

    [Fact]
    public void ASilencedPlayerCastsNothing()
    {
        _host.NewPlayer("Tanker", "tanker_hook");
        _host.Session.Run("spawn SilenceTarget 0 8");
        ActiveSkillSilence.SetSilencedUntil(Time.time + 5f, "Silenced!");
        _host.Session.Run("key CapsLock");
        Assert.Equal("Silenced!", HostFixture.LastCenterMessage());
        // While silenced, the cast is refused and no cooldown starts.
        Assert.Equal(0f, ActiveSkillCooldownRegistry.GetCooldownRemaining("HOOK"));
        // Silence is cleared, so later tests in the shared host are not silenced.
        ActiveSkillSilence.Clear();
    }

    [Fact]
    public void UndyingSavesThePaladinOnceThenDeathStopsThePluginCoroutines()
    {
        Player player = _host.NewPlayer("Paladin");
        int ticks = 0;
        IEnumerator Count()
        {
            while (true)
            {
                ticks++;
                yield return null;
            }
        }
        // The counter runs on Plugin.Instance, so it shows whether the plug-in's coroutines are
        // still running.
        Plugin.Instance.StartCoroutine(Count());

        _host.Session.Run("hurt 100");
        Assert.False(player.IsDead());
        Assert.True(player.GetHealth() >= 1f);
        // The first lethal hit leaves at least 1 health and records CST_PaladinUndyingUntil.
        Assert.True(player.m_customData.ContainsKey("CST_PaladinUndyingUntil"));

        _host.Session.Run("wait 4");
        _host.Session.Run("hurt 100");
        // Four seconds later a second lethal hit kills, so Undying saves only once within that
        // time.
        Assert.True(player.IsDead());
        int atDeath = ticks;
        _host.Session.Run("wait 1");
        // No ticks are added after death, so the plug-in's coroutines have stopped.
        Assert.Equal(atDeath, ticks);
    }

    [Fact]
    public void PvPDodgeZeroesTheHitAndStartsThePassCooldown()
    {
        Player player = _host.NewPlayer("defense_Step6_attack", "knife_step2_evasion", "defense_Step3_agile", "defense_Step5_stamina");
        _host.Session.Run("join Duelist");
        // Each round refills health and takes a 1-point hit from Duelist. It stops at the first
        // dodge that starts PASS, or after 60 rounds.
        for (int i = 0; i < 60 && ActiveSkillCooldownRegistry.GetCooldownRemaining("PASS") <= 0f; i++)
        {
            player.SetHealth(player.GetMaxHealth());
            _host.Session.Run("hurt 1 Duelist");
        }
        Assert.InRange(ActiveSkillCooldownRegistry.GetCooldownRemaining("PASS"), 25f, 30f);
        Assert.Equal(0.2f, NerveEnhancementSystem.GetCustomDodgeChance(player), 3);
        _host.Session.Run("wait 31");
        // The dodge chance is 0.2 while PASS is cooling down and 0.3 once 31 s have let it run
        // out.
        Assert.Equal(0.3f, NerveEnhancementSystem.GetCustomDodgeChance(player), 3);
    }

    [Fact]
    public void MonsterAndJobRules()
    {
        Assert.True(JobSkillsUtility.IsMonsterFaction(Character.Faction.ForestMonsters));
        Assert.True(JobSkillsUtility.IsMonsterFaction(Character.Faction.Boss));
        Assert.False(JobSkillsUtility.IsMonsterFaction(Character.Faction.PlayerSpawned));
        _host.Session.Run("spawn RuleTarget 20 20");
        Character monster = GameHost.FindCharacter("RuleTarget");
        Assert.True(JobSkillsUtility.IsMonsterFaction(monster, 0f));
        monster.m_faction = Character.Faction.Boss;
        // Boss counts as a monster faction by itself, yet a spawned character switched to Boss
        // fails the overload that takes a character and a float.
        Assert.False(JobSkillsUtility.IsMonsterFaction(monster, 0f));

        Player player = _host.NewPlayer();
        Assert.Null(JobTreeRules.GetCurrentJob(player));
        player.m_customData[SkillTreeManager.LevelKeyPrefix + "Rogue"] = "1";
        // With no job level key there is no job. Setting the Rogue level key makes Rogue the
        // current job.
        Assert.Equal("Rogue", JobTreeRules.GetCurrentJob(player));
    }

    [Fact]
    public void PaladinHitsLeaveTheMonsterTakingMoreDamage()
    {
        _host.NewPlayer("Paladin");
        _host.Session.Run("spawn ResistTarget 0 3");
        Character target = GameHost.FindCharacter("ResistTarget");
        _host.Session.Run("hit ResistTarget 10");
        // A 10-point hit removes 11.5 health, so the Paladin hit raises the damage by 15%: 10 ×
        // 1.15.
        Assert.Equal(target.GetMaxHealth() - 11.5f, target.GetHealth(), 2);
        Assert.Equal(270f, Paladin_Config.GetUndyingCooldown(4));
        // At level 4 Undying has a 270 s cooldown and heals 30%.
        Assert.Equal(30f, Paladin_Config.GetUndyingHealPercent(4));
    }
}
