/*
 * Console command gsetdesc. Unlike the one-argument guild commands, it accepts any number of words
 * after the in-guild check and rejoins them with single spaces. An unquoted multi-word description
 * therefore reaches GuildManager.SetDescription as one string.
 */
using JaldaRel.Localization;
using JaldaRel.MMO_System;
using Jotunn.Entities;

namespace JaldaRel.SkillTree
{
    // Set the guild's description: gsetdesc <text>
    public class GuildSetDescriptionCommand : ConsoleCommand
    {
        public override string Name => "gsetdesc";
        public override string Help => "길드 소개 설정(리더/임원): gsetdesc <text>";
        public override bool IsCheat => false;
        public override void Run(string[] args)
        {
            if (args == null || args.Length < 1) { Console.instance.Print(Help); return; }
            if (!GuildManager.IsInGuild) { Console.instance.Print(L.Get("guild_error_not_in_guild")); return; }
            GuildManager.SetDescription(string.Join(" ", args));
        }
    }
}
