/*
 * Casts the Paladin Judgment ground strike from the local hotkey path. TryCast checks the caster's
 * state, weapon, cooldown, stamina and eitr, and spends the costs and starts the cooldown only
 * after every check passes. It then runs a coroutine that aims the impact point, plays the swing,
 * waits through two delays, damages and staggers the targets it gathers, and opens a guard zone at
 * the impact point. The shared active set blocks a second cast while one is still running, and
 * both the coroutine's finally block and Cleanup clear it. RegisterNode adds the skill to the
 * tree.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace JaldaRel.SkillTree
{
    /// <summary>
    /// Paladin Judgment: swing the current weapon and strike the ground ahead.
    /// Enemies within range take a share of the weapon's damage, part of it
    /// converted to spirit damage, and are staggered (bosses excepted). A guard
    /// zone is then placed at the impact point.
    /// Requires a mace, sword or spear.
    /// </summary>
    public static class PaladinJudgment
    {
        public const string SkillId = "paladin_judgment";
        public const string IconName = "paladin_judgment";
        /// <summary>
        /// Passed to the cooldown registry as the HUD slot that shows this skill's cooldown.
        /// </summary>
        public const string HudSlotKey = "JUDGE";
        // Delay from the strike effect to the impact (mace variant).
        private const float MaceGroundContactDelay = 0.18f;
        // Delay from the strike effect to the impact (sword/spear variant).
        private const float SwordGroundContactDelay = 0.2f;

        /// <summary>
        /// Players whose cast coroutine is still running. An entry is added when the coroutine
        /// starts and removed in its finally block or by Cleanup.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<Player> active = new System.Collections.Generic.HashSet<Player>();

        /// <summary>Entry from the hotbar/hotkey slot.</summary>
        public static void TryCast(Player player)
        {
            try
            {
                if (player == null || player.IsDead()) return;
                if (SkillTreeManager.Instance == null) return;
                if (SkillTreeManager.Instance.GetSkillLevel("Paladin") <= 0 || !SkillEffect.HasSkill("paladin_judgment")) return;
                // Rejects a new cast while this player's earlier cast is between its swing and its
                // impact.
                if (active.Contains(player)) return;
                if (player.IsAttached() || player.IsTeleporting()) return;

                // Checked before the cooldown and the costs, so a wrong weapon shows its own
                // message and spends nothing.
                int variant = GetWeaponVariant(player); // -1 = none/unsupported, 0 = mace, 1 = sword|spear
                if (variant < 0)
                {
                    SkillEffect.ShowSkillEffectText(player, Localization.L.Get("paladin_judgment_weapon_required"), Color.red, SkillEffect.SkillEffectTextType.Standard);
                    return;
                }

                float cdRemaining = ActiveSkillCooldownRegistry.GetSkillCooldownRemaining("paladin_judgment");
                if (cdRemaining > 0f)
                {
                    // F0 rounds the seconds left, so 2.6 s shows as 3.
                    SkillEffect.ShowSkillEffectText(player, Localization.L.Get("cooldown_remaining", string.Format("{0:F0}", cdRemaining)), Color.yellow, SkillEffect.SkillEffectTextType.Standard);
                    return;
                }

                float stam = PaladinJudgment_Config.StaminaCostValue;
                if (player.GetStamina() < stam)
                {
                    SkillEffect.ShowSkillEffectText(player, Localization.L.Get("stamina_insufficient_short"), Color.yellow, SkillEffect.SkillEffectTextType.Standard);
                    return;
                }
                float eitr = PaladinJudgment_Config.EitrCostValue;
                // The eitr check is skipped when the configured cost is zero or less.
                if (eitr > 0f && player.GetEitr() < eitr)
                {
                    SkillEffect.ShowSkillEffectText(player, Localization.L.Get("eitr_insufficient", (int)eitr), Color.yellow, SkillEffect.SkillEffectTextType.Standard);
                    return;
                }

                // Costs are spent here, after all checks pass. If the caster dies during the swing
                // they are not refunded.
                player.UseStamina(stam);
                if (eitr > 0f) player.UseEitr(eitr);

                // The cooldown starts at cast time, not at impact, so a cast that is cut short
                // still uses it.
                ActiveSkillCooldownRegistry.SetCooldownForSkill(HudSlotKey, "paladin_judgment", PaladinJudgment_Config.CooldownValue);

                player.StartCoroutine(JudgmentCoroutine(player, variant));
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("[심판의 일격] 발동 오류: " + e.Message);
            }
        }

        // 0 = mace, 1 = sword or spear, -1 = unsupported.
        private static int GetWeaponVariant(Player player)
        {
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (weapon?.m_shared == null) return -1;
            // Mace is tested first, so a weapon that also passes the sword or spear test counts as
            // the mace variant.
            if (WeaponHelper.IsUsingMace(player)) return 0;
            if (WeaponHelper.IsUsingSword(player) || WeaponHelper.IsUsingSpear(player)) return 1;
            return -1;
        }

        private static IEnumerator JudgmentCoroutine(Player player, int variant)
        {
            active.Add(player);
            Animator animator = player.GetComponentInChildren<Animator>();
            // Root motion is saved and turned off so the swing animation does not move the caster.
            // The finally block puts back the saved value.
            bool origRootMotion = animator != null && animator.applyRootMotion;
            if (animator != null) animator.applyRootMotion = false;

            try
            {
                Vector3 forward = player.GetLookDir();
                forward.y = 0f;
                // If the look direction is almost vertical (horizontal part shorter than 0.1), the
                // body's facing is used instead, so normalizing does not blow up a near-zero
                // vector.
                if (forward.sqrMagnitude < 0.01f) forward = player.transform.forward;
                forward.Normalize();

                // Impact point ahead of the caster, snapped to the ground.
                Vector3 impactPos = player.transform.position + forward * PaladinJudgment_Config.TargetDistanceValue;
                // The ground height at the impact point is sampled from two units above the
                // caster's feet, and the unsnapped height is passed as the other value.
                impactPos.y = JaldaRel.VFX.PaladinJudgmentFx.SampleGroundY(
                    impactPos, player.transform.position.y + 2f, impactPos.y);

                // ---- SWING / wind-up ----
                PlaySwingAnimation(player, variant);
                JaldaRel.VFX.PaladinJudgmentFx.PlaySummon(player, variant);
                JaldaRel.Audio.PaladinJudgmentAudio.PlaySummon(player.transform.position);

                // The swing delay is never shorter than 0.1 s, even when the config value is zero
                // or negative.
                yield return new WaitForSeconds(Mathf.Max(0.1f, PaladinJudgment_Config.SwingDelayValue));
                // After each wait the caster is checked again. yield break still runs the finally
                // block, but it skips the damage and the zone.
                if (player == null || player.IsDead()) yield break;

                float range = PaladinJudgment_Config.RangeValue;
                PlayStrikeVfx(variant, impactPos, forward, range);

                // The second wait is 0.18 s for a mace and 0.2 s for a sword or spear, timed to
                // the blade meeting the ground.
                yield return new WaitForSeconds(variant == 0 ? MaceGroundContactDelay : SwordGroundContactDelay);
                if (player == null || player.IsDead()) yield break;

                // ---- IMPACT ----
                PlayImpactSound(impactPos);
                // Targets are gathered only at impact, so enemies that walk into range during the
                // swing are hit.
                List<Character> gathered = GatherTargets(player, impactPos, range);
                ApplyDamage(player, gathered, impactPos, forward);
                // The zone is placed even when no target was hit.
                PaladinGuardZone.Begin(player, impactPos);

                Plugin.Log.LogInfo(string.Format("[심판의 일격] 착지 - 반경 {0}m, 대상 {1}명, 변형={2}",
                    range, gathered.Count, variant == 0 ? "둔기" : "검"));
            }
            finally
            {
                if (animator != null) animator.applyRootMotion = origRootMotion;
                if (player != null) active.Remove(player);
            }
        }

        private static void PlaySwingAnimation(Player player, int variant)
        {
            try
            {
                ItemDrop.ItemData weapon = player.GetCurrentWeapon();
                Attack attack = weapon?.m_shared?.m_attack;
                // Mace without a usable attack animation borrows the cached iron sledge attack.
                if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation))
                    attack = variant == 0 ? FuryHammerSkill.GetCachedSledgeIronAttack() : null;
                ZSyncAnimation zAnim = player.GetComponentInChildren<ZSyncAnimation>();
                if (attack != null && zAnim != null && !string.IsNullOrEmpty(attack.m_attackAnimation))
                {
                    // Chained or random-variant attacks have numbered triggers, so the first one
                    // is picked by adding "0".
                    string trigger = (attack.m_attackChainLevels > 1 || attack.m_attackRandomAnimations >= 2)
                        ? attack.m_attackAnimation + "0"
                        : attack.m_attackAnimation;
                    zAnim.SetTrigger(trigger);
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[심판의 일격] 스윙 모션 실패: " + e.Message);
            }
        }

        // Strike effect at the impact point, with the sledge hit effect as fallback.
        private static void PlayStrikeVfx(int variant, Vector3 impactPos, Vector3 forward, float range)
        {
            // The sledge hit effect is played only when the custom strike effect reports that it
            // did not play.
            if (!JaldaRel.VFX.PaladinJudgmentFx.PlayStrike(variant, impactPos, forward, range))
                JaldaRel.VFX.VFXManager.PlayVFXMultiplayer(
                    "vfx_sledge_hit", "", impactPos + Vector3.up * 0.5f, Quaternion.identity, 1.5f, 1f);
        }

        private static void PlayImpactSound(Vector3 impactPos)
        {
            // Custom impact sound, with the sledge hit sound as fallback.
            if (!JaldaRel.Audio.PaladinJudgmentAudio.PlayImpact(impactPos))
                JaldaRel.VFX.VFXManager.PlayVFXMultiplayer(
                    "", "sfx_sledge_hit", impactPos, Quaternion.identity, 1.5f, 1f);
        }

        // Living, untamed monsters and PvP-enabled players within range (horizontal distance).
        private static List<Character> GatherTargets(Player player, Vector3 impactPos, float range)
        {
            List<Character> targets = new List<Character>();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || c == player) continue;

                // Characters outside the monster faction are kept only if they are players who
                // pass the PvP check. Tamed monsters are skipped.
                if (!JobSkillsUtility.IsMonsterFaction(c.GetFaction()))
                {
                    Player other = c as Player;
                    if (other == null || !SkillEffect.IsPvPCombat(other, player)) continue;
                }
                else if (c.IsTamed())
                {
                    continue;
                }

                Vector3 d = c.transform.position - impactPos;
                d.y = 0f;
                // Distance is measured on the horizontal plane only. With range 4, a target 3
                // units away but 10 units higher is still hit.
                if (d.magnitude > range) continue;

                targets.Add(c);
            }
            return targets;
        }

        private static void ApplyDamage(Player player, List<Character> targets, Vector3 impactPos, Vector3 forward)
        {
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (weapon?.m_shared == null || targets.Count == 0) return;

            Skills.SkillType skillType = weapon.m_shared.m_skillType;
            HitData.DamageTypes baseDamage = weapon.GetDamage();
            // The level is clamped to 1–5 and defaults to 1 when there is no manager.
            int level = Mathf.Clamp(SkillTreeManager.Instance?.GetSkillLevel("Paladin") ?? 1, 1, 5);
            // Example: a damage percent of 100, a level bonus of 10 and level 3 give (100 + 2 ×
            // 10) / 100 = 1.2 of the weapon damage.
            float damageRatio = (PaladinJudgment_Config.DamagePercentValue + (level - 1) * PaladinJudgment_Config.LevelBonusValue) / 100f;
            float spiritRatio = PaladinJudgment_Config.SpiritRatioValue / 100f;

            float lastTotal = 0f;
            bool anyHit = false;

            foreach (Character target in targets)
            {
                if (target == null || target.IsDead()) continue;

                Vector3 dir = target.transform.position - impactPos;
                dir.y = 0f;
                // A target standing exactly on the impact point gets the cast's forward direction,
                // so the hit and stagger directions are never zero.
                dir = dir.sqrMagnitude < 0.0001f ? forward : dir.normalized;

                // Only blunt, slash, pierce and chop are scaled. The weapon's other damage types
                // are not carried into the hit.
                float blunt = baseDamage.m_blunt * damageRatio;
                float slash = baseDamage.m_slash * damageRatio;
                float pierce = baseDamage.m_pierce * damageRatio;
                float chop = baseDamage.m_chop * damageRatio;
                float total = blunt + slash + pierce + chop;

                HitData hit = new HitData();
                // Each physical type keeps (1 − spiritRatio) of its value, and the removed part
                // moves into spirit, so the total stays the same. Example: slash 60 with a 30%
                // spirit share becomes slash 42 and spirit 18.
                hit.m_damage.m_blunt = blunt * (1f - spiritRatio);
                hit.m_damage.m_slash = slash * (1f - spiritRatio);
                hit.m_damage.m_pierce = pierce * (1f - spiritRatio);
                hit.m_damage.m_chop = chop * (1f - spiritRatio);
                hit.m_damage.m_spirit = total * spiritRatio;
                hit.m_attacker = player.GetZDOID();
                hit.SetAttacker(player);
                hit.m_point = target.GetCenterPoint();
                hit.m_dir = dir;
                hit.m_skill = skillType;
                // The hit has a doubled stagger multiplier and cannot be blocked or dodged.
                hit.m_staggerMultiplier = 2f;
                hit.m_blockable = false;
                hit.m_dodgeable = false;

                target.Damage(hit);
                JaldaRel.VFX.VFXManager.PlayVFXMultiplayer(
                    "hit_02", "", target.GetCenterPoint(), Quaternion.identity, 1.5f, 1f);
                // Bosses take the damage but are never staggered.
                if (!target.IsBoss()) target.Stagger(dir);

                // Only the last target's total is kept, so the floating text shows that one hit's
                // damage, not the sum over all targets.
                lastTotal = hit.GetTotalDamage();
                anyHit = true;
            }

            if (anyHit)
                SkillEffect.DrawFloatingText(player,
                    Localization.L.Get("paladin_judgment_name") + string.Format(" {0}", Mathf.RoundToInt(lastTotal)),
                    new Color(1f, 0.85f, 0.2f, 1f));
        }

        public static void Cleanup(Player player)
        {
            if (player == null) return;
            // Only clears the in-progress flag. A running coroutine is not stopped by this call.
            active.Remove(player);
        }

        public static void RegisterNode()
        {
            SkillTreeManager manager = SkillTreeManager.Instance;
            if (manager == null) return;

            // The node has a single level and an empty ApplyEffect, because the skill does its
            // work through TryCast. The required points are read through a resolver each time they
            // are needed, not fixed when the node is registered.
            manager.AddSkill(new SkillNode
            {
                Id = "paladin_judgment",
                NameKey = "paladin_judgment_name",
                DescriptionKey = null,
                Description = PaladinJudgment_Tooltip.GetTooltip(),
                RequiredPointsResolver = () => PaladinJudgment_Config.RequiredPointsValue,
                MaxLevel = 1,
                Tier = 8,
                Position = new Vector2(-590f, -100f),
                Category = "직업",
                IconName = "paladin_judgment",
                IconNameLocked = "paladin_judgment",
                IconNameUnlocked = "paladin_judgment",
                Prerequisites = new List<string> { "Paladin" },
                NextNodes = new List<string>(),
                ApplyEffect = lv => { }
            });
        }
    }
}
