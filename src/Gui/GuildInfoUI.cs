namespace JaldaRel.Gui
{
    /// <summary>The window of the player's own guild.</summary>
    public class GuildInfoUI : TitledWindow<GuildInfoUI>
    {
        protected override string TitleKey => "guild_info_title";
    }
}
