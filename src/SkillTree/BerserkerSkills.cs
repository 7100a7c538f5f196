namespace JaldaRel.SkillTree
{
    /// <summary>
    /// The Berserker job. Its passive (death ignored while enraged) has no node in this skill
    /// tree, so no player has it active and every death and Undying rule runs as usual.
    /// </summary>
    public static class BerserkerSkills
    {
        public static bool IsPassiveInvincibilityActive(Player p)
        {
            return false;
        }
    }
}
