using System;
using HarmonyLib;
using UnityEngine;

namespace JaldaRel.SkillTree
{
    // Not applied: PvPVictimDefense's RPC_Damage prefix cuts the same damage on the victim's own
    // client, so this attacker-side cut made a hit that one client owns on both sides cut twice.
    public static class TankerAllResistPatch
    {
        private static void Prefix(Character __instance, ref HitData hit)
        {
            try
            {
                Player p = __instance as Player;
                if (p == null || p != Player.m_localPlayer) return;
                // Only hits with an attacker are reduced.
                if (hit.m_attacker.IsNone()) return;

                // With no skill manager the level counts as 0 and nothing is reduced.
                int tankerLv = SkillTreeManager.Instance?.GetSkillLevel("Tanker") ?? 0;
                if (tankerLv < 1) return;

                float resPercent = Tanker_Config.TankerPassiveDamageReductionValue;

                if (resPercent > 0)
                {
                    // A 15 percent setting gives 0.85, applied to every damage type; zero or less
                    // leaves the hit unchanged.
                    float mul = 1f - (resPercent / 100f);

                    hit.m_damage.m_blunt *= mul;
                    hit.m_damage.m_slash *= mul;
                    hit.m_damage.m_pierce *= mul;
                    hit.m_damage.m_fire *= mul;
                    hit.m_damage.m_frost *= mul;
                    hit.m_damage.m_lightning *= mul;
                    hit.m_damage.m_poison *= mul;
                    hit.m_damage.m_spirit *= mul;
                    hit.m_damage.m_damage *= mul;
                }
            }
            catch (Exception ex) { Plugin.Log.LogError($"[탱커 패시브 패치] 오류: {ex.Message}"); }
        }
    }
}
