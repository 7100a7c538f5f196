using System.Collections;
using UnityEngine;

namespace JaldaRel.SkillTree
{
    /// <summary>Tanker job helpers shared by the hook and the guard.</summary>
    public static class TankerSkills
    {
        /// <summary>The Tanker's own effects on the player end with their death.</summary>
        public static void CleanupTankerOnDeath(Player p)
        {
            if (p == null) return;
            JaldaRel.VFX.TankerCryVFX.EndReflect(p);
        }

        /// <summary>
        /// The Tanker's taunt cuts the damage a guarded hit passes on while it lasts. This version
        /// has no taunt cast, so it is never active.
        /// </summary>
        public static bool IsTankerDamageReductionActive(Player p)
        {
            return false;
        }

        /// <summary>
        /// Moves the character to dest at speed metres a second, on an arc arcHeight high (0 is
        /// straight), staying on the ground between; staggers it on arrival when asked. It stops
        /// when the character dies or is gone; isPlayer lets a player pass small obstacles.
        /// </summary>
        public static IEnumerator PullEnemyRoutine(Character target, Vector3 dest, float speed, float arcHeight, bool staggerOnArrival, bool isPlayer)
        {
            if (target == null || speed <= 0f) yield break;
            Vector3 start = target.transform.position;
            dest = ResolvePullDestination(start, dest, isPlayer);
            float duration = Vector3.Distance(start, dest) / speed;
            float elapsed = 0f;
            while (elapsed < duration)
            {
                if (target == null || target.IsDead()) yield break;
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                Vector3 pos = Vector3.Lerp(start, dest, t);
                pos.y += 4f * arcHeight * t * (1f - t);
                target.transform.position = pos;
                Sword_Skill.s_currentVelRef(target) = Vector3.zero;
                yield return null;
            }
            if (target != null && !target.IsDead() && staggerOnArrival) target.Stagger(dest - start);
        }

        /// <summary>
        /// Where a pulled character can stand on the way from `from` to `desired`: short of walls,
        /// on the ground. A player may pass over small obstacles.
        /// </summary>
        public static Vector3 ResolvePullDestination(Vector3 from, Vector3 desired, bool isPlayer)
        {
            return RiftCoin.RiftZoneGuard.Clamp(MonsterMoveGuard.ResolveDestination(from, desired, isPlayer));
        }
    }
}
