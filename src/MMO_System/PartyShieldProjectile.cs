using System;
using HarmonyLib;
using UnityEngine;

namespace JaldaRel.MMO_System;

/// <summary>
/// 보호막(SE_Shield) 상태 효과를 실은 투사체가 같은 파티의 다른 플레이어를
/// 유효 대상으로 삼도록 Projectile.IsValidTarget 결과를 보정한다.
/// 소유자와 대상이 모두 Player이고 서로 다른 사람이며 같은 파티일 때만 true로 바꾼다.
/// </summary>
[HarmonyPatch(typeof(Projectile), nameof(Projectile.IsValidTarget))]
internal static class PartyShieldProjectile
{
    /// <summary>m_statusEffectHash를 해석해 SE_Shield인지 판정.</summary>
    internal static bool IsShieldHit(int statusEffectHash)
    {
        // A hash of 0 means no status effect. Before ObjectDB exists, nothing counts as a shield.
        return statusEffectHash != 0 && ObjectDB.instance != null
            && ObjectDB.instance.GetStatusEffect(statusEffectHash) is SE_Shield;
    }

    /// <summary>
    /// The parameters named with three underscores are filled by Harmony from the projectile's
    /// private fields of the same names.
    /// </summary>
    private static void Postfix(IDestructible destr, ref bool __result, Character ___m_owner, int ___m_statusEffectHash)
    {
        // SE_Shield가 아니면 건드리지 않음.
        if (!IsShieldHit(___m_statusEffectHash)) return;

        // 투사체 소유자가 Player가 아니면 원본 유지.
        if (!(___m_owner is Player owner)) return;

        // 피격 대상이 Player가 아니면 원본 판정 유지.
        if (!(destr is Player target)) return;
        // The owner hitting itself keeps the original result.
        if (owner == target) return; // 본인은 원본 판정 유지

        try
        {
            Plugin.Log.LogInfo($"[PartyShieldDiag] Projectile.IsValidTarget orig={__result} party={PartyManager.AreInSameParty(owner, target)} ownerPvp={owner.IsPVPEnabled()} targetPvp={target.IsPVPEnabled()}");
            // 같은 파티면 보호막 투사체의 유효 대상으로 인정 (PvP 무관).
            if (PartyManager.AreInSameParty(owner, target))
                __result = true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[PartyShieldProjectile] {e.Message}");
        }
    }
}
