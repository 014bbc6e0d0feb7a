// Stand-in for Unity's runtime (headless): AnimationClip (legacy), curves on Transform properties
// keyed by the path of the animated object relative to the Animation's object.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode
    {
        Default = 0,
        Once = 1,
        Clamp = 1,
        Loop = 2,
        PingPong = 4,
        ClampForever = 8
    }

    public sealed class AnimationClip : Object
    {
        // The channels a Transform's curves can drive.
        internal const int PosX = 0, PosY = 1, PosZ = 2, RotX = 3, RotY = 4, RotZ = 5, RotW = 6,
            ScaleX = 7, ScaleY = 8, ScaleZ = 9, EulerX = 10, EulerY = 11, EulerZ = 12, Channels = 13;

        // The curves of one animated object.
        internal sealed class Track
        {
            internal string path;
            internal readonly AnimationCurve[] curves = new AnimationCurve[Channels];
        }

        internal readonly List<Track> m_Tracks = new List<Track>();
        // Bumped when the curves change, so the states bound to this clip bind again.
        internal int m_Version;
        private float m_Length;
        private bool m_Legacy;
        private WrapMode m_WrapMode = WrapMode.Default;

        public AnimationClip()
        {
        }

        public bool legacy
        {
            get { return m_Legacy; }
            set { m_Legacy = value; }
        }

        public WrapMode wrapMode
        {
            get { return m_WrapMode; }
            set { m_WrapMode = value; }
        }

        // Seconds, up to the last key of any curve.
        internal float Internal_Length
        {
            get { return m_Length; }
        }

        // Copies the curve into the clip for the Transform property of the object at relativePath;
        // a null curve removes it.
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            if (type != typeof(Transform)) return;
            int channel = Channel(propertyName);
            if (channel < 0) return;
            string path = relativePath ?? "";
            Track track = null;
            foreach (Track t in m_Tracks)
            {
                if (t.path == path) { track = t; break; }
            }
            if (track == null)
            {
                if (curve == null) return;
                track = new Track { path = path };
                m_Tracks.Add(track);
            }
            track.curves[channel] = curve != null ? curve.Internal_Copy() : null;
            m_Version++;
            UpdateLength();
        }

        private static int Channel(string propertyName)
        {
            switch (propertyName)
            {
                case "localPosition.x": return PosX;
                case "localPosition.y": return PosY;
                case "localPosition.z": return PosZ;
                case "localRotation.x": return RotX;
                case "localRotation.y": return RotY;
                case "localRotation.z": return RotZ;
                case "localRotation.w": return RotW;
                case "localScale.x": return ScaleX;
                case "localScale.y": return ScaleY;
                case "localScale.z": return ScaleZ;
                case "localEulerAngles.x": return EulerX;
                case "localEulerAngles.y": return EulerY;
                case "localEulerAngles.z": return EulerZ;
            }
            return -1;
        }

        private void UpdateLength()
        {
            float length = 0f;
            foreach (Track t in m_Tracks)
            {
                foreach (AnimationCurve c in t.curves)
                {
                    if (c != null && c.Internal_Length > length) length = c.Internal_Length;
                }
            }
            m_Length = length;
        }

        // Each rotation key is turned to the side of the previous one (q and -q are the same
        // rotation), so blending between keys takes the short way; the smooth tangents are then
        // computed again.
        public void EnsureQuaternionContinuity()
        {
            foreach (Track t in m_Tracks)
            {
                AnimationCurve x = t.curves[RotX], y = t.curves[RotY], z = t.curves[RotZ], w = t.curves[RotW];
                if (x == null || y == null || z == null || w == null) continue;
                int n = x.m_Count;
                if (y.m_Count != n || z.m_Count != n || w.m_Count != n) continue;
                for (int i = 1; i < n; i++)
                {
                    float dot = x.m_Keys[i].value * x.m_Keys[i - 1].value + y.m_Keys[i].value * y.m_Keys[i - 1].value
                        + z.m_Keys[i].value * z.m_Keys[i - 1].value + w.m_Keys[i].value * w.m_Keys[i - 1].value;
                    if (dot >= 0f) continue;
                    x.m_Keys[i].value = -x.m_Keys[i].value;
                    y.m_Keys[i].value = -y.m_Keys[i].value;
                    z.m_Keys[i].value = -z.m_Keys[i].value;
                    w.m_Keys[i].value = -w.m_Keys[i].value;
                }
                for (int i = 0; i < n; i++)
                {
                    x.RecalculateSplineSlope(i);
                    y.RecalculateSplineSlope(i);
                    z.RecalculateSplineSlope(i);
                    w.RecalculateSplineSlope(i);
                }
            }
        }
    }
}
