using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using JaldaRel.SkillTree;
using UnityEngine;
using UnityEngine.Audio;

namespace JaldaRel.Audio
{
    /// <summary>
    /// Embedded WAV clips of the staff fan cast and staff heal (staff_fancast_form, _ready, _launch,
    /// _flight, _blast, staff_heal_cast, staff_heal_bolt), played as 3D sounds on the game's SFX
    /// mixer group. Loaded the same way as FireRainAudio; a missing clip is warned about once.
    /// </summary>
    internal static class StaffFanCastAudio
    {
        private static readonly Dictionary<string, AudioClip> Cache = new Dictionary<string, AudioClip>();
        private static readonly HashSet<string> Failed = new HashSet<string>();
        private static readonly MethodInfo SetDataMethod = typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) });

        private static AudioMixerGroup _sfxGroup;
        private static bool _sfxGroupTried;

        /// <summary>True when the clip is embedded and decodes.</summary>
        internal static bool Has(string clip)
        {
            return Get(clip) != null;
        }

        /// <summary>Plays the clip once at pos; false when it can't be loaded.</summary>
        internal static bool PlayAt(string clip, Vector3 pos, float volume, float minDist, float maxDist)
        {
            AudioSource source = CreateSource(clip, null, pos, volume, minDist, maxDist, false);
            if (source == null)
            {
                return false;
            }
            source.Play();
            UnityEngine.Object.Destroy(source.gameObject, source.clip.length + 0.3f);
            return true;
        }

        /// <summary>
        /// Returns null when the clip can't be loaded. The caller owns the returned source and must
        /// play and destroy it. A parent overrides pos.
        /// </summary>
        internal static AudioSource CreateSource(string clip, Transform parent, Vector3 pos, float volume, float minDist, float maxDist, bool loop)
        {
            AudioClip audioClip = Get(clip);
            if (audioClip == null)
            {
                return null;
            }
            GameObject go = new GameObject("StaffFanCastSfx_" + clip);
            if (parent != null)
            {
                go.transform.SetParent(parent, false);
                go.transform.localPosition = Vector3.zero;
            }
            else
            {
                go.transform.position = pos;
            }
            AudioSource source = go.AddComponent<AudioSource>();
            source.clip = audioClip;
            source.volume = volume * SkillTreeConfig.SfxMasterValue;
            source.loop = loop;
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = minDist;
            source.maxDistance = maxDist;
            AudioMixerGroup sfxGroup = GetSfxGroup();
            if (sfxGroup != null)
            {
                source.outputAudioMixerGroup = sfxGroup;
            }
            return source;
        }

        // Borrowed from a game sound prefab; lookups before the prefab exists are repeated.
        private static AudioMixerGroup GetSfxGroup()
        {
            if (_sfxGroup != null || _sfxGroupTried)
            {
                return _sfxGroup;
            }
            GameObject prefab = SimpleVFX.GetPrefab("sfx_oozebomb_explode");
            if (prefab == null)
            {
                return null;
            }
            _sfxGroupTried = true;
            AudioSource source = prefab.GetComponentInChildren<AudioSource>(true);
            if (source != null)
            {
                _sfxGroup = source.outputAudioMixerGroup;
            }
            return _sfxGroup;
        }

        private static AudioClip Get(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            // A destroyed clip compares equal to null and is reloaded.
            if (Cache.TryGetValue(name, out AudioClip clip) && clip != null)
            {
                return clip;
            }
            // Failed names are neither reloaded nor logged again.
            if (Failed.Contains(name))
            {
                return null;
            }
            clip = Load(name);
            if (clip == null)
            {
                Failed.Add(name);
            }
            else
            {
                Cache[name] = clip;
            }
            return clip;
        }

        private static AudioClip Load(string name)
        {
            string resource = "JaldaRel.asset.Resources." + name + ".wav";
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                {
                    if (stream == null)
                    {
                        Plugin.Log.LogWarning($"[StaffFanCastAudio] Sound resource missing: {resource}");
                        return null;
                    }
                    MemoryStream memory = new MemoryStream();
                    stream.CopyTo(memory);
                    return Decode(name, memory.ToArray());
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[StaffFanCastAudio] Sound load failed ({name}): {ex.Message}");
                return null;
            }
        }

        // RIFF 16-bit PCM only.
        private static AudioClip Decode(string name, byte[] b)
        {
            if (b.Length < 44 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F')
            {
                throw new InvalidDataException("not RIFF");
            }
            int channels = 1;
            int sampleRate = 16000;
            int bits = 16;
            int dataStart = -1;
            int dataLength = 0;
            int pos = 12;
            while (pos + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4);
                if (id == "fmt ")
                {
                    channels = BitConverter.ToInt16(b, pos + 10);
                    sampleRate = BitConverter.ToInt32(b, pos + 12);
                    bits = BitConverter.ToInt16(b, pos + 22);
                }
                else if (id == "data")
                {
                    dataStart = pos + 8;
                    dataLength = Mathf.Min(size, b.Length - dataStart);
                    break;
                }
                if (size < 0)
                {
                    break;
                }
                // Odd-sized chunks carry one pad byte.
                pos += 8 + size + (size & 1);
            }
            if (dataStart < 0 || bits != 16 || channels < 1)
            {
                throw new InvalidDataException($"unsupported WAV (bits={bits}, ch={channels})");
            }
            int frames = dataLength / (2 * channels);
            float[] samples = new float[frames * channels];
            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] = BitConverter.ToInt16(b, dataStart + i * 2) / 32768f;
            }
            AudioClip clip = AudioClip.Create("CST_" + name, frames, channels, sampleRate, false);
            SetDataMethod.Invoke(clip, new object[] { samples, 0 });
            return clip;
        }
    }
}
