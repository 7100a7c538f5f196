namespace JaldaRel.MMO_System
{
    /// <summary>The party synergy's effects. The values travel over the network and index per-effect arrays.</summary>
    public enum SynergyEffect
    {
        None = 0,
        Bind = 1,
        Knockback = 2,
        Bonus = 3,
        Heal = 4
    }
}
