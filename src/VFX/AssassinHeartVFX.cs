/*
 * Plays the assassin skill's six bundle effects and mirrors them to other peers. Each Play method
 * spawns its effect locally through SpawnKind and broadcasts only if that spawn worked. Receivers
 * spawn it again in OnReceive, skipping their own echo and anything more than 90 m from their
 * player. Ready loads the embedded asset bundle on first use, and only once. A failed load makes
 * every Play method return false. Register must have run before broadcasts can be received.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Playables;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace JaldaRel.VFX
{
    // 암살자의 심장 전용 번들 VFX.
    // 번들은 임베드 리소스 "JaldaRel.asset.Resources.assassinheart".
    // 프리팹 6종: Assassin_Vanish·Arrive(발밑 VFX)·Hit1~3(타격자국)·Return.
    internal static class AssassinHeartVFX
    {
        private const string ResourceName = "JaldaRel.asset.Resources.assassinheart";
        private const string VanishName = "Assassin_Vanish";
        private const string ArriveName = "Assassin_Arrive";
        private const string Hit1Name = "Assassin_Hit1";
        private const string Hit2Name = "Assassin_Hit2";
        private const string Hit3Name = "Assassin_Hit3";
        private const string ReturnName = "Assassin_Return";
        internal const string RpcName = "CST_AssassinHeartVFX";
        private const float ReceiveMaxDistance = 90f;
        // RPC kind (0 Vanish 1 Arrive 2 Hit1 3 Hit2 4 Hit3 5 Return), data.x/data.y = flatDir, data.z = targetRadius
        private const int KindVanish = 0;
        private const int KindArrive = 1;
        private const int KindHit1 = 2;
        /// <summary>
        /// Hit2 and Hit3 are KindHit1 + 1 and + 2 (3 and 4), and SpawnKind's switch uses the raw
        /// numbers, so these values must stay in step with it.
        /// </summary>
        private const int KindReturn = 5;
        private static AssetBundle _bundle;
        /// <summary>
        /// Set before loading starts, so a missing resource or a failed bundle is not retried on
        /// later calls.
        /// </summary>
        private static bool _tried;
        /// <summary>
        /// Each stays null when the bundle or that prefab failed to load, and SpawnKind then
        /// refuses only that kind.
        /// </summary>
        private static GameObject _vanish, _arrive, _hit1, _hit2, _hit3, _return;

        // 발밑 VFX: 행위자 위치 + 방송
        internal static bool PlayVanish(Vector3 pos) { if (!SpawnKind(KindVanish, pos, Vector3.zero, 1f)) return false; Broadcast(KindVanish, pos, Vector3.zero, 1f); return true; }
        internal static bool PlayArrive(Vector3 pos) { if (!SpawnKind(KindArrive, pos, Vector3.zero, 1f)) return false; Broadcast(KindArrive, pos, Vector3.zero, 1f); return true; }
        /// stage 1~3: 타격자국 (피격지점 + flatDir 정렬 + targetRadius 정규화).
        internal static bool PlayHit(int stage, Vector3 point, Vector3 dir, float targetRadius)
        {
            // Stage 2 gives 2 + 2 - 1 = 3 (Hit2); a stage of 0 or below clamps to 1 and gives
            // Hit1, and a stage of 7 clamps to 3 and gives 4 (Hit3).
            int kind = KindHit1 + Mathf.Clamp(stage, 1, 3) - 1; // 2,3,4
            float r = Mathf.Clamp(targetRadius, 0.6f, 3.0f);
            // Dropping the vertical part makes the mark turn only about the y axis. A straight up
            // or down dir leaves a zero vector, and the mark then spawns unrotated.
            Vector3 flat = new Vector3(dir.x, 0f, dir.z);
            if (!SpawnKind(kind, point, flat, r)) return false;
            Broadcast(kind, point, flat, r);
            return true;
        }
        /// Return 연출: 위치 재생 + 방송
        internal static bool PlayReturn(Vector3 pos) { if (!SpawnKind(KindReturn, pos, Vector3.zero, 1f)) return false; Broadcast(KindReturn, pos, Vector3.zero, 1f); return true; }

        /// <summary>
        /// Dereferences ZRoutedRpc.instance without a check, so it must run once the RPC router
        /// exists.
        /// </summary>
        internal static void Register()
        {
            ZRoutedRpc.instance.Register<int, Vector3, Vector3>(RpcName, OnReceive);
        }

        private static void Broadcast(int kind, Vector3 pos, Vector3 flatDir, float scale)
        {
            if (ZRoutedRpc.instance == null) return;
            // Direction and radius are packed into one Vector3 as (x, z, scale) to fit the
            // three-value RPC. The target is Everybody, which includes the sender, hence the UID
            // check on receipt.
            try { ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, kind, pos, new Vector3(flatDir.x, flatDir.z, scale)); }
            catch (Exception e) { Plugin.Log.LogWarning($"[암살자의 심장] VFX 방송 실패: {e.Message}"); }
        }

        /// <summary>
        /// Kinds outside 0 to 5 fall to SpawnKind's default case and are dropped.
        /// </summary>
        internal static void OnReceive(long sender, int kind, Vector3 pos, Vector3 data)
        {
            try
            {
                if (sender == ZNet.GetUID()) return; // 본인 연출은 발동시점 로컬 SpawnKind가 처리(이중방지)
                Player local = Player.m_localPlayer;
                if (local == null || !Ready) return;
                // Compared squared: 90 squared is 8100, so a player 100 m away (10000) skips the
                // effect.
                if ((local.transform.position - pos).sqrMagnitude > ReceiveMaxDistance * ReceiveMaxDistance) return;
                // data = (flatDir.x, flatDir.z, targetRadius)
                SpawnKind(kind, pos, new Vector3(data.x, 0f, data.y), data.z);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[암살자의 심장] VFX 수신 실패: {e.Message}"); }
        }

        /// (kind,pos,flatDir,scale) → 번들 프리팹 스폰+자동정리
        private static bool SpawnKind(int kind, Vector3 pos, Vector3 flatDir, float scale)
        {
            if (!Ready) return false;
            GameObject src; float life;
            switch (kind)
            {
                case 0: src = _vanish; life = 1.2f; break;
                case 1: src = _arrive; life = 0.8f; break;
                case 2: src = _hit1; life = 0.9f; break;
                case 3: src = _hit2; life = 1.2f; break;
                case 4: src = _hit3; life = 1.6f; break;
                case 5: src = _return; life = 1.5f; break;
                default: return false;
            }
            if (src == null) return false;
            try
            {
                // Only hit marks are turned and scaled. Vanish, Arrive and Return always spawn
                // upright at their prefab size, whatever flatDir and scale arrive.
                bool isHit = kind >= KindHit1 && kind < KindHit1 + 3;
                Quaternion rot = (isHit && flatDir.sqrMagnitude > 0.0001f) ? Quaternion.LookRotation(flatDir.normalized) : Quaternion.identity;
                GameObject inst = Object.Instantiate(src, pos, rot);
                if (isHit) inst.transform.localScale = Vector3.one * Mathf.Clamp(scale, 0.6f, 3.0f);
                // The instance is left to Unity to remove after the kind's lifetime, e.g. 1.6 s
                // for Hit3.
                Object.Destroy(inst, life);
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[암살자의 심장] VFX 재생 실패: {e.Message}"); return false; }
        }

        private static bool Ready { get { if (!_tried) Load(); return _bundle != null; } }

        private static void Load()
        {
            _tried = true;
            try
            {
                // The embedded bytes are copied to a MemoryStream because
                // AssetBundle.LoadFromMemory takes a byte array.
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    if (stream == null) { Plugin.Log.LogWarning("[암살자의 심장] assassinheart resource not found - fallback to vanilla VFX"); return; }
                    var ms = new MemoryStream(); stream.CopyTo(ms);
                    _bundle = AssetBundle.LoadFromMemory(ms.ToArray());
                }
                if (_bundle == null) { Plugin.Log.LogWarning("[암살자의 심장] assassinheart bundle load failed - fallback to vanilla VFX"); return; }
                _vanish = LoadPrefab(VanishName); _arrive = LoadPrefab(ArriveName);
                _hit1 = LoadPrefab(Hit1Name); _hit2 = LoadPrefab(Hit2Name); _hit3 = LoadPrefab(Hit3Name);
                _return = LoadPrefab(ReturnName);
                // Counted for the log only. A bundle with some prefabs missing still counts as
                // ready, and just those kinds fail.
                int n = (_vanish != null ? 1 : 0) + (_arrive != null ? 1 : 0) + (_hit1 != null ? 1 : 0) + (_hit2 != null ? 1 : 0) + (_hit3 != null ? 1 : 0) + (_return != null ? 1 : 0);
                Plugin.Log.LogInfo($"[암살자의 심장] 번들 로드: 프리팹 {n}개");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[암살자의 심장] bundle load exception: {e.Message} - fallback to vanilla VFX"); _bundle = null; }
        }

        private static GameObject LoadPrefab(string prefabName)
        {
            // The exact name is tried first. The fallback compares each asset path's file name
            // without extension, ignoring case.
            GameObject go = _bundle.LoadAsset<GameObject>(prefabName);
            if (go == null)
            {
                // 대소문자/경로 무시 폴백 (이 번들 내에서만 검색)
                foreach (string name in _bundle.GetAllAssetNames())
                    if (string.Equals(Path.GetFileNameWithoutExtension(name), prefabName, StringComparison.OrdinalIgnoreCase)) { go = _bundle.LoadAsset<GameObject>(name); break; }
            }
            if (go == null) { Plugin.Log.LogWarning($"[암살자의 심장] prefab missing in bundle: {prefabName}"); return null; }
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                foreach (var m in r.sharedMaterials)
                {
                    if (m == null) continue;
                    // One missing or unsupported shader on any renderer rejects the whole prefab,
                    // so that kind will not play on this graphics device.
                    if (m.shader == null || !m.shader.isSupported)
                    {
                        Plugin.Log.LogWarning($"[암살자의 심장] shader {(m.shader != null ? m.shader.name : "(null)")} of {prefabName} unsupported on {SystemInfo.graphicsDeviceType}");
                        return null;
                    }
                }
            return go;
        }
    }
} // namespace JaldaRel.VFX
