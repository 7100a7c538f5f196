using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace JaldaRel.SkillTree
{
    /// <summary>
    /// The attack tree's Opener: a player who has hit nothing for OpenerResetSeconds opens the
    /// next fight, and the Opener lasts until that first blow lands.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    public static class AttackTreeTracker
    {
        internal const float OpenerResetSeconds = 10f;

        private static readonly Dictionary<Player, float> LastHitDealt = new Dictionary<Player, float>();

        public static bool IsOpenerActive(Player p)
        {
            return p != null && (!LastHitDealt.TryGetValue(p, out float last) || Time.time - last >= OpenerResetSeconds);
        }

        private static void Postfix(Character __instance, HitData hit)
        {
            if (hit?.GetAttacker() is Player p && p != __instance) LastHitDealt[p] = Time.time;
        }
    }
}
