// Stand-in for Unity's runtime (headless): Event, the IMGUI event being processed by OnGUI.
namespace UnityEngine
{
    public sealed class Event
    {
        EventType m_Type;
        KeyCode m_KeyCode;

        internal Event()
        {
        }

        // The event OnGUI is handling; null outside OnGUI.
        public static Event current { get; internal set; }

        public EventType type
        {
            get { return m_Type; }
            set { m_Type = value; }
        }

        public KeyCode keyCode
        {
            get { return m_KeyCode; }
            set { m_KeyCode = value; }
        }

        // The mouse in the current GUI space: through the inverse of GUI.matrix and relative to
        // the current group or scroll view.
        public Vector2 mousePosition
        {
            get { return GUI.Internal_ScreenToGUI(GUIHost.MouseScreen); }
        }

        public void Use()
        {
            if (m_Type == EventType.Repaint || m_Type == EventType.Layout) return;
            m_Type = EventType.Used;
        }
    }
}
