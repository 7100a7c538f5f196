using System;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;
using BepInEx.Configuration;

namespace JaldaRel.SkillTree
{
    /// <summary>
    /// 화살비 트리거 식별표.
    /// </summary>
    public class ArrowRainTriggerTag : MonoBehaviour
    {
    }

    /// <summary>
    /// 화살비 스킬이 발사한 화살에 부착 — 시전자와 원소 타입 보관.
    /// </summary>
    public class ArrowRainProjectileTag : MonoBehaviour
    {
        public Player Owner;
        public int Element;
        public bool Processed;
    }

    /// <summary>
    /// 로컬 플레이어가 가한 피해에 화살비 던전 버프의 피해 보너스(%)를 적용한다.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    public static class ArrowRain_DungeonBuff_Damage_Patch
    {
        private static void Prefix(Character __instance, ref HitData hit)
        {
            try
            {
                Player p = Player.m_localPlayer;
                // Damage the local player takes is not changed.
                if (p == null || __instance == p) return;
                
                Character attacker = hit.GetAttacker();
                if (attacker != p) return;

                float bonus = SkillEffect.GetArrowRainDungeonBuffDamageBonus(p);
                if (bonus > 0f)
                {
                    // The bonus is a percent. A bonus of 25 multiplies every damage type by 1.25.
                    hit.m_damage.Modify(1f + bonus / 100f);
                }
            }
            catch (Exception ex)
            {
                // On error the hit goes through with its damage unchanged.
                Plugin.Log.LogError($"[화살비 던전버프] Damage 패치 오류: {ex.Message}");
            }
        }
    }
}
