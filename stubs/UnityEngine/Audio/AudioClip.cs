// Stand-in for UnityEngine's AudioClip: a named clip of samples; length = samples / frequency; SetData keeps the sample data.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] data;

        private AudioClip()
        {
        }

        public int samples { get; private set; }

        public int channels { get; private set; }

        public int frequency { get; private set; }

        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        /// <summary>
        /// The stream argument is ignored and the full sample buffer is always allocated, whereas
        /// Unity's streamed clips pull their data through a reader callback.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
            {
                throw new ArgumentException("AudioClip.Create needs a positive length, channel count and frequency");
            }
            AudioClip clip = new AudioClip();
            clip.name = name;
            clip.samples = lengthSamples;
            clip.channels = channels;
            clip.frequency = frequency;
            clip.data = new float[(long)lengthSamples * channels];
            return clip;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0)
            {
                return false;
            }
            int start = offsetSamples * channels;
            int n = Math.Min(data.Length, this.data.Length - start);
            if (n <= 0)
            {
                return false;
            }
            Array.Copy(data, 0, this.data, start, n);
            return true;
        }
    }
}
