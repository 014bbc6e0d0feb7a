/*
 * Defines the campaign as data: an ordered list of story steps and the serializable state of a
 * mission in progress. Each StoryDef pairs a MissionType with the parameters that type needs
 * (target, count, minLevel), its rewards, and an intro and a completion text. MissionState carries
 * the same kind of parameters and rewards, plus progress and completion flags, and stores its type
 * as an int. Story builds the step list once in its static constructor, and the Act*End constants
 * give the number of steps that closes each of the four acts. A species-to-level table is filled
 * in the same constructor.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>Estado de una misión en curso.</summary>
    [System.Serializable]
    public class MissionState
    {
        /// <summary>
        /// Kept as a plain int and read back through Type. An int that matches no MissionType
        /// member still casts without error to an unnamed enum value, and nothing here rejects it.
        /// </summary>
        public int type;
        /// <summary>
        /// Defaults to an empty string rather than null, as target does, so a newly created state
        /// never holds null text.
        /// </summary>
        public string title = "";
        /// <summary>
        /// Lowest level that counts. It is zero unless set, since int fields start at zero.
        /// </summary>
        public int minLevel;
        /// <summary>
        /// A string whose form depends on type, copied in the same shapes StoryDef.target uses, for
        /// example a digit, a species key, "any" or "all".
        /// </summary>
        public string target = "";
        /// <summary>
        /// Defaults to 1, so a single-action mission needs no explicit count.
        /// </summary>
        public int count = 1;
        /// <summary>
        /// Starts at zero. It is stored separately from complete, so neither field is computed from
        /// the other here.
        /// </summary>
        public int progress;
        public bool complete;
        public bool highRank;
        /// <summary>
        /// Rewards are plain amounts. StoryDef has credits, fragments and cores but no scrap field,
        /// so rewardScrap has no counterpart in a story step.
        /// </summary>
        public int rewardCredits;
        public int rewardFragments;
        public int rewardCores;
        public int rewardScrap;
        /// <summary>
        /// Casts the stored int on every read. Writing a type means assigning the int field,
        /// because this property has no setter.
        /// </summary>
        public MissionType Type { get { return (MissionType)type; } }
    }

    /// <summary>Definición de un paso de la historia.</summary>
    public class StoryDef
    {
        /// <summary>
        /// Holds whatever L.T returned when Steps was built, so the text is fixed from then on.
        /// </summary>
        public string title;
        /// <summary>
        /// Held directly as the enum, unlike MissionState.type. It decides which of target, count
        /// and minLevel the step uses.
        /// </summary>
        public MissionType type;
        /// <summary>
        /// Only the Cazador step sets it: with count 5 and minLevel 4, its intro asks for five
        /// beasts of level 4 or more.
        /// </summary>
        public int minLevel;
        /// <summary>
        /// Empty unless the type names something. In Steps it holds "0" to "2" for places,
        /// guardians, biomes and materials, the species key "aguijon", "any" or "all" for CampRep,
        /// or the comma-separated list "espejismo,brasero,tempano" for TameAnyOf.
        /// </summary>
        public string target = "";
        /// <summary>
        /// Defaults to 1. It is not always a number of actions: ReachSync uses 50 as the sync
        /// percentage named in its intro, and the two DungeonTier steps use 2 and 3 alongside
        /// intros that name the Difícil and Pesadilla difficulties.
        /// </summary>
        public int count = 1;
        /// <summary>
        /// Every step sets credits, from 200 on the first step to 20000 on the last.
        /// </summary>
        public int credits;
        public int fragments;
        /// <summary>
        /// Set on only a few steps, for example 1 on El Santuario Gris, 2 on Némesis and 3 on the
        /// final step.
        /// </summary>
        public int cores;
        /// <summary>
        /// Describes the task and often how to do it. Like done, it is stored as already returned
        /// by L.T.
        /// </summary>
        public string intro;
        public string done;
    }

    /// <summary>
    /// Static holder for the campaign. It has no instance state, only the step list, the act
    /// boundaries, the species table and two name properties.
    /// </summary>
    public static class Story
    {
        /// <summary>
        /// List order is campaign order: index 0 is the first step. Only the field reference is
        /// readonly. The list itself is filled once, in the static constructor.
        /// </summary>
        public static readonly List<StoryDef> Steps;
        /// <summary>
        /// Steps at indices 0 to 10 form act 1. The step at index 10, El Santuario Gris, has a done
        /// text saying all three guardians have fallen. Index 11, Más allá de la pradera, opens act
        /// 2.
        /// </summary>
        public const int Act1End = 11;   // cantidad de pasos hasta el fin del acto 1
        /// <summary>
        /// Covers indices 11 to 20. The step at index 20 ends its done text with the end of act 2.
        /// </summary>
        public const int Act2End = 21;
        /// <summary>
        /// Covers indices 21 to 28. Index 28 is Némesis, whose done text closes act 3.
        /// </summary>
        public const int Act3End = 29;
        /// <summary>
        /// Equals the 36 entries currently in Steps, so act 4 runs from index 29 to the end of the
        /// list.
        /// </summary>
        public const int Act4End = 36;

        /// <summary>
        /// Runs L.T on every read, unlike the step texts, which were captured once when Steps was
        /// built.
        /// </summary>
        public static string GiverName { get { return L.T("Comandante Vega"); } }
        public static string BoardName { get { return L.T("Tablón de encargos"); } }

        /// <summary>
        /// Runs once, before the first access to any static member of Story. Every L.T call for the
        /// step texts happens here.
        /// </summary>
        static Story()
        {
            // Each entry sets only the fields it needs. The rest keep their defaults: count 1,
            // target "", minLevel 0 and zero fragments and cores.
            Steps = new List<StoryDef>
            {
                new StoryDef
                {
                    // With BuyBeast and count 1, the first step asks for one purchase and pays 200
                    // credits, with no fragments or cores.
                    title = L.T("Tu primera bestia"), type = MissionType.BuyBeast, count = 1, credits = 200,
                    intro = L.T("Bienvenido al pueblo, piloto. Aquí nadie sobrevive a pie: ve a la terminal del hangar (la caja verde junto a la plataforma) y compra tu primera mecabestia. Colmillo es barato y leal."),
                    done  = L.T("¡Así se hace! Una bestia propia. Ahora tienes que aprender a pelear con ella.")
                },
                new StoryDef
                {
                    title = L.T("Prueba de campo"), type = MissionType.KillAny, count = 3, credits = 300, fragments = 1,
                    intro = L.T("Sal por cualquiera de las cuatro puertas y derriba 3 bestias salvajes. Cerca del pueblo son débiles; mientras más te alejes, más fuertes serán."),
                    done  = L.T("Nada mal para un novato. Esos fragmentos de núcleo que sueltan valen oro en el taller.")
                },
                new StoryDef
                {
                    title = L.T("Mano de mecánico"), type = MissionType.EquipPart, count = 1, credits = 250,
                    intro = L.T("Una bestia de fábrica no dura mucho. Junta chatarra cazando, entra al hangar y forja algo en la pestaña Forja (o compra una armadura) y equípalo. Vigila el peso: si te pasas de la capacidad, se vuelve lenta."),
                    done  = L.T("Eso ya parece una máquina de guerra. Cada pieza cambia cómo pelea tu bestia: experimenta.")
                },
                new StoryDef
                {
                    title = L.T("Ecos en el Templo Ámbar"), type = MissionType.ReachPlace, target = "0", credits = 300, fragments = 2,
                    intro = L.T("Los exploradores reportan luces moradas en el Templo Ámbar. Ve a echar un vistazo: está marcado en tu brújula y en el mapa (M). Hay un guardián vigilando: NO pelees con él todavía."),
                    done  = L.T("¿Un guardián con núcleo antiguo? Entonces las leyendas son ciertas. Necesitarás más fuerza para enfrentarlo.")
                },
                new StoryDef
                {
                    title = L.T("Cazador"), type = MissionType.KillMinLevel, count = 5, minLevel = 4, credits = 500, fragments = 2,
                    intro = L.T("Para enfrentar a un guardián necesitas experiencia real. Derriba 5 bestias de nivel 4 o más. Las encontrarás lejos del pueblo."),
                    done  = L.T("Tu bestia ya se mueve como una cazadora. Siento que están más conectados.")
                },
                new StoryDef
                {
                    title = L.T("Vínculo"), type = MissionType.ReachSync, count = 50, credits = 400,
                    intro = L.T("Un piloto y su bestia comparten el núcleo. Pilota mucho y pelea junto a ella hasta llegar a 50% de sincronía. Así despertarás su habilidad especial (Q)."),
                    done  = L.T("¡Sincronía 50%! Ahora entiendes por qué los pilotos no venden a sus bestias.")
                },
                new StoryDef
                {
                    title = L.T("El guardián ámbar"), type = MissionType.KillGuardian, target = "0", credits = 1500, fragments = 3,
                    intro = L.T("Es hora. Derrota al guardián del Templo Ámbar. Es una bestia ÁGIL: los misiles casi no le hacen nada, pero el daño de ENERGÍA (pulso o láser) la destroza. Repara tu bestia antes de salir y no te quedes quieto."),
                    done  = L.T("¡Lo lograste! Y mira eso... un Núcleo Antiguo. Guárdalo bien: con él una bestia puede despertar.")
                },
                new StoryDef
                {
                    title = L.T("Núcleo puro"), type = MissionType.Purify, count = 2, credits = 800,
                    intro = L.T("El núcleo de tu bestia tiene un límite. En el hangar, pestaña Núcleo, purifícalo con fragmentos para que pueda seguir subiendo de nivel."),
                    done  = L.T("Un núcleo más puro, un techo más alto. Vas a necesitarlo para lo que viene.")
                },
                new StoryDef
                {
                    title = L.T("La Ciudadela Rota"), type = MissionType.KillGuardian, target = "1", credits = 2500, fragments = 4,
                    intro = L.T("El segundo guardián protege la Ciudadela Rota. Es BLINDADO: la energía rebota en él. Necesitas daño PERFORANTE: un Cañón de Riel. Prepara armadura y motor también."),
                    done  = L.T("Dos guardianes caídos. Los otros pilotos ya hablan de ti en la cantina.")
                },
                new StoryDef
                {
                    title = L.T("Despertar"), type = MissionType.Evolve, count = 1, credits = 3000,
                    intro = L.T("Tienes lo necesario para despertar a una bestia: nivel 15, sincronía 100% y un Núcleo Antiguo. Hazlo en el hangar, pestaña Núcleo."),
                    done  = L.T("Nunca había visto algo así... tu bestia brilla como las leyendas. Solo queda un guardián.")
                },
                new StoryDef
                {
                    title = L.T("El Santuario Gris"), type = MissionType.KillGuardian, target = "2", credits = 5000, fragments = 5, cores = 1,
                    intro = L.T("El último guardián duerme en el Santuario Gris. Es PESADO y enorme: el riel apenas lo raya, pero los EXPLOSIVOS (misiles) lo hacen pedazos. Si cae, la región entera será segura. Buena suerte, piloto."),
                    done  = L.T("Lo hiciste. Los tres guardianes han caído y el pueblo está a salvo. Eres el mejor piloto que he conocido.")
                },
                new StoryDef
                {
                    title = L.T("Más allá de la pradera"), type = MissionType.VisitBiome, target = "1", credits = 800,
                    intro = L.T("Al caer los guardianes, algo despertó en las tierras exteriores. Los radares marcan actividad en el Desierto de Ámbar, más allá del Templo. Ve a verlo con tus propios ojos (está en el mapa, M)."),
                    done  = L.T("Arena, huesos de bestias antiguas y cristales que brillan solos... Esto es más grande de lo que pensábamos.")
                },
                new StoryDef
                {
                    title = L.T("Cristales que cantan"), type = MissionType.GatherMat, target = "0", count = 6, credits = 1000, fragments = 3,
                    intro = L.T("Esos cristales ámbar resuenan con los núcleos. Rompe las vetas brillantes a disparos (salen como puntos de color en el minimapa) y tráeme 6 Cristales ámbar."),
                    done  = L.T("Increíble pureza. En la Forja puedes infundir tus piezas con ellos: más vida y defensa para tu bestia.")
                },
                new StoryDef
                {
                    title = L.T("El aguijón del desierto"), type = MissionType.TameSpecies, target = "aguijon", count = 1, credits = 1500,
                    intro = L.T("Hay una especie que solo vive en el desierto: Aguijón, un escorpión acorazado. Nadie ha logrado domar uno. Debilítalo, rómpele las patas para que no huya y mantén T. Paciencia: no es fácil."),
                    done  = L.T("¡Un Aguijón domado! Los científicos del pueblo no lo pueden creer. Cuídalo bien.")
                },
                new StoryDef
                {
                    title = L.T("Fuego en las venas"), type = MissionType.Infuse, count = 1, credits = 1200,
                    intro = L.T("Las Tierras Volcánicas tienen charcos de lava que funden cualquier blindaje. Infunde una pieza en la Forja (con Magma te vuelves inmune a la lava). Consigue el material con las bestias y vetas de cada bioma."),
                    done  = L.T("Así me gusta: preparado antes de ir. Ese es el piloto que necesito.")
                },
                new StoryDef
                {
                    title = L.T("Tierras Volcánicas"), type = MissionType.VisitBiome, target = "2", credits = 1000, fragments = 2,
                    intro = L.T("Ahora sí: ve al corazón de las Tierras Volcánicas, más allá de la Ciudadela Rota. Allí vive el Ígneo, un toro de magma. Cuidado con la lava."),
                    done  = L.T("Calor, ceniza y bestias más fuertes que nunca. Pero tú sigues en pie.")
                },
                new StoryDef
                {
                    title = L.T("Un rival en el camino"), type = MissionType.BeatRival, count = 1, credits = 2000, fragments = 4,
                    intro = L.T("Tu fama atrae problemas: otros pilotos te están buscando para medirse contigo. Cuando uno te rete (sale en la brújula como VS), demuéstrale quién manda."),
                    done  = L.T("Ese pobre no sabía con quién se metía. Pero volverá más fuerte... todos vuelven.")
                },
                new StoryDef
                {
                    title = L.T("Hielo eterno"), type = MissionType.GatherMat, target = "2", count = 8, credits = 2000, fragments = 3,
                    intro = L.T("La Tundra Gris, tras el Santuario, guarda Hielo eterno: el material más frío conocido. Junta 8. Las bestias allá son las más fuertes del mapa, y en la ventisca tu energía se recarga más lento."),
                    done  = L.T("Con esto tus armas dispararán más rápido y tu energía no se agotará. Bien hecho.")
                },
                new StoryDef
                {
                    title = L.T("Conoce a tu enemigo"), type = MissionType.BestiaryLevels, count = 14, credits = 2500, fragments = 5,
                    intro = L.T("Los grandes pilotos estudian a sus presas. Completa 14 hitos del bestiario (hangar → Registro). Cada hito te da más daño contra esa especie."),
                    done  = L.T("Ahora sabes más de bestias que los científicos. Y justo a tiempo...")
                },
                new StoryDef
                {
                    title = L.T("La sombra colosal"), type = MissionType.KillTitan, count = 1, credits = 6000, cores = 1,
                    intro = L.T("Los sismos no son naturales: son TITANES, bestias colosales que despiertan en las tierras exteriores. Cuando aparezca uno (evento rojo en la brújula), derríbalo. Son jefes: no se les rompen piezas, pero la cabeza es su punto débil."),
                    done  = L.T("Derribaste un titán... Hace un año nadie lo habría creído posible. Pero sigue habiendo más.")
                },
                new StoryDef
                {
                    title = L.T("Leyenda de las tierras exteriores"), type = MissionType.KillTitan, count = 3, credits = 10000, fragments = 10, cores = 2,
                    intro = L.T("Mientras los titanes sigan despertando, el pueblo no estará a salvo. Derriba 3 titanes en total. Tú puedes, piloto."),
                    done  = L.T("Tres titanes. Las tierras exteriores ya son nuestras. Fin del Acto 2... pero algo me dice que esto apenas empieza.")
                },
                new StoryDef
                {
                    title = L.T("Figuras encapuchadas"), type = MissionType.CampRep, target = "any", count = 1, credits = 2000, fragments = 3,
                    intro = L.T("Los campamentos de las tierras exteriores reportan figuras encapuchadas rondando las ruinas. Gánate la confianza de alguna facción (rango Conocido) para que te cuenten lo que saben."),
                    done  = L.T("Lo llaman la Orden del Núcleo Negro. Dicen que bajan a las criptas bajo las ruinas... ¿qué buscan ahí?")
                },
                new StoryDef
                {
                    title = L.T("Bajo las ruinas"), type = MissionType.ClearDungeons, count = 1, credits = 3000, fragments = 4,
                    intro = L.T("Junto a cada ruina hay un portal morado que lleva a sus profundidades. Entra a una mazmorra, llega hasta el fondo y abre el cofre. Busca pistas de la Orden."),
                    done  = L.T("Símbolos del Núcleo Negro en las paredes... y restos de un aparato que emite la misma señal que los titanes. Ellos los están despertando.")
                },
                new StoryDef
                {
                    title = L.T("Mercenarios de la Orden"), type = MissionType.BeatRival, count = 4, credits = 3500, fragments = 4,
                    intro = L.T("Algunos de los pilotos rivales trabajan para la Orden sin saberlo: les pagan por retrasarte. Vence a 4 rivales en total y corta su financiamiento."),
                    done  = L.T("Uno de ellos habló: la Orden la dirige alguien llamado Varkos. Un genio de los núcleos... y un loco.")
                },
                new StoryDef
                {
                    title = L.T("Fragmentos de verdad"), type = MissionType.ClearDungeons, count = 3, credits = 4000, fragments = 6,
                    intro = L.T("Cada mazmorra guarda una parte del plan de Varkos. Completa mazmorras hasta llevar 3 en total."),
                    done  = L.T("Ya entiendo el plan: Varkos quiere fundir los núcleos de todos los titanes en uno solo... el Núcleo Negro. Y controlarlo.")
                },
                new StoryDef
                {
                    title = L.T("Alianza de las tierras"), type = MissionType.CampRep, target = "all", count = 1, credits = 5000, fragments = 6,
                    intro = L.T("Contra Varkos no podemos solos. Gánate la confianza de las tres facciones (rango Conocido con el Clan Ámbar, los Forjadores de Brasa y la Guardia Boreal)."),
                    done  = L.T("Las tres facciones están contigo. Es la primera vez en la historia que se unen.")
                },
                new StoryDef
                {
                    title = L.T("El poder de una leyenda"), type = MissionType.TameLegendary, count = 1, credits = 5000, cores = 1,
                    intro = L.T("Las bestias legendarias son inmunes a la señal del Núcleo Negro. Necesitas una de tu lado. Busca una (revisa las pistas en el Bestiario) y dómala."),
                    done  = L.T("Una legendaria... Ahora sí tenemos una oportunidad.")
                },
                new StoryDef
                {
                    title = L.T("El Cráter del Núcleo"), type = MissionType.ReachCrater, count = 1, credits = 3000,
                    intro = L.T("La señal viene de un cráter entre el desierto y el volcán, cerca del borde del mapa. Ve con cuidado. Está marcado en tu brújula."),
                    done  = L.T("El suelo late como un corazón. Varkos está aquí.")
                },
                new StoryDef
                {
                    title = L.T("Némesis"), type = MissionType.DefeatVillain, count = 1, credits = 15000, fragments = 15, cores = 2,
                    intro = L.T("Varkos pilota a Némesis, un Coloso colosal corrompido por el Núcleo Negro. Es BLINDADO: usa daño Perforante (riel) y apunta a la cabeza: sus piezas no se rompen. Repara todo antes de ir. El pueblo cuenta contigo."),
                    done  = L.T("Lo hiciste. El Núcleo Negro se apagó y los titanes volverán a dormir... por ahora. Eres la leyenda más grande que han visto estas tierras. FIN DEL ACTO 3.")
                },
                new StoryDef
                {
                    title = L.T("Esquirlas"), type = MissionType.HuntKills, count = 20, credits = 4000, fragments = 4,
                    intro = L.T("Malas noticias, piloto. Al apagarse, el Núcleo Negro se partió en mil esquirlas que cayeron sobre las zonas de caza (los estandartes del mapa, M). Las bestias de ahí están alteradas. Derriba 20 dentro de cualquier zona de caza."),
                    done  = L.T("Cada bestia que cae suelta una esquirla negra. Las estamos guardando en el hangar... laten como un corazón.")
                },
                new StoryDef
                {
                    title = L.T("Alfas de esquirla"), type = MissionType.HuntAlphas, count = 3, credits = 5000, fragments = 5,
                    intro = L.T("Las esquirlas más grandes se las tragaron los Alfas: el jefe de cada zona de caza (punto rosa en el minimapa). Derrota 3 Alfas."),
                    done  = L.T("Tres esquirlas grandes. Los científicos dicen que forman parte de algo más... algo que se está armando solo.")
                },
                new StoryDef
                {
                    title = L.T("Especies del deshielo"), type = MissionType.TameAnyOf, target = "espejismo,brasero,tempano", count = 1, credits = 5000, fragments = 5,
                    intro = L.T("Las esquirlas despertaron especies que nadie había visto: el Espejismo en el desierto, el Brasero en el volcán y el Témpano en la tundra. Doma una: necesitamos estudiar cómo resisten la señal."),
                    done  = L.T("Tu nueva bestia ni se inmuta con las esquirlas cerca. Es la clave para lo que viene.")
                },
                new StoryDef
                {
                    title = L.T("Profundidades más oscuras"), type = MissionType.DungeonTier, count = 2, credits = 6000, fragments = 6,
                    intro = L.T("Las esquirlas también cayeron en las mazmorras y las volvieron más peligrosas. Supera cualquier mazmorra en dificultad Difícil (se elige en el portal; primero tienes que superarla en Normal)."),
                    done  = L.T("En el fondo encontraste un mapa grabado en piedra: cuatro guaridas, una por cada tierra. Ahí se juntan las esquirlas.")
                },
                new StoryDef
                {
                    title = L.T("El primer Heraldo"), type = MissionType.KillWorldBoss, count = 1, credits = 8000, fragments = 6, cores = 1,
                    intro = L.T("Las esquirlas se fundieron en cuatro Heraldos: jefes de mundo gigantes que salen cada hora en punto en su guarida (está en el mapa) y se quedan 15 minutos. Cinco minutos antes llega el aviso. Derrota a uno."),
                    done  = L.T("¡Un Heraldo menos! Al caer soltó una esquirla enorme... y las otras tres empezaron a brillar más fuerte.")
                },
                new StoryDef
                {
                    title = L.T("Pesadilla"), type = MissionType.DungeonTier, count = 3, credits = 9000, fragments = 8,
                    intro = L.T("La última pista está en lo más hondo. Supera una mazmorra en dificultad Pesadilla. Lleva tu mejor party y repara todo antes de entrar."),
                    done  = L.T("Lo que encontraste allá abajo lo explica todo: si juntamos las cuatro esquirlas de los Heraldos, el Núcleo se apaga para siempre.")
                },
                new StoryDef
                {
                    title = L.T("Los Cuatro Heraldos"), type = MissionType.KillWorldBoss, count = 3, credits = 20000, fragments = 20, cores = 3,
                    intro = L.T("Es la batalla final de esta historia: derrota Heraldos hasta sumar 3. Cada hora sale uno distinto. El pueblo entero te está mirando, piloto."),
                    done  = L.T("Las esquirlas se apagaron una por una. Por primera vez en años, las tierras están en silencio. No hay piloto más grande que tú. FIN DEL ACTO 4.")
                }
            };

            // Assigned here, after Steps, although the field is declared below. That order is
            // harmless, because the static constructor runs before either field can be read. Each
            // entry is a species key and a level joined by a colon, for example "garra:4" gives
            // "garra" and 4.
            SpeciesMinLevel = new[] { "colmillo:1", "garra:4", "navaja:7", "coloso:10" };
        }

        // Pares "especie:nivel".
        public static readonly string[] SpeciesMinLevel;
    }
}
