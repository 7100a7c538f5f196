using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace JaldaRel
{
    /// <summary>
    /// Plays game prefabs as short-lived effects, locally and over the routed RPCs
    /// <c>CaptainVFX_PlayCustom</c> and <c>CaptainVFX_PlayOnPlayer</c> (registered in SimpleVFX.cs).
    /// Prefab lookups are cached per ZNetScene; a lookup that misses the cache is timed into
    /// ScanCount and ScanTicks.
    /// </summary>
    public static class SimpleVFX
    {
        internal const string RpcPlayCustom = "CaptainVFX_PlayCustom";
        internal const string RpcPlayOnPlayer = "CaptainVFX_PlayOnPlayer";

        private const float DefaultLifetime = 5f;

        private static readonly Dictionary<string, GameObject> Cache = new Dictionary<string, GameObject>();
        private static readonly List<string> CustomNames = new List<string>();
        private static readonly HashSet<string> MissingWarned = new HashSet<string>();
        private static ZNetScene _cacheScene;

        /// <summary>Number of prefab lookups that missed the cache.</summary>
        public static int ScanCount { get; private set; }

        /// <summary>Time spent in those lookups, in Stopwatch ticks.</summary>
        public static long ScanTicks { get; private set; }

        /// <summary>Number of effect RPCs received.</summary>
        public static int RpcRecvCount { get; private set; }

        /// <summary>Names passed to RegisterValheimVFXAsCustom, in order, without repeats.</summary>
        internal static IReadOnlyList<string> CustomPrefabNames => CustomNames;

        /// <summary>
        /// Runs on every ZNetScene.Awake. Drops the prefab cache of an earlier scene, registers the
        /// VFXManager RPC and resolves the custom names again. Never throws.
        /// </summary>
        public static void Initialize()
        {
            try
            {
                SyncCacheToScene(ZNetScene.instance);
                JaldaRel.VFX.VFXManager.RegisterRpc();
                foreach (string name in CustomNames)
                {
                    GetPrefab(name);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[SimpleVFX] 초기화 실패: {ex.Message}");
            }
        }

        /// <summary>
        /// Keeps a game prefab name on the custom list and resolves it now when the scene is up.
        /// Repeats are ignored.
        /// </summary>
        public static void RegisterValheimVFXAsCustom(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
            {
                return;
            }
            if (!CustomNames.Contains(prefabName))
            {
                CustomNames.Add(prefabName);
            }
            if (ZNetScene.instance != null && GetPrefab(prefabName) == null && MissingWarned.Add(prefabName))
            {
                Plugin.Log?.LogWarning($"[SimpleVFX] 게임 프리팹을 찾지 못함: {prefabName}");
            }
        }

        /// <summary>
        /// Returns the scene's prefab of that name, or null when there is no scene yet or no such
        /// prefab (callers retry later).
        /// </summary>
        public static GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                return null;
            }
            SyncCacheToScene(scene);
            // A destroyed prefab compares equal to null and is looked up again.
            if (Cache.TryGetValue(name, out GameObject cached) && cached != null)
            {
                return cached;
            }

            long start = Stopwatch.GetTimestamp();
            GameObject prefab = scene.GetPrefab(name);
            ScanTicks += Stopwatch.GetTimestamp() - start;
            ScanCount++;

            // Misses are not remembered: prefabs added later (e.g. through Jotunn) must be found.
            if (prefab != null)
            {
                Cache[name] = prefab;
            }
            else
            {
                Cache.Remove(name);
            }
            return prefab;
        }

        /// <summary>Plays the prefab here and sends it to every other peer.</summary>
        public static void Play(string prefab, Vector3 pos, float lifetime)
        {
            if (string.IsNullOrEmpty(prefab))
            {
                return;
            }
            SpawnLocal(prefab, pos, lifetime, null);
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            try
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcPlayCustom, prefab, pos, lifetime);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[SimpleVFX] {prefab} 브로드캐스트 실패: {ex.Message}");
            }
        }

        /// <summary>Handler of CaptainVFX_PlayCustom: plays locally only; the sender's own echo is ignored.</summary>
        public static void OnReceiveCustomVFX(long sender, string prefab, Vector3 pos, float value)
        {
            RpcRecvCount++;
            if (sender == ZNet.GetUID())
            {
                return;
            }
            SpawnLocal(prefab, pos, value, null);
        }

        /// <summary>Handler of CaptainVFX_PlayOnPlayer: plays the prefab on the player with that id, locally only.</summary>
        public static void OnReceivePlayOnPlayer(long sender, string prefab, long playerId, float value)
        {
            RpcRecvCount++;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player != null && player.GetPlayerID() == playerId)
                {
                    SpawnLocal(prefab, player.transform.position, value, player.transform);
                    return;
                }
            }
        }

        private static void SyncCacheToScene(ZNetScene scene)
        {
            if (scene != null && !ReferenceEquals(scene, _cacheScene))
            {
                Cache.Clear();
                _cacheScene = scene;
            }
        }

        private static GameObject SpawnLocal(string prefabName, Vector3 pos, float lifetime, Transform parent)
        {
            if (string.IsNullOrEmpty(prefabName))
            {
                return null;
            }
            try
            {
                GameObject prefab = GetPrefab(prefabName);
                if (prefab == null)
                {
                    return null;
                }
                GameObject fx = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                if (parent != null)
                {
                    fx.transform.SetParent(parent, true);
                }
                fx.SetActive(true);
                UnityEngine.Object.Destroy(fx, lifetime > 0f ? lifetime : DefaultLifetime);
                return fx;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[SimpleVFX] {prefabName} 재생 실패: {ex.Message}");
                return null;
            }
        }
    }
}
