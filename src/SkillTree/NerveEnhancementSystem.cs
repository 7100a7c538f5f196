using UnityEngine;

namespace JaldaRel.SkillTree
{
    /// <summary>
    /// The custom dodge of the knife and defence trees. Each learned dodge node adds its chance;
    /// the counter-attack node's share is off for 30 s after its counter-attack dodge.
    /// </summary>
    public static class NerveEnhancementSystem
    {
        private const float KnifeEvasionChance = 0.10f;
        private const float DefenseAgileChance = 0.05f;
        private const float DefenseStaminaChance = 0.05f;
        private const float DefenseCounterChance = 0.10f;
        private const float MaxChance = 0.5f;
        internal const float CounterLockSeconds = 30f;

        /// <summary>The player's dodge chance (0..1), as last refreshed; a knife evasion window dodges the next hit for sure.</summary>
        public static float GetCustomDodgeChance(Player p)
        {
            if (p == null) return 0f;
            if (SkillEffect.knifeEvasionUntil.TryGetValue(p, out float until))
            {
                SkillEffect.knifeEvasionUntil.Remove(p);
                if (Time.time < until) return 1f;
            }
            if (!SkillEffect.defenseDodgeRate.TryGetValue(p, out float chance))
            {
                SkillEffect.UpdateDefenseDodgeRate(p);
                chance = SkillEffect.defenseDodgeRate[p];
            }
            return chance;
        }

        /// <summary>The dodge chance of the local player's learned nodes now.</summary>
        internal static float ComputeDodgeChance(Player p)
        {
            SkillTreeManager mgr = SkillTreeManager.Instance;
            if (mgr == null) return 0f;
            float chance = 0f;
            if (mgr.GetSkillLevel("knife_step2_evasion") > 0) chance += KnifeEvasionChance;
            if (mgr.GetSkillLevel("defense_Step3_agile") > 0) chance += DefenseAgileChance;
            if (mgr.GetSkillLevel("defense_Step5_stamina") > 0) chance += DefenseStaminaChance;
            if (mgr.GetSkillLevel("defense_Step6_attack") > 0 &&
                (!SkillEffect.nerveLastEvasionTime.TryGetValue(p, out float last) || Time.time - last >= CounterLockSeconds))
                chance += DefenseCounterChance;
            return Mathf.Min(chance, MaxChance);
        }

        /// <summary>A dodged hit: the player leans away from the attacker, and the dodge text shows in the world.</summary>
        public static void PlayDodgeFeedback(Player p, HitData hit)
        {
            if (p == null) return;
            Character attacker = hit?.GetAttacker();
            float side = 1f;
            if (attacker != null)
                side = Vector3.Dot(p.transform.right, attacker.transform.position - p.transform.position) > 0f ? -1f : 1f;
            DodgeLeanComponent lean = p.GetComponent<DodgeLeanComponent>();
            if (lean == null) lean = p.gameObject.AddComponent<DodgeLeanComponent>();
            lean.StartLean(side);
        }
    }
}
