/*
 * Adds guild console commands through Jotunn. Two Harmony postfixes on FejdStartup.Awake each
 * register their own set of commands, each guarded by its own flag. GuildInfoCommand prints the
 * guild header and roster from GuildManager to the console and shows a shorter summary on screen,
 * and its Header and MemberLine helpers build those strings. GuildAutoJoinCommand parses an on/off
 * argument and passes it to GuildManager.SetOpenJoin.
 */
using System;
using System.Collections.Generic;
using JaldaRel.MMO_System;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using JaldaRel.Localization;

namespace JaldaRel.SkillTree
{
    // FejdStartup.Awake 시점에 1회 등록
    [HarmonyPatch(typeof(FejdStartup), "Awake")]
    public static class GuildCommandsRegister
    {
        /// <summary>
        /// Set only after every command has been added, so a throw partway leaves it false and the
        /// next Awake tries the full list again.
        /// </summary>
        private static bool _registered = false;

        private static void Postfix()
        {
            if (_registered) return;
            try
            {
                CommandManager.Instance.AddConsoleCommand(new GuildCreateCommand());
                CommandManager.Instance.AddConsoleCommand(new GuildJoinCommand());
                CommandManager.Instance.AddConsoleCommand(new GuildLeaveCommand());
                CommandManager.Instance.AddConsoleCommand(new GuildInviteCommand());
                CommandManager.Instance.AddConsoleCommand(new GuildKickCommand());
                CommandManager.Instance.AddConsoleCommand(new GuildDisbandCommand());
                CommandManager.Instance.AddConsoleCommand(new GuildPromoteCommand());
                CommandManager.Instance.AddConsoleCommand(new GuildDemoteCommand());
                CommandManager.Instance.AddConsoleCommand(new GuildSetPublicCommand());
                CommandManager.Instance.AddConsoleCommand(new GuildSetDescriptionCommand());
                CommandManager.Instance.AddConsoleCommand(new GuildForceDisbandCommand());
                _registered = true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[Jotunn] 길드 명령어 등록 실패: {ex.Message}");
            }
        }
    }

    // ════════════════════════════════════════════════
    //  개별 명령어 클래스
    // ════════════════════════════════════════════════
    // 길드원 목록 보기: ginfo
    public class GuildInfoCommand : ConsoleCommand
    {
        public override string Name => "ginfo";
        public override string Help => "길드 정보(길드원 목록): ginfo";
        /// <summary>
        /// With IsCheat false the command can be run without enabling cheat commands.
        /// </summary>
        public override bool IsCheat => false;
        public override void Run(string[] args)
        {
            // Without a guild the command prints an error and shows nothing on screen.
            if (!GuildManager.IsInGuild)
            {
                Console.instance.Print(L.Get("guild_error_not_in_guild"));
                return;
            }
            var roster = GuildManager.GetRosterSnapshot();
            Console.instance.Print($"[Guild] {Header(roster.Count)}");
            var names = new List<string>();
            foreach (var m in roster)
            {
                Console.instance.Print($"  {MemberLine(m, true)}");
                // The console gets rows with online status, while the on-screen list collects the
                // same rows without it, joined by commas.
                names.Add(MemberLine(m, false));
            }
            var localPlayer = Player.m_localPlayer;
            // Shows the guild name and the member count against the configured maximum, for
            // example "Name (3/10)", with the member list on the next line.
            if (localPlayer != null)
                localPlayer.Message(MessageHud.MessageType.Center, $"{GuildManager.MyGuildName} ({roster.Count}/{SkillTreeConfig.GuildMaxMembersValue})\n{string.Join(", ", names)}", 0, null, false);
        }
        /// <summary>The guild's name, level, members, and public and open-join state (also the guild window's header).</summary>
        internal static string Header(int memberCount)
        {
            string pub = GuildManager.MyGuildIsPublic ? L.Get("guild_public_label") : L.Get("guild_private_label");
            string open = GuildManager.MyGuildOpenJoin ? L.Get("guild_open_join_on") : L.Get("guild_open_join_off");
            return $"{GuildManager.MyGuildName}  {L.Get("guild_level_format", GuildManager.MyGuildLevel)}  ({memberCount}/{SkillTreeConfig.GuildMaxMembersValue})  {pub}  {open}";
        }

        /// <summary>"[rank] name (job)", with " - Online" when withStatus (also the guild window's rows).</summary>
        internal static string MemberLine(GuildManager.RosterEntry m, bool withStatus)
        {
            // Any rank other than Leader or Officer falls back to the member label.
            string rank = m.Rank == GuildRank.Leader ? L.Get("guild_rank_leader") : m.Rank == GuildRank.Officer ? L.Get("guild_rank_officer") : L.Get("guild_rank_member");
            // Job lookup runs only for online members. Offline members, and names with no matching
            // loaded player, get no parenthesized job.
            string jobId = m.IsOnline ? FindOnlineJobId(m.Name) : "";
            string job = string.IsNullOrEmpty(jobId) ? "" : $" ({jobId})";
            // An online officer with job id "x" and withStatus true renders as "[officer label]
            // name (x) - online label".
            string status = withStatus && m.IsOnline ? $" - {L.Get("guild_online_status")}" : "";
            return $"[{rank}] {m.Name}{job}{status}";
        }

        private static string FindOnlineJobId(string playerName)
        {
            // Matches display names ignoring case and returns the first hit.
            foreach (var p in Player.GetAllPlayers())
            {
                if (p != null && string.Equals(p.GetPlayerName(), playerName, StringComparison.OrdinalIgnoreCase))
                    return CaptainJobNameHud.GetLocalJobId(p);
            }
            return "";
        }
    }

    // 가입 신청 자동 승인: gautojoin <on|off> (리더/임원)
    public class GuildAutoJoinCommand : ConsoleCommand
    {
        public override string Name => "gautojoin";
        public override string Help => "가입 신청 자동 승인(리더/임원): gautojoin <on|off>";
        public override bool IsCheat => false;
        /// <summary>
        /// Supplies on and off as the suggested argument values.
        /// </summary>
        public override List<string> CommandOptionList() => new List<string> { "on", "off" };
        public override void Run(string[] args)
        {
            // The checks run in order: missing argument, not in a guild, then a value other than
            // on or off, compared case-insensitively. Each check prints a message and stops.
            if (args == null || args.Length < 1) { Console.instance.Print(Help); return; }
            if (!GuildManager.IsInGuild) { Console.instance.Print(L.Get("guild_error_not_in_guild")); return; }
            string mode = args[0].ToLowerInvariant();
            if (mode != "on" && mode != "off") { Console.instance.Print(Help); return; }
            bool on = mode == "on";
            GuildManager.SetOpenJoin(on);
            // Echoes the requested mode rather than a value read back from GuildManager.
            Console.instance.Print("[Guild] gautojoin -> " + (on ? L.Get("guild_open_join_on") : L.Get("guild_open_join_off")));
        }
    }

    // ginfo / gautojoin 등록
    [HarmonyPatch(typeof(FejdStartup), "Awake")]
    public static class GuildExtraCommandsRegister
    {
        /// <summary>
        /// This flag is separate from GuildCommandsRegister's, so each patch registers its own
        /// commands once, independently of the other.
        /// </summary>
        private static bool _registered = false;
        private static void Postfix()
        {
            if (_registered) return;
            try
            {
                CommandManager.Instance.AddConsoleCommand(new GuildInfoCommand());
                CommandManager.Instance.AddConsoleCommand(new GuildAutoJoinCommand());
                _registered = true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[Jotunn] 길드 추가 명령어 등록 실패: {ex.Message}");
            }
        }
    }
}
