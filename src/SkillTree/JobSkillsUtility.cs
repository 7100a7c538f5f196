using UnityEngine;

namespace JaldaRel.SkillTree
{
    /// <summary>Target rules shared by the job skills.</summary>
    public static class JobSkillsUtility
    {
        /// <summary>Factions that skills treat as monsters: all but players, animals, the Dverger and player-spawned creatures.</summary>
        public static bool IsMonsterFaction(Character.Faction f)
        {
            switch (f)
            {
                case Character.Faction.Players:
                case Character.Faction.AnimalsVeg:
                case Character.Faction.Dverger:
                case Character.Faction.PlayerSpawned:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>A living, untamed character of a monster faction, boss faction excluded.</summary>
        public static bool IsMonsterFaction(Character c, float time)
        {
            if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed()) return false;
            Character.Faction f = c.GetFaction();
            return f != Character.Faction.Boss && IsMonsterFaction(f);
        }

        /// <summary>Elemental damage that the target is immune to or ignores is dealt as pierce damage instead.</summary>
        public static void RedirectNullifiedElements(Character target, HitData hit)
        {
            if (target == null || hit == null) return;
            HitData.DamageModifiers mods = target.GetDamageModifiers();
            hit.m_damage.m_pierce += Take(ref hit.m_damage.m_fire, mods.m_fire) + Take(ref hit.m_damage.m_frost, mods.m_frost)
                + Take(ref hit.m_damage.m_lightning, mods.m_lightning) + Take(ref hit.m_damage.m_poison, mods.m_poison)
                + Take(ref hit.m_damage.m_spirit, mods.m_spirit);
        }

        private static float Take(ref float damage, HitData.DamageModifier mod)
        {
            if (mod != HitData.DamageModifier.Immune && mod != HitData.DamageModifier.Ignore) return 0f;
            float taken = damage;
            damage = 0f;
            return taken;
        }
    }
}
