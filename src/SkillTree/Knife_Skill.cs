using JaldaRel.Localization;
using UnityEngine;

namespace JaldaRel.SkillTree
{
    public static class Knife_Skill
    {
        internal const float AssassinationHealthRatio = 0.2f;

        /// <summary>
        /// Assassination (knife_step4_assassin): a dagger hit that leaves a monster, not a boss,
        /// under AssassinationHealthRatio of its health finishes it.
        /// </summary>
        public static void ApplyKnifeAssassinationBonus(Player p, Character target)
        {
            if (p == null || p != Player.m_localPlayer || target == null || target.IsDead() || target.IsBoss() || target.IsPlayer()) return;
            if (!SkillEffect.HasSkill("knife_step4_assassin")) return;
            float health = target.GetHealth();
            if (health <= 0f || health >= target.GetMaxHealth() * AssassinationHealthRatio) return;
            HitData hit = new HitData();
            hit.m_damage.m_pierce = health;
            hit.m_point = target.GetCenterPoint();
            hit.m_dir = p.transform.forward;
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            // No attacker, so the finishing blow does not run the dagger patches again.
            target.Damage(hit);
            SkillEffect.DrawFloatingText(p, L.Get("knife_assassinate"), Color.red);
        }
    }
}
