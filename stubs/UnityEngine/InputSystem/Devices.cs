// Stand-in for Unity's runtime (headless): the Input System's devices. A keyboard and a mouse are
// always connected (their state comes from the input host's commands); there is no touchscreen.
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Keyboard and Mouse are single shared instances whose controls the input host writes.
    /// TouchPhase here has no Moved or Stationary members, which Unity's Input System defines as 2
    /// and 5. The touch list is always empty, unlike a real Touchscreen, which exposes a fixed set
    /// of touch controls.
    /// </summary>
    public enum TouchPhase
    {
        None = 0,
        Began = 1,
        Ended = 3,
        Canceled = 4,
    }

    public class Keyboard
    {
        static readonly Keyboard s_Current = new Keyboard();

        internal readonly KeyControl[] m_Keys;

        internal Keyboard()
        {
            m_Keys = new KeyControl[(int)Key.OEM5 + 1];
            for (int i = 1; i < m_Keys.Length; i++) m_Keys[i] = new KeyControl();
        }

        public static Keyboard current
        {
            get { return s_Current; }
        }

        public KeyControl this[Key key]
        {
            get
            {
                int i = (int)key;
                if (i <= 0 || i >= m_Keys.Length) throw new System.ArgumentOutOfRangeException("key");
                return m_Keys[i];
            }
        }
    }

    // Screen position (pixels, bottom-left origin) and its change since the last frame.
    public class Pointer
    {
        readonly Vector2Control m_Position = new Vector2Control();
        readonly DeltaControl m_Delta = new DeltaControl();

        internal Pointer()
        {
        }

        public Vector2Control position
        {
            get { return m_Position; }
        }

        public DeltaControl delta
        {
            get { return m_Delta; }
        }
    }

    public class Mouse : Pointer
    {
        static readonly Mouse s_Current = new Mouse();

        readonly ButtonControl m_LeftButton = new ButtonControl();
        readonly ButtonControl m_RightButton = new ButtonControl();
        readonly ButtonControl m_MiddleButton = new ButtonControl();
        readonly DeltaControl m_Scroll = new DeltaControl();

        internal Mouse()
        {
        }

        public static Mouse current
        {
            get { return s_Current; }
        }

        public ButtonControl leftButton
        {
            get { return m_LeftButton; }
        }

        public ButtonControl rightButton
        {
            get { return m_RightButton; }
        }

        public ButtonControl middleButton
        {
            get { return m_MiddleButton; }
        }

        // The wheel: 120 a notch, positive away from the user.
        public DeltaControl scroll
        {
            get { return m_Scroll; }
        }
    }

    public class Touchscreen : Pointer
    {
        readonly TouchControl[] m_Touches = new TouchControl[0];

        internal Touchscreen()
        {
        }

        // No touchscreen is connected.
        public static Touchscreen current
        {
            get { return null; }
        }

        public ReadOnlyArray<TouchControl> touches
        {
            get { return new ReadOnlyArray<TouchControl>(m_Touches); }
        }
    }
}
