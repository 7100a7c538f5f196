/*
 * Boots the mod under BepInEx. Awake binds every config section, hooks the portal prefab, applies
 * all Harmony patches in the assembly and creates the skill-tree manager, input listener and two
 * HUD objects. Start then sets other mods' ServerSync wait and tries the EpicMMO groups bridge.
 * Update runs the hotkey-window mouse tick every frame, plus two throttled party upkeep jobs. Log
 * and Instance are static so other code can reach the logger and plug-in.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using JaldaRel.SkillTree;

namespace JaldaRel;

[BepInPlugin(PluginGUID, PluginName, PluginVersion)]
[BepInDependency("com.jotunn.jotunn")]
[BepInDependency("org.bepinex.plugins.blacksmithingexpanded", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("MarketplaceAndServerNPCs", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("WackyMole.EpicMMOSystem", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    public const string PluginGUID = "JaldaRel";
    public const string PluginName = "JaldaRel";
    public const string PluginVersion = "1.0.0";

    public static ManualLogSource Log;
    public static Plugin Instance;

    // True while the skill-tree window is shown; the window that sets it is not part of this source.
    public static bool IsSkillTreeOpen { get; internal set; }

    // Seconds between the party upkeep ticks: ping expiry, and the sweep of members who left.
    private const float PingExpiryInterval = 1f;
    private const float PartySweepInterval = 5f;

    private Harmony _harmony;
    private ConfigEntry<float> _serverSyncTimeout;
    private float _nextPingExpiry;
    private float _nextPartySweep;

    private void Awake()
    {
        Log = Logger;
        Instance = this;
        IsSkillTreeOpen = false;

        SkillTreeConfig.Initialize(Config);
        Melee_Config.Initialize(Config);
        Ranged_Config.Initialize(Config);
        RiftCard_Config.Initialize(Config);
        Hook_Config.Initialize(Config);
        PaladinJudgment_Config.Initialize(Config);
        Paladin_Config.Initialize(Config);
        RogueStormStrike_Config.Initialize(Config);
        Tanker_Config.Initialize(Config);
        Producer_Config.Initialize(Config);
        Defense_Config.Initialize(Config);
        Attack_Config.Initialize(Config);
        Staff_Config.Initialize(Config);
        Mage_Config.Initialize(Config);
        Quest_Config.Initialize(Config);
        ReturnPortal.RegisterPortalPrefabSubscription();
        // Only bound here; the value is read later, in Start.
        _serverSyncTimeout = Config.Bind("Server Sync", "ServerSync_TimeoutSeconds", 30f,
            "Seconds other mods' ServerSync waits for the server's config before giving up (the library's own wait is 30).");

        _harmony = new Harmony(PluginGUID);
        _harmony.PatchAll();
        int patched = 0;
        // GetPatchedMethods yields an enumerable, so it is counted by walking it; the count feeds
        // only the log line.
        foreach (var _ in _harmony.GetPatchedMethods()) patched++;
        Log.LogInfo($"[{PluginName}] {PluginVersion} 로드 완료: 메서드 {patched}개 패치");

        new SkillTreeManager();
        gameObject.AddComponent<SkillTreeInputListener>();
        new UnityEngine.GameObject("ActiveSkillHUD").AddComponent<Gui.ActiveSkillHUD>();
        new UnityEngine.GameObject("PartyHUD").AddComponent<Gui.PartyHUD>();
    }

    // After every plug-in's Awake, so the ServerSync copies of other mods are loaded.
    private void Start()
    {
        ServerSyncTimeoutPatch.Apply(_serverSyncTimeout);
        MMO_System.EpicMMOGroupsBridge.TryApplyPatch();
    }

    private void Update()
    {
        Gui.HotkeyWindowMouse.Tick();
        float now = UnityEngine.Time.time;
        // Both due times start at zero, so each job runs on the first Update. The next time is set
        // from now, not from the old deadline, so a slow frame delays a tick rather than firing it
        // twice. Example: at now = 12.3 the ping expiry is next due at 13.3 and the sweep at 17.3.
        if (now >= _nextPingExpiry)
        {
            _nextPingExpiry = now + PingExpiryInterval;
            MMO_System.PartyMapPing.ExpireOldPings();
        }
        if (now >= _nextPartySweep)
        {
            _nextPartySweep = now + PartySweepInterval;
            MMO_System.PartyRegistry.SweepParties();
        }
    }
}
