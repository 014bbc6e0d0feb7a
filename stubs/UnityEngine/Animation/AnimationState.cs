// Stand-in for Unity's runtime (headless): AnimationState, one clip's playback in an Animation
// (time, speed, weight, wrap mode, fading).
namespace UnityEngine
{
    public sealed class AnimationState
    {
        internal Animation m_Animation;
        internal AnimationClip m_Clip;
        internal string m_Name;
        internal bool m_Enabled;
        internal float m_Time;
        internal float m_Speed = 1f;
        internal float m_Weight = 1f;
        internal WrapMode m_WrapMode;

        // A fade moves the weight toward its target at a constant rate; a fade out may stop the state.
        internal bool m_Fading;
        internal float m_FadeTarget;
        internal float m_FadeSpeed;
        internal bool m_StopWhenFaded;
        // A Once state that reached its end this frame: stops once the frame's pose is written.
        internal bool m_StopAfterSample;

        // Per track of the clip, its slot in the Animation's targets; bound for one clip version.
        internal int[] m_Targets;
        internal int m_BoundVersion = -1;

        internal AnimationState(Animation animation, AnimationClip clip, string name)
        {
            m_Animation = animation;
            m_Clip = clip;
            m_Name = name;
            m_WrapMode = clip.wrapMode;
        }

        internal AnimationState Internal_CopyFor(Animation animation)
        {
            var copy = (AnimationState)MemberwiseClone();
            copy.m_Animation = animation;
            copy.m_Targets = null;
            copy.m_BoundVersion = -1;
            return copy;
        }

        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }

        public string name
        {
            get { return m_Name; }
        }

        // Seconds of the clip.
        public float length
        {
            get { return m_Clip.Internal_Length; }
        }

        // Time as a fraction of the length (it goes past 1 for a looping state).
        public float normalizedTime
        {
            get
            {
                float len = m_Clip.Internal_Length;
                return len > 0f ? m_Time / len : 0f;
            }
            set { m_Time = value * m_Clip.Internal_Length; }
        }

        public float speed
        {
            get { return m_Speed; }
            set { m_Speed = value; }
        }

        public float weight
        {
            get { return m_Weight; }
            set
            {
                m_Weight = value;
                m_Fading = false;
            }
        }

        public WrapMode wrapMode
        {
            get { return m_WrapMode; }
            set { m_WrapMode = value; }
        }

        internal void Stop()
        {
            m_Enabled = false;
            m_Time = 0f;
            m_Fading = false;
            m_StopAfterSample = false;
        }

        internal void FadeTo(float target, float length, bool stopWhenFaded)
        {
            if (length <= 0f)
            {
                m_Weight = target;
                m_Fading = false;
                if (stopWhenFaded && target == 0f) Stop();
                return;
            }
            m_Fading = true;
            m_FadeTarget = target;
            m_FadeSpeed = System.Math.Abs(target - m_Weight) / length;
            m_StopWhenFaded = stopWhenFaded;
        }

        // Moves the fade on by dt.
        internal void Internal_Fade(float dt)
        {
            if (!m_Fading) return;
            m_Weight = Mathf.MoveTowards(m_Weight, m_FadeTarget, m_FadeSpeed * dt);
            if (m_Weight != m_FadeTarget) return;
            m_Fading = false;
            if (m_StopWhenFaded && m_FadeTarget == 0f) Stop();
        }

        // Moves the time on by dt; a Once state that passes its end stops after this frame.
        internal void Internal_Advance(float dt)
        {
            m_Time += dt * m_Speed;
            float len = m_Clip.Internal_Length;
            if (m_WrapMode == WrapMode.Loop || m_WrapMode == WrapMode.PingPong || m_WrapMode == WrapMode.ClampForever) return;
            if ((m_Speed >= 0f && m_Time >= len) || (m_Speed < 0f && m_Time <= 0f)) m_StopAfterSample = true;
        }

        // The clip time the curves are read at.
        internal float Internal_ClipTime()
        {
            float len = m_Clip.Internal_Length;
            if (len <= 0f) return 0f;
            switch (m_WrapMode)
            {
                case WrapMode.Loop: return Mathf.Repeat(m_Time, len);
                case WrapMode.PingPong: return Mathf.PingPong(m_Time, len);
                default: return Mathf.Clamp(m_Time, 0f, len);
            }
        }
    }
}
