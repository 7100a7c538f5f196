/*
 * Console command gdisband. It takes no arguments, with null treated as none, prints
 * L.Get("guild_error_not_in_guild") when the caller is in no guild, and otherwise calls
 * GuildManager.Disband. Leadership is not checked here.
 */
using JaldaRel.Localization;
using JaldaRel.MMO_System;
using Jotunn.Entities;

namespace JaldaRel.SkillTree
{
    // Disband the guild: gdisband
    public class GuildDisbandCommand : ConsoleCommand
    {
        public override string Name => "gdisband";
        public override string Help => "길드 해산(리더): gdisband";
        public override bool IsCheat => false;
        public override void Run(string[] args)
        {
            if (args != null && args.Length > 0) { Console.instance.Print(Help); return; }
            if (!GuildManager.IsInGuild) { Console.instance.Print(L.Get("guild_error_not_in_guild")); return; }
            GuildManager.Disband();
        }
    }
}
