namespace JaldaRel.Gui
{
    /// <summary>The list of guilds to join.</summary>
    public class GuildBrowserUI : TitledWindow<GuildBrowserUI>
    {
        protected override string TitleKey => "guild_browser_title";
    }
}
