using System.Collections.Generic;

namespace JaldaRel.SkillTree
{
    public static class MaceSkills
    {
        /// <summary>Time.time of each player's last two-handed mace spin.</summary>
        public static Dictionary<Player, float> s_lastSpinTime = new Dictionary<Player, float>();
    }
}
