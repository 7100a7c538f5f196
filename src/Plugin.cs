using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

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

    private Harmony _harmony;

    private void Awake()
    {
        Log = Logger;
        Instance = this;
        IsSkillTreeOpen = false;

        _harmony = new Harmony(PluginGUID);
        _harmony.PatchAll();
        int patched = 0;
        foreach (var _ in _harmony.GetPatchedMethods()) patched++;
        Log.LogInfo($"{PluginName} {PluginVersion} loaded: {patched} methods patched");
    }
}
