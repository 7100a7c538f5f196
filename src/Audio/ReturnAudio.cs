/*
 * Plays the return cast and arrival sounds, using a prefab looked up by name when one is available
 * and falling back to WAV clips embedded in the assembly. A cast is tracked per owner id so
 * CancelCast can fade or destroy it, while ReleaseCast only drops the tracking and lets the sound
 * finish. Fallback clips come from GetClip, which rebuilds an AudioClip whenever the configured
 * gain changes. It rebuilds from 16-bit PCM samples that GetRaw, Load and Decode produce once and
 * keep in RawCache. Names that fail to load are recorded in Failed and never retried.
 * ReturnAudioFader ramps the volume of a cancelled clip source down to zero.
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
    internal static class ReturnAudio
    {
        private const string CastClip = "returncast";
        private const string ArriveClip = "returnarrive";
        private const float CastVolume = 0.9f, ArriveVolume = 1.0f;
        private const float MinDistance = 4f, MaxDistance = 45f, ArriveMaxDistance = 60f;
        private const float CancelFadeSeconds = 0.2f;
        private const string CastPrefab = "sfx_dverger_heal_start";
        private const string ArrivePrefab = "sfx_dverger_heal_finish";
        private const float VanillaLifetime = 5f;

        /// <summary>
        /// Maps an owner id to the spawned prefab instance of its current cast; the instance
        /// destroys itself after VanillaLifetime even if it is never removed from this map.
        /// </summary>
        private static readonly Dictionary<long, GameObject> ActiveVanillaCasts = new Dictionary<long, GameObject>();
        /// <summary>
        /// GetClip writes Cache and CacheGain together, so the percent stored for a name is the
        /// gain its cached clip was built with.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> Cache = new Dictionary<string, AudioClip>();
        private static readonly Dictionary<string, int> CacheGain = new Dictionary<string, int>();
        /// <summary>
        /// Decoded samples are kept so a change of gain only rescales them, without reading the
        /// resource again.
        /// </summary>
        private static readonly Dictionary<string, RawWav> RawCache = new Dictionary<string, RawWav>();
        private static readonly HashSet<string> Failed = new HashSet<string>();
        /// <summary>
        /// SetData is looked up once with the (float[], int) signature and invoked in GetClip to
        /// fill the new clips.
        /// </summary>
        private static readonly MethodInfo SetDataMethod = typeof(AudioClip).GetMethod(
            "SetData", new[] { typeof(float[]), typeof(int) });
        private static readonly Dictionary<long, AudioSource> ActiveCasts = new Dictionary<long, AudioSource>();

        private static AudioMixerGroup _sfxGroup;
        /// <summary>
        /// Set only after the lookup prefab has been found, so a missing prefab is retried but a
        /// prefab without a mixer group is not.
        /// </summary>
        private static bool _sfxGroupTried;

        internal static void PlayCast(long owner, Vector3 pos)
        {
            // Stops any earlier cast by this owner at once, without a fade, so a repeated cast
            // never leaves an untracked sound playing.
            StopCast(owner, 0f);
            GameObject vanillaCast = SpawnVanilla(CastPrefab, pos, null);
            // The prefab path takes priority; the clip fallback runs only when SpawnVanilla
            // returns null.
            if (vanillaCast != null) { ActiveVanillaCasts[owner] = vanillaCast; return; }
            var src = PlayAt(CastClip, pos, CastVolume, MaxDistance, spatial: true);
            if (src != null) ActiveCasts[owner] = src;
        }
        /// <summary>
        /// The fade only applies to clip sources; prefab casts are destroyed immediately in
        /// StopCast.
        /// </summary>
        internal static void CancelCast(long owner) => StopCast(owner, CancelFadeSeconds);
        /// <summary>
        /// Stops tracking without stopping the sound; the timed Destroy set at spawn removes its
        /// object later.
        /// </summary>
        internal static void ReleaseCast(long owner)
        {
            ActiveCasts.Remove(owner);
            ActiveVanillaCasts.Remove(owner);
        }

        internal static void PlayArrive(Vector3 pos)
        {
            if (SpawnVanilla(ArrivePrefab, pos, null) != null) return;
            PlayAt(ArriveClip, pos, ArriveVolume, ArriveMaxDistance, spatial: true);
        }

        internal static void PlayArriveLocal()
        {
            Player p = Player.m_localPlayer;
            // Parenting to the local player makes the sound follow them; the fallback sets
            // spatialBlend to 0, so its Vector3.zero position has no audible effect.
            if (p != null && SpawnVanilla(ArrivePrefab, p.transform.position, p.transform) != null) return;
            PlayAt(ArriveClip, Vector3.zero, ArriveVolume, ArriveMaxDistance, spatial: false);
        }

        private static GameObject SpawnVanilla(string prefabName, Vector3 pos, Transform parent)
        {
            try
            {
                GameObject prefab = SimpleVFX.GetPrefab(prefabName);
                if (prefab == null) return null;
                GameObject sfx = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                if (parent != null) sfx.transform.SetParent(parent, true);
                sfx.SetActive(true);
                // Every spawned instance is destroyed after 5 seconds; any exception returns null
                // so the caller falls back to the clip.
                UnityEngine.Object.Destroy(sfx, VanillaLifetime);
                return sfx;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[귀환음] vanilla sfx failed({prefabName}): {e.Message} - fallback");
                return null;
            }
        }

        private static AudioSource PlayAt(string name, Vector3 pos, float volume, float maxDistance, bool spatial)
        {
            try
            {
                AudioClip clip = GetClip(name);
                if (clip == null) return null;
                var go = new GameObject("ReturnSfx_" + name);
                go.transform.position = pos;
                var src = go.AddComponent<AudioSource>();
                src.clip = clip;
                src.volume = volume * SkillTreeConfig.SfxMasterValue;
                src.loop = false;
                src.playOnAwake = false;
                src.spatialBlend = spatial ? 1f : 0f;
                src.rolloffMode = AudioRolloffMode.Linear;
                src.minDistance = MinDistance;
                src.maxDistance = maxDistance;
                AudioMixerGroup group = GetSfxGroup();
                if (group != null) src.outputAudioMixerGroup = group;
                src.Play();
                // The object outlives the clip by a 0.3-second margin before it is destroyed.
                UnityEngine.Object.Destroy(go, clip.length + 0.3f);
                return src;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[귀환음] play failed({name}): {e.Message} - silent");
                return null;
            }
        }

        private static void StopCast(long owner, float fade)
        {
            try
            {
                GameObject vfx;
                if (ActiveVanillaCasts.TryGetValue(owner, out vfx))
                {
                    // A prefab instance is removed and destroyed regardless of fade; only clip
                    // sources below can fade out.
                    ActiveVanillaCasts.Remove(owner);
                    if (vfx != null) UnityEngine.Object.Destroy(vfx);
                }
                AudioSource src;
                if (!ActiveCasts.TryGetValue(owner, out src)) return;
                ActiveCasts.Remove(owner);
                if (src == null) return;
                // Fader and source share one GameObject, so the fader's final Destroy also removes
                // the source.
                if (fade <= 0f) { UnityEngine.Object.Destroy(src.gameObject); return; }
                src.gameObject.AddComponent<ReturnAudioFader>().Begin(src, fade);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[귀환음] stop failed: {e.Message}"); }
        }

        private static AudioMixerGroup GetSfxGroup()
        {
            // Returns the stored result once a lookup has run, even if that result is null.
            if (_sfxGroup != null || _sfxGroupTried) return _sfxGroup;
            GameObject prefab = SimpleVFX.GetPrefab("sfx_oozebomb_explode");
            if (prefab == null) return null;
            _sfxGroupTried = true;
            var src = prefab.GetComponentInChildren<AudioSource>(true);
            if (src != null) _sfxGroup = src.outputAudioMixerGroup;
            return _sfxGroup;
        }

        private static AudioClip GetClip(string name)
        {
            // Gain is kept in tenths: 1.5 becomes 15, so any config change that rounds to the same
            // integer reuses the cached clip.
            int pct = Mathf.RoundToInt(SkillTreeConfig.ReturnSoundGainValue * 10f);
            AudioClip cached;
            Cache.TryGetValue(name, out cached);
            int cachedPct;
            // The cache is reused only when a clip exists and was built with the current percent.
            if (cached != null && CacheGain.TryGetValue(name, out cachedPct) && cachedPct == pct) return cached;
            RawWav raw = GetRaw(name);
            if (raw == null) return null;
            // The clip name carries the percent, for example "CST_returncast_g15".
            AudioClip clip = AudioClip.Create("CST_" + name + "_g" + pct, raw.Frames, raw.Channels, raw.Rate, false);
            SetDataMethod.Invoke(clip, new object[] { ApplyGain(raw.Samples, pct / 10f), 0 });
            // The clip being replaced is destroyed after a 4-second delay rather than at once.
            if (cached != null) UnityEngine.Object.Destroy(cached, 4f);
            Cache[name] = clip;
            CacheGain[name] = pct;
            return clip;
        }

        private static float[] ApplyGain(float[] src, float gain)
        {
            // Gains at or below about 1 return the shared raw array itself, so gains below 1 leave
            // the samples unchanged.
            if (gain <= 1.0001f) return src;
            var o = new float[src.Length];
            for (int i = 0; i < src.Length; i++)
            {
                float v = src[i] * gain;
                float a = Mathf.Abs(v);
                // Magnitudes above 0.5012 are soft-clipped with tanh and stay below 0.5012 +
                // 0.3858 = 0.887. Example: a sample of 0.4 at gain 2 becomes 0.8, whose excess
                // 0.2988 / 0.3858 ≈ 0.774 gives tanh ≈ 0.650, and 0.650 × 0.3858 ≈ 0.251, for an
                // output of ≈ 0.752.
                if (a > 0.5012f) v = Mathf.Sign(v) * (0.5012f + 0.3858f * (float)Math.Tanh((a - 0.5012f) / 0.3858f));
                o[i] = v;
            }
            return o;
        }

        private static RawWav GetRaw(string name)
        {
            RawWav raw;
            if (RawCache.TryGetValue(name, out raw)) return raw;
            // Failed is static, so a name that failed once stays silent for the rest of the
            // process.
            if (Failed.Contains(name)) return null;
            raw = Load(name);
            if (raw == null) Failed.Add(name);
            else RawCache[name] = raw;
            return raw;
        }

        private static RawWav Load(string name)
        {
            string resName = "JaldaRel.asset.Resources." + name + ".wav";
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream stream = asm.GetManifestResourceStream(resName))
                {
                    if (stream == null)
                    {
                        Plugin.Log.LogWarning($"[귀환음] resource missing: {resName} - silent");
                        return null;
                    }
                    var ms = new MemoryStream();
                    stream.CopyTo(ms);
                    return Decode(ms.ToArray());
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[귀환음] load failed({name}): {e.Message} - silent");
                return null;
            }
        }

        /// <summary>
        /// Samples are interleaved by channel, so their length is Frames × Channels.
        /// </summary>
        private sealed class RawWav
        {
            internal float[] Samples;
            internal int Frames;
            internal int Channels;
            internal int Rate;
        }

        private static RawWav Decode(byte[] b)
        {
            // Requires at least a 44-byte header and the RIFF tag; the WAVE form type is not
            // checked.
            if (b.Length < 44 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F')
                throw new InvalidDataException("not RIFF");
            // These defaults apply when no fmt chunk appears before the data chunk.
            int channels = 1, rate = 16000, bits = 16;
            int dataOffset = -1, dataSize = 0;
            // Chunk scanning starts at byte 12, after the RIFF id, size and form type.
            int pos = 12;
            while (pos + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4);
                if (id == "fmt ")
                {
                    // Offsets are from the chunk start: the fmt body begins at +8, with channels
                    // at +10, sample rate at +12 and bits per sample at +22.
                    channels = BitConverter.ToInt16(b, pos + 10);
                    rate = BitConverter.ToInt32(b, pos + 12);
                    bits = BitConverter.ToInt16(b, pos + 22);
                }
                else if (id == "data")
                {
                    dataOffset = pos + 8;
                    // The size is clamped to the bytes present, so a truncated file decodes
                    // whatever data it has.
                    dataSize = Mathf.Min(size, b.Length - dataOffset);
                    break;
                }
                // RIFF chunks are padded to an even length: a 5-byte chunk moves pos by 8 + 5 + 1
                // = 14.
                pos += 8 + size + (size & 1);
            }
            if (dataOffset < 0 || bits != 16 || channels < 1)
                throw new InvalidDataException($"unsupported WAV(bits={bits}, ch={channels})");
            // Example: 88200 data bytes in stereo give 88200 / 4 = 22050 frames; trailing bytes
            // that do not fill a frame are dropped.
            int frames = dataSize / (2 * channels);
            var samples = new float[frames * channels];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = BitConverter.ToInt16(b, dataOffset + i * 2) / 32768f;
            return new RawWav { Samples = samples, Frames = frames, Channels = channels, Rate = rate };
        }
    }

    internal class ReturnAudioFader : MonoBehaviour
    {
        private AudioSource _src;
        private float _startVolume;
        private float _duration;
        private float _elapsed;

        internal void Begin(AudioSource src, float duration)
        {
            _src = src;
            _startVolume = src.volume;
            // The duration is floored at 0.01 seconds so the division in Update never divides by
            // zero.
            _duration = Mathf.Max(0.01f, duration);
        }

        private void Update()
        {
            // If the source is gone, the fader destroys its own GameObject and stops.
            if (_src == null) { UnityEngine.Object.Destroy(gameObject); return; }
            _elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(_elapsed / _duration);
            // The fade is linear: starting at 0.9 over 0.2 seconds, the volume is 0.45 after 0.1
            // seconds.
            _src.volume = _startVolume * (1f - t);
            if (t >= 1f)
            {
                _src.Stop();
                UnityEngine.Object.Destroy(gameObject);
            }
        }
    }
}
