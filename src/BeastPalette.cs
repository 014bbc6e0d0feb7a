/*
 * Holds one Unity material per semantic slot and returns the material for a given slot.
 */
using UnityEngine;

namespace MecaBestias
{
    /// <summary>Material por slot semántico.</summary>
    public class BeastPalette
    {
        public Material prim, sec, accent, dark, metal, bone, glow, glowBright, eyes;
        /// <summary>
        /// Any slot other than the six named cases gets glow; For never reads glowBright or eyes.
        /// </summary>
        public Material For(MP p) => p switch
        {
            MP.Prim => prim, MP.Sec => sec, MP.Accent => accent, MP.Dark => dark,
            MP.Metal => metal, MP.Bone => bone, _ => glow
        };
    }
}
