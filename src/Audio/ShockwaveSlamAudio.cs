/*
 * Plays shockwave slam fall and impact sounds from WAV clips embedded in the assembly and relays
 * each sound to other players through a routed RPC. PlayFall and PlayImpact play locally first and
 * broadcast only when at least one local clip started. OnReceive, registered by Register, skips
 * messages from the local UID and any position more than 90 units from the local player, then
 * replays the same kind at the sent position. An impact plays two clips, the debris clip 0.15
 * seconds after the first. Clips are decoded once and cached, and names that fail to load are
 * recorded and never retried.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using JaldaRel.SkillTree;
using UnityEngine;
using UnityEngine.Audio;

namespace JaldaRel.Audio
{
    /// <summary>Shockwave slam audio (WAV clips, shared with nearby players).</summary>
    internal static class ShockwaveSlamAudio
    {
        internal const string Fall = "shockwave_slam_fall";
        internal const string Impact = "shockwave_slam_impact";
        internal const string Debris = "shockwave_slam_debris";
        internal const string RpcName = "CST_ShockwaveSlamAudio";
        /// <summary>
        /// These kind codes are sent over the RPC; a receiver ignores any other value.
        /// </summary>
        private const int KindFall = 0, KindImpact = 1;
        /// <summary>
        /// Compared against the squared distance, so the effective limit is 90² = 8100.
        /// </summary>
        private const float ReceiveMaxDistance = 90f;

        private const float FallVolume = 1.00f, FallMin = 5f, FallMax = 50f;
        private const float ImpactVolume = 0.80f, ImpactMin = 6f, ImpactMax = 70f;
        private const float DebrisVolume = 0.80f, DebrisMin = 5f, DebrisMax = 50f;
        private const float DebrisDelay = 0.15f;

        private static readonly Dictionary<string, AudioClip> Cache = new Dictionary<string, AudioClip>();
        private static readonly HashSet<string> Failed = new HashSet<string>();
        private static readonly MethodInfo SetDataMethod = typeof(AudioClip).GetMethod(
            "SetData", new[] { typeof(float[]), typeof(int) });

        private static AudioMixerGroup _sfxGroup;
        private static bool _sfxGroupTried;

        internal static bool PlayFall(Vector3 pos)
        {
            // Nothing is broadcast when the local clip could not play.
            if (!SpawnFall(pos)) return false;
            Broadcast(KindFall, pos);
            return true;
        }

        internal static bool PlayImpact(Vector3 pos)
        {
            if (!SpawnImpact(pos)) return false;
            Broadcast(KindImpact, pos);
            return true;
        }

        internal static void Register()
        {
            // The generic <int, Vector3, Vector3> signature must match the arguments passed in
            // Broadcast.
            ZRoutedRpc.instance.Register<int, Vector3, Vector3>(RpcName, OnReceive);
        }

        private static void Broadcast(int kind, Vector3 pos)
        {
            if (ZRoutedRpc.instance == null) return;
            try
            {
                // The third Vector3 carries no data and is always sent as zero.
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, kind, pos, Vector3.zero);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[충격파 강타] audio broadcast failed: {e.Message}");
            }
        }

        internal static void OnReceive(long sender, int kind, Vector3 pos, Vector3 data)
        {
            // Skips a message whose sender equals the local UID, since that sound already played
            // locally.
            if (sender == ZNet.GetUID()) return;
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // Listeners farther than ReceiveMaxDistance never spawn the sound, which spares them
            // the objects and clip loads.
            if ((p.transform.position - pos).sqrMagnitude > ReceiveMaxDistance * ReceiveMaxDistance) return;
            if (kind == KindFall) SpawnFall(pos);
            else if (kind == KindImpact) SpawnImpact(pos);
        }

        private static bool SpawnFall(Vector3 pos)
        {
            return PlayAt(Fall, pos, FallVolume, FallMin, FallMax, 0f);
        }

        private static bool SpawnImpact(Vector3 pos)
        {
            bool a = PlayAt(Impact, pos, ImpactVolume, ImpactMin, ImpactMax, 0f);
            bool b = PlayAt(Debris, pos, DebrisVolume, DebrisMin, DebrisMax, DebrisDelay);
            // Succeeds if either clip played, so a missing debris resource alone does not suppress
            // the broadcast.
            return a || b;
        }

        private static bool PlayAt(string name, Vector3 pos, float volume,
                                   float minDistance, float maxDistance, float delay)
        {
            try
            {
                AudioClip clip = Get(name);
                if (clip == null) return false;
                var go = new GameObject("ShockwaveSlamSfx_" + name);
                go.transform.position = pos;
                var src = go.AddComponent<AudioSource>();
                src.clip = clip;
                src.volume = volume * SkillTreeConfig.SfxMasterValue;
                src.loop = false;
                src.playOnAwake = false;
                src.spatialBlend = 1f;
                src.rolloffMode = AudioRolloffMode.Linear;
                src.minDistance = minDistance;
                src.maxDistance = maxDistance;
                AudioMixerGroup group = GetSfxGroup();
                if (group != null) src.outputAudioMixerGroup = group;
                // PlayDelayed schedules the debris clip without a timer or coroutine.
                if (delay > 0f) src.PlayDelayed(delay); else src.Play();
                // The lifetime includes the delay: a 1.2-second debris clip lives 0.15 + 1.2 + 0.3
                // = 1.65 seconds.
                UnityEngine.Object.Destroy(go, delay + clip.length + 0.3f);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[충격파 강타] sfx play failed({name}): {e.Message}");
                return false;
            }
        }

        private static AudioMixerGroup GetSfxGroup()
        {
            if (_sfxGroup != null || _sfxGroupTried) return _sfxGroup;
            GameObject prefab = SimpleVFX.GetPrefab("sfx_oozebomb_explode");
            if (prefab == null) return null; // retry later
            // Once a prefab has been found, the result is fixed, even when it holds no mixer
            // group.
            _sfxGroupTried = true;
            var src = prefab.GetComponentInChildren<AudioSource>(true);
            if (src != null) _sfxGroup = src.outputAudioMixerGroup;
            return _sfxGroup;
        }

        private static AudioClip Get(string name)
        {
            AudioClip clip;
            // A cached entry that has been destroyed compares equal to null and is loaded again.
            if (Cache.TryGetValue(name, out clip) && clip != null) return clip;
            if (Failed.Contains(name)) return null;
            clip = Load(name);
            // A name that failed is never loaded again while the process runs.
            if (clip == null) Failed.Add(name);
            else Cache[name] = clip;
            return clip;
        }

        private static AudioClip Load(string name)
        {
            // For example, "shockwave_slam_fall" resolves to
            // "JaldaRel.asset.Resources.shockwave_slam_fall.wav".
            string resName = "JaldaRel.asset.Resources." + name + ".wav";
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream stream = asm.GetManifestResourceStream(resName))
                {
                    if (stream == null)
                    {
                        Plugin.Log.LogWarning($"[충격파 강타] 효과음 리소스 없음: {resName} - 바닐라 사운드만 재생");
                        return null;
                    }
                    var ms = new MemoryStream();
                    stream.CopyTo(ms);
                    return Decode(name, ms.ToArray());
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[충격파 강타] 효과음 로드 실패({name}): {e.Message} - 바닐라 사운드만 재생");
                return null;
            }
        }

        /// <summary>RIFF/WAVE PCM 16bit -> AudioClip (AudioClip.Create+SetData).</summary>
        private static AudioClip Decode(string name, byte[] b)
        {
            // Requires at least a 44-byte header and the RIFF tag before scanning chunks.
            if (b.Length < 44 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F')
                throw new InvalidDataException("RIFF 아님");
            int channels = 1, rate = 16000, bits = 16;
            int dataOffset = -1, dataSize = 0;
            int pos = 12;
            while (pos + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4);
                if (id == "fmt ")
                {
                    channels = BitConverter.ToInt16(b, pos + 10);
                    rate = BitConverter.ToInt32(b, pos + 12);
                    bits = BitConverter.ToInt16(b, pos + 22);
                }
                else if (id == "data")
                {
                    dataOffset = pos + 8;
                    dataSize = Mathf.Min(size, b.Length - dataOffset);
                    break;
                }
                // Skips the chunk body plus one pad byte when its size is odd, keeping pos on
                // RIFF's even boundaries.
                pos += 8 + size + (size & 1);
            }
            if (dataOffset < 0 || bits != 16 || channels < 1)
                throw new InvalidDataException($"지원하지 않는 WAV(bits={bits}, ch={channels})");
            // Each frame is 2 bytes per channel, so a mono file of 32000 data bytes gives 16000
            // frames.
            int frames = dataSize / (2 * channels);
            var samples = new float[frames * channels];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = BitConverter.ToInt16(b, dataOffset + i * 2) / 32768f;
            // The clip is created non-streamed, so all samples must be supplied through SetData.
            AudioClip clip = AudioClip.Create("CST_" + name, frames, channels, rate, false);
            // Writes the samples from offset 0, filling the whole clip in one call.
            SetDataMethod.Invoke(clip, new object[] { samples, 0 });
            return clip;
        }
    }
}
