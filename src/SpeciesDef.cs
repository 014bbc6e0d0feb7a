using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// Especie de bestia: estadísticas, forma del cuerpo, colores y habilidad especial.
    /// </summary>
    [System.Serializable]
    public class SpeciesDef
    {
        public string id, name, animal, description;
        public Archetype archetype;
        /// <summary>
        /// This also sets the bestiary reward tier, price / 1000 clamped to 0-4, so any price of
        /// 4000 or more earns the same rewards.
        /// </summary>
        public int price;
        public float hp, speed, turn, energy, regen, defense, firepower, capacity, jump;
        public float size, legLen, bodyLen, bodyWidth, bodyThick, neckLen, headSize;
        public bool mane, horn, longTail, snout;
        public Color primary, secondary, glow;
        public SpecialType special;
        public string specialName, specialDesc;
        public bool wildOnly;
        public int biome;
        public int minLevel;
        public bool flyer;         // vuela
        public bool swimmer;
        public bool nightOnly;     // solo aparece de noche
    }
}
