// Stand-in for Unity's runtime (headless): GUILayout and GUILayoutOption. Controls get their rects
// from the layout computed in the Layout pass (GUILayoutUtility) and are then drawn with GUI.
namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal enum Type
        {
            fixedWidth,
            fixedHeight,
            minWidth,
            maxWidth,
            minHeight,
            maxHeight,
            stretchWidth,
            stretchHeight,
        }

        internal readonly Type type;
        internal readonly float value;

        internal GUILayoutOption(Type type, float value)
        {
            this.type = type;
            this.value = value;
        }
    }

    /// <summary>
    /// Only a few of Unity's GUILayout members exist here: there is no Toggle, TextField or Box,
    /// and no MaxHeight or ExpandHeight option, though the layout engine handles both option types.
    /// </summary>
    public static class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options)
        {
            Label(text, GUI.skin.label, options);
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Label(GUILayoutUtility.Internal_Current.GetRect(text, style, options), text, style);
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            return Button(text, GUI.skin.button, options);
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.Button(GUILayoutUtility.Internal_Current.GetRect(text, style, options), text, style);
        }

        public static void Space(float pixels)
        {
            GUILayoutUtility.Internal_Current.Space(pixels);
        }

        public static void FlexibleSpace()
        {
            GUILayoutUtility.Internal_Current.FlexibleSpace();
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
            GUILayoutUtility.Internal_Current.BeginGroup(GUIStyle.none, options, false);
        }

        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options)
        {
            GUILayoutUtility.Internal_Current.BeginGroup(style, options, false);
        }

        public static void EndHorizontal()
        {
            GUILayoutUtility.Internal_Current.EndGroup();
        }

        public static void BeginVertical(params GUILayoutOption[] options)
        {
            GUILayoutUtility.Internal_Current.BeginGroup(GUIStyle.none, options, true);
        }

        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options)
        {
            GUILayoutUtility.Internal_Current.BeginGroup(style, options, true);
        }

        public static void EndVertical()
        {
            GUILayoutUtility.Internal_Current.EndGroup();
        }

        // A fixed area of the screen (in the current GUI space) laid out on its own.
        public static void BeginArea(Rect screenRect)
        {
            GUILayoutUtility.Internal_Current.BeginArea(screenRect);
            GUI.BeginGroup(screenRect);
        }

        public static void EndArea()
        {
            GUILayoutUtility.Internal_Current.EndGroup();
            GUI.EndGroup();
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            GUILayoutUtility.LayoutGroup g = GUILayoutUtility.Internal_Current.BeginScrollGroup(options);
            return GUI.BeginScrollView(g.rect, scrollPosition, new Rect(0f, 0f, g.clientWidth, g.clientHeight));
        }

        public static void EndScrollView()
        {
            GUILayoutUtility.Internal_Current.EndGroup();
            GUI.EndScrollView();
        }

        public static GUILayoutOption Width(float width)
        {
            return new GUILayoutOption(GUILayoutOption.Type.fixedWidth, width);
        }

        public static GUILayoutOption Height(float height)
        {
            return new GUILayoutOption(GUILayoutOption.Type.fixedHeight, height);
        }

        public static GUILayoutOption MinWidth(float minWidth)
        {
            return new GUILayoutOption(GUILayoutOption.Type.minWidth, minWidth);
        }

        public static GUILayoutOption MaxWidth(float maxWidth)
        {
            return new GUILayoutOption(GUILayoutOption.Type.maxWidth, maxWidth);
        }

        public static GUILayoutOption MinHeight(float minHeight)
        {
            return new GUILayoutOption(GUILayoutOption.Type.minHeight, minHeight);
        }

        public static GUILayoutOption ExpandWidth(bool expand)
        {
            return new GUILayoutOption(GUILayoutOption.Type.stretchWidth, expand ? 1f : 0f);
        }
    }
}
