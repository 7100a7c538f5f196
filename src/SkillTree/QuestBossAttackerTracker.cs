/*
 * Harmony postfix on Character.ApplyDamage records, for each non-player character, the GetOwner()
 * IDs of the players who hit it while Quest_Config.IsEnabled is set; GetAttackerPeerIds reads that
 * set back.
 */
using HarmonyLib;

namespace JaldaRel.SkillTree
{
    // Tracks which players hit each non-player character.
    [HarmonyPatch]
    static class QuestBossAttackerTracker
    {
        private static readonly System.Collections.Generic.HashSet<long> EmptySet = new System.Collections.Generic.HashSet<long>();
        /// <summary>
        /// ConditionalWeakTable keys do not keep a Character alive, so a destroyed boss's set can
        /// be collected without being removed explicitly.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, System.Collections.Generic.HashSet<long>> _hitters =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Character, System.Collections.Generic.HashSet<long>>();

        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        [HarmonyPostfix]
        public static void RecordBossHit_ApplyDamage_Postfix(Character __instance, HitData hit)
        {
            if (!Quest_Config.IsEnabled) return;
            if (__instance == null || __instance.IsPlayer()) return;
            var attacker = hit?.GetAttacker();
            var player = attacker as Player;
            if ((object)player == null) return;

            var set = _hitters.GetOrCreateValue(__instance);
            // The HashSet ignores repeat hits, so each attacker appears once.
            set.Add(player.GetOwner());
        }

        /// <summary>Returns the set of peer IDs who attacked the given boss (empty if never hit).</summary>
        public static System.Collections.Generic.HashSet<long> GetAttackerPeerIds(Character boss)
        {
            if (boss != null && _hitters.TryGetValue(boss, out var set)) return set;
            // A null or never-hit boss gets one shared empty set instead of null.
            return EmptySet;
        }
    }
}
