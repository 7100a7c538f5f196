/*
 * A high-priority Harmony prefix skips Projectile.SpawnOnHit for any projectile carrying a
 * ComboSpearProjectileTag; other projectiles run it unchanged.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace JaldaRel.SkillTree
{
    [HarmonyPatch(typeof(Projectile), "SpawnOnHit", new Type[] { typeof(UnityEngine.GameObject), typeof(Collider), typeof(Vector3) })]
    [HarmonyPriority(Priority.High)]
    public static class SpearComboThrow_PreventDrop_Patch
    {
        [HarmonyPrefix]
        public static bool Prefix(Projectile __instance, GameObject go, Collider collider, Vector3 normal)
        {
            try
            {
                var tag = __instance.GetComponent<ComboSpearProjectileTag>();
                // Returning false makes Harmony skip the original SpawnOnHit entirely.
                if (tag != null) return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[연공창 드롭 방지] 오류: " + e.Message);
            }
            // Untagged projectiles, or a lookup that threw, fall through to the original method.
            return true;
        }
    }
}
