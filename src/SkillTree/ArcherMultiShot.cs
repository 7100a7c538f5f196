using System;
using HarmonyLib;
using UnityEngine;

namespace JaldaRel.SkillTree
{
    /// <summary>
    /// 멀티샷 화살에 부착되는 식별 MonoBehaviour. 시전자 ID를 보관한다.
    /// </summary>
    public class ArcherMultiShotProjectileTag : MonoBehaviour
    {
        public long shooterPlayerId;
    }

    /// <summary>
    /// 멀티샷 투사체가 적 캐릭터에 명중한 순간(Projectile.OnHit 이후) 적중 효과를 재생한다.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), "OnHit", new Type[] { typeof(Collider), typeof(Vector3), typeof(bool), typeof(Vector3) })]
    [HarmonyPriority(Priority.Low)]
    public static class ArcherMultiShot_ProjectileHit_Patch
    {
        // Runs after Projectile.OnHit. Low priority puts it after other postfixes.
        [HarmonyPostfix]
        private static void Postfix(Projectile __instance, Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
        {
            // 수면 충돌은 적중 효과를 재생하지 않는다.
            if (water) return;

            // 멀티샷 식별표(tag)가 없는 발사체는 처리하지 않는다.
            if (__instance.GetComponent<ArcherMultiShotProjectileTag>() == null) return;

            // 피격체에서 Character를 찾아, 없거나 로컬 플레이어이거나 죽은 경우 건너뛴다.
            Character hitCharacter = collider?.GetComponentInParent<Character>();
            // Hits on the local player and on dead targets play no effect.
            if (hitCharacter == null || hitCharacter == Player.m_localPlayer || hitCharacter.IsDead()) return;

            SkillEffect.PlayArcherMultiShotHitEffect(hitPoint, hitCharacter);
        }
    }
}
