// Stand-in for Unity's runtime (headless): GUILayoutUtility and the GUILayout engine, following
// Unity's: in the Layout pass each GUILayout call adds an entry (its min/max size and stretch) to
// the current group and gets a dummy rect; after the pass the groups are sized (widths first, then
// heights, word-wrapped text measured at its width); in the other passes the calls take the rects
// in the same order.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only three of Unity's public GUILayoutUtility methods exist here; others, such as
    /// GetAspectRect and the GetRect overload taking minimum and maximum sizes, are absent.
    /// </summary>
    public static class GUILayoutUtility
    {
        static readonly Rect kDummyRect = new Rect(0f, 0f, 1f, 1f);

        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            return Internal_Current.GetRect(width, width, height, height, GUIStyle.none, options);
        }

        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            // Only the content's text is measured and its image is ignored, whereas Unity also
            // sizes the rect for the image.
            return Internal_Current.GetRect(content != null ? content.text : null, style, options);
        }

        public static Rect GetLastRect()
        {
            return Internal_Current.GetLastRect();
        }

        // The layout of the OnGUI being run.
        internal static LayoutCache Internal_Current
        {
            get
            {
                GUI.CheckOnGUI();
                LayoutCache c = GUIHost.CurrentLayout;
                if (c == null) throw new ArgumentException("You can only call GUI functions from inside OnGUI.");
                return c;
            }
        }

        // ---- Layout state of one behaviour --------------------------------------------------

        internal sealed class LayoutCache
        {
            LayoutGroup m_Root;
            LayoutGroup m_Windows;
            LayoutGroup m_Top;
            bool m_LayingOut;
            readonly List<LayoutGroup> m_Stack = new List<LayoutGroup>();
            // Entries and groups are reused from one Layout pass to the next.
            readonly List<LayoutEntry> m_EntryPool = new List<LayoutEntry>();
            readonly List<LayoutGroup> m_GroupPool = new List<LayoutGroup>();
            int m_EntriesUsed, m_GroupsUsed;

            internal void Begin(bool layout)
            {
                m_LayingOut = layout;
                if (layout || m_Root == null)
                {
                    m_EntriesUsed = 0;
                    m_GroupsUsed = 0;
                    m_Root = NewGroup(GUIStyle.none);
                    m_Windows = NewGroup(GUIStyle.none);
                }
                else
                {
                    m_Root.cursor = 0;
                    m_Windows.cursor = 0;
                }
                m_Stack.Clear();
                m_Stack.Add(m_Root);
                m_Top = m_Root;
            }

            // After the Layout pass: the top level flows from the screen's corner, areas from theirs.
            internal void Layout()
            {
                m_Root.CalcWidth();
                m_Root.SetHorizontal(0f, Mathf.Min(Screen.width, m_Root.maxWidth));
                m_Root.CalcHeight();
                m_Root.SetVertical(0f, Mathf.Min(Screen.height, m_Root.maxHeight));
                List<LayoutEntry> areas = m_Windows.entries;
                for (int i = 0; i < areas.Count; i++)
                {
                    LayoutEntry g = areas[i];
                    float oldMin = g.minWidth, oldMax = g.maxWidth;
                    g.CalcWidth();
                    g.SetHorizontal(g.rect.x, Mathf.Clamp(g.maxWidth, oldMin, oldMax));
                    oldMin = g.minHeight;
                    oldMax = g.maxHeight;
                    g.CalcHeight();
                    g.SetVertical(g.rect.y, Mathf.Clamp(g.maxHeight, oldMin, oldMax));
                }
            }

            LayoutEntry NewEntry()
            {
                if (m_EntriesUsed == m_EntryPool.Count) m_EntryPool.Add(new LayoutEntry());
                return m_EntryPool[m_EntriesUsed++];
            }

            LayoutGroup NewGroup(GUIStyle style)
            {
                if (m_GroupsUsed == m_GroupPool.Count) m_GroupPool.Add(new LayoutGroup());
                LayoutGroup g = m_GroupPool[m_GroupsUsed++];
                g.InitGroup(style);
                return g;
            }

            void Push(LayoutGroup g)
            {
                m_Stack.Add(g);
                m_Top = g;
            }

            LayoutGroup Mismatched()
            {
                throw new ArgumentException("GUILayout: Mismatched LayoutGroup." + GUIHost.PassType);
            }

            internal LayoutGroup BeginGroup(GUIStyle style, GUILayoutOption[] options, bool vertical)
            {
                LayoutGroup g;
                if (m_LayingOut)
                {
                    g = NewGroup(style ?? GUIStyle.none);
                    g.isVertical = vertical;
                    g.ApplyOptions(options);
                    m_Top.entries.Add(g);
                }
                else
                {
                    g = m_Top.GetNext() as LayoutGroup ?? Mismatched();
                    g.cursor = 0;
                }
                Push(g);
                return g;
            }

            internal LayoutGroup BeginScrollGroup(GUILayoutOption[] options)
            {
                LayoutGroup g;
                if (m_LayingOut)
                {
                    g = NewGroup(GUIStyle.none);
                    g.isScroll = true;
                    g.resetCoords = true;
                    g.stretchWidth = 1;
                    g.stretchHeight = 1;
                    g.ApplyOptions(options);
                    m_Top.entries.Add(g);
                }
                else
                {
                    g = m_Top.GetNext() as LayoutGroup ?? Mismatched();
                    g.cursor = 0;
                }
                Push(g);
                return g;
            }

            internal void BeginArea(Rect r)
            {
                LayoutGroup g;
                if (m_LayingOut)
                {
                    g = NewGroup(GUIStyle.none);
                    g.resetCoords = true;
                    g.minWidth = g.maxWidth = r.width;
                    g.minHeight = g.maxHeight = r.height;
                    g.rect = new Rect(r.x, r.y, 0f, 0f);
                    m_Windows.entries.Add(g);
                }
                else
                {
                    g = m_Windows.GetNext() as LayoutGroup ?? Mismatched();
                    g.cursor = 0;
                }
                Push(g);
            }

            internal void EndGroup()
            {
                if (m_Stack.Count <= 1) throw new ArgumentException("EndLayoutGroup: BeginLayoutGroup must be called first.");
                m_Stack.RemoveAt(m_Stack.Count - 1);
                m_Top = m_Stack[m_Stack.Count - 1];
            }

            internal Rect GetRect(float minWidth, float maxWidth, float minHeight, float maxHeight, GUIStyle style, GUILayoutOption[] options)
            {
                if (!m_LayingOut) return m_Top.GetNext().rect;
                LayoutEntry e = NewEntry();
                e.Init(minWidth, maxWidth, minHeight, maxHeight, style);
                e.ApplyOptions(options);
                m_Top.entries.Add(e);
                return kDummyRect;
            }

            // A control showing text: its size is the text's, or, for word-wrapped text, a range of
            // widths with the height measured once the width is known.
            internal Rect GetRect(string text, GUIStyle style, GUILayoutOption[] options)
            {
                if (!m_LayingOut) return m_Top.GetNext().rect;
                if (style == null) style = GUIStyle.none;
                LayoutEntry e = NewEntry();
                if (style.wordWrap)
                {
                    e.Init(0f, 0f, 0f, 0f, style);
                    e.ApplyOptions(options);
                    e.SetWrap(text);
                }
                else
                {
                    Vector2 size = GUIText.CalcSize(style, text);
                    float w = (float)Math.Ceiling(size.x), h = (float)Math.Ceiling(size.y);
                    e.Init(w, w, h, h, style);
                    e.ApplyOptions(options);
                }
                m_Top.entries.Add(e);
                return kDummyRect;
            }

            internal Rect GetLastRect()
            {
                if (m_LayingOut) return kDummyRect;
                LayoutGroup g = m_Top;
                if (g.cursor == 0 || g.cursor > g.entries.Count)
                {
                    Engine.LogError("You cannot call GetLast immediately after beginning a group.");
                    return kDummyRect;
                }
                return g.entries[g.cursor - 1].rect;
            }

            // A fixed gap along the group's direction, outside the margin rules.
            internal void Space(float pixels)
            {
                if (!m_LayingOut)
                {
                    m_Top.GetNext();
                    return;
                }
                LayoutEntry e = NewEntry();
                if (m_Top.isVertical) e.Init(0f, 0f, pixels, pixels, GUIStyle.spaceStyle);
                else e.Init(pixels, pixels, 0f, 0f, GUIStyle.spaceStyle);
                e.stretchWidth = 0;
                e.stretchHeight = 0;
                e.consideredForMargin = false;
                m_Top.entries.Add(e);
            }

            // A gap that takes the leftover room along the group's direction.
            internal void FlexibleSpace()
            {
                if (!m_LayingOut)
                {
                    m_Top.GetNext();
                    return;
                }
                LayoutEntry e = NewEntry();
                e.Init(0f, 0f, 0f, 0f, GUIStyle.spaceStyle);
                if (m_Top.isVertical) e.stretchHeight = 10000;
                else e.stretchWidth = 10000;
                m_Top.entries.Add(e);
            }
        }

        // ---- Entries ------------------------------------------------------------------------

        internal class LayoutEntry
        {
            internal float minWidth, maxWidth, minHeight, maxHeight;
            internal Rect rect;
            internal int stretchWidth, stretchHeight;
            internal bool consideredForMargin;
            internal GUIStyle style;
            // Word-wrapped text: its height follows the width.
            bool m_Wrap;
            string m_Text;
            float m_ForcedMinHeight, m_ForcedMaxHeight;
            int m_Widest, m_Lines;

            internal void Init(float minWidth, float maxWidth, float minHeight, float maxHeight, GUIStyle style)
            {
                this.minWidth = minWidth;
                this.maxWidth = maxWidth;
                this.minHeight = minHeight;
                this.maxHeight = maxHeight;
                this.style = style ?? GUIStyle.none;
                rect = new Rect(0f, 0f, 0f, 0f);
                stretchWidth = this.style.m_StretchWidth ? 1 : 0;
                stretchHeight = this.style.m_StretchHeight ? 1 : 0;
                consideredForMargin = true;
                m_Wrap = false;
                m_Text = null;
            }

            internal void SetWrap(string text)
            {
                m_Wrap = true;
                m_Text = text;
                m_ForcedMinHeight = minHeight;
                m_ForcedMaxHeight = maxHeight;
            }

            internal virtual int marginLeft { get { return style.margin.m_Left; } }
            internal virtual int marginRight { get { return style.margin.m_Right; } }
            internal virtual int marginTop { get { return style.margin.m_Top; } }
            internal virtual int marginBottom { get { return style.margin.m_Bottom; } }
            internal int marginHorizontal { get { return marginLeft + marginRight; } }
            internal int marginVertical { get { return marginTop + marginBottom; } }

            internal virtual void CalcWidth()
            {
                if (!m_Wrap) return;
                GUIText.MeasureText(style, m_Text, out m_Widest, out m_Lines, out int longestWord);
                if (minWidth == 0f || maxWidth == 0f)
                {
                    GUIText.CalcMinMaxWidth(style, m_Widest, longestWord, out float min, out float max);
                    if (minWidth == 0f) minWidth = (float)Math.Ceiling(min);
                    if (maxWidth == 0f) maxWidth = (float)Math.Ceiling(max);
                }
            }

            internal virtual void CalcHeight()
            {
                if (m_Wrap && (m_ForcedMinHeight == 0f || m_ForcedMaxHeight == 0f))
                {
                    float h = GUIText.CalcHeight(style, m_Text, rect.width, m_Widest, m_Lines);
                    minHeight = m_ForcedMinHeight == 0f ? h : m_ForcedMinHeight;
                    maxHeight = m_ForcedMaxHeight == 0f ? h : m_ForcedMaxHeight;
                }
            }

            internal virtual void SetHorizontal(float x, float width)
            {
                rect.x = x;
                rect.width = width;
            }

            internal virtual void SetVertical(float y, float height)
            {
                rect.y = y;
                rect.height = height;
            }

            internal virtual void ApplyOptions(GUILayoutOption[] options)
            {
                if (options == null) return;
                for (int i = 0; i < options.Length; i++)
                {
                    GUILayoutOption o = options[i];
                    if (o == null) continue;
                    float v = o.value;
                    switch (o.type)
                    {
                        case GUILayoutOption.Type.fixedWidth:
                            minWidth = maxWidth = v;
                            stretchWidth = 0;
                            break;
                        case GUILayoutOption.Type.fixedHeight:
                            minHeight = maxHeight = v;
                            stretchHeight = 0;
                            break;
                        case GUILayoutOption.Type.minWidth:
                            minWidth = v;
                            if (maxWidth < minWidth) maxWidth = minWidth;
                            break;
                        case GUILayoutOption.Type.maxWidth:
                            maxWidth = v;
                            if (minWidth > maxWidth) minWidth = maxWidth;
                            stretchWidth = 0;
                            break;
                        case GUILayoutOption.Type.minHeight:
                            minHeight = v;
                            if (maxHeight < minHeight) maxHeight = minHeight;
                            break;
                        case GUILayoutOption.Type.maxHeight:
                            maxHeight = v;
                            if (minHeight > maxHeight) minHeight = maxHeight;
                            stretchHeight = 0;
                            break;
                        case GUILayoutOption.Type.stretchWidth:
                            stretchWidth = (int)v;
                            break;
                        case GUILayoutOption.Type.stretchHeight:
                            stretchHeight = (int)v;
                            break;
                    }
                }
                if (maxWidth != 0f && maxWidth < minWidth) maxWidth = minWidth;
                if (maxHeight != 0f && maxHeight < minHeight) maxHeight = minHeight;
            }
        }

        // A horizontal or vertical group (BeginHorizontal/BeginVertical, an area, a scroll view).
        internal sealed class LayoutGroup : LayoutEntry
        {
            /// <summary>
            /// A fixed size here, while Unity takes the room a scroll bar needs from the skin's
            /// scroll bar styles.
            /// </summary>
            const float ScrollbarSize = 16f;

            internal readonly List<LayoutEntry> entries = new List<LayoutEntry>();
            internal int cursor;
            internal bool isVertical;
            // Children are placed from (0, 0): the group is drawn inside a GUI group.
            internal bool resetCoords;
            internal bool isScroll;
            internal float clientWidth, clientHeight;
            bool m_UserSpecifiedWidth, m_UserSpecifiedHeight;
            float m_ChildMinWidth, m_ChildMaxWidth, m_ChildMinHeight, m_ChildMaxHeight;
            int m_StretchableCountX, m_StretchableCountY;
            int m_MarginLeft, m_MarginRight, m_MarginTop, m_MarginBottom;
            float m_CalcMinWidth, m_CalcMaxWidth, m_CalcMinHeight, m_CalcMaxHeight;
            bool m_NeedsVerticalScrollbar, m_NeedsHorizontalScrollbar;

            internal void InitGroup(GUIStyle style)
            {
                Init(0f, 0f, 0f, 0f, style);
                entries.Clear();
                cursor = 0;
                isVertical = true;
                resetCoords = false;
                isScroll = false;
                clientWidth = clientHeight = 0f;
                m_UserSpecifiedWidth = m_UserSpecifiedHeight = false;
                m_NeedsVerticalScrollbar = m_NeedsHorizontalScrollbar = false;
                RectOffset m = this.style.margin;
                m_MarginLeft = m.m_Left;
                m_MarginRight = m.m_Right;
                m_MarginTop = m.m_Top;
                m_MarginBottom = m.m_Bottom;
            }

            internal override int marginLeft { get { return m_MarginLeft; } }
            internal override int marginRight { get { return m_MarginRight; } }
            internal override int marginTop { get { return m_MarginTop; } }
            internal override int marginBottom { get { return m_MarginBottom; } }

            internal LayoutEntry GetNext()
            {
                if (cursor < entries.Count) return entries[cursor++];
                throw new ArgumentException("Getting control " + cursor + "'s position in a group with only " + entries.Count
                    + " controls when doing " + GUIHost.PassType + "\nAborting");
            }

            internal override void ApplyOptions(GUILayoutOption[] options)
            {
                if (options == null) return;
                base.ApplyOptions(options);
                for (int i = 0; i < options.Length; i++)
                {
                    if (options[i] == null) continue;
                    switch (options[i].type)
                    {
                        case GUILayoutOption.Type.fixedWidth:
                        case GUILayoutOption.Type.minWidth:
                        case GUILayoutOption.Type.maxWidth:
                            m_UserSpecifiedWidth = true;
                            break;
                        case GUILayoutOption.Type.fixedHeight:
                        case GUILayoutOption.Type.minHeight:
                        case GUILayoutOption.Type.maxHeight:
                            m_UserSpecifiedHeight = true;
                            break;
                    }
                }
            }

            // ---- Widths ----

            internal override void CalcWidth()
            {
                if (!isScroll)
                {
                    GroupCalcWidth();
                    return;
                }
                // A scroll view can be narrower than its content.
                float minBefore = minWidth, maxBefore = maxWidth;
                minWidth = 0f;
                maxWidth = 0f;
                GroupCalcWidth();
                m_CalcMinWidth = minWidth;
                m_CalcMaxWidth = maxWidth;
                if (minWidth > 32f) minWidth = 32f;
                if (minBefore != 0f) minWidth = minBefore;
                if (maxBefore != 0f)
                {
                    maxWidth = maxBefore;
                    stretchWidth = 0;
                }
            }

            void GroupCalcWidth()
            {
                RectOffset padding = style.padding;
                if (entries.Count == 0)
                {
                    maxWidth = minWidth = padding.m_Left + padding.m_Right;
                    return;
                }
                int leftMarginMin = 0, rightMarginMin = 0;
                m_ChildMinWidth = 0f;
                m_ChildMaxWidth = 0f;
                m_StretchableCountX = 0;
                bool first = true;
                if (isVertical)
                {
                    for (int n = 0; n < entries.Count; n++)
                    {
                        LayoutEntry i = entries[n];
                        i.CalcWidth();
                        if (i.consideredForMargin)
                        {
                            if (!first)
                            {
                                leftMarginMin = Math.Min(i.marginLeft, leftMarginMin);
                                rightMarginMin = Math.Min(i.marginRight, rightMarginMin);
                            }
                            else
                            {
                                leftMarginMin = i.marginLeft;
                                rightMarginMin = i.marginRight;
                                first = false;
                            }
                            m_ChildMinWidth = Mathf.Max(i.minWidth + i.marginHorizontal, m_ChildMinWidth);
                            m_ChildMaxWidth = Mathf.Max(i.maxWidth + i.marginHorizontal, m_ChildMaxWidth);
                        }
                        m_StretchableCountX += i.stretchWidth;
                    }
                    m_ChildMinWidth -= leftMarginMin + rightMarginMin;
                    m_ChildMaxWidth -= leftMarginMin + rightMarginMin;
                }
                else
                {
                    int lastMargin = 0;
                    for (int n = 0; n < entries.Count; n++)
                    {
                        LayoutEntry i = entries[n];
                        i.CalcWidth();
                        if (i.consideredForMargin)
                        {
                            int margin;
                            if (!first) margin = lastMargin > i.marginLeft ? lastMargin : i.marginLeft;
                            else
                            {
                                margin = 0;
                                first = false;
                            }
                            m_ChildMinWidth += i.minWidth + margin;
                            m_ChildMaxWidth += i.maxWidth + margin;
                            lastMargin = i.marginRight;
                        }
                        else
                        {
                            m_ChildMinWidth += i.minWidth;
                            m_ChildMaxWidth += i.maxWidth;
                        }
                        m_StretchableCountX += i.stretchWidth;
                    }
                    leftMarginMin = entries[0].marginLeft;
                    rightMarginMin = lastMargin;
                }
                float leftPadding, rightPadding;
                if (style != GUIStyle.none || m_UserSpecifiedWidth)
                {
                    leftPadding = Math.Max(padding.m_Left, leftMarginMin);
                    rightPadding = Math.Max(padding.m_Right, rightMarginMin);
                }
                else
                {
                    m_MarginLeft = leftMarginMin;
                    m_MarginRight = rightMarginMin;
                    leftPadding = rightPadding = 0f;
                }
                minWidth = Mathf.Max(minWidth, m_ChildMinWidth + leftPadding + rightPadding);
                if (maxWidth == 0f)
                {
                    stretchWidth += m_StretchableCountX + (style.m_StretchWidth ? 1 : 0);
                    maxWidth = m_ChildMaxWidth + leftPadding + rightPadding;
                }
                else
                {
                    stretchWidth = 0;
                }
                maxWidth = Mathf.Max(maxWidth, minWidth);
            }

            internal override void SetHorizontal(float x, float width)
            {
                if (!isScroll)
                {
                    GroupSetHorizontal(x, width);
                    return;
                }
                float clientW = m_NeedsVerticalScrollbar ? width - ScrollbarSize : width;
                minWidth = m_CalcMinWidth;
                maxWidth = m_CalcMaxWidth;
                if (clientW < m_CalcMinWidth)
                {
                    m_NeedsHorizontalScrollbar = true;
                    clientW = m_CalcMinWidth;
                }
                else
                {
                    m_NeedsHorizontalScrollbar = false;
                }
                GroupSetHorizontal(x, clientW);
                rect.width = width;
                clientWidth = clientW;
            }

            void GroupSetHorizontal(float x, float width)
            {
                rect.x = x;
                rect.width = width;
                if (resetCoords) x = 0f;
                RectOffset padding = style.padding;
                if (isVertical)
                {
                    if (style != GUIStyle.none)
                    {
                        for (int n = 0; n < entries.Count; n++)
                        {
                            LayoutEntry i = entries[n];
                            float leftMar = Math.Max(i.marginLeft, padding.m_Left);
                            float thisX = x + leftMar;
                            float thisWidth = width - Math.Max(i.marginRight, padding.m_Right) - leftMar;
                            if (i.stretchWidth != 0) i.SetHorizontal(thisX, thisWidth);
                            else i.SetHorizontal(thisX, Mathf.Clamp(thisWidth, i.minWidth, i.maxWidth));
                        }
                    }
                    else
                    {
                        float thisX = x - marginLeft;
                        float thisWidth = width + marginHorizontal;
                        for (int n = 0; n < entries.Count; n++)
                        {
                            LayoutEntry i = entries[n];
                            if (i.stretchWidth != 0) i.SetHorizontal(thisX + i.marginLeft, thisWidth - i.marginHorizontal);
                            else i.SetHorizontal(thisX + i.marginLeft, Mathf.Clamp(thisWidth - i.marginHorizontal, i.minWidth, i.maxWidth));
                        }
                    }
                    return;
                }
                if (style != GUIStyle.none)
                {
                    float leftMar = padding.m_Left, rightMar = padding.m_Right;
                    if (entries.Count != 0)
                    {
                        leftMar = Mathf.Max(leftMar, entries[0].marginLeft);
                        rightMar = Mathf.Max(rightMar, entries[entries.Count - 1].marginRight);
                    }
                    x += leftMar;
                    width -= rightMar + leftMar;
                }
                float minMaxScale = 0f;
                if (m_ChildMinWidth != m_ChildMaxWidth)
                    minMaxScale = Mathf.Clamp((width - m_ChildMinWidth) / (m_ChildMaxWidth - m_ChildMinWidth), 0f, 1f);
                float perItemStretch = 0f;
                if (width > m_ChildMaxWidth && m_StretchableCountX > 0)
                    perItemStretch = (width - m_ChildMaxWidth) / m_StretchableCountX;
                int lastMargin = 0;
                bool firstMargin = true;
                for (int n = 0; n < entries.Count; n++)
                {
                    LayoutEntry i = entries[n];
                    float thisWidth = Mathf.Lerp(i.minWidth, i.maxWidth, minMaxScale) + perItemStretch * i.stretchWidth;
                    if (i.consideredForMargin)
                    {
                        int leftMargin = i.marginLeft;
                        if (firstMargin)
                        {
                            leftMargin = 0;
                            firstMargin = false;
                        }
                        x += lastMargin > leftMargin ? lastMargin : leftMargin;
                        lastMargin = i.marginRight;
                    }
                    i.SetHorizontal(Mathf.Round(x), Mathf.Round(thisWidth));
                    x += thisWidth;
                }
            }

            // ---- Heights ----

            internal override void CalcHeight()
            {
                if (!isScroll)
                {
                    GroupCalcHeight();
                    return;
                }
                // A scroll view can be shorter than its content.
                float minBefore = minHeight, maxBefore = maxHeight;
                minHeight = 0f;
                maxHeight = 0f;
                GroupCalcHeight();
                m_CalcMinHeight = minHeight;
                m_CalcMaxHeight = maxHeight;
                if (m_NeedsHorizontalScrollbar)
                {
                    minHeight += ScrollbarSize;
                    maxHeight += ScrollbarSize;
                }
                if (minHeight > 32f) minHeight = 32f;
                if (minBefore != 0f) minHeight = minBefore;
                if (maxBefore != 0f)
                {
                    maxHeight = maxBefore;
                    stretchHeight = 0;
                }
            }

            void GroupCalcHeight()
            {
                RectOffset padding = style.padding;
                if (entries.Count == 0)
                {
                    maxHeight = minHeight = padding.m_Top + padding.m_Bottom;
                    return;
                }
                int topMarginMin = 0, bottomMarginMin = 0;
                m_ChildMinHeight = 0f;
                m_ChildMaxHeight = 0f;
                m_StretchableCountY = 0;
                bool first = true;
                if (isVertical)
                {
                    int lastMargin = 0;
                    for (int n = 0; n < entries.Count; n++)
                    {
                        LayoutEntry i = entries[n];
                        i.CalcHeight();
                        if (i.consideredForMargin)
                        {
                            int margin;
                            if (!first) margin = Math.Max(lastMargin, i.marginTop);
                            else
                            {
                                margin = 0;
                                first = false;
                            }
                            m_ChildMinHeight += i.minHeight + margin;
                            m_ChildMaxHeight += i.maxHeight + margin;
                            lastMargin = i.marginBottom;
                        }
                        else
                        {
                            m_ChildMinHeight += i.minHeight;
                            m_ChildMaxHeight += i.maxHeight;
                        }
                        m_StretchableCountY += i.stretchHeight;
                    }
                    topMarginMin = entries[0].marginTop;
                    bottomMarginMin = lastMargin;
                }
                else
                {
                    for (int n = 0; n < entries.Count; n++)
                    {
                        LayoutEntry i = entries[n];
                        i.CalcHeight();
                        if (i.consideredForMargin)
                        {
                            if (!first)
                            {
                                topMarginMin = Math.Min(i.marginTop, topMarginMin);
                                bottomMarginMin = Math.Min(i.marginBottom, bottomMarginMin);
                            }
                            else
                            {
                                topMarginMin = i.marginTop;
                                bottomMarginMin = i.marginBottom;
                                first = false;
                            }
                            m_ChildMinHeight = Mathf.Max(i.minHeight, m_ChildMinHeight);
                            m_ChildMaxHeight = Mathf.Max(i.maxHeight, m_ChildMaxHeight);
                        }
                        m_StretchableCountY += i.stretchHeight;
                    }
                }
                float firstPadding, lastPadding;
                if (style != GUIStyle.none || m_UserSpecifiedHeight)
                {
                    firstPadding = Math.Max(padding.m_Top, topMarginMin);
                    lastPadding = Math.Max(padding.m_Bottom, bottomMarginMin);
                }
                else
                {
                    m_MarginTop = topMarginMin;
                    m_MarginBottom = bottomMarginMin;
                    firstPadding = lastPadding = 0f;
                }
                minHeight = Mathf.Max(minHeight, m_ChildMinHeight + firstPadding + lastPadding);
                if (maxHeight == 0f)
                {
                    stretchHeight += m_StretchableCountY + (style.m_StretchHeight ? 1 : 0);
                    maxHeight = m_ChildMaxHeight + firstPadding + lastPadding;
                }
                else
                {
                    stretchHeight = 0;
                }
                maxHeight = Mathf.Max(maxHeight, minHeight);
            }

            internal override void SetVertical(float y, float height)
            {
                if (!isScroll)
                {
                    GroupSetVertical(y, height);
                    return;
                }
                float available = height;
                if (m_NeedsHorizontalScrollbar) available -= ScrollbarSize;
                if (available < m_CalcMinHeight)
                {
                    // The content is taller than the view: a vertical scroll bar takes room from
                    // the width, and the content is laid out again at the narrower width.
                    if (!m_NeedsHorizontalScrollbar && !m_NeedsVerticalScrollbar)
                    {
                        m_NeedsVerticalScrollbar = true;
                        float outsideWidth = rect.width;
                        SetHorizontal(rect.x, outsideWidth);
                        CalcHeight();
                        rect.width = outsideWidth;
                    }
                    float origMin = minHeight, origMax = maxHeight;
                    minHeight = m_CalcMinHeight;
                    maxHeight = m_CalcMaxHeight;
                    GroupSetVertical(y, m_CalcMinHeight);
                    minHeight = origMin;
                    maxHeight = origMax;
                    rect.height = height;
                    clientHeight = m_CalcMinHeight;
                }
                else
                {
                    minHeight = m_CalcMinHeight;
                    maxHeight = m_CalcMaxHeight;
                    GroupSetVertical(y, available);
                    rect.height = height;
                    clientHeight = available;
                }
            }

            void GroupSetVertical(float y, float height)
            {
                rect.y = y;
                rect.height = height;
                if (entries.Count == 0) return;
                if (resetCoords) y = 0f;
                RectOffset padding = style.padding;
                if (!isVertical)
                {
                    if (style != GUIStyle.none)
                    {
                        for (int n = 0; n < entries.Count; n++)
                        {
                            LayoutEntry i = entries[n];
                            float topMar = Math.Max(i.marginTop, padding.m_Top);
                            float thisY = y + topMar;
                            float thisHeight = height - Math.Max(i.marginBottom, padding.m_Bottom) - topMar;
                            if (i.stretchHeight != 0) i.SetVertical(thisY, thisHeight);
                            else i.SetVertical(thisY, Mathf.Clamp(thisHeight, i.minHeight, i.maxHeight));
                        }
                    }
                    else
                    {
                        float thisY = y - marginTop;
                        float thisHeight = height + marginVertical;
                        for (int n = 0; n < entries.Count; n++)
                        {
                            LayoutEntry i = entries[n];
                            if (i.stretchHeight != 0) i.SetVertical(thisY + i.marginTop, thisHeight - i.marginVertical);
                            else i.SetVertical(thisY + i.marginTop, Mathf.Clamp(thisHeight - i.marginVertical, i.minHeight, i.maxHeight));
                        }
                    }
                    return;
                }
                if (style != GUIStyle.none)
                {
                    float topMar = padding.m_Top, bottomMar = padding.m_Bottom;
                    topMar = Mathf.Max(topMar, entries[0].marginTop);
                    bottomMar = Mathf.Max(bottomMar, entries[entries.Count - 1].marginBottom);
                    y += topMar;
                    height -= bottomMar + topMar;
                }
                float minMaxScale = 0f;
                if (m_ChildMinHeight != m_ChildMaxHeight)
                    minMaxScale = Mathf.Clamp((height - m_ChildMinHeight) / (m_ChildMaxHeight - m_ChildMinHeight), 0f, 1f);
                float perItemStretch = 0f;
                if (height > m_ChildMaxHeight && m_StretchableCountY > 0)
                    perItemStretch = (height - m_ChildMaxHeight) / m_StretchableCountY;
                int lastMargin = 0;
                bool firstMargin = true;
                for (int n = 0; n < entries.Count; n++)
                {
                    LayoutEntry i = entries[n];
                    float thisHeight = Mathf.Lerp(i.minHeight, i.maxHeight, minMaxScale) + perItemStretch * i.stretchHeight;
                    if (i.consideredForMargin)
                    {
                        int topMargin = i.marginTop;
                        if (firstMargin)
                        {
                            topMargin = 0;
                            firstMargin = false;
                        }
                        y += lastMargin > topMargin ? lastMargin : topMargin;
                        lastMargin = i.marginBottom;
                    }
                    i.SetVertical(Mathf.Round(y), Mathf.Round(thisHeight));
                    y += thisHeight;
                }
            }
        }
    }
}
