namespace JaldaRel.SkillTree
{
    /// <summary>The stat a rift card raises. The names are part of the saved custom-data keys.</summary>
    public enum RiftCardKind
    {
        Hp,
        Stamina,
        Eitr
    }
}
