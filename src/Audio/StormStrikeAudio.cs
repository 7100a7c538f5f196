/*
 * Plays the positional sound effects for a rogue skill. PlayCast and PlaySlam fire single cues,
 * while PlayStorm starts a coroutine on the local player that plays launch, move-loop, return,
 * turn and end sounds at times worked out from the skill parameters. Every sound passes through
 * CreateSource, which builds a temporary GameObject holding a 3D AudioSource with linear rolloff,
 * scales its volume by the SFX master setting and routes it to a mixer group taken from a game
 * prefab. Clips are loaded from embedded 16-bit WAV resources the first time they are needed and
 * then cached, and a name that fails to load is remembered and not loaded again. The clip cache,
 * the failure set, the slam timestamp and the mixer group are static, so every call shares them.
 */
using System.Collections;
using System.Collections.Generic;
using JaldaRel.SkillTree;
using UnityEngine;
using UnityEngine.Audio;

namespace JaldaRel.Audio
{
    // 폭풍일격(로그 스킬) - 전신부적 구체 연출의 효과음.
    //  - 스킬 버튼: stormstrike_cast / 구체 At-좌표 도착: stormstrike_slam
    //  - 발사: stormstrike_launch / 이동 루프: stormstrike_move / 구체 회전: stormstrike_turn
    //  - 회수 시작: stormstrike_return / 종료: stormstrike_end
    internal static class StormStrikeAudio
    {
        /// <summary>
        /// Each name is loaded from the embedded resource
        /// JaldaRel.asset.Resources.&lt;name&gt;.wav.
        /// </summary>
        private const string Cast = "stormstrike_cast";
        private const string Launch = "stormstrike_launch";
        private const string Move = "stormstrike_move";
        private const string Turn = "stormstrike_turn";
        private const string Return = "stormstrike_return";
        private const string End = "stormstrike_end";
        private const string Slam = "stormstrike_slam";

        /// <summary>
        /// Base volumes, before multiplication by SfxMasterValue in CreateSource and in the
        /// per-frame fades.
        /// </summary>
        private const float CastVolume = 0.7f;
        private const float LaunchVolume = 0.7f;
        /// <summary>
        /// Used for a launch time that belongs to one orb alone, while a time shared by several
        /// orbs gets LaunchVolume.
        /// </summary>
        private const float StaggeredLaunchVolume = 0.35f;
        private const float MoveVolume = 0.35f;
        private const float TurnVolume = 0.6f;
        private const float ReturnVolume = 0.6f;
        private const float EndVolume = 0.7f;
        private const float SlamVolume = 0.8f;
        private const float MinDistance = 5f;
        private const float MaxDistance = 40f;
        /// <summary>
        /// Seconds over which the move loop ramps from silence to full volume after the first
        /// launch.
        /// </summary>
        private const float MoveFadeIn = 0.15f;
        private const float SlamMinInterval = 0.25f;

        private static readonly Dictionary<string, AudioClip> Cache
            = new Dictionary<string, AudioClip>();
        private static readonly HashSet<string> Failed = new HashSet<string>();
        private static readonly System.Reflection.MethodInfo SetDataMethod
            = typeof(AudioClip).GetMethod("SetData",
                new System.Type[] { typeof(float[]), typeof(int) });
        /// <summary>
        /// Starts at -10 so the first slam passes the interval check even when Time.time is near 0.
        /// </summary>
        private static float _lastSlamTime = -10f;
        private static AudioMixerGroup _sfxGroup;
        /// <summary>
        /// Set only once the prefab has been found, so the lookup repeats until the prefab exists
        /// and then runs a single time, even if it yields no group.
        /// </summary>
        private static bool _sfxGroupTried;

        internal static bool PlayCast(Vector3 pos)
        {
            return PlayOneShot(Cast, pos, CastVolume, MinDistance) != null;
        }

        internal static bool PlaySlam(Vector3 pos)
        {
            // A slam within 0.25 s of the last one that played is dropped, and the timestamp moves
            // only when playback really started, so a failed load does not block the next slam.
            if (Time.time - _lastSlamTime < SlamMinInterval) return false;
            if (PlayOneShot(Slam, pos, SlamVolume, MinDistance) == null) return false;
            _lastSlamTime = Time.time;
            return true;
        }

        internal static void PlayStorm(
            RogueStormStrike.StormParams p)
        {
            // The coroutine runs on the local player, so nothing plays without one, and Unity
            // stops the sequence if that player object is disabled or destroyed.
            Player player = Player.m_localPlayer;
            if (player == null) return;
            player.StartCoroutine(StormRoutine(p));
        }

        private static IEnumerator StormRoutine(
            RogueStormStrike.StormParams p)
        {
            float outT = p.OutboundTime;
            float total = p.TotalTime;
            float[] launches = RogueStormStrike.LaunchDelays(p);
            float[] returnDelays = RogueStormStrike.ReturnDelays(p);
            float returnAt = float.MaxValue, turnAt = 0f, moveEnd = 0f;
            // Each orb turns at launch + outbound time + its own return delay, and returnDelays
            // must be at least as long as launches. Example: launches {0, 0.2}, outT 1, delays {0,
            // 0.1} and returnDuration 0.5 give turns 1.0 and 1.3, so returnAt = 1.0, turnAt = 1.3
            // and moveEnd = 1.8.
            for (int i = 0; i < launches.Length; i++)
            {
                float turn = launches[i] + outT + returnDelays[i];
                returnAt = Mathf.Min(returnAt, turn);
                turnAt = Mathf.Max(turnAt, turn);
                moveEnd = Mathf.Max(moveEnd, turn + p.returnDuration);
            }
            // Sorting comes after the pairing loop above, so each delay still matches its unsorted
            // launch, and launches must not be empty because index 0 is read.
            System.Array.Sort(launches);
            float firstLaunch = launches[0];
            // The 0.01 floor keeps the fade-out divisor above zero when returnDuration is 0.
            float fadeLen = Mathf.Max(0.01f, moveEnd - turnAt);

            var launchTimes = new List<float>();
            var launchVolumes = new List<float>();
            // Launch times within 0.0001 s of a group's first time are merged into one sound.
            // Example: {0, 0, 0.5} gives times {0, 0.5} with volumes {0.7, 0.35}.
            for (int i = 0; i < launches.Length;)
            {
                int j = i;
                while (j + 1 < launches.Length && launches[j + 1] - launches[i] <= 0.0001f) j++;
                bool simultaneous = j > i;
                launchTimes.Add(launches[i]);
                launchVolumes.Add(simultaneous ? LaunchVolume : StaggeredLaunchVolume);
                i = j + 1;
            }
            int nextLaunch = 0;

            AudioSource move = null;
            bool moveStarted = false;
            AudioSource ret = null;
            float retFade = 0f;
            bool returned = false, turned = false;
            float start = Time.time;
            // Runs once per frame until the total time has passed, and the boolean flags make each
            // cue fire only once.
            while (Time.time - start < total)
            {
                float t = Time.time - start;
                // This is a loop rather than an if, so a long frame that passes several launch
                // times still plays each of them.
                while (nextLaunch < launchTimes.Count && t >= launchTimes[nextLaunch])
                {
                    PlayOneShot(Launch, p.origin,
                        launchVolumes[nextLaunch],
                        MinDistance);
                    nextLaunch++;
                }
                if (!moveStarted && t >= firstLaunch)
                {
                    moveStarted = true;
                    // The move loop starts at volume 0 and the envelope below fades it in. It is
                    // destroyed after total + 1 s as a backstop, and also right after the loop
                    // ends.
                    move = CreateSource(
                        Move, p.origin, 0f, MinDistance, true);
                    if (move != null)
                    {
                        move.Play();
                        Object.Destroy(move.gameObject,
                            total + 1f);
                    }
                }
                if (!returned && t >= returnAt)
                {
                    returned = true;
                    ret = PlayOneShot(Return, p.origin, ReturnVolume,
                        Mathf.Max(MinDistance, p.range));
                    if (ret != null)
                        retFade = Mathf.Max(0.1f,
                            Mathf.Min(ret.clip.length,
                                p.returnDuration));
                }
                if (!turned && t >= turnAt)
                {
                    turned = true;
                    PlayOneShot(Turn, p.origin, TurnVolume,
                        Mathf.Max(MinDistance, p.range));
                }
                // 소리가 다 따라오기 전에 구체는 돌아갔으므로, 소리만 부드럽게 페이드로 비운다.
                float master = SkillTreeConfig.SfxMasterValue;
                if (move != null)
                {
                    // The envelope is fade-in times fade-out. Example: firstLaunch 0, turnAt 1.3,
                    // fadeLen 0.5 and t = 1.55 give 1 × (1 − 0.5) = 0.5, so the volume is 0.35 ×
                    // master × 0.5.
                    float env = Mathf.Clamp01(
                            (t - firstLaunch) / MoveFadeIn)
                        * (1 - Mathf.Clamp01(
                            (t - turnAt) / fadeLen));
                    move.volume = MoveVolume * master * env;
                }
                if (ret != null)
                    ret.volume = ReturnVolume * master * (1 - Mathf.Clamp01((t - returnAt) / retFade));
                yield return null;
            }
            if (move != null) Object.Destroy(move.gameObject);
            PlayOneShot(End, p.origin, EndVolume, MinDistance);
        }

        private static AudioSource PlayOneShot(
            string name, Vector3 pos,
            float volume, float minDistance)
        {
            // The source is returned so that callers can keep changing its volume, and null means
            // nothing played.
            var s = CreateSource(
                name, pos, volume, minDistance, false);
            if (s == null) return null;
            s.Play();
            // Each one-shot object removes itself 0.3 s after its clip ends.
            Object.Destroy(s.gameObject,
                s.clip.length + 0.3f);
            return s;
        }

        private static AudioSource CreateSource(
            string name, Vector3 pos,
            float volume, float minDistance, bool loop)
        {
            // Any exception is logged and turned into null, so a sound failure never breaks the
            // skill code that called it.
            try
            {
                AudioClip clip = Get(name);
                if (clip == null) return null;
                var go = new GameObject(
                    "StormStrikeSfx_" + name);
                go.transform.position = pos;
                var src = go.AddComponent<AudioSource>();
                src.clip = clip;
                src.volume = volume
                    * SkillTreeConfig.SfxMasterValue;
                src.loop = loop;
                src.playOnAwake = false;
                src.spatialBlend = 1f; // 3D
                src.rolloffMode
                    = AudioRolloffMode.Linear;
                src.minDistance
                    = Mathf.Min(minDistance,
                        MaxDistance - 1f);
                src.maxDistance = MaxDistance;
                AudioMixerGroup group = GetSfxGroup();
                if (group != null)
                    src.outputAudioMixerGroup = group;
                return src;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"[폭풍일격] sfx play failed({name}): {e.Message}");
                return null;
            }
        }

        // 화폭발(sfx_oozebomb_explode)이 쓰는 믹서 그룹을 그 프리팹의 AudioSource에서
        // 역으로 얻어 구체 소리에도 같은 그룹을 연결한다.
        private static AudioMixerGroup GetSfxGroup()
        {
            // Returns the cached group, or null after one completed attempt that found none.
            if (_sfxGroup != null || _sfxGroupTried) return _sfxGroup;
            GameObject prefab = SimpleVFX.GetPrefab("sfx_oozebomb_explode");
            if (prefab == null) return null; // 아직 미로드 - 다음 호출에서 재시도
            _sfxGroupTried = true;
            var src = prefab.GetComponentInChildren<AudioSource>(true);
            if (src != null) _sfxGroup = src.outputAudioMixerGroup;
            return _sfxGroup;
        }

        private static AudioClip Get(string name)
        {
            // A cached clip that Unity has destroyed compares equal to null, so it falls through
            // and loads again.
            if (Cache.TryGetValue(name, out AudioClip c)
                && c != null) return c;
            if (Failed.Contains(name)) return null;
            AudioClip clip = Load(name);
            if (clip == null) Failed.Add(name);
            else Cache[name] = clip;
            return clip;
        }

        private static AudioClip Load(string name)
        {
            string resource = "JaldaRel.asset."
                + "Resources." + name + ".wav";
            try
            {
                var asm = System.Reflection.Assembly
                    .GetExecutingAssembly();
                using (var stream = asm
                    .GetManifestResourceStream(resource))
                {
                    if (stream == null)
                    {
                        Plugin.Log.LogWarning($"[폭풍일격] 효과음 리소스 없음: {resource} - 이 소리는 건너뜀");
                        return null;
                    }
                    var ms = new System.IO.MemoryStream();
                    stream.CopyTo(ms);
                    // The whole resource is copied into memory before decoding, and exceptions
                    // thrown by Decode are caught below.
                    return Decode(name, ms.ToArray());
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"[폭풍일격] 효과음 로드 실패({name}): {e.Message}"
                    + " - 이 소리는 건너뜀");
                return null;
            }
        }

        private static AudioClip Decode(string name, byte[] b)
        {
            // Needs at least 44 bytes and a RIFF tag, otherwise it throws, and Load logs the
            // error.
            if (b.Length < 44 || b[0] != (byte)'R'
                || b[1] != (byte)'I' || b[2] != (byte)'F'
                || b[3] != (byte)'F')
                throw new System.IO.InvalidDataException(
                    "RIFF 아님");
            // These defaults apply when no fmt chunk comes before the data chunk.
            int ch = 1, sampleRate = 16000,
                bits = 16, dataOff = -1, dataLen = 0;
            // The chunk scan starts after the 12-byte RIFF header: the tag, the size and the form
            // type.
            int i = 12;
            while (i + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII
                    .GetString(b, i, 4);
                int size = System.BitConverter
                    .ToInt32(b, i + 4);
                if (id == "fmt ")
                {
                    // These are the standard fmt layout offsets: channels at body offset 2, sample
                    // rate at 4 and bits per sample at 14, each 8 bytes past the chunk start.
                    ch = System.BitConverter.ToInt16(b, i + 10);
                    sampleRate = System.BitConverter
                        .ToInt32(b, i + 12);
                    bits = System.BitConverter
                        .ToInt16(b, i + 22);
                }
                else if (id == "data")
                {
                    dataOff = i + 8;
                    // The length is clamped to the bytes actually present, so a truncated file
                    // does not read past the end.
                    dataLen = Mathf.Min(size,
                        b.Length - dataOff);
                    break;
                }
                // Skips the 8-byte header plus the body, with one pad byte when the size is odd,
                // as RIFF word alignment requires.
                i += 8 + size + (size & 1);
            }
            // Only 16-bit PCM is accepted.
            if (dataOff < 0 || bits != 16 || ch < 1)
                throw new System.IO.InvalidDataException(
                    $"지원하지 않는 WAV(bits={bits}, ch={ch})");
            // Example: 88200 data bytes in stereo give 22050 frames, and any trailing partial
            // frame is dropped.
            int frames = dataLen / (2 * ch);
            var f = new float[frames * ch];
            for (int k = 0; k < f.Length; k++)
                f[k] = System.BitConverter.ToInt16(
                           b, dataOff + k * 2) / 32768f;
            var clip = AudioClip.Create(
                "CST_" + name, frames, ch, sampleRate, false);
            // Sample data is written through the reflected AudioClip.SetData(float[], int)
            // overload at offset 0.
            SetDataMethod.Invoke(clip,
                new object[] { f, 0 });
            return clip;
        }
    }
}
