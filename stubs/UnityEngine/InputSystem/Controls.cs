// Stand-in for Unity's runtime (headless): the Input System's controls (buttons and keys, 2D
// vectors and deltas, integers, touches).
namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        internal bool m_Pressed;
        internal bool m_PressedThisFrame;
        internal bool m_ReleasedThisFrame;

        internal ButtonControl()
        {
        }

        public bool isPressed
        {
            get { return m_Pressed; }
        }

        public bool wasPressedThisFrame
        {
            get { return m_PressedThisFrame; }
        }

        public bool wasReleasedThisFrame
        {
            get { return m_ReleasedThisFrame; }
        }

        internal void Internal_Press()
        {
            if (m_Pressed) return;
            m_Pressed = true;
            m_PressedThisFrame = true;
            m_Value = 1f;
        }

        internal void Internal_Release()
        {
            if (!m_Pressed) return;
            m_Pressed = false;
            m_ReleasedThisFrame = true;
            m_Value = 0f;
        }

        internal void Internal_Reset()
        {
            m_Pressed = m_PressedThisFrame = m_ReleasedThisFrame = false;
            m_Value = 0f;
        }
    }

    /// <summary>
    /// This stub has no keyCode, unlike Unity's KeyControl.
    /// </summary>
    public class KeyControl : ButtonControl
    {
        internal KeyControl()
        {
        }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2Control()
        {
        }
    }

    public class DeltaControl : Vector2Control
    {
        internal DeltaControl()
        {
        }
    }

    public class IntegerControl : InputControl<int>
    {
        internal IntegerControl()
        {
        }
    }

    public class TouchPhaseControl : InputControl<TouchPhase>
    {
        internal TouchPhaseControl()
        {
        }
    }

    // One touch of a touchscreen: its phase, position and id.
    public class TouchControl
    {
        readonly TouchPhaseControl m_Phase = new TouchPhaseControl();
        readonly Vector2Control m_Position = new Vector2Control();
        readonly IntegerControl m_TouchId = new IntegerControl();

        internal TouchControl()
        {
        }

        public TouchPhaseControl phase
        {
            get { return m_Phase; }
        }

        public Vector2Control position
        {
            get { return m_Position; }
        }

        public IntegerControl touchId
        {
            get { return m_TouchId; }
        }
    }
}
