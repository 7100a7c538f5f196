/*
 * Console command gkick. It needs exactly one player name and a caller who is in a guild, then
 * calls GuildManager.Kick. The rank rule in Help is not checked here; a wrong argument count
 * prints Help.
 */
using JaldaRel.Localization;
using JaldaRel.MMO_System;
using Jotunn.Entities;

namespace JaldaRel.SkillTree
{
    // Remove a member of lower rank: gkick <player>
    public class GuildKickCommand : ConsoleCommand
    {
        public override string Name => "gkick";
        public override string Help => "하위 계급 길드원 추방(리더/임원): gkick <player>";
        public override bool IsCheat => false;
        public override void Run(string[] args)
        {
            if (args == null || args.Length != 1) { Console.instance.Print(Help); return; }
            if (!GuildManager.IsInGuild) { Console.instance.Print(L.Get("guild_error_not_in_guild")); return; }
            GuildManager.Kick(args[0]);
        }
    }
}
