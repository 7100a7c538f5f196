/*
 * Silences game music while a coin's own music plays, then fades it back in. Begin lazily creates
 * one persistent ducker that saves the master music volume and holds it at zero until the coin
 * source stops after having played, is destroyed, or 40 unheld seconds pass; it then ramps back
 * over 1.5 seconds. FadeOut separately fades any AudioSource on its own throwaway object.
 */
using UnityEngine;

namespace JaldaRel.SkillTree
{
    /// <summary>
    /// 코인 음악이 재생되는 동안 게임 마스터 음악 볼륨을 0으로 낮추고,
    /// 코인 음악이 끝나거나 최대 대기 시간이 지나면 원래 볼륨으로 서서히 되돌린다.
    /// </summary>
    public class RiftCoinBgmDucker : MonoBehaviour
    {
        private const float ResumeFadeSeconds = 1.5f;
        private const float MaxDuckSeconds = 40f;
        private static RiftCoinBgmDucker _instance;

        private AudioSource _source;
        private float _savedVolume;
        private float _elapsed;
        private float _ramp;
        private bool _ducked;
        private bool _ramping;
        private bool _sourceStarted;
        private bool _hold;

        /// <summary>_hold=true인 동안 최대 대기 시간 카운트를 멈추고, false로 해제되면 이어서 센다.</summary>
        internal static void Hold(bool hold)
        {
            if (_instance != null) _instance._hold = hold;
        }

        internal static void Begin(AudioSource coinMusic)
        {
            if (coinMusic == null) return; // 코인 음악 없이 시작된 코인 - 이 기능은 자연히 노옵
            if (_instance == null)
            {
                var go = new GameObject("JaldaRel_RiftCoinBgmDucker");
                Object.DontDestroyOnLoad(go);
                _instance = go.AddComponent<RiftCoinBgmDucker>();
            }
            _instance.StartDuck(coinMusic);
        }

        private void StartDuck(AudioSource coinMusic)
        {
            _source = coinMusic;
            _sourceStarted = false;
            _elapsed = 0f;
            // Saved only on the first duck, so a second coin arriving while music is already at
            // zero does not record zero as the volume to restore.
            if (!_ducked)
            {
                _savedVolume = MusicMan.m_masterMusicVolume;
                _ducked = true;
            }
            // Cancels a resume ramp in progress; the new coin restarts the wait.
            _ramping = false;
            MusicMan.m_masterMusicVolume = 0f;
            enabled = true;
        }

        private void Update()
        {
            if (!_ducked) { enabled = false; return; }

            if (_ramping)
            {
                // Unscaled time keeps the fade and the 40 second limit running while the game is
                // paused or slowed.
                _ramp += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(_ramp / ResumeFadeSeconds);
                // Linear ramp from zero: with a saved volume of 0.8, after 0.75 seconds t is 0.5
                // and the volume 0.4.
                MusicMan.m_masterMusicVolume = _savedVolume * t;
                if (t >= 1f) Finish();
                return;
            }

            if (!_hold) _elapsed += Time.unscaledDeltaTime; // 보류 중에는 최대 대기 시간을 세지 않음
            bool playing = _source != null && _source.isPlaying;
            // The source may not be playing yet on the first frames, so it only counts as ended
            // after it has been seen playing.
            if (playing) _sourceStarted = true;
            bool ended = (_source == null || (_sourceStarted && !playing)) || _elapsed > MaxDuckSeconds;
            if (ended)
            {
                _ramping = true;
                _ramp = 0f;
            }
            else
            {
                // Rewritten every frame so the volume stays at zero even if something else raises
                // it meanwhile.
                MusicMan.m_masterMusicVolume = 0f;
            }
        }

        private void Finish()
        {
            MusicMan.m_masterMusicVolume = _savedVolume;
            _ducked = false;
            _ramping = false;
            _source = null;
            enabled = false;
        }

        /// <summary>
        /// AudioSource를 지정 시간 동안 페이드아웃한 뒤 정지한다.
        /// destroySource=true면 부모에서 분리해 페이드가 끝난 뒤 GO째 파괴하고,
        /// false면 정지 후 볼륨을 restoreVolume으로 되돌려 다음 재생에 대비한다.
        /// </summary>
        internal static void FadeOut(AudioSource source, float seconds, bool destroySource, float restoreVolume)
        {
            if (source == null) return;
            // Detaching lets the fade continue even if the source's former parent is destroyed.
            if (destroySource) source.transform.SetParent(null, worldPositionStays: true);
            var go = new GameObject("JaldaRel_RiftCoinMusicFader");
            Object.DontDestroyOnLoad(go);
            go.AddComponent<RiftCoinMusicFader>().Run(source, seconds, destroySource, restoreVolume);
        }

        private void OnDestroy()
        {
            // Restores the saved volume if the ducker is destroyed mid-duck.
            if (_ducked) MusicMan.m_masterMusicVolume = _savedVolume;
            if (_instance == this) _instance = null;
        }
    }

    internal class RiftCoinMusicFader : MonoBehaviour
    {
        internal void Run(AudioSource source, float seconds, bool destroySource, float restoreVolume)
        {
            StartCoroutine(Fade(source, seconds, destroySource, restoreVolume));
        }

        private System.Collections.IEnumerator Fade(AudioSource source, float seconds, bool destroySource, float restoreVolume)
        {
            float start = source != null ? source.volume : 0f;
            // The loop also ends if the source is destroyed; with seconds at zero or less it stops
            // at once without fading.
            for (float t = 0f; t < seconds && source != null; t += Time.unscaledDeltaTime)
            {
                source.volume = Mathf.Lerp(start, 0f, t / seconds);
                yield return null;
            }
            if (source != null)
            {
                source.Stop();
                source.loop = false;
                if (destroySource) Object.Destroy(source.gameObject);
                else source.volume = restoreVolume;
            }
            // Each fader removes itself after its single fade.
            Object.Destroy(gameObject);
        }
    }
}
