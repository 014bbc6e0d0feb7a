// Stand-in for Unity's runtime (headless): Light and RenderSettings (kept values; nothing is lit).
namespace UnityEngine
{
    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2
    }

    public enum FogMode
    {
        Linear = 1,
        Exponential = 2,
        ExponentialSquared = 3
    }

    public sealed class Light : Behaviour
    {
        private LightType m_Type = LightType.Point;
        private Color m_Color = new Color(1f, 1f, 1f, 1f);
        private float m_Intensity = 1f;
        private float m_Range = 10f;
        private LightShadows m_Shadows = LightShadows.None;

        public LightType type
        {
            get { return m_Type; }
            set { m_Type = value; }
        }

        public Color color
        {
            get { return m_Color; }
            set { m_Color = value; }
        }

        public float intensity
        {
            get { return m_Intensity; }
            set { m_Intensity = value; }
        }

        public float range
        {
            get { return m_Range; }
            set { m_Range = value; }
        }

        public LightShadows shadows
        {
            get { return m_Shadows; }
            set { m_Shadows = value; }
        }
    }

    public sealed class RenderSettings : Object
    {
        private static bool s_Fog;
        private static FogMode s_FogMode = FogMode.ExponentialSquared;
        private static Color s_FogColor = new Color(0.5f, 0.5f, 0.5f, 1f);
        private static float s_FogDensity = 0.01f;
        private static Rendering.AmbientMode s_AmbientMode = Rendering.AmbientMode.Skybox;
        private static Color s_AmbientLight = new Color(0.212f, 0.227f, 0.259f, 1f);
        private static Light s_Sun;

        private RenderSettings()
        {
        }

        public static bool fog
        {
            get { return s_Fog; }
            set { s_Fog = value; }
        }

        public static FogMode fogMode
        {
            get { return s_FogMode; }
            set { s_FogMode = value; }
        }

        public static Color fogColor
        {
            get { return s_FogColor; }
            set { s_FogColor = value; }
        }

        public static float fogDensity
        {
            get { return s_FogDensity; }
            set { s_FogDensity = value; }
        }

        public static Rendering.AmbientMode ambientMode
        {
            get { return s_AmbientMode; }
            set { s_AmbientMode = value; }
        }

        public static Color ambientLight
        {
            get { return s_AmbientLight; }
            set { s_AmbientLight = value; }
        }

        public static Light sun
        {
            get { return s_Sun; }
            set { s_Sun = value; }
        }
    }
}
