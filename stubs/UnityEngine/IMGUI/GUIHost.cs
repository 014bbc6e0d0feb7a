// Stand-in for Unity's runtime (headless): GUIHost, the internal host of IMGUI. Each frame it runs
// the behaviours' OnGUI as Unity does: a Layout pass before every event, the input events of the
// frame (KeyDown for each key pressed, MouseDown/MouseUp for the left button, the two passes of a
// "click" command), then Repaint, during which the controls are recorded for the screen listing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    internal static class GUIHost
    {
        internal const byte KindLabel = 0;
        internal const byte KindBox = 1;
        internal const byte KindButton = 2;
        internal const byte KindToggle = 3;
        internal const byte KindTextField = 4;
        internal const byte KindSlider = 5;

        // How many more frames a "click" or "type" waits for its control.
        const int RetryFrames = 10;

        // One control drawn in a Repaint pass. flag: a toggle's value, or a password field.
        struct Drawn
        {
            internal byte kind;
            internal bool disabled;
            internal bool flag;
            internal string text;
            internal float value;
        }

        // What IMGUI keeps for one behaviour: its layout and its GUI.depth.
        sealed class State
        {
            internal int serial;
            internal int depth;
            internal readonly GUILayoutUtility.LayoutCache layout = new GUILayoutUtility.LayoutCache();
        }

        static ConditionalWeakTable<MonoBehaviour, State> s_States = new ConditionalWeakTable<MonoBehaviour, State>();
        static readonly ConditionalWeakTable<MonoBehaviour, State>.CreateValueCallback s_CreateState = CreateState;
        static int s_NextSerial;

        static readonly Event s_Event = new Event();
        static IReadOnlyList<MonoBehaviour> s_Behaviours;
        static Action<MonoBehaviour> s_CallOnGUI;
        static readonly List<MonoBehaviour> s_ByDepth = new List<MonoBehaviour>();
        static readonly List<int> s_Depths = new List<int>();
        static State s_Current;
        static int s_ClickableCount, s_TextFieldCount;
        static bool s_LayoutFresh;

        static List<Drawn> s_Frame = new List<Drawn>();
        static List<Drawn> s_Last = new List<Drawn>();

        // "click": the text, frames waited, the best matches of the Layout pass, the target.
        static string s_ClickText;
        static int s_ClickFrames;
        static bool s_Matching;
        static int s_ExactMatch, s_FoldedMatch;
        static int s_Target;
        // The control holding the mouse (0: none). Ids: behaviour serial << 16 | ordinal.
        static int s_Hot;

        // "type": the text, frames waited; the first text field of the frame, the one it goes to.
        static string s_TypeText;
        static int s_TypeFrames;
        static int s_FirstTextField;
        static int s_TypeFallback;

        // The event type of the pass being run (Event.current.type can turn into Used).
        internal static EventType PassType { get; private set; }

        // The MouseDown/MouseUp passes of a "click" command.
        internal static bool ClickPass { get; private set; }

        // Tab was pressed in the focused text field: the next one takes the focus.
        internal static bool TabPending { get; set; }

        // The mouse on screen, top-left origin.
        internal static Vector2 MouseScreen { get; private set; }

        internal static GUILayoutUtility.LayoutCache CurrentLayout
        {
            get { return s_Current != null ? s_Current.layout : null; }
        }

        static State CreateState(MonoBehaviour b)
        {
            var s = new State();
            s.serial = ++s_NextSerial;
            return s;
        }

        internal static void Reset()
        {
            s_States = new ConditionalWeakTable<MonoBehaviour, State>();
            s_NextSerial = 0;
            s_Behaviours = null;
            s_CallOnGUI = null;
            s_ByDepth.Clear();
            s_Current = null;
            s_LayoutFresh = false;
            s_Frame.Clear();
            s_Last.Clear();
            s_ClickText = null;
            s_ClickFrames = 0;
            s_Matching = false;
            s_Target = 0;
            s_Hot = 0;
            s_TypeText = null;
            s_TypeFrames = 0;
            s_FirstTextField = 0;
            s_TypeFallback = 0;
            PassType = EventType.Repaint;
            ClickPass = false;
            TabPending = false;
            MouseScreen = new Vector2(0f, 0f);
            Event.current = null;
            GUI.Internal_Reset();
            GUIUtility.Internal_Reset();
        }

        // ---- The frame ----------------------------------------------------------------------

        internal static void RunFrame(IReadOnlyList<MonoBehaviour> withOnGUI, Action<MonoBehaviour> callOnGUI)
        {
            s_Behaviours = withOnGUI;
            s_CallOnGUI = callOnGUI;
            s_Frame.Clear();
            s_FirstTextField = 0;
            s_TypeFallback = 0;
            s_LayoutFresh = false;
            Mouse mouse = Mouse.current;
            Vector2 p = mouse.position.ReadValue();
            MouseScreen = new Vector2(p.x, Screen.height - p.y);
            Event.current = s_Event;
            try
            {
                if (s_ClickText != null) RunClick();

                IReadOnlyList<Key> keys = InputHost.PressedThisFrame;
                for (int i = 0; i < keys.Count; i++)
                {
                    KeyCode code = ToKeyCode(keys[i]);
                    if (code == KeyCode.None) continue;
                    s_Event.keyCode = code;
                    RunEvent(EventType.KeyDown);
                }
                s_Event.keyCode = KeyCode.None;

                if (mouse.leftButton.wasPressedThisFrame) RunEvent(EventType.MouseDown);
                if (mouse.leftButton.wasReleasedThisFrame)
                {
                    RunEvent(EventType.MouseUp);
                    s_Hot = 0;
                }

                RunEvent(EventType.Repaint);
            }
            finally
            {
                Event.current = null;
                s_Current = null;
                s_Behaviours = null;
                s_CallOnGUI = null;
                ClickPass = false;
                s_Matching = false;
                List<Drawn> t = s_Last;
                s_Last = s_Frame;
                s_Frame = t;
                s_Frame.Clear();
            }

            if (s_ClickText != null && ++s_ClickFrames > RetryFrames)
            {
                Engine.Output("click: no control \"" + s_ClickText + "\"");
                s_ClickText = null;
            }
            if (s_TypeText != null && ++s_TypeFrames > RetryFrames) s_TypeText = null;
        }

        // The Layout pass finds the first enabled button or toggle whose text holds the click's
        // text (exact case first); the MouseDown and MouseUp passes then activate it.
        static void RunClick()
        {
            s_Matching = true;
            s_ExactMatch = 0;
            s_FoldedMatch = 0;
            RunPass(EventType.Layout);
            s_Matching = false;
            int target = s_ExactMatch != 0 ? s_ExactMatch : s_FoldedMatch;
            if (target == 0) return;
            s_Target = target;
            ClickPass = true;
            try
            {
                RunEvent(EventType.MouseDown);
                RunEvent(EventType.MouseUp);
            }
            finally
            {
                ClickPass = false;
                s_Target = 0;
                s_Hot = 0;
            }
        }

        // The target answered the click (it stays pending otherwise).
        internal static void ClickDone()
        {
            s_ClickText = null;
        }

        static void RunEvent(EventType type)
        {
            if (!s_LayoutFresh) RunPass(EventType.Layout);
            RunPass(type);
        }

        // One event through every OnGUI. Input events go to the topmost first (lowest GUI.depth)
        // and, once used, reach the rest as Used.
        static void RunPass(EventType type)
        {
            PassType = type;
            TabPending = false;
            bool input = type != EventType.Layout && type != EventType.Repaint;
            IReadOnlyList<MonoBehaviour> list = s_Behaviours;
            if (input)
            {
                SortByDepth();
                list = s_ByDepth;
                s_Event.type = type;
            }
            for (int i = 0; i < list.Count; i++)
            {
                MonoBehaviour b = list[i];
                if (type == EventType.Layout && !b.useGUILayout) continue;
                State st = s_States.GetValue(b, s_CreateState);
                s_Current = st;
                s_ClickableCount = 0;
                s_TextFieldCount = 0;
                if (!input) s_Event.type = type;
                GUI.Internal_BeginOnGUI(st.depth);
                st.layout.Begin(type == EventType.Layout);
                try
                {
                    s_CallOnGUI(b);
                }
                finally
                {
                    if (type == EventType.Layout) st.layout.Layout();
                    st.depth = GUI.depth;
                    s_Current = null;
                }
            }
            s_LayoutFresh = type == EventType.Layout;
            if (s_TypeText != null && s_TypeFallback == 0) s_TypeFallback = s_FirstTextField;
        }

        static void SortByDepth()
        {
            s_ByDepth.Clear();
            s_Depths.Clear();
            for (int i = 0; i < s_Behaviours.Count; i++)
            {
                MonoBehaviour b = s_Behaviours[i];
                int d = s_States.GetValue(b, s_CreateState).depth;
                int j = s_ByDepth.Count;
                while (j > 0 && s_Depths[j - 1] > d) j--;
                s_ByDepth.Insert(j, b);
                s_Depths.Insert(j, d);
            }
        }

        // ---- Controls -----------------------------------------------------------------------

        internal static int NextClickable()
        {
            return s_Current.serial << 16 | ++s_ClickableCount;
        }

        internal static int NextTextField()
        {
            int id = s_Current.serial << 16 | 0x8000 | ++s_TextFieldCount;
            if (s_FirstTextField == 0) s_FirstTextField = id;
            return id;
        }

        internal static void MatchClick(int id, string text)
        {
            if (!s_Matching || s_ExactMatch != 0 || string.IsNullOrEmpty(text)) return;
            string plain = GUIText.Plain(text);
            if (plain.IndexOf(s_ClickText, StringComparison.Ordinal) >= 0) s_ExactMatch = id;
            else if (s_FoldedMatch == 0 && plain.IndexOf(s_ClickText, StringComparison.OrdinalIgnoreCase) >= 0) s_FoldedMatch = id;
        }

        internal static bool IsTarget(int id)
        {
            return id == s_Target;
        }

        internal static bool IsHot(int id)
        {
            return id != 0 && id == s_Hot;
        }

        internal static void SetHot(int id)
        {
            s_Hot = id;
        }

        // The mouse goes to the centre of a control (rect in the current GUI space).
        internal static void MoveMouseTo(Rect position)
        {
            Vector2 c = GUI.Internal_GUIToScreen(position.center);
            MouseScreen = c;
            InputHost.Internal_SetMousePosition(new Vector2(c.x, Screen.height - c.y));
        }

        // The text a "type" command appends, for the field with the keyboard focus or, when no
        // field has it, for the first field drawn; that field gets the focus.
        internal static string TakeTyped(int id)
        {
            if (s_TypeText == null) return null;
            if (id != GUIUtility.keyboardControl && id != s_TypeFallback) return null;
            string t = s_TypeText;
            s_TypeText = null;
            GUIUtility.keyboardControl = id;
            return t;
        }

        internal static void Record(byte kind, string text, bool disabled, bool flag, float value)
        {
            var d = new Drawn();
            d.kind = kind;
            d.text = text;
            d.disabled = disabled;
            d.flag = flag;
            d.value = value;
            s_Frame.Add(d);
        }

        // ---- Commands and the screen --------------------------------------------------------

        // "click TEXT" or "type TEXT", acted on in the next frame.
        internal static void Command(string line)
        {
            if (line == null) return;
            line = line.TrimStart();
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space);
            string arg = space < 0 ? "" : line.Substring(space + 1);
            if (verb == "click")
            {
                arg = arg.Trim();
                if (arg.Length == 0) return;
                if (s_ClickText != null) Engine.Output("click: no control \"" + s_ClickText + "\"");
                s_ClickText = arg;
                s_ClickFrames = 0;
            }
            else if (verb == "type")
            {
                s_TypeText = s_TypeText == null ? arg : s_TypeText + arg;
                s_TypeFrames = 0;
            }
        }

        // What the last frame drew, a line each.
        internal static string[] ScreenLines()
        {
            var lines = new List<string>(s_Last.Count);
            for (int i = 0; i < s_Last.Count; i++)
            {
                Drawn d = s_Last[i];
                string dis = d.disabled ? "(disabled) " : "";
                switch (d.kind)
                {
                    case KindLabel:
                    case KindBox:
                    {
                        string t = GUIText.Plain(d.text);
                        if (t.Length > 0) lines.Add((d.kind == KindLabel ? "[label] " : "[box] ") + t);
                        break;
                    }
                    case KindButton:
                        lines.Add("[button] " + dis + GUIText.Plain(d.text));
                        break;
                    case KindToggle:
                        lines.Add(("[toggle] " + dis + (d.flag ? "on " : "off ") + GUIText.Plain(d.text)).TrimEnd());
                        break;
                    case KindTextField:
                        lines.Add("[textfield] " + dis + (d.flag ? new string('*', d.text.Length) : GUIText.Plain(d.text)));
                        break;
                    case KindSlider:
                        lines.Add("[slider] " + dis + d.value.ToString("F2", CultureInfo.InvariantCulture));
                        break;
                }
            }
            return lines.ToArray();
        }

        static KeyCode ToKeyCode(Key k)
        {
            if (k >= Key.A && k <= Key.Z) return KeyCode.A + (k - Key.A);
            if (k >= Key.Digit1 && k <= Key.Digit9) return KeyCode.Alpha1 + (k - Key.Digit1);
            if (k >= Key.F1 && k <= Key.F12) return KeyCode.F1 + (k - Key.F1);
            switch (k)
            {
                case Key.Digit0: return KeyCode.Alpha0;
                case Key.Space: return KeyCode.Space;
                case Key.Enter: return KeyCode.Return;
                case Key.NumpadEnter: return KeyCode.KeypadEnter;
                case Key.Tab: return KeyCode.Tab;
                case Key.Escape: return KeyCode.Escape;
                case Key.Backspace: return KeyCode.Backspace;
                case Key.Delete: return KeyCode.Delete;
                case Key.UpArrow: return KeyCode.UpArrow;
                case Key.DownArrow: return KeyCode.DownArrow;
                case Key.LeftArrow: return KeyCode.LeftArrow;
                case Key.RightArrow: return KeyCode.RightArrow;
                case Key.LeftShift: return KeyCode.LeftShift;
                case Key.RightShift: return KeyCode.RightShift;
                case Key.LeftCtrl: return KeyCode.LeftControl;
                case Key.RightCtrl: return KeyCode.RightControl;
                case Key.LeftAlt: return KeyCode.LeftAlt;
                case Key.RightAlt: return KeyCode.RightAlt;
                default: return KeyCode.None;
            }
        }
    }
}
