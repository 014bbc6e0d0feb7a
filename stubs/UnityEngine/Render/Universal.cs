// Stand-in for Unity's runtime (headless): the Universal Render Pipeline parts the game touches (its
// asset's settings, the camera's extra data, the Bloom volume component). They keep their values.
namespace UnityEngine.Rendering.Universal
{
    public sealed class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        private float m_RenderScale = 1f;
        private float m_ShadowDistance = 50f;

        public float renderScale
        {
            get { return m_RenderScale; }
            set { m_RenderScale = Mathf.Clamp(value, 0.1f, 2f); }
        }

        public float shadowDistance
        {
            get { return m_ShadowDistance; }
            set { m_ShadowDistance = Mathf.Max(0f, value); }
        }
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        private bool m_RenderPostProcessing;

        public bool renderPostProcessing
        {
            get { return m_RenderPostProcessing; }
            set { m_RenderPostProcessing = value; }
        }
    }

    public static class CameraExtensions
    {
        // The camera's URP data, added to its object the first time it is asked for.
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            GameObject go = camera.gameObject;
            var data = go.GetComponent<UniversalAdditionalCameraData>();
            if (data == null) data = go.AddComponent<UniversalAdditionalCameraData>();
            return data;
        }
    }

    public sealed class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f, true);
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f, true);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f, 0f, 1f);
        public BoolParameter highQualityFiltering = new BoolParameter(false);
    }
}
