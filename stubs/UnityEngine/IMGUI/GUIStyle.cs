// Stand-in for Unity's runtime (headless): GUIStyle, GUIStyleState, RectOffset and GUISkin (the
// default skin's box, button, label and textField). Nothing is drawn; sizes come from GUIText.
namespace UnityEngine
{
    /// <summary>
    /// Only the four-value constructor is public here. Unity's RectOffset also has a public
    /// parameterless constructor and the left, right, top, bottom, horizontal and vertical
    /// properties.
    /// </summary>
    public class RectOffset
    {
        internal int m_Left, m_Right, m_Top, m_Bottom;

        public RectOffset(int left, int right, int top, int bottom)
        {
            m_Left = left;
            m_Right = right;
            m_Top = top;
            m_Bottom = bottom;
        }

        internal RectOffset Copy()
        {
            return new RectOffset(m_Left, m_Right, m_Top, m_Bottom);
        }
    }

    public class GUIStyleState
    {
        Texture2D m_Background;
        Color m_TextColor;

        public Texture2D background
        {
            get { return m_Background; }
            set { m_Background = value; }
        }

        public Color textColor
        {
            get { return m_TextColor; }
            set { m_TextColor = value; }
        }

        internal GUIStyleState Copy()
        {
            var s = new GUIStyleState();
            s.m_Background = m_Background;
            s.m_TextColor = m_TextColor;
            return s;
        }
    }

    public class GUIStyle
    {
        static GUIStyle s_None;
        static GUIStyle s_Space;

        GUIStyleState m_Normal = new GUIStyleState();
        GUIStyleState m_Hover = new GUIStyleState();
        GUIStyleState m_Active = new GUIStyleState();
        RectOffset m_Border = new RectOffset(0, 0, 0, 0);
        RectOffset m_Margin = new RectOffset(0, 0, 0, 0);
        internal RectOffset m_Padding = new RectOffset(0, 0, 0, 0);
        TextAnchor m_Alignment;
        int m_FontSize;
        FontStyle m_FontStyle;
        bool m_RichText;
        bool m_WordWrap;
        TextClipping m_Clipping;
        // GUILayout: whether controls of this style take the width they are given.
        internal bool m_StretchWidth = true;
        internal bool m_StretchHeight;

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            m_Normal = other.m_Normal.Copy();
            m_Hover = other.m_Hover.Copy();
            m_Active = other.m_Active.Copy();
            m_Border = other.m_Border.Copy();
            m_Margin = other.m_Margin.Copy();
            m_Padding = other.m_Padding.Copy();
            m_Alignment = other.m_Alignment;
            m_FontSize = other.m_FontSize;
            m_FontStyle = other.m_FontStyle;
            m_RichText = other.m_RichText;
            m_WordWrap = other.m_WordWrap;
            m_Clipping = other.m_Clipping;
            m_StretchWidth = other.m_StretchWidth;
            m_StretchHeight = other.m_StretchHeight;
        }

        public static GUIStyle none
        {
            get { return s_None ?? (s_None = new GUIStyle()); }
        }

        // The style GUILayout gives spaces: it does not stretch.
        internal static GUIStyle spaceStyle
        {
            get { return s_Space ?? (s_Space = new GUIStyle { m_StretchWidth = false }); }
        }

        /// <summary>
        /// normal, hover and active have only getters here, while Unity's GUIStyle also lets them
        /// be set.
        /// </summary>
        public GUIStyleState normal
        {
            get { return m_Normal; }
        }

        public GUIStyleState hover
        {
            get { return m_Hover; }
        }

        public GUIStyleState active
        {
            get { return m_Active; }
        }

        public RectOffset border
        {
            get { return m_Border; }
            set { m_Border = value != null ? value.Copy() : new RectOffset(0, 0, 0, 0); }
        }

        public RectOffset margin
        {
            get { return m_Margin; }
            set { m_Margin = value != null ? value.Copy() : new RectOffset(0, 0, 0, 0); }
        }

        public RectOffset padding
        {
            get { return m_Padding; }
            set { m_Padding = value != null ? value.Copy() : new RectOffset(0, 0, 0, 0); }
        }

        public TextAnchor alignment
        {
            get { return m_Alignment; }
            set { m_Alignment = value; }
        }

        public int fontSize
        {
            get { return m_FontSize; }
            set { m_FontSize = value; }
        }

        public FontStyle fontStyle
        {
            get { return m_FontStyle; }
            set { m_FontStyle = value; }
        }

        public bool richText
        {
            get { return m_RichText; }
            set { m_RichText = value; }
        }

        public bool wordWrap
        {
            get { return m_WordWrap; }
            set { m_WordWrap = value; }
        }

        public TextClipping clipping
        {
            get { return m_Clipping; }
            set { m_Clipping = value; }
        }

        // Size of the content without wrapping, padding included.
        public Vector2 CalcSize(GUIContent content)
        {
            return GUIText.CalcSize(this, content != null ? content.text : null);
        }

        // Height of the content at this width, wrapped when wordWrap is on, padding included.
        public float CalcHeight(GUIContent content, float width)
        {
            return GUIText.CalcHeight(this, content != null ? content.text : null, width);
        }

        internal static GUIStyle Internal_Make(TextAnchor alignment, RectOffset margin, RectOffset padding, RectOffset border, bool wordWrap)
        {
            var s = new GUIStyle();
            s.m_Alignment = alignment;
            s.m_Margin = margin;
            s.m_Padding = padding;
            s.m_Border = border;
            s.m_WordWrap = wordWrap;
            s.m_RichText = true;
            s.m_Normal.textColor = new Color(0.9f, 0.9f, 0.9f, 1f);
            return s;
        }
    }

    /// <summary>
    /// Only box, button, label and textField are held, and the constructor is internal. Unity's
    /// GUISkin derives from ScriptableObject and also carries a font, the other built-in styles,
    /// customStyles and settings.
    /// </summary>
    public sealed class GUISkin
    {
        GUIStyle m_Box, m_Button, m_Label, m_TextField;

        internal GUISkin()
        {
            // The default skin's metrics.
            m_Box = GUIStyle.Internal_Make(TextAnchor.UpperCenter, new RectOffset(4, 4, 4, 4), new RectOffset(4, 4, 4, 4), new RectOffset(6, 6, 6, 6), false);
            m_Button = GUIStyle.Internal_Make(TextAnchor.MiddleCenter, new RectOffset(4, 4, 3, 3), new RectOffset(6, 6, 3, 3), new RectOffset(6, 6, 4, 4), false);
            m_Label = GUIStyle.Internal_Make(TextAnchor.UpperLeft, new RectOffset(4, 4, 2, 2), new RectOffset(2, 2, 1, 2), new RectOffset(0, 0, 0, 0), true);
            m_TextField = GUIStyle.Internal_Make(TextAnchor.UpperLeft, new RectOffset(4, 4, 2, 2), new RectOffset(3, 3, 1, 2), new RectOffset(3, 3, 3, 3), false);
            m_TextField.clipping = TextClipping.Clip;
        }

        public GUIStyle box
        {
            get { return m_Box; }
        }

        public GUIStyle button
        {
            get { return m_Button; }
        }

        public GUIStyle label
        {
            get { return m_Label; }
        }

        public GUIStyle textField
        {
            get { return m_TextField; }
        }
    }
}
