using UnityEngine;

namespace MecaBestias
{
    // Plano de control para una bestia. Lo rellena el control (jugador en las Bases) o la IA.
    public class BeastInput
    {
        public Vector3 move;            // mundo, magnitud<=1
        public Vector3 aim;             // punto de mira en el suelo (a la altura del objetivo)
        public bool hasAim;
        public bool fire, boost, jump;
        public bool jumpHeld;
        public bool special, overdrive, ability2, ability3, dash, block, melee;
        /// <summary>
        /// aim keeps its last value; hasAim going false is what marks it as absent.
        /// </summary>
        public void Clear()
        {
            move = Vector3.zero; fire = boost = jump = special = overdrive = jumpHeld = ability2 = ability3 = dash = block = melee = false; hasAim = false;
        }
    }
}
