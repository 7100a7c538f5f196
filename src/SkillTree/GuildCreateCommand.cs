/*
 * Console command gcreate. With exactly one argument it passes the name unchecked to
 * GuildManager.Create, and otherwise it prints Help. It does not require the caller to be in a
 * guild.
 */
using JaldaRel.MMO_System;
using Jotunn.Entities;

namespace JaldaRel.SkillTree
{
    // Create a guild and lead it: gcreate <name>
    public class GuildCreateCommand : ConsoleCommand
    {
        public override string Name => "gcreate";
        public override string Help => "길드 생성(이름: 글자/숫자/_/- 3~24자): gcreate <name>";
        public override bool IsCheat => false;
        public override void Run(string[] args)
        {
            if (args == null || args.Length != 1) { Console.instance.Print(Help); return; }
            GuildManager.Create(args[0]);
        }
    }
}
