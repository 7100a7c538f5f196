using JaldaRel.MMO_System;
using Jotunn.Entities;

namespace JaldaRel.SkillTree
{
    // Disband any guild; the server allows it to an admin only: gforcedisband <guild>
    public class GuildForceDisbandCommand : ConsoleCommand
    {
        public override string Name => "gforcedisband";
        public override string Help => "길드 강제 해산(관리자): gforcedisband <guild>";
        public override bool IsCheat => false;
        public override void Run(string[] args)
        {
            if (args == null || args.Length != 1) { Console.instance.Print(Help); return; }
            GuildManager.ForceDisband(args[0]);
        }
    }
}
