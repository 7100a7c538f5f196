using JaldaRel.Localization;
using JaldaRel.MMO_System;
using JaldaRel.SkillTree;

namespace JaldaRel.Gui
{
    /// <summary>The window of the player's own guild: its header and members as ginfo prints them.</summary>
    public class GuildInfoUI : TitledWindow<GuildInfoUI>
    {
        protected override string TitleKey => "guild_info_title";

        protected override void OnShown()
        {
            GuildManager.OnGuildChanged += Refresh;
            Refresh();
        }

        protected override void OnClosed()
        {
            GuildManager.OnGuildChanged -= Refresh;
        }

        private void Refresh()
        {
            ClearRows();
            if (!GuildManager.IsInGuild)
            {
                AddRow(L.Get("guild_error_not_in_guild"));
                return;
            }
            var roster = GuildManager.GetRosterSnapshot();
            AddRow(GuildInfoCommand.Header(roster.Count));
            if (GuildManager.MyGuildDescription.Length > 0) AddRow(L.Get("guild_description_set", GuildManager.MyGuildDescription));
            foreach (var m in roster) AddRow(GuildInfoCommand.MemberLine(m, true));
        }
    }
}
