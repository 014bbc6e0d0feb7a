using UnityEngine;
using UnityEngine.InputSystem;

namespace MecaBestias
{
    /// <summary>Lectura única de los dispositivos: teclado, ratón y, cuando hay una
    ///    pantalla táctil tocándose, también sus controles virtuales. Todo el juego
    ///    lee por aquí, de modo que cambiar la forma de pilotar se hace en un
    ///    solo sitio.</summary>
    public static class GInput
    {
        /// <summary>
        /// This is null when no keyboard is connected, and every reader checks for that before
        /// reading keys.
        /// </summary>
        static Keyboard Kb { get { return Keyboard.current; } }
        static Mouse Ms { get { return Mouse.current; } }

        static Key ToKey(GKey k)
        {
            switch (k)
            {
                case GKey.Interact: return Key.E;
                case GKey.Mount: return Key.F;
                case GKey.Jump: return Key.Space;
                case GKey.Sprint: return Key.LeftShift;
                case GKey.Special: return Key.Q;
                case GKey.Overdrive: return Key.R;
                case GKey.Summon: return Key.C;
                case GKey.Escape: return Key.Escape;
                case GKey.Map: return Key.M;
                case GKey.Tame: return Key.T;
                case GKey.Order: return Key.G;
                case GKey.Weapon1: return Key.Digit1;
                case GKey.Weapon2: return Key.Digit2;
                case GKey.DebugTitan: return Key.F9;
                case GKey.DebugWeather: return Key.F3;
                case GKey.DebugLeviathan: return Key.F2;
                case GKey.DebugRich: return Key.F10;
                case GKey.DebugTime: return Key.F8;
                case GKey.DebugRival: return Key.F7;
                case GKey.Gadget1: return Key.Z;
                case GKey.Gadget2: return Key.X;
                case GKey.Gadget3: return Key.V;
                case GKey.DebugLegend: return Key.F6;
                case GKey.DebugStory: return Key.F5;
                case GKey.DebugDefense: return Key.F4;
                case GKey.DroneMode: return Key.B;
                case GKey.Photo: return Key.P;
                case GKey.Restore: return Key.K;
                case GKey.Ability2: return Key.Digit3;
                case GKey.Ability3: return Key.Digit4;
                case GKey.Dash: return Key.LeftCtrl;
                case GKey.Combo: return Key.H;
                case GKey.Guide: return Key.J;
                case GKey.LockOn: return Key.Tab;
                // Any GKey without its own case reads F1.
                default: return Key.F1;
            }
        }

        /// <summary>Sigue pulsada esta tecla.</summary>
        static bool Held(Key k) { return Kb != null && Kb[k].isPressed; }

        /// <summary>Mientras el cursor está parado en un campo de escritura
        ///    ninguna tecla del juego manda.</summary>
        public static bool Typing { get { return CloudSave.TextEntryOpen; } }

        // ---- Lectura de acciones (teclado + táctil) -------------
        public static bool Down(GKey k)
        {
            if (BotInput.Active) return BotInput.Down.Contains(k);
            // Touch is checked before Typing, so on-screen buttons still act while a text field is
            // open; only the keyboard is muted.
            if (TouchControls.Down(k)) return true;
            if (Typing) return false;
            return Kb != null && Kb[ToKey(k)].wasPressedThisFrame;
        }
        public static bool HeldKey(GKey k)
        {
            if (BotInput.Active) return BotInput.Held.Contains(k);
            if (TouchControls.Held(k)) return true;
            if (Typing) return false;
            // Sprint accepts either Shift key, while every other action reads a single key.
            if (k == GKey.Sprint) return Held(Key.LeftShift) || Held(Key.RightShift);
            return Held(ToKey(k));
        }

        /// <summary>Avance con componente horizontal. Lado izquierdo del teclado:
        ///    W avanza (Y = +1), A a la izquierda (X = -1). Las teclas de cursor
        ///    replican lo mismo para quien venga de otros juegos.</summary>
        public static Vector2 Move()
        {
            if (BotInput.Active) return Vector2.ClampMagnitude(BotInput.Move, 1f);
            Vector2 k = Vector2.zero;
            if (Typing) return k;                              // escribiendo un nombre no se camina
            if (Held(Key.W) || Held(Key.UpArrow)) k.y += 1f;
            if (Held(Key.S) || Held(Key.DownArrow)) k.y -= 1f;
            if (Held(Key.D) || Held(Key.RightArrow)) k.x += 1f;
            if (Held(Key.A) || Held(Key.LeftArrow)) k.x -= 1f;
            // El joystick táctil, si lo hay, manda: es donde está el dedo.
            if (TouchControls.Active && TouchControls.Move != Vector2.zero) return TouchControls.Move;
            // Opposite keys cancel out, and a diagonal such as (1, 1) is scaled to about (0.707,
            // 0.707) so it is no faster than a straight line.
            return Vector2.ClampMagnitude(k, 1f);
        }

        /// <summary>Movimiento del ratón en píxeles desde el fotograma anterior.</summary>
        public static Vector2 LookDelta()
        {
            if (BotInput.Active) return BotInput.Look;
            // While touch is active the mouse is ignored, even when the touch look is zero.
            if (TouchControls.Active) return TouchControls.Look;
            if (Ms == null) return Vector2.zero;
            return Ms.delta.ReadValue();
        }

        /// <summary>Giro de la rueda del ratón: -1 hacia atrás, 1 hacia delante.</summary>
        public static float Scroll()
        {
            if (BotInput.Active) return 0f;
            float y = Ms != null ? Ms.scroll.ReadValue().y : 0f;
            // Readings under 0.01 count as no scroll. Only the sign survives, so a reading of 120
            // returns 1.
            if (Mathf.Abs(y) < 0.01f) return 0f;
            return Mathf.Sign(y);
        }
        public static bool FireHeld()
        {
            if (BotInput.Active) return BotInput.Fire;
            if (TouchControls.Active) return TouchControls.Fire;
            return Ms != null && Ms.leftButton.isPressed;
        }
        public static bool BlockHeld()
        {
            if (BotInput.Active) return BotInput.Block;
            // Touch controls have no block, and the mouse button is not consulted.
            if (TouchControls.Active) return false;
            return Ms != null && Ms.rightButton.isPressed;
        }

        /// <summary>Clic del botón central del ratón, recién pulsado este fotograma.
        ///    Solo cuenta mientras el cursor está encerrado.</summary>
        public static bool MiddleDown()
        {
            // Any other lock state, such as a free cursor over menus, reports no middle click.
            if (BotInput.Active || Typing || Cursor.lockState != CursorLockMode.Locked) return false;
            return Ms != null && Ms.middleButton.wasPressedThisFrame;
        }

        /// <summary>El botón central sigue pulsado, con el cursor encerrado.</summary>
        public static bool MiddleHeld()
        {
            if (BotInput.Active || Typing || Cursor.lockState != CursorLockMode.Locked) return false;
            return Ms != null && Ms.middleButton.isPressed;
        }

        /// <summary>Clic izquierdo recién pulsado este fotograma.</summary>
        public static bool ClickDown()
        {
            // Unlike the other readers, this ignores Typing and touch input.
            if (BotInput.Active) return false;
            return Ms != null && Ms.leftButton.wasPressedThisFrame;
        }
    }
}
