// Stand-in for Unity's runtime (headless): GUI, the immediate-mode controls. Nothing is drawn:
// during Repaint each control is recorded for the screen listing (GUIHost); buttons and toggles
// answer mouse events (and the host's "click"), text fields keyboard focus and the host's "type".
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        static Matrix4x4 s_Matrix = Matrix4x4.identity;
        static Color s_Color = Color.white;
        static bool s_Enabled = true;
        static int s_Depth;
        static GUISkin s_Skin;

        // Groups and scroll views: where the current one's origin is, in the GUI.matrix space.
        static Vector2 s_Offset;
        static readonly List<Vector2> s_Offsets = new List<Vector2>();

        public static Matrix4x4 matrix
        {
            get { return s_Matrix; }
            set { s_Matrix = value; }
        }

        public static Color color
        {
            get { return s_Color; }
            set { s_Color = value; }
        }

        public static bool enabled
        {
            get { return s_Enabled; }
            set { s_Enabled = value; }
        }

        public static int depth
        {
            get { return s_Depth; }
            set { s_Depth = value; }
        }

        /// <summary>
        /// Get only, creating a default skin on first use; Unity's GUI.skin can also be set.
        /// </summary>
        public static GUISkin skin
        {
            get { return s_Skin ?? (s_Skin = new GUISkin()); }
        }

        // ---- Labels and boxes ---------------------------------------------------------------

        public static void Label(Rect position, string text)
        {
            Label(position, text, skin.label);
        }

        /// <summary>
        /// The style is ignored and nothing is drawn, while Unity draws the text with that style.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (CheckOnGUI().type == EventType.Repaint) GUIHost.Record(GUIHost.KindLabel, text, false, false, 0f);
        }

        public static void Label(Rect position, GUIContent content)
        {
            Label(position, content, skin.label);
        }

        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            if (CheckOnGUI().type == EventType.Repaint && !ImageOnly(content)) GUIHost.Record(GUIHost.KindLabel, content != null ? content.text : null, false, false, 0f);
        }

        public static void Box(Rect position, string text)
        {
            Box(position, text, skin.box);
        }

        public static void Box(Rect position, string text, GUIStyle style)
        {
            if (CheckOnGUI().type == EventType.Repaint) GUIHost.Record(GUIHost.KindBox, text, false, false, 0f);
        }

        public static void Box(Rect position, GUIContent content)
        {
            Box(position, content, skin.box);
        }

        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
            if (CheckOnGUI().type == EventType.Repaint && !ImageOnly(content)) GUIHost.Record(GUIHost.KindBox, content != null ? content.text : null, false, false, 0f);
        }

        // ---- Buttons and toggles ------------------------------------------------------------

        public static bool Button(Rect position, string text)
        {
            return DoButton(position, text, false, GUIHost.KindButton, false, false);
        }

        /// <summary>
        /// The style is ignored here, whereas in Unity it sets how the button looks.
        /// </summary>
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            return DoButton(position, text, false, GUIHost.KindButton, false, false);
        }

        public static bool Button(Rect position, GUIContent content)
        {
            return DoButton(position, content != null ? content.text : null, ImageOnly(content), GUIHost.KindButton, false, false);
        }

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            return DoButton(position, content != null ? content.text : null, ImageOnly(content), GUIHost.KindButton, false, false);
        }

        public static bool RepeatButton(Rect position, string text)
        {
            return DoButton(position, text, false, GUIHost.KindButton, false, true);
        }

        public static bool RepeatButton(Rect position, string text, GUIStyle style)
        {
            return DoButton(position, text, false, GUIHost.KindButton, false, true);
        }

        public static bool Toggle(Rect position, bool value, string text, GUIStyle style)
        {
            return DoButton(position, text, false, GUIHost.KindToggle, value, false) ? !value : value;
        }

        // Buttons (and toggles) as Unity does them: MouseDown inside takes the hot control,
        // MouseUp on the hot control releases it and clicks when the mouse is still inside; a
        // repeat button is true during Repaint while it is held. The host's "click" activates its
        // target in the click passes whatever the mouse and the other controls do.
        static bool DoButton(Rect position, string text, bool imageOnly, byte kind, bool on, bool repeat)
        {
            Event e = CheckOnGUI();
            int id = GUIHost.NextClickable();
            EventType pass = GUIHost.PassType;
            if (pass == EventType.Layout)
            {
                if (s_Enabled && !imageOnly) GUIHost.MatchClick(id, text);
                return false;
            }
            if (pass == EventType.Repaint)
            {
                if (!imageOnly) GUIHost.Record(kind, text, !s_Enabled, on, 0f);
                return repeat && GUIHost.IsHot(id) && position.Contains(e.mousePosition);
            }
            if (GUIHost.ClickPass)
            {
                if (pass == EventType.MouseDown && GUIHost.IsTarget(id))
                {
                    GUIHost.MoveMouseTo(position);
                    GUIHost.SetHot(id);
                    e.Use();
                }
                else if (pass == EventType.MouseUp && GUIHost.IsHot(id))
                {
                    GUIHost.SetHot(0);
                    GUIHost.ClickDone();
                    e.Use();
                    return true;
                }
                return false;
            }
            if (!s_Enabled) return false;
            if (e.type == EventType.MouseDown)
            {
                if (position.Contains(e.mousePosition))
                {
                    GUIHost.SetHot(id);
                    e.Use();
                }
            }
            else if (e.type == EventType.MouseUp && GUIHost.IsHot(id))
            {
                GUIHost.SetHot(0);
                e.Use();
                return position.Contains(e.mousePosition);
            }
            return false;
        }

        // ---- Text fields and sliders --------------------------------------------------------

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            return DoTextField(position, text, maxLength, false);
        }

        /// <summary>
        /// The mask character and the style are ignored; Unity shows the password as mask
        /// characters.
        /// </summary>
        public static string PasswordField(Rect position, string password, char maskChar, int maxLength, GUIStyle style)
        {
            return DoTextField(position, password, maxLength, true);
        }

        // A click inside takes the keyboard focus; with the focus, Backspace deletes and Tab
        // gives the focus to the next field. Text typed through the host is appended.
        static string DoTextField(Rect position, string text, int maxLength, bool password)
        {
            Event e = CheckOnGUI();
            if (text == null) text = "";
            int id = GUIHost.NextTextField();
            if (s_Enabled)
            {
                string typed = GUIHost.TakeTyped(id);
                if (typed != null) text = Truncate(text + typed, maxLength);
                EventType pass = GUIHost.PassType;
                if (pass == EventType.MouseDown && !GUIHost.ClickPass && e.type == EventType.MouseDown)
                {
                    if (position.Contains(e.mousePosition))
                    {
                        GUIUtility.keyboardControl = id;
                        e.Use();
                    }
                }
                else if (pass == EventType.KeyDown && e.type == EventType.KeyDown)
                {
                    if (GUIUtility.keyboardControl == id)
                    {
                        if (e.keyCode == KeyCode.Backspace)
                        {
                            if (text.Length > 0) text = text.Substring(0, text.Length - 1);
                            e.Use();
                        }
                        else if (e.keyCode == KeyCode.Tab)
                        {
                            GUIHost.TabPending = true;
                        }
                    }
                    else if (e.keyCode == KeyCode.Tab && GUIHost.TabPending)
                    {
                        GUIHost.TabPending = false;
                        GUIUtility.keyboardControl = id;
                        e.Use();
                    }
                }
            }
            if (e.type == EventType.Repaint) GUIHost.Record(GUIHost.KindTextField, text, !s_Enabled, password, 0f);
            return text;
        }

        static string Truncate(string text, int maxLength)
        {
            return maxLength >= 0 && text.Length > maxLength ? text.Substring(0, maxLength) : text;
        }

        /// <summary>
        /// The value is only clamped to the range and no mouse input moves it; Unity's slider can
        /// be dragged.
        /// </summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            Event e = CheckOnGUI();
            value = Mathf.Clamp(value, Mathf.Min(leftValue, rightValue), Mathf.Max(leftValue, rightValue));
            if (e.type == EventType.Repaint) GUIHost.Record(GUIHost.KindSlider, null, !s_Enabled, false, value);
            return value;
        }

        /// <summary>
        /// The name is ignored here; in Unity it names the next control for GUI.FocusControl and
        /// GUI.GetNameOfFocusedControl.
        /// </summary>
        public static void SetNextControlName(string name)
        {
            CheckOnGUI();
        }

        // ---- Textures (nothing is drawn) ----------------------------------------------------

        public static void DrawTexture(Rect position, Texture image)
        {
            CheckOnGUI();
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode)
        {
            CheckOnGUI();
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords)
        {
            CheckOnGUI();
        }

        // ---- Groups, scroll views, windows --------------------------------------------------

        public static void BeginGroup(Rect position)
        {
            CheckOnGUI();
            PushOffset(position.x, position.y);
        }

        public static void EndGroup()
        {
            CheckOnGUI();
            PopOffset();
        }

        // The view is moved by the scroll position, which is clamped to the scrollable range
        // (0 when the view fits); scroll bars (15 wide) take room from the visible area.
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            // Input never changes the scroll position here; in Unity the scroll bars and the mouse
            // wheel move it.
            Event e = CheckOnGUI();
            if (e.type != EventType.Layout && e.type != EventType.Used)
            {
                float clipWidth = position.width, clipHeight = position.height;
                bool horizontal = false;
                if (viewRect.width > clipWidth)
                {
                    clipHeight -= ScrollbarSize;
                    horizontal = true;
                }
                if (viewRect.height > clipHeight)
                {
                    clipWidth -= ScrollbarSize;
                    if (!horizontal && viewRect.width > clipWidth) clipHeight -= ScrollbarSize;
                }
                scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(viewRect.width - clipWidth, 0f));
                scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(viewRect.height - clipHeight, 0f));
            }
            PushOffset(position.x - Mathf.Round(scrollPosition.x + viewRect.x), position.y - Mathf.Round(scrollPosition.y + viewRect.y));
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            CheckOnGUI();
            PopOffset();
        }

        const float ScrollbarSize = 15f;

        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text)
        {
            return DoWindow(id, clientRect, func, text);
        }

        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style)
        {
            return DoWindow(id, clientRect, func, content != null ? content.text : null);
        }

        // The window's title is recorded as a box; its function draws in the window's space.
        static Rect DoWindow(int id, Rect clientRect, WindowFunction func, string title)
        {
            Event e = CheckOnGUI();
            if (e.type == EventType.Repaint) GUIHost.Record(GUIHost.KindBox, title, false, false, 0f);
            int depth = s_Offsets.Count;
            PushOffset(clientRect.x, clientRect.y);
            try
            {
                if (func != null) func(id);
            }
            finally
            {
                while (s_Offsets.Count > depth) PopOffset();
            }
            return clientRect;
        }

        // ---- Internals ----------------------------------------------------------------------

        static bool ImageOnly(GUIContent content)
        {
            return content != null && content.image != null && string.IsNullOrEmpty(content.text);
        }

        internal static Event CheckOnGUI()
        {
            Event e = Event.current;
            if (e == null) throw new ArgumentException("You can only call GUI functions from inside OnGUI.");
            return e;
        }

        static void PushOffset(float dx, float dy)
        {
            s_Offsets.Add(s_Offset);
            s_Offset = new Vector2(s_Offset.x + dx, s_Offset.y + dy);
        }

        static void PopOffset()
        {
            if (s_Offsets.Count == 0) return;
            s_Offset = s_Offsets[s_Offsets.Count - 1];
            s_Offsets.RemoveAt(s_Offsets.Count - 1);
        }

        // Screen (top-left origin) to the current GUI space, and back.
        internal static Vector2 Internal_ScreenToGUI(Vector2 screen)
        {
            Vector3 p = s_Matrix.inverse.MultiplyPoint3x4(new Vector3(screen.x, screen.y, 0f));
            return new Vector2(p.x - s_Offset.x, p.y - s_Offset.y);
        }

        internal static Vector2 Internal_GUIToScreen(Vector2 point)
        {
            Vector3 p = s_Matrix.MultiplyPoint3x4(new Vector3(point.x + s_Offset.x, point.y + s_Offset.y, 0f));
            return new Vector2(p.x, p.y);
        }

        // The state each OnGUI call starts with.
        internal static void Internal_BeginOnGUI(int depth)
        {
            s_Matrix = Matrix4x4.identity;
            s_Color = Color.white;
            s_Enabled = true;
            s_Depth = depth;
            s_Offset = new Vector2(0f, 0f);
            s_Offsets.Clear();
        }

        internal static void Internal_Reset()
        {
            Internal_BeginOnGUI(0);
            s_Skin = null;
        }
    }
}
