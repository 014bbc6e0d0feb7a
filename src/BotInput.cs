using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>Alimentador del piloto automático: mientras <see cref="Active"/> sea
    ///    verdadero, GInput devuelve estos valores en vez de leer el teclado,
    ///    el ratón o los controles táctiles.</summary>
    public static class BotInput
    {
        /// <summary>Con esto a verdadero se ignora todo lo real (teclado, ratón, toques)
        ///    y mandan estos valores, que otro script se encarga de rellenar cada
        ///    fotograma.</summary>
        public static bool Active;
        /// <summary>Movimiento que recibirá el jugador: el mismo formato que el joystick
        ///    de la pantalla táctil — componente horizontal y la de avance en Z.</summary>
        public static Vector2 Move;
        /// <summary>Giro de cámara artificial, en las mismas unidades que un
        ///    movimiento real de ratón.</summary>
        public static Vector2 Look;
        /// <summary>
        /// FireHeld and BlockHeld return these as they stand while Active.
        /// </summary>
        public static bool Fire;
        public static bool Block;
        /// <summary>Punto adonde apunta el piloto automático, si lo hay.</summary>
        public static bool HasAim;
        /// <summary>
        /// Only meaningful while HasAim is true.
        /// </summary>
        public static Vector3 Aim;
        /// <summary>Controles que el piloto automático da por mantenidos (Held) o
        ///    recién pulsados (Down).</summary>
        public static readonly HashSet<GKey> Held = new HashSet<GKey>();
        /// <summary>
        /// Nothing here clears Held or Down. Whatever stays in Down reads as a fresh press on every
        /// call to GInput.Down.
        /// </summary>
        public static readonly HashSet<GKey> Down = new HashSet<GKey>();
    }
}
