using UnityEngine;

namespace MecaBestias
{
    [System.Serializable]
    public class PartDef
    {
        public string id, name, desc;
        public PartSlot slot;
        public int tier;
        public int price;                        // créditos
        public int fragments;                    // fragmentos
        /// <summary>
        /// These defaults apply whenever the data leaves level or rarity unset.
        /// </summary>
        public int level = 1, rarity = -1;
        public float critBonus;
        public float weight;                     // carga
        // Bonificadores
        public float hp, defense, speedBonus, energy, regen;
        // Arma
        public WeaponType weaponType;
        public float damage, fireRate, range, projSpeed, energyCost, splash;
        // Fabricación
        public int infusion;
        public int infusion2, infusion3;
        public int recipe;
    }

    /// <summary>Conjunto de blindaje: estadísticas + color + prefab de visualización.</summary>
    [System.Serializable]
    public class ArmorDef
    {
        public string id, name, desc;
        public int price;                        // créditos
        public int fragments;                    // fragmentos
        public int level = 1, rarity = -1;
        public float hpFlat;                     // bono de vida máxima (en puntos)
        public float speedAdd;                   // bono de velocidad
        public float defenseAdd;
        public float weight;                     // carga
        public float railBonus, missileBonus;
        /// <summary>
        /// Each multiplier defaults to 1, so armor that omits it leaves that stat unscaled.
        /// </summary>
        public float hpMult = 1f, speedMult = 1f, turnMult = 1f, fireMult = 1f; // bono o penalización proporcional
        public Color tint;
        public string visualId;                  // prefab asociado (opcional; si falta, el id)
        public int infusion, infusion2, infusion3;
        /// <summary>
        /// Falls back to id when visualId is null or empty, so the prefab lookup always gets a
        /// name.
        /// </summary>
        public string VisualId => string.IsNullOrEmpty(visualId) ? id : visualId;
    }
}
