using HarmonyLib;
using UnityEngine;

namespace JaldaRel.SkillTree
{
    public static class Sword_Skill
    {
        /// <summary>The private Character.m_currentVel, written by skills that move characters.</summary>
        public static readonly AccessTools.FieldRef<Character, Vector3> s_currentVelRef = AccessTools.FieldRefAccess<Character, Vector3>("m_currentVel");

        /// <summary>Horizontal distance check; height is ignored.</summary>
        public static bool IsInWhirlwindRange(Vector3 targetPos, Vector3 center, float radius)
        {
            Vector2 d = new Vector2(targetPos.x - center.x, targetPos.z - center.z);
            return d.sqrMagnitude <= radius * radius;
        }
    }
}
