/*
 * Console command gpromote. It needs exactly one player name and a caller who is in a guild, then
 * calls GuildManager.Promote. The leader-only rule in Help is not checked here.
 */
using JaldaRel.Localization;
using JaldaRel.MMO_System;
using Jotunn.Entities;

namespace JaldaRel.SkillTree
{
    // Make a member an officer: gpromote <player>
    public class GuildPromoteCommand : ConsoleCommand
    {
        public override string Name => "gpromote";
        public override string Help => "길드원을 임원으로 승격(리더): gpromote <player>";
        public override bool IsCheat => false;
        public override void Run(string[] args)
        {
            if (args == null || args.Length != 1) { Console.instance.Print(Help); return; }
            if (!GuildManager.IsInGuild) { Console.instance.Print(L.Get("guild_error_not_in_guild")); return; }
            GuildManager.Promote(args[0]);
        }
    }
}
