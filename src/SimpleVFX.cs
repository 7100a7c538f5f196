/*
 * Hooks ZNetScene.Awake with a Harmony postfix. Each time it runs, it initializes SimpleVFX,
 * registers a fixed set of the game's own effect prefab names as custom effects, and adds the
 * custom prefabs to the scene. It then, if routed RPC exists, binds every skill effect and skill
 * action RPC name to its receiving handler. Each binding has its own try, while an exception
 * outside those blocks is logged once and ends the whole postfix. VFXFollowBehaviour keeps an
 * object at a fixed offset from a target and removes it when the target is gone.
 */
using BepInEx;
using HarmonyLib;
using System;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Configs;
using Jotunn.Entities;
using JaldaRel.Audio;
using JaldaRel.VFX;
using JaldaRel.SkillTree;

namespace JaldaRel
{
    /// <summary>
    /// Harmony calls Postfix only after the original ZNetScene.Awake has returned.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class SimpleVFX_ZNetScene_Awake_Patch
    {
        static void Postfix(ZNetScene __instance)
        {
            try
            {
                // Initialize runs before any registration, so every call below works on an
                // initialized SimpleVFX.
                SimpleVFX.Initialize();

                // These calls have no try of their own, so an exception in any of them jumps to
                // the outer catch and skips all later prefab and RPC registration.
                SimpleVFX.RegisterValheimVFXAsCustom("vfx_Potion_health_medium");
                SimpleVFX.RegisterValheimVFXAsCustom("vfx_GoblinShield");
                SimpleVFX.RegisterValheimVFXAsCustom("fx_shield_start");
                SimpleVFX.RegisterValheimVFXAsCustom("fx_Lightning");
                SimpleVFX.RegisterValheimVFXAsCustom("fx_chainlightning_hit");
                SimpleVFX.RegisterValheimVFXAsCustom("fx_batteringram_fire");
                SimpleVFX.RegisterValheimVFXAsCustom("fallenvalkyrie_spit_projectile");
                SimpleVFX.RegisterValheimVFXAsCustom("sfx_dverger_heal_start");
                SimpleVFX.RegisterValheimVFXAsCustom("sfx_dverger_heal_finish");

                // 1) 커스텀 Prefab들은 "등록"만 수행 (여기서는 Spawn 하지 않음)
                JaldaRel.Prefab.PrefabRegistry.RegisterToZNetScene();

                // 2) ★★★ RPC는 클라/서버 모두 Register 해야 한다 ★★★
                if (ZRoutedRpc.instance != null)
                {
                    // The generic arguments fix the payload. A sender must use the same name with
                    // string, Vector3, float in that order, or this handler will not match.
                    // Duplicate registration is swallowed here, so each later line still runs.
                    try { ZRoutedRpc.instance.Register<string, Vector3, float>("CaptainVFX_PlayCustom", SimpleVFX.OnReceiveCustomVFX); }
                    catch { }   // 이미 등록돼 있으면 ZRoute에서 예외 → 무시

                    try { ZRoutedRpc.instance.Register<string, long, float>("CaptainVFX_PlayOnPlayer", SimpleVFX.OnReceivePlayOnPlayer); }
                    catch { }
        
                    try { ZRoutedRpc.instance.Register<int, Vector3, float>("CaptainVFX_RogueFog", RogueFogVFX.OnReceive); }
                    catch { }
        
                    // This handler receives a ZDOID rather than a position, so it is told which
                    // networked object to act on.
                    try { ZRoutedRpc.instance.Register<int, ZDOID>("CaptainVFX_Whirlwind", WhirlwindVFX.OnReceive); }
                    catch { }

                    try { ZRoutedRpc.instance.Register<int, Vector3, Vector3>("CST_WhirlwindFx", WhirlwindSlashVFX.OnReceive); }
                    catch { }

                    try { ZRoutedRpc.instance.Register<Vector3, Vector3, Vector3>("CST_SpearFrostFx", SpearFrostVFX.OnReceive); }
                    catch { }

                    // Sword_Skill handles this RPC, so the same routed table carries gameplay
                    // actions as well as visuals.
                    try { ZRoutedRpc.instance.Register<Vector3, float>("CST_WhirlwindPull", Sword_Skill.OnReceivePull); }
                    catch { }

                    try { ZRoutedRpc.instance.Register<Vector3, Vector3, Vector3>("CaptainVFX_SpearRush", SpearRushVFX.OnReceive); }
                    catch { }
                        
                    try { ZRoutedRpc.instance.Register<int, Vector3, Vector3>("CaptainVFX_ShieldCharge", ShieldChargeVFX.OnReceive); }
                    catch { }

                    // ★ 신규: FuryHammerVFX 등록
                    try { ZRoutedRpc.instance.Register<int, Vector3, Vector3>("CST_FuryHammerVFX", FuryHammerVFX.OnReceive); }
                    catch { }              

                    // Several RPCs share the int, Vector3, Vector3 shape. Only the name string
                    // tells them apart, so two different handlers must never reuse a name.
                    try { ZRoutedRpc.instance.Register<int, Vector3, Vector3>("CaptainVFX_ReturnFx", ReturnFxVFX.OnReceive); } catch { }

                    try { ZRoutedRpc.instance.Register<Vector3, Vector3, Vector3>("CaptainVFX_RushSlash", RushSlashVFX.OnReceive); } catch { }

                    try { ZRoutedRpc.instance.Register<int, Vector3, float>("CaptainVFX_ExplosiveArrow", ExplosiveArrowVFX.OnReceive); } catch { }
                    try { ZRoutedRpc.instance.Register<int, Vector3, float>("CaptainVFX_KnifeStack", KnifeStackVFX.OnReceive); } catch { }
                    
                    // ★ Phase 4: 신규 스킬 VFX 등록
                    // 탱커 포효 외치기 (땅딱쇠 보호막)
                    try { ZRoutedRpc.instance.Register<int, Vector3, Vector3>("CaptainVFX_TankerCry", TankerCryVFX.OnReceive); } catch { }
                    
                    // 스태프 부채꼴 광범위 발사
                    try { ZRoutedRpc.instance.Register<int, Vector3, float>("CaptainVFX_StaffFanCast", StaffFanCastVFX.OnReceive); } catch { }

                    // ★ 힐러 확장 VFX (3종)
                    try { ZRoutedRpc.instance.Register<int, Vector3, Vector3>("CaptainVFX_ArrowRain", ArrowRainVFX.OnReceive); } catch { }
                    try { ZRoutedRpc.instance.Register<int, Vector3, Vector3>("CaptainVFX_FireRain", FireRainVFX.OnReceive); } catch { }
                    try { ZRoutedRpc.instance.Register<int, Vector3, Vector3>("CaptainVFX_StaffHeal", StaffHealVFX.OnReceive); } catch { }

                    // ★ 버프/힐 연주 스킬 3종 (생산자 영구 버프/탑건/지휘자의 힘)
                    try { ProducerBuffVFX.Register(); } catch { }

                    // ★ 추가: 검 스킬 '충격파 참격 강타' VFX
                    try { ShockwaveSlamAudio.Register(); } catch { }
                    // These Register methods hide their RPC names and types. They are still only
                    // reached when ZRoutedRpc.instance is non-null.
                    try { ShockwaveSlamVFX.Register(); } catch { }
                    
                    // ★ 신규: 성기사 '심판' VFX + 사운드
                    try { PaladinJudgmentAudio.Register(); } catch { }
                    // Audio is registered before the effect for each skill here. The separate try
                    // blocks mean a failing audio registration does not block its effect.
                    try { PaladinJudgmentFx.Register(); } catch { }

                    // ★ 신규: 성기사 '성스러운 방패' (적 약화 지진 + 플레이어 아군 감지용 보라 링)
                    try { JaldaRel.SkillTree.PaladinGuardZone.Register(); } catch { }

                    // ★ 신규: 광전사 '전설의 전조' (붉은 snake 표시)
                    try { BerserkerFx.Register(); } catch { }

                    // ★ 신규: 탱커 '가디언의 의지' (방어막 + 금강체 익스플로전)
                    try { TankerGuardVFX.Register(); } catch { }

                    // ★ 신규: 암살자 '심장 파괴' (hjall 표식 + 마침 전투 태세)
                    try { AssassinHeartVFX.Register(); } catch { }

                    // ★ 신규: 투척투 '강림하는 폭풍의 검' (지상 3연타)
                    try { StormStrikeVFX.Register(); } catch { }

                    // ★ 신규: 성기사 '욕망 정의' 귀환 + 힐
                    try { PaladinHealFx.Register(); } catch { }

                    // MMO Phase 1: 파티 시너지 VFX + RPC
                    try { PartySynergyVFX.Register(); MMO_System.PartySynergy.Register(); } catch { }
                    
                    // The three fan-cast RPCs share a long argument. Summon2 adds an int, so it
                    // needs its own name and cannot reuse Summon.
                    try { ZRoutedRpc.instance.Register<long>("CaptainFanCast_Summon", SkillEffect.OnReceiveFanCastSummon); }
                    catch { }
                    
                    // ★ 추가: 4도끼 난사 개별 생성 펄스 RPC
                    try { ZRoutedRpc.instance.Register<long, int>("CaptainFanCast_Summon2", SkillEffect.OnReceiveFanCastSummon2); }
                    catch { }
                    
                    try { ZRoutedRpc.instance.Register<long>("CaptainFanCast_Cancel", SkillEffect.OnReceiveFanCastCancel); }
                    catch { }
                }
            }
            catch (Exception e)
            {
                // Only the message is logged, not the stack trace. If Plugin.Log is null, the
                // failure passes silently.
                Plugin.Log?.LogError($"[SimpleVFX] ZNetScene 패치 실패: {e.Message}");
            }
        }
    }
    
    // (선택) 오브젝트를 플레이어/몹에 붙여 따라다니게 하는 간단한 컴포넌트
    public class VFXFollowBehaviour : MonoBehaviour
    {
        /// <summary>
        /// This is the object to track. Unity's overloaded null check also treats a destroyed
        /// target as null.
        /// </summary>
        public Transform Target;
        /// <summary>
        /// The offset is added in world space, so it does not turn with the target's rotation.
        /// </summary>
        public Vector3 Offset;

        /// <summary>
        /// Update runs once per frame. The position is copied rather than parented, so the follower
        /// keeps its own rotation and scale.
        /// </summary>
        void Update()
        {
            if (Target == null)
            {
                // Destroying the follower's own GameObject once the target is gone stops it from
                // being left behind, frozen at its last position.
                Destroy(gameObject);
                return;
            }
            transform.position = Target.position + Offset;
        }
    }
}
