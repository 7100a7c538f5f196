using JaldaRel.SkillTree;
using HarmonyLib;
using UnityEngine;

// Damage to the local player from a party member is blocked when friendly-fire protection is on.
// Shield projectile hits from a party member do no damage.

namespace JaldaRel.MMO_System
{
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class PartyFriendlyFire
    {
        /// <summary>
        /// Returning false skips the original RPC_Damage, so the hit is dropped entirely. Returning
        /// true lets it run.
        /// </summary>
        private static bool Prefix(Character __instance, HitData hit)
        {
            // Only hits on the local player are filtered. Self-hits and non-player attackers pass.
            if (__instance == null || __instance != Player.m_localPlayer) return true;
            Player attacker = hit?.GetAttacker() as Player;
            if (attacker == null || attacker == __instance) return true;

            // Shield projectile hits are recognised by their status effect hash.
            if (PartyShieldProjectile.IsShieldHit(hit.m_statusEffectHash))
            {
                bool inParty = PartyManager.AreInSameParty(attacker, Player.m_localPlayer);
                Plugin.Log.LogInfo(
                    $"[PartyShieldDiag] RPC_Damage victim hash={hit.m_statusEffectHash} party={inParty} pvp={__instance.IsPVPEnabled()} dmg={hit.GetTotalDamage():F1}");
                if (inParty)
                {
                    // The hit still runs, but with zero damage. m_ignorePVP keeps the PvP setting
                    // from stopping it.
                    hit.m_ignorePVP = true;
                    hit.m_damage = default;
                    return true;
                }
            }

            // With protection off every hit passes. With it on, only hits from the same party are
            // blocked.
            if (!SkillTreeConfig.PartyFriendlyFireProtectionValue) return true;
            return !PartyManager.AreInSameParty(attacker, Player.m_localPlayer);
        }
    }
}
