/*
 * Console command gdemote. It needs exactly one player name, then checks that the caller is in a
 * guild, printing L.Get("guild_error_not_in_guild") if not, before calling GuildManager.Demote.
 * The leader-only rule in Help is not checked here.
 */
using JaldaRel.Localization;
using JaldaRel.MMO_System;
using Jotunn.Entities;

namespace JaldaRel.SkillTree
{
    // Make an officer a member again: gdemote <player>
    public class GuildDemoteCommand : ConsoleCommand
    {
        public override string Name => "gdemote";
        public override string Help => "임원을 길드원으로 강등(리더): gdemote <player>";
        public override bool IsCheat => false;
        public override void Run(string[] args)
        {
            if (args == null || args.Length != 1) { Console.instance.Print(Help); return; }
            if (!GuildManager.IsInGuild) { Console.instance.Print(L.Get("guild_error_not_in_guild")); return; }
            GuildManager.Demote(args[0]);
        }
    }
}
