namespace JaldaRel.Gui
{
    /// <summary>
    /// The quest window's theme hook, all of the window that this version holds: when ThemeStale
    /// is set, the window's next show re-reads UITheme.GetQuestBgSprite() and the palette, then
    /// clears the flag.
    /// </summary>
    internal static class QuestPanelUI
    {
        internal static bool ThemeStale { get; set; } = true;

        /// <summary>Marks the cached themed sprite and palette stale (the UI theme changed).</summary>
        internal static void InvalidateTheme()
        {
            ThemeStale = true;
        }
    }
}
