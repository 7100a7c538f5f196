namespace JaldaRel.SkillTree
{
    /// <summary>The job skills' per-player state, cleared together when the local player dies.</summary>
    public static class JobSkills
    {
        public static void CleanupAllJobSkillsOnDeath(Player p)
        {
            if (p == null) return;
            PaladinJudgment.Cleanup(p);
            PaladinGuardZone.Cleanup(p);
            PaladinUndying.Cleanup(p);
            RogueStormStrike.Cleanup(p);
            KnifeStackExplosion.Cleanup(p);
            JaldaRel.VFX.FuryHammerVFX.CleanupLocal(p);
        }
    }
}
