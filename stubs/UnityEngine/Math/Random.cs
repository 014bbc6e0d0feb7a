// Stand-in for Unity's runtime (headless): Random, Unity's Xorshift128 generator.
using System;

namespace UnityEngine
{
    public static class Random
    {
        private static uint s0, s1, s2, s3;

        static Random()
        {
            // The state is always seeded with 0 here, so the sequence is the same in every run;
            // Unity seeds its generator from a value that differs from run to run.
            InitState(0);
        }

        // Engine.Reset seeds it with 0, so every run draws the same numbers.
        internal static void InitState(int seed)
        {
            s0 = (uint)seed;
            s1 = s0 * 1812433253U + 1;
            s2 = s1 * 1812433253U + 1;
            s3 = s2 * 1812433253U + 1;
        }

        private static uint NextUInt()
        {
            uint t = s0 ^ (s0 << 11);
            s0 = s1;
            s1 = s2;
            s2 = s3;
            s3 = (s3 ^ (s3 >> 19)) ^ (t ^ (t >> 8));
            return s3;
        }

        // 23 random bits over 2^23-1: both 0 and 1 can come out.
        private static float NextFloat()
        {
            return (NextUInt() & 0x007FFFFF) * (1.0f / 8388607.0f);
        }

        private static float NextSignedFloat()
        {
            return NextFloat() * 2.0f - 1.0f;
        }

        public static float value { get { return NextFloat(); } }

        // Both ends included.
        public static float Range(float minInclusive, float maxInclusive)
        {
            float t = NextFloat();
            return minInclusive * t + (1.0F - t) * maxInclusive;
        }

        // The top end is left out (unless min > max, as Unity does it).
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive < maxExclusive)
            {
                uint dif = (uint)(maxExclusive - minInclusive);
                return (int)(minInclusive + NextUInt() % dif);
            }
            if (minInclusive > maxExclusive)
            {
                uint dif = (uint)(minInclusive - maxExclusive);
                return (int)(minInclusive - NextUInt() % dif);
            }
            return minInclusive;
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = NextSignedFloat();
                float a = NextFloat() * 2.0f * Mathf.PI;
                float r = (float)Math.Sqrt(1.0f - z * z);
                return new Vector3(r * (float)Math.Cos(a), r * (float)Math.Sin(a), z);
            }
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 v = onUnitSphere;
                return v * (float)Math.Pow(NextFloat(), 1.0 / 3.0);
            }
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                float a = NextFloat() * 2.0f * Mathf.PI;
                Vector2 v = new Vector2((float)Math.Cos(a), (float)Math.Sin(a));
                return v * (float)Math.Sqrt(NextFloat());
            }
        }

        public static Quaternion rotation
        {
            get
            {
                Quaternion q = new Quaternion(NextSignedFloat(), NextSignedFloat(), NextSignedFloat(), NextSignedFloat());
                return Quaternion.Normalize(q);
            }
        }
    }
}
