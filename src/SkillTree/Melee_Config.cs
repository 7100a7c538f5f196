/*
 * Binds the melee tree's root point requirement as a server-synced config entry and exposes its
 * effective value as an int.
 */
namespace JaldaRel.SkillTree
{
    using BepInEx.Configuration;

    public static class Melee_Config
    {
        public static ConfigEntry<int> MeleeRootRequiredPoints;

        /// <summary>
        /// The bound value, or 2 before Initialize runs, is passed with a lookup key to
        /// SkillTreeConfig.GetEffectiveValue, and the result is truncated to int.
        /// </summary>
        public static int MeleeRootRequiredPointsValue =>
            (int)SkillTreeConfig.GetEffectiveValue("melee_root_required_points", MeleeRootRequiredPoints?.Value ?? 2);

        public static void Initialize(ConfigFile config)
        {
            MeleeRootRequiredPoints = SkillTreeConfig.BindServerSync(
                config,
                "Melee Tree",
                "Tier0_MeleeExpert_RequiredPoints",
                2,
                SkillTreeConfig.GetConfigDescription("Tier0_MeleeExpert_RequiredPoints"),
                60);
            Plugin.Log.LogDebug("[Melee_Config] Melee Expert tree config initialized");
        }
    }
}
