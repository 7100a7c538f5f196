/*
 * A Harmony prefix on Character.Damage that, when a player hits a non-player character, marks that
 * character for 15 seconds and scales every listed damage type of each hit it takes while marked.
 * Per-target state lives in a static dictionary keyed by Unity instance ID, holding expiry time
 * and reduction fraction; each player hit refreshes the entry, and an expired entry is removed
 * only when it is next looked up.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace JaldaRel.SkillTree
{
    /// <summary>
    /// 성기사 패시브: 저항 감소
    /// 플레이어가 적을 공격하면 15초간 해당 적이 받는 피해 증가
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    public static class PaladinResistanceReductionPatch
    {
        private const float DebuffDuration = 15f;

        // 인스턴스 ID → (만료 시간, 저항 감소 비율)
        private static readonly Dictionary<int, ValueTuple<float, float>> _debuffedEnemies = new Dictionary<int, ValueTuple<float, float>>();

        private static void Prefix(Character __instance, ref HitData hit)
        {
            try
            {
                if (__instance is Player) return;

                int instanceId = __instance.GetInstanceID();
                float now = UnityEngine.Time.time;

                // 1. 플레이어의 공격이면 디버프 적용/갱신
                if (hit.GetAttacker() is Player)
                {
                    SkillTreeManager mgr = SkillTreeManager.Instance;
                    int playerLevel = mgr?.GetSkillLevel("Paladin") ?? 0;
                    if (mgr != null && playerLevel > 0)
                    {
                        float resistReduction = Paladin_Config.GetResistanceReduction(playerLevel) / 100f;
                        if (resistReduction > 0f)
                        {
                            // True when there is no entry or the old one has expired, so the log
                            // fires once per fresh application, not on every refresh.
                            bool isNew = !_debuffedEnemies.ContainsKey(instanceId) || now >= _debuffedEnemies[instanceId].Item1;
                            // Each player hit resets the expiry to now plus 15 s and overwrites
                            // the fraction with the current level's value.
                            _debuffedEnemies[instanceId] = new ValueTuple<float, float>(now + DebuffDuration, resistReduction);
                            if (isNew)
                            {
                                Plugin.Log.LogInfo(string.Format("[성기사 패시브] 저항 감소 디버프 적용 - {0} ({1:F0}%, {2}초)", __instance.m_name, resistReduction * 100f, DebuffDuration));
                            }
                        }
                    }
                }

                // 2. 디버프가 유효하면 모든 피해 유형에 배수 적용, 만료되면 제거
                ValueTuple<float, float> debuff;
                // This runs for any attacker, so the player hit that applied the debuff is itself
                // amplified.
                if (_debuffedEnemies.TryGetValue(instanceId, out debuff))
                {
                    if (now < debuff.Item1)
                    {
                        // Example: a config value of 20 gives 0.2, so the multiplier is 1.2 and 50
                        // slash becomes 60.
                        float resistMult = 1f + debuff.Item2;
                        hit.m_damage.m_pierce *= resistMult;
                        hit.m_damage.m_blunt *= resistMult;
                        hit.m_damage.m_slash *= resistMult;
                        hit.m_damage.m_chop *= resistMult;
                        hit.m_damage.m_fire *= resistMult;
                        hit.m_damage.m_frost *= resistMult;
                        hit.m_damage.m_lightning *= resistMult;
                        hit.m_damage.m_poison *= resistMult;
                        hit.m_damage.m_spirit *= resistMult;
                    }
                    else
                    {
                        // A character that is never hit again keeps its entry.
                        _debuffedEnemies.Remove(instanceId);
                    }
                }
            }
            catch (Exception e)
            {
                // The error is logged and swallowed, so the original Damage still runs with
                // whatever values hit holds at that point.
                Plugin.Log.LogError($"[성기사 패시브] Damage 패치 오류: {e.Message}");
            }
        }
    }
}
