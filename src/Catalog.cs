/*
 * Holds the game's fixed data tables (creature species, armor sets and equipment parts) as static
 * lists built once when the class is first used, together with id lookups and small mapping
 * helpers. Species and Armors are written out as literals, while Parts comes from BuildParts.
 * BuildParts appends entries through the adders W, E, P and G, then overwrites each part's level
 * from an id table. The lookups search these lists by id in list order, so the order decides both
 * which entry matches first and which fallback is returned; ids starting with "f:" go to Forge
 * instead. The damage helpers map weapon types to damage types and score them against enemy traits
 * in a three-way advantage cycle that the StrongAgainst texts describe.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    public static class Catalog
    {
        /// <summary>
        /// Order matters here. GetSpecies falls back to Species[0] ("colmillo"), and Swimmer,
        /// Nocturnal, Flyer and BiomeSpecies return the first match, so an entry inserted ahead of
        /// an existing one can change what they return. readonly fixes only the reference, and the
        /// list itself can still be changed at runtime. Entries marked wildOnly carry the biome and
        /// minLevel that RandomBiomeSpecies filters on; umbra is the one with biome -1 and
        /// nightOnly.
        /// </summary>
        public static readonly List<SpeciesDef> Species = new List<SpeciesDef>
        {
            new SpeciesDef{ id="colmillo", name=L.T("Colmillo"), animal=L.T("Lobo"), archetype=Archetype.Quadruped, price=500,
                description=L.T("Ágil y barato. La primera bestia de casi todos los pilotos."),
                hp=220, speed=16, turn=170, energy=100, regen=14, defense=5, firepower=1.0f, capacity=20, jump=8,
                size=1f, legLen=1.6f, bodyLen=3.2f, bodyWidth=1.1f, bodyThick=1f, neckLen=0.7f, headSize=0.8f,
                snout=true, longTail=true,
                primary=new Color(0.32f,0.45f,0.62f), secondary=new Color(0.85f,0.87f,0.9f), glow=new Color(0.2f,0.85f,1f),
                special=SpecialType.Embestida, specialName=L.T("Embestida"), specialDesc=L.T("Carga hacia adelante a gran velocidad y daña todo lo que atraviesa.")},

            new SpeciesDef{ id="garra", name=L.T("Garra Solar"), animal=L.T("Felino"), archetype=Archetype.Quadruped, price=1600,
                description=L.T("Equilibrado y feroz. Excelente en combate cercano."),
                hp=300, speed=19, turn=155, energy=110, regen=16, defense=8, firepower=1.15f, capacity=26, jump=9,
                size=1.15f, legLen=1.7f, bodyLen=3.6f, bodyWidth=1.3f, bodyThick=1.1f, neckLen=0.6f, headSize=0.95f,
                mane=true, longTail=true,
                primary=new Color(0.9f,0.55f,0.15f), secondary=new Color(0.22f,0.22f,0.25f), glow=new Color(1f,0.85f,0.25f),
                special=SpecialType.Garra, specialName=L.T("Garra de Energía"), specialDesc=L.T("Zarpazo de energía en área frente a la bestia. Daño muy alto.")},

            new SpeciesDef{ id="navaja", name=L.T("Navaja"), animal=L.T("Raptor"), archetype=Archetype.Biped, price=2200,
                description=L.T("Bípedo veloz con saltos enormes. Difícil de atrapar."),
                hp=260, speed=21, turn=195, energy=120, regen=18, defense=6, firepower=1.1f, capacity=24, jump=14,
                size=1.1f, legLen=2.2f, bodyLen=2.6f, bodyWidth=1f, bodyThick=1f, neckLen=1f, headSize=0.8f,
                snout=true, longTail=true,
                primary=new Color(0.25f,0.6f,0.3f), secondary=new Color(0.12f,0.12f,0.14f), glow=new Color(0.6f,1f,0.3f),
                special=SpecialType.Salto, specialName=L.T("Salto Depredador"), specialDesc=L.T("Salta muy alto y al caer genera una onda de choque.")},

            new SpeciesDef{ id="coloso", name=L.T("Coloso"), animal=L.T("Rinoceronte"), archetype=Archetype.Quadruped, price=3000,
                description=L.T("Tanque blindado. Lento, pero aguanta lo que sea."),
                hp=520, speed=12, turn=105, energy=140, regen=12, defense=18, firepower=1.3f, capacity=42, jump=5,
                size=1.5f, legLen=1.4f, bodyLen=4f, bodyWidth=2f, bodyThick=1.6f, neckLen=0.3f, headSize=1.3f,
                horn=true, longTail=false,
                primary=new Color(0.45f,0.45f,0.48f), secondary=new Color(0.7f,0.18f,0.15f), glow=new Color(1f,0.4f,0.2f),
                special=SpecialType.Muralla, specialName=L.T("Muralla"), specialDesc=L.T("Escudo de energía durante 6 segundos: reduce el daño recibido un 70%.")},

            new SpeciesDef{ id="aguijon", name=L.T("Aguijón"), animal=L.T("Escorpión"), archetype=Archetype.Quadruped, price=2000,
                wildOnly=true, biome=1, minLevel=4,
                description=L.T("Exclusiva del Desierto de Ámbar. Bajita y acorazada; su cola remata en un aguijón de energía."),
                hp=290, speed=17, turn=175, energy=115, regen=16, defense=13, firepower=1.2f, capacity=28, jump=7,
                size=1.05f, legLen=1.0f, bodyLen=3.4f, bodyWidth=1.6f, bodyThick=0.8f, neckLen=0.3f, headSize=0.85f,
                horn=true, longTail=true,
                primary=new Color(0.78f,0.6f,0.3f), secondary=new Color(0.3f,0.22f,0.15f), glow=new Color(1f,0.7f,0.15f),
                special=SpecialType.Garra, specialName=L.T("Picadura"), specialDesc=L.T("Golpe de aguijón en área frente a la bestia. Daño muy alto.")},

            new SpeciesDef{ id="igneo", name=L.T("Ígneo"), animal=L.T("Toro de magma"), archetype=Archetype.Quadruped, price=3200,
                wildOnly=true, biome=2, minLevel=8,
                description=L.T("Exclusiva de las Tierras Volcánicas. Embiste envuelto en roca fundida."),
                hp=430, speed=15, turn=130, energy=130, regen=14, defense=15, firepower=1.35f, capacity=36, jump=6,
                size=1.35f, legLen=1.5f, bodyLen=3.8f, bodyWidth=1.8f, bodyThick=1.5f, neckLen=0.35f, headSize=1.15f,
                horn=true, mane=true, longTail=false,
                primary=new Color(0.16f,0.13f,0.13f), secondary=new Color(0.55f,0.12f,0.06f), glow=new Color(1f,0.35f,0.05f),
                special=SpecialType.Embestida, specialName=L.T("Estampida de Magma"), specialDesc=L.T("Carga a gran velocidad y quema todo lo que atraviesa.")},

            new SpeciesDef{ id="escarcha", name=L.T("Escarcha"), animal=L.T("Oso polar"), archetype=Archetype.Quadruped, price=4200,
                wildOnly=true, biome=3, minLevel=12,
                description=L.T("Exclusiva de la Tundra Gris. Una montaña de hielo y acero que no retrocede."),
                hp=580, speed=14, turn=120, energy=150, regen=15, defense=19, firepower=1.45f, capacity=44, jump=7,
                size=1.5f, legLen=1.5f, bodyLen=3.6f, bodyWidth=2f, bodyThick=1.7f, neckLen=0.5f, headSize=1.2f,
                mane=true, snout=true, longTail=false,
                primary=new Color(0.86f,0.9f,0.95f), secondary=new Color(0.3f,0.4f,0.55f), glow=new Color(0.45f,0.85f,1f),
                special=SpecialType.Muralla, specialName=L.T("Muro de Hielo"), specialDesc=L.T("Escudo helado durante 6 segundos: reduce el daño recibido un 70%.")},

            new SpeciesDef{ id="umbra", name=L.T("Umbra"), animal=L.T("Pantera"), archetype=Archetype.Quadruped, price=3800,
                wildOnly=true, biome=-1, minLevel=8, nightOnly=true,
                description=L.T("Solo sale de noche y se desvanece al amanecer. Rápida y letal: golpea primero y desaparece entre las sombras."),
                hp=300, speed=23, turn=210, energy=140, regen=20, defense=7, firepower=1.30f, capacity=26, jump=12,
                size=1.10f, legLen=1.3f, bodyLen=3.1f, bodyWidth=1.1f, bodyThick=0.95f, neckLen=0.5f, headSize=0.85f,
                snout=true, longTail=true,
                primary=new Color(0.12f,0.10f,0.18f), secondary=new Color(0.35f,0.25f,0.50f), glow=new Color(0.7f,0.35f,1f),
                special=SpecialType.Garra, specialName=L.T("Zarpazo umbrío"), specialDesc=L.T("Un zarpazo veloz que golpea a todo lo que tiene delante.")},

            new SpeciesDef{ id="cefiro", name=L.T("Céfiro"), animal=L.T("Halcón"), archetype=Archetype.Biped, price=3500,
                wildOnly=true, biome=0, minLevel=10,
                flyer=true,
                description=L.T("Vive en las cumbres más altas. Planea manteniendo Espacio en el aire y aletea (Espacio en el aire, gasta energía) para subir."),
                hp=240, speed=22, turn=200, energy=150, regen=22, defense=5, firepower=1.15f, capacity=22, jump=13,
                size=1.05f, legLen=1.8f, bodyLen=2.4f, bodyWidth=1f, bodyThick=0.9f, neckLen=0.8f, headSize=0.7f,
                snout=true, longTail=true,
                primary=new Color(0.55f,0.6f,0.68f), secondary=new Color(0.9f,0.9f,0.95f), glow=new Color(0.4f,1f,0.9f),
                special=SpecialType.Salto, specialName=L.T("Picado"), specialDesc=L.T("Se lanza muy alto y al caer genera una onda de choque.")},

            new SpeciesDef{ id="marea", name=L.T("Marea"), animal=L.T("Cocodrilo"), archetype=Archetype.Quadruped, price=2800,
                wildOnly=true, biome=0, minLevel=6,
                swimmer=true,
                description=L.T("Vive en los lagos. Flota y nada muy rápido; en tierra es lenta pero muy resistente."),
                hp=380, speed=14, turn=140, energy=120, regen=15, defense=14, firepower=1.15f, capacity=32, jump=6,
                size=1.2f, legLen=0.9f, bodyLen=4.4f, bodyWidth=1.5f, bodyThick=0.8f, neckLen=0.4f, headSize=1.1f,
                snout=true, longTail=true,
                primary=new Color(0.25f,0.42f,0.30f), secondary=new Color(0.75f,0.70f,0.50f), glow=new Color(0.3f,0.9f,1f),
                special=SpecialType.Embestida, specialName=L.T("Mordida en espiral"), specialDesc=L.T("Se lanza hacia adelante girando y daña todo lo que atraviesa.")},

            new SpeciesDef{ id="astado", name=L.T("Astado"), animal=L.T("Ciervo"), archetype=Archetype.Quadruped, price=2400,
                wildOnly=true, biome=0, minLevel=5,
                description=L.T("Exclusiva de la Pradera Central. Patas largas, saltos enormes y astas que brillan cuando carga energía."),
                hp=250, speed=22, turn=185, energy=120, regen=18, defense=6, firepower=1.10f, capacity=24, jump=15,
                size=1.10f, legLen=1.9f, bodyLen=3f, bodyWidth=1f, bodyThick=0.95f, neckLen=1f, headSize=0.8f,
                snout=true, longTail=false,
                primary=new Color(0.60f,0.40f,0.24f), secondary=new Color(0.92f,0.88f,0.80f), glow=new Color(0.5f,1f,0.55f),
                special=SpecialType.Salto, specialName=L.T("Brinco del Bosque"), specialDesc=L.T("Salta altísimo y al caer las astas liberan una onda de choque.")},

            new SpeciesDef{ id="espejismo", name=L.T("Espejismo"), animal=L.T("Chacal"), archetype=Archetype.Quadruped, price=3000,
                wildOnly=true, biome=1, minLevel=10,
                description=L.T("Segunda exclusiva del Desierto de Ámbar. Corre entre las dunas tan rápido que parece un reflejo del calor."),
                hp=270, speed=24, turn=205, energy=130, regen=19, defense=8, firepower=1.25f, capacity=26, jump=11,
                size=1.05f, legLen=1.7f, bodyLen=3f, bodyWidth=1f, bodyThick=0.9f, neckLen=0.7f, headSize=0.8f,
                snout=true, longTail=true,
                primary=new Color(0.86f,0.70f,0.45f), secondary=new Color(0.45f,0.30f,0.18f), glow=new Color(1f,0.85f,0.35f),
                special=SpecialType.Garra, specialName=L.T("Tajo del espejismo"), specialDesc=L.T("Un zarpazo veloz en abanico que golpea a todo lo que tiene delante.")},

            new SpeciesDef{ id="brasero", name=L.T("Brasero"), animal=L.T("Salamandra"), archetype=Archetype.Quadruped, price=3600,
                wildOnly=true, biome=2, minLevel=14,
                description=L.T("Segunda exclusiva de las Tierras Volcánicas. Nada en la lava y sus grietas brillan como brasas."),
                hp=400, speed=16, turn=150, energy=135, regen=16, defense=15, firepower=1.40f, capacity=34, jump=6,
                size=1.25f, legLen=0.95f, bodyLen=4.2f, bodyWidth=1.5f, bodyThick=0.8f, neckLen=0.4f, headSize=1.0f,
                snout=true, longTail=true,
                primary=new Color(0.20f,0.12f,0.10f), secondary=new Color(0.70f,0.25f,0.08f), glow=new Color(1f,0.45f,0.10f),
                special=SpecialType.Embestida, specialName=L.T("Río de brasas"), specialDesc=L.T("Se lanza hacia adelante dejando fuego y quema todo lo que atraviesa.")},

            new SpeciesDef{ id="tempano", name=L.T("Témpano"), animal=L.T("Mamut"), archetype=Archetype.Quadruped, price=4800,
                wildOnly=true, biome=3, minLevel=18,
                description=L.T("Segunda exclusiva de la Tundra Gris. Un mamut de acero con colmillos de hielo. La bestia más pesada del juego."),
                hp=650, speed=12, turn=105, energy=160, regen=14, defense=21, firepower=1.50f, capacity=48, jump=5,
                size=1.65f, legLen=1.6f, bodyLen=4f, bodyWidth=2.2f, bodyThick=1.8f, neckLen=0.3f, headSize=1.3f,
                horn=true, longTail=false,
                primary=new Color(0.55f,0.60f,0.68f), secondary=new Color(0.85f,0.92f,1f), glow=new Color(0.5f,0.9f,1f),
                special=SpecialType.Muralla, specialName=L.T("Coraza glacial"), specialDesc=L.T("Escudo de hielo durante 6 segundos: reduce el daño recibido un 70%.")},
        };

        /// <summary>
        /// Armors[0] ("std") is what GetArmor returns for any unmatched id, so it must stay first.
        /// It sets only price and tint and leaves the multipliers at ArmorDef's defaults. The other
        /// entries pair a level of 4 or 8 with a price and a fragments count; vigia's railBonus and
        /// missileBonus are set separately from its fireMult.
        /// </summary>
        public static readonly List<ArmorDef> Armors = new List<ArmorDef>
        {
            new ArmorDef{ id="std", name=L.T("Estándar"), desc=L.T("Configuración de fábrica. Sin bonos ni penalizaciones."),
                price=0, tint=Color.white},
            new ArmorDef{ id="asalto", name=L.T("Asalto"), level=4,
                desc=L.T("Placas de combate y cañones de hombro. Más daño y vida, algo más lento."),
                price=1200, fragments=2, hpMult=1.2f, speedMult=0.90f, turnMult=0.95f, fireMult=1.3f, defenseAdd=4,
                weight=8, tint=new Color(0.75f,0.15f,0.12f)},
            new ArmorDef{ id="viento", name=L.T("Viento"), level=4,
                desc=L.T("Aletas y propulsores. Mucho más rápido, pero frágil."),
                price=1200, fragments=2, hpMult=0.85f, speedMult=1.3f, turnMult=1.2f, fireMult=1f, defenseAdd=-2,
                weight=2, tint=new Color(0.9f,0.95f,1f)},
            new ArmorDef{ id="bastion", name=L.T("Bastión"), level=8,
                desc=L.T("Blindaje pesado. Vida y defensa enormes, velocidad muy reducida."),
                price=1600, fragments=4, hpMult=1.6f, speedMult=0.75f, turnMult=0.8f, fireMult=1f, defenseAdd=14,
                weight=14, tint=new Color(0.25f,0.27f,0.3f)},
            new ArmorDef{ id="vigia", name=L.T("Vigía"), level=8,
                desc=L.T("Sensores de largo alcance. +40% de daño con cañón de riel y +20% con misiles."),
                price=1500, fragments=3, hpMult=1f, speedMult=0.88f, turnMult=1f, fireMult=1f, defenseAdd=0,
                weight=6, railBonus=0.4f, missileBonus=0.2f, tint=new Color(0.45f,0.5f,0.28f)},
        };

        /// <summary>
        /// Static field initializers run in textual order during type initialization, so Parts is
        /// built after Species and Armors. BuildParts reads neither of them and uses only Roman and
        /// the adders.
        /// </summary>
        public static readonly List<PartDef> Parts = BuildParts();

        /// <summary>Bestia aleatoria de un bioma.</summary>
        public static SpeciesDef RandomBiomeSpecies(int biome, int level)
        {
            // A species qualifies only if it is wild, belongs to this biome, and the biome is 1 or
            // higher; flyers, swimmers and night-only species are excluded. The level test admits
            // a species one level before its minLevel. Example: biome 2 at level 10 gives igneo
            // (10 >= 8-1) but not brasero (10 < 14-1); at level 13 both are in the pool.
            var pool = Species.FindAll(s => s.wildOnly && s.biome == biome && biome >= 1
                && !s.flyer && !s.swimmer && !s.nightOnly
                && level >= s.minLevel - 1);
            // An empty pool comes from a biome below 1 or a level under every minLevel minus one.
            // It falls back to the first wild species of that biome, ignoring level and the flyer,
            // swimmer and night filters. Example: biome 1 at level 2 returns aguijon, and biome 0
            // returns cefiro, the first wild biome-0 entry. The result is null when no species has
            // that biome.
            if (pool.Count == 0) return BiomeSpecies(biome);
            // Unity's integer Random.Range excludes its upper bound, so every index from 0 to
            // Count-1 can be picked.
            return pool[Random.Range(0, pool.Count)];
        }
        /// <summary>
        /// List.Find returns null if no species carries this id.
        /// </summary>
        public static SpeciesDef MeadowSpecies() => Species.Find(s => s.id == "astado");
        /// <summary>
        /// These three helpers each return the first species with the flag in list order, which as
        /// listed is marea, umbra and cefiro, or null if none is flagged.
        /// </summary>
        public static SpeciesDef Swimmer() { foreach (var s in Species) if (s.swimmer) return s; return null; }
        public static SpeciesDef Nocturnal() { foreach (var s in Species) if (s.nightOnly) return s; return null; }
        public static SpeciesDef Flyer() { foreach (var s in Species) if (s.flyer) return s; return null; }

        /// <summary>Bestia exclusiva del bioma (null si no tiene).</summary>
        public static SpeciesDef BiomeSpecies(int biome)
        {
            // Only wildOnly and biome are checked here, with no level or movement filters. With
            // the list as written, biome 1 gives aguijon, 2 igneo, 3 escarcha, 0 cefiro and -1
            // umbra.
            foreach (var s in Species) if (s.wildOnly && s.biome == biome) return s;
            return null;
        }

        // ---------------- Piezas ----------------
        private static List<PartDef> BuildParts()
        {
            // Parts are appended in call order, not by tier, so the tier 4 and 5 weapons, e_5 and
            // g_5 sit after lower tiers of other families. Lookups by id are unaffected because
            // every id added here is distinct.
            var l = new List<PartDef>();

            // ---------- Armas ----------
            W(l,"w_pulse_1",L.T("Cañón de Pulso I"),WeaponType.Pulse,1,0,0, 4,18,3.0f,90,95, 4,0,
              L.T("Arma equilibrada de serie."));
            // After tier, the arguments are price, fragments, weight, damage, fireRate, range,
            // projSpeed, energyCost, splash and description. The w_pulse_1 call above is therefore
            // free (price 0), weighs 4, deals 18 per shot at rate 3.0 with range 90 and speed 95,
            // costs 4 energy and has no splash.
            W(l,"w_pulse_2",L.T("Cañón de Pulso II"),WeaponType.Pulse,2,900,0, 6,28,3.2f,95,100, 5,0,
              L.T("Más potencia por disparo."));
            W(l,"w_pulse_3",L.T("Cañón de Pulso III"),WeaponType.Pulse,3,2600,4, 8,42,3.4f,100,110, 6,0,
              L.T("Versión de élite."));

            W(l,"w_laser_1",L.T("Láser Gemelo I"),WeaponType.Laser,1,700,0, 3,7,10f,80,220, 2.2f,0,
              L.T("Ráfaga rápida, poco daño por impacto."));
            W(l,"w_laser_2",L.T("Láser Gemelo II"),WeaponType.Laser,2,1900,3, 4,11,11f,85,240, 2.4f,0,
              L.T("Más daño y cadencia."));
            W(l,"w_laser_3",L.T("Láser Gemelo III"),WeaponType.Laser,3,4200,8, 5,16,12f,90,260, 2.6f,0,
              L.T("Tormenta de luz."));

            // The missile launchers are the only weapons here with a nonzero splash (3.5 to 5);
            // every other weapon call passes 0.
            W(l,"w_missile_1",L.T("Lanzamisiles I"),WeaponType.Missile,1,1300,1, 8,45,1.2f,110,45, 10,3.5f,
              L.T("Misiles teledirigidos con daño en área."));
            W(l,"w_missile_2",L.T("Lanzamisiles II"),WeaponType.Missile,2,3000,5, 10,70,1.3f,120,50, 11,4,
              L.T("Más explosivo."));
            W(l,"w_missile_3",L.T("Lanzamisiles III"),WeaponType.Missile,3,6200,10, 12,105,1.4f,130,55, 12,4.5f,
              L.T("Lluvia de misiles."));

            // Rail trades fire rate for damage: w_rail_1 fires at 0.5 for 120 damage, against the
            // pulse's 3.0 and 18, and costs 25 energy per shot.
            W(l,"w_rail_1",L.T("Cañón de Riel I"),WeaponType.Rail,1,2600,3, 14,120,0.5f,200,420, 25,0,
              L.T("Francotirador: lento pero devastador."));
            W(l,"w_rail_2",L.T("Cañón de Riel II"),WeaponType.Rail,2,6800,10, 18,200,0.55f,240,480, 28,0,
              L.T("Atraviesa cualquier blindaje."));

            // Tier 4 / 5
            W(l,"w_pulse_4",L.T("Cañón de Pulso IV"),WeaponType.Pulse,4,7500,12, 10,62,3.6f,105,120, 7,0,
              L.T("Pulso de alta presión."));
            W(l,"w_pulse_5",L.T("Cañón de Pulso V"),WeaponType.Pulse,5,15000,22, 12,88,3.8f,110,130, 8,0,
              L.T("Prototipo de la Comandancia."));
            W(l,"w_laser_4",L.T("Láser Gemelo IV"),WeaponType.Laser,4,9500,15, 6,23,13f,95,280, 2.8f,0,
              L.T("Haz continuo devastador."));
            W(l,"w_missile_4",L.T("Lanzamisiles IV"),WeaponType.Missile,4,13000,20, 14,150,1.5f,140,60, 13,5,
              L.T("Enjambre de cabezas pesadas."));
            W(l,"w_rail_3",L.T("Cañón de Riel III"),WeaponType.Rail,3,14000,20, 22,300,0.6f,280,540, 30,0,
              L.T("El arma definitiva contra blindajes."));

            // ---------- Motores / Blindajes / Generadores ----------
            E(l,"e_1",1, 600,0, 3,0.10f);  E(l,"e_2",2,  1500,2, 5,0.20f);
            // E takes tier, price, fragments, weight and a fractional speed bonus, so e_3 gets
            // speedBonus 0.30 and a description of "+30" followed by the translated "%
            // velocidad.".
            E(l,"e_3",3,3500,5,7,0.30f);
            E(l,"e_4",4,  8000,10, 9,0.45f);
            // P takes tier, price, fragments, weight, hp and defense, so p_1 adds 60 hp and 3
            // defense at weight 5.
            P(l,"p_1",1, 500,0, 5,  60,3);
            P(l,"p_2",2, 1400,2, 9, 140,6);
            P(l,"p_3",3,3200,5,13, 260,10);
            P(l,"p_4",4,  7500,10, 18, 420,15);
            P(l,"p_5",5,14000,18, 22, 650,22);
            // G takes tier, price, fragments, weight, energy and regen, so g_1 adds 30 energy and
            // 3 regen at weight 3.
            G(l,"g_1",1, 500,0, 3, 30,3);
            G(l,"g_2",2, 1300,2, 5, 70,6);
            G(l,"g_3",3,3000,5,7, 120,10);
            G(l,"g_4",4,  7000,10, 9, 200,15);
            // e_5 and g_5 come after the tier 4 generator; this affects only their position in
            // Parts.
            E(l,"e_5",5,15000,18,11,0.6f);
            G(l,"g_5",5, 13000,18,11, 300,22);

            // niveles requeridos por pieza
            var lvl = new Dictionary<string,int>{
                {"w_pulse_1",1},{"w_pulse_2",4},{"w_pulse_3",9},{"w_pulse_4",15},{"w_pulse_5",21},
                {"w_laser_1",2},{"w_laser_2",7},{"w_laser_3",12},{"w_laser_4",18},
                {"w_missile_1",5},{"w_missile_2",10},{"w_missile_3",15},{"w_missile_4",21},
                {"w_rail_1",8},{"w_rail_2",14},{"w_rail_3",20},
                {"e_1",1},{"e_2",5},{"e_3",10},{"e_4",16},{"e_5",22},
                {"p_1",1},{"p_2",5},{"p_3",10},{"p_4",16},{"p_5",22},
                {"g_1",1},{"g_2",5},{"g_3",10},{"g_4",16},{"g_5",22}};
            // This step runs after every part is built and overwrites each part's level from the
            // table. Each of the 31 ids added above has an entry, and an id missing from the table
            // would keep PartDef's default level. Level does not follow tier alone: w_missile_1
            // needs level 5 while w_laser_1 needs 2, and several tier 4 and 5 parts share a level.
            foreach(var p in l) if(lvl.TryGetValue(p.id,out var n)) p.level=n;
            return l;
        }

        /// <summary>
        /// Builds a weapon part with its slot fixed to Weapon. The spd argument becomes projSpeed
        /// (the projectile speed), not a movement bonus. Engine, plate and generator fields stay at
        /// their defaults.
        /// </summary>
        private static void W(List<PartDef> l,string id,string name,WeaponType t,int tier,int price,int frag,
            float weight,float dmg,float rate,float range,float spd,float cost,float splash,string desc)
        {
            l.Add(new PartDef{ id=id,name=name,slot=PartSlot.Weapon,weaponType=t,tier=tier,
                price=price,fragments=frag,weight=weight,damage=dmg,fireRate=rate,range=range,projSpeed=spd,
                energyCost=cost,splash=splash,desc=desc});
        }
        private static void E(List<PartDef> l,string id,int tier,int price,int frag,float w,float spd)
        {
            // The name is the translated "Motor " plus Roman(tier). The description rounds spd*100
            // to a whole number, so 0.45 becomes "+45".
            l.Add(new PartDef{ id=id,name=L.T("Motor ")+Roman(tier),slot=PartSlot.Engine,tier=tier,price=price,fragments=frag,
                weight=w,speedBonus=spd,desc="+"+Mathf.RoundToInt(spd*100)+L.T("% velocidad.")});
        }
        private static void P(List<PartDef> l,string id,int tier,int price,int frag,float w,float hp,float def)
        {
            // hp and def are floats joined straight into the text, so p_4 reads "+420" and "+15"
            // with the translated labels between them.
            l.Add(new PartDef{ id=id,name=L.T("Blindaje ")+Roman(tier),slot=PartSlot.Plate,tier=tier,price=price,fragments=frag,
                weight=w,hp=hp,defense=def,desc="+"+hp+L.T(" vida, +")+def+L.T(" defensa.")});
        }
        private static void G(List<PartDef> l,string id,int tier,int price,int frag,float w,float en,float rg)
        {
            // Uses the same pattern as P for energy and regen, so g_5 yields "+300" energy and
            // "+22" regen.
            l.Add(new PartDef{ id=id,name=L.T("Generador ")+Roman(tier),slot=PartSlot.Generator,tier=tier,price=price,fragments=frag,
                weight=w,energy=en,regen=rg,desc="+"+en+L.T(" energía, +")+rg+L.T(" regeneración.")});
        }

        public static string Roman(int n)
        {
            // Only 1 to 5 have numerals; any other value, such as 0 or 6, comes back as plain
            // digits through ToString. Only the "III" case is passed through L.T.
            switch(n){case 1:return"I";case 2:return"II";case 3:return L.T("III");case 4:return"IV";case 5:return"V";default:return n.ToString();}
        }

        // ---------------- Lookups ----------------
        public static SpeciesDef GetSpecies(string id){ foreach(var s in Species) if(s.id==id) return s; return Species[0]; }
        /// <summary>
        /// GetSpecies, just above, falls back to Species[0] for an unmatched id, and GetArmor
        /// likewise ends at Armors[0]. An id starting with "f:" goes to Forge.ResolveArmor first. A
        /// null result from it drops into the list search, where no built-in id starts with "f:",
        /// so the standard armor comes back. A null id skips the prefix test and also ends at
        /// Armors[0].
        /// </summary>
        public static ArmorDef GetArmor(string id){
            if(!string.IsNullOrEmpty(id)&&id.StartsWith("f:")){ var fa=Forge.ResolveArmor(id); if(fa!=null)return fa; }
            foreach(var a in Armors) if(a.id==id) return a; return Armors[0];
        }
        public static PartDef GetPart(string id){
            // Unlike the two lookups above, GetPart has no default part: a null, empty or
            // unmatched id returns null, so callers must handle it.
            if(string.IsNullOrEmpty(id))return null;
            // Forge.Resolve's result is returned as is, with no retry against Parts.
            if(id.StartsWith("f:")) return Forge.Resolve(id);
            foreach(var p in Parts) if(p.id==id) return p; return null;
        }

        public static DamageType DamageOf(WeaponType w)
        {
            // Pulse and Laser both map to Energia, so both count as strong against Agil enemies.
            // Any weapon type not listed maps to Neutral, which DamageMultiplier always scores as
            // 1.
            switch(w){case WeaponType.Pulse:case WeaponType.Laser: return DamageType.Energia;
                case WeaponType.Missile: return DamageType.Explosivo;
                case WeaponType.Rail: return DamageType.Perforante; default: return DamageType.Neutral;}
        }
        public static string DamageName(DamageType d)
        {
            // Any damage type without its own case is shown with the "Neutral" label.
            switch(d){case DamageType.Energia:return L.T("Energía");case DamageType.Explosivo:return L.T("Explosivo");
                case DamageType.Perforante:return L.T("Perforante"); default:return L.T("Neutral");}
        }
        public static Color DamageColor(DamageType d)
        {
            switch(d){case DamageType.Energia:return new Color(0.35f,0.85f,1f); case DamageType.Explosivo:return new Color(1f,0.6f,0.2f);
                case DamageType.Perforante:return new Color(0.75f,0.55f,1f); default:return Color.gray;}
        }
        public static string TraitName(EnemyTrait t)
        {
            // Normal, or any trait without a case, gets an empty name, so callers have no text to
            // show for it.
            switch(t){case EnemyTrait.Agil:return L.T("Ágil");case EnemyTrait.Blindada:return L.T("Blindada");case EnemyTrait.Pesada:return L.T("Pesada");default:return"";}
        }
        public static Color TraitColor(EnemyTrait t)
        {
            switch(t){case EnemyTrait.Agil:return new Color(0.5f,1f,0.5f);case EnemyTrait.Blindada:return new Color(0.75f,0.78f,0.85f);
                case EnemyTrait.Pesada:return new Color(1f,0.75f,0.35f); default:return Color.white;}
        }
        /// <summary>Multiplicador de daño del tipo vs la mejora de la enemiga.</summary>
        public static float DamageMultiplier(DamageType d, EnemyTrait t)
        {
            // Normal traits and Neutral damage return 1 straight away. Each remaining trait has
            // one weakness (1.5 or 1.6) and one resistance (0.5 or 0.6), forming a cycle: Energia
            // beats Agil, Explosivo beats Pesada and Perforante beats Blindada. Example: scaling a
            // 120-damage rail hit gives 192 against a Blindada enemy and 72 against a Pesada one.
            if(t==EnemyTrait.Normal || d==DamageType.Neutral) return 1f;
            switch(t)
            {
                case EnemyTrait.Agil:     // resistente a explosivo, débil a energía
                    return d==DamageType.Explosivo?0.5f: d==DamageType.Energia?1.5f:1f;
                case EnemyTrait.Blindada: // resistente a energía, débil a perforante
                    return d==DamageType.Perforante?1.6f: d==DamageType.Energia?0.6f:1f;
                case EnemyTrait.Pesada:   // resistente a perforante, débil a explosivo
                    return d==DamageType.Perforante?0.6f: d==DamageType.Explosivo?1.5f:1f;
            }
            // Reached only for a trait that has no case in the switch above.
            return 1f;
        }
        /// <summary>Texto de aviso de ventaja/desventaja (o vacío).</summary>
        public static string StrongAgainst(DamageType d)
        {
            // These texts restate the table in DamageMultiplier, so a change to those multipliers
            // must be mirrored here. Neutral, or any other type, gets an empty string.
            switch(d)
            {
                case DamageType.Energia: return L.T("fuerte contra Ágiles, débil contra Blindadas");
                case DamageType.Explosivo: return L.T("fuerte contra Pesadas, débil contra Ágiles");
                case DamageType.Perforante: return L.T("fuerte contra Blindadas, débil contra Pesadas");
            }
            return "";
        }

        public static string SlotName(PartSlot s)
        {
            // Any slot without a case here is named "Generador", so a new slot needs its own case.
            switch(s){case PartSlot.Weapon:return L.T("Arma");case PartSlot.Engine:return L.T("Motor");case PartSlot.Plate:return L.T("Blindaje");case PartSlot.Armor:return L.T("Armadura");default:return L.T("Generador");}
        }
    }
}
