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
    public void HelpListsTheRegisteredCommands()
    {
        var output = new StringWriter();
        var old = System.Console.Out;
        System.Console.SetOut(output);
        try
        {
            _host.Session.Run("help");
        }
        finally
        {
            System.Console.SetOut(old);
        }
        Assert.Contains("help - ", output.ToString());
    }
}
