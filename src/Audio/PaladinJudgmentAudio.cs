/*
 * Plays three sound effects, chosen by a kind index from 0 to 2, and shares them with other
 * clients through a routed RPC registered under RpcName. A kind picks the clip name, volume and
 * audible range from four parallel arrays, and the string-based PlayAt builds a one-shot 3D source
 * that is destroyed after the clip. Register must have run before remote messages can reach
 * OnReceive, which filters them and plays them through the same path without broadcasting again.
 * Clips are decoded from embedded WAV resources once and cached, and failed names are not loaded
 * again.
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
    // 심판의 일격 전용 효과음 — 재생이 끝나면 오브젝트째 파괴되는 자체 재생을 사용.
    //
    // 멀티플레이어: 발동한 쪽이 로컬 재생 후 모든 클라이언트로 브로드캐스트하고,
    // 수신한 클라이언트는 거리 한도(90m) 안이면 각자 로컬에서 재생한다.
    internal static class PaladinJudgmentAudio
    {
        internal const string Summon = "paladin_judgment_summon";
        internal const string Impact = "paladin_judgment_impact";
        internal const string Undying = "paladin_undying_trigger";
        internal const string RpcName = "CST_PaladinJudgmentAudio";

        // 수신측 거리 한도 — 이보다 먼 곳에서 난 소리는 재생하지 않는다.
        private const float ReceiveMaxDistance = 90f;

        /// <summary>
        /// Parallel to the three arrays below and indexed by kind, so all four must keep the same
        /// length and order: kind 1 means Impact at volume 1, full within 6 m and silent past 70 m.
        /// </summary>
        private static readonly string[] ClipNames = new[] { Summon, Impact, Undying };
        private static readonly float[] Volumes = new[] { 0.9f, 1f, 0.9f };
        private static readonly float[] MinDistances = new[] { 4f, 6f, 4f };
        private static readonly float[] MaxDistances = new[] { 40f, 70f, 40f };

        private static readonly Dictionary<string, AudioClip> Cache = new Dictionary<string, AudioClip>();
        private static readonly HashSet<string> Failed = new HashSet<string>();
        private static readonly MethodInfo SetDataMethod = typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) });
        private static AudioMixerGroup _sfxGroup;
        private static bool _sfxGroupTried;

        // 발동 측 진입점 — pos에서 재생에 성공하면 모든 클라이언트로 브로드캐스트한다.
        internal static bool PlaySummon(Vector3 pos) => PlayKind(0, pos);
        internal static bool PlayImpact(Vector3 pos) => PlayKind(1, pos);
        internal static bool PlayUndying(Vector3 pos) => PlayKind(2, pos);

        /// <summary>
        /// Only a successful local play is broadcast, so a client whose clip failed to load sends
        /// nothing.
        /// </summary>
        private static bool PlayKind(int kind, Vector3 pos)
        {
            if (!PlayAt(kind, pos)) return false;
            Broadcast(kind, pos);
            return true;
        }

        internal static void Register()
        {
            // Uses the RPC instance without a null check, so it has to be called after that
            // instance exists.
            ZRoutedRpc.instance.Register<int, Vector3, Vector3>(RpcName, OnReceive);
        }

        // 모든 클라이언트로 전송하고, 거리 판정은 수신측에서 한다.
        private static void Broadcast(int kind, Vector3 pos)
        {
            if (ZRoutedRpc.instance == null) return;
            // OnReceive does not use the third Vector3, which is sent as zero; exceptions from the
            // send are logged rather than thrown.
            try { ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, kind, pos, Vector3.zero); }
            catch (Exception ex) { Plugin.Log.LogWarning("[심판의 일격] audio broadcast failed: " + ex.Message); }
        }

        internal static void OnReceive(long sender, int kind, Vector3 pos, Vector3 data)
        {
            // A message carrying this client's own UID is ignored, since PlayKind already played
            // the sound here before broadcasting.
            if (sender == ZNet.GetUID()) return;
            Player player = Player.m_localPlayer;
            // The kind arrives over the network, so it is range-checked before it indexes the
            // arrays.
            if (player == null || kind < 0 || kind >= ClipNames.Length) return;
            // Compared squared, so the limit is 8100: a sound 100 m away (10000) is skipped and
            // one 80 m away (6400) plays.
            if ((player.transform.position - pos).sqrMagnitude > ReceiveMaxDistance * ReceiveMaxDistance) return;
            PlayAt(kind, pos);
        }

        private static bool PlayAt(int kind, Vector3 pos)
        {
            return PlayAt(ClipNames[kind], pos, Volumes[kind], MinDistances[kind], MaxDistances[kind], 0f);
        }

        /// <summary>
        /// A positive delay starts the source late and pushes destruction back by the same amount:
        /// delay 0.5 with a 2 s clip destroys the object at 2.8 s. The kind overload always passes
        /// 0.
        /// </summary>
        private static bool PlayAt(string name, Vector3 pos, float volume, float minDistance, float maxDistance, float delay)
        {
            try
            {
                AudioClip clip = Get(name);
                if (clip == null) return false;
                GameObject go = new GameObject("PaladinJudgmentSfx_" + name);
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
                AudioMixerGroup grp = GetSfxGroup();
                if (grp != null) src.outputAudioMixerGroup = grp;
                if (delay > 0f) src.PlayDelayed(delay); else src.Play();
                UnityEngine.Object.Destroy(go, delay + clip.length + 0.3f);
                return true;
            }
            catch (Exception ex)
            {
                Log.LogWarning("[심판의 일격] sfx play failed(" + name + "): " + ex.Message);
                return false;
            }
        }

        private static AudioMixerGroup GetSfxGroup()
        {
            // Until the prefab exists each call looks again; after that the stored group, possibly
            // null, is returned.
            if (_sfxGroup != null || _sfxGroupTried) return _sfxGroup;
            GameObject prefab = SimpleVFX.GetPrefab("sfx_oozebomb_explode");
            if (prefab == null) return null;
            _sfxGroupTried = true;
            AudioSource source = prefab.GetComponentInChildren<AudioSource>(true);
            if (source != null) _sfxGroup = source.outputAudioMixerGroup;
            return _sfxGroup;
        }

        private static AudioClip Get(string name)
        {
            AudioClip cached;
            if (Cache.TryGetValue(name, out cached) && cached != null) return cached;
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
                        Log.LogWarning("[심판의 일격] 효과음 리소스 없음: " + res + " - 바닐라 사운드만 재생");
                        return null;
                    }
                    MemoryStream ms = new MemoryStream();
                    stream.CopyTo(ms);
                    return Decode(name, ms.ToArray());
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("[심판의 일격] 효과음 로드 실패(" + name + "): " + ex.Message + " - 바닐라 사운드만 재생");
                return null;
            }
        }

        private static AudioClip Decode(string name, byte[] b)
        {
            // Needs at least a 44-byte header starting with the RIFF tag; the throw is caught by
            // Load.
            if (b.Length < 44 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F')
                throw new InvalidDataException("RIFF 아님");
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
                    bits = BitConverter.ToInt16(b, i + 22);
                }
                else if (chunk == "data")
                {
                    dataOffset = i + 8;
                    // Clamped so a data chunk declaring more bytes than the buffer holds is read
                    // only to the buffer's end.
                    dataLen = Mathf.Min(size, b.Length - dataOffset);
                    break;
                }
                // Odd-sized chunks carry a pad byte: size 3 advances 8 + 3 + 1 = 12 bytes.
                i += 8 + size + (size & 1);
            }
            if (dataOffset < 0 || bits != 16 || channels < 1)
                throw new InvalidDataException("지원하지 않는 WAV(bits=" + bits + ", ch=" + channels + ")");
            // Partial frames are dropped: 10 bytes in stereo give 2 frames and 4 samples, and the
            // last 2 bytes are ignored.
            int frames = dataLen / (2 * channels);
            float[] samples = new float[frames * channels];
            for (int s = 0; s < samples.Length; s++)
                samples[s] = BitConverter.ToInt16(b, dataOffset + s * 2) / 32768f;
            AudioClip clip = AudioClip.Create("CST_" + name, frames, channels, sampleRate, false);
            // Fills the whole clip from sample offset 0 through the SetData method found by
            // reflection.
            SetDataMethod.Invoke(clip, new object[] { samples, 0 });
            return clip;
        }
    }
}
