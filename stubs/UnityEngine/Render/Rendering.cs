// Stand-in for Unity's runtime (headless): UnityEngine.Rendering (render enums, the render pipeline
// setting, and post-processing volumes that keep their values; nothing is rendered).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public enum AmbientMode
    {
        Skybox = 0,
        Trilight = 1,
        Flat = 3,
        Custom = 4
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3
    }

    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }

    public enum GraphicsDeviceType
    {
        Direct3D11 = 2,
        Null = 4,
        OpenGLES3 = 11,
        Metal = 16,
        OpenGLCore = 17,
        Direct3D12 = 18,
        Vulkan = 21
    }

    public abstract class RenderPipelineAsset : ScriptableObject
    {
    }

    public sealed class GraphicsSettings : Object
    {
        private static RenderPipelineAsset s_Pipeline;

        private GraphicsSettings()
        {
        }

        // The game is made for the Universal Render Pipeline, so its settings name a URP asset.
        public static RenderPipelineAsset currentRenderPipeline
        {
            get
            {
                // Never null in this stub: the first read creates a URP asset, while Unity gives
                // null when no render pipeline asset is set.
                if (s_Pipeline == null)
                {
                    var asset = ScriptableObject.CreateInstance<Universal.UniversalRenderPipelineAsset>();
                    asset.name = "UniversalRenderPipelineAsset";
                    s_Pipeline = asset;
                }
                return s_Pipeline;
            }
        }
    }

    // ---- Volumes ----------------------------------------------------------------------------

    public abstract class VolumeParameter
    {
        internal bool m_OverrideState;
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        public VolumeParameter(T value, bool overrideState)
        {
            m_Value = value;
            m_OverrideState = overrideState;
        }

        public virtual T value
        {
            get { return m_Value; }
            set { m_Value = value; }
        }
    }

    public class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public class MinFloatParameter : VolumeParameter<float>
    {
        private readonly float m_Min;

        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState)
        {
            m_Min = min;
        }

        public override float value
        {
            get { return m_Value; }
            set { m_Value = Mathf.Max(value, m_Min); }
        }
    }

    public class ClampedFloatParameter : VolumeParameter<float>
    {
        private readonly float m_Min;
        private readonly float m_Max;

        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState)
        {
            m_Min = min;
            m_Max = max;
        }

        public override float value
        {
            get { return m_Value; }
            set { m_Value = Mathf.Clamp(value, m_Min, m_Max); }
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        // Its parameters: the public VolumeParameter fields, as Unity collects them.
        internal IEnumerable<VolumeParameter> Internal_Parameters()
        {
            foreach (FieldInfo f in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (typeof(VolumeParameter).IsAssignableFrom(f.FieldType))
                {
                    var p = (VolumeParameter)f.GetValue(this);
                    if (p != null) yield return p;
                }
            }
        }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        internal readonly List<VolumeComponent> m_Components = new List<VolumeComponent>();

        // A new component of the type, its parameters overridden or not; one per type.
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            foreach (VolumeComponent c in m_Components)
            {
                if (c.GetType() == typeof(T)) throw new InvalidOperationException("Component already exists in the volume");
            }
            T component = ScriptableObject.CreateInstance<T>();
            component.name = typeof(T).Name;
            foreach (VolumeParameter p in component.Internal_Parameters()) p.m_OverrideState = overrides;
            m_Components.Add(component);
            return component;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public VolumeProfile sharedProfile;
    }
}
