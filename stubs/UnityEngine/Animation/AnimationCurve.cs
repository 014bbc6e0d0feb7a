// Stand-in for Unity's runtime (headless): AnimationCurve, keys with Hermite tangents evaluated as
// Unity does (clamped before the first key and after the last).
using System;

namespace UnityEngine
{
    public class AnimationCurve
    {
        internal struct Key
        {
            internal float time;
            internal float value;
            internal float inTangent;
            internal float outTangent;
        }

        internal Key[] m_Keys = new Key[4];
        internal int m_Count;
        // The segment the last Evaluate used: playback reads neighbouring times.
        private int m_Cache;

        public AnimationCurve()
        {
        }

        // Adds a key with smooth tangents computed for it; -1 when a key already has that time.
        public int AddKey(float time, float value)
        {
            int index = m_Count;
            if (m_Count > 0 && time <= m_Keys[m_Count - 1].time)
            {
                index = 0;
                while (m_Keys[index].time < time) index++;
            }
            if (index < m_Count && m_Keys[index].time == time) return -1;
            if (m_Count == m_Keys.Length) Array.Resize(ref m_Keys, m_Keys.Length * 2);
            Array.Copy(m_Keys, index, m_Keys, index + 1, m_Count - index);
            m_Keys[index] = new Key { time = time, value = value };
            m_Count++;
            RecalculateSplineSlope(index);
            return index;
        }

        // Unity's smooth (auto) tangent of a key: the slope to its neighbour at either end, the mean
        // of the two slopes in between.
        internal void RecalculateSplineSlope(int i)
        {
            if (m_Count < 2) return;
            float m;
            if (i == 0)
            {
                m = SafeDivide(m_Keys[1].value - m_Keys[0].value, m_Keys[1].time - m_Keys[0].time);
            }
            else if (i == m_Count - 1)
            {
                m = SafeDivide(m_Keys[i].value - m_Keys[i - 1].value, m_Keys[i].time - m_Keys[i - 1].time);
            }
            else
            {
                float m1 = SafeDivide(m_Keys[i].value - m_Keys[i - 1].value, m_Keys[i].time - m_Keys[i - 1].time);
                float m2 = SafeDivide(m_Keys[i + 1].value - m_Keys[i].value, m_Keys[i + 1].time - m_Keys[i].time);
                m = 0.5f * m1 + 0.5f * m2;
            }
            m_Keys[i].inTangent = m;
            m_Keys[i].outTangent = m;
        }

        private static float SafeDivide(float y, float x)
        {
            return Math.Abs(x) > 1e-7f ? y / x : 0f;
        }

        internal float Internal_Length
        {
            get { return m_Count > 0 ? m_Keys[m_Count - 1].time : 0f; }
        }

        internal AnimationCurve Internal_Copy()
        {
            var copy = new AnimationCurve();
            copy.m_Keys = (Key[])m_Keys.Clone();
            copy.m_Count = m_Count;
            return copy;
        }

        internal float Evaluate(float time)
        {
            int n = m_Count;
            if (n == 0) return 0f;
            Key[] k = m_Keys;
            if (n == 1 || time <= k[0].time) return k[0].value;
            if (time >= k[n - 1].time) return k[n - 1].value;
            int i = m_Cache;
            if (i >= n - 1 || time < k[i].time || time >= k[i + 1].time)
            {
                // Binary search for the key at or before time.
                int lo = 0, hi = n - 2;
                while (lo < hi)
                {
                    int mid = (lo + hi + 1) >> 1;
                    if (k[mid].time <= time) lo = mid;
                    else hi = mid - 1;
                }
                i = lo;
                m_Cache = i;
            }
            return Hermite(time, k[i], k[i + 1]);
        }

        private static float Hermite(float t, Key lhs, Key rhs)
        {
            // A step (an infinite tangent) holds the left key.
            if (float.IsInfinity(lhs.outTangent) || float.IsInfinity(rhs.inTangent)) return lhs.value;
            float dx = rhs.time - lhs.time;
            float m1, m2;
            if (dx != 0f)
            {
                t = (t - lhs.time) / dx;
                m1 = lhs.outTangent * dx;
                m2 = rhs.inTangent * dx;
            }
            else
            {
                t = 0f;
                m1 = 0f;
                m2 = 0f;
            }
            float t2 = t * t;
            float t3 = t2 * t;
            float a = 2f * t3 - 3f * t2 + 1f;
            float b = t3 - 2f * t2 + t;
            float c = t3 - t2;
            float d = -2f * t3 + 3f * t2;
            return a * lhs.value + b * m1 + c * m2 + d * rhs.value;
        }
    }
}
