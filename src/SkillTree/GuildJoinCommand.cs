using JaldaRel.MMO_System;
using Jotunn.Entities;

namespace JaldaRel.SkillTree
{
    // Join a guild that invited you or that is open: gjoin <guild>
    public class GuildJoinCommand : ConsoleCommand
    {
        public override string Name => "gjoin";
        public override string Help => "길드 가입(초대받은 길드, 또는 자동 승인인 공개 길드): gjoin <guild>";
        public override bool IsCheat => false;
        public override void Run(string[] args)
        {
            if (args == null || args.Length != 1) { Console.instance.Print(Help); return; }
            GuildManager.Join(args[0]);
        }
    }
}
