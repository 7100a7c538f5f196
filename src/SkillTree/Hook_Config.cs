/*
 * Declares the Tanker hook skill's settings: a per-client hotkey plus five values registered
 * through BindServerSync. Initialize must run before the entries exist. Until then, or if binding
 * stops partway through, the *Value getters and AppendSyncData fall back to hard-coded defaults.
 * The getters pass the local value to SkillTreeConfig.GetEffectiveValue under the same keys that
 * AppendSyncData writes. Each setting's change handler rebuilds the hook tooltip.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JaldaRel.SkillTree
{
    public static class Hook_Config
    {
        public static ConfigEntry<KeyboardShortcut> HotKeyHook;

        public static ConfigEntry<float> StaminaCost;
        public static ConfigEntry<float> Cooldown;
        public static ConfigEntry<float> Range;
        public static ConfigEntry<float> PullSpeed;
        public static ConfigEntry<int> RequiredPoints;

        // 서버 동기화 값 getter (GetEffectiveValue → 서버값 우선)
        public static float StaminaCostValue => SkillTreeConfig.GetEffectiveValue("Tanker_Hook_StaminaCost", StaminaCost?.Value ?? 15f);
        /// <summary>
        /// These fallbacks repeat the defaults in Initialize and AppendSyncData (15, 10, 20, 12.6,
        /// 2). Changing one place without the others makes bound and unbound behavior differ.
        /// </summary>
        public static float CooldownValue => SkillTreeConfig.GetEffectiveValue("Tanker_Hook_Cooldown", Cooldown?.Value ?? 10f);
        public static float RangeValue => SkillTreeConfig.GetEffectiveValue("Tanker_Hook_Range", Range?.Value ?? 20f);
        public static float PullSpeedValue => SkillTreeConfig.GetEffectiveValue("Tanker_Hook_PullSpeed", PullSpeed?.Value ?? 12.6f);
        /// <summary>
        /// The effective value is a float and the cast truncates, so a synced 2.9 yields 2 points.
        /// </summary>
        public static int RequiredPointsValue => (int)SkillTreeConfig.GetEffectiveValue("Tanker_Hook_RequiredPoints", RequiredPoints?.Value ?? 2);

        private const string Section = "Tanker Job Skills";

        public static void Initialize(ConfigFile config)
        {
            try
            {
                // The hotkey uses plain config.Bind rather than BindServerSync, so each client
                // keeps its own key, defaulting to CapsLock.
                HotKeyHook = config.Bind(
                    "Skill_Tree_Base",
                    "HotKey_Hook",
                    new KeyboardShortcut(KeyCode.CapsLock),
                    new ConfigDescription(SkillTreeConfig.GetConfigDescription("HotKey_Hook"), null, new ConfigurationManagerAttributes
                    {
                        IsAdminOnly = false,
                        DispName = SkillTreeConfig.GetLocalizedKeyName("HotKey_Hook"),
                        Order = -18
                    }));

                StaminaCost = SkillTreeConfig.BindServerSync(config, Section, "Tanker_Hook_StaminaCost", 15f,
                    SkillTreeConfig.GetConfigDescription("Tanker_Hook_StaminaCost"), order: -17);
                Cooldown = SkillTreeConfig.BindServerSync(config, Section, "Tanker_Hook_Cooldown", 10f,
                    SkillTreeConfig.GetConfigDescription("Tanker_Hook_Cooldown"), order: -18);
                Range = SkillTreeConfig.BindServerSync(config, Section, "Tanker_Hook_Range", 20f,
                    SkillTreeConfig.GetConfigDescription("Tanker_Hook_Range"), order: -19);
                PullSpeed = SkillTreeConfig.BindServerSync(config, Section, "Tanker_Hook_PullSpeed", 12.6f,
                    SkillTreeConfig.GetConfigDescription("Tanker_Hook_PullSpeed"), order: -20);
                RequiredPoints = SkillTreeConfig.BindServerSync(config, Section, "Tanker_Hook_RequiredPoints", 2,
                    SkillTreeConfig.GetConfigDescription("Tanker_Hook_RequiredPoints"), order: -21);

                // 로컬 설정 변경 시 로컬 툴팁만 갱신
                StaminaCost.SettingChanged += (s, a) => Hook_Tooltip.UpdateHookTooltip();
                Cooldown.SettingChanged += (s, a) => Hook_Tooltip.UpdateHookTooltip();
                Range.SettingChanged += (s, a) => Hook_Tooltip.UpdateHookTooltip();
                PullSpeed.SettingChanged += (s, a) => Hook_Tooltip.UpdateHookTooltip();
                RequiredPoints.SettingChanged += (s, a) => Hook_Tooltip.UpdateHookTooltip();
                // A hotkey change also asks the active-skill HUD to refresh its slots, but only
                // when a HUD instance exists.
                HotKeyHook.SettingChanged += (s, a) =>
                {
                    Gui.ActiveSkillHUD.Instance?.RefreshSlots();
                    Hook_Tooltip.UpdateHookTooltip();
                };
            }
            catch (Exception ex)
            {
            // A failure leaves the later entries null and their change handlers unattached, and
            // the getters then return defaults for them.
            Plugin.Log.LogError($"[Hook_Config] init failed: {ex.Message}");
        }
        }

        /// <summary>
        /// Writes the local values, not the effective ones, into the sync dictionary and overwrites
        /// any existing keys. Unbound entries contribute their defaults.
        /// </summary>
        public static void AppendSyncData(Dictionary<string, float> d)
        {
            d["Tanker_Hook_StaminaCost"] = StaminaCost?.Value ?? 15f;
            d["Tanker_Hook_Cooldown"] = Cooldown?.Value ?? 10f;
            d["Tanker_Hook_Range"] = Range?.Value ?? 20f;
            d["Tanker_Hook_PullSpeed"] = PullSpeed?.Value ?? 12.6f;
            d["Tanker_Hook_RequiredPoints"] = RequiredPoints?.Value ?? 2;
        }
    }
}
