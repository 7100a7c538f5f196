namespace JaldaRel.SkillTree;

/// <summary>
/// The conventional tag read by the BepInEx ConfigurationManager, which finds these fields by
/// name. Only the three fields the configs set are kept; null means "use the manager's default".
/// It sits in JaldaRel.SkillTree, so it also wins over Jotunn.Configs' copy where that is imported.
/// </summary>
internal sealed class ConfigurationManagerAttributes
{
    /// <summary>Shown and editable only for admins when true.</summary>
    public bool? IsAdminOnly;

    /// <summary>The name shown instead of the key.</summary>
    public string DispName;

    /// <summary>Higher values are listed first within a section.</summary>
    public int? Order;
}
