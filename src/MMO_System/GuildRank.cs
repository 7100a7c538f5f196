namespace JaldaRel.MMO_System
{
    /// <summary>A guild member's rank, highest first.</summary>
    public enum GuildRank
    {
        Leader,
        Officer,
        Member
    }
}
