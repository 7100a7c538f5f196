namespace JaldaRel.SkillTree;

/// <summary>
/// The Producer job: a player has it when the job node "Producer" is learned, and its level is
/// the node's stored level.
/// </summary>
public static class ProducerSkills
{
    public const string JobId = "Producer";

    public static bool IsProducer(Player p) => GetProducerLevel(p) > 0;

    /// <summary>The player's Producer level from m_customData; 0 when the job is not learned.</summary>
    public static int GetProducerLevel(Player p) => SkillTreeManager.GetStoredLevel(p, JobId);
}
