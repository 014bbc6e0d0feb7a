// Stand-in for Unity's runtime (headless): Camera (Camera.main and Unity's perspective projection of
// world points onto the screen). Nothing is rendered.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        private static readonly List<Camera> s_Cameras = new List<Camera>();

        private float m_FieldOfView = 60f;
        private float m_FarClipPlane = 1000f;

        // The first enabled camera, in creation order, on an active object tagged "MainCamera".
        public static Camera main
        {
            get
            {
                for (int i = 0; i < s_Cameras.Count; i++)
                {
                    Camera cam = s_Cameras[i];
                    if (cam == null) { s_Cameras.RemoveAt(i--); continue; }
                    if (cam.enabled && cam.gameObject.activeInHierarchy && cam.gameObject.tag == "MainCamera") return cam;
                }
                return null;
            }
        }

        // Vertical field of view in degrees.
        public float fieldOfView
        {
            get { return m_FieldOfView; }
            set { m_FieldOfView = value; }
        }

        public float farClipPlane
        {
            get { return m_FarClipPlane; }
            set { m_FarClipPlane = value; }
        }

        // x, y in pixels from the bottom-left of the screen; z the distance in front of the camera
        // along its view direction.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z);
        }

        // x, y from (0, 0) at the bottom-left to (1, 1) at the top-right of the view.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            // View space: the camera's position and rotation without its scale, looking down +z
            // (Unity's view matrix flips z and the projection flips it back).
            Transform t = transform;
            Vector3 p = Quaternion.Inverse(t.rotation) * (position - t.position);
            float aspect = Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;
            float f = 1f / (float)Math.Tan(m_FieldOfView * 0.5f * Mathf.Deg2Rad);
            float w = p.z;
            float ndcX = p.x * f / aspect / w;
            float ndcY = p.y * f / w;
            return new Vector3(ndcX * 0.5f + 0.5f, ndcY * 0.5f + 0.5f, p.z);
        }

        internal override void Internal_OnAdded()
        {
            s_Cameras.Add(this);
        }

        internal override void Internal_OnRemoved()
        {
            s_Cameras.Remove(this);
        }
    }
}
