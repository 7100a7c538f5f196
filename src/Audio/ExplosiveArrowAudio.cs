/*
 * Plays the explosive-arrow sound effects as positional 3D sounds decoded from WAV files embedded
 * in the assembly. PlayAt and CreateSource both fetch clips through Get, which loads a name once
 * via Load and Decode and then serves it from a static cache, and which remembers names whose load
 * failed so they are not tried again. CreateSource returns a configured but unplayed AudioSource
 * on a new GameObject, while PlayAt plays one at once and schedules its object for destruction.
 * Sources go to a mixer group borrowed once from an existing prefab's AudioSource, when that
 * prefab is available.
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
    internal static class ExplosiveArrowAudio
    {
        /// <summary>
        /// Base names of the embedded WAV resources; Load appends them to the resource prefix, so
        /// Blast resolves to JaldaRel.asset.Resources.explosive_arrow_blast.wav.
        /// </summary>
        internal const string Charge = "explosive_quiver_charge";
        internal const string Ready = "explosive_quiver_ready";
        internal const string Flight = "explosive_arrow_flight";
        internal const string Blast = "explosive_arrow_blast";

        private static readonly Dictionary<string, AudioClip> Cache = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Names whose load returned null; Get answers null for them at once, so a missing or
        /// broken file is read and logged only on the first attempt.
        /// </summary>
        private static readonly HashSet<string> Failed = new HashSet<string>();
        private static readonly MethodInfo SetDataMethod = typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) });

        private static AudioMixerGroup _sfxGroup;
        private static bool _sfxGroupTried;

        /// <summary>
        /// Returns false when no clip could be loaded and true once playback has started; the
        /// object is destroyed 0.3 s after the clip ends, so a 1.5 s clip lives 1.8 s.
        /// </summary>
        internal static bool PlayAt(string name, Vector3 pos, float volume, float minDistance, float maxDistance)
        {
            AudioSource audioSource = CreateSource(name, null, pos, volume, minDistance, maxDistance, false);
            if (audioSource == null) return false;
            audioSource.Play();
            UnityEngine.Object.Destroy(audioSource.gameObject, audioSource.clip.length + 0.3f);
            return true;
        }

        /// <summary>
        /// Returns null when the clip can't be loaded. With a parent the sound sits on the parent's
        /// origin and pos is ignored; otherwise it is placed at pos in world space. The source is
        /// neither started nor scheduled for destruction, so the caller must play and destroy it.
        /// </summary>
        internal static AudioSource CreateSource(string name, Transform parent, Vector3 pos, float volume, float minDistance, float maxDistance, bool loop)
        {
            AudioClip clip = Get(name);
            if (clip == null) return null;
            GameObject gameObject = new GameObject("ExplosiveArrowSfx_" + name);
            if (parent != null)
            {
                gameObject.transform.SetParent(parent, false);
                gameObject.transform.localPosition = Vector3.zero;
            }
            else
            {
                gameObject.transform.position = pos;
            }
            AudioSource audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.clip = clip;
            // Scaled by the shared SFX master value: volume 0.8 with a master of 0.5 plays at 0.4.
            audioSource.volume = volume * SkillTreeConfig.SfxMasterValue;
            audioSource.loop = loop;
            audioSource.playOnAwake = false;
            audioSource.spatialBlend = 1f;
            audioSource.rolloffMode = AudioRolloffMode.Linear;
            audioSource.minDistance = minDistance;
            audioSource.maxDistance = maxDistance;
            AudioMixerGroup sfxGroup = GetSfxGroup();
            if (sfxGroup != null) audioSource.outputAudioMixerGroup = sfxGroup;
            return audioSource;
        }

        /// <summary>
        /// Uses the output group of the first AudioSource under the prefab, inactive children
        /// included. A missing prefab leaves the tried flag unset so later calls look again; once
        /// the prefab is found, the result, even null, is kept.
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
            AudioClip clip;
            if (Cache.TryGetValue(name, out clip) && clip != null) return clip;
            if (Failed.Contains(name)) return null;
            AudioClip loaded = Load(name);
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
                        Log.LogWarning("[폭발 화살] 효과음 리소스 없음: " + resourceName + " - 바닐라 사운드로 폴백");
                        return null;
                    }
                    MemoryStream memoryStream = new MemoryStream();
                    manifestResourceStream.CopyTo(memoryStream);
                    return Decode(name, memoryStream.ToArray());
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("[폭발 화살] 효과음 로드 실패(" + name + "): " + ex.Message + " - 바닐라 사운드로 폴백");
                return null;
            }
        }

        private static AudioClip Decode(string name, byte[] b)
        {
            // Rejects buffers shorter than a 44-byte minimal header or not starting with the RIFF
            // tag; Load catches the exception and reports null.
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
                    dataLength = Mathf.Min(chunkSize, b.Length - dataOffset);
                    break;
                }
                // Chunk bodies are padded to an even length, so a 17-byte chunk advances 8 + 17 +
                // 1 = 26 bytes.
                offset += 8 + chunkSize + (chunkSize & 1);
            }
            if (dataOffset < 0 || bitsPerSample != 16 || channels < 1)
                throw new InvalidDataException(string.Format("지원하지 않는 WAV(bits={0}, ch={1})", bitsPerSample, channels));
            // One 2-byte sample per channel per frame: 88200 stereo bytes give 22050 frames and
            // 44100 samples, and a trailing partial frame is dropped.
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
