// Stand-in for Unity's runtime (headless): AudioClip, made with AudioClip.Create; keeps its samples.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        // Interleaved samples, lengthSamples * channels of them.
        internal float[] m_Data;
        internal int m_Samples;
        internal int m_Channels;
        internal int m_Frequency;

        private AudioClip()
        {
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            var clip = new AudioClip();
            clip.name = name;
            clip.m_Samples = lengthSamples;
            clip.m_Channels = channels;
            clip.m_Frequency = frequency;
            clip.m_Data = new float[lengthSamples * channels];
            return clip;
        }

        // Writes the data from the sample offset on, wrapping round to the clip's start.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            // Unity refuses (with an error) an offset outside the clip.
            if (offsetSamples < 0 || offsetSamples >= m_Samples) return false;
            int total = m_Data.Length;
            int at = offsetSamples * m_Channels;
            int count = Math.Min(data.Length, total);
            int first = Math.Min(count, total - at);
            Array.Copy(data, 0, m_Data, at, first);
            if (count > first) Array.Copy(data, first, m_Data, 0, count - first);
            return true;
        }

        // Length in seconds.
        internal float Internal_Length
        {
            get { return (float)m_Samples / m_Frequency; }
        }
    }
}
