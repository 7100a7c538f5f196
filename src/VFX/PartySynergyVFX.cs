/*
 * Shows party synergy effects. Play spawns an effect on this client, then sends its kind, ground
 * position and lifetime to every peer over a routed RPC, and OnReceive replays it on other clients
 * that are near that position. Both paths meet in Spawn, which plays a vanilla sound for Bind and
 * Heal, loads the embedded asset bundle on first use, instantiates the matching prefab and
 * attaches FxLife to destroy it after its lifetime. The bundle and the prefab table are static
 * state filled by that single load attempt, which is never retried after a failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using JaldaRel.MMO_System;
using JaldaRel.SkillTree;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Configs;
using Jotunn.Entities;
using static JaldaRel.SkillTree.SkillTreeConfig;

namespace JaldaRel.VFX
{
    // 파티 시너지 효과 시각화 — 번들 프리팹과 바닐라 사운드를 재생하고 주변 파티원에게 브로드캐스트한다.
    internal static class PartySynergyVFX
    {
        /// <summary>
        /// Manifest resource holding the asset bundle; if the assembly lacks it, no prefabs are
        /// spawned, although the Bind and Heal sounds still play.
        /// </summary>
        private const string ResourceName = "JaldaRel.asset.Resources.partysynergyfx";
        internal const string RpcName = "CST_SynergyFx";
        /// <summary>
        /// Receivers drop effects farther than this from the local player; the test compares
        /// squared distances, so 90 m is checked as 8100.
        /// </summary>
        private const float ReceiveMaxDistance = 90f;
        /// <summary>
        /// Matches BindLoopFade, so a configured bind of 3 s gives a 3.2 s life: the Loop particles
        /// stop emitting at 3.0 s and the object is destroyed at 3.2 s.
        /// </summary>
        private const float BindExtraSeconds = 0.2f;
        private const float KnockbackLife = 1.2f;
        private const float BonusLife = 0.9f;
        private const float HealLife = 2.8f;
        private const float BindLoopFade = 0.2f;
        private const float SoundSeconds = 4f;
        private const string BindSound = "sfx_sledge_hit";
        private const string HealSound = "sfx_Potion_health_medium";

        // SynergyEffect 순번 (MMO_System.SynergyEffect: 1 Bind, 2 Knockback, 3 Bonus, 4 Heal)
        private static readonly string[] PrefabNames =
            { null, "Synergy_Bind", "Synergy_Knockback", "Synergy_Bonus", "Synergy_Heal" };
        /// <summary>
        /// Indexed by the numeric SynergyEffect value; slot 0 stays null, and Load fills slots 1 to
        /// 4 from PrefabNames.
        /// </summary>
        private static readonly GameObject[] Prefabs = new GameObject[5];

        internal static void Register()
        {
            // ZRoutedRpc.instance must already be set when this is called.
            ZRoutedRpc.instance.Register<int, Vector3, Vector3>(RpcName, OnReceive);
        }

        // 로컬 재생 후 브로드캐스트. 타 파티원은 RPC에서 재생.
        internal static void Play(SynergyEffect kind, Vector3 groundPos, Transform follow = null)
        {
            if (kind == SynergyEffect.None) return;
            // The lifetime is computed here and sent with the broadcast, so receivers use the
            // sender's bind duration rather than their own configuration.
            float life = GetLifetime(kind);
            Spawn(kind, groundPos, life, follow);
            // The local effect has already spawned, so without a network instance it is shown only
            // on this client.
            if (ZRoutedRpc.instance == null) return;
            try
            {
                // The lifetime rides in the x component of a Vector3 to fit the registered int,
                // Vector3, Vector3 signature; y and z are always zero.
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, (int)kind, groundPos,
                    new Vector3(life, 0f, 0f));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[PartySynergyVFX] broadcast failed: " + e.Message);
            }
        }

        private static void OnReceive(long sender, int kind, Vector3 pos, Vector3 data)
        {
            try
            {
                if (sender == ZNet.GetUID()) return;                 // 루프백 차단
                Player p = Player.m_localPlayer;
                if (p == null) return;
                // Effects farther than 90 m from the local player are dropped before any sound or
                // prefab is created.
                if ((pos - p.transform.position).sqrMagnitude > ReceiveMaxDistance * ReceiveMaxDistance) return;
                // Unknown numbers still cast; GetPrefab and PlayVanillaSound yield nothing for
                // them, so nothing is shown.
                SynergyEffect e = (SynergyEffect)kind;
                // The received lifetime is clamped, so a value of 40 becomes 15 s and 0 becomes
                // 0.3 s.
                float life = Mathf.Clamp(data.x, 0.3f, 15f);
                // Only Heal is attached to a player, chosen by position on this client; other
                // kinds stay at the world position.
                Transform follow = e == SynergyEffect.Heal ? FindPlayerNear(pos) : null;
                Spawn(e, pos, life, follow);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[PartySynergyVFX] receive failed: " + e.Message); }
        }

        /// <summary>
        /// Every kind other than Bind, Knockback and Bonus falls to the 2.8 s default, Heal
        /// included.
        /// </summary>
        private static float GetLifetime(SynergyEffect kind)
        {
            switch (kind)
            {
                case SynergyEffect.Bind: return PartySynergyBindDurationValue + BindExtraSeconds;
                case SynergyEffect.Knockback: return KnockbackLife;
                case SynergyEffect.Bonus: return BonusLife;
                default: return HealLife;
            }
        }

        private static GameObject GetPrefab(SynergyEffect kind)
        {
            int i = (int)kind;
            // The range check keeps None, negative and too-large values from indexing the array;
            // they return null.
            return i > 0 && i < Prefabs.Length ? Prefabs[i] : null;
        }

        // Heal VFX는 3m 이내에서 가장 가까운 플레이어에 붙인다. 없으면 월드 위치에 둔다.
        private static Transform FindPlayerNear(Vector3 pos)
        {
            Transform best = null;
            // The starting threshold is 3 m squared, and a player is taken only when strictly
            // closer than the current best, so a player at exactly 3 m is not chosen.
            float bestSqr = 9f;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null) continue;
                float sqr = (p.transform.position - pos).sqrMagnitude;
                if (sqr >= bestSqr) continue;
                bestSqr = sqr;
                best = p.transform;
            }
            return best;
        }

        private static void Spawn(SynergyEffect kind, Vector3 pos, float life, Transform follow = null)
        {
            // The sound plays before the bundle check, so Bind and Heal stay audible even when the
            // bundle or a prefab failed to load.
            PlayVanillaSound(kind, pos);
            if (!EnsureLoaded()) return;
            GameObject prefab = GetPrefab(kind);
            if (prefab == null) return;
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            // Keeping the world position leaves the effect where it spawned, and from then on it
            // moves with the followed player.
            if (follow != null) go.transform.SetParent(follow, true);
            // Only Bind asks FxLife to stop its Loop particles early.
            go.AddComponent<FxLife>().Begin(life, kind == SynergyEffect.Bind);
        }

        private static void PlayVanillaSound(SynergyEffect kind, Vector3 pos)
        {
            string audio = kind == SynergyEffect.Bind ? BindSound
                         : kind == SynergyEffect.Heal ? HealSound
                         : null;
            if (audio != null) VFXManager.PlaySound(audio, pos, SoundSeconds);
        }

        // ---------- 번들 로드 ----------
        private static AssetBundle _bundle;
        private static bool _tried;

        /// <summary>
        /// Load sets _tried first, so it runs at most once; after a failure every later call
        /// returns false.
        /// </summary>
        private static bool EnsureLoaded()
        {
            if (!_tried) Load();
            return _bundle != null;
        }

        private static void Load()
        {
            _tried = true;
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    if (s == null)
                    {
                        Plugin.Log.LogInfo("[PartySynergyVFX] partysynergyfx resource not found - no VFX");
                        return;
                    }
                    // LoadFromMemory takes a byte array, so the resource stream is copied into
                    // memory first.
                    var ms = new MemoryStream();
                    s.CopyTo(ms);
                    _bundle = AssetBundle.LoadFromMemory(ms.ToArray());
                }
                if (_bundle == null)
                {
                    Plugin.Log.LogWarning("[PartySynergyVFX] partysynergyfx bundle load failed - no VFX");
                    return;
                }
                int ok = 0;
                // Starting at 1 skips the null name for None. A prefab that is missing or has an
                // unsupported shader leaves its slot null while the others still load, and the log
                // reports how many succeeded.
                for (int i = 1; i < PrefabNames.Length; i++)
                {
                    Prefabs[i] = LoadPrefab(PrefabNames[i]);
                    if (Prefabs[i] != null) ok++;
                }
                Plugin.Log.LogInfo(string.Format("[PartySynergyVFX] bundle loaded: prefabs {0}", ok));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[PartySynergyVFX] bundle load exception: " + e.Message + " - no VFX");
                _bundle = null;
            }
        }

        private static GameObject LoadPrefab(string prefabName)
        {
            GameObject prefab = _bundle.LoadAsset<GameObject>(prefabName);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("[PartySynergyVFX] prefab missing in bundle: " + prefabName);
                return null;
            }
            // One material with a missing shader, or a shader the current graphics device does not
            // support, rejects the whole prefab, so that kind spawns nothing.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material mat in r.sharedMaterials)
                {
                    if (mat != null && (mat.shader == null || !mat.shader.isSupported))
                    {
                        Plugin.Log.LogWarning(string.Format(
                            "[PartySynergyVFX] shader of {0} unsupported on {1}",
                            prefabName, SystemInfo.graphicsDeviceType));
                        return null;
                    }
                }
            }
            return prefab;
        }

        // ---------- 수명 관리 컴포넌트 ----------
        private class FxLife : MonoBehaviour
        {
            /// <summary>
            /// The coroutine runs on the spawned effect itself, so destroying the effect early also
            /// ends its timer.
            /// </summary>
            internal void Begin(float life, bool stopLoopEarly)
            {
                StartCoroutine(Run(life, stopLoopEarly));
            }

            private IEnumerator Run(float life, bool stopLoopEarly)
            {
                // Bind takes this path only when its life exceeds the 0.2 s fade; otherwise it
                // waits out the whole life like the other kinds. Stopping emission lets existing
                // Loop particles finish during the last 0.2 s instead of vanishing.
                if (stopLoopEarly && life > BindLoopFade)
                {
                    yield return new WaitForSeconds(life - BindLoopFade);
                    Transform loop = transform.Find("Loop");
                    if (loop != null)
                        foreach (ParticleSystem ps in loop.GetComponentsInChildren<ParticleSystem>(true))
                            if (ps != null) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    yield return new WaitForSeconds(BindLoopFade);
                }
                else
                {
                    yield return new WaitForSeconds(life);
                }
                UnityEngine.Object.Destroy(gameObject);
            }
        }
    }
}
