/*
 * Tests the bridges to other mods by starting the example host as a separate dotnet process for
 * each run, writing command lines to its standard input and reading its whole standard output back
 * as text. RunHost builds a throwaway config directory, optionally with a config file and a
 * character profile. After cuts out the slice printed for one echoed input line, and SceneY pulls
 * an object's height out of a printed scene dump. The tests then assert on substrings of that
 * text. Only the Blacksmithing Expanded gate test works in the shared fixture host instead,
 * patching item and smelter methods under that mod's Harmony id and removing the patches in
 * finally.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace JaldaRel.Tests;

// The bridges look for the other mods once, when the game starts (Plugin.Start and the first FejdStartup.Awake),
// so a mod loaded into the suite's running host would not be picked up. Each test with a mod boots a second
// host of its own: the example host as a process, with `--mod <Name>`, fed host lines on its input.
[Collection("host")]
public class BridgeTests
{
    /// <summary>
    /// Character JSON whose custom data sets the Paladin key to 3 and paladin_judgment to 1, so
    /// IsClass Paladin and HasSkill paladin_judgment are met while Rogue and tanker_hook are not.
    /// </summary>
    private const string PaladinProfile = "{\"name\":\"Hero\",\"customData\":{\"JaldaRel_SkillLevel_Paladin\":\"3\",\"JaldaRel_SkillLevel_paladin_judgment\":\"1\"}}";

    /// <summary>
    /// The shared fixture host; only the gate test below uses it, while the other tests start a
    /// process of their own through RunHost.
    /// </summary>
    private readonly HostFixture _host;

    public BridgeTests(HostFixture host)
    {
        _host = host;
    }

    // Runs the example host with these options and lines; gives its whole output.
    private static string RunHost(string options, string[] lines, string config = null, string profile = null)
    {
        // A new directory per run, named with a GUID, so separate runs never read each other's
        // config or profile.
        string dir = Path.Combine(Path.GetTempPath(), "jaldarel-bridge-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // The file goes into the directory that is passed as --config, so the host reads it as its
        // JaldaRel.cfg.
        if (config != null) File.WriteAllText(Path.Combine(dir, "JaldaRel.cfg"), config);
        string profileArg = "";
        if (profile != null)
        {
            File.WriteAllText(Path.Combine(dir, "character.json"), profile);
            // The path is quoted so that a temp path with spaces stays a single argument.
            profileArg = $" --profile \"{Path.Combine(dir, "character.json")}\"";
        }
        // Finds the host build by swapping tests/JaldaRel.Tests for example/Host in the test
        // output path, e.g. .../tests/JaldaRel.Tests/bin/Debug/... becomes
        // .../example/Host/bin/Debug/...; both projects must build to matching subfolders.
        string hostDir = AppContext.BaseDirectory.Replace(Path.Combine("tests", "JaldaRel.Tests"), Path.Combine("example", "Host"));
        // The command line is the host dll, then --config with the run directory, the optional
        // --profile, and last the caller's options such as --mod Marketplace.
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(hostDir, "JaldaRel.Host.dll")}\" --config \"{dir}\"{profileArg} {options}")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            WorkingDirectory = dir
        };
        using Process host = Process.Start(start);
        // Reading starts before any input is written, so the host cannot stall on a full output
        // pipe while the test is still feeding it lines.
        var output = host.StandardOutput.ReadToEndAsync();
        foreach (string line in lines) host.StandardInput.WriteLine(line);
        // Closing input marks the end of the lines; the test then waits for the host to end by
        // itself.
        host.StandardInput.Close();
        // Fails the test if the host is still running after 120 s.
        Assert.True(host.WaitForExit(120000), "the host did not end");
        // The process has ended, so the read has reached the end of its output.
        return output.Result;
    }

    // What the host printed for one input line, up to the next.
    private static string After(string output, string line)
    {
        // The host echoes each input line after a "> " prompt. Only the first echo is found, so a
        // line sent twice always yields its first run.
        int at = output.IndexOf("> " + line + "\n", StringComparison.Ordinal);
        Assert.True(at >= 0, "no line " + line);
        // Skips "> ", the line and its newline: for "scene", at moves 8 characters past the match.
        at += line.Length + 3;
        int next = output.IndexOf("\n> ", at - 1, StringComparison.Ordinal);
        // The slice keeps its trailing newline. With no later prompt it runs to the end of the
        // output.
        return next < 0 ? output.Substring(at) : output.Substring(at, next - at + 1);
    }

    private static float SceneY(string output, string objectName)
    {
        // Matches a scene line of the form name (x, y, z), indented or not, and captures y. The
        // name is escaped because object names carry parentheses, as in CaptainJobLine(Clone).
        Match m = Regex.Match(output, @"\n\s*" + Regex.Escape(objectName) + @" \([-\d.]+, ([-\d.]+), [-\d.]+\)");
        Assert.True(m.Success, "no object " + objectName);
        // Parsed with the invariant culture because the host prints decimals with a dot.
        return float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
    }

    [Fact]
    public void MarketplaceTakesThePartyAsItsGroupAndTheGuildAsItsGuild()
    {
        // Bob's party line makes party 1001 with Bob and the local player, who appears as 1. The
        // first mpgroup runs before that line and the last one runs after gcreate.
        string output = RunHost("--mod Marketplace", new[]
        {
            "mpgroup", "join Bob", "rpc Bob JaldaRel_PartyState 1001 1001:Bob;1:Player", "mpgroup", "gcreate Wolves", "mpgroup"
        });
        // Before the party line the group lists only 1 and there is no guild.
        Assert.Contains("group (/p ): 1; guild (/g ): none", After(output, "mpgroup"));
        string afterGuild = After(output, "gcreate Wolves");
        Assert.Contains("[Marketplace] guild now: Wolves", afterGuild);
        // After always finds the first mpgroup, so the last one is located by hand; by then the
        // group holds both ids and the guild is Wolves.
        Assert.Contains("group (/p ): 1,1001; guild (/g ): Wolves", output.Substring(output.LastIndexOf("> mpgroup", StringComparison.Ordinal)));
    }

    [Fact]
    public void MarketplaceDialogueConditionsCheckTheJobAndLearnedSkills()
    {
        string output = RunHost("--mod Marketplace", new[]
        {
            "mpcondition IsClass, Paladin", "mpcondition IsClass, Rogue", "mpcondition HasSkill, paladin_judgment", "mpcondition HasSkill, tanker_hook"
        }, profile: PaladinProfile);
        Assert.Contains("condition IsClass: shown", After(output, "mpcondition IsClass, Paladin"));
        Assert.Contains("condition IsClass: hidden (Requires the Rogue class.)", After(output, "mpcondition IsClass, Rogue"));
        Assert.Contains("condition HasSkill: shown", After(output, "mpcondition HasSkill, paladin_judgment"));
        Assert.Contains("condition HasSkill: hidden (Requires the skill Hook.)", After(output, "mpcondition HasSkill, tanker_hook"));
    }

    [Fact]
    public void MarketplaceDialogueCommandsOpenTheSkillTreeAndTheGuildWindows()
    {
        // Bob's Wolves is made public with open join, while Kari's Ravens is left as created, so
        // the browser should list Wolves only.
        string output = RunHost("--mod Marketplace", new[]
        {
            "join Bob", "join Kari", "rpc Bob JaldaRel_GuildRequest create Wolves",
            "rpc Bob JaldaRel_GuildRequest public on", "rpc Bob JaldaRel_GuildRequest openjoin on", "rpc Kari JaldaRel_GuildRequest create Ravens",
            "mpcommand OpenGuild", "scene", "click Btn_Join_Wolves", "scene", "mpcommand OpenGuild", "scene", "key Escape", "scene", "mpcommand OpenSkillTree"
        });
        // The inventory opens; the tree's button lives in a window this version lacks.
        Assert.Contains("ButtonSkillTree", After(output, "mpcommand OpenSkillTree"));
        // Each piece runs from one "> scene" to the next, so later lines such as the click's reply
        // fall into it too. Index 0 follows the first OpenGuild, 1 the Join click, 2 the second
        // OpenGuild and 3 the Escape.
        string[] scenes = output.Split("> scene\n").Skip(1).ToArray();
        // The browser lists the public guild only, and its Join asks as gjoin does.
        Assert.Contains("\nGuildBrowserUI (", scenes[0]);
        Assert.Contains("[Text \"Wolves  (1/20)  Open join: On\"]", scenes[0]);
        Assert.DoesNotContain("Ravens", scenes[0]);
        Assert.Contains("[InventoryGui visible]", scenes[0]);
        Assert.Contains("You joined the guild Wolves.", After(output, "click Btn_Join_Wolves"));
        Assert.DoesNotContain("\nGuildBrowserUI (", scenes[1]);
        Assert.Contains("[InventoryGui hidden]", scenes[1]);
        // Once in the guild, the guild window shows it with both members; Escape closes it and the inventory it opened.
        Assert.Contains("[Text \"Wolves  Lv 1  (2/20)  Public  Open join: On\"]", scenes[2]);
        Assert.Contains("[Text \"[Leader] Bob - Online\"]", scenes[2]);
        Assert.Contains("[Text \"[Member] Player - Online\"]", scenes[2]);
        Assert.DoesNotContain("\nGuildInfoUI (", scenes[3]);
        Assert.Contains("[InventoryGui hidden]", scenes[3]);
    }

    [Fact]
    public void MarketplaceQuestRewardGivesPermanentSkillPoints()
    {
        // A numeric amount is granted, and a non-numeric one is refused without reaching the quest
        // points.
        string output = RunHost("--mod Marketplace", new[] { "mpreward cst_skillpoint, 3", "mpreward cst_skillpoint, abc" });
        string given = After(output, "mpreward cst_skillpoint, 3");
        Assert.Contains("reward Skill Points: +3 skill points", given);
        Assert.Contains("(영구 합계 3)", given);
        Assert.Contains("[text] +3 skill points!", given);
        string refused = After(output, "mpreward cst_skillpoint, abc");
        Assert.Contains("cst_skillpoint 수량이 올바르지 않습니다: 'abc'", refused);
        Assert.DoesNotContain("[NpcQuestPoints]", refused);
    }

    [Fact]
    public void BlacksmithingExpandedValuesPassOnlyWhenItIsLoaded()
    {
        // Hits a Greyling with an iron mace at Clubs 40, then takes a hit of 30 in an iron helmet,
        // once with the mod and once without.
        string[] lines = { "equip MaceIron Clubs 40", "spawn Greyling 0 1.5", "key Mouse0", "equip HelmetIron Helmet 20", "hurt 30" };
        string with = RunHost("--mod BlacksmithingExpanded", lines);
        string without = RunHost("", lines);
        // With the mod loaded the blow is 20 % stronger: 48 against 40.
        Assert.Contains("[damage] 48 at", After(with, "key Mouse0"));
        Assert.Contains("[damage] 40 at", After(without, "key Mouse0"));
        // The 30-point hit lands lighter with the mod: 9.4 taken against 11.3.
        Assert.Contains("[damage] 9.4 at", After(with, "hurt 30"));
        Assert.Contains("[damage] 11.3 at", After(without, "hurt 30"));
    }

    [Fact]
    public void EpicMMOKillExperienceGoesToThePartyInsideTheKillWindow()
    {
        // Bob is in the party; Cai joins after him but stays outside it.
        string output = RunHost("--mod EpicMMOSystem", new[]
        {
            "join Bob", "join Cai", "rpc Bob JaldaRel_PartyState 1001 1001:Bob;1:Player", "spawn Greyling 2 0", "hit Greyling 200"
        });
        string kill = After(output, "hit Greyling 200");
        // Only the party member's peer 1001 gets the group experience call; the peer that joined
        // after Bob gets none.
        Assert.Contains("[rpc->1001] EpicMMOSystem AddGroupExp 70", kill);
        Assert.DoesNotContain("[rpc->1002] EpicMMOSystem AddGroupExp", kill);
        Assert.Contains("[EpicMMO] kill: group of 1, 70 exp each", kill);
        Assert.Contains("[EpicMMO] +100 exp: level 2", kill);
    }

    [Fact]
    public void EpicMMOLevelLabelStandsOverOtherPlayers()
    {
        // The vitals line gives the local client a party member to label before the scene dump.
        string output = RunHost("--mod EpicMMOSystem", new[]
        {
            "join Bob", "rpc Bob JaldaRel_PartyState 1001 1001:Bob;1:Player",
            "rpc Bob JaldaRel_PartyVitals 40;100;50;100;20;40;2;0;2;Tanker;12;25", "wait 1", "scene"
        });
        string scene = After(output, "scene");
        Assert.Contains("mmoname (", scene);
        Assert.Contains("[TextMeshProUGUI \"LV <color=#F2B600>1</color> \"]", scene);
        // The level label stands above the job line, which stands at or above the name.
        Assert.True(SceneY(scene, "mmoname") > SceneY(scene, "CaptainJobLine(Clone)"));
        Assert.True(SceneY(scene, "CaptainJobLine(Clone)") >= SceneY(scene, "Name"));
    }

    [Fact]
    public void ServerSyncCopiesArePatchedToTheConfiguredWaitAndTheSelfTestCountsThem()
    {
        // Sets the timeout to 5 s. The same config runs once with ServerSync loaded and once
        // without it.
        const string config = "[Server Sync]\nServerSync_TimeoutSeconds = 5\n";
        string with = RunHost("--mod ServerSync", new[] { "wait 3.5" }, config);
        string without = RunHost("", new[] { "wait 3.5" }, config);
        Assert.Contains("[ServerSyncTimeout] ServerSync 사본 1개 패치 (30초 → 5초)", with);
        Assert.Contains("[ServerSyncTimeout] 검증: 유효 1 / 전체 1", with);
        Assert.Contains("[ServerSyncTimeout] ServerSync 사본 0개 패치", without);
        Assert.Contains("[ServerSyncTimeout] 검증: 유효 0 / 전체 0", without);

        // Without the other mods, every bridge stays quiet and the plug-in runs.
        Assert.Contains("[BSE] Blacksmithing Expanded 없음", without);
        Assert.DoesNotContain("[Marketplace]", without);
        Assert.DoesNotContain("EpicMMOGroupsBridge", without);
        Assert.DoesNotContain("[Error", without);
    }

    // Marketplace hands over the words after each comma as written: the bridge trims them and matches
    // jobs and skills without regard to case.
    [Fact]
    public void ConditionAndRewardArgumentsAreTrimmedMatchedWithoutCaseAndRefusedWhenBad()
    {
        // The arguments carry extra spaces and mixed case, and one job and one skill name are
        // unknown.
        string output = RunHost("--mod Marketplace", new[]
        {
            "mpcondition isclass,  paladin ", "mpcondition IsClass, Wizard", "mpcondition HasSkill, PALADIN_JUDGMENT",
            "mpcondition HasSkill, nope", "mpreward cst_skillpoint,  2 "
        }, profile: PaladinProfile);
        Assert.Contains("condition isclass: shown", After(output, "mpcondition isclass,  paladin "));
        Assert.Contains("hidden (Unknown class: Wizard)", After(output, "mpcondition IsClass, Wizard"));
        Assert.Contains("condition HasSkill: shown", After(output, "mpcondition HasSkill, PALADIN_JUDGMENT"));
        Assert.Contains("hidden (Unknown skill: nope)", After(output, "mpcondition HasSkill, nope"));
        // The reward "  2 " is read as 2; each run starts a fresh host, so the total equals this
        // one reward.
        Assert.Contains("(영구 합계 2)", After(output, "mpreward cst_skillpoint,  2 "));
    }

    // A patch that another mod, under Blacksmithing Expanded's Harmony id, puts on the item and smelter values
    // is undone while the bridge says BSE is not usable (it is not loaded in the suite's host).
    [Fact]
    public void WithoutBlacksmithingExpandedTheGatesRestoreTheGamesOwnValues()
    {
        Player player = _host.NewPlayer();
        player.transform.position = new Vector3(-400f, 0f, 260f);
        // Patches made under this Harmony id are the ones the bridge treats as Blacksmithing
        // Expanded's.
        var bse = new Harmony("org.bepinex.plugins.blacksmithingexpanded");
        var item = new ItemDrop.ItemData();
        item.m_shared.m_damages.m_slash = 30f;
        item.m_shared.m_damagesPerLevel.m_slash = 5f;
        item.m_shared.m_armor = 10f;
        item.m_shared.m_armorPerLevel = 2f;
        item.m_shared.m_maxDurability = 100f;
        item.m_shared.m_durabilityPerLevel = 50f;
        item.m_shared.m_blockPower = 20f;
        item.m_shared.m_blockPowerPerLevel = 4f;
        var smelter = new GameObject("BridgeTestSmelter").AddComponent<Smelter>();
        smelter.transform.position = player.transform.position;
        try
        {
            // Each postfix doubles a result or speeds up the smelter, so any value that is not
            // doubled shows the patch was undone.
            var doubled = new HarmonyMethod(typeof(BridgeTests), nameof(Doubled));
            bse.Patch(AccessTools.Method(typeof(ItemDrop.ItemData), "GetDamage", new[] { typeof(int), typeof(float) }), postfix: new HarmonyMethod(typeof(BridgeTests), nameof(DoubledDamage)));
            bse.Patch(AccessTools.Method(typeof(ItemDrop.ItemData), "GetArmor", new[] { typeof(int), typeof(float) }), postfix: doubled);
            bse.Patch(AccessTools.Method(typeof(ItemDrop.ItemData), "GetMaxDurability", new[] { typeof(int) }), postfix: doubled);
            bse.Patch(AccessTools.Method(typeof(ItemDrop.ItemData), "GetBlockPower", new[] { typeof(int), typeof(float) }), postfix: doubled);
            bse.Patch(AccessTools.Method(typeof(Smelter), "UpdateSmelter"), postfix: new HarmonyMethod(typeof(BridgeTests), nameof(FasterSmelter)));

            // 30 base slash plus 5 for each of the two levels above the first gives 40; had the
            // doubled result stood, it would read 80.
            Assert.Equal(40f, item.GetDamage(3, 0f).m_slash);
            // 10 + 2 × 2 = 14 armour at quality 3.
            Assert.Equal(14f, item.GetArmor(3, 0f));
            // 100 + 2 × 50 = 200 durability at quality 3.
            Assert.Equal(200f, item.GetMaxDurability(3));
            // 20 + 4 = 24 block power at quality 2, times the 1.2 the game itself returns here;
            // compared to three decimals.
            Assert.Equal(24f * 1.2f, item.GetBlockPower(2, 0.4f), 3);
            // Lets the smelter update run; the patched postfix would set 10 s, so 30 s means the
            // game's own update was kept.
            _host.Session.Run("wait 2.5");
            Assert.Equal(30f, smelter.m_secPerProduct);
        }
        finally
        {
            // Removes only the patches under this id, so later tests in the shared host see the
            // plain methods.
            bse.UnpatchAll(bse.Id);
            UnityEngine.Object.Destroy(smelter.gameObject);
        }
    }

    /// <summary>
    /// Harmony postfixes read the result by ref through the __result name; Modify(2f) scales every
    /// damage type.
    /// </summary>
    private static void DoubledDamage(ref HitData.DamageTypes __result) => __result.Modify(2f);

    private static void Doubled(ref float __result) => __result *= 2f;

    /// <summary>
    /// Harmony passes the patched smelter as __instance.
    /// </summary>
    private static void FasterSmelter(Smelter __instance) => __instance.m_secPerProduct = 10f;

    // The rewritten RPC_DeadMonster keeps EpicMMO's own calls and labels and runs: outside a party EpicMMO's
    // own group (none, Groups not loaded), in a party the members but this player, and nothing out of range.
    [Fact]
    public void TheRewrittenKillHandlerAsksThePartyOnlyInsideAPartyAndInRange()
    {
        // Three kills: one with no party, one with a party but the Boar 60 m away, and one after
        // Bob's party line drops the local player.
        string output = RunHost("--mod EpicMMOSystem", new[]
        {
            "join Bob", "spawn Greyling 2 0", "hit Greyling 200",
            "rpc Bob JaldaRel_PartyState 1001 1001:Bob;1:Player", "spawn Boar 60 0", "hit Boar 200",
            "rpc Bob JaldaRel_PartyState 1001 1001:Bob", "spawn Deer 2 0", "hit Deer 200"
        });
        // The Groups bridge never speaks, since that mod is not loaded.
        Assert.DoesNotContain("EpicMMOGroupsBridge", output);
        string solo = After(output, "hit Greyling 200");
        Assert.Contains("[EpicMMO] +100 exp", solo);
        Assert.DoesNotContain("group", solo);
        // The out-of-range kill still sends EpicMMO's DeadMonster call, but no experience is
        // printed.
        string far = After(output, "hit Boar 200");
        Assert.Contains("EpicMMOSystem DeadMonster", far);
        Assert.DoesNotContain("[EpicMMO]", far);
        // After leaving the party, the kill gives solo experience again with no group.
        string left = After(output, "hit Deer 200");
        Assert.Contains("[EpicMMO] +100 exp", left);
        Assert.DoesNotContain("group", left);
        Assert.DoesNotContain("Exception", output);
    }
}
