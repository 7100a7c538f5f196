/*
 * Redirects EpicMMOSystem's group experience sharing to this mod's party. TryApplyPatch finds
 * Groups.API, Groups.PlayerReference and RPC_DeadMonster by reflection, and adds a transpiler only
 * if all of them are present. The transpiler follows each Groups.API IsLoaded or GroupPlayers call
 * with a fix call. During the kill window reported by EpicMMOKillExpCapture, that fix swaps the
 * result for this mod's party state. The member lookup records whether it ran and how many members
 * it returned until ResetWindowState clears them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace JaldaRel.MMO_System
{
    internal static class EpicMMOGroupsBridge
    {
        /// <summary>
        /// These reflection handles are cached by TryApplyPatch and read later by the fix methods
        /// when the patched code runs.
        /// </summary>
        private static Type _apiType, _playerRefType;
        private static FieldInfo _peerIdField, _nameField;
        private static MethodInfo _fixGroupPlayersClosed;

        internal static bool BridgeActive { get; private set; }

        public static void TryApplyPatch()
        {
            // Once active, further calls do nothing; a failed attempt leaves it false, so a later
            // call can try again.
            if (BridgeActive) return;
            if (!EpicMMOReflectionHelper.IsAvailable) return;

            try
            {
                _apiType = Type.GetType("Groups.API, EpicMMOSystem");
                _playerRefType = Type.GetType("Groups.PlayerReference, EpicMMOSystem");
                var isLoadedM = _apiType?.GetMethod("IsLoaded", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                var groupPlayersM = _apiType?.GetMethod("GroupPlayers", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                _peerIdField = _playerRefType?.GetField("peerId", BindingFlags.Public | BindingFlags.Instance);
                _nameField = _playerRefType?.GetField("name", BindingFlags.Public | BindingFlags.Instance);
                var targetMethod = Type.GetType("EpicMMOSystem.MonsterDeath_Path, EpicMMOSystem")
                    ?.GetMethod("RPC_DeadMonster", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(long), typeof(ZPackage) }, null);

                // If any piece is missing, nothing is patched and BridgeActive stays false.
                if (isLoadedM == null || groupPlayersM == null || _peerIdField == null || _nameField == null || targetMethod == null)
                {
                    Plugin.Log?.LogWarning("[Party] EpicMMOGroupsBridge: EpicMMO의 Groups.API(IsLoaded/GroupPlayers/PlayerReference)/RPC_DeadMonster를 못 찾음 - EpicMMO 그룹 경험치 연동 비활성, 자체 폴백 분배를 사용합니다 (다른 기능엔 영향 없음)");
                    return;
                }

                // Closing FixGroupPlayers over PlayerReference makes the inserted call take and
                // return a List of that exact type, matching the stack the original call leaves.
                _fixGroupPlayersClosed = typeof(EpicMMOGroupsBridge).GetMethod(nameof(FixGroupPlayers), BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(_playerRefType);
                var harmony = new Harmony("jaldarel.epicmmo.groupsbridge");
                harmony.Patch(targetMethod,
                    transpiler: new HarmonyMethod(typeof(EpicMMOGroupsBridge).GetMethod(nameof(Transpile_DeadMonster), BindingFlags.NonPublic | BindingFlags.Static)));
                BridgeActive = true;
            }
            catch (Exception ex)
            {
                BridgeActive = false;
                Plugin.Log?.LogWarning("[Party] EpicMMOGroupsBridge 패치 실패 (무시됨, 자체 폴백 분배 사용): " + ex.Message);
            }
        }

        private static IEnumerable<CodeInstruction> Transpile_DeadMonster(IEnumerable<CodeInstruction> instructions)
        {
            foreach (var instr in instructions)
            {
                MethodInfo fix = null;
                // Only Groups.API calls named IsLoaded or GroupPlayers are followed by a fix. Every
                // instruction, with its labels, is passed through unchanged.
                if ((instr.opcode == OpCodes.Call || instr.opcode == OpCodes.Callvirt) && instr.operand is MethodInfo calledMethod && calledMethod.DeclaringType == _apiType)
                {
                    if (calledMethod.Name == "IsLoaded")
                        fix = typeof(EpicMMOGroupsBridge).GetMethod(nameof(FixIsLoaded), BindingFlags.NonPublic | BindingFlags.Static);
                    else if (calledMethod.Name == "GroupPlayers")
                        fix = _fixGroupPlayersClosed;
                }
                yield return instr;
                // The fix takes the original call's result from the stack and leaves its own.
                if (fix != null) yield return new CodeInstruction(OpCodes.Call, fix);
            }
        }

        /// <summary>
        /// Outside the kill window the original value passes through. Inside it, EpicMMO sees
        /// groups as loaded exactly when this mod's party is joined.
        /// </summary>
        private static bool FixIsLoaded(bool original)
        {
            if (!EpicMMOKillExpCapture.InDeadMonsterWindow) return original;
            return PartyManager.IsInParty;
        }

        private static List<T> FixGroupPlayers<T>(List<T> original) where T : struct
        {
            if (!EpicMMOKillExpCapture.InDeadMonsterWindow) return original;
            var members = ResolveMembersForKill();
            var result = new List<T>();
            foreach (var member in members)
            {
                // The struct is boxed first so FieldInfo.SetValue changes that one boxed copy,
                // which is then unboxed into the list.
                object boxed = default(T);
                _peerIdField.SetValue(boxed, member.Key);
                _nameField.SetValue(boxed, member.Value);
                result.Add((T)boxed);
            }
            return result;
        }

        /// <summary>현재 킬 창에서 EpicMMO에 넘길 그룹 멤버(자신 제외).</summary>
        private static List<KeyValuePair<long, string>> ResolveMembersForKill()
        {
            var others = PartyManager.GetOtherMembers();
            GroupPlayersCalled = true;
            LastMemberCount = others.Count;
            Plugin.Log?.LogInfo($"[Party][XP] EpicMMO 그룹 경험치 대상: {others.Count}명");
            return others;
        }

        internal static bool GroupPlayersCalled { get; private set; }
        internal static int LastMemberCount { get; private set; }

        /// <summary>
        /// Clears the call flag and member count before the next kill window.
        /// </summary>
        internal static void ResetWindowState() { GroupPlayersCalled = false; LastMemberCount = 0; }
    }
}
