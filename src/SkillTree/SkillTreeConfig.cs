/*
 * Binds the plug-in's BepInEx config entries and keeps server-side values in step across a
 * multiplayer session. Entries bound through BindServerSync are recorded in SyncedEntries. When
 * one changes, or when a peer joins through the AddPeer patch, the server builds a key-to-float
 * map with BuildSyncData, writes it as key=value; text, compresses it and sends it over the
 * JaldaRel_ConfigSync routed RPC. A client's RPC_ConfigSync parses that text into s_serverValues,
 * which the *Value properties and GetEffectiveValue check before the local entry. The ZNet.Awake
 * patch clears those values and registers the RPC handler for each new session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using JaldaRel.Localization;
using UnityEngine;

namespace JaldaRel.SkillTree;

/// <summary>
/// The plug-in's own config entries, and the server-to-client sync of every value bound through
/// BindServerSync. A value that arrived from the server beats the local one (GetEffectiveValue).
/// </summary>
public static class SkillTreeConfig
{
    /// <summary>
    /// The server's send and the client's handler are both registered under this name, so the two
    /// sides must use the same string.
    /// </summary>
    public const string SyncRpcName = "JaldaRel_ConfigSync";

    private const string BaseSection = "Skill_Tree_Base";

    // ── Hotkeys and tree (local, except the base points) ──
    public static ConfigEntry<KeyboardShortcut> HotKeyR;
    public static ConfigEntry<KeyboardShortcut> HotKeyG;
    public static ConfigEntry<KeyboardShortcut> HotKeyH;
    public static ConfigEntry<KeyboardShortcut> HotKeyY;
    /// <summary>
    /// Unlike the other entries of this group, this one is bound through BindServerSync, so the
    /// server's base points override a client's own setting.
    /// </summary>
    public static ConfigEntry<int> BaseSkillPoints;
    public static ConfigEntry<string> SkillPrefabRequirements;

    // ── Audio (local) ──
    public static ConfigEntry<float> SfxMaster;
    public static ConfigEntry<float> ReturnSoundGain;

    // ── Return skill, spear, guild (synced) ──
    public static ConfigEntry<bool> ReturnEnabled;
    public static ConfigEntry<float> ReturnCooldownSeconds;
    public static ConfigEntry<int> ReturnSurtlingCoreCost;
    public static ConfigEntry<float> ReturnBuffSeconds;
    public static ConfigEntry<float> SpearStep2ThrowRange;
    public static ConfigEntry<bool> GuildSystemEnabled;
    public static ConfigEntry<int> GuildMaxMembers;

    // ── UI (local). The member UITheme hides the type Gui.UITheme inside this class. ──
    public static ConfigEntry<string> UITheme;
    public static ConfigEntry<bool> PartyHudEnabled;
    public static ConfigEntry<int> PartyHudPosX;
    public static ConfigEntry<int> PartyHudPosY;
    public static ConfigEntry<bool> PartyColorRingEnabled;
    public static ConfigEntry<bool> PartyMapPingBeaconEnabled;
    public static ConfigEntry<int> PartyMapPingBeaconSeconds;

    // ── Party (the pinging entries are local, friendly fire is synced) ──
    public static ConfigEntry<KeyboardShortcut> PartyMapPingModifierKey;
    public static ConfigEntry<bool> PartyMapPingShareEnabled;
    public static ConfigEntry<float> PartyMapPingAutoRemoveSeconds;
    public static ConfigEntry<bool> PartyFriendlyFireProtection;

    // ── Party synergy (synced) ──
    public static ConfigEntry<bool> PartySynergyEnabled;
    public static ConfigEntry<float> PartySynergyRange;
    public static ConfigEntry<bool> PartySynergyBossImmune;
    public static ConfigEntry<float> PartySynergyBindCooldown;
    public static ConfigEntry<float> PartySynergyBindDuration;
    public static ConfigEntry<float> PartySynergyKnockbackCooldown;
    public static ConfigEntry<float> PartySynergyBonusDamagePercent;
    public static ConfigEntry<float> PartySynergyBonusDamageCooldown;
    public static ConfigEntry<float> PartySynergyHealCooldown;
    public static ConfigEntry<float> PartySynergyHealPercent;

    /// <summary>Every entry bound through BindServerSync, by key; all of them are sent to clients.</summary>
    private static readonly Dictionary<string, ConfigEntryBase> SyncedEntries = new Dictionary<string, ConfigEntryBase>(StringComparer.Ordinal);

    /// <summary>The values the server sent this session; null when none arrived.</summary>
    private static Dictionary<string, float> s_serverValues;

    /// <summary>
    /// Set by the first Initialize call that gets a non-null file, so a second call binds nothing
    /// twice and adds no extra SettingChanged handlers.
    /// </summary>
    private static bool s_initialized;

    /// <summary>
    /// Each *Value property gives the built-in fallback while the entry is unbound (before
    /// Initialize), else the server's value when one arrived, else the local value, sometimes
    /// clamped afterwards; for example a server ReturnBuffSeconds of 0 reads as 1, and a
    /// GuildMaxMembers of 0 also reads as 1.
    /// </summary>
    public static int BaseSkillPointsValue => Int(BaseSkillPoints, 30);
    /// <summary>
    /// The audio gains are local only, so they are read straight from the entry and clamped so that
    /// a negative setting reads as 0.
    /// </summary>
    public static float SfxMasterValue => Mathf.Max(0f, SfxMaster?.Value ?? 1f);
    public static float ReturnSoundGainValue => Mathf.Max(0f, ReturnSoundGain?.Value ?? 1f);
    public static bool ReturnEnabledValue => Flag(ReturnEnabled, true);
    public static float ReturnCooldownSecondsValue => Num(ReturnCooldownSeconds, 600f);
    public static int ReturnSurtlingCoreCostValue => Int(ReturnSurtlingCoreCost, 1);
    public static float ReturnBuffSecondsValue => Mathf.Max(1f, Num(ReturnBuffSeconds, 300f));
    public static float SpearStep2ThrowRangeValue => Num(SpearStep2ThrowRange, 5f);
    public static bool GuildSystemEnabledValue => Flag(GuildSystemEnabled, true);
    public static int GuildMaxMembersValue => Math.Max(1, Int(GuildMaxMembers, 20));
    /// <summary>
    /// The two ping entries are local, so they skip GetEffectiveValue and never take a server
    /// value.
    /// </summary>
    public static bool PartyMapPingShareEnabledValue => PartyMapPingShareEnabled?.Value ?? true;
    public static float PartyMapPingAutoRemoveSecondsValue => PartyMapPingAutoRemoveSeconds?.Value ?? 30f;
    public static bool PartyFriendlyFireProtectionValue => Flag(PartyFriendlyFireProtection, true);
    public static bool PartySynergyEnabledValue => Flag(PartySynergyEnabled, true);
    public static float PartySynergyRangeValue => Mathf.Max(0f, Num(PartySynergyRange, 20f));
    public static bool PartySynergyBossImmuneValue => Flag(PartySynergyBossImmune, true);
    public static float PartySynergyBindCooldownValue => Num(PartySynergyBindCooldown, 30f);
    public static float PartySynergyBindDurationValue => Mathf.Max(0f, Num(PartySynergyBindDuration, 3f));
    public static float PartySynergyKnockbackCooldownValue => Num(PartySynergyKnockbackCooldown, 20f);
    public static float PartySynergyBonusDamagePercentValue => Num(PartySynergyBonusDamagePercent, 25f);
    public static float PartySynergyBonusDamageCooldownValue => Num(PartySynergyBonusDamageCooldown, 10f);
    public static float PartySynergyHealCooldownValue => Num(PartySynergyHealCooldown, 30f);
    public static float PartySynergyHealPercentValue => Num(PartySynergyHealPercent, 10f);

    /// <summary>Binds every entry. Plugin.Awake calls it before the other *_Config.Initialize.</summary>
    public static void Initialize(ConfigFile config)
    {
        // A null file leaves s_initialized false, so a later call with a real file still binds
        // everything.
        if (s_initialized || config == null) return;
        s_initialized = true;

        HotKeyR = Local(config, BaseSection, "HotKey_R", new KeyboardShortcut(KeyCode.R), "Hotkey of the active skill in slot R.", -10);
        HotKeyG = Local(config, BaseSection, "HotKey_G", new KeyboardShortcut(KeyCode.G), "Hotkey of the active skill in slot G.", -11);
        HotKeyH = Local(config, BaseSection, "HotKey_H", new KeyboardShortcut(KeyCode.H), "Hotkey of the active skill in slot H (Healer Mode staff heal).", -12);
        HotKeyY = Local(config, BaseSection, "HotKey_Y", new KeyboardShortcut(KeyCode.Y), "Hotkey of the active skill in slot Y.", -13);
        // The last argument becomes the Order in ConfigurationManagerAttributes, which sorts
        // entries within their section; this is the only synced entry of the base section.
        BaseSkillPoints = BindServerSync(config, BaseSection, "SkillTree_BasePoints", 30, "Skill points every character has before quest and rift-coin points.", 10);
        SkillPrefabRequirements = Local(config, BaseSection, "SkillTree_PrefabRequirements", "", "Extra item a node needs to be learned, as nodeId:PrefabName pairs separated by commas (e.g. staff_Step6_heal:SurtlingCore).", 9);

        SfxMaster = Local(config, "Audio", "Sfx_Master", 1f, "Volume multiplier of the plug-in's sound effects (1 = unchanged).", 2);
        ReturnSoundGain = Local(config, "Audio", "Return_SoundGain", 1f, "Gain of the return skill sounds; above 1 makes them louder.", 1);

        const string ret = "Return Skill";
        ReturnEnabled = BindServerSync(config, ret, "Return_Enabled", true, "Whether the return skill can be used.", 4);
        ReturnCooldownSeconds = BindServerSync(config, ret, "Return_CooldownSeconds", 600f, "Cooldown of the return skill in seconds.", 3);
        // This handler runs next to the sync handler that BindServerSync attaches, so a local
        // change both resends the values (on the server) and reapplies the return cooldown.
        ReturnCooldownSeconds.SettingChanged += (s, a) => ReturnPortal.ApplyCooldownConfigChange();
        ReturnSurtlingCoreCost = BindServerSync(config, ret, "Return_SurtlingCoreCost", 1, "Surtling cores used per return (0 = free).", 2);
        ReturnBuffSeconds = BindServerSync(config, ret, "Return_BuffSeconds", 300f, "Seconds the trip back to the departure point stays available.", 1);

        SpearStep2ThrowRange = BindServerSync(config, "Spear Tree", "Spear_Step2_ThrowRange", 5f, "Radius in metres of the frost burst at the gathering point of the spear combo.", 1);

        GuildSystemEnabled = BindServerSync(config, "Guild", "Guild_SystemEnabled", true, "Whether the guild system is on.", 2);
        GuildMaxMembers = BindServerSync(config, "Guild", "Guild_MaxMembers", 20, "Most members a guild can have.", 1);

        // Bound with Bind and LocalTag rather than Local because Local cannot pass an
        // acceptable-value list, and the list limits the theme to Dark or Light.
        UITheme = config.Bind("UI", "UITheme", "Dark", new ConfigDescription("Look of the quest and skill-tree windows.",
            new AcceptableValueList<string>("Dark", "Light"), LocalTag("UITheme", 7)));
        PartyHudEnabled = Local(config, "UI", "PartyHud_Enabled", true, "Show the party HUD.", 6);
        PartyHudPosX = Local(config, "UI", "PartyHud_PosX", 40, "Party HUD position from the screen's left edge (set by dragging it).", 5);
        PartyHudPosY = Local(config, "UI", "PartyHud_PosY", -180, "Party HUD position from the screen's top edge, negative downwards (set by dragging it).", 4);
        PartyColorRingEnabled = Local(config, "UI", "PartyColorRing_Enabled", true, "Show a coloured ring under each party member.", 3);
        PartyMapPingBeaconEnabled = Local(config, "UI", "PartyMapPingBeacon_Enabled", true, "Show a light pillar where a party member pings the map.", 2);
        // Same pattern, used here to attach a range of 3 to 30 seconds.
        PartyMapPingBeaconSeconds = config.Bind("UI", "PartyMapPingBeacon_Seconds", 10, new ConfigDescription("Seconds a ping beacon stays.",
            new AcceptableValueRange<int>(3, 30), LocalTag("PartyMapPingBeacon_Seconds", 1)));

        PartyMapPingModifierKey = Local(config, "Party", "PartyMapPing_ModifierKey", new KeyboardShortcut(KeyCode.LeftAlt), "Hold this key while pinging the map to share the ping with the party only.", 4);
        PartyMapPingShareEnabled = Local(config, "Party", "PartyMapPing_ShareEnabled", true, "Allow sharing map pings with the party.", 3);
        PartyMapPingAutoRemoveSeconds = Local(config, "Party", "PartyMapPing_AutoRemoveSeconds", 30f, "Seconds until party pings and death marks leave the map (at least 1).", 2);
        PartyFriendlyFireProtection = BindServerSync(config, "Party", "Party_FriendlyFireProtection", true, "Party members cannot hurt each other.", 1);

        const string syn = "Party Synergy";
        PartySynergyEnabled = BindServerSync(config, syn, "PartySynergy_Enabled", true, "Whether party synergy effects fire.", 10);
        PartySynergyRange = BindServerSync(config, syn, "PartySynergy_Range", 20f, "Metres within which party members take part in a synergy.", 9);
        PartySynergyBossImmune = BindServerSync(config, syn, "PartySynergy_BossImmune", true, "Bosses are immune to the bind and knockback synergies.", 8);
        PartySynergyBindCooldown = BindServerSync(config, syn, "PartySynergy_BindCooldown", 30f, "Cooldown of the bind synergy in seconds.", 7);
        PartySynergyBindDuration = BindServerSync(config, syn, "PartySynergy_BindDuration", 3f, "Seconds a bound enemy stays bound.", 6);
        PartySynergyKnockbackCooldown = BindServerSync(config, syn, "PartySynergy_KnockbackCooldown", 20f, "Cooldown of the knockback synergy in seconds.", 5);
        PartySynergyBonusDamagePercent = BindServerSync(config, syn, "PartySynergy_BonusDamagePercent", 25f, "Bonus damage in percent of the higher weapon damage of the pair.", 4);
        PartySynergyBonusDamageCooldown = BindServerSync(config, syn, "PartySynergy_BonusDamageCooldown", 10f, "Cooldown of the bonus-damage synergy in seconds.", 3);
        PartySynergyHealCooldown = BindServerSync(config, syn, "PartySynergy_HealCooldown", 30f, "Cooldown of the heal synergy in seconds.", 2);
        PartySynergyHealPercent = BindServerSync(config, syn, "PartySynergy_HealPercent", 10f, "Heal in percent of the wounded member's max health.", 1);

        // The type is written as Gui.UITheme because the UITheme field hides it inside this class;
        // the handler is added only after the entry has been bound above.
        UITheme.SettingChanged += (s, a) => Gui.UITheme.OnThemeChanged();
    }

    /// <summary>The server's value when one arrived this session, else the local value.</summary>
    public static float GetEffectiveValue(string syncKey, float localValue)
    {
        // Reads the field into a local once, so the null check and the lookup see the same map
        // even if a sync message or a new session replaces the field in between.
        Dictionary<string, float> server = s_serverValues;
        // A null key, no server values yet, or a key the server did not send all fall back to the
        // local value; for example, with server data Return_CooldownSeconds=300 and a local 600,
        // this returns 300.
        return syncKey != null && server != null && server.TryGetValue(syncKey, out float value) ? value : localValue;
    }

    /// <summary>Binds an admin-only entry whose value the server sends to every client.</summary>
    public static ConfigEntry<T> BindServerSync<T>(ConfigFile config, string section, string key, T defaultValue, string description, int order)
    {
        // The entry is marked IsAdminOnly and shows the raw key as its display name; a null
        // description becomes empty.
        ConfigEntry<T> entry = config.Bind(section, key, defaultValue, new ConfigDescription(description ?? "", null,
            new ConfigurationManagerAttributes { IsAdminOnly = true, Order = order, DispName = key }));
        // A key bound a second time is bound in the file again, but it is neither recorded again
        // nor given a second sync handler, so the first entry stays the one that is sent.
        if (!SyncedEntries.ContainsKey(key))
        {
            SyncedEntries[key] = entry;
            // Any change to this entry pushes the full value set to every peer; SendSync does
            // nothing away from the server, so on a client the change only edits the local value.
            entry.SettingChanged += (s, a) => SendSync(ZRoutedRpc.Everybody);
        }
        return entry;
    }

    /// <summary>The description of a config key: the localized "config_desc_&lt;key&gt;" text, else the key made readable.</summary>
    public static string GetConfigDescription(string key)
    {
        if (string.IsNullOrEmpty(key)) return "";
        string locKey = "config_desc_" + key;
        string text = L.Get(locKey);
        // A result equal to the lookup key counts as no translation; in that case
        // Staff_Heal_Range, for example, becomes "Staff Heal Range.".
        return text != locKey ? text : Humanize(key) + ".";
    }

    /// <summary>The shown name of a config key: the localized "config_key_&lt;key&gt;" text, else the key.</summary>
    public static string GetLocalizedKeyName(string key)
    {
        if (string.IsNullOrEmpty(key)) return key;
        string locKey = "config_key_" + key;
        string text = L.Get(locKey);
        return text != locKey ? text : key;
    }

    /// <summary>The bound shortcut as text ("LeftControl + V"), or the fallback when unbound.</summary>
    public static string GetHotKeyDisplayName(ConfigEntry<KeyboardShortcut> entry, string fallback)
    {
        // A shortcut whose main key is None counts as unbound and shows the fallback text.
        if (entry == null || entry.Value.MainKey == KeyCode.None) return fallback;
        return entry.Value.ToString();
    }

    /// <summary>The main key of the bound shortcut, or the fallback when the entry is not bound.</summary>
    public static KeyCode GetHotKeyCode(ConfigEntry<KeyboardShortcut> entry, KeyCode fallback)
    {
        // Unlike the display name, a None main key is returned as it is; only a null entry yields
        // the fallback.
        return entry == null ? fallback : entry.Value.MainKey;
    }

    /// <summary>
    /// True once any sync message has arrived in this session, even one that carried no values,
    /// because Parse returns an empty map rather than null.
    /// </summary>
    internal static bool HasServerValues => s_serverValues != null;

    internal static bool TryGetServerValue(string key, out float value)
    {
        // Set to 0 first so the out value is defined when the lookup fails.
        value = 0f;
        Dictionary<string, float> server = s_serverValues;
        return key != null && server != null && server.TryGetValue(key, out value);
    }

    /// <summary>The local values the server sends: the configs' AppendSyncData, the keys read under other names, and every BindServerSync entry.</summary>
    internal static Dictionary<string, float> BuildSyncData()
    {
        var data = new Dictionary<string, float>(StringComparer.Ordinal);
        // The three configs add their own keys first; the explicit lines below overwrite any key
        // of the same name.
        Hook_Config.AppendSyncData(data);
        PaladinJudgment_Config.AppendSyncData(data);
        RogueStormStrike_Config.AppendSyncData(data);
        // These keys are sent from local values, with fixed fallbacks while the entries are
        // unbound; ints travel as floats too, so 2 is sent as 2f.
        data["RiftCard_MaxHP_Bonus"] = RiftCard_Config.MaxHpBonus?.Value ?? 10f;
        data["RiftCard_MaxSP_Bonus"] = RiftCard_Config.MaxStaminaBonus?.Value ?? 8f;
        data["RiftCard_MaxEitr_Bonus"] = RiftCard_Config.MaxEitrBonus?.Value ?? 8f;
        data["melee_root_required_points"] = Melee_Config.MeleeRootRequiredPoints?.Value ?? 2;
        data["ranged_root_required_points"] = Ranged_Config.RangedRootRequiredPoints?.Value ?? 2;
        // Entries from BindServerSync only fill in keys not already present, so a value written
        // above under the same key wins over the entry's own value.
        foreach (KeyValuePair<string, ConfigEntryBase> kv in SyncedEntries)
        {
            if (!data.ContainsKey(kv.Key))
                data[kv.Key] = ToFloat(kv.Value.BoxedValue);
        }
        return data;
    }

    /// <summary>
    /// Turns Party_Synergy into Party Synergy, for example.
    /// </summary>
    private static string Humanize(string key) => key.Replace('_', ' ').Trim();

    /// <summary>
    /// Num, Int and Flag look the value up under the entry's own config key, which is the key that
    /// BuildSyncData sends it under.
    /// </summary>
    private static float Num(ConfigEntry<float> entry, float fallback) =>
        entry == null ? fallback : GetEffectiveValue(entry.Definition.Key, entry.Value);

    /// <summary>
    /// Rounds a server float to the nearest int, e.g. 2.6 becomes 3; Mathf.RoundToInt sends .5 to
    /// the even neighbour, so 2.5 becomes 2.
    /// </summary>
    private static int Int(ConfigEntry<int> entry, int fallback) =>
        entry == null ? fallback : Mathf.RoundToInt(GetEffectiveValue(entry.Definition.Key, entry.Value));

    /// <summary>
    /// Bools travel as 1 or 0, and any value above 0.5 reads as true.
    /// </summary>
    private static bool Flag(ConfigEntry<bool> entry, bool fallback) =>
        entry == null ? fallback : GetEffectiveValue(entry.Definition.Key, entry.Value ? 1f : 0f) > 0.5f;

    private static float ToFloat(object value)
    {
        // Encodes a bool as 1 or 0, which matches how Flag decodes it.
        if (value is bool b) return b ? 1f : 0f;
        try
        {
            return Convert.ToSingle(value, CultureInfo.InvariantCulture);
        }
        catch (Exception)
        {
            // A value that cannot become a float is sent as 0 rather than failing the whole
            // message.
            return 0f;
        }
    }

    /// <summary>
    /// Local entries are not admin-only and show a localized key name instead of the raw key.
    /// </summary>
    private static ConfigurationManagerAttributes LocalTag(string key, int order) =>
        new ConfigurationManagerAttributes { IsAdminOnly = false, Order = order, DispName = GetLocalizedKeyName(key) };

    private static ConfigEntry<T> Local<T>(ConfigFile config, string section, string key, T defaultValue, string description, int order) =>
        config.Bind(section, key, defaultValue, new ConfigDescription(description, null, LocalTag(key, order)));

    private static string Serialize(Dictionary<string, float> data)
    {
        var sb = new StringBuilder();
        foreach (KeyValuePair<string, float> kv in data)
            sb.Append(kv.Key).Append('=').Append(kv.Value.ToString("R", CultureInfo.InvariantCulture)).Append(';');
        return sb.ToString();
    }

    private static Dictionary<string, float> Parse(string text)
    {
        var data = new Dictionary<string, float>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(text)) return data;
        // Pairs are split on ';' and then on the first '=', so a key must contain neither; the
        // empty segment after the trailing ';' is dropped.
        foreach (string pair in text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            // A segment with no '=', with nothing before it, or with a value that does not parse
            // is skipped; a key repeated later overwrites the earlier value.
            if (eq > 0 && float.TryParse(pair.Substring(eq + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                data[pair.Substring(0, eq)] = value;
        }
        return data;
    }

    /// <summary>Server only: sends the local synced values to one peer or to Everybody.</summary>
    private static void SendSync(long target)
    {
        try
        {
            // Only the server sends; on a client, or before ZNet or ZRoutedRpc exist, this returns
            // without building anything.
            if (ZRoutedRpc.instance == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // The whole value set is sent every time, not just the entry that changed.
            string payload = SyncPayloadCodec.Compress(Serialize(BuildSyncData()), "SkillTreeConfig");
            ZRoutedRpc.instance.InvokeRoutedRPC(target, SyncRpcName, payload);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[SkillTreeConfig] 설정 동기화 전송 실패: {ex.Message}");
        }
    }

    /// <summary>Client only: keeps what the server sent, then refreshes what shows effective values.</summary>
    private static void RPC_ConfigSync(long sender, string payload)
    {
        try
        {
            // The server keeps its local values, so it ignores its own broadcast here.
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            // Values from any peer other than the server are dropped; when ZRoutedRpc is missing,
            // the sender is not checked.
            if (ZRoutedRpc.instance != null && sender != ZRoutedRpc.instance.GetServerPeerID())
            {
                Plugin.Log.LogWarning($"[SkillTreeConfig] 서버가 아닌 피어 {sender}의 설정 동기화 무시");
                return;
            }
            // Replaces the whole map instead of merging into it, so a key missing from the new
            // message falls back to the local value.
            s_serverValues = Parse(SyncPayloadCodec.Decompress(payload));
            Plugin.Log.LogInfo($"[SkillTreeConfig] 서버에서 설정값 {s_serverValues.Count}개 수신");
            // What the entries' SettingChanged handlers refresh when a value changes here.
            Hook_Tooltip.UpdateHookTooltip();
            PaladinJudgment_Tooltip.UpdateTooltip();
            RogueStormStrike_Tooltip.UpdateTooltip();
            HealerMode_Tooltip.UpdateHealerModeTooltip();
            Gui.ActiveSkillHUD.Instance?.RefreshSlots();
            ReturnPortal.ApplyCooldownConfigChange();
        }
        catch (Exception ex)
        {
            // If decoding fails, the previous server values stay in place; if a refresh fails
            // after the assignment, the new values stay; either way the failure is only logged.
            Plugin.Log.LogWarning($"[SkillTreeConfig] 설정 동기화 수신 실패: {ex.Message}");
            return;
        }
    }

    /// <summary>A new session: forget the last server's values and register the sync RPC.</summary>
    [HarmonyPatch(typeof(ZNet), "Awake")]
    private static class ZNet_Awake_ConfigSync_Patch
    {
        private static void Postfix()
        {
            // Cleared before the instance check, so values from an earlier server never apply to a
            // new session, even when registration is skipped.
            s_serverValues = null;
            if (ZRoutedRpc.instance == null) return;
            try
            {
                // The handler is registered on the routed-RPC instance present at this point, so
                // it is registered again each time ZNet wakes.
                ZRoutedRpc.instance.Register<string>(SyncRpcName, RPC_ConfigSync);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[SkillTreeConfig] {SyncRpcName} 등록 실패: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// The server sends the values to each peer as it joins (the game's ZRoutedRpc.AddPeer).
    /// Skipped, not failed, where that method does not exist.
    /// </summary>
    [HarmonyPatch]
    private static class ZRoutedRpc_AddPeer_ConfigSync_Patch
    {
        /// <summary>
        /// Finds the method by name through reflection.
        /// </summary>
        private static MethodBase TargetMethod() => AccessTools.Method(typeof(ZRoutedRpc), "AddPeer");

        /// <summary>
        /// Returning false makes Harmony skip this patch rather than fail.
        /// </summary>
        private static bool Prepare() => TargetMethod() != null;

        /// <summary>
        /// __args holds the patched method's arguments, and the first one, when it is a peer, is
        /// the joining peer whose uid becomes the send target; SendSync returns early on a client.
        /// </summary>
        private static void Postfix(object[] __args)
        {
            if (__args != null && __args.Length > 0 && __args[0] is ZNetPeer peer)
                SendSync(peer.m_uid);
        }
    }
}
