/*
 * Defines a fixed list of achievements, each pairing a test on a PlayerProfile with rewards
 * (credits, fragments, scrap, ancient cores, and an optional title and paint index). The list is
 * built once in the static constructor. CheckAll walks that list, skips ids already stored in the
 * profile, and runs each pending test. On success it records the id, pays the rewards, may set the
 * active title, and shows a toast, plays a sound and adds rank activity. Titles and RewardText
 * read the same definitions to build text for display. BeastData is the serializable per-beast
 * record, with slot accessors and helpers to roll, name and colour a potential value.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// Logros: hitos permanentes con recompensa y a veces un título.
    /// </summary>
    public static class Achievements
    {
        /// <summary>
        /// Filled only by the static constructor, in declaration order. That order sets the order
        /// of toasts in a CheckAll pass. It also decides which title is auto-equipped when several
        /// unlock together on a profile with no title.
        /// </summary>
        public static readonly List<AchievementDef> All = new List<AchievementDef>();

        /// <summary>Mayor dificultad de mazmorra completada (0=ninguna, 1=Normal, 2=Difícil, 3=Pesadilla).</summary>
        private static int MaxDungeonTier(PlayerProfile p)
        {
            int m = 0;
            // Takes the highest value DungeonSystem.Unlocked returns across all dungeons, starting
            // from 0. If there are no dungeons, the result stays 0 and no tier-based achievement
            // passes.
            for (int i = 0; i < DungeonSystem.Count; i++) m = Mathf.Max(m, DungeonSystem.Unlocked(p, i));
            return m;
        }

        /// <summary>Mejor división alcanzada en cualquier temporada (0 = ninguna).</summary>
        private static int SeasonBest(PlayerProfile p)
        {
            // The current season counts only when the profile's seasonId matches
            // League.CurrentSeason() and it has points. SeasonTier is shifted by one so that 0 can
            // mean "none". For example, a SeasonTier of 2 gives 3, which meets the gold threshold
            // below. Points from a stale seasonId are ignored here and only the stored seasonBest
            // is used.
            int cur = p.seasonId == League.CurrentSeason() && p.seasonPoints > 0 ? League.SeasonTier(p.seasonPoints) + 1 : 0;
            return Mathf.Max(p.seasonBest, cur);
        }

        /// <summary>Cuántos bits (objetos) hay en un entero de posesión.</summary>
        private static int Bits(int v)
        {
            int n = 0;
            // Counts set bits by testing the low bit and shifting right. For example, 11 (binary
            // 1011) gives 3 and 0 gives 0.
            for (; v != 0; v >>= 1) n += v & 1;
            return n;
        }

        /// <summary>
        /// Runs once, before the first use of any Achievements member. Every name, desc and title
        /// is stored as the string L.T returned at that moment.
        /// </summary>
        static Achievements()
        {
            // The id is the key saved in the profile's achievements list, and Has and CheckAll
            // match on it. Renaming an id makes existing profiles treat the achievement as
            // unearned, so it is granted and paid again.
            All.Add(new AchievementDef { id = "primera", name = L.T("Primeros pasos"), desc = L.T("Consigue tu primera mecabestia."), credits = 200, title = L.T("Novato"), check = p => p.beasts.Count >= 1 });
            All.Add(new AchievementDef { id = "caza50", name = L.T("Cazador"), desc = L.T("Derriba 50 bestias salvajes."), fragments = 3, paint = 1, check = p => p.kills >= 50 });
            All.Add(new AchievementDef { id = "caza500", name = L.T("Exterminador"), desc = L.T("Derriba 500 bestias salvajes."), cores = 1, title = L.T("Exterminador"), check = p => p.kills >= 500 });
            All.Add(new AchievementDef { id = "doma1", name = L.T("Primer vínculo"), desc = L.T("Doma tu primera bestia salvaje."), scrap = 30, paint = 2, check = p => p.tamedCount >= 1 });
            All.Add(new AchievementDef { id = "doma10", name = L.T("Maestro domador"), desc = L.T("Doma 10 bestias."), fragments = 5, title = L.T("Maestro domador"), check = p => p.tamedCount >= 10 });
            All.Add(new AchievementDef { id = "forja25", name = L.T("Forjador"), desc = L.T("Forja 25 piezas."), scrap = 100, title = L.T("Forjador"), paint = 8, check = p => p.forgeRolls >= 25 });
            // Passes once any forged piece has Rarity.Mitica. The scan is done by HasRarity.
            All.Add(new AchievementDef { id = "mitica", name = L.T("Suerte mítica"), desc = L.T("Ten una pieza Mítica."), credits = 2000, paint = 3, check = p => HasRarity(p, Rarity.Mitica) });
            // storyStep thresholds mark the end of each act: 11 here, 21, 29 and 36 further down.
            // They must match wherever storyStep is advanced.
            All.Add(new AchievementDef { id = "historia", name = L.T("Héroe del pueblo"), desc = L.T("Completa el Acto 1 (los tres guardianes)."), credits = 3000, title = L.T("Héroe del pueblo"), check = p => p.storyStep >= 11 });
            All.Add(new AchievementDef { id = "acto2", name = L.T("Leyenda exterior"), desc = L.T("Completa el Acto 2 de la historia."), cores = 1, title = L.T("Leyenda de las tierras exteriores"), check = p => p.storyStep >= 21 });
            All.Add(new AchievementDef { id = "acto3", name = L.T("Azote del Núcleo Negro"), desc = L.T("Derrota a Varkos y completa el Acto 3."), cores = 2, title = L.T("Salvador de las tierras"), paint = 7, check = p => p.storyStep >= 29 });
            All.Add(new AchievementDef { id = "titan", name = L.T("Cazatitanes"), desc = L.T("Derriba un titán."), fragments = 5, title = L.T("Cazatitanes"), paint = 4, check = p => p.titansKilled >= 1 });
            All.Add(new AchievementDef { id = "titan5", name = L.T("Azote de colosos"), desc = L.T("Derriba 5 titanes."), cores = 1, title = L.T("Azote de colosos"), check = p => p.titansKilled >= 5 });
            All.Add(new AchievementDef { id = "arena10", name = L.T("Gladiador"), desc = L.T("Llega a la oleada 10 de la arena."), scrap = 80, title = L.T("Gladiador"), check = p => p.arenaBest >= 10 });
            All.Add(new AchievementDef { id = "arena20", name = L.T("Campeón de la arena"), desc = L.T("Llega a la oleada 20 de la arena."), fragments = 8, paint = 5, title = L.T("Campeón"), check = p => p.arenaBest >= 20 });
            All.Add(new AchievementDef { id = "erudito", name = L.T("Erudito"), desc = L.T("Completa el bestiario."), credits = 3000, title = L.T("Erudito de las bestias"), check = p => p.bestiaryComplete });
            All.Add(new AchievementDef { id = "exped10", name = L.T("Expedicionario"), desc = L.T("Completa 10 expediciones."), credits = 1500, title = L.T("Explorador"), check = p => p.expeditionsDone >= 10 });
            // The 0.14 cutoff is the same lower bound PotentialName uses for "Perfecto".
            // RollPotential can return up to 0.15, so this is reachable.
            All.Add(new AchievementDef { id = "perfecta", name = L.T("Perfección"), desc = L.T("Ten una bestia con potencial Perfecto (+14% o más)."), fragments = 4, paint = 6, check = p => { foreach (var b in p.beasts) if (b.potential >= 0.14f) return true; return false; } });
            All.Add(new AchievementDef { id = "evolucion", name = L.T("Despertar"), desc = L.T("Haz evolucionar una bestia."), scrap = 60, paint = 7, check = p => { foreach (var b in p.beasts) if (b.evolved) return true; return false; } });
            // Casts each index from 0 to Town.Count - 1 to Town.Up. It returns false at the first
            // upgrade whose level is below Town.MaxLevel, so every upgrade must be maxed.
            All.Add(new AchievementDef { id = "alcalde", name = L.T("Alcalde"), desc = L.T("Sube todas las mejoras del pueblo al máximo."), cores = 1, title = L.T("Alcalde"), check = p => { for (int i = 0; i < Town.Count; i++) if (Town.Level(p, (Town.Up)i) < Town.MaxLevel) return false; return true; } });
            All.Add(new AchievementDef { id = "duelo3", name = L.T("Duelista"), desc = L.T("Vence a 3 pilotos rivales."), credits = 1500, title = L.T("Duelista"), check = p => p.rivalWins >= 3 });
            All.Add(new AchievementDef { id = "duelo15", name = L.T("Leyenda de los duelos"), desc = L.T("Vence a 15 pilotos rivales."), cores = 1, title = L.T("Leyenda"), check = p => p.rivalWins >= 15 });
            All.Add(new AchievementDef { id = "cria", name = L.T("Criador"), desc = L.T("Haz nacer una cría en la incubadora."), fragments = 4, title = L.T("Criador"), check = p => p.hatched >= 1 });
            // The three factions are the hard-coded indices 0, 1 and 2. Each one's reputation
            // level, as computed by CampSystem.RepLevel, must be at least 2.
            All.Add(new AchievementDef { id = "embajador", name = L.T("Embajador"), desc = L.T("Sé Aliado (rango 2) de las tres facciones."), fragments = 8, title = L.T("Embajador"), check = p => { for (int i = 0; i < 3; i++) if (CampSystem.RepLevel(CampSystem.State(p, i)) < 2) return false; return true; } });
            All.Add(new AchievementDef { id = "mazmorra1", name = L.T("Saqueador de criptas"), desc = L.T("Completa una mazmorra."), scrap = 60, title = L.T("Saqueador"), check = p => p.dungeonClears >= 1 });
            All.Add(new AchievementDef { id = "mazmorra10", name = L.T("Señor de las profundidades"), desc = L.T("Completa 10 mazmorras."), cores = 1, title = L.T("Señor de las profundidades"), check = p => p.dungeonClears >= 10 });
            // legendaries is null-checked here, so an older profile without the list simply fails
            // the test instead of throwing.
            All.Add(new AchievementDef { id = "leyenda1", name = L.T("Leyenda viviente"), desc = L.T("Doma una bestia legendaria."), fragments = 6, title = L.T("Domador de leyendas"), check = p => p.legendaries != null && p.legendaries.Count >= 1 });
            All.Add(new AchievementDef { id = "leyenda4", name = L.T("Coleccionista de leyendas"), desc = L.T("Doma las 4 bestias legendarias."), cores = 2, title = L.T("Mito"), check = p => p.legendaries != null && p.legendaries.Count >= 4 });
            All.Add(new AchievementDef { id = "carrera1", name = L.T("Primera medalla"), desc = L.T("Gana cualquier medalla en una carrera."), credits = 500, paint = 5, check = p => p.raceMedals >= 1 });
            // Counts entries in races whose medal value is 3 or more and needs four of them. A
            // null races list fails the test.
            All.Add(new AchievementDef { id = "carreraoro", name = L.T("Rayo de las tierras"), desc = L.T("Gana oro en los 4 circuitos."), fragments = 10, title = L.T("Rayo"), check = p => { if (p.races == null) return false; int g = 0; foreach (var r in p.races) if (r.medal >= 3) g++; return g >= 4; } });
            All.Add(new AchievementDef { id = "liga", name = L.T("Campeón de la liga"), desc = L.T("Gana una liga semanal (1er lugar)."), cores = 1, title = L.T("Campeón de la liga"), check = p => p.leagueWins >= 1 });
            All.Add(new AchievementDef { id = "defensa3", name = L.T("Escudo de las facciones"), desc = L.T("Defiende 3 campamentos de un ataque."), fragments = 8, title = L.T("Escudo"), check = p => p.campDefenses >= 3 });
            All.Add(new AchievementDef { id = "dron3", name = L.T("Ingeniero"), desc = L.T("Mejora el dron de apoyo al nivel 3."), scrap = 150, title = L.T("Ingeniero"), check = p => p.droneLevel >= 3 });
            All.Add(new AchievementDef { id = "prestigio25", name = L.T("Leyenda del pueblo"), desc = L.T("Llega a 25 de Prestigio (Plaza de trofeos)."), credits = 5000, title = L.T("Orgullo del pueblo"), check = p => TrophyHall.Prestige(p) >= 25 });

            // Hitos de los biomas y desafíos nuevos
            All.Add(new AchievementDef { id = "alas", name = L.T("Alas de acero"), desc = L.T("Doma un Céfiro, la bestia voladora."), fragments = 5, title = L.T("Jinete del viento"), check = p => { foreach (var b in p.beasts) if (b.speciesId == "cefiro") return true; return false; } });
            All.Add(new AchievementDef { id = "nidos", name = L.T("Saqueador de nidos"), desc = L.T("Abre 6 Nidos del cielo."), credits = 3000, paint = 6, check = p => p.nestsLooted >= 6 });
            All.Add(new AchievementDef { id = "marea", name = L.T("Señor de las aguas"), desc = L.T("Doma una Marea, la bestia anfibia."), fragments = 5, title = L.T("Señor de las aguas"), check = p => { foreach (var b in p.beasts) if (b.speciesId == "marea") return true; return false; } });
            All.Add(new AchievementDef { id = "lagos", name = L.T("Buzo"), desc = L.T("Recoge 6 Tesoros del lago."), credits = 3000, title = L.T("Buzo"), check = p => p.lakeTreasures >= 6 });
            All.Add(new AchievementDef { id = "celeste", name = L.T("Sobre las nubes"), desc = L.T("Derrota al Guardián Celeste del Archipiélago."), cores = 1, title = L.T("Celeste"), paint = 6, check = p => p.skyBosses >= 1 });
            All.Add(new AchievementDef { id = "reliquias6", name = L.T("Arqueólogo"), desc = L.T("Encuentra 6 reliquias distintas."), fragments = 10, title = L.T("Arqueólogo"), check = p => p.relics != null && p.relics.Count >= 6 });
            All.Add(new AchievementDef { id = "torre10", name = L.T("Escalador"), desc = L.T("Supera el piso 10 de la Torre del Eco."), fragments = 8, check = p => p.towerBest >= 10 });
            All.Add(new AchievementDef { id = "torre30", name = L.T("Cima del Eco"), desc = L.T("Supera el piso 30 de la Torre del Eco."), fragments = 25, title = L.T("Escalatorres"), check = p => p.towerBest >= 30 });
            // Passes when any guild reputation reaches entry 4 of Guilds.RankRep. A null guildRep
            // fails.
            All.Add(new AchievementDef { id = "gremio5", name = L.T("Miembro de honor"), desc = L.T("Llega a rango 5 en cualquier Academia."), fragments = 20, title = L.T("Maestro de gremio"), check = p => { if (p.guildRep == null) return false; foreach (int r in p.guildRep) if (r >= Guilds.RankRep[4]) return true; return false; } });
            All.Add(new AchievementDef { id = "luna", name = L.T("Cazador de la luna"), desc = L.T("Derrota a 3 Alfas Nocturnos."), fragments = 10, title = L.T("Lunar"), paint = 12, check = p => p.nightAlphas >= 3 });
            // weatherSeen is treated as a bit mask whose low three bits must all be set. For
            // example, 7 (binary 111) passes, while 5 (binary 101) fails because the middle bit is
            // missing.
            All.Add(new AchievementDef { id = "clima", name = L.T("Cazatormentas"), desc = L.T("Vive los 3 fenómenos extremos: erupción, aurora y meteoritos."), fragments = 10, title = L.T("Cazatormentas"), check = p => (p.weatherSeen & 7) == 7 });
            All.Add(new AchievementDef { id = "estrellas", name = L.T("Polvo de estrellas"), desc = L.T("Recoge 15 fragmentos estelares."), credits = 3000, check = p => p.starShards >= 15 });
            All.Add(new AchievementDef { id = "leviatan", name = L.T("Terror de las profundidades"), desc = L.T("Derrota al Leviatán."), fragments = 15, title = L.T("Abisal"), paint = 13, check = p => p.leviathans >= 1 });

            // ——— Pase de logros ampliado ———
            All.Add(new AchievementDef { id = "biomas", name = L.T("Trotamundos"), desc = L.T("Ten las 3 especies exclusivas de bioma a la vez."), fragments = 6, title = L.T("Trotamundos"), check = p => HasSpecies(p, "aguijon") && HasSpecies(p, "igneo") && HasSpecies(p, "escarcha") });
            All.Add(new AchievementDef { id = "zona50", name = L.T("Batidor"), desc = L.T("Derriba 50 bestias dentro de zonas de caza."), scrap = 100, title = L.T("Batidor"), check = p => p.huntKills >= 50 });
            All.Add(new AchievementDef { id = "zona500", name = L.T("Señor de las zonas"), desc = L.T("Derriba 500 bestias dentro de zonas de caza."), fragments = 15, title = L.T("Señor de las zonas"), check = p => p.huntKills >= 500 });
            All.Add(new AchievementDef { id = "alfa5", name = L.T("Cazaalfas"), desc = L.T("Derrota 5 Alfas de zona de caza."), fragments = 8, title = L.T("Cazaalfas"), check = p => p.huntAlphas >= 5 });
            All.Add(new AchievementDef { id = "alfa30", name = L.T("Rey de los alfas"), desc = L.T("Derrota 30 Alfas de zona de caza."), cores = 1, title = L.T("Rey de los alfas"), check = p => p.huntAlphas >= 30 });
            // Every dungeon must report Unlocked of at least 1. With a DungeonSystem.Count of 0,
            // the loop never runs and the test passes.
            All.Add(new AchievementDef { id = "mazmorras5", name = L.T("Espeleólogo"), desc = L.T("Completa las 5 mazmorras (cualquier dificultad)."), fragments = 10, title = L.T("Espeleólogo"), check = p => { for (int i = 0; i < DungeonSystem.Count; i++) if (DungeonSystem.Unlocked(p, i) < 1) return false; return true; } });
            // Compared with MaxDungeonTier: 2 stands for Difícil here, and 3 for Pesadilla in the
            // next entry, as that helper's summary describes.
            All.Add(new AchievementDef { id = "dificil", name = L.T("Temerario"), desc = L.T("Supera una mazmorra en dificultad Difícil."), fragments = 8, title = L.T("Temerario"), check = p => MaxDungeonTier(p) >= 2 });
            All.Add(new AchievementDef { id = "pesadilla", name = L.T("Sin miedo a la oscuridad"), desc = L.T("Supera una mazmorra en dificultad Pesadilla."), cores = 1, title = L.T("Pesadilla"), paint = 20, check = p => MaxDungeonTier(p) >= 3 });
            All.Add(new AchievementDef { id = "vario", name = L.T("¡Variocolor!"), desc = L.T("Doma una bestia variocolor (1 de cada 150 salvajes)."), fragments = 10, title = L.T("Afortunado"), paint = 14, check = p => p.shinyTamed >= 1 });
            All.Add(new AchievementDef { id = "variover", name = L.T("Ojo de lince"), desc = L.T("Encuentra 3 bestias variocolor."), credits = 3000, check = p => p.shinySeen >= 3 });
            All.Add(new AchievementDef { id = "pionero", name = L.T("Pionero"), desc = L.T("Ten un Espejismo, un Brasero y un Témpano a la vez."), fragments = 10, title = L.T("Pionero"), check = p => HasSpecies(p, "espejismo") && HasSpecies(p, "brasero") && HasSpecies(p, "tempano") });
            All.Add(new AchievementDef { id = "heraldo1", name = L.T("Matagigantes"), desc = L.T("Derrota a un jefe de mundo (Heraldo)."), fragments = 10, title = L.T("Matagigantes"), paint = 15, check = p => p.worldBosses >= 1 });
            All.Add(new AchievementDef { id = "heraldo4", name = L.T("Azote de Heraldos"), desc = L.T("Derrota 4 jefes de mundo."), cores = 2, title = L.T("Azote de Heraldos"), check = p => p.worldBosses >= 4 });
            // daily is null-checked in this entry and the next two, so a profile without daily
            // data fails instead of throwing.
            All.Add(new AchievementDef { id = "racha7", name = L.T("Constante"), desc = L.T("Haz las 3 misiones diarias 7 días seguidos."), cores = 1, title = L.T("Constante"), check = p => p.daily != null && p.daily.bestStreak >= 7 });
            All.Add(new AchievementDef { id = "diarias30", name = L.T("Incansable"), desc = L.T("Completa 30 misiones diarias."), fragments = 15, title = L.T("Incansable"), check = p => p.daily != null && p.daily.dailyDone >= 30 });
            All.Add(new AchievementDef { id = "semana", name = L.T("Semana perfecta"), desc = L.T("Completa las 2 misiones semanales."), fragments = 6, check = p => p.daily != null && p.daily.weeklyDone >= 2 });
            // Uses SeasonBest's shifted division numbering: 3 here, 5 and 6 in the next two
            // entries.
            All.Add(new AchievementDef { id = "temporada_oro", name = L.T("Medalla de oro"), desc = L.T("Llega a la división Oro en una temporada."), fragments = 8, title = L.T("Medalla de oro"), paint = 16, check = p => SeasonBest(p) >= 3 });
            All.Add(new AchievementDef { id = "temporada_diamante", name = L.T("Diamante"), desc = L.T("Llega a la división Diamante en una temporada."), cores = 1, title = L.T("Diamante"), paint = 17, check = p => SeasonBest(p) >= 5 });
            All.Add(new AchievementDef { id = "temporada_leyenda", name = L.T("Leyenda de temporada"), desc = L.T("Llega a la división Leyenda en una temporada."), cores = 2, title = L.T("Leyenda de temporada"), paint = 18, check = p => SeasonBest(p) >= 6 });
            All.Add(new AchievementDef { id = "foto10", name = L.T("Fotógrafo"), desc = L.T("Saca 10 fotos en el modo foto (tecla P)."), credits = 2000, title = L.T("Fotógrafo"), check = p => p.photos >= 10 });
            // Adds the bit counts of the three ownership masks. For example, decalsOwned = 3 (two
            // bits) plus suitsOwned = 1 (one bit) reaches 3.
            All.Add(new AchievementDef { id = "estilo", name = L.T("Con estilo"), desc = L.T("Compra 3 cosas de personalización (calcomanías, trajes o cascos)."), scrap = 80, title = L.T("Con estilo"), check = p => Bits(p.decalsOwned) + Bits(p.suitsOwned) + Bits(p.helmetsOwned) >= 3 });
            All.Add(new AchievementDef { id = "acto4", name = L.T("Silencio en las tierras"), desc = L.T("Completa el Acto 4: derrota a los Heraldos."), cores = 3, title = L.T("Leyenda eterna"), paint = 19, check = p => p.storyStep >= 36 });
        }

        private static bool HasRarity(PlayerProfile p, Rarity r)
        {
            // Returns at the first forged piece with the requested rarity, so the result is false
            // when forged is empty.
            foreach (var f in p.forged) if (f.Rarity == r) return true;
            return false;
        }
        private static bool HasSpecies(PlayerProfile p, string id)
        {
            // Compares speciesId exactly against the given id, which is case-sensitive.
            foreach (var b in p.beasts) if (b.speciesId == id) return true;
            return false;
        }
        /// <summary>
        /// A null profile or a null list both count as not earned, so callers need no null checks.
        /// </summary>
        public static bool Has(PlayerProfile p, string id) { return p != null && p.achievements != null && p.achievements.Contains(id); }
        public static int Count(PlayerProfile p) { return p == null || p.achievements == null ? 0 : p.achievements.Count; }

        /// <summary>Títulos ganados (logros, gestas de gremio y rangos de la Torre, para el título activo).</summary>
        public static List<string> Titles(PlayerProfile p)
        {
            // Achievement titles come first, in All order, and only for achievements the profile
            // holds. Guilds and Ranks then append their own titles to the same list.
            var t = new List<string>();
            foreach (var def in All)
                if (def.title != null && Has(p, def.id)) t.Add(def.title);
            Guilds.AddTitles(p, t);
            Ranks.AddTitles(p, t);
            // Inserted at index 0, so the founder title leads the list whenever Shop.Founder is
            // true.
            if (Shop.Founder(p)) t.Insert(0, L.T("Piloto Fundador"));
            return t;
        }

        public static string RewardText(AchievementDef a)
        {
            var list = new List<string>();
            // Parts are added in a fixed order: credits, fragments, scrap, cores, title, paint. A
            // reward is listed only when positive or, for the title, non-null. For example,
            // credits = 200 with title "Novato" gives "200 cr · título "Novato"". A definition
            // with no rewards yields an empty string.
            if (a.credits > 0) list.Add(a.credits + " cr");
            if (a.fragments > 0) list.Add(a.fragments + L.T(" fragmentos"));
            if (a.scrap > 0) list.Add(a.scrap + L.T(" chatarra"));
            if (a.cores > 0) list.Add(a.cores + L.T(" Núcleo Antiguo"));
            if (a.title != null) list.Add(L.T("título \"") + a.title + "\"");
            // paint is used directly as an index into Paints.Names. A value of 0 means no paint
            // and is never looked up.
            if (a.paint > 0) list.Add(L.T("pintura ") + Paints.Names[a.paint]);
            return string.Join(" · ", list.ToArray());
        }

        /// <summary>Comprueba lo pendiente, lo desbloquea y reparte la recompensa. Devuelve cuántos nuevos.</summary>
        public static int CheckAll(GameManager gm)
        {
            PlayerProfile p = gm.Profile;
            // With no profile, nothing is checked and 0 is reported.
            if (p == null) return 0;
            // Creates the list on first use so the Contains and Add calls below work on a fresh
            // profile.
            if (p.achievements == null) p.achievements = new List<string>();
            int n = 0;
            foreach (var def in All)
            {
                if (p.achievements.Contains(def.id)) continue;
                bool ok;
                // An exception thrown by a test, for example from a null beasts or forged list,
                // counts as not met. The same test is tried again on the next call.
                try { ok = def.check(p); } catch { ok = false; }
                if (!ok) continue;
                // The id is recorded before paying out, so the achievement cannot be granted twice
                // even if CheckAll is called again.
                p.achievements.Add(def.id);
                p.credits += def.credits;
                p.fragments += def.fragments;
                p.scrap += def.scrap;
                p.ancientCores += def.cores;
                // A title is auto-equipped only when the profile has none, so only the first title
                // unlocked in a pass is applied. An already chosen title is never replaced.
                if (def.title != null && string.IsNullOrEmpty(p.title)) p.title = def.title;
                gm.Toast(L.T("¡LOGRO! ") + def.name + " — " + RewardText(def), 7f);
                Sfx.Play2D(Sfx.LevelUp, 0.8f);
                // Each new achievement adds 5 Achievement activity to Ranks, separate from the
                // listed rewards.
                Ranks.Add(gm, Ranks.Activity.Achievement, 5);
                n++;
            }
            return n;
        }
    }

    /// <summary>
    /// Marked serializable so its public fields are saved with the profile. Renaming a field breaks
    /// loading of that value from existing saves.
    /// </summary>
    [System.Serializable]
    public class BeastData
    {
        public string uid;
        public string speciesId;
        public string nickname;
        public string modelId;
        public int level = 1;
        public float xp = 0f;
        public int purity = 1;             // 0=Pura, 1=Estándar, 2=Impura
        public string armorId = "std";
        public string weaponId = "w_pulse_1";
        /// <summary>
        /// An empty string stands for an empty slot. SetSlot writes "" when given null for the
        /// engine, plate and generator slots.
        /// </summary>
        public string weapon2Id = "";
        public string engineId = "";
        public string plateId = "";
        public string generatorId = "";
        public bool evolved;
        public int evoRoute;          // 0 = sin tomar, 1 = guerrera, 2 = veloz
        public int bondDungeons;      // mazmorras completadas estando activa
        public int bondCrypts;        // lanzamientos a la cripta estando activa
        /// <summary>
        /// sync is stored here; nothing in this class reads or changes it.
        /// </summary>
        public float sync;
        public int activeWeapon;      // índice de la habilidad activa seleccionada
        /// <summary>
        /// Stores current health as a fraction of maximum, starting at 1 (full).
        /// </summary>
        public float hpFraction = 1f;
        public bool onRanch;
        /// <summary>
        /// Both lists start empty rather than null, so code using them can iterate without null
        /// checks.
        /// </summary>
        public System.Collections.Generic.List<TalentRank> talents = new System.Collections.Generic.List<TalentRank>();
        public System.Collections.Generic.List<int> abilitySlots = new System.Collections.Generic.List<int>();
        public bool shiny;  // variocolor: mucho más rara
        public int decal;   // calcomanía del chasis (se compra en la tienda)
        public int trait;   // rasgo (EnemyTrait)
        public float potential = 0.0f;     // % de bonificación de stats
        public bool tamed;                 // true si se domó de salvaje
        public int fusions;                // veces que se ha fusionado en el Laboratorio
        public int paint;                    // pintura del chasis (índice en Paints)
        public long breedReadyTicks;         // cuando podrá criar (DateTime ticks UTC), 0 = ya
        /// <summary>Variación aleatoria ligera al nacer (-0.15 .. +0.15).
        /// En la escala: Bajo &lt;−5 %, Normal hasta +5 %, Bueno hasta +10 %, Excelente hasta +14 %, Perfecto ≥ +14 %.</summary>
        public static float RollPotential()
        {
            // Squaring a uniform value skews results toward the low end. About 58% of rolls land
            // below -0.05 ("Bajo"), and only r values near 1 reach "Perfecto".
            float r = Random.value;
            float t = r * r;
            // Maps t from [0, 1] onto [-0.15, +0.15] and rounds to two decimals. For example, r =
            // 0.8 gives t = 0.64, then -0.15 + 0.192 = 0.042, which rounds to 0.04 ("Normal").
            return Mathf.Round((-0.15f + 0.30f * t) * 100f) / 100f;
        }
        public static string PotentialName(float p)
        {
            // Each bound is exclusive on the upper side, so exactly 0.05 is "Bueno" and exactly
            // 0.14 is "Perfecto".
            if (p < -0.05f) return L.T("Bajo");
            if (p < 0.05f) return L.T("Normal");
            if (p < 0.10f) return L.T("Bueno");
            if (p < 0.14f) return L.T("Excelente");
            return L.T("Perfecto");
        }
        public static Color PotentialColor(float p)
        {
            // Uses the same cutoffs in the same order as PotentialName, so a value's colour always
            // matches its name. Changing one without the other makes them disagree.
            if (p < -0.05f) return new Color(1f, 0.5f, 0.4f);
            if (p < 0.05f) return Color.white;
            if (p < 0.10f) return new Color(0.5f, 1f, 0.5f);
            if (p < 0.14f) return new Color(0.45f, 0.75f, 1f);
            return new Color(1f, 0.8f, 0.2f);
        }

        public EnemyTrait Trait
        {
            // Casts the stored int directly to EnemyTrait without checking that the value is
            // defined.
            get { return (EnemyTrait)trait; }
        }

        // Piezas equipadas por slot
        public string GetSlot(PartSlot s)
        {
            // Armor reads armorId. The default branch returns generatorId for the generator slot
            // and for any slot value not listed.
            switch (s)
            {
                case PartSlot.Weapon: return weaponId;
                case PartSlot.Engine: return engineId;
                case PartSlot.Plate: return plateId;
                case PartSlot.Armor: return armorId;
                default: return generatorId;
            }
        }
        public void SetSlot(PartSlot s, string id)
        {
            switch (s)
            {
                // A null or empty id falls back to the pulse weapon, so the primary weapon slot is
                // never left empty. The other named slots store "" for null, and any slot not
                // matched writes generatorId.
                case PartSlot.Weapon: weaponId = string.IsNullOrEmpty(id) ? "w_pulse_1" : id; break;
                case PartSlot.Engine: engineId = id ?? ""; break;
                case PartSlot.Plate: plateId = id ?? ""; break;
                default: generatorId = id ?? ""; break;
            }
        }

        public string DisplayName
        {
            get
            {
                // Without a nickname, the species name from Catalog.GetSpecies is shown. An
                // evolved beast gets " Ω" appended in both cases.
                string n = string.IsNullOrEmpty(nickname) ? Catalog.GetSpecies(speciesId).name : nickname;
                if (evolved) n += " Ω";
                return n;
            }
        }
    }
}
