/*
 * Tracks a Ctrl+F3 toggle for hiding UI during screenshots, sampling input at most once per frame
 * so every read of IsHidden within one frame agrees.
 */
namespace JaldaRel.Gui
{
    internal static class ScreenshotHideState
    {
        private static int s_lastFrame = -1;
        private static bool s_ctrlF3Hidden;

        public static bool IsHidden
        {
            get
            {
                if (s_lastFrame != UnityEngine.Time.frameCount)
                {
                    s_lastFrame = UnityEngine.Time.frameCount;
                    bool ctrl = UnityEngine.Input.GetKey(UnityEngine.KeyCode.LeftControl) ||
                                UnityEngine.Input.GetKey(UnityEngine.KeyCode.RightControl);
                    bool f3 = UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.F3);
                    // Any frame without Ctrl+F3 while Hud.IsUserHidden is false clears the toggle,
                    // so it cannot stay set once the HUD is shown again.
                    if (ctrl && f3)
                        s_ctrlF3Hidden = !s_ctrlF3Hidden;
                    else if (!Hud.IsUserHidden())
                        s_ctrlF3Hidden = false;
                }

                return s_ctrlF3Hidden && Hud.IsUserHidden();
            }
        }
    }
}
