using System;
using System.Reflection;
using HarmonyLib;

namespace JaldaRel.MMO_System
{
    /// <summary>The local player's level from EpicMMOSystem, looked up by reflection.</summary>
    public static class CaptainMMOBridge
    {
        // EpicMMOSystem's level keeper and its static level getter.
        private const string LevelSystemType = "EpicMMOSystem.LevelSystem";
        private const string GetLevelMethod = "GetLevel";

        private static MethodInfo s_getLevel;
        private static bool s_looked;

        /// <summary>The local EpicMMO level; 0 (unknown, not shown) when EpicMMOSystem is not loaded.</summary>
        public static int GetLevel()
        {
            if (!s_looked)
            {
                s_looked = true;
                s_getLevel = AccessTools.TypeByName(LevelSystemType)?.GetMethod(GetLevelMethod, BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
            }
            try
            {
                return s_getLevel != null ? Convert.ToInt32(s_getLevel.Invoke(null, null)) : 0;
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug($"[CaptainMMOBridge] 레벨 조회 실패: {e.Message}");
                return 0;
            }
        }
    }
}
