/*
 * Plays the fire-rain sound effects as positional 3D sounds decoded from WAV files embedded in the
 * assembly. Get loads each name once through Load and Decode, caches the clip and remembers failed
 * names so they are not loaded again. PlayAt can stretch a short clip over a longer duration by
 * looping it until the object holding it is destroyed. CreateSource hands out configured but
 * unplayed sources for callers that manage playback themselves. A mixer group taken from an
 * existing prefab is applied to each source once that prefab has been found.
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
    internal static class FireRainAudio
    {
        internal const string Cast = "firerain_cast";
        internal const string Cloud = "firerain_cloud";
        internal const string Fall = "firerain_fall";
        internal const string Impact = "firerain_impact";

        private static readonly Dictionary<string, AudioClip> Cache = new Dictionary<string, AudioClip>();
        private static readonly HashSet<string> Failed = new HashSet<string>();
        private static readonly MethodInfo SetDataMethod = typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) });

        private static AudioMixerGroup _sfxGroup;
        private static bool _sfxGroupTried;

        /// <summary>
        /// With the default duration of 0 the clip plays once; a duration longer than the clip
        /// loops it and the destroy timer cuts it off. A 2 s clip with duration 5 loops and is
        /// removed at 5.3 s; with duration 1.5 it plays once and is removed at 2.3 s.
        /// </summary>
        internal static bool PlayAt(string name, Vector3 pos, float volume, float minDistance, float maxDistance, float duration = 0f)
        {
            AudioClip c = Get(name);
            if (c == null) return false;
            bool loop = duration > c.length;
            // Get has already cached the clip above, so the Get inside CreateSource is a cache
            // hit.
            AudioSource audioSource = CreateSource(name, null, pos, volume, minDistance, maxDistance, loop);
            if (audioSource == null) return false;
            audioSource.Play();
            float destroyIn = loop ? duration : c.length;
            UnityEngine.Object.Destroy(audioSource.gameObject, destroyIn + 0.3f);
            return true;
        }

        internal static AudioSource CreateSource(string name, Transform parent, Vector3 pos, float volume, float minDistance, float maxDistance, bool loop)
        {
            AudioClip clip = Get(name);
            if (clip == null) return null;
            GameObject gameObject = new GameObject("FireRainSfx_" + name);
            if (parent != null)
            {
                // Zero local position after SetParent keeps the sound on the parent's origin as
                // the parent moves; pos is unused in this branch.
                gameObject.transform.SetParent(parent, false);
                gameObject.transform.localPosition = Vector3.zero;
            }
            else
            {
                gameObject.transform.position = pos;
            }
            AudioSource audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.clip = clip;
            audioSource.volume = volume * SkillTreeConfig.SfxMasterValue;
            audioSource.loop = loop;
            audioSource.playOnAwake = false;
            // Fully 3D with linear rolloff: full volume inside minDistance, fading to silence at
            // maxDistance.
            audioSource.spatialBlend = 1f;
            audioSource.rolloffMode = AudioRolloffMode.Linear;
            audioSource.minDistance = minDistance;
            audioSource.maxDistance = maxDistance;
            AudioMixerGroup sfxGroup = GetSfxGroup();
            if (sfxGroup != null) audioSource.outputAudioMixerGroup = sfxGroup;
            return audioSource;
        }

        private static AudioMixerGroup GetSfxGroup()
        {
            // Returns the stored group without a lookup once the prefab has been seen, even when
            // it carried no group.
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
            AudioClip clip;
            if (Cache.TryGetValue(name, out clip) && clip != null) return clip;
            if (Failed.Contains(name)) return null;
            AudioClip loaded = Load(name);
            // Load reports failures as null instead of throwing, so a failed name lands here and
            // is not loaded again.
            if (loaded == null) Failed.Add(name);
            else Cache[name] = loaded;
            return loaded;
        }

        private static AudioClip Load(string name)
        {
            string resourceName = "JaldaRel.asset.Resources." + name + ".wav";
            try
            {
                using (Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (manifestResourceStream == null)
                    {
                        Log.LogWarning("[불의 비] 효과음 리소스 없음: " + resourceName + " - 기존 사운드로 폴백");
                        return null;
                    }
                    MemoryStream memoryStream = new MemoryStream();
                    manifestResourceStream.CopyTo(memoryStream);
                    return Decode(name, memoryStream.ToArray());
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("[불의 비] 효과음 로드 실패(" + name + "): " + ex.Message + " - 기존 사운드로 폴백");
                return null;
            }
        }

        private static AudioClip Decode(string name, byte[] b)
        {
            if (b.Length < 44 || b[0] != 82 || b[1] != 73 || b[2] != 70 || b[3] != 70)
                throw new InvalidDataException("RIFF 아님");
            int channels = 1;
            int sampleRate = 16000;
            int bitsPerSample = 16;
            int dataOffset = -1;
            int dataLength = 0;
            int offset = 12;
            while (offset + 8 <= b.Length)
            {
                string chunkId = System.Text.Encoding.ASCII.GetString(b, offset, 4);
                int chunkSize = BitConverter.ToInt32(b, offset + 4);
                if (chunkId == "fmt ")
                {
                    channels = BitConverter.ToInt16(b, offset + 10);
                    sampleRate = BitConverter.ToInt32(b, offset + 12);
                    bitsPerSample = BitConverter.ToInt16(b, offset + 22);
                }
                else if (chunkId == "data")
                {
                    dataOffset = offset + 8;
                    // Clamped to the bytes present, so a data chunk declaring more than the file
                    // holds is read only up to the end of the buffer.
                    dataLength = Mathf.Min(chunkSize, b.Length - dataOffset);
                    break;
                }
                // Chunks other than fmt and data, such as LIST, are skipped by their declared
                // size.
                offset += 8 + chunkSize + (chunkSize & 1);
            }
            // Only 16-bit samples are decoded; another bit depth, a missing data chunk or a
            // channel count below 1 throws, and Load catches that.
            if (dataOffset < 0 || bitsPerSample != 16 || channels < 1)
                throw new InvalidDataException(string.Format("지원하지 않는 WAV(bits={0}, ch={1})", bitsPerSample, channels));
            int frames = dataLength / (2 * channels);
            float[] samples = new float[frames * channels];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = BitConverter.ToInt16(b, dataOffset + i * 2) / 32768f;
            AudioClip clip = AudioClip.Create("CST_" + name, frames, channels, sampleRate, false);
            SetDataMethod.Invoke(clip, new object[] { samples, 0 });
            return clip;
        }
    }
}
