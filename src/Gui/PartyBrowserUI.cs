namespace JaldaRel.Gui
{
    /// <summary>The list of parties to join.</summary>
    public class PartyBrowserUI : TitledWindow<PartyBrowserUI>
    {
        protected override string TitleKey => "party_browser_title";
    }
}
