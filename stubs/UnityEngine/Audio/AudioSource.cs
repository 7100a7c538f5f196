// Stand-in for UnityEngine's AudioSource: settings kept, nothing heard; playing lasts from Play until the clip's length has passed in Time.time, unless looping.
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public sealed class AudioSource : Behaviour
    {
        private readonly List<KeyValuePair<AudioClip, float>> oneShots = new List<KeyValuePair<AudioClip, float>>();
        private bool started;
        private float startTime;
        private float pausedTime;

        public AudioClip clip { get; set; }

        public float volume { get; set; } = 1f;

        public bool loop { get; set; }

        public bool playOnAwake { get; set; } = true;

        public float spatialBlend { get; set; }

        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;

        public float minDistance { get; set; } = 1f;

        public float maxDistance { get; set; } = 500f;

        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        public bool isPlaying => MainPlaying() || PlayingOneShots().Length > 0;

        public float time
        {
            get
            {
                if (!MainPlaying())
                {
                    return started ? 0f : pausedTime;
                }
                float t = Time.time - startTime;
                if (t < 0f)
                {
                    return 0f;
                }
                return loop && clip.length > 0f ? t % clip.length : t;
            }
            set
            {
                if (MainPlaying())
                {
                    startTime = Time.time - value;
                }
                else
                {
                    started = false;
                    pausedTime = value;
                }
            }
        }

        public void Play()
        {
            PlayDelayed(0f);
        }

        public void PlayDelayed(float delay)
        {
            startTime = Time.time + delay - (started ? 0f : pausedTime);
            pausedTime = 0f;
            started = true;
        }

        /// <summary>
        /// The volumeScale argument is ignored, whereas Unity scales the one-shot's loudness by it;
        /// here each shot only counts as playing until Time.time passes its clip's length.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip != null)
            {
                oneShots.Add(new KeyValuePair<AudioClip, float>(clip, Time.time + clip.length));
            }
        }

        public void Stop()
        {
            started = false;
            pausedTime = 0f;
            oneShots.Clear();
        }

        /// <summary>
        /// Unity's AudioSource has no such member; it returns the one-shots still within their clip
        /// length, or none while the source is inactive or disabled.
        /// </summary>
        public AudioClip[] PlayingOneShots()
        {
            oneShots.RemoveAll(s => s.Key == null || Time.time >= s.Value);
            if (!isActiveAndEnabled)
            {
                return new AudioClip[0];
            }
            AudioClip[] clips = new AudioClip[oneShots.Count];
            for (int i = 0; i < clips.Length; i++)
            {
                clips[i] = oneShots[i].Key;
            }
            return clips;
        }

        private bool MainPlaying()
        {
            if (!started || clip == null || !isActiveAndEnabled)
            {
                return false;
            }
            if (!loop && Time.time >= startTime + clip.length)
            {
                started = false;
                return false;
            }
            return true;
        }
    }
}
