/*
 * Defines the Storm Strike skill's settings, reads them back as bounded effective values, and
 * turns them into the skill-tree tooltip. Initialize binds every entry and wires change handlers.
 * Each getter passes its key and the local value through SkillTreeConfig.GetEffectiveValue and
 * then clamps the result. AppendSyncData writes the raw local values under the same keys. Until
 * Initialize has bound an entry, the getters and AppendSyncData use hard-coded defaults equal to
 * the bind defaults. GetTooltip reads only the getters, so a clamped value is what the player
 * sees, and UpdateTooltip pushes that text into the skill node whenever a displayed setting
 * changes.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Configs;
using JaldaRel.SkillTree;
using JaldaRel.Localization;
using JaldaRel.Gui;

namespace JaldaRel.SkillTree
{
    /// <summary>
    /// Holds the bound entries as static fields shared by the getters, the sync writer and the
    /// tooltip builder, so Initialize must run once before the entries hold live values.
    /// </summary>
    public static class RogueStormStrike_Config
    {
        /// <summary>
        /// All skill tuning entries go under this section; the hotkey alone is bound under
        /// "Skill_Tree_Base".
        /// </summary>
        private const string Section = "Rogue Job Skills";

        /// <summary>
        /// Bound with plain config.Bind instead of BindServerSync and left out of AppendSyncData,
        /// so it stays a per-client setting.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> HotKeyStormStrike;
        public static ConfigEntry<float> Cooldown;
        public static ConfigEntry<float> StaminaCost;
        public static ConfigEntry<int> RequiredPoints;
        public static ConfigEntry<float> DamagePercent;
        public static ConfigEntry<float> HitInterval;
        public static ConfigEntry<int> Count;
        public static ConfigEntry<float> MaxRange;
        public static ConfigEntry<float> OutboundSpeed;
        public static ConfigEntry<float> ReturnDuration;
        public static ConfigEntry<bool> ReturnDamageEnabled;
        public static ConfigEntry<bool> PullEnabled;
        public static ConfigEntry<float> PullRadius;
        public static ConfigEntry<float> PullHeight;
        public static ConfigEntry<float> PullDamagePercent;
        public static ConfigEntry<float> PullStaggerSeconds;
        public static ConfigEntry<float> LaunchStagger;
        public static ConfigEntry<float> ReturnStagger;
        public static ConfigEntry<float> SwirlRadius;
        public static ConfigEntry<float> SwirlSpeed;
        public static ConfigEntry<float> AoeDamagePercent;
        public static ConfigEntry<float> AoeRadius;
        public static ConfigEntry<float> StartDelay;

        /// <summary>
        /// Each effective getter follows the same pattern: a null entry falls back to the literal
        /// default, GetEffectiveValue decides the value for the key, and the clamp runs last, so
        /// even an out-of-range override ends up bounded; here a negative cooldown becomes 0.
        /// </summary>
        public static float CooldownValue => Mathf.Max(0f, SkillTreeConfig.GetEffectiveValue("Rogue_StormStrike_Cooldown", Cooldown?.Value ?? 45f));
        public static float StaminaCostValue => Mathf.Max(0f, SkillTreeConfig.GetEffectiveValue("Rogue_StormStrike_StaminaCost", StaminaCost?.Value ?? 30f));
        /// <summary>
        /// Unlike the others this one is not clamped, and the int cast truncates, so an effective
        /// 2.9 yields 2 points.
        /// </summary>
        public static int RequiredPointsValue => (int)SkillTreeConfig.GetEffectiveValue("Rogue_StormStrike_RequiredPoints", RequiredPoints?.Value ?? 3);
        public static float DamagePercentValue => Mathf.Max(0f, SkillTreeConfig.GetEffectiveValue("Rogue_StormStrike_DamagePercent", DamagePercent?.Value ?? 40f));
        /// <summary>
        /// The 0.1 floor keeps the tick interval positive even if zero or a negative number is
        /// configured.
        /// </summary>
        public static float HitIntervalValue => Mathf.Max(0.1f, SkillTreeConfig.GetEffectiveValue("Rogue_StormStrike_HitInterval", HitInterval?.Value ?? 1f));
        /// <summary>
        /// Truncated before clamping, so 8.7 gives 8, 0 gives 1 and 20 gives 16.
        /// </summary>
        public static int CountValue => Mathf.Clamp((int)SkillTreeConfig.GetEffectiveValue("Rogue_StormStrike_Count", Count?.Value ?? 8), 1, 16);
        public static float MaxRangeValue => Mathf.Clamp(SkillTreeConfig.GetEffectiveValue("Rogue_StormStrike_MaxRange", MaxRange?.Value ?? 8f), 2f, 30f);
        public static float OutboundSpeedValue => Mathf.Clamp(SkillTreeConfig.GetEffectiveValue("Rogue_StormStrike_OutboundSpeed", OutboundSpeed?.Value ?? 12f), 5f, 60f);
        public static float ReturnDurationValue => Mathf.Clamp(SkillTreeConfig.GetEffectiveValue("Rogue_StormStrike_ReturnDuration", ReturnDuration?.Value ?? 5.25f), 0.5f, 25f);
        /// <summary>
        /// Booleans travel as floats (1 for true, 0 for false) and are decoded with a 0.5
        /// threshold, so any effective value above 0.5 counts as enabled.
        /// </summary>
        public static bool ReturnDamageEnabledValue => SkillTreeConfig.GetEffectiveValue("Rogue_StormStrike_ReturnDamageEnabled", (ReturnDamageEnabled?.Value ?? true) ? 1f : 0f) > 0.5f;
        public static bool PullEnabledValue => SkillTreeConfig.GetEffectiveValue("Rogue_StormStrike_PullEnabled", (PullEnabled?.Value ?? true) ? 1f : 0f) > 0.5f;
        public static float PullRadiusValue => Mathf.Max(0f, SkillTreeConfig.GetEffectiveValue("Rogue_StormStrike_PullRadius", PullRadius?.Value ?? 10f));
        public static float PullHeightValue => Mathf.Max(0f, SkillTreeConfig.GetEffectiveValue("Rogue_StormStrike_PullHeight", PullHeight?.Value ?? 15f));
        public static float PullDamagePercentValue => Mathf.Max(0f, SkillTreeConfig.GetEffectiveValue("Rogue_StormStrike_PullDamagePercent", PullDamagePercent?.Value ?? 20f));
        public static float PullStaggerSecondsValue => Mathf.Clamp(SkillTreeConfig.GetEffectiveValue("Rogue_StormStrike_PullStaggerSeconds", PullStaggerSeconds?.Value ?? 1.5f), 0f, 10f);
        public static float LaunchStaggerValue => Mathf.Clamp(SkillTreeConfig.GetEffectiveValue("Rogue_StormStrike_LaunchStagger", LaunchStagger?.Value ?? 0.4f), 0f, 2f);
        public static float ReturnStaggerValue => Mathf.Clamp(SkillTreeConfig.GetEffectiveValue("Rogue_StormStrike_ReturnStagger", ReturnStagger?.Value ?? 0.8f), 0f, 3f);
        public static float SwirlRadiusValue => Mathf.Clamp(SkillTreeConfig.GetEffectiveValue("Rogue_StormStrike_SwirlRadius", SwirlRadius?.Value ?? 1.5f), 0f, 5f);
        public static float SwirlSpeedValue => Mathf.Clamp(SkillTreeConfig.GetEffectiveValue("Rogue_StormStrike_SwirlSpeed", SwirlSpeed?.Value ?? 0.8f), 0f, 3f);
        public static float AoeDamagePercentValue => Mathf.Max(0f, SkillTreeConfig.GetEffectiveValue("Rogue_StormStrike_AoeDamagePercent", AoeDamagePercent?.Value ?? 150f));
        public static float AoeRadiusValue => Mathf.Clamp(SkillTreeConfig.GetEffectiveValue("Rogue_StormStrike_AoeRadius", AoeRadius?.Value ?? 8f), 1f, 20f);
        public static float StartDelayValue => Mathf.Clamp(SkillTreeConfig.GetEffectiveValue("Rogue_StormStrike_StartDelay", StartDelay?.Value ?? 1f), 0f, 5f);

        /// <summary>
        /// Binds every entry, then subscribes tooltip refreshes; a second call would bind again and
        /// add the handlers a second time.
        /// </summary>
        public static void Initialize(ConfigFile config)
        {
            // An exception here is logged and swallowed, leaving any entries after the failing
            // bind null, so their getters keep returning the literal defaults.
            try
            {
                // Order -18 places the key among the other skill-tree hotkeys in the configuration
                // manager rather than among the Rogue tuning entries.
                HotKeyStormStrike = config.Bind("Skill_Tree_Base", "HotKey_StormStrike", new KeyboardShortcut(KeyCode.V), new ConfigDescription(
                    SkillTreeConfig.GetConfigDescription("HotKey_StormStrike"), null, new ConfigurationManagerAttributes
                    {
                        IsAdminOnly = false,
                        DispName = SkillTreeConfig.GetLocalizedKeyName("HotKey_StormStrike"),
                        Order = -18
                    }));

                // The order arguments count down from -60 to -81, so the configuration manager
                // lists the entries in the same order they are bound here.
                Cooldown = SkillTreeConfig.BindServerSync(config, Section, "Rogue_StormStrike_Cooldown", 45f, SkillTreeConfig.GetConfigDescription("Rogue_StormStrike_Cooldown"), -60);
                StaminaCost = SkillTreeConfig.BindServerSync(config, Section, "Rogue_StormStrike_StaminaCost", 30f, SkillTreeConfig.GetConfigDescription("Rogue_StormStrike_StaminaCost"), -61);
                RequiredPoints = SkillTreeConfig.BindServerSync(config, Section, "Rogue_StormStrike_RequiredPoints", 3, SkillTreeConfig.GetConfigDescription("Rogue_StormStrike_RequiredPoints"), -62);
                DamagePercent = SkillTreeConfig.BindServerSync(config, Section, "Rogue_StormStrike_DamagePercent", 40f, SkillTreeConfig.GetConfigDescription("Rogue_StormStrike_DamagePercent"), -63);
                HitInterval = SkillTreeConfig.BindServerSync(config, Section, "Rogue_StormStrike_HitInterval", 1f, SkillTreeConfig.GetConfigDescription("Rogue_StormStrike_HitInterval"), -64);
                Count = SkillTreeConfig.BindServerSync(config, Section, "Rogue_StormStrike_Count", 8, SkillTreeConfig.GetConfigDescription("Rogue_StormStrike_Count"), -65);
                MaxRange = SkillTreeConfig.BindServerSync(config, Section, "Rogue_StormStrike_MaxRange", 8f, SkillTreeConfig.GetConfigDescription("Rogue_StormStrike_MaxRange"), -66);
                OutboundSpeed = SkillTreeConfig.BindServerSync(config, Section, "Rogue_StormStrike_OutboundSpeed", 12f, SkillTreeConfig.GetConfigDescription("Rogue_StormStrike_OutboundSpeed"), -67);
                ReturnDuration = SkillTreeConfig.BindServerSync(config, Section, "Rogue_StormStrike_ReturnDuration", 5.25f, SkillTreeConfig.GetConfigDescription("Rogue_StormStrike_ReturnDuration"), -68);
                ReturnDamageEnabled = SkillTreeConfig.BindServerSync(config, Section, "Rogue_StormStrike_ReturnDamageEnabled", true, SkillTreeConfig.GetConfigDescription("Rogue_StormStrike_ReturnDamageEnabled"), -69);
                PullEnabled = SkillTreeConfig.BindServerSync(config, Section, "Rogue_StormStrike_PullEnabled", true, SkillTreeConfig.GetConfigDescription("Rogue_StormStrike_PullEnabled"), -70);
                PullRadius = SkillTreeConfig.BindServerSync(config, Section, "Rogue_StormStrike_PullRadius", 10f, SkillTreeConfig.GetConfigDescription("Rogue_StormStrike_PullRadius"), -71);
                PullHeight = SkillTreeConfig.BindServerSync(config, Section, "Rogue_StormStrike_PullHeight", 15f, SkillTreeConfig.GetConfigDescription("Rogue_StormStrike_PullHeight"), -72);
                PullDamagePercent = SkillTreeConfig.BindServerSync(config, Section, "Rogue_StormStrike_PullDamagePercent", 20f, SkillTreeConfig.GetConfigDescription("Rogue_StormStrike_PullDamagePercent"), -73);
                PullStaggerSeconds = SkillTreeConfig.BindServerSync(config, Section, "Rogue_StormStrike_PullStaggerSeconds", 1.5f, SkillTreeConfig.GetConfigDescription("Rogue_StormStrike_PullStaggerSeconds"), -74);
                LaunchStagger = SkillTreeConfig.BindServerSync(config, Section, "Rogue_StormStrike_LaunchStagger", 0.4f, SkillTreeConfig.GetConfigDescription("Rogue_StormStrike_LaunchStagger"), -75);
                ReturnStagger = SkillTreeConfig.BindServerSync(config, Section, "Rogue_StormStrike_ReturnStagger", 0.8f, SkillTreeConfig.GetConfigDescription("Rogue_StormStrike_ReturnStagger"), -76);
                SwirlRadius = SkillTreeConfig.BindServerSync(config, Section, "Rogue_StormStrike_SwirlRadius", 1.5f, SkillTreeConfig.GetConfigDescription("Rogue_StormStrike_SwirlRadius"), -77);
                SwirlSpeed = SkillTreeConfig.BindServerSync(config, Section, "Rogue_StormStrike_SwirlSpeed", 0.8f, SkillTreeConfig.GetConfigDescription("Rogue_StormStrike_SwirlSpeed"), -78);
                AoeDamagePercent = SkillTreeConfig.BindServerSync(config, Section, "Rogue_StormStrike_AoeDamagePercent", 150f, SkillTreeConfig.GetConfigDescription("Rogue_StormStrike_AoeDamagePercent"), -79);
                AoeRadius = SkillTreeConfig.BindServerSync(config, Section, "Rogue_StormStrike_AoeRadius", 8f, SkillTreeConfig.GetConfigDescription("Rogue_StormStrike_AoeRadius"), -80);
                StartDelay = SkillTreeConfig.BindServerSync(config, Section, "Rogue_StormStrike_StartDelay", 1f, SkillTreeConfig.GetConfigDescription("Rogue_StormStrike_StartDelay"), -81);

                // One shared handler covers exactly the entries that GetTooltip displays. Entries
                // such as OutboundSpeed, ReturnDuration, the stagger and swirl values and
                // StartDelay are not shown, so they need no refresh.
                EventHandler changed = (s, a) => RogueStormStrike_Tooltip.UpdateTooltip();
                Cooldown.SettingChanged += changed;
                StaminaCost.SettingChanged += changed;
                RequiredPoints.SettingChanged += changed;
                DamagePercent.SettingChanged += changed;
                HitInterval.SettingChanged += changed;
                Count.SettingChanged += changed;
                MaxRange.SettingChanged += changed;
                AoeDamagePercent.SettingChanged += changed;
                AoeRadius.SettingChanged += changed;
                PullEnabled.SettingChanged += changed;
                PullRadius.SettingChanged += changed;
                PullHeight.SettingChanged += changed;
                PullDamagePercent.SettingChanged += changed;

                // A new key label affects both the active-skill HUD slots and the tooltip text;
                // the null-conditional skips the HUD refresh when no HUD instance exists yet.
                HotKeyStormStrike.SettingChanged += (s, a) =>
                {
                    ActiveSkillHUD.Instance?.RefreshSlots();
                    RogueStormStrike_Tooltip.UpdateTooltip();
                };
            }
            catch (Exception ex)
            {
                // Only the message is logged, not the stack trace.
                Plugin.Log.LogError($"[RogueStormStrike_Config] init failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes raw config values, not the clamped effective ones, under the same keys the
        /// getters pass to GetEffectiveValue. Existing keys are overwritten, ints widen to float,
        /// and booleans become 1 or 0, matching the decode threshold in the getters.
        /// </summary>
        public static void AppendSyncData(Dictionary<string, float> d)
        {
            d["Rogue_StormStrike_Cooldown"] = Cooldown?.Value ?? 45f;
            d["Rogue_StormStrike_StaminaCost"] = StaminaCost?.Value ?? 30f;
            d["Rogue_StormStrike_RequiredPoints"] = RequiredPoints?.Value ?? 3;
            d["Rogue_StormStrike_DamagePercent"] = DamagePercent?.Value ?? 40f;
            d["Rogue_StormStrike_HitInterval"] = HitInterval?.Value ?? 1f;
            d["Rogue_StormStrike_Count"] = Count?.Value ?? 8;
            d["Rogue_StormStrike_MaxRange"] = MaxRange?.Value ?? 8f;
            d["Rogue_StormStrike_OutboundSpeed"] = OutboundSpeed?.Value ?? 12f;
            d["Rogue_StormStrike_ReturnDuration"] = ReturnDuration?.Value ?? 5.25f;
            d["Rogue_StormStrike_ReturnDamageEnabled"] = (ReturnDamageEnabled?.Value ?? true) ? 1f : 0f;
            d["Rogue_StormStrike_PullEnabled"] = (PullEnabled?.Value ?? true) ? 1f : 0f;
            d["Rogue_StormStrike_PullRadius"] = PullRadius?.Value ?? 10f;
            d["Rogue_StormStrike_PullHeight"] = PullHeight?.Value ?? 15f;
            d["Rogue_StormStrike_PullDamagePercent"] = PullDamagePercent?.Value ?? 20f;
            d["Rogue_StormStrike_PullStaggerSeconds"] = PullStaggerSeconds?.Value ?? 1.5f;
            d["Rogue_StormStrike_LaunchStagger"] = LaunchStagger?.Value ?? 0.4f;
            d["Rogue_StormStrike_ReturnStagger"] = ReturnStagger?.Value ?? 0.8f;
            d["Rogue_StormStrike_SwirlRadius"] = SwirlRadius?.Value ?? 1.5f;
            d["Rogue_StormStrike_SwirlSpeed"] = SwirlSpeed?.Value ?? 0.8f;
            d["Rogue_StormStrike_AoeDamagePercent"] = AoeDamagePercent?.Value ?? 150f;
            d["Rogue_StormStrike_AoeRadius"] = AoeRadius?.Value ?? 8f;
            d["Rogue_StormStrike_StartDelay"] = StartDelay?.Value ?? 1f;
        }
    }

    /// <summary>
    /// Builds and installs the rich-text description shown for the skill node.
    /// </summary>
    public static class RogueStormStrike_Tooltip
    {
        /// <summary>
        /// Assembles colored, sized lines from localized strings and current effective values; the
        /// pull line appears only when pull is enabled.
        /// </summary>
        public static string GetTooltip()
        {
            float maxRange = RogueStormStrike_Config.MaxRangeValue;
            float costStam = RogueStormStrike_Config.StaminaCostValue;
            float cd = RogueStormStrike_Config.CooldownValue;
            int req = RogueStormStrike_Config.RequiredPointsValue;
            float dmgPct = RogueStormStrike_Config.DamagePercentValue;
            float hitInterval = RogueStormStrike_Config.HitIntervalValue;
            int count = RogueStormStrike_Config.CountValue;

            string tip = $"<color=#FFD700><size=22>{L.Get("rogue_storm_strike_name")}</size></color>\n";

            // The projectile count is passed as a format argument, so the localized description
            // shows the clamped 1–16 value.
            tip += $"<color=#E0E0E0><size=16>{L.Get("rogue_storm_strike_desc", count)}</size></color>\n";

            tip += $"<color=#FF7F50><size=16>{L.Get("tooltip_damage")}: </size></color>";
            // The damage percent is rounded, so 40.6 shows as 41. The "0.#" format drops a
            // trailing zero, so an interval of 1 shows as "1" and 1.5 stays "1.5".
            tip += $"<color=#FFDAB9><size=16>{L.Get("rogue_storm_strike_damage_fmt", (int)Math.Round(dmgPct), hitInterval.ToString("0.#"))}</size></color>\n";

            // The AoE percent is rounded like the main damage, and the radius reflects its 1–20
            // clamp.
            tip += $"<color=#FFE4B5><size=16>{L.Get("rogue_storm_strike_aoe_fmt", RogueStormStrike_Config.AoeRadiusValue.ToString("0.#"), (int)Math.Round(RogueStormStrike_Config.AoeDamagePercentValue))}</size></color>\n";

            if (RogueStormStrike_Config.PullEnabledValue)
            {
                // The pull damage is truncated rather than rounded, so 20.9 shows as 20, while the
                // main and AoE percents round.
                tip += $"<color=#FFE4B5><size=16>{L.Get("rogue_storm_strike_pull_fmt", RogueStormStrike_Config.PullRadiusValue.ToString("0.#"), RogueStormStrike_Config.PullHeightValue.ToString("0.#"), (int)RogueStormStrike_Config.PullDamagePercentValue)}</size></color>\n";
            }

            tip += $"<color=#87CEEB><size=16>{L.Get("tooltip_range")}: </size></color>";
            // The range shows the clamped value, so a configured 50 appears as 30m.
            tip += $"<color=#B0E0E6><size=16>{maxRange:0.#}m</size></color>\n";

            tip += $"<color=#FFB347><size=16>{L.Get("tooltip_cost")}: </size></color>";
            // The stamina cost and the cooldown below are truncated for display, so a cost of 30.9
            // shows as 30.
            tip += $"<color=#FFDAB9><size=16>{L.Get("stat_stamina")} {(int)costStam}</size></color>\n";

            tip += $"<color=#1E90FF><size=16>{L.Get("tooltip_skill_type")}: </size></color>";
            // "V" is passed alongside the hotkey entry for GetHotKeyDisplayName to use, matching
            // the bind default.
            tip += $"<color=#ADFF2F><size=16>{L.Get("skill_type_active_key", SkillTreeConfig.GetHotKeyDisplayName(RogueStormStrike_Config.HotKeyStormStrike, "V"))}</size></color>\n";

            tip += $"<color=#FFA500><size=16>{L.Get("tooltip_cooldown")}: </size></color>";
            tip += $"<color=#FFDB58><size=16>{(int)cd}{L.Get("unit_seconds")}</size></color>\n";

            tip += $"<color=#98FB98><size=16>{L.Get("tooltip_requirements")}: </size></color>";
            tip += $"<color=#00FF00><size=16>{L.Get("rogue_storm_strike_requirement")}</size></color>\n";

            tip += $"<color=#F0E68C><size=16>{L.Get("tooltip_notice")}: </size></color>";
            tip += $"<color=#FFE4B5><size=16>{L.Get("rogue_storm_strike_notice")}</size></color>\n";

            tip += $"<color=#87CEEB><size=16>{L.Get("tooltip_required_points")}: </size></color>";
            // The count is the truncated RequiredPointsValue with a "P" suffix, e.g. "3P".
            tip += $"<color=#FF6B6B><size=16>{req}P</size></color>\n";

            // Every section ends in a newline, so trimming removes only the final one and leaves
            // no blank trailing line.
            return tip.TrimEnd('\n');
        }

        /// <summary>
        /// Called from the setting-change handlers; it writes a fresh tooltip into the node's
        /// Description and swallows any exception so a failing refresh cannot escape into the
        /// config event.
        /// </summary>
        public static void UpdateTooltip()
        {
            try
            {
                var mgr = SkillTreeManager.Instance;
                // Does nothing when the manager, its node map or this node is missing, so a
                // setting change before the skill tree is built is simply ignored until a later
                // refresh.
                if (mgr?.SkillNodes != null && mgr.SkillNodes.ContainsKey("rogue_storm_strike"))
                    mgr.SkillNodes["rogue_storm_strike"].Description = GetTooltip();
            }
            catch (Exception) { }
        }
    }
}
