// Stand-in for Unity's runtime (headless): text helpers of the IMGUI stand-in. Rich-text tags
// are recognised as Unity's text generator does, text is measured from the font size (no font
// is loaded) and turned into the plain line the screen listing prints.
using System.Text;

namespace UnityEngine
{
    internal static class GUIText
    {
        internal const int DefaultFontSize = 13;
        const float CharWidth = 0.55f;
        const float LineHeight = 1.3f;

        static readonly StringBuilder s_Builder = new StringBuilder(256);

        internal static float FontSize(GUIStyle style)
        {
            return style.fontSize > 0 ? style.fontSize : DefaultFontSize;
        }

        // Length of the rich-text tag that starts at s[i], or 0 when there is none:
        // <b> <i> </b> </i> <color=..> </color> <size=..> </size> <material=..> </material> <quad ..>.
        internal static int TagLength(string s, int i)
        {
            if (s[i] != '<') return 0;
            int j = i + 1;
            bool closing = j < s.Length && s[j] == '/';
            if (closing) j++;
            int nameStart = j;
            while (j < s.Length && s[j] >= 'a' && s[j] <= 'z') j++;
            int nameLen = j - nameStart;
            if (nameLen == 0 || j >= s.Length) return 0;
            bool simple = nameLen == 1 && (s[nameStart] == 'b' || s[nameStart] == 'i');
            bool valued = Is(s, nameStart, nameLen, "color") || Is(s, nameStart, nameLen, "size")
                || Is(s, nameStart, nameLen, "material") || (!closing && Is(s, nameStart, nameLen, "quad"));
            if (!simple && !valued) return 0;
            if (s[j] == '>') return j + 1 - i;
            if (closing || simple) return 0;
            if (s[j] != '=' && s[j] != ' ') return 0;
            for (; j < s.Length; j++)
            {
                char c = s[j];
                if (c == '>') return j + 1 - i;
                if (c == '<' || c == '\n') return 0;
            }
            return 0;
        }

        static bool Is(string s, int start, int len, string name)
        {
            return len == name.Length && string.CompareOrdinal(s, start, name, 0, len) == 0;
        }

        // The text as the screen listing shows it: tags removed, each run of line breaks shown as
        // " / ", no leading or trailing blanks.
        internal static string Plain(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            if (s.IndexOf('<') < 0 && s.IndexOf('\n') < 0 && s.IndexOf('\r') < 0) return s.Trim();
            StringBuilder sb = s_Builder;
            sb.Length = 0;
            bool pendingBreak = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '<')
                {
                    int n = TagLength(s, i);
                    if (n > 0) { i += n - 1; continue; }
                }
                if (c == '\n' || c == '\r')
                {
                    pendingBreak = true;
                    continue;
                }
                if (pendingBreak)
                {
                    if (c == ' ' || c == '\t') continue;
                    while (sb.Length > 0 && sb[sb.Length - 1] == ' ') sb.Length--;
                    if (sb.Length > 0) sb.Append(" / ");
                    pendingBreak = false;
                }
                sb.Append(c);
            }
            string r = sb.ToString().Trim();
            sb.Length = 0;
            return r;
        }

        // Width (in characters) of the widest line and the number of lines of a text, wrapped at
        // whole words to maxChars per line when maxChars > 0.
        static void Measure(string s, bool rich, int maxChars, out int widest, out int lines, out int longestWord)
        {
            int wide = 0, count = 1, longest = 0;
            if (!string.IsNullOrEmpty(s))
            {
                if (maxChars <= 0) maxChars = int.MaxValue;
                int line = 0, word = 0;
                for (int i = 0; i < s.Length; i++)
                {
                    char c = s[i];
                    if (c <= ' ' || c == '<')
                    {
                        if (c == '<')
                        {
                            int n = rich ? TagLength(s, i) : 0;
                            if (n > 0)
                            {
                                i += n - 1;
                                continue;
                            }
                        }
                        else if (c == '\n')
                        {
                            if (line > wide) wide = line;
                            count++;
                            line = 0;
                            word = 0;
                            continue;
                        }
                        else if (c == '\r')
                        {
                            continue;
                        }
                        else if (c == ' ' || c == '\t')
                        {
                            line++;
                            word = 0;
                            continue;
                        }
                    }
                    line++;
                    word++;
                    if (word > longest) longest = word;
                    if (line > maxChars)
                    {
                        if (word < line)
                        {
                            // The word moves to the next line; the space before it is dropped.
                            if (line - word - 1 > wide) wide = line - word - 1;
                            line = word;
                        }
                        else
                        {
                            // A word longer than the line is broken.
                            if (line - 1 > wide) wide = line - 1;
                            line = 1;
                            word = 1;
                        }
                        count++;
                    }
                }
                if (line > wide) wide = line;
            }
            widest = wide;
            lines = count;
            longestWord = longest;
        }

        internal static Vector2 CalcSize(GUIStyle style, string text)
        {
            float size = FontSize(style);
            Measure(text, style.richText, 0, out int widest, out int lines, out _);
            RectOffset p = style.m_Padding;
            return new Vector2(widest * size * CharWidth + p.m_Left + p.m_Right, lines * size * LineHeight + p.m_Top + p.m_Bottom);
        }

        internal static float CalcHeight(GUIStyle style, string text, float width)
        {
            Measure(text, style.richText, 0, out int widest, out int lines, out _);
            return CalcHeight(style, text, width, widest, lines);
        }

        // The height at a width, given the text's unwrapped size: it is measured again only when
        // it wraps.
        internal static float CalcHeight(GUIStyle style, string text, float width, int widest, int lines)
        {
            float size = FontSize(style);
            RectOffset p = style.m_Padding;
            if (style.wordWrap)
            {
                int maxChars = (int)((width - p.m_Left - p.m_Right) / (size * CharWidth));
                if (maxChars < 1) maxChars = 1;
                if (maxChars < widest) Measure(text, style.richText, maxChars, out _, out lines, out _);
            }
            return lines * size * LineHeight + p.m_Top + p.m_Bottom;
        }

        // Unwrapped size in characters (widest line, lines) and the longest word.
        internal static void MeasureText(GUIStyle style, string text, out int widest, out int lines, out int longestWord)
        {
            Measure(text, style.richText, 0, out widest, out lines, out longestWord);
        }

        // Word-wrapped text can shrink to its longest word; its widest is the unwrapped width.
        internal static void CalcMinMaxWidth(GUIStyle style, int widest, int longestWord, out float minWidth, out float maxWidth)
        {
            float size = FontSize(style);
            RectOffset p = style.m_Padding;
            maxWidth = widest * size * CharWidth + p.m_Left + p.m_Right;
            minWidth = style.wordWrap ? longestWord * size * CharWidth + p.m_Left + p.m_Right : maxWidth;
        }
    }
}
