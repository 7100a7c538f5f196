using System;
using System.Globalization;
using UnityEngine;

namespace JaldaRel.VFX
{
    /// <summary>
    /// Plays game effect and sound prefabs at a position. PlayVFXMultiplayer also sends one routed
    /// RPC (<c>JaldaRel_VFXManager_Play</c>) to everybody; a receiver plays locally and never sends
    /// again. Prefabs come from SimpleVFX.GetPrefab.
    /// </summary>
    public static class VFXManager
    {
        internal const string RpcName = "JaldaRel_VFXManager_Play";

        private const char Separator = '|';
        private const float DefaultLifetime = 5f;

        private static ZRoutedRpc _registeredOn;

        /// <summary>
        /// Registers the RPC on the current ZRoutedRpc. Safe to call again: a repeat on the same
        /// instance does nothing, and a name already registered there is accepted.
        /// </summary>
        public static void RegisterRpc()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || ReferenceEquals(rpc, _registeredOn))
            {
                return;
            }
            try
            {
                rpc.Register<string, Vector3, Vector3>(RpcName, OnReceive);
            }
            catch (ArgumentException)
            {
                // Already registered on this instance.
            }
            _registeredOn = rpc;
        }

        /// <summary>
        /// Plays the effect and the sound here ("" = none; default(Quaternion) = identity) and sends
        /// them to every other peer.
        /// </summary>
        public static void PlayVFXMultiplayer(string vfxPrefab, string sfxPrefab, Vector3 pos, Quaternion rot, float lifetime, float scale)
        {
            vfxPrefab = vfxPrefab ?? "";
            sfxPrefab = sfxPrefab ?? "";
            if (vfxPrefab.Length == 0 && sfxPrefab.Length == 0)
            {
                return;
            }
            rot = Normalize(rot);
            PlayLocal(vfxPrefab, sfxPrefab, pos, rot, lifetime, scale);

            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            try
            {
                RegisterRpc();
                string payload = string.Join(Separator.ToString(), vfxPrefab, sfxPrefab,
                    lifetime.ToString("R", CultureInfo.InvariantCulture),
                    scale.ToString("R", CultureInfo.InvariantCulture));
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, payload, pos, rot.eulerAngles);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[VFXManager] 브로드캐스트 실패 ({vfxPrefab}/{sfxPrefab}): {ex.Message}");
            }
        }

        /// <summary>Plays the effect here only.</summary>
        public static void PlayVFXAtPosition(string prefab, Vector3 pos, float lifetime, float scale)
        {
            Spawn(prefab, pos, Quaternion.identity, lifetime, scale);
        }

        /// <summary>Plays the sound prefab here only.</summary>
        public static void PlaySound(string sfxPrefab, Vector3 pos, float lifetime)
        {
            Spawn(sfxPrefab, pos, Quaternion.identity, lifetime, 1f);
        }

        /// <summary>Plays the sound prefab here only, with its AudioSource volumes times loudness.</summary>
        public static void PlaySoundLoud(string sfxPrefab, Vector3 pos, float lifetime, float loudness)
        {
            GameObject sfx = Spawn(sfxPrefab, pos, Quaternion.identity, lifetime, 1f);
            if (sfx == null)
            {
                return;
            }
            foreach (AudioSource source in sfx.GetComponentsInChildren<AudioSource>(true))
            {
                source.volume *= loudness;
            }
        }

        /// <summary>
        /// Scales the AudioSource volumes of an instantiated sound by <paramref name="a"/>;
        /// <paramref name="b"/> is unused.
        /// </summary>
        public static void ApplySfxScale(GameObject sfxInstance, float a, float b)
        {
            if (sfxInstance == null)
            {
                return;
            }
            foreach (AudioSource source in sfxInstance.GetComponentsInChildren<AudioSource>(true))
            {
                source.volume *= a;
            }
        }

        // payload is "vfx|sfx|lifetime|scale"; euler is the rotation in degrees.
        private static void OnReceive(long sender, string payload, Vector3 pos, Vector3 euler)
        {
            // The sender has already played it.
            if (sender == ZNet.GetUID() || string.IsNullOrEmpty(payload))
            {
                return;
            }
            string[] parts = payload.Split(Separator);
            if (parts.Length < 4)
            {
                return;
            }
            float lifetime = ParseFloat(parts[2], DefaultLifetime);
            float scale = ParseFloat(parts[3], 1f);
            PlayLocal(parts[0], parts[1], pos, Quaternion.Euler(euler.x, euler.y, euler.z), lifetime, scale);
        }

        private static void PlayLocal(string vfxPrefab, string sfxPrefab, Vector3 pos, Quaternion rot, float lifetime, float scale)
        {
            if (vfxPrefab.Length > 0)
            {
                Spawn(vfxPrefab, pos, rot, lifetime, scale);
            }
            if (sfxPrefab.Length > 0)
            {
                Spawn(sfxPrefab, pos, rot, lifetime, 1f);
            }
        }

        private static GameObject Spawn(string prefabName, Vector3 pos, Quaternion rot, float lifetime, float scale)
        {
            if (string.IsNullOrEmpty(prefabName))
            {
                return null;
            }
            try
            {
                GameObject prefab = SimpleVFX.GetPrefab(prefabName);
                if (prefab == null)
                {
                    return null;
                }
                GameObject fx = UnityEngine.Object.Instantiate(prefab, pos, rot);
                if (scale > 0f && !Mathf.Approximately(scale, 1f))
                {
                    fx.transform.localScale *= scale;
                }
                fx.SetActive(true);
                UnityEngine.Object.Destroy(fx, lifetime > 0f ? lifetime : DefaultLifetime);
                return fx;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[VFXManager] {prefabName} 재생 실패: {ex.Message}");
                return null;
            }
        }

        // default(Quaternion) is all zeros, which is no rotation at all; it stands for identity.
        private static Quaternion Normalize(Quaternion rot)
        {
            if (rot.x == 0f && rot.y == 0f && rot.z == 0f && rot.w == 0f)
            {
                return Quaternion.identity;
            }
            return rot;
        }

        private static float ParseFloat(string text, float fallback)
        {
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : fallback;
        }
    }
}
