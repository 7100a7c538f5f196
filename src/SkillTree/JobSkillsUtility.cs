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
    }
}
