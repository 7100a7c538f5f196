namespace AnimationSpeedManager
{
    /// <summary>
    /// Attack-speed warnings. This version of the plug-in raises none, so a death has no warning
    /// state to clear.
    /// </summary>
    public static class AttackSpeedHandler_Game_Awake_Patch
    {
        public static void ClearAttackSpeedWarningState(Player p)
        {
        }
    }
}
