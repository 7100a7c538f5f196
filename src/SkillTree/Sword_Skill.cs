using HarmonyLib;
using UnityEngine;

namespace JaldaRel.SkillTree
{
    public static class Sword_Skill
    {
        /// <summary>The private Character.m_currentVel, written by skills that move characters.</summary>
        public static readonly AccessTools.FieldRef<Character, Vector3> s_currentVelRef = AccessTools.FieldRefAccess<Character, Vector3>("m_currentVel");

        internal const float PullSpeed = 12f;
        internal const float PullStopDistance = 1.5f;

        /// <summary>
        /// The whirlwind's pull: each client draws the monsters it owns within radius of the
        /// centre to PullStopDistance from it.
        /// </summary>
        public static void OnReceivePull(long sender, Vector3 center, float radius)
        {
            if (Plugin.Instance == null) return;
            foreach (Character c in Character.GetAllCharacters().ToArray())
            {
                if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed() || !IsInWhirlwindRange(c.transform.position, center, radius)) continue;
                ZNetView nview = c.GetComponent<ZNetView>();
                if (nview == null || !nview.IsOwner()) continue;
                Vector3 away = c.transform.position - center;
                away.y = 0f;
                if (away.magnitude <= PullStopDistance) continue;
                Vector3 dest = center + away.normalized * PullStopDistance;
                dest.y = c.transform.position.y;
                Plugin.Instance.StartCoroutine(TankerSkills.PullEnemyRoutine(c, dest, PullSpeed, 0f, false, false));
            }
        }

        /// <summary>Horizontal distance check; height is ignored.</summary>
        public static bool IsInWhirlwindRange(Vector3 targetPos, Vector3 center, float radius)
        {
            Vector2 d = new Vector2(targetPos.x - center.x, targetPos.z - center.z);
            return d.sqrMagnitude <= radius * radius;
        }
    }
}
