/*
 * Defines the Paladin class's tunable numbers and its Undying passive, which stops a death. The
 * config classes bind server-synced entries in Initialize. Their Value getters route each entry
 * through SkillTreeConfig.GetEffectiveValue with the same default the entry binds, so reads work
 * before binding. PaladinJudgment_Config also exports its raw values for sync and rebuilds the
 * Judgment tooltip when a displayed entry changes. PaladinUndying hooks Character.RPC_Damage and
 * Player.OnDeath for the local player: a hit that looks lethal, or a death, opens a short
 * invulnerability window, heals a share of max health and records a cooldown as UTC ticks in
 * custom data, mirrored in static fields.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using JaldaRel.Gui;
using JaldaRel.Localization;
using JaldaRel.VFX;
using HarmonyLib;
using UnityEngine;

namespace JaldaRel.SkillTree
{
    // ================================================================
    // 성기사 패시브: 저항 감소, 불굴의 기도
    // ================================================================
    public static class Paladin_Config
    {
        /// <summary>
        /// Both config classes use this same section name, so every Paladin entry is grouped
        /// together.
        /// </summary>
        private const string Section = "Paladin Job Skills";
        // Undying is learned at Paladin level 3; each level above it shortens the cooldown and raises the heal.
        private const int UndyingMinLevel = 3;
        /// <summary>
        /// Per-level steps applied above UndyingMinLevel; GetUndyingCooldown and
        /// GetUndyingHealPercent show worked numbers.
        /// </summary>
        private const float UndyingCooldownCutPerLevel = 30f;
        private const float UndyingHealPercentPerLevel = 5f;

        /// <summary>
        /// These stay null until Initialize binds them, which is why every read uses ?. with a
        /// fallback equal to the bound default.
        /// </summary>
        public static ConfigEntry<float> ResistanceReductionPerLevel;
        public static ConfigEntry<float> UndyingInvulnSeconds;
        public static ConfigEntry<float> UndyingCooldown;
        public static ConfigEntry<float> UndyingHealPercent;

        /// <summary>
        /// Raw invulnerability length; Activate raises anything under 0.5 seconds to 0.5.
        /// </summary>
        public static float UndyingInvulnSecondsValue => SkillTreeConfig.GetEffectiveValue("Paladin_Undying_InvulnSeconds", UndyingInvulnSeconds?.Value ?? 3f);

        /// <summary>Percent more damage a monster hit by the Paladin takes: the per-level value times the level.</summary>
        public static float GetResistanceReduction(int paladinLevel)
        {
            // A negative level counts as zero and a negative result clamps to zero; for example 5
            // per level at level 4 gives 20.
            float perLevel = SkillTreeConfig.GetEffectiveValue("Paladin_ResistanceReduction_PerLevel", ResistanceReductionPerLevel?.Value ?? 5f);
            return Mathf.Max(0f, perLevel * Mathf.Max(0, paladinLevel));
        }

        /// <summary>
        /// Seconds before Undying can fire again: the configured value minus 30 per level above 3,
        /// never below zero. At level 5 with 300 this gives 300 − 30×2 = 240, levels 3 and below
        /// get the full 300, and level 13 reaches 0. Activate still stretches the result to outlast
        /// the invulnerability window.
        /// </summary>
        public static float GetUndyingCooldown(int level)
        {
            float cooldown = SkillTreeConfig.GetEffectiveValue("Paladin_Undying_Cooldown", UndyingCooldown?.Value ?? 300f);
            return Mathf.Max(0f, cooldown - UndyingCooldownCutPerLevel * Mathf.Max(0, level - UndyingMinLevel));
        }

        /// <summary>
        /// Percent of max health that Undying restores: the configured value plus 5 per level above
        /// 3, clamped to 0–100. Level 5 with 25 gives 35, and level 18 reaches 100.
        /// </summary>
        public static float GetUndyingHealPercent(int level)
        {
            float heal = SkillTreeConfig.GetEffectiveValue("Paladin_Undying_HealPercent", UndyingHealPercent?.Value ?? 25f);
            return Mathf.Clamp(heal + UndyingHealPercentPerLevel * Mathf.Max(0, level - UndyingMinLevel), 0f, 100f);
        }

        /// <summary>
        /// Binds the four entries in order; an exception is logged and leaves the remaining entries
        /// null, so their getters fall back to the defaults.
        /// </summary>
        public static void Initialize(ConfigFile config)
        {
            try
            {
                ResistanceReductionPerLevel = SkillTreeConfig.BindServerSync(config, Section, "Paladin_ResistanceReduction_PerLevel", 5f, SkillTreeConfig.GetConfigDescription("Paladin_ResistanceReduction_PerLevel"), -44);
                UndyingInvulnSeconds = SkillTreeConfig.BindServerSync(config, Section, "Paladin_Undying_InvulnSeconds", 3f, SkillTreeConfig.GetConfigDescription("Paladin_Undying_InvulnSeconds"), -45);
                UndyingCooldown = SkillTreeConfig.BindServerSync(config, Section, "Paladin_Undying_Cooldown", 300f, SkillTreeConfig.GetConfigDescription("Paladin_Undying_Cooldown"), -46);
                UndyingHealPercent = SkillTreeConfig.BindServerSync(config, Section, "Paladin_Undying_HealPercent", 25f, SkillTreeConfig.GetConfigDescription("Paladin_Undying_HealPercent"), -47);
            }
            catch (Exception e) { Plugin.Log.LogError($"[Paladin_Config] init failed: {e.Message}"); }
        }
    }

    // ================================================================
    // 성기사 판단
    // ================================================================
    public static class PaladinJudgment_Config
    {
        private const string Section = "Paladin Job Skills";

        // ── 시전 ──
        public static ConfigEntry<KeyboardShortcut> HotKeyJudgment;
        // ── 판단 기본값 ──
        public static ConfigEntry<float> Cooldown;
        public static ConfigEntry<float> StaminaCost;
        public static ConfigEntry<float> EitrCost;
        public static ConfigEntry<float> Range;
        public static ConfigEntry<float> DamagePercent;
        public static ConfigEntry<float> LevelBonus; // 레벨당 추가 데미지 %
        public static ConfigEntry<float> SpiritRatio;
        public static ConfigEntry<float> SwingDelay;
        public static ConfigEntry<float> TargetDistance;
        public static ConfigEntry<int> RequiredPoints;
        public static ConfigEntry<float> GuardRadius;
        public static ConfigEntry<float> GuardDuration;
        public static ConfigEntry<float> GuardDamageReduction;
        public static ConfigEntry<float> GuardHealPercentPerSec;

        /// <summary>
        /// Each getter reads the effective value under the same key that BindServerSync and
        /// AppendSyncData use, so these three places must keep their keys identical.
        /// </summary>
        public static float CooldownValue => SkillTreeConfig.GetEffectiveValue("Paladin_Judgment_Cooldown", Cooldown?.Value ?? 45f);
        public static float StaminaCostValue => SkillTreeConfig.GetEffectiveValue("Paladin_Judgment_StaminaCost", StaminaCost?.Value ?? 25f);
        public static float EitrCostValue => SkillTreeConfig.GetEffectiveValue("Paladin_Judgment_EitrCost", EitrCost?.Value ?? 0f);
        public static float RangeValue => SkillTreeConfig.GetEffectiveValue("Paladin_Judgment_Range", Range?.Value ?? 8f);
        public static float DamagePercentValue => SkillTreeConfig.GetEffectiveValue("Paladin_Judgment_DamagePercent", DamagePercent?.Value ?? 250f);
        public static float LevelBonusValue => SkillTreeConfig.GetEffectiveValue("Paladin_Judgment_LevelBonus", LevelBonus?.Value ?? 20f);
        /// <summary>
        /// Treated as a percentage and clamped to 0–100.
        /// </summary>
        public static float SpiritRatioValue => Mathf.Clamp(SkillTreeConfig.GetEffectiveValue("Paladin_Judgment_SpiritRatio", SpiritRatio?.Value ?? 30f), 0f, 100f);
        public static float SwingDelayValue => SkillTreeConfig.GetEffectiveValue("Paladin_Judgment_SwingDelay", SwingDelay?.Value ?? 0.9f);
        public static float TargetDistanceValue => SkillTreeConfig.GetEffectiveValue("Paladin_Judgment_TargetDistance", TargetDistance?.Value ?? 7.58f);
        /// <summary>
        /// Radius and duration are floored at 1, so a zero or negative setting still yields 1.
        /// </summary>
        public static float GuardRadiusValue => Mathf.Max(1f, SkillTreeConfig.GetEffectiveValue("Paladin_Judgment_Guard_Radius", GuardRadius?.Value ?? 4f));
        public static float GuardDurationValue => Mathf.Max(1f, SkillTreeConfig.GetEffectiveValue("Paladin_Judgment_Guard_Duration", GuardDuration?.Value ?? 15f));
        /// <summary>
        /// Floored at 0 and capped at 90 whatever the configured value is.
        /// </summary>
        public static float GuardDamageReductionValue => Mathf.Clamp(SkillTreeConfig.GetEffectiveValue("Paladin_Judgment_Guard_DamageReduction", GuardDamageReduction?.Value ?? 30f), 0f, 90f);
        public static float GuardHealPercentPerSecValue => Mathf.Max(0f, SkillTreeConfig.GetEffectiveValue("Paladin_Judgment_Guard_HealPercentPerSec", GuardHealPercentPerSec?.Value ?? 2f));
        /// <summary>
        /// The float is truncated toward zero, so 3.9 reads as 3.
        /// </summary>
        public static int RequiredPointsValue => (int)SkillTreeConfig.GetEffectiveValue("Paladin_Judgment_RequiredPoints", RequiredPoints?.Value ?? 3);
        
        public static void Initialize(ConfigFile config)
        {
            try
            {
                // The hotkey uses a plain Bind in another section instead of BindServerSync, so
                // each client keeps its own key and AppendSyncData does not send it.
                HotKeyJudgment = config.Bind("Skill_Tree_Base", "HotKey_Judgment", new KeyboardShortcut(KeyCode.V),
                    new ConfigDescription(SkillTreeConfig.GetConfigDescription("HotKey_Judgment"), null,
                        new ConfigurationManagerAttributes { IsAdminOnly = false, DispName = SkillTreeConfig.GetLocalizedKeyName("HotKey_Judgment"), Order = -19 }));
                // ── 서버 동기화 Config ──
                Cooldown = SkillTreeConfig.BindServerSync(config, Section, "Paladin_Judgment_Cooldown", 45f, SkillTreeConfig.GetConfigDescription("Paladin_Judgment_Cooldown"), -30);
                StaminaCost = SkillTreeConfig.BindServerSync(config, Section, "Paladin_Judgment_StaminaCost", 25f, SkillTreeConfig.GetConfigDescription("Paladin_Judgment_StaminaCost"), -31);
                EitrCost = SkillTreeConfig.BindServerSync(config, Section, "Paladin_Judgment_EitrCost", 0f, SkillTreeConfig.GetConfigDescription("Paladin_Judgment_EitrCost"), -32);
                Range = SkillTreeConfig.BindServerSync(config, Section, "Paladin_Judgment_Range", 8f, SkillTreeConfig.GetConfigDescription("Paladin_Judgment_Range"), -33);
                DamagePercent = SkillTreeConfig.BindServerSync(config, Section, "Paladin_Judgment_DamagePercent", 250f, SkillTreeConfig.GetConfigDescription("Paladin_Judgment_DamagePercent"), -34);
                LevelBonus = SkillTreeConfig.BindServerSync(config, Section, "Paladin_Judgment_LevelBonus", 20f, SkillTreeConfig.GetConfigDescription("Paladin_Judgment_LevelBonus"), -35);
                SpiritRatio = SkillTreeConfig.BindServerSync(config, Section, "Paladin_Judgment_SpiritRatio", 30f, SkillTreeConfig.GetConfigDescription("Paladin_Judgment_SpiritRatio"), -36);
                SwingDelay = SkillTreeConfig.BindServerSync(config, Section, "Paladin_Judgment_SwingDelay", 0.9f, SkillTreeConfig.GetConfigDescription("Paladin_Judgment_SwingDelay"), -37);
                TargetDistance = SkillTreeConfig.BindServerSync(config, Section, "Paladin_Judgment_TargetDistance", 7.58f, SkillTreeConfig.GetConfigDescription("Paladin_Judgment_TargetDistance"), -38);
                // 해금 최소 포인트 (기본 3P)
                RequiredPoints = SkillTreeConfig.BindServerSync(config, Section, "Paladin_Judgment_RequiredPoints", 3, SkillTreeConfig.GetConfigDescription("Paladin_Judgment_RequiredPoints"), -39);
                GuardRadius = SkillTreeConfig.BindServerSync(config, Section, "Paladin_Judgment_Guard_Radius", 4f, SkillTreeConfig.GetConfigDescription("Paladin_Judgment_Guard_Radius"), -40);
                GuardDuration = SkillTreeConfig.BindServerSync(config, Section, "Paladin_Judgment_Guard_Duration", 15f, SkillTreeConfig.GetConfigDescription("Paladin_Judgment_Guard_Duration"), -41);
                GuardDamageReduction = SkillTreeConfig.BindServerSync(config, Section, "Paladin_Judgment_Guard_DamageReduction", 30f, SkillTreeConfig.GetConfigDescription("Paladin_Judgment_Guard_DamageReduction"), -42);
                GuardHealPercentPerSec = SkillTreeConfig.BindServerSync(config, Section, "Paladin_Judgment_Guard_HealPercentPerSec", 2f, SkillTreeConfig.GetConfigDescription("Paladin_Judgment_Guard_HealPercentPerSec"), -43);
                // One shared handler; exactly the entries the tooltip displays are hooked, so
                // changing SpiritRatio, SwingDelay or TargetDistance does not rebuild it.
                EventHandler onChanged = (s, a) => PaladinJudgment_Tooltip.UpdateTooltip();
                Cooldown.SettingChanged += onChanged;
                StaminaCost.SettingChanged += onChanged;
                EitrCost.SettingChanged += onChanged;
                Range.SettingChanged += onChanged;
                DamagePercent.SettingChanged += onChanged;
                LevelBonus.SettingChanged += onChanged;
                RequiredPoints.SettingChanged += onChanged;
                GuardRadius.SettingChanged += onChanged;
                GuardDuration.SettingChanged += onChanged;
                GuardDamageReduction.SettingChanged += onChanged;
                GuardHealPercentPerSec.SettingChanged += onChanged;
                // A new hotkey changes both the HUD slot label and the key text in the tooltip, so
                // both are refreshed.
                HotKeyJudgment.SettingChanged += (s, a) => { ActiveSkillHUD.Instance?.RefreshSlots(); PaladinJudgment_Tooltip.UpdateTooltip(); };
            }
            catch (Exception e) { Plugin.Log.LogError($"[PaladinJudgment_Config] init failed: {e.Message}"); }
        }

        // 서버→클라이언트 동기화 데이터
        public static void AppendSyncData(Dictionary<string, float> d)
        {
            // Writes the locally bound values, not the effective ones, overwriting existing keys.
            // Unbound entries send their defaults, and RequiredPoints travels as a float.
            d["Paladin_Judgment_Cooldown"] = Cooldown?.Value ?? 45f;
            d["Paladin_Judgment_StaminaCost"] = StaminaCost?.Value ?? 25f;
            d["Paladin_Judgment_EitrCost"] = EitrCost?.Value ?? 0f;
            d["Paladin_Judgment_Range"] = Range?.Value ?? 8f;
            d["Paladin_Judgment_DamagePercent"] = DamagePercent?.Value ?? 250f;
            d["Paladin_Judgment_LevelBonus"] = LevelBonus?.Value ?? 20f;
            d["Paladin_Judgment_SpiritRatio"] = SpiritRatio?.Value ?? 30f;
            d["Paladin_Judgment_SwingDelay"] = SwingDelay?.Value ?? 0.9f;
            d["Paladin_Judgment_TargetDistance"] = TargetDistance?.Value ?? 7.58f;
            d["Paladin_Judgment_RequiredPoints"] = RequiredPoints?.Value ?? 3;
            d["Paladin_Judgment_Guard_Radius"] = GuardRadius?.Value ?? 4f;
            d["Paladin_Judgment_Guard_Duration"] = GuardDuration?.Value ?? 15f;
            d["Paladin_Judgment_Guard_DamageReduction"] = GuardDamageReduction?.Value ?? 30f;
            d["Paladin_Judgment_Guard_HealPercentPerSec"] = GuardHealPercentPerSec?.Value ?? 2f;
        }
    }

    public static class PaladinJudgment_Tooltip
    {
        /// <summary>
        /// Builds the Judgment description as Unity rich text from the effective values, with one
        /// coloured, labelled line per stat.
        /// </summary>
        public static string GetTooltip()
        {
            float range = PaladinJudgment_Config.RangeValue;
            float staminaCost = PaladinJudgment_Config.StaminaCostValue;
            float eitrCost = PaladinJudgment_Config.EitrCostValue;
            float cooldown = PaladinJudgment_Config.CooldownValue;
            int required = PaladinJudgment_Config.RequiredPointsValue;
            float baseDamage = PaladinJudgment_Config.DamagePercentValue;
            float levelBonus = PaladinJudgment_Config.LevelBonusValue;
            
            string tt = "<color=#FFD700><size=22>" + L.Get("paladin_judgment_name") + "</size></color>\n";
            tt += "<color=#E0E0E0><size=16>" + L.Get("paladin_judgment_desc") + "</size></color>\n";
            tt += "<color=#FF7F50><size=16>" + L.Get("tooltip_damage") + ": </size></color>";
            // The damage percent and level bonus are cast to int, so 250.7 shows as 250.
            tt += "<color=#FFDAB9><size=16>" + L.Get("paladin_judgment_damage_fmt", (int)baseDamage, (int)levelBonus) + "</size></color>\n";
            tt = tt + "<color=#FFE4B5><size=16>" + L.Get("paladin_judgment_guard_fmt", PaladinJudgment_Config.GuardRadiusValue.ToString("0.#"), PaladinJudgment_Config.GuardDurationValue.ToString("0.#"), PaladinJudgment_Config.GuardDamageReductionValue.ToString("0.#"), PaladinJudgment_Config.GuardHealPercentPerSecValue.ToString("0.#")) + "</size></color>\n";
            tt += "<color=#87CEEB><size=16>" + L.Get("tooltip_range") + ": </size></color>";
            tt += $"<color=#B0E0E6><size=16>{range:0.#}m</size></color>\n";
            tt += "<color=#FFB347><size=16>" + L.Get("tooltip_cost") + ": </size></color>";
            string costStr = $"{L.Get("stat_stamina")} {(int)staminaCost}";
            // Eitr appears in the cost only when it is positive; with the default of 0 the line
            // lists stamina alone.
            if (eitrCost > 0) costStr += $", {L.Get("stat_eitr")} {(int)eitrCost}";
            tt += "<color=#FFDAB9><size=16>" + costStr + "</size></color>\n";
            tt += "<color=#1E90FF><size=16>" + L.Get("tooltip_skill_type") + ": </size></color>";
            // "V" is passed as the fallback display name for the hotkey.
            tt += "<color=#ADFF2F><size=16>" + L.Get("skill_type_active_key", SkillTreeConfig.GetHotKeyDisplayName(PaladinJudgment_Config.HotKeyJudgment, "V")) + "</size></color>\n";
            tt += "<color=#FFA500><size=16>" + L.Get("tooltip_cooldown") + ": </size></color>";
            tt += $"<color=#FFDB58><size=16>{(int)cooldown}{L.Get("unit_seconds")}</size></color>\n";
            tt += "<color=#98FB98><size=16>" + L.Get("tooltip_requirements") + ": </size></color>";
            tt += "<color=#00FF00><size=16>" + L.Get("paladin_judgment_requirement") + "</size></color>\n";
            tt += "<color=#F0E68C><size=16>" + L.Get("tooltip_notice") + ": </size></color>";
            tt += "<color=#FFE4B5><size=16>" + L.Get("paladin_judgment_notice") + "</size></color>\n";
            tt += "<color=#87CEEB><size=16>" + L.Get("tooltip_required_points") + ": </size></color>";
            tt += $"<color=#FF6B6B><size=16>{required}P</size></color>\n";
            // Drops the final newline so the text ends on the required-points line.
            return tt.TrimEnd('\n');
        }

        /// <summary>
        /// Writes a fresh tooltip into the paladin_judgment node only when the manager and that
        /// node exist. Otherwise it does nothing, and any exception is swallowed.
        /// </summary>
        public static void UpdateTooltip()
        {
            try
            {
                var skillManager = SkillTreeManager.Instance;
                if (skillManager?.SkillNodes != null && skillManager.SkillNodes.ContainsKey("paladin_judgment"))
                    skillManager.SkillNodes["paladin_judgment"].Description = GetTooltip();
            }
            catch (Exception) { /* 툴팁 갱신 실패 */ }
        }
    }

    // ================================================================
    // 성기사 불굴의 기도
    // ================================================================
    public static class PaladinUndying
    {
        /// <summary>
        /// Custom-data key holding the cooldown end as UTC ticks, written as invariant-culture
        /// text.
        /// </summary>
        private const string DataKey = "CST_PaladinUndyingUntil";
        /// <summary>
        /// Matches Paladin_Config's own minimum level of 3.
        /// </summary>
        private const int MinLevel = 3;
        /// <summary>
        /// Time.time of the last dodge feedback, shared across players and used to limit the
        /// feedback to one per 0.2 seconds.
        /// </summary>
        private static float dodgeFeedbackTime;
        /// <summary>
        /// Static copy of the last stored cooldown end and the name of the player it belongs to.
        /// ReadStoredTicks and the OnSpawned patch fall back on it when custom data holds an older
        /// value or none.
        /// </summary>
        private static long _mirrorTicks;
        private static string _mirrorOwner;

        /// <summary>
        /// The player is only null-checked. The level always comes from the local
        /// SkillTreeManager's Paladin entry, which matches because every caller first filters to
        /// the local player.
        /// </summary>
        private static int GetLevel(Player player)
        {
            if (player == null) return 0;
            return SkillTreeManager.Instance?.GetSkillLevel("Paladin") ?? 0;
        }

        private static bool IsEligible(Player player) => GetLevel(player) >= MinLevel;

        /// <summary>
        /// Invulnerability window measured against Unity's Time.time.
        /// </summary>
        private class State
        {
            public float EndTime;
            public bool IsActive => Time.time < EndTime;
        }

        /// <summary>
        /// Entries are created lazily by GetState and removed only by Cleanup.
        /// </summary>
        private static readonly Dictionary<Player, State> states = new Dictionary<Player, State>();

        private static State GetState(Player player)
        {
            if (!states.TryGetValue(player, out var state))
            {
                state = new State();
                states[player] = state;
            }
            return state;
        }

        /// <summary>
        /// Reads without creating state, so a player who has never activated reports false.
        /// </summary>
        public static bool IsInvulnerable(Player player)
        {
            if (player == null) return false;
            return states.TryGetValue(player, out var state) && state.IsActive;
        }

        /// <summary>
        /// Missing or unparsable data counts as 0, which is always in the past and so means ready.
        /// </summary>
        private static long ReadStoredTicks(Player player)
        {
            long ticks = 0;
            try
            {
                if (player.m_customData.TryGetValue(DataKey, out var stored)
                    && long.TryParse(stored, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var localTicks))
                    ticks = localTicks;
            }
            catch { }
            // The mirror wins only when it is later and was stored under the same player name.
            if (_mirrorTicks > ticks && _mirrorOwner == player.GetPlayerName())
                ticks = _mirrorTicks;
            return ticks;
        }

        /// <summary>
        /// True while the cooldown end is still in the future.
        /// </summary>
        private static bool IsOnCooldown(Player player) => ReadStoredTicks(player) > DateTime.UtcNow.Ticks;

        private static void StoreCooldown(Player player, float seconds)
        {
            // Stored as wall-clock UTC so it can be compared with DateTime.UtcNow later,
            // independent of Time.time.
            long until = DateTime.UtcNow.AddSeconds(seconds).Ticks;
            player.m_customData[DataKey] = until.ToString(System.Globalization.CultureInfo.InvariantCulture);
            _mirrorTicks = until;
            _mirrorOwner = player.GetPlayerName();
        }

        private static void Activate(Player player)
        {
            try
            {
                int level = GetLevel(player);
                // Invulnerability lasts at least 0.5 seconds and the cooldown at least one second
                // longer, so Undying cannot refire inside its own window. For example, 3 seconds
                // with a configured cooldown of 0 yields 4 seconds.
                float seconds = Mathf.Max(0.5f, Paladin_Config.UndyingInvulnSecondsValue);
                float cooldown = Mathf.Max(Paladin_Config.GetUndyingCooldown(level), seconds + 1f);
                // The window opens before anything else, so IsInvulnerable holds even if a later
                // step throws and is caught.
                GetState(player).EndTime = Time.time + seconds;
                StoreCooldown(player, cooldown);

                // Only the owning instance changes health, and the result stays between 1 and max
                // health. For example, max 200, health −5 and level 3 give a current value of 0, a
                // heal of 50 and new health of 50.
                if (player.IsOwner())
                {
                    float maxHealth = player.GetMaxHealth();
                    float currentHealth = Mathf.Max(player.GetHealth(), 0f);
                    float healAmount = maxHealth * Paladin_Config.GetUndyingHealPercent(level) / 100f;
                    player.SetHealth(Mathf.Clamp(currentHealth + healAmount, 1f, maxHealth));
                }

                PlayActivationEffect(player);
                SkillEffect.ShowSkillEffectText(player, L.Get("paladin_undying_msg"), new Color(1f, 0.9f, 0.3f), SkillEffect.SkillEffectTextType.XLarge);
                Plugin.Log.LogInfo($"[성기사 불굴의 기도] 발동 - Lv{level}, 무적 {seconds:F1}s, 재발동 {cooldown:F0}s");
            }
            catch (Exception e) { Plugin.Log.LogError($"[성기사 불굴의 기도] 발동 실패: {e.Message}"); }
        }

        /// <summary>
        /// Plays the effect for other players too. If the Judgment audio helper reports that it
        /// played nothing, a fallback sound plays instead, and any failure only logs a warning.
        /// </summary>
        private static void PlayActivationEffect(Player player)
        {
            try
            {
                Vector3 pos = player.transform.position;
                VFXManager.PlayVFXMultiplayer("vfx_Potion_health_medium", "", pos + Vector3.up * 0.5f, default(Quaternion), 5f, 1f);
                if (!Audio.PaladinJudgmentAudio.PlayUndying(pos))
                    VFXManager.PlayVFXMultiplayer("", "sfx_Potion_health_large", pos, Quaternion.identity, 2f, 1f);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[성기사 불굴의 기도] 연출 실패: {e.Message}"); }
        }

        /// <summary>
        /// Removes only the invulnerability state; the stored cooldown and the mirror remain.
        /// </summary>
        public static void Cleanup(Player player)
        {
            if (player == null) return;
            states.Remove(player);
        }

        /// <summary>
        /// After the local player spawns, rewrites the stored cooldown from the mirror when the
        /// mirror has the same name, is still running and is later than custom data, so an active
        /// cooldown carries onto the spawned player.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        internal static class PaladinUndyingRestorePatch
        {
            private static void Postfix(Player __instance)
            {
                try
                {
                    if (__instance == null || __instance != Player.m_localPlayer) return;
                    if (_mirrorOwner != __instance.GetPlayerName() || _mirrorTicks <= DateTime.UtcNow.Ticks) return;
                    if (ReadStoredTicks(__instance) < _mirrorTicks)
                        __instance.m_customData[DataKey] = _mirrorTicks.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                catch (Exception e) { Plugin.Log.LogWarning($"[성기사 불굴의 기도] 복원 실패: {e.Message}"); }
            }
        }

        /// <summary>
        /// Runs before damage reaches the local player; returning false skips the original method,
        /// so the hit is dropped entirely.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        public static class PaladinUndying_Character_Damage_Patch
        {
            /// <summary>
            /// Harmony runs higher-priority prefixes first, so this prefix gets ahead of
            /// normal-priority prefixes on the same method.
            /// </summary>
            [HarmonyPriority(800)]
            public static bool Prefix(Character __instance, HitData hit)
            {
                try
                {
                    if (hit == null || __instance.IsDead()) return true;
                    if (!(__instance is Player player) || player != Player.m_localPlayer || !IsEligible(player)) return true;
                    // While the Berserker passive is active, the hit is left to normal handling.
                    if (BerserkerSkills.IsPassiveInvincibilityActive(player)) return true;

                    if (IsInvulnerable(player))
                    {
                        // Inside the window every damage type is zeroed and the original method
                        // skipped; feedback appears only for hits that have an attacker.
                        hit.m_damage = default;
                        if (hit.GetAttacker() != null && Time.time - dodgeFeedbackTime >= 0.2f)
                        {
                            dodgeFeedbackTime = Time.time;
                            NerveEnhancementSystem.PlayDodgeFeedback(player, hit);
                            SkillEffect.DrawFloatingText(player, L.Get("evasion_dodge_success"));
                        }
                        return false;
                    }

                    // The cooldown is checked after the window, so an open window still blocks
                    // hits during the cooldown.
                    if (IsOnCooldown(player)) return true;

                    var d = hit.m_damage;
                    float totalDamage = d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
                    // Estimates lethality as total damage minus half the body armor, but never
                    // less than 10% of the total. For example, 100 damage and 60 armor give 70, so
                    // health of 70 or less triggers; with 300 armor the estimate is 10.
                    float estimated = Mathf.Max(totalDamage - player.GetBodyArmor() * 0.5f, totalDamage * 0.1f);
                    if (totalDamage > 0f && player.GetHealth() <= estimated)
                    {
                        Activate(player);
                        // Checked again because Activate swallows its own errors; if it failed
                        // before opening the window, the hit goes through.
                        if (IsInvulnerable(player))
                        {
                            hit.m_damage = default;
                            return false;
                        }
                    }
                }
                catch (Exception e) { Plugin.Log.LogError($"[성기사 불굴의 기도] Damage 패치 실패: {e.Message}"); }
                // Errors and non-lethal hits fall through to normal damage.
                return true;
            }
        }

        /// <summary>
        /// Catches deaths the damage prefix let through; returning false skips Player.OnDeath.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnDeath")]
        public static class PaladinUndying_Player_OnDeath_Patch
        {
            public static bool Prefix(Player __instance)
            {
                try
                {
                    if (__instance != Player.m_localPlayer || !IsEligible(__instance)) return true;
                    if (BerserkerSkills.IsPassiveInvincibilityActive(__instance)) return true;

                    if (IsInvulnerable(__instance))
                    {
                        // Inside the window the death is cancelled, and health is lifted to 1 if
                        // it had reached 0.
                        if (__instance.IsOwner() && __instance.GetHealth() <= 0f) __instance.SetHealth(1f);
                        return false;
                    }

                    // While on cooldown the death proceeds normally.
                    if (IsOnCooldown(__instance)) return true;

                    Activate(__instance);
                    Plugin.Log.LogInfo($"[성기사 불굴의 기도 OnDeath 폴백] 즉사 감지 - 무적 발동 및 HP 복원");
                    // Cancels the death only if Activate actually opened the window; its heal
                    // leaves at least 1 health on the owner.
                    return !IsInvulnerable(__instance);
                }
                catch (Exception e) { Plugin.Log.LogError($"[성기사 불굴의 기도 OnDeath 폴백] 실패: {e.Message}"); }
                return true;
            }
        }
    }
}
