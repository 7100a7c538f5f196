namespace JaldaRel.SkillTree
{
    public static class SkillBonusCalculator
    {
        /// <summary>True when the local player learned the node.</summary>
        public static bool IsSkillActive(string skillId) => SkillEffect.HasSkill(skillId);
    }
}
