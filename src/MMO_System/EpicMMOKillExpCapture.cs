using System;
using System.Reflection;
using HarmonyLib;

namespace JaldaRel.MMO_System
{
    /// <summary>
    /// Opens the kill window while EpicMMO's RPC_DeadMonster shares out a monster's experience, so
    /// that EpicMMOGroupsBridge answers EpicMMO's group questions with this mod's party only then.
    /// Applied by PatchAll only when EpicMMOSystem is loaded.
    /// </summary>
    [HarmonyPatch]
    internal static class EpicMMOKillExpCapture
    {
        private const string TargetType = "EpicMMOSystem.MonsterDeath_Path, " + EpicMMOReflectionHelper.AssemblyName;

        internal static bool InDeadMonsterWindow { get; private set; }

        private static bool Prepare() => TargetMethod() != null;

        private static MethodBase TargetMethod()
        {
            if (!EpicMMOReflectionHelper.IsAvailable) return null;
            return Type.GetType(TargetType)?.GetMethod("RPC_DeadMonster", BindingFlags.Public | BindingFlags.Static,
                null, new[] { typeof(long), typeof(ZPackage) }, null);
        }

        private static void Prefix()
        {
            EpicMMOGroupsBridge.ResetWindowState();
            InDeadMonsterWindow = true;
        }

        // A finalizer, so the window closes even when EpicMMO's handler throws; the exception is
        // left as it was.
        private static Exception Finalizer(Exception __exception)
        {
            InDeadMonsterWindow = false;
            if (PartyManager.IsInParty && !EpicMMOGroupsBridge.BridgeActive)
            {
                // Without the bridge, EpicMMO shares the kill's experience by its own groups only.
                Plugin.Log.LogWarning($"[Party][XP] EpicMMO 그룹 경험치 연동 없음 - 파티원 {PartyManager.GetOtherMembers().Count}명에게 나눠지지 않았습니다");
            }
            else if (EpicMMOGroupsBridge.GroupPlayersCalled)
            {
                Plugin.Log.LogDebug($"[Party][XP] 킬 경험치를 파티원 {EpicMMOGroupsBridge.LastMemberCount}명과 나눔");
            }
            EpicMMOGroupsBridge.ResetWindowState();
            return __exception;
        }
    }
}
