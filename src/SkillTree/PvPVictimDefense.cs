/*
 * Runs as a high-priority Harmony prefix on Character.RPC_Damage for the local player, so it can
 * read and edit the HitData before the game applies it. A successful custom dodge zeroes the hit's
 * damage types, shows feedback, may start the defense_Step6_attack counter timer, and returns
 * false so the original method is skipped. If there is no dodge, owners of the Tanker skill have
 * each damage type scaled down by a configured percentage before the original runs. Any exception
 * is logged and the hit still goes through.
 */
using HarmonyLib;
using UnityEngine;
using System;
using Jotunn.Managers;
using Jotunn.Utils;
using JaldaRel.Gui;
using JaldaRel.Localization;

namespace JaldaRel.SkillTree
{
    // Intercepts incoming damage on the local player in RPC_Damage, before HP is reduced.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    static class PvPVictimDefense
    {
        /// <summary>
        /// VeryHigh priority orders this prefix ahead of lower-priority prefixes patched onto the
        /// same method.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh)]
        static bool Prefix(Character __instance, HitData hit)
        {
            try
            {
                // Only me — local player only
                if (__instance == null || __instance != Player.m_localPlayer) return true;
                if (hit == null) return true;
                // Dead players take the original path unchanged, so no dodge or reduction fires on
                // hits after death.
                if (__instance.IsDead()) return true;

                var local = __instance as Player;
                if (local == null) return true;

                // === Evasion ===
                float customDodgeChance = NerveEnhancementSystem.GetCustomDodgeChance(local);
                // A blocking player or an undodgeable hit skips the roll and falls through to the
                // Tanker step.
                if (customDodgeChance > 0f && !local.IsBlocking() && hit.m_dodgeable)
                {
                    // With a chance of 0.25, rolls below 0.25 count as a dodge, so roughly one hit
                    // in four is dodged.
                    float dodgeCheck = UnityEngine.Random.Range(0f, 1f);
                    if (dodgeCheck < customDodgeChance)
                    {
                        // Each damage type is cleared, so any later reader of this HitData sees no
                        // damage.
                        hit.m_damage.m_blunt = 0f;
                        hit.m_damage.m_slash = 0f;
                        hit.m_damage.m_pierce = 0f;
                        hit.m_damage.m_chop = 0f;
                        hit.m_damage.m_pickaxe = 0f;
                        hit.m_damage.m_fire = 0f;
                        hit.m_damage.m_frost = 0f;
                        hit.m_damage.m_lightning = 0f;
                        hit.m_damage.m_poison = 0f;
                        hit.m_damage.m_spirit = 0f;

                        NerveEnhancementSystem.PlayDodgeFeedback(local, hit);

                        var smgr = SkillTreeManager.Instance;
                        bool hasKnifeDodge = smgr?.GetSkillLevel("knife_step2_evasion") > 0;
                        bool hasDefenseDodge = smgr?.GetSkillLevel("defense_Step3_agile") > 0 ||
                                               smgr?.GetSkillLevel("defense_Step5_stamina") > 0 ||
                                               smgr?.GetSkillLevel("defense_Step6_attack") > 0;

                        var msg = L.Get("evasion_dodge_success");
                        // The combo test comes first, so a player with both knife and defense
                        // skills never gets the single-tree messages.
                        if (hasKnifeDodge && hasDefenseDodge)
                            msg = L.Get("evasion_knife_defense_combo");
                        else if (hasKnifeDodge)
                            msg = L.Get("evasion_knife_mastery_msg");
                        else if (hasDefenseDodge)
                            msg = L.Get("evasion_defense_tree_msg");

                        SkillEffect.DrawFloatingText(local, msg);

                        // === Defense_Step6_attack: counter-attack timer on dodge ===
                        // 30 s cooldown tracked by SkillEffect.nerveLastEvasionTime
                        if (smgr?.GetSkillLevel("defense_Step6_attack") > 0)
                        {
                            var lastEv = SkillEffect.nerveLastEvasionTime;
                            // ContainsKey is checked first, so the indexer never runs for a player
                            // with no entry. Example: last evasion at 100 s and now 125 s gives 25
                            // < 30, so nothing restarts; at 130 s it does.
                            bool evasionCooldownExpired = !lastEv.ContainsKey(local)
                                || (Time.time - lastEv[local]) >= 30f;
                            if (evasionCooldownExpired)
                            {
                                // The time is stamped before the rest of the block, so another
                                // dodge within 30 s skips this block.
                                lastEv[local] = Time.time;
                                SkillEffect.UpdateDefenseDodgeRate(local);
                                ActiveSkillCooldownRegistry.SetCooldownForSkill(
                                    "PASS", "defense_Step6_attack", 30f);
                                ActiveSkillHUD.Instance?.OnCooldownStarted();
                                // The timer component is added the first time it is needed and
                                // reused after that.
                                var nsTimer = local.GetComponent<NerveEnhancementTimer>();
                                if (nsTimer == null)
                                    nsTimer = local.gameObject.AddComponent<NerveEnhancementTimer>();
                                nsTimer.ResetTimer(local);
                            }
                        }

                        return false; // skip original → no HP damage => dodge success
                    }
                }

                // === Tanker: passive damage reduction ===
                if (SkillTreeManager.Instance?.GetSkillLevel("Tanker") > 0)
                {
                    // The total before scaling is kept so the amount removed can be reported.
                    float originalDamage = hit.GetTotalDamage();

                    // Hits with zero damage skip the scaling and the popup.
                    if (originalDamage > 0f)
                    {
                        // The config value is a percentage: 20 gives 0.8, so a 50-damage hit
                        // becomes 40 and 10 is shown.
                        float reductionMultiplier = 1f - (Tanker_Config.TankerPassiveDamageReductionValue / 100f);

                        // Apply percentage reduction per damage type (preserves element balance)
                        hit.m_damage.m_damage *= reductionMultiplier;
                        hit.m_damage.m_blunt *= reductionMultiplier;
                        hit.m_damage.m_slash *= reductionMultiplier;
                        hit.m_damage.m_pierce *= reductionMultiplier;
                        hit.m_damage.m_chop *= reductionMultiplier;
                        hit.m_damage.m_pickaxe *= reductionMultiplier;
                        hit.m_damage.m_fire *= reductionMultiplier;
                        hit.m_damage.m_frost *= reductionMultiplier;
                        hit.m_damage.m_lightning *= reductionMultiplier;
                        hit.m_damage.m_poison *= reductionMultiplier;
                        hit.m_damage.m_spirit *= reductionMultiplier;

                        float actualDamageReduced = hit.GetTotalDamage();
                        float reductionAmount = originalDamage - actualDamageReduced;

                        // Only a real drop produces the debug log and floating text, so a 0%
                        // setting shows nothing.
                        if (reductionAmount > 0)
                        {
                            Plugin.Log.LogDebug($"[탱커 패시브] {local.GetPlayerName()} 피해 감소 적용 - 원래: {originalDamage:F1} → 감소후: {actualDamageReduced:F1} (감소량: {reductionAmount:F1})");
                            SkillEffect.ShowSkillEffectText(local, L.Get("tanker_passive_damage_reduction", reductionAmount.ToString("F0")), Color.white, SkillEffect.SkillEffectTextType.Passive);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // After the error is logged, control falls through to return true, so the original
                // runs with any edits already made to the hit.
                Plugin.Log.LogError($"[PvPVictimDefense] RPC_Damage prefix error: {ex.Message}");
            }

            return true; // pass through to original method
        }
    }
}
