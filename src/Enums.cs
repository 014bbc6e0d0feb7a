/*
 * Shared enumerations for the game's teams, rarities, mech statuses, weapons, parts, damage types,
 * input keys, biomes, companion modes, talent branches, ability kinds and mission goals. Each is a
 * plain int-backed enum, so its values count up from zero in declaration order.
 */
namespace MecaBestias
{
    public enum Team { Player, Wild }

    /// <summary>
    /// Comun is 0 and Mitica is 5, so integer comparisons between rarities follow this listed
    /// sequence.
    /// </summary>
    public enum Rarity { Comun, PocoComun, Rara, Epica, Legendaria, Mitica }

    /// <summary>
    /// A default-initialized MechStatus is Fuga, value 0, not Ninguno, because Ninguno is declared
    /// last with value 6.
    /// </summary>
    public enum MechStatus { Fuga, Corrosion, Sobrecalentado, Congelado, Cortocircuito, Derribado, Ninguno }

    /// <summary>
    /// None comes first with value 0, so default(WeaponType) and unset fields read as None.
    /// </summary>
    public enum WeaponType { None, Pulse, Laser, Missile, Rail }

    public enum SpecialType { Embestida, Garra, Muralla, Salto }

    public enum PartSlot { Weapon, Engine, Plate, Generator, Armor }

    /// <summary>
    /// Ninguna is value 0, the default for any unset BeastPart field.
    /// </summary>
    public enum BeastPart { Ninguna, Cabeza, Arma, Patas }

    public enum DamageType { Neutral, Energia, Explosivo, Perforante }

    public enum GKey
    {
        Interact, Mount, Jump, Sprint, Special, Overdrive, Summon, Escape,
        Help, Map, Tame, Order, Weapon1, Weapon2, DebugTitan, DebugRich, DebugTime, DebugRival,
        Gadget1, Gadget2, Gadget3, DebugLegend, DebugStory, DebugDefense, DroneMode,
        DebugWeather, DebugLeviathan, Photo, Restore, Ability2, Ability3, Dash, Combo, Guide, LockOn
    }

    public enum Archetype { Quadruped, Biped }

    public enum MP { Prim, Sec, Accent, Dark, Metal, Bone, Glow }

    // Rasgos de enemigo. Cada uno cambia cómo hay que luchar.
    public enum EnemyTrait { Normal, Agil, Blindada, Pesada }

    public enum Biome { Pradera, Desierto, Volcan, Tundra }

    // Estado del Compañero Mecánico (el que vuela).
    public enum CompanionMode { Seguir, Atacar, Defender }

    public enum TalentBranch { Ofensiva, Defensa, Movilidad }

    // Habilidades de Evolución propias por especie (catálogo ampliable).
    public enum AbilityKind { Legacy, Dash, MultiDash, Front, Cone, Nova, Leap, Pull, Push, Blink, Mark, PartySpeed, Speed, Invisible, Reflect, PartBoost,
        Burrow, HighFly, Submerge, Taunt, ThornsHeat, FrostSkin,
        Summon, Decoy, DecoyDash, Swap, Trail, Zone, Bomb, Heal, PartyHeal, PartyShield }

    // Qué le falta al jugador según el árbol de misiones.
    public enum MissionType { BuyBeast, KillAny, KillSpecies, KillMinLevel, KillGuardian,
        EquipPart, ReachPlace, ReachSync, Purify, Evolve, Tame, VisitBiome,
        GatherMat, TameSpecies, Infuse, BeatRival, KillTitan, BestiaryLevels, ClearDungeons, CampRep,
        TameLegendary, ReachCrater, DefeatVillain, HuntKills, HuntAlphas, TameAnyOf, DungeonTier, KillWorldBoss }
}
