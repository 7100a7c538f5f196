using JaldaRel.SkillTree;
using HarmonyLib;
using System;
using UnityEngine;

namespace JaldaRel.MMO_System
{
    // If the player is a Protected under an active Tanker Guard, this prefix
    // sends a share of the incoming hit (minus attenuation) to the Tanker's peer
    // via the RPC_GuardDamage proxy and reduces the local hit by that share.
    // The receiving peer re-validates the guard state before mutating health.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class TankerGuardPatch
    {
        /// <summary>
        /// Damage is sent before the local hit is reduced. If the send fails, the full hit stays.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                Player local = Player.m_localPlayer;
                if (__instance == null || __instance != local) return;
                if (hit == null) return;
                if (__instance.IsDead()) return;

                long tankerPeer;
                if (!TankerGuardLink.IsProtectedActive(out tankerPeer)) return;

                Player attackerPlayer = hit.GetAttacker() as Player;
                // Party friendly fire with protection enabled is left to the normal hit path.
                if (attackerPlayer != null && attackerPlayer != __instance &&
                    SkillTreeConfig.PartyFriendlyFireProtectionValue &&
                    PartyManager.AreInSameParty(attackerPlayer, Player.m_localPlayer))
                {
                    return;
                }

                float tankerHp = PartyManager.GetCachedHpPercent(tankerPeer);
                // Negative HP means unknown, so the redirect still proceeds.
                if (tankerHp >= 0f && tankerHp < TankerGuardLink.GuardPauseHpPercent) return;

                float total = hit.GetTotalDamage();
                if (total <= 0f || float.IsNaN(total) || float.IsInfinity(total)) return;

                float ratio = Mathf.Clamp01(Tanker_Config.TankerGuardRedirectPercentValue / 100f);
                float attenuation = Mathf.Clamp01(Tanker_Config.TankerGuardAttenuationValue / 100f);
                if (ratio <= 0f) return;

                // Example: 100 damage at 50% redirect and 20% attenuation sends 40 to the Tanker
                // and leaves 50 here; neither side takes the remaining 10.
                float amount = total * ratio * (1f - attenuation);
                // At 100% attenuation nothing is sent, yet the local hit is still reduced.
                if (amount > 0f && !TankerGuardLink.SendRedirectedDamage(tankerPeer, amount)) return;

                hit.m_damage.Modify(1f - ratio);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[Tanker Guard] RPC_Damage prefix error: {e.Message}");
            }
        }
    }
}
