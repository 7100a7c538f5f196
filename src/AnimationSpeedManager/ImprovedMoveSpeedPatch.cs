namespace AnimationSpeedManager
{
    /// <summary>
    /// Move-speed warnings. This version of the plug-in raises none, so a death has no warning
    /// state to clear.
    /// </summary>
    public static class ImprovedMoveSpeedPatch
    {
        public static void ClearWarningState(Player p)
        {
        }
    }
}
