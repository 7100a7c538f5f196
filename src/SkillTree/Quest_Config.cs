/*
 * Binds the server-synced Quest_Enabled switch in the "Quest" section; IsEnabled treats quests as
 * on until that entry is bound.
 */
using System;
using BepInEx.Configuration;

namespace JaldaRel.SkillTree
{
    public static class Quest_Config
    {
        private const string Section = "Quest";

        public static ConfigEntry<bool> QuestEnabled;

        /// <summary>Whether quests run; the server's value wins on a client.</summary>
        public static bool IsEnabled => QuestEnabled == null || SkillTreeConfig.GetEffectiveValue("Quest_Enabled", QuestEnabled.Value ? 1f : 0f) > 0.5f;

        public static void Initialize(ConfigFile config)
        {
            try
            {
                // If binding throws, the error is logged and QuestEnabled stays null, so IsEnabled
                // keeps reporting quests as enabled.
                QuestEnabled = SkillTreeConfig.BindServerSync(config, Section, "Quest_Enabled", true, SkillTreeConfig.GetConfigDescription("Quest_Enabled"), 1);
            }
            catch (Exception e) { Plugin.Log.LogError($"[Quest_Config] init failed: {e.Message}"); }
        }
    }
}
