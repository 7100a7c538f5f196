/*
 * Smoke tests for plugin start-up. They check that the plugin instance and logger exist, that its
 * Harmony postfix on Projectile.Awake is registered under the plugin GUID, and that skillconfig
 * prints the configured values.
 */
using System.IO;
using HarmonyLib;
using Xunit;

namespace JaldaRel.Tests;

[Collection("host")]
public class StartTests
{
    private readonly HostFixture _host;

    public StartTests(HostFixture host)
    {
        _host = host;
    }

    // What a console line prints.

    [Fact]
    public void PluginStartsAndItsPatchesApply()
    {
        Assert.NotNull(Plugin.Instance);
        Assert.NotNull(Plugin.Log);
        var info = Harmony.GetPatchInfo(AccessTools.Method(typeof(Projectile), "Awake"));
        Assert.NotNull(info);
        Assert.Contains(info.Postfixes, p => p.owner == Plugin.PluginGUID);
    }

    [Fact]
    public void SkillconfigPrintsTheValuesInForce()
    {
        // Printed runs the console line and returns what it wrote.
        string output = _host.Printed("skillconfig");
        Assert.Contains("[skillconfig]", output);
        Assert.Contains("Paladin_Judgment_Cooldown = 45", output);
    }
}
