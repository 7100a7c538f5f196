/*
 * Plays one embedded Ogg Vorbis clip through a single manager object that is created on first
 * access to Instance and survives scene loads. PlayOnce throttles calls to one per 1.2 seconds
 * and, while the clip is missing, starts a coroutine that writes the resource bytes to a temporary
 * file, loads that file through UnityWebRequest and plays the result. The loaded clip stays on the
 * instance, so later calls play it directly on one shared AudioSource. A failed load leaves the
 * clip null, and the next PlayOnce tries again.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using JaldaRel.SkillTree;
using static JaldaRel.Plugin;

namespace JaldaRel.Audio
{
    public class HeroAwakensSoundManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the Instance getter; Unity's null check on a destroyed manager makes the next
        /// access create a new one.
        /// </summary>
        private static HeroAwakensSoundManager _instance;
        private const string ResourceName = "JaldaRel.asset.Resources.HeroAwakens";
        private AudioSource oneShotSource;
        private AudioClip clip;
        private bool isLoading;
        /// <summary>
        /// Starts far in the past so the first PlayOnce always passes the 1.2 s throttle.
        /// </summary>
        private float lastPlayTime = -999f;
        private const float MinReplayInterval = 1.2f;

        public static HeroAwakensSoundManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    GameObject managerObject = new GameObject("HeroAwakensSoundManager");
                    UnityEngine.Object.DontDestroyOnLoad(managerObject);
                    _instance = managerObject.AddComponent<HeroAwakensSoundManager>();
                }
                return _instance;
            }
        }

        public void PlayOnce(float volume = 1f)
        {
            // The timestamp is taken even when the call only starts a load, so a second call
            // within 1.2 s is dropped; calls after that while loading still do nothing.
            if (UnityEngine.Time.time - lastPlayTime < MinReplayInterval)
                return;
            lastPlayTime = UnityEngine.Time.time;
            if (clip != null)
            {
                PlayClip(volume);
                return;
            }
            if (!isLoading)
            {
                isLoading = true;
                StartCoroutine(LoadAndPlay(volume));
            }
        }

        private void PlayClip(float volume)
        {
            if (oneShotSource == null)
                oneShotSource = gameObject.AddComponent<AudioSource>();
            oneShotSource.PlayOneShot(clip, volume * SkillTreeConfig.SfxMasterValue);
        }

        private IEnumerator LoadAndPlay(float volume)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            byte[] audioData;
            using (Stream stream = assembly.GetManifestResourceStream(ResourceName))
            {
                if (stream == null)
                {
                    Log.LogWarning("[HeroAwakensSound] 리소스를 찾을 수 없음: JaldaRel.asset.Resources.HeroAwakens");
                    isLoading = false;
                    yield break;
                }
                audioData = new byte[stream.Length];
                stream.Read(audioData, 0, audioData.Length);
            }

            // A fresh GUID per load keeps the name from colliding with another temporary file.
            string tempPath = Path.Combine(Application.temporaryCachePath, $"temp_heroawakens_{Guid.NewGuid()}.ogg");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(tempPath));
                File.WriteAllBytes(tempPath, audioData);
            }
            catch (Exception ex)
            {
                Log.LogError("[HeroAwakensSound] 임시 파일 생성 실패: " + ex.Message);
                isLoading = false;
                yield break;
            }

            // The path becomes a file URL with forward slashes so UnityWebRequest can read the
            // temporary file from disk.
            using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip("file:///" + tempPath.Replace("\\", "/"), AudioType.OGGVORBIS))
            {
                www.timeout = 10;
                yield return www.SendWebRequest();
                if (www.result == UnityWebRequest.Result.Success)
                {
                    AudioClip loaded = DownloadHandlerAudioClip.GetContent(www);
                    if (loaded != null && loaded.length > 0f)
                    {
                        loaded.name = "HeroAwakens";
                        clip = loaded;
                        PlayClip(volume);
                    }
                    else
                    {
                        Log.LogError("[HeroAwakensSound] AudioClip이 유효하지 않음");
                    }
                }
                else
                {
                    Log.LogError("[HeroAwakensSound] AudioClip 로드 실패: " + www.error);
                }
            }

            // Once the request finishes the temporary file is removed, success or not, and delete
            // errors are ignored; clearing isLoading lets a later PlayOnce retry while clip is
            // still null.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); }
            catch { }
            isLoading = false;
        }
    }
}
