// Stand-in for Unity's runtime (headless): InputHost, the internal host of the Input System. The
// player's commands (key, hold, release, mouse, lmb, rmb, scroll) are queued and take effect at the
// start of the next frame; one-frame states (pressed/released this frame, delta, scroll) end with
// the frame, and a tapped key or button is released in the frame after.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Commands are parsed into a queue, and BeginFrame applies it before anything reads input.
    /// Taps and holds press a button and releases release it. A move adds to delta and shifts the
    /// position, clamped to the screen. A scroll adds 120 per unit to the vertical wheel value.
    /// BeginFrame then lists the keys whose press edge is set. EndFrame passes this frame's taps to
    /// the next BeginFrame, which releases them before it applies new commands. Both calls must
    /// bracket every frame. Reset leaves every control released and the mouse at the screen centre.
    /// </summary>
    internal static class InputHost
    {
        enum Verb
        {
            Tap,
            Hold,
            Release,
            Move,
            Scroll,
        }

        struct Queued
        {
            internal Verb verb;
            internal ButtonControl button;
            internal float x, y;
        }

        static readonly List<Queued> s_Queue = new List<Queued>();
        // Tapped this frame: released at the start of the next.
        static readonly List<ButtonControl> s_Tapped = new List<ButtonControl>();
        static readonly List<ButtonControl> s_ReleaseNext = new List<ButtonControl>();
        static readonly List<Key> s_Pressed = new List<Key>();
        static Dictionary<string, Key> s_KeyNames;

        static InputHost()
        {
            CenterMouse();
        }

        // Keys pressed in this frame.
        internal static IReadOnlyList<Key> PressedThisFrame
        {
            get { return s_Pressed; }
        }

        internal static void Reset()
        {
            s_Queue.Clear();
            s_Tapped.Clear();
            s_ReleaseNext.Clear();
            s_Pressed.Clear();
            Keyboard kb = Keyboard.current;
            for (int i = 1; i < kb.m_Keys.Length; i++) kb.m_Keys[i].Internal_Reset();
            Mouse m = Mouse.current;
            m.leftButton.Internal_Reset();
            m.rightButton.Internal_Reset();
            m.middleButton.Internal_Reset();
            m.delta.m_Value = new Vector2(0f, 0f);
            m.scroll.m_Value = new Vector2(0f, 0f);
            CenterMouse();
        }

        static void CenterMouse()
        {
            Mouse.current.position.m_Value = new Vector2(Screen.width / 2, Screen.height / 2);
        }

        internal static void BeginFrame()
        {
            for (int i = 0; i < s_ReleaseNext.Count; i++) s_ReleaseNext[i].Internal_Release();
            s_ReleaseNext.Clear();
            Mouse m = Mouse.current;
            for (int i = 0; i < s_Queue.Count; i++)
            {
                Queued q = s_Queue[i];
                switch (q.verb)
                {
                    case Verb.Tap:
                        q.button.Internal_Press();
                        if (!s_Tapped.Contains(q.button)) s_Tapped.Add(q.button);
                        break;
                    case Verb.Hold:
                        q.button.Internal_Press();
                        s_Tapped.Remove(q.button);
                        break;
                    case Verb.Release:
                        q.button.Internal_Release();
                        s_Tapped.Remove(q.button);
                        break;
                    case Verb.Move:
                    {
                        Vector2 d = m.delta.m_Value;
                        m.delta.m_Value = new Vector2(d.x + q.x, d.y + q.y);
                        Vector2 p = m.position.m_Value;
                        m.position.m_Value = new Vector2(Mathf.Clamp(p.x + q.x, 0f, Screen.width), Mathf.Clamp(p.y + q.y, 0f, Screen.height));
                        break;
                    }
                    case Verb.Scroll:
                    {
                        Vector2 s = m.scroll.m_Value;
                        m.scroll.m_Value = new Vector2(s.x, s.y + q.y * 120f);
                        break;
                    }
                }
            }
            s_Queue.Clear();
            s_Pressed.Clear();
            KeyControl[] keys = Keyboard.current.m_Keys;
            for (int i = 1; i < keys.Length; i++)
            {
                if (keys[i].m_PressedThisFrame) s_Pressed.Add((Key)i);
            }
        }

        internal static void EndFrame()
        {
            KeyControl[] keys = Keyboard.current.m_Keys;
            for (int i = 1; i < keys.Length; i++)
            {
                keys[i].m_PressedThisFrame = false;
                keys[i].m_ReleasedThisFrame = false;
            }
            Mouse m = Mouse.current;
            ClearEdges(m.leftButton);
            ClearEdges(m.rightButton);
            ClearEdges(m.middleButton);
            m.delta.m_Value = new Vector2(0f, 0f);
            m.scroll.m_Value = new Vector2(0f, 0f);
            s_ReleaseNext.AddRange(s_Tapped);
            s_Tapped.Clear();
            s_Pressed.Clear();
        }

        static void ClearEdges(ButtonControl b)
        {
            b.m_PressedThisFrame = false;
            b.m_ReleasedThisFrame = false;
        }

        // Where IMGUI's "click" puts the mouse (pixels, bottom-left origin).
        internal static void Internal_SetMousePosition(Vector2 position)
        {
            Mouse.current.position.m_Value = position;
        }

        internal static void Command(string line)
        {
            if (line == null) return;
            string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return;
            Mouse m = Mouse.current;
            switch (parts[0])
            {
                case "key":
                case "hold":
                case "release":
                {
                    string name = parts.Length > 1 ? string.Join(" ", parts, 1, parts.Length - 1) : "";
                    if (!KeyNames().TryGetValue(name, out Key key))
                    {
                        Engine.Output("key: unknown \"" + name + "\"");
                        return;
                    }
                    Verb verb = parts[0] == "key" ? Verb.Tap : parts[0] == "hold" ? Verb.Hold : Verb.Release;
                    Enqueue(verb, Keyboard.current[key], 0f, 0f);
                    break;
                }
                case "lmb":
                    Enqueue(Verb.Tap, m.leftButton, 0f, 0f);
                    break;
                case "rmb":
                    Enqueue(Verb.Tap, m.rightButton, 0f, 0f);
                    break;
                case "mouse":
                    if (parts.Length > 2 && TryFloat(parts[1], out float dx) && TryFloat(parts[2], out float dy))
                        Enqueue(Verb.Move, null, dx, dy);
                    break;
                case "scroll":
                    if (parts.Length > 1 && TryFloat(parts[1], out float n)) Enqueue(Verb.Scroll, null, 0f, n);
                    break;
            }
        }

        static void Enqueue(Verb verb, ButtonControl button, float x, float y)
        {
            var q = new Queued();
            q.verb = verb;
            q.button = button;
            q.x = x;
            q.y = y;
            s_Queue.Add(q);
        }

        static bool TryFloat(string s, out float value)
        {
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        // Key names, any case.
        static Dictionary<string, Key> KeyNames()
        {
            if (s_KeyNames == null)
            {
                s_KeyNames = new Dictionary<string, Key>(StringComparer.OrdinalIgnoreCase);
                foreach (Key k in (Key[])Enum.GetValues(typeof(Key)))
                {
                    if (k != Key.None) s_KeyNames[k.ToString()] = k;
                }
            }
            return s_KeyNames;
        }
    }
}
