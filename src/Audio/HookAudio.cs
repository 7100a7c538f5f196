/*
 * Plays the hook's latch and retract sounds as one-shot 3D sounds decoded from WAV files embedded
 * in the assembly. Both entry points call PlayAt with fixed settings, the latch louder and audible
 * much further away than the retract. Clips are loaded once through Get, Load and Decode and then
 * cached, and names that failed to load are skipped from then on. Exceptions while playing are
 * logged and swallowed, so callers never see a failure.
 */
using UnityEngine;
using UnityEngine.Audio;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using JaldaRel.SkillTree;
using static JaldaRel.Plugin;

namespace JaldaRel.Audio
{
    // 훅 전용 효과음. 재생이 끝나면 오브젝트째 파괴되는 자체 재생을 사용.
    internal static class HookAudio
    {
        private const string Latch = "hook_latch";
        private const string Retract = "hook_retract";

        private static readonly Dictionary<string, AudioClip> Cache = new Dictionary<string, AudioClip>();
        private static readonly HashSet<string> Failed = new HashSet<string>();
        private static readonly MethodInfo SetDataMethod = typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) });
        private static AudioMixerGroup _sfxGroup;
        private static bool _sfxGroupTried;

        internal static void PlayLatch(Vector3 pos)
        {
            // Volume 1, full loudness within 25 m, silent beyond 70 m.
            PlayAt(Latch, pos, 1f, 25f, 70f);
            // Reports whether the clip is in the cache after the attempt, so missing means the
            // load failed.
            Plugin.Log.LogInfo("[HookAudio] latch played, clip=" + (Cache.ContainsKey(Latch) ? "ok" : "missing"));
        }

        internal static void PlayRetract(Vector3 pos)
        {
            PlayAt(Retract, pos, 0.8f, 5f, 35f);
        }

        /// <summary>
        /// Builds, plays and schedules destruction of a throwaway object in one step; destruction
        /// comes 0.3 s after the clip ends.
        /// </summary>
        private static void PlayAt(string name, Vector3 pos, float volume, float minDistance, float maxDistance)
        {
            try
            {
                AudioClip clip = Get(name);
                if (clip == null) return;
                GameObject go = new GameObject("HookSfx_" + name);
                go.transform.position = pos;
                AudioSource src = go.AddComponent<AudioSource>();
                src.clip = clip;
                src.volume = volume * SkillTreeConfig.SfxMasterValue;
                src.loop = false;
                src.playOnAwake = false;
                src.spatialBlend = 1f;
                src.rolloffMode = AudioRolloffMode.Linear;
                src.minDistance = minDistance;
                src.maxDistance = maxDistance;
                // The group may still be null if the prefab hasn't been found, and the source then
                // uses Unity's default output.
                AudioMixerGroup grp = GetSfxGroup();
                if (grp != null) src.outputAudioMixerGroup = grp;
                src.Play();
                UnityEngine.Object.Destroy(go, clip.length + 0.3f);
            }
            catch (Exception ex)
            {
                Log.LogWarning("[HookAudio] play failed (" + name + "): " + ex.Message);
            }
        }

        /// <summary>
        /// Retries the prefab lookup on every call until the prefab exists, then keeps that result,
        /// null or not.
        /// </summary>
        private static AudioMixerGroup GetSfxGroup()
        {
            if (_sfxGroup != null || _sfxGroupTried) return _sfxGroup;
            GameObject prefab = SimpleVFX.GetPrefab("sfx_oozebomb_explode");
            if (prefab == null) return null;
            _sfxGroupTried = true;
            AudioSource prefabSource = prefab.GetComponentInChildren<AudioSource>(true);
            if (prefabSource != null) _sfxGroup = prefabSource.outputAudioMixerGroup;
            return _sfxGroup;
        }

        private static AudioClip Get(string name)
        {
            AudioClip cached;
            if (Cache.TryGetValue(name, out cached) && cached != null) return cached;
            // A name in Failed returns null at once, so a missing resource is logged only on the
            // first attempt.
            if (Failed.Contains(name)) return null;
            AudioClip clip = Load(name);
            if (clip == null) Failed.Add(name);
            else Cache[name] = clip;
            return clip;
        }

        private static AudioClip Load(string name)
        {
            string res = "JaldaRel.asset.Resources." + name + ".wav";
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(res))
                {
                    if (stream == null)
                    {
                        // Logged at info level, unlike the warning for a file that exists but
                        // fails to load.
                        Log.LogInfo("[HookAudio] sound resource missing, skipped: " + res);
                        return null;
                    }
                    MemoryStream ms = new MemoryStream();
                    stream.CopyTo(ms);
                    return Decode(name, ms.ToArray());
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("[HookAudio] sound load failed (" + name + "): " + ex.Message);
                return null;
            }
        }

        private static AudioClip Decode(string name, byte[] b)
        {
            // At least 44 bytes and a leading RIFF tag are required; the exception is caught in
            // Load.
            if (b.Length < 44 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F')
                throw new InvalidDataException("not RIFF");
            // These defaults apply when the data chunk comes before any fmt chunk.
            int channels = 1, sampleRate = 16000, bits = 16, dataOffset = -1, dataLen = 0;
            int i = 12;
            while (i + 8 <= b.Length)
            {
                string chunk = System.Text.Encoding.ASCII.GetString(b, i, 4);
                int size = BitConverter.ToInt32(b, i + 4);
                if (chunk == "fmt ")
                {
                    channels = BitConverter.ToInt16(b, i + 10);
                    sampleRate = BitConverter.ToInt32(b, i + 12);
                    // Read from the fmt body at i + 8, with channels, sample rate and bit depth at
                    // body offsets 2, 4 and 14.
                    bits = BitConverter.ToInt16(b, i + 22);
                }
                else if (chunk == "data")
                {
                    dataOffset = i + 8;
                    dataLen = Mathf.Min(size, b.Length - dataOffset);
                    break;
                }
                // Odd-sized chunks carry a pad byte: size 9 moves i forward by 8 + 9 + 1 = 18.
                i += 8 + size + (size & 1);
            }
            if (dataOffset < 0 || bits != 16 || channels < 1)
                throw new InvalidDataException("unsupported WAV(bits=" + bits + ", ch=" + channels + ")");
            // In mono, 32000 data bytes give 16000 frames, one second at the default 16000 Hz.
            int frames = dataLen / (2 * channels);
            float[] samples = new float[frames * channels];
            for (int s = 0; s < samples.Length; s++)
                samples[s] = BitConverter.ToInt16(b, dataOffset + s * 2) / 32768f;
            AudioClip clip = AudioClip.Create("CST_" + name, frames, channels, sampleRate, false);
            SetDataMethod.Invoke(clip, new object[] { samples, 0 });
            return clip;
        }
    }
}
