using System;
using System.Collections.Generic;

namespace JaldaRel.SkillTree.JobRestriction;

/// <summary>
/// The jobs and the skill nodes that only a player of that job may learn. A job is itself a node
/// of the tree: a player has the job whose node they learned (level 1 or more).
/// </summary>
public static class JobTreeRules
{
    public static readonly IDictionary<string, string[]> Rules = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        { "Mage", new string[0] },
        { "Archer", new string[0] },
        { "Tanker", new[] { "tanker_hook" } },
        { "Paladin", new[] { "paladin_judgment" } },
        { "Rogue", new[] { "rogue_storm_strike" } },
        { "Producer", new string[0] },
    };

    /// <summary>The player's job id in the spelling of Rules; null when the player has none.</summary>
    public static string GetCurrentJob(Player p)
    {
        foreach (string job in Rules.Keys)
        {
            if (SkillTreeManager.GetStoredLevel(p, job) > 0) return job;
        }
        return null;
    }
}
