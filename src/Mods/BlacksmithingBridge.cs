using System;
using BepInEx.Bootstrap;

namespace JaldaRel.Mods
{
    /// <summary>
    /// Tells whether Blacksmithing Expanded (BSE) is loaded. The BSE_Gates patches keep BSE's values
    /// only while it is; otherwise they restore the vanilla ones.
    /// </summary>
    internal static class BlacksmithingBridge
    {
        internal const string PluginGuid = "org.bepinex.plugins.blacksmithingexpanded";

        private static bool s_initialized;
        private static bool s_loaded;

        /// <summary>
        /// Runs on every FejdStartup.Awake; only the first call looks the plug-in up, since the
        /// Chainloader has loaded every plug-in by then.
        /// </summary>
        internal static void Initialize()
        {
            if (s_initialized) return;
            s_initialized = true;
            try
            {
                s_loaded = Chainloader.PluginInfos.ContainsKey(PluginGuid);
            }
            catch (Exception e)
            {
                s_loaded = false;
                Plugin.Log.LogWarning($"[BSE] 플러그인 조회 실패 - 바닐라 값을 유지: {e.Message}");
                return;
            }
            Plugin.Log.LogInfo(s_loaded
                ? "[BSE] Blacksmithing Expanded 감지: 아이템/제련소 값을 그대로 사용"
                : "[BSE] Blacksmithing Expanded 없음: 바닐라 아이템/제련소 값 사용");
        }

        /// <summary>True only when BSE is loaded. A call before Initialize looks it up first.</summary>
        internal static bool CanUse()
        {
            if (!s_initialized) Initialize();
            return s_loaded;
        }
    }
}
