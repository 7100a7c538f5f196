/*
 * Replaces the fixed 30-second wait inside every loaded ServerSync copy's waitForQueue routine
 * with a configurable value. Apply stores the config entry, scans every loaded assembly for types
 * whose name contains "waitForQueue", and patches each MoveNext whose unpatched IL holds the
 * timeout pattern. The transpiler swaps that constant for a call to GetTimeout, so later config
 * changes take effect without repatching. A coroutine then re-reads each patched method's IL three
 * seconds later and logs how many carry the change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace JaldaRel.SkillTree
{
    /// <summary>
    /// ServerSync의 waitForQueue에 하드코딩된 30초 대기를 설정값으로 바꾼다.
    /// 로드된 모든 어셈블리의 ServerSync 사본에 적용됨
    /// </summary>
    public static class ServerSyncTimeoutPatch
    {
        /// <summary>
        /// Matched as an exact float literal in the IL and also used as the fallback value.
        /// </summary>
        private const float OriginalTimeout = 30f;
        private static ConfigEntry<float> _timeout;

        public static float GetTimeout()
        {
            // Falls back to 30 when Apply has not run yet, so patched code never reads a null
            // entry.
            return _timeout != null ? _timeout.Value : OriginalTimeout;
        }

        internal static void Apply(ConfigEntry<float> timeoutEntry)
        {
            // Stored before patching so GetTimeout already returns the config value the first time
            // a patched MoveNext runs.
            _timeout = timeoutEntry;

            try
            {
                var harmony = new Harmony("JaldaRel.ServerSyncTimeout");
                // Priority.Last makes this transpiler run after other transpilers on the same
                // method, so it sees their output.
                var transpiler = new HarmonyMethod(typeof(ServerSyncTimeoutPatch), nameof(Transpiler))
                {
                    priority = Priority.Last
                };

                var patched = new List<MethodBase>();
                int count = 0;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    foreach (var type in GetTypesSafe(asm))
                    {
                        if (!type.Name.Contains("waitForQueue"))
                            continue;

                        var moveNext = AccessTools.DeclaredMethod(type, "MoveNext");
                        // Requiring the pattern in the unpatched IL skips types that only happen
                        // to share the name.
                        if (moveNext == null || !ContainsTimeoutConstant(moveNext))
                            continue;

                        // Each method gets its own try block, so one failing assembly does not
                        // stop the rest of the scan.
                        try
                        {
                            harmony.Patch(moveNext, transpiler: transpiler);
                            count++;
                            patched.Add(moveNext);
                        }
                        catch (Exception ex)
                        {
                            Plugin.Log.LogWarning($"[ServerSyncTimeout] {asm.GetName().Name} 패치 실패: {ex.Message}");
                        }
                    }
                }

                Plugin.Log.LogInfo($"[ServerSyncTimeout] ServerSync 사본 {count}개 패치 ({OriginalTimeout}초 → {GetTimeout()}초)");

                // 타이밍 이슈 진단: 로드 완료 후 모든 패치가 유효한지 지연 검증
                Plugin.Instance?.StartCoroutine(VerifyDelayed(patched));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[ServerSyncTimeout] 적용 실패: {ex.Message}");
            }
        }

        private static IEnumerator VerifyDelayed(List<MethodBase> methods)
        {
            // Uses scaled Unity time, so the delay stretches if the time scale is lowered.
            yield return new WaitForSeconds(3f);

            int valid = 0;
            var missed = new List<string>();

            foreach (var method in methods)
            {
                try
                {
                    var current = PatchProcessor.GetCurrentInstructions(method);

                    // 패치가 유효한지: GetTimeout() 호출이 포함되어 있으면 유효
                    var hasPatch = current.Any(c =>
                        c.opcode == OpCodes.Call &&
                        c.operand is MethodInfo m &&
                        m.Name == "GetTimeout");

                    // A method counts as valid if it calls GetTimeout or no longer holds the
                    // get_time-then-30 pair, so it is missed only while the original constant
                    // still follows get_time.
                    if (hasPatch || FindTimeoutIndex(current) < 0)
                    {
                        valid++;
                    }
                    else
                    {
                        missed.Add(method.DeclaringType?.Assembly.GetName().Name ?? "?");
                    }
                }
                catch
                {
                    missed.Add((method.DeclaringType?.Assembly.GetName().Name ?? "?") + "(IL 오류)");
                }
            }

            // Distinct only shortens the name list; the count still includes duplicates.
            string missStr = missed.Count > 0 ? $" 미적용 {missed.Count}: {string.Join(", ", missed.Distinct())}" : "";
            Plugin.Log.LogInfo($"[ServerSyncTimeout] 검증: 유효 {valid} / 전체 {methods.Count}{missStr}");
        }

        private static IEnumerable<Type> GetTypesSafe(Assembly asm)
        {
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types; }
            catch { return Enumerable.Empty<Type>(); }
            return types.Where(t => t != null);
        }

        private static bool ContainsTimeoutConstant(MethodBase method)
        {
            try
            {
                // Reads the unpatched IL, so a method is detected even if another patch already
                // changed it.
                var original = PatchProcessor.GetOriginalInstructions(method);
                return FindTimeoutIndex(original) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// IL 패턴: Call Time.get_time() → Ldc.R4 30
        /// 이미 패치된 경우(GetTimeout() 호출)는 제외한다.
        /// </summary>
        private static int FindTimeoutIndex(IList<CodeInstruction> codes)
        {
            // Starts at 1 because each candidate needs the instruction before it. For "call
            // Time.get_time; ldc.r4 30" at positions 4 and 5, it returns 5.
            for (int i = 1; i < codes.Count; i++)
            {
                bool isOriginalCheck =
                    codes[i].opcode == OpCodes.Ldc_R4 &&
                    codes[i].operand is float f &&
                    f == OriginalTimeout &&
                    codes[i - 1].opcode == OpCodes.Call &&
                    codes[i - 1].operand is MethodInfo get_time &&
                    get_time.Name == "get_time" &&
                    get_time.DeclaringType == typeof(Time);

                if (isOriginalCheck)
                    return i;
            }
            return -1;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var codes = instructions.ToList();
            int index = FindTimeoutIndex(codes);
            // When the pattern is absent the list goes back unchanged.
            if (index < 0)
                return codes;

            // A parameterless static call that returns a float pushes one float, just as ldc.r4
            // did, so the stack stays the same. Only the first match is replaced.
            codes[index] = new CodeInstruction(OpCodes.Call,
                AccessTools.Method(typeof(ServerSyncTimeoutPatch), nameof(GetTimeout)));
            return codes;
        }
    }
}
