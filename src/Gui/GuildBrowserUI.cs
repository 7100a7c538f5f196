using System.Collections.Generic;
using JaldaRel.Localization;
using JaldaRel.MMO_System;
using JaldaRel.SkillTree;
using UnityEngine;

namespace JaldaRel.Gui
{
    /// <summary>
    /// The list of guilds to join: the public guilds as the server lists them, each with a Join
    /// button that asks as gjoin does. It closes once the player is in a guild.
    /// </summary>
    public class GuildBrowserUI : TitledWindow<GuildBrowserUI>
    {
        protected override string TitleKey => "guild_browser_title";

        protected override void OnShown()
        {
            GuildManager.OnGuildChanged += CloseOnceInGuild;
            GuildManager.OnPublicGuildsReceived += Refresh;
            GuildManager.RequestPublicGuilds();
        }

        protected override void OnClosed()
        {
            GuildManager.OnGuildChanged -= CloseOnceInGuild;
            GuildManager.OnPublicGuildsReceived -= Refresh;
        }

        private static void CloseOnceInGuild()
        {
            if (GuildManager.IsInGuild) Close();
        }

        private void Refresh(List<GuildManager.PublicGuildEntry> guilds)
        {
            ClearRows();
            if (guilds.Count == 0) AddRow(L.Get("guild_browser_empty"));
            foreach (GuildManager.PublicGuildEntry g in guilds)
            {
                string open = g.OpenJoin ? L.Get("guild_open_join_on") : L.Get("guild_open_join_off");
                RectTransform row = AddRow($"{g.Name}  ({g.MemberCount}/{SkillTreeConfig.GuildMaxMembersValue})  {open}");
                string name = g.Name;
                GuildFancyButton.Create(row, "Btn_Join_" + name, L.Get("guild_join"), new Vector2(-60, 0), new Vector2(110, 30),
                    new Color(0.15f, 0.45f, 0.15f), this, () => GuildManager.Join(name), 15, new Vector2(1f, 0.5f));
            }
        }
    }
}
