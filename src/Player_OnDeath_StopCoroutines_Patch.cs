/*
 * Stops every coroutine on SkillTreeInputListener after a player dies.
 */
using HarmonyLib;
using UnityEngine;

namespace JaldaRel;

/// <summary>
/// 사망 시 SkillTreeInputListener 코루틴 모두 정지.
/// </summary>
[HarmonyPatch(typeof(Player), "OnDeath")]
public static class Player_OnDeath_StopCoroutines_Patch
{
    [HarmonyPostfix]
    public static void Postfix(Player __instance)
    {
        // Deaths of other players are ignored.
        if (__instance != Player.m_localPlayer) return;
        if (SkillTreeInputListener.Instance != null)
        {
            SkillTreeInputListener.Instance.StopAllCoroutines();
        }
    }
}
