/*
 * Plays three swing sound effects that are loaded on first use from OGG resources embedded in the
 * assembly, all through one persistent one-shot AudioSource. PlaySwing maps a 1-based swing number
 * onto a clip slot. A cached clip plays at once; otherwise the LoadAndPlay coroutine writes the
 * resource bytes to a temporary file, loads them through UnityWebRequest, caches the clip, plays
 * it and deletes the file. The clips and loading arrays use the same index as ResourceNames, and a
 * slot's loading flag allows only one load at a time for that slot.
 */
using System;
using System.Collections;
using System.IO;
using JaldaRel.SkillTree;
using UnityEngine;
using UnityEngine.Networking;

namespace JaldaRel.Audio
{
    /// <summary>
    /// "Pole Swing" sound effect.
    /// Three swing variants cycle in order.
    /// </summary>
    public class PoleSwingSoundManager : MonoBehaviour
    {
        private static PoleSwingSoundManager _instance;
        /// <summary>
        /// Creates the host GameObject on first access and marks it DontDestroyOnLoad, so the
        /// instance and its cached clips persist across scene loads.
        /// </summary>
        public static PoleSwingSoundManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    var go = new GameObject("PoleSwingSoundManager");
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<PoleSwingSoundManager>();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Array order decides which file each swing number plays: swing 1 uses the first entry,
        /// swing 2 the second, and so on.
        /// </summary>
        private static readonly string[] ResourceNames =
        {
            "JaldaRel.asset.Resources.Pole_swing_3.ogg",
            "JaldaRel.asset.Resources.Pole_swing_5.ogg",
            "JaldaRel.asset.Resources.Pole_swing_1.ogg",
        };

        /// <summary>
        /// Both arrays are indexed like ResourceNames, so their fixed size of 3 must stay equal to
        /// ResourceNames.Length.
        /// </summary>
        private readonly AudioClip[] clips = new AudioClip[3];
        private readonly bool[] loading = new bool[3];
        private AudioSource oneShotSource;

        /// <param name="swingNumber1Based">1/2/3 is played as 1->2->3->1...</param>
        public void PlaySwing(int swingNumber1Based, float volume = 1.0f)
        {
            // C# % keeps the sign of the dividend, so adding Length before the second % keeps the
            // index non-negative: swing 4 gives (3 % 3 + 3) % 3 = 0, and swing 0 gives (-1 % 3 +
            // 3) % 3 = 2.
            int index = ((swingNumber1Based - 1) % ResourceNames.Length + ResourceNames.Length) % ResourceNames.Length;
            if (clips[index] != null)
            {
                PlayClip(index, volume);
                return;
            }
            // A request for a slot that is still loading is dropped, not queued, so only the call
            // that started the load gets a sound.
            if (loading[index]) return;
            loading[index] = true;
            StartCoroutine(LoadAndPlay(index, volume));
        }

        private void PlayClip(int index, float volume)
        {
            // The source is created on the first play and then reused; PlayOneShot lets
            // overlapping swings mix on it, with the volume scaled by the global SFX master value.
            if (oneShotSource == null) oneShotSource = gameObject.AddComponent<AudioSource>();
            oneShotSource.PlayOneShot(clips[index], volume * SkillTreeConfig.SfxMasterValue);
        }

        private IEnumerator LoadAndPlay(int index, float volume)
        {
            string resourceName = ResourceNames[index];
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            byte[] audioData;
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    Plugin.Log.LogWarning($"[PoleSwingSound] 리소스를 찾을 수 없음: {resourceName}");
                    // Clearing the flag lets a later PlaySwing try this slot again.
                    loading[index] = false;
                    yield break;
                }
                audioData = new byte[stream.Length];
                stream.Read(audioData, 0, audioData.Length);
            }

            // The Guid gives every load its own file name, so loads of different slots never write
            // to the same path.
            string tempPath = Path.Combine(Application.temporaryCachePath,
                $"temp_poleswing_{index}_{Guid.NewGuid()}.ogg");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(tempPath));
                File.WriteAllBytes(tempPath, audioData);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[PoleSwingSound] 임시 파일 생성 실패: {e.Message}");
                loading[index] = false;
                yield break;
            }

            using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip("file:///" + tempPath.Replace("\\", "/"), AudioType.OGGVORBIS))
            {
                www.timeout = 10;
                // The coroutine resumes when the request finishes or after the 10-second timeout.
                yield return www.SendWebRequest();

                if (www.result == UnityWebRequest.Result.Success)
                {
                    AudioClip loaded = DownloadHandlerAudioClip.GetContent(www);
                    // A null or zero-length clip is not cached, so the next call for this slot
                    // loads again.
                    if (loaded != null && loaded.length > 0)
                    {
                        loaded.name = resourceName;
                        clips[index] = loaded;
                        PlayClip(index, volume);
                    }
                    else
                    {
                        Plugin.Log.LogError("[PoleSwingSound] AudioClip이 유효하지 않음");
                    }
                }
                else
                {
                    Plugin.Log.LogError($"[PoleSwingSound] AudioClip 로드 실패: {www.error}");
                }
            }

            // Any error while deleting the temporary file is ignored, so cleanup cannot break the
            // coroutine.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }

            // Reached after success and after a failed request, so a failed slot is retried on its
            // next PlaySwing.
            loading[index] = false;
        }
    }
}
