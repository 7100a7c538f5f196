using JaldaRel.Localization;
using JaldaRel.MMO_System;
using Jotunn.Entities;

namespace JaldaRel.SkillTree
{
    // Leave the guild; a leaving leader hands over to an officer or the longest member: gleave
    public class GuildLeaveCommand : ConsoleCommand
    {
        public override string Name => "gleave";
        public override string Help => "길드 탈퇴: gleave";
        public override bool IsCheat => false;
        public override void Run(string[] args)
        {
            if (args != null && args.Length > 0) { Console.instance.Print(Help); return; }
            if (!GuildManager.IsInGuild) { Console.instance.Print(L.Get("guild_error_not_in_guild")); return; }
            GuildManager.Leave();
        }
    }
}
