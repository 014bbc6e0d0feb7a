/*
 * Serializable record of a forged part's slot, type, rarity, stats, affixes and wear; Broken
 * derives from wear, and Id is the string stored in a beast's slots.
 */
using System.Collections.Generic;

namespace MecaBestias
{
    /// Pieza forjada en el arsenal.
    [System.Serializable]
    public class ForgedWeapon
    {
        public string uid;
        public string name;
        public int slot;
        public string armorBase;
        public int type, rarity, level;
        public float damage, fireRate, range, projSpeed, energyCost, splash, weight;
        public float critBonus, speedBonus;
        public float hp, defense, energy, regen;
        public int infusion, infusion2, infusion3, recipe;
        public List<int> affixes = new List<int>();
        /// <summary>
        /// Durability.Wear adds amount / LifeMult[rarity], capped at 1, so a kill at rarity 4 adds
        /// 0.0035 / 2 = 0.00175; Restore sets it back to 0.
        /// </summary>
        public float wear; // durabilidad consumida (0 = intacta, 1 = rota y se quita sola)
        public bool Broken { get { return wear >= 1f; } }
        public PartSlot Slot { get { return (PartSlot)slot; } }
        public bool IsArmor { get { return slot == (int)PartSlot.Armor; } }
        public WeaponType Type { get { return (WeaponType)type; } }
        public Rarity Rarity { get { return (Rarity)rarity; } }
        /// <summary>
        /// Durability.Equipped uses the "f:" prefix to tell forged parts from base parts.
        /// </summary>
        public string Id { get { return "f:" + uid; } }
    }
}
