// Stand-in for Unity's runtime (headless): Time, a simulated clock that Engine.RunFrame advances.
namespace UnityEngine
{
    public static class Time
    {
        internal static double s_Time;
        internal static double s_UnscaledTime;
        internal static float s_DeltaTime;
        internal static float s_UnscaledDeltaTime;
        internal static int s_FrameCount;
        static float s_TimeScale = 1f;
        static int s_CaptureFramerate;

        public static float time
        {
            get { return (float)s_Time; }
        }

        public static float deltaTime
        {
            get { return s_DeltaTime; }
        }

        public static float unscaledTime
        {
            get { return (float)s_UnscaledTime; }
        }

        public static float unscaledDeltaTime
        {
            get { return s_UnscaledDeltaTime; }
        }

        public static float realtimeSinceStartup
        {
            // This stub returns the simulated unscaled clock, which moves only between frames,
            // whereas Unity gives real elapsed time that also changes within a frame.
            get { return (float)s_UnscaledTime; }
        }

        public static int frameCount
        {
            get { return s_FrameCount; }
        }

        public static float timeScale
        {
            get { return s_TimeScale; }
            set { if (value >= 0f) s_TimeScale = value; }
        }

        public static int captureFramerate
        {
            get { return s_CaptureFramerate; }
            set { s_CaptureFramerate = value; }
        }

        // Step 1 of a frame: the unscaled step is 1/captureFramerate when set, else 1/60 s.
        internal static void Internal_Advance()
        {
            float dt = s_CaptureFramerate > 0 ? 1f / s_CaptureFramerate : 1f / 60f;
            s_UnscaledDeltaTime = dt;
            s_DeltaTime = dt * s_TimeScale;
            s_Time += s_DeltaTime;
            s_UnscaledTime += dt;
            s_FrameCount++;
        }

        internal static void Internal_Reset()
        {
            s_Time = 0;
            s_UnscaledTime = 0;
            s_DeltaTime = 0f;
            s_UnscaledDeltaTime = 0f;
            s_FrameCount = 0;
            s_TimeScale = 1f;
            s_CaptureFramerate = 0;
        }
    }
}
