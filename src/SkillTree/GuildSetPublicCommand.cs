/*
 * Console command gsetpublic. After the argument count and in-guild checks, it lowercases the mode
 * so that ON or Off also work, and prints Help for anything other than on or off. It then passes
 * on as true and off as false to GuildManager.SetPublic.
 */
using System.Collections.Generic;
using JaldaRel.Localization;
using JaldaRel.MMO_System;
using Jotunn.Entities;

namespace JaldaRel.SkillTree
{
    // List the guild for anyone to find, or not: gsetpublic <on|off>
    public class GuildSetPublicCommand : ConsoleCommand
    {
        public override string Name => "gsetpublic";
        public override string Help => "길드 공개 여부 설정(리더/임원): gsetpublic <on|off>";
        public override bool IsCheat => false;
        /// <summary>
        /// These two words are offered to the console as completion options for the argument.
        /// </summary>
        public override List<string> CommandOptionList() => new List<string> { "on", "off" };
        public override void Run(string[] args)
        {
            if (args == null || args.Length != 1) { Console.instance.Print(Help); return; }
            if (!GuildManager.IsInGuild) { Console.instance.Print(L.Get("guild_error_not_in_guild")); return; }
            string mode = args[0].ToLowerInvariant();
            if (mode != "on" && mode != "off") { Console.instance.Print(Help); return; }
            GuildManager.SetPublic(mode == "on");
        }
    }
}
