/*
 * Console command ginvite. It needs exactly one player name and a caller who is in a guild, then
 * calls GuildManager.Invite. Whether the target is online, or whether the caller is leader or
 * officer, is not checked here.
 */
using JaldaRel.Localization;
using JaldaRel.MMO_System;
using Jotunn.Entities;

namespace JaldaRel.SkillTree
{
    // Invite an online player: ginvite <player>
    public class GuildInviteCommand : ConsoleCommand
    {
        public override string Name => "ginvite";
        public override string Help => "접속 중인 플레이어 초대(리더/임원): ginvite <player>";
        public override bool IsCheat => false;
        public override void Run(string[] args)
        {
            if (args == null || args.Length != 1) { Console.instance.Print(Help); return; }
            if (!GuildManager.IsInGuild) { Console.instance.Print(L.Get("guild_error_not_in_guild")); return; }
            GuildManager.Invite(args[0]);
        }
    }
}
