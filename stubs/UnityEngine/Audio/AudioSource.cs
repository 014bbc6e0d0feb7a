// Stand-in for Unity's runtime (headless): AudioSource and AudioListener. Sources play, stop and
// advance their time with the game clock (AudioSource.Internal_UpdateAll); nothing reaches a device.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Sources add themselves to a static list when added and leave it when removed, and
    /// Internal_UpdateAll advances each listed source by the game's dt, moving the clip's time and
    /// counting down its PlayOneShot sounds.
    /// </summary>
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2
    }

    public sealed class AudioListener : Behaviour
    {
        private static float s_Volume = 1f;

        public static float volume
        {
            get { return s_Volume; }
            set { s_Volume = value; }
        }

        internal static void Internal_Reset()
        {
            s_Volume = 1f;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private static readonly List<AudioSource> s_Sources = new List<AudioSource>();

        private AudioClip m_Clip;
        private bool m_Playing;
        private float m_Time;
        // Seconds left of each PlayOneShot sound still playing.
        private List<float> m_OneShots;
        private bool m_Loop;
        private bool m_PlayOnAwake = true;
        private float m_Volume = 1f;
        private float m_Pitch = 1f;
        private float m_SpatialBlend;
        private float m_DopplerLevel = 1f;
        private float m_MinDistance = 1f;
        private float m_MaxDistance = 500f;
        private AudioRolloffMode m_RolloffMode = AudioRolloffMode.Logarithmic;

        public AudioClip clip
        {
            get { return m_Clip; }
            set
            {
                if ((object)m_Clip == (object)value) return;
                // A new clip starts from its beginning and not playing, as Unity swaps it.
                m_Clip = value;
                m_Playing = false;
                m_Time = 0f;
            }
        }

        // True while the clip or a PlayOneShot sound plays.
        public bool isPlaying
        {
            get { return m_Playing || (m_OneShots != null && m_OneShots.Count > 0); }
        }

        public bool loop
        {
            get { return m_Loop; }
            set { m_Loop = value; }
        }

        public bool playOnAwake
        {
            get { return m_PlayOnAwake; }
            set { m_PlayOnAwake = value; }
        }

        public float volume
        {
            get { return m_Volume; }
            set { m_Volume = Mathf.Clamp01(value); }
        }

        public float pitch
        {
            get { return m_Pitch; }
            set { m_Pitch = Mathf.Clamp(value, -3f, 3f); }
        }

        public float spatialBlend
        {
            get { return m_SpatialBlend; }
            set { m_SpatialBlend = Mathf.Clamp01(value); }
        }

        public float dopplerLevel
        {
            get { return m_DopplerLevel; }
            set { m_DopplerLevel = Mathf.Clamp(value, 0f, 5f); }
        }

        public float minDistance
        {
            get { return m_MinDistance; }
            set { m_MinDistance = Mathf.Max(0f, value); }
        }

        public float maxDistance
        {
            get { return m_MaxDistance; }
            set { m_MaxDistance = Mathf.Max(0f, value); }
        }

        public AudioRolloffMode rolloffMode
        {
            get { return m_RolloffMode; }
            set { m_RolloffMode = value; }
        }

        // Playback position in seconds of the clip.
        public float time
        {
            get { return m_Clip != null ? m_Time : 0f; }
            set
            {
                if (m_Clip == null) return;
                m_Time = Mathf.Clamp(value, 0f, m_Clip.Internal_Length);
            }
        }

        // Plays the clip from the current time; a clip already playing starts over.
        public void Play()
        {
            if (m_Clip == null) return;
            if (m_Playing) m_Time = 0f;
            m_Playing = true;
        }

        public void Stop()
        {
            m_Playing = false;
            m_Time = 0f;
            if (m_OneShots != null) m_OneShots.Clear();
        }

        // Plays the clip once on top of whatever this source plays, leaving clip and time alone.
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            // This stub ignores volumeScale and only counts down the clip's length, unlike Unity,
            // which scales the one shot's loudness by it.
            if (clip == null) return;
            if (m_OneShots == null) m_OneShots = new List<float>();
            m_OneShots.Add(clip.Internal_Length);
        }

        private void Advance(float dt)
        {
            if (!m_Playing && (m_OneShots == null || m_OneShots.Count == 0)) return;
            // A disabled source, or one on an inactive object, stops.
            if (!enabled || !gameObject.activeInHierarchy)
            {
                Stop();
                return;
            }
            // Time always moves forward here, at the size of the pitch, unlike Unity, where a
            // negative pitch plays the clip backwards.
            float step = dt * Math.Abs(m_Pitch);
            if (m_Playing)
            {
                if (m_Clip == null)
                {
                    m_Playing = false;
                    m_Time = 0f;
                }
                else
                {
                    float length = m_Clip.Internal_Length;
                    m_Time += step;
                    if (m_Time >= length)
                    {
                        if (m_Loop && length > 0f) m_Time %= length;
                        else
                        {
                            m_Playing = false;
                            m_Time = 0f;
                        }
                    }
                }
            }
            if (m_OneShots != null)
            {
                for (int i = m_OneShots.Count - 1; i >= 0; i--)
                {
                    float left = m_OneShots[i] - step;
                    if (left <= 0f) m_OneShots.RemoveAt(i);
                    else m_OneShots[i] = left;
                }
            }
        }

        internal static void Internal_UpdateAll(float dt)
        {
            for (int i = s_Sources.Count - 1; i >= 0; i--)
            {
                if (i >= s_Sources.Count) continue;
                AudioSource s = s_Sources[i];
                if (s == null) { s_Sources.RemoveAt(i); continue; }
                s.Advance(dt);
            }
        }

        internal static void Internal_Reset()
        {
            s_Sources.Clear();
            AudioListener.Internal_Reset();
        }

        internal override void Internal_OnAdded()
        {
            s_Sources.Add(this);
            // Play On Awake: a source that arrives with a clip (an Instantiate copy) starts playing.
            if (m_PlayOnAwake && m_Clip != null && enabled && gameObject.activeInHierarchy) Play();
        }

        internal override void Internal_OnCloned(Component source)
        {
            // The copy starts silent, whatever the original was doing.
            m_Playing = false;
            m_Time = 0f;
            m_OneShots = null;
        }

        internal override void Internal_OnRemoved()
        {
            s_Sources.Remove(this);
        }
    }
}
