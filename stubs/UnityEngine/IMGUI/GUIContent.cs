// Stand-in for Unity's runtime (headless): GUIContent, the text/image/tooltip of an IMGUI control.
namespace UnityEngine
{
    /// <summary>
    /// Only the empty and text constructors exist here; Unity also has constructors taking an image
    /// or a tooltip.
    /// </summary>
    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");

        string m_Text = "";
        Texture m_Image;
        string m_Tooltip = "";

        public GUIContent()
        {
        }

        public GUIContent(string text)
        {
            m_Text = text;
        }

        public string text
        {
            get { return m_Text; }
            set { m_Text = value; }
        }

        public Texture image
        {
            get { return m_Image; }
            set { m_Image = value; }
        }

        public string tooltip
        {
            get { return m_Tooltip; }
            set { m_Tooltip = value; }
        }
    }
}
