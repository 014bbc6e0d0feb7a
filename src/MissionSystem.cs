/*
 * Runs the base's missions: one story step at a time and at most one active bounty from the board.
 * Init places the two talkers and starts the story; Update then polls progress every half second
 * while kills and tames are pushed in through OnKill and OnTame. Completing a story step only
 * marks it done, and TurnInStory pays it out and advances. A completed bounty pays at once. The
 * shared PlayerProfile holds all mission state, and most state changes call gm.Save.
 * TryGetWaypoint picks one HUD destination in a fixed priority: repairs first, then the story,
 * then the bounty. It includes a route planner that leads new players out through a town gate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// Misiones en la base: encargos del Comandante Vega (misión principal) y contratos del tablón (repetibles con oferta diaria).
    /// </summary>
    public class MissionSystem : MonoBehaviour
    {
        /// <summary>
        /// Which talker the player stands close to. Update recomputes it every frame.
        /// </summary>
        public enum Talker { None = 0, Commander = 1, Board = 2 }

        /// <summary>
        /// Set by Init. Every other member reads the profile through it, so Init must run before
        /// Update does any work.
        /// </summary>
        private GameManager gm;
        /// <summary>
        /// Countdown to the next polled progress check. Update resets it to 0.5 seconds, so
        /// CheckState runs about twice a second, not every frame.
        /// </summary>
        private float pollT;

        /// <summary>
        /// Ground-snapped positions fixed in Init, 12 and 17 units west of the town centre and 4
        /// south. The talk radius and the story waypoint measure against these.
        /// </summary>
        public Vector3 CommanderPos { get; private set; }
        public Vector3 BoardPos { get; private set; }
        /// <summary>
        /// Commander wins when both are in range, because Update only tests the board when the
        /// commander is out of range.
        /// </summary>
        public Talker Near { get; private set; }
        /// <summary>
        /// Floating markers parented under each talker. AnimateMarkers shows, bobs and spins them.
        /// </summary>
        private Transform commanderMarker, boardMarker;

        // Sendero del novato
        public const float NoviceZoneGap = 50f;
        /// <summary>
        /// Wild beast the novice path currently leads to, or null. It is re-chosen once it fails
        /// NoviceOk.
        /// </summary>
        private BeastController noviceTarget;
        /// <summary>
        /// First point the HUD arrow shows: a gate point or the goal itself. It is recomputed at
        /// most every 0.25 seconds.
        /// </summary>
        private Vector3 noviceFirst;
        /// <summary>
        /// Final novice destination. It is the target beast's position, or an open-field spot when
        /// no beast qualifies.
        /// </summary>
        private Vector3 noviceGoal;
        /// <summary>
        /// Gate hint shown before the goal label. It is null when the route needs no gate.
        /// </summary>
        private string noviceVia;
        private string noviceGoalLabel;
        /// <summary>
        /// Time of the last target search. Starting at -99 makes the first search run at once
        /// instead of after the one-second throttle.
        /// </summary>
        private float noviceTargetT = -99f;
        /// <summary>
        /// Time of the last route computation. Setting it to -99 forces a recompute on the next
        /// call.
        /// </summary>
        private float noviceRouteT = -99f;
        /// <summary>
        /// Gate locked for the current target, so the arrow does not flip between gates as the
        /// player moves. -1 means none, and it is cleared whenever the target changes.
        /// </summary>
        private int noviceGate = -1;

        /// <summary>
        /// Board offers built by GenerateOffers and emptied when one is accepted.
        /// </summary>
        public readonly List<MissionState> Offers = new List<MissionState>();

        private PlayerProfile P => gm.Profile;
        /// <summary>
        /// The story counts as finished once storyStep reaches the limit Content.StorySteps gives
        /// for the full step count. TurnInStory treats a limit below Story.Steps.Count as acts
        /// still to come.
        /// </summary>
        public bool StoryFinished => P.storyStep >= Content.StorySteps(Story.Steps.Count);
        /// <summary>
        /// Null once the story is finished. Callers that index into the current step must check
        /// StoryFinished first.
        /// </summary>
        public StoryDef CurrentStory => StoryFinished ? null : Story.Steps[P.storyStep];

        public void Init(GameManager manager)
        {
            // Both positions must be set before BuildCommander and BuildBoard, which place their
            // roots there. EnsureStarted comes last because it can complete a step and call
            // gm.Save.
            gm = manager;
            var w = gm.World;
            CommanderPos = Ground(w.townCenter + new Vector3(-12f, 0f, -4f));
            BoardPos = Ground(w.townCenter + new Vector3(-17f, 0f, -4f));
            BuildCommander();
            BuildBoard();
            EnsureStarted();
        }

        /// <summary>
        /// Lifts a point onto the terrain by replacing only its height.
        /// </summary>
        private Vector3 Ground(Vector3 p) { p.y = gm.GroundHeight(p); return p; }

        public void EnsureStarted()
        {
            // Replaces missing mission states with empty ones, so later code can read P.story and
            // P.bounty without null checks.
            if (P.story == null) P.story = new MissionState();
            if (P.bounty == null) P.bounty = new MissionState();
            // Starts a step only when none is running. A step that is already started keeps the
            // progress it saved.
            if (!P.storyStarted && !StoryFinished) StartStoryStep();
        }

        private void StartStoryStep()
        {
            // Null when the story is finished, and then nothing changes.
            var d = CurrentStory;
            if (d == null) return;
            // Copies the step definition into a fresh state. Progress and completion restart at
            // their defaults, and scrap reward is never set for story steps.
            P.story = new MissionState
            {
                title = d.title, type = (int)d.type, target = d.target, count = d.count, minLevel = d.minLevel,
                rewardCredits = d.credits, rewardFragments = d.fragments, rewardCores = d.cores
            };
            P.storyStarted = true;
            // Checks right away so a goal already met completes now. For example, if the step asks
            // for one beast and the player owns one, Complete runs before the first poll.
            CheckState(P.story);
        }

        private void Update()
        {
            // Does nothing before Init and while the title screen is showing.
            if (gm == null || gm.Profile == null || gm.InTitle) return;
            // When piloting a deployed beast, the talk radius is that beast's Radius plus 7.
            // Otherwise it is a fixed 3.5 units, so a beast of radius 3 can talk from 10 units
            // away.
            Vector3 pos = gm.PlayerPosition;
            // Pilotando, la bestia es grande: el radio para hablar crece con ella
            float range = gm.Piloting && gm.Deployed != null ? gm.Deployed.Radius + 7f : 3.5f;

            // Resets to None first, so the value falls back as soon as the player walks out of
            // range.
            Near = Talker.None;
            if (FlatDist(pos, CommanderPos) < range) Near = Talker.Commander;
            else if (FlatDist(pos, BoardPos) < range) Near = Talker.Board;

            pollT -= Time.deltaTime;
            if (pollT <= 0f)
            {
                pollT = 0.5f;
                // Only states that measure a total are polled here. Kill and tame types leave
                // CheckState without changes and advance through OnKill and OnTame instead.
                if (P.storyStarted && !StoryFinished && !P.story.complete) CheckState(P.story);
                if (P.bountyActive && !P.bounty.complete) CheckState(P.bounty);
            }

            AnimateMarkers();
        }

        /// <summary>
        /// Distance on the ground plane only, so terrain height differences never keep the player
        /// out of range.
        /// </summary>
        private static float FlatDist(Vector3 a, Vector3 b) { a.y = 0f; b.y = 0f; return Vector3.Distance(a, b); }

        // ------------------------------------------------------------------
        //  Progreso
        // ------------------------------------------------------------------

        private void CheckState(MissionState m)
        {
            // -1 marks a type this method does not measure, such as the kill and tame kinds. The
            // method then returns before touching progress.
            int val = -1;
            switch (m.Type)
            {
                // Uses the size of the owned beast list as the count.
                case MissionType.BuyBeast: val = P.beasts.Count; break;
                case MissionType.EquipPart:
                    // un arma que no es la de serie, una pieza montada o una armadura que no es la estándar
                    val = 0;
                    // Yields 1 as soon as any beast differs from the default loadout in weapon,
                    // engine, plate, generator or armor.
                    foreach (BeastData b in P.beasts)
                        if (b.weaponId != "w_pulse_1" || !string.IsNullOrEmpty(b.engineId) ||
                            !string.IsNullOrEmpty(b.plateId) || !string.IsNullOrEmpty(b.generatorId) ||
                            b.armorId != "std") val = 1;
                    break;
                case MissionType.ReachPlace:
                    // The target is a ruin index stored as text. A bad or out-of-range index
                    // counts as not reached.
                    int idx = ParseIndex(m.target);
                    val = idx >= 0 && idx < gm.World.ruins.Count && FlatDist(gm.PlayerPosition, gm.World.ruins[idx]) < 35f ? 1 : 0;
                    break;
                case MissionType.ReachSync:
                    val = 0;
                    // Takes the highest sync across all beasts, rounded down, so 79.9 counts as
                    // 79.
                    foreach (BeastData b in P.beasts) val = Mathf.Max(val, Mathf.FloorToInt(b.sync));
                    break;
                case MissionType.Purify:
                    val = 0;
                    // Highest purity across all beasts. The goal is met by one beast, not a total.
                    foreach (BeastData b in P.beasts) val = Mathf.Max(val, b.purity);
                    break;
                case MissionType.Evolve:
                    val = 0;
                    foreach (BeastData b in P.beasts) if (b.evolved) val = 1;
                    break;
                case MissionType.VisitBiome:
                    float t;
                    // Requires both that the biome under the player has the target index and that
                    // the out weight t is above 0.55. Reaching only the edge of the biome does not
                    // count.
                    val = (int)WorldGenerator.BiomeAt(gm.PlayerPosition, out t) == ParseIndex(m.target) && t > 0.55f ? 1 : 0;
                    break;
                case MissionType.GatherMat:
                    // Stock of the material at that index, so the goal is met by holding enough at
                    // the moment of the check.
                    val = BiomeMats.Get(P, ParseIndex(m.target));
                    break;
                case MissionType.TameSpecies:
                    val = 0;
                    // Only a tamed beast of exactly that species counts.
                    foreach (BeastData b in P.beasts) if (b.speciesId == m.target && b.tamed) val = 1;
                    break;
                case MissionType.Infuse:
                    val = 0;
                    // Any forged weapon with an infusion above zero meets the goal.
                    foreach (ForgedWeapon f in P.forged) if (f.infusion > 0) val = 1;
                    break;
                case MissionType.BeatRival: val = P.rivalWins; break;
                case MissionType.KillTitan: val = P.titansKilled; break;
                case MissionType.BestiaryLevels: val = Bestiary.TotalLevels(P); break;
                case MissionType.ClearDungeons: val = P.dungeonClears; break;
                // With ranks 2, 0 and 1, target "all" yields 0 and any other target yields 2. The
                // starting value 99 is always replaced by the first faction.
                case MissionType.CampRep:
                    // "all": el rango MÁS BAJO de las tres facciones; si no, el más alto
                    int rmax = 0, rmin = 99;
                    for (int i = 0; i < 3; i++)
                    {
                        int lv = CampSystem.RepLevel(CampSystem.State(P, i));
                        rmax = Mathf.Max(rmax, lv); rmin = Mathf.Min(rmin, lv);
                    }
                    val = m.target == "all" ? rmin : rmax;
                    break;
                // Counts 0 when the legendary list is missing.
                case MissionType.TameLegendary: val = P.legendaries?.Count ?? 0; break;
                // Uses full 3D distance, unlike the flat checks elsewhere. The crater counts as
                // reached within 60 units.
                case MissionType.ReachCrater: val = Vector3.Distance(gm.PlayerPosition, gm.World.crater) < 60f ? 1 : 0; break;
                case MissionType.DefeatVillain: val = P.villainDefeated ? 1 : 0; break;
                case MissionType.HuntKills: val = P.huntKills; break;
                case MissionType.HuntAlphas: val = P.huntAlphas; break;
                case MissionType.KillWorldBoss: val = P.worldBosses; break;
                case MissionType.TameAnyOf:
                    val = 0;
                    // Wrapping both the list and the id in commas matches whole ids only. Target
                    // "a,b" becomes ",a,b," and matches ",b," but not the id "ab".
                    foreach (BeastData b in P.beasts)
                        if (b.tamed && ("," + m.target + ",").Contains("," + b.speciesId + ",")) val = 1;
                    break;
                case MissionType.DungeonTier:
                    val = 0;
                    // Highest value DungeonSystem.Unlocked reports across all dungeons, compared
                    // against count.
                    for (int i = 0; i < DungeonSystem.Count; i++) val = Mathf.Max(val, DungeonSystem.Unlocked(P, i));
                    break;
            }
            // Progress is clamped so the HUD never shows more than the goal. For example, 7 kills
            // of 5 show 5/5. Complete runs whenever the measure reaches the goal.
            if (val < 0) return;
            m.progress = Mathf.Min(val, m.count);
            if (val >= m.count) Complete(m);
        }

        /// <summary>Herramienta de depuración (Ajustes): completa de un golpe el paso activo para
        /// probar la entrega sin recorrer el mapa.</summary>
        public void DebugCompleteStory()
        {
            // Ignored when no step is active or it is already complete. Complete would guard the
            // second case anyway, but this also keeps progress unchanged.
            if (!P.storyStarted || StoryFinished || P.story.complete) return;
            P.story.progress = P.story.count;
            Complete(P.story);
        }

        /// <summary>Lo debe llamar GameManager cuando muere bestia salvaje (cuenta para misiones).</summary>
        public void OnKill(BeastController wild)
        {
            // Story and bounty count separately, so one kill can advance both.
            if (P.storyStarted && !StoryFinished && !P.story.complete) CountKill(P.story, wild);
            if (P.bountyActive && !P.bounty.complete) CountKill(P.bounty, wild);
        }

        public void OnTame()
        {
            // Builds a two-slot array where an inactive slot is null. The loop then treats story
            // and bounty the same way.
            foreach (MissionState m in new[] { P.storyStarted && !StoryFinished ? P.story : null, P.bountyActive ? P.bounty : null })
            {
                if (m == null || m.complete || m.Type != MissionType.Tame) continue;
                // Adds one per tame, clamped to the goal, and completes when the goal is reached.
                m.progress = Mathf.Min(m.count, m.progress + 1);
                if (m.progress >= m.count) Complete(m);
            }
        }

        private void CountKill(MissionState m, BeastController wild)
        {
            // Only the four kill types count. A kill that does not match leaves progress
            // untouched, with no message.
            bool ok = false;
            switch (m.Type)
            {
                case MissionType.KillAny: ok = true; break;
                case MissionType.KillSpecies: ok = wild.data.speciesId == m.target; break;
                case MissionType.KillMinLevel: ok = wild.data.level >= m.minLevel; break;
                // A guardian counts only if its guardianIndex is non-negative and equals the
                // parsed ruin index. A target that fails to parse never matches.
                case MissionType.KillGuardian: ok = wild.guardianIndex >= 0 && wild.guardianIndex == ParseIndex(m.target); break;
            }
            if (!ok) return;
            // On reaching the goal, Complete runs instead of the progress toast, so the last kill
            // shows only the completion message.
            m.progress = Mathf.Min(m.count, m.progress + 1);
            if (m.progress >= m.count) Complete(m);
            else gm.Toast(m.title + ": " + m.progress + "/" + m.count, 4f);
        }

        private void Complete(MissionState m)
        {
            // Guards against a second payout when the polled check and the event paths both reach
            // the goal.
            if (m.complete) return;
            m.complete = true;
            if (!gm.InTitle) Sfx.Play2D(Sfx.Mission, 1f);
            // A story step is only marked done here. Payment waits for TurnInStory at the
            // commander.
            if (m == P.story)
            {
                if (!gm.InTitle) gm.Say(L.T("¡Misión cumplida: ") + m.title + L.T("! Vuelvo con la ") + Story.GiverName + L.T(" por mi recompensa."), 7f, true);
            }
            else
            {
                // Bounties pay at once and free the slot, which shows the board marker again and
                // lets the player accept another offer.
                GiveReward(m);
                P.bountyActive = false;
                P.bountiesDone++;
                Ranks.Add(gm, Ranks.Activity.Board, 3);
                gm.Say(L.T("¡Encargo cumplido: ") + m.title + "! " + RewardText(m), 6f, true);
            }
            // Saves after either branch, so the completion survives a restart.
            gm.Save();
        }

        private void GiveReward(MissionState m)
        {
            P.credits += m.rewardCredits;
            P.fragments += m.rewardFragments;
            P.ancientCores += m.rewardCores;
            P.scrap += m.rewardScrap;
            // Commander XP is 100 plus a tenth of the credits, so a 500-credit reward gives 150
            // XP.
            Commander.AddXp(gm, 100f + m.rewardCredits * 0.1f);
        }

        public static string RewardText(MissionState m)
        {
            // Credits always appear, even at zero. The other rewards are listed only when
            // positive.
            string t = "+" + m.rewardCredits + L.T(" créditos");
            if (m.rewardFragments > 0) t += ", +" + m.rewardFragments + L.T(" fragmentos");
            if (m.rewardScrap > 0) t += ", +" + m.rewardScrap + L.T(" chatarra");
            if (m.rewardCores > 0) t += ", +" + m.rewardCores + L.T(" Núcleo Antiguo");
            return t;
        }

        /// <summary>Entrega la misión principal: diálogo de continuación y avance de capítulo.</summary>
        public string TurnInStory()
        {
            // Returns null when there is nothing to turn in, so callers can tell that apart from a
            // message.
            if (StoryFinished || !P.story.complete) return null;
            // Read before storyStep advances, so the closing text comes from the step just
            // finished.
            StoryDef done = CurrentStory;
            GiveReward(P.story);
            Ranks.Add(gm, Ranks.Activity.Story, 15);
            // Built before the reward state is replaced, because StartStoryStep overwrites P.story
            // just below.
            string msg = done.done + "\n\n" + UIKit.Col(L.T("Recompensa: ") + RewardText(P.story), UIKit.Accent);

            P.storyStep++;
            // Must be cleared before StartStoryStep, which sets it again for the new step.
            P.storyStarted = false;
            if (!StoryFinished)
            {
                StartStoryStep();
                msg += "\n\n" + UIKit.Col(L.T("Nueva misión: ") + CurrentStory.title, UIKit.Cyan) + "\n" + CurrentStory.intro;
            }
            else if (P.storyStep < Story.Steps.Count)    // quedan actos por jugar, actualizaciones futuras
            {
                // The act still to come follows from which act boundary the current step has
                // passed. For example, a step past Act2End but before Act3End yields 3, and the
                // message ends Act 2.
                int acto = P.storyStep >= Story.Act3End ? 4 : (P.storyStep >= Story.Act2End ? 3 : 2);
                // The demo build gets a closing pitch instead of the act message. Its last
                // sentence depends on whether the game is running as a WebGL player.
                if (Content.IsDemo)
                    msg += "\n\n" + UIKit.Col(L.T("¡Terminaste la demo! La historia sigue en la versión completa de MecaBestias: Actos 2, 3 y 4, ") +
                        L.T("titanes, rivales, mazmorras, bestias legendarias, la Torre, el Leviatán y los Heraldos. ") +
                        L.T("Mientras tanto, los encargos, las zonas de caza y la Arena siguen disponibles en la demo. ") +
                        Content.FullVersionPitch + " " + Content.FullVersionWhere +
                        (Application.platform == RuntimePlatform.WebGLPlayer ? L.T("Tu partida pasa a la de PC con el código de partida (Opciones).") : L.T("En la misma PC tu partida sigue sola.")), UIKit.Cyan);
                else
                    msg += "\n\n" + UIKit.Col(L.T("Fin del Acto ") + (acto - 1) + L.T(". El Acto ") + acto + L.T(" llega en una próxima actualización. Mientras tanto, los encargos y el resto del mundo siguen disponibles."), UIKit.Cyan);
            }
            else
                msg += "\n\n" + UIKit.Col(L.T("Has completado los cuatro actos de la historia. ¡Gracias por jugar! Los encargos, contratos, mazmorras y titanes siguen disponibles."), UIKit.Cyan);

            Sfx.Play2D(Sfx.Coin, 1f);
            // Saves once, after both the payment and the next step are in place.
            gm.Save();
            return msg;
        }

        // ------------------------------------------------------------------
        //  Encargos del tablón
        // ------------------------------------------------------------------

        /// <summary>Genera 3 encargos nuevos escalados al jugador. Se regeneran al visitar el tablón.</summary>
        public void GenerateOffers()
        {
            // Replaces the whole list, so old offers vanish each time the board is opened.
            Offers.Clear();
            // Every reward and level below scales from this threat level.
            int lvl = gm.ThreatLevel;

            // The set keeps kinds distinct, so there are always three different kinds drawn from
            // 0–4. Kind 3 has no case of its own and falls into the ruin-scouting default of
            // MakeBounty.
            var kinds = new HashSet<int>();
            while (kinds.Count < 3 && kinds.Count < 5) kinds.Add(UnityEngine.Random.Range(0, 5));
            foreach (int kind in kinds) Offers.Add(MakeBounty(kind, lvl));

            // encargo de Alto rango: objetivo mayor, una vez al día
            if (Ranks.Rank(P) >= 4 && P.highRankDay != Commander.TodayKey())
            {
                // The high-rank offer needs rank 4 and not having taken one today. It is built
                // from kind 1 with one more kill, a minimum level two higher (capped at 30),
                // double credits and scrap, and one more fragment. highRankDay is only written on
                // accept, so the offer keeps coming back until one is taken.
                MissionState hr = MakeBounty(1, lvl);
                hr.highRank = true;
                hr.title = L.T("Alto rango: ") + hr.title;
                hr.count += 1;
                hr.minLevel = Mathf.Min(hr.minLevel + 2, 30);
                hr.rewardCredits *= 2;
                hr.rewardScrap *= 2;
                hr.rewardFragments += 1;
                Offers.Add(hr);
            }
        }

        private MissionState MakeBounty(int kind, int lvl)
        {
            var m = new MissionState();
            // Minimum level sits two below the threat level but never under 1. At threat 1 it is
            // 1, so a kind 1 bounty asks for level 3 or higher.
            int minNvl = Mathf.Max(1, lvl - 2);
            switch (kind)
            {
                case 0:
                    m.type = (int)MissionType.KillAny;
                    m.count = UnityEngine.Random.Range(4, 7);
                    m.title = L.T("Limpieza de caminos");
                    // Credits scale with both count and level. For example, 5 kills at threat 3
                    // give 5 × (50 + 60) = 550 before Econ.Cr adjusts it.
                    m.rewardCredits = m.count * (50 + 20 * lvl);
                    break;
                case 1:
                    m.type = (int)MissionType.KillMinLevel;
                    m.count = UnityEngine.Random.Range(3, 5);
                    m.minLevel = minNvl + 2;
                    m.title = L.T("Presas fuertes");
                    // Pays more per kill as the required level rises. For example, 3 kills of
                    // level 5 or higher give 3 × (80 + 175) = 765 before adjustment.
                    m.rewardCredits = m.count * (80 + 35 * m.minLevel);
                    m.rewardFragments = 1;
                    break;
                case 2:
                    // especie al alcance del nivel del jugador
                    var vistas = new List<string>();
                    foreach (string e in Story.SpeciesMinLevel)
                    {
                        // Each entry is read as "id:level". A species qualifies when its minimum
                        // level is at most three above the threat level.
                        var sp = e.Split(':');
                        if (int.Parse(sp[1]) <= lvl + 3) vistas.Add(sp[0]);
                    }
                    m.type = (int)MissionType.KillSpecies;
                    m.target = vistas[UnityEngine.Random.Range(0, vistas.Count)];
                    m.count = UnityEngine.Random.Range(2, 4);
                    m.title = L.T("Cacería: ") + Catalog.GetSpecies(m.target).name;
                    m.rewardCredits = m.count * (90 + 30 * lvl);
                    m.rewardFragments = 1;
                    break;
                case 4:
                    // doma una bestia salvaje
                    m.type = (int)MissionType.Tame;
                    m.count = 1;
                    m.title = L.T("Domador");
                    m.rewardCredits = 250 + 50 * lvl;
                    m.rewardFragments = 2;
                    break;
                default:
                    // Picks any ruin at random. The index is stored as text in target, which is
                    // what CheckState, Describe and the waypoint code parse back.
                    int ridx = UnityEngine.Random.Range(0, gm.World.ruins.Count);
                    m.type = (int)MissionType.ReachPlace;
                    m.target = ridx.ToString();
                    m.count = 1;
                    m.title = L.T("Reconocimiento: ") + gm.World.ruinNames[ridx];
                    m.rewardCredits = 200 + 40 * lvl;
                    m.rewardFragments = 2;
                    break;
            }
            // Scrap is count × (3 + lvl/2) with integer division, at least 5, plus 15 for ruin
            // scouting. For example, 5 kills at threat 4 give 25, and scouting at threat 4 gives 5
            // + 15 = 20.
            m.rewardScrap = Mathf.Max(5, m.count * (3 + lvl / 2)) + (m.Type == MissionType.ReachPlace ? 15 : 0);   // encargo largo: más recompensa
            m.rewardCredits = Econ.Cr(m.rewardCredits);
            m.rewardScrap = Econ.Sc(m.rewardScrap);
            // Scales fragments to two fifths with integer division, but any bounty that had
            // fragments keeps at least one. Both 1 and 2 become 1, and 0 stays 0.
            m.rewardFragments = Mathf.Max(m.rewardFragments > 0 ? 1 : 0, m.rewardFragments * 2 / 5);
            return m;
        }

        public void AcceptBounty(MissionState m)
        {
            // The accepted offer becomes the active bounty and replaces any old state.
            P.bounty = m;
            P.bountyActive = true;
            // Marks today as used, so GenerateOffers skips the high-rank offer until the day key
            // changes.
            if (m.highRank) P.highRankDay = Commander.TodayKey();
            Offers.Clear();
            gm.Toast(L.T("Encargo aceptado: ") + m.title, 4f);
            Sfx.Play2D(Sfx.Click, 1f);
            // Checks at once so a goal already met, such as standing at the target ruin, completes
            // on accept.
            CheckState(P.bounty);
            gm.Save();
        }

        public void AbandonBounty()
        {
            // Only clears the flag. P.bounty keeps the old state, which nothing reads while the
            // flag is off.
            P.bountyActive = false;
            gm.Toast(L.T("Encargo abandonado."), 4f);
            gm.Save();
        }

        /// <summary>Texto de un encargo para el tablón y el HUD.</summary>
        public string Describe(MissionState m)
        {
            // Unknown types fall back to the mission title.
            switch (m.Type)
            {
                case MissionType.BuyBeast: return L.T("Compra una mecabestia en el hangar");
                case MissionType.KillAny: return L.T("Derriba bestias salvajes");
                case MissionType.KillSpecies: return L.T("Derriba ") + Catalog.GetSpecies(m.target).name + L.T(" salvajes");
                case MissionType.KillMinLevel: return L.T("Derriba bestias de nivel ") + m.minLevel + L.T(" o más");
                case MissionType.KillGuardian: return L.T("Derrota al guardián de ") + RuinName(m.target);
                case MissionType.EquipPart: return L.T("Equipa una pieza o armadura nueva");
                case MissionType.ReachPlace: return L.T("Llega a ") + RuinName(m.target);
                case MissionType.ReachSync: return L.T("Llega a ") + m.count + L.T("% de sincronía");
                case MissionType.Purify: return L.T("Purifica un núcleo a pureza ") + m.count;
                case MissionType.Evolve: return L.T("Haz evolucionar a una bestia");
                case MissionType.Tame: return L.T("Doma una bestia salvaje (debilítala y mantén T)");
                // The index is clamped to 0–3 so a bad target still shows a name.
                case MissionType.VisitBiome: return L.T("Llega al corazón de: ") + WorldGenerator.BiomeNames[Mathf.Clamp(ParseIndex(m.target), 0, 3)];
                // Material names are clamped to 0–2, because materials have one fewer entry than
                // biome names.
                case MissionType.GatherMat: return L.T("Junta ") + BiomeMats.Names[Mathf.Clamp(ParseIndex(m.target), 0, 2)] + L.T(" (vetas y bestias del bioma)");
                case MissionType.TameSpecies: return L.T("Doma un ") + Catalog.GetSpecies(m.target).name;
                case MissionType.Infuse: return L.T("Infunde una pieza en la Forja");
                case MissionType.BeatRival: return L.T("Vence pilotos rivales");
                case MissionType.KillTitan: return L.T("Derriba titanes");
                case MissionType.BestiaryLevels: return L.T("Completa hitos del bestiario");
                case MissionType.ClearDungeons: return L.T("Completa mazmorras (portal morado junto a cada ruina)");
                // The text mirrors CheckState, where target "all" needs every faction and any
                // other value needs only one.
                case MissionType.CampRep: return m.target == "all" ? L.T("Rango Conocido con las 3 facciones") : L.T("Rango Conocido con alguna facción");
                case MissionType.TameLegendary: return L.T("Doma una bestia legendaria");
                case MissionType.ReachCrater: return L.T("Llega al Cráter del Núcleo");
                case MissionType.DefeatVillain: return L.T("Derrota a Varkos y a Némesis en el cráter");
                case MissionType.HuntKills: return L.T("Derriba bestias dentro de zonas de caza (estandartes del mapa)");
                case MissionType.HuntAlphas: return L.T("Derrota Alfas de zona de caza");
                case MissionType.TameAnyOf: return L.T("Doma un Espejismo, un Brasero o un Témpano");
                // A count of 3 or more is described as the harder tier.
                case MissionType.DungeonTier: return L.T("Supera una mazmorra en ") + (m.count >= 3 ? L.T("Pesadilla") : L.T("Difícil"));
                case MissionType.KillWorldBoss: return L.T("Derrota Heraldos (jefes de mundo, cada hora en punto)");
                default: return m.title;
            }
        }

        public string ProgressText(MissionState m)
        {
            // Completed missions show only the completion text, whatever their type.
            if (m.complete) return L.T("¡Completada!");
            switch (m.Type)
            {
                // Counter types show "progress / count". ProgressText tells how much is left.
                case MissionType.BuyBeast:
                case MissionType.KillAny:
                case MissionType.KillSpecies:
                case MissionType.KillMinLevel:
                case MissionType.Tame:
                case MissionType.GatherMat:
                case MissionType.BeatRival:
                case MissionType.KillTitan:
                case MissionType.BestiaryLevels:
                case MissionType.ClearDungeons:
                case MissionType.HuntKills:
                case MissionType.HuntAlphas:
                case MissionType.KillWorldBoss:
                    return m.progress + " / " + m.count;
                // Sync reads as percentages, such as "40% / 60%".
                case MissionType.ReachSync: return m.progress + "% / " + m.count + "%";
                case MissionType.Purify: return m.progress + " / " + m.count;
                // Reached-or-not goals show no counter.
                default: return "";
            }
        }

        private string RuinName(string idx)
        {
            int i = ParseIndex(idx);
            // Falls back to a generic name when the stored index does not parse or is out of
            // range.
            return i >= 0 && i < gm.World.ruinNames.Count ? gm.World.ruinNames[i] : L.T("las ruinas");
        }

        /// <summary>
        /// Returns -1 for text that is not a whole number. Every caller tests that value or clamps
        /// it.
        /// </summary>
        private static int ParseIndex(string s) { return int.TryParse(s, out int v) ? v : -1; }

        // ------------------------------------------------------------------
        //  Waypoint: hacia donde apunta el HUD
        // ------------------------------------------------------------------

        public static string TerminalLabel => L.T("Terminal del hangar");

        /// <summary>El destino actual es la bestia que está atacando a la del jugador.</summary>
        public bool GoalIsAttacker { get; private set; }

        /// <summary>Marcador de waypoint y hacia dónde apunta el HUD.</summary>
        public bool TryGetWaypoint(out Vector3 pos, out string label)
        {
            // Clears the outputs and the attacker flag first, so a false return leaves nothing
            // stale behind.
            pos = Vector3.zero; label = null;
            GoalIsAttacker = false;
            // Highest priority: the active beast is destroyed, not deployed, and the player is in
            // the open world. The arrow then points to the hangar terminal for repairs, ahead of
            // any mission.
            BeastData active = P.ActiveBeast;
            if (gm.Deployed == null && active != null && active.hpFraction <= 0.001f && !gm.InArena && !gm.InDungeon && !gm.InTower && !gm.InSky && !gm.InRegion)
            {
                pos = gm.World.terminalPos;
                label = TerminalLabel + L.T(" · repara a ") + active.DisplayName;
                return true;
            }
            if (P.storyStarted && !StoryFinished)
            {
                MissionState m = P.story;
                // A finished step sends the player back to the commander before any other story
                // target.
                if (m.complete) { pos = CommanderPos; label = Story.GiverName; return true; }
                GoalIsAttacker = false;

                // Novato: si una bestia ataca a la tuya, la flecha va a ESA bestia.
                if (m.Type == MissionType.KillAny && gm.Novice && gm.Piloting && GameHUD.HurtActive)
                {
                    // The attacker also becomes the novice target, with its gate reset, when it
                    // passes NoviceOk. Once the attacker stops being flagged, the novice route
                    // goes on to it.
                    BeastController atk = GameHUD.HurtBy;
                    if (atk != noviceTarget && NoviceOk(atk)) { noviceTarget = atk; noviceGate = -1; noviceTargetT = Time.time; }
                    pos = atk.transform.position; GoalIsAttacker = true;
                    label = L.T("Te ataca: ") + (atk.species != null ? atk.species.name : L.T("Bestia salvaje")) + " " + L.T("Nv ") + atk.data.level;
                    return true;
                }
                // NoviceTarget always returns true, so for a novice with a KillAny step the later
                // story rules are never reached.
                if (m.Type == MissionType.KillAny && gm.Novice && NoviceTarget(out pos, out label)) return true;
                if (m.Type == MissionType.ReachPlace || m.Type == MissionType.KillGuardian)
                {
                    // Ruin goals point at the ruin. A bad index falls through to the later rules.
                    int ridx = ParseIndex(m.target);
                    if (ridx >= 0 && ridx < gm.World.ruins.Count) { pos = gm.World.ruins[ridx]; label = L.T("Objetivo"); return true; }
                }
                if (m.Type == MissionType.BuyBeast || m.Type == MissionType.EquipPart || m.Type == MissionType.Purify ||
                    m.Type == MissionType.Evolve || m.Type == MissionType.Infuse || m.Type == MissionType.BestiaryLevels)
                { pos = gm.World.terminalPos; label = TerminalLabel; return true; }
                if (m.Type == MissionType.ReachCrater || m.Type == MissionType.DefeatVillain) { pos = gm.World.crater; label = L.T("Cráter del Núcleo"); return true; }
                if (m.Type == MissionType.KillWorldBoss && WorldBossSystem.Instance != null && WorldBossSystem.Instance.TryGetMarker(out pos))
                { label = L.T("Heraldo"); return true; }
                if (m.Type == MissionType.HuntKills || m.Type == MissionType.HuntAlphas)
                {
                    if (HuntZones.Instance != null && HuntZones.Instance.Zones.Count > 0)
                    {
                        // Same scoring as BestZone, but against the active beast's level only. For
                        // level 5, a 1–3 zone scores 2 and an 8–10 zone scores 6, so the lower
                        // zone wins.
                        int lv = active != null ? active.level : 1;
                        HuntZones.Zone zone = null;
                        int gap = 999;
                        foreach (HuntZones.Zone z in HuntZones.Instance.Zones)
                        {
                            int g = lv < z.min ? (z.min - lv) * 2 : (lv > z.max ? lv - z.max : 0);
                            if (g < gap) { gap = g; zone = z; }
                        }
                        if (zone != null) { pos = zone.center; label = zone.name; return true; }
                    }
                }
                if (m.Type == MissionType.CampRep)
                {
                    // Picks the nearest camp whose faction rank is still below 1. If every faction
                    // is already known, the rule finds nothing and falls through.
                    float best = float.MaxValue; int at = -1;
                    for (int i = 0; i < gm.World.camps.Count; i++)
                    {
                        if (CampSystem.RepLevel(CampSystem.State(P, i)) >= 1) continue;   // ya conocido con ella
                        float dd = Vector3.Distance(gm.PlayerPosition, gm.World.camps[i]);
                        if (dd < best) { best = dd; at = i; }
                    }
                    if (at >= 0) { pos = gm.World.camps[at]; label = CampSystem.Factions[at]; return true; }
                }
                // Turns each goal into a 1-based biome number. Material index m maps to biome m +
                // 1, and label positions are stored from biome 1 on, hence the -1 lookup.
                int bio = -1;
                if (m.Type == MissionType.VisitBiome) bio = ParseIndex(m.target);
                else if (m.Type == MissionType.GatherMat) bio = ParseIndex(m.target) + 1;
                else if (m.Type == MissionType.TameSpecies) bio = Catalog.GetSpecies(m.target).biome;
                if (bio >= 1 && bio - 1 < gm.World.biomeLabelPos.Count)
                { pos = gm.World.biomeLabelPos[bio - 1]; pos.y = gm.GroundHeight(pos); label = WorldGenerator.BiomeNames[bio]; return true; }
                // Leftover types share the bounty rules. If none applies, the bounty gets its
                // chance next.
                if (CommonWaypoint(m, out pos, out label)) return true;
            }
            if (P.bountyActive && P.bounty != null)
            {
                // A ruin bounty points at the ruin. Other bounty types use the shared rules, with
                // the label prefixed.
                if (P.bounty.Type == MissionType.ReachPlace) { int ridx = ParseIndex(P.bounty.target); if (ridx >= 0 && ridx < gm.World.ruins.Count) { pos = gm.World.ruins[ridx]; label = L.T("Encargo"); return true; } }
                else if (CommonWaypoint(P.bounty, out pos, out label)) { label = L.T("Encargo: ") + label; return true; }
            }
            return false;
        }

        /// <summary>Destino de una misión sin una ruina concreta (encargos y contratos).</summary>
        private bool CommonWaypoint(MissionState m, out Vector3 pos, out string label)
        {
            // Returns false for types with no place to visit, so the caller can try something
            // else.
            pos = Vector3.zero; label = null;
            switch (m.Type)
            {
                case MissionType.KillAny:
                case MissionType.KillMinLevel:
                case MissionType.ReachSync:
                case MissionType.Tame:
                case MissionType.HuntKills:
                case MissionType.HuntAlphas:
                    // Uses the hunt zone best suited to the player's level, raised to the
                    // mission's minimum level when that is higher.
                    return BestZone(-1, Mathf.Max(m.minLevel, 0), out pos, out label);
                case MissionType.KillSpecies:
                case MissionType.TameSpecies:
                    return SpeciesWaypoint(m.target, out pos, out label);
                case MissionType.TameAnyOf:
                    // Tries each listed species in order and uses the first that yields a place.
                    foreach (string id in (m.target ?? "").Split(','))
                        if (SpeciesWaypoint(id.Trim(), out pos, out label)) return true;
                    return false;
                case MissionType.BeatRival:
                    if (gm.Rivals != null && gm.Rivals.TryGetMarker(out pos, out label)) return true;
                    // Falls back to the best zone with a hint when no rival marker is up.
                    return BestZone(-1, 0, out pos, out label, L.T(" (los rivales rondan aquí)"));
                case MissionType.KillTitan:
                    // Uses the event marker only when its label is the titan one. Otherwise the
                    // player is sent to a zone to wait.
                    if (gm.Events != null && gm.Events.TryGetMarker(out pos, out label, out _) && label == L.T("TITÁN")) return true;
                    return BestZone(-1, 0, out pos, out label, L.T(" (espera a que aparezca un titán)"));
                case MissionType.TameLegendary:
                    if (gm.Legendaries != null && gm.Legendaries.TryGetMarker(out pos)) { label = L.T("Legendaria"); return true; }
                    return false;
                case MissionType.KillWorldBoss:
                    if (WorldBossSystem.Instance != null && WorldBossSystem.Instance.TryGetMarker(out pos)) { label = L.T("Heraldo"); return true; }
                    return false;
                case MissionType.ClearDungeons:
                case MissionType.DungeonTier:
                    return BestDungeon(out pos, out label);
            }
            return false;
        }

        // ------------------------------------------------------------------
        //  Sendero del novato: sacar al jugador del pueblo por una puerta
        // ------------------------------------------------------------------

        public BeastController NoviceTargetBeast => noviceTarget;

        // Puertas del pueblo
        private static readonly string[] GateNames = { "norte", "este", "sur", "oeste" };

        private static Vector3 GateDir(int gate)
        {
            // Gate 0 points to +z (north) and gate 1 to +x (east). Each next gate turns 90 degrees
            // clockwise seen from above.
            float ang = gate * 90f * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang));
        }

        // la puerta este queda más lejos del centro
        private static float GateExitR(int gate) => gate == 1 ? 97f : 68f;

        /// <summary>
        /// A ground-snapped point r units from the town centre along dir.
        /// </summary>
        private Vector3 TownPt(Vector3 dir, float r)
        {
            Vector3 p = gm.World.townCenter + dir * r;
            p.y = gm.GroundHeight(p);
            return p;
        }

        /// <summary>¿Pasa el tramo a-b (en planta) a menos de r del punto c?</summary>
        private static bool SegNear(Vector3 a, Vector3 b, Vector3 c, float r)
        {
            // Projects c onto segment ab, clamped to the ends, and compares the gap squared with r
            // squared. A near-zero-length segment is treated as its start point.
            var from = new Vector2(a.x, a.z);
            var to = new Vector2(b.x, b.z);
            var point = new Vector2(c.x, c.z);
            Vector2 seg = to - from;
            float t = seg.sqrMagnitude < 0.001f ? 0f : Mathf.Clamp01(Vector2.Dot(point - from, seg) / seg.sqrMagnitude);
            return (from + seg * t - point).sqrMagnitude < r * r;
        }

        /// <summary>Tramo libre: sin cruzar el pueblo, el campo, el rancho, zonas de caza, ruinas,
        /// campamentos ni agua.</summary>
        private bool NoviceClear(Vector3 from, Vector3 to)
        {
            // Rejects a leg that passes within set clearances: 58 of the town centre, 17 and 21 of
            // the two offsets from it, 105 of any hunt zone centre, 32 of a ruin and 40 of a camp.
            WorldInfo w = gm.World;
            Vector3 town = w.townCenter;
            if (SegNear(from, to, town, 58f)) return false;
            if (SegNear(from, to, town + new Vector3(WorldGenerator.CampoXZ.x, 0f, WorldGenerator.CampoXZ.y), 17f)) return false;
            if (SegNear(from, to, town + new Vector3(WorldGenerator.RanchXZ.x, 0f, WorldGenerator.RanchXZ.y), 21f)) return false;
            if (HuntZones.Instance != null)
                foreach (HuntZones.Zone z in HuntZones.Instance.Zones)
                    if (SegNear(from, to, z.center, 105f)) return false;
            foreach (Vector3 ruin in w.ruins)
                if (SegNear(from, to, ruin, 32f)) return false;
            foreach (Vector3 camp in w.camps)
                if (SegNear(from, to, camp, 40f)) return false;
            // Samples terrain about every 8 units, ends excluded. A 20-unit leg has 3 steps and
            // checks points at 1/3 and 2/3 for water.
            int steps = Mathf.CeilToInt(FlatDist(from, to) / 8f);
            for (int i = 1; i < steps; i++)
                if (gm.GroundHeight(Vector3.Lerp(from, to, (float)i / steps)) < w.waterLevel + 0.3f) return false;
            return true;
        }

        /// <summary>
        /// Only the hunt-zone test of NoviceClear. The inner leg of a gate crosses the town, so it
        /// cannot pass the full check.
        /// </summary>
        private static bool ZonesClear(Vector3 from, Vector3 to)
        {
            if (HuntZones.Instance != null)
                foreach (HuntZones.Zone z in HuntZones.Instance.Zones)
                    if (SegNear(from, to, z.center, 105f)) return false;
            return true;
        }

        /// <summary>Longitud del camino del novato hasta `to` y primer punto al que ir (una puerta
        /// si está dentro del pueblo). float.MaxValue si no hay camino limpio.</summary>
        private float NoviceRoute(Vector3 me, Vector3 to, out Vector3 first, out string via, out int gate, int onlyGate = -1)
        {
            // Defaults: go straight to the goal with no gate.
            first = to; via = null; gate = -1;
            Vector3 rel = me - gm.World.townCenter;
            rel.y = 0f;
            float dist = rel.magnitude;

            // ya en el pasillo de una puerta: seguir hasta su salida
            for (int g = 0; g < 4; g++)
            {
                Vector3 dir = GateDir(g);
                float along = Vector3.Dot(rel, dir);
                float side = Mathf.Abs(Vector3.Dot(rel, new Vector3(dir.z, 0f, -dir.x)));
                // The player is inside a gate's corridor when at least 48 out along its axis,
                // short of the exit by more than 5, and within 16 sideways. For the north gate
                // that is 48 to 63 along. The route is then forced through that exit, with 400
                // added if the leg from the exit is not clear.
                if (dist >= 48f && along >= 48f && along < GateExitR(g) - 5f && side < 16f)
                {
                    Vector3 exit = TownPt(dir, GateExitR(g));
                    first = exit;
                    via = L.T("Sal por la puerta " + GateNames[g]);
                    gate = g;
                    return FlatDist(me, exit) + FlatDist(exit, to) + (NoviceClear(exit, to) ? 0f : 400f);
                }
            }

            // Inside the 50-unit town circle every route goes through a gate, never straight. From
            // the edge of the circle out to the corridors, the direct test at the end applies.
            if (dist < 50f)
            {
                float best = float.MaxValue;
                // Pass 0 tries only the locked gate when there is one. Pass 1 runs only when a
                // lock exists and pass 0 found nothing, and then tries every gate. Without a lock,
                // pass 1 breaks at once.
                for (int pass = 0; pass < 2 && best == float.MaxValue; pass++)
                {
                    for (int g = 0; g < 4; g++)
                    {
                        if (g == 2) continue;   // la puerta sur no se usa
                        if (pass == 0 && onlyGate >= 0 && g != onlyGate) continue;
                        if (pass == 1 && onlyGate < 0) break;
                        Vector3 dir = GateDir(g);
                        Vector3 exit = TownPt(dir, GateExitR(g));
                        // A gate qualifies only if the leg from its exit is clear and the leg from
                        // 52 inside to the exit misses hunt zones.
                        if (!NoviceClear(exit, to)) continue;
                        Vector3 inner = TownPt(dir, 52f);
                        if (!ZonesClear(inner, exit)) continue;
                        float along = Vector3.Dot(rel, dir);
                        // A player more than 6 units off the gate axis and under 34 along it is
                        // first sent to a point 30 out on the axis. This lines the player up
                        // before the straight run to the exit.
                        Vector3 start = Mathf.Abs(Vector3.Dot(rel, new Vector3(dir.z, 0f, -dir.x))) > 6f && along < 34f ? TownPt(dir, 30f) : inner;
                        float len = FlatDist(me, start) + FlatDist(start, inner) + FlatDist(inner, exit) + FlatDist(exit, to);
                        if (len < best)
                        {
                            best = len;
                            first = start;
                            via = L.T("Puerta " + GateNames[g]);
                            gate = g;
                        }
                    }
                }
                // Stays float.MaxValue when no gate qualifies. NoviceTarget then handles that
                // case.
                return best;
            }

            // Outside town and outside any corridor, the route is direct if the leg is clear and
            // has no route otherwise.
            return NoviceClear(me, to) ? FlatDist(me, to) : float.MaxValue;
        }

        /// <summary>Bestia apta para el novato: salvaje, de nivel 1, fuera de zonas de caza, lejos
        /// del pueblo pero no demasiado y en tierra firme.</summary>
        private bool NoviceOk(BeastController b)
        {
            // Only living, level-1 wild beasts that are not bosses qualify.
            if (b == null || !b.IsAlive || b.team != Team.Wild || b.data == null || b.data.level > 1 || b.IsBoss) return false;
            Vector3 p = b.transform.position;
            // The beast must be at least NoviceZoneGap clear of hunt zones, 63 to 310 units from
            // the town centre, and above the water line.
            if (HuntZones.InAnyZone(p, NoviceZoneGap)) return false;
            float d = FlatDist(p, gm.World.townCenter);
            if (d > 310f || d < 63f) return false;
            return gm.GroundHeight(p) >= gm.World.waterLevel + 0.3f;
        }

        private bool NoviceTarget(out Vector3 pos, out string label)
        {
            pos = Vector3.zero; label = null;
            Vector3 me = gm.PlayerPosition;

            // Keeps the current target while it still qualifies. If it lapses the search runs at
            // once, but with no target the search is throttled to once a second.
            bool valid = noviceTarget != null && NoviceOk(noviceTarget);
            if (!valid && (noviceTarget != null || Time.time - noviceTargetT > 1f))
            {
                noviceTargetT = Time.time;
                noviceTarget = null;
                noviceGate = -1;
                float bestRoute = float.MaxValue;
                BeastController nearest = null;
                float nearestDist = float.MaxValue;
                if (gm.Spawner != null)
                {
                    foreach (BeastController b in gm.Spawner.All())
                    {
                        if (!NoviceOk(b)) continue;
                        float route = NoviceRoute(me, b.transform.position, out _, out _, out _);
                        // Prefers the beast with the shortest clean route. Beasts without one stay
                        // at float.MaxValue and never win.
                        if (route < bestRoute) { bestRoute = route; noviceTarget = b; }
                        float d = FlatDist(me, b.transform.position);
                        if (d < nearestDist) { nearestDist = d; nearest = b; }
                    }
                }
                // If no beast has a clean route, the nearest qualifying beast is used.
                if (noviceTarget == null) noviceTarget = nearest;

                if (noviceTarget != null)
                    noviceGoalLabel = (noviceTarget.species != null ? noviceTarget.species.name : L.T("Bestia salvaje")) + L.T(" Nv 1");
                else
                {
                    // sin bestias a la vista: a campo abierto tras la mejor puerta
                    noviceGoalLabel = L.T("Bestias de nivel 1");
                    float best = float.MaxValue;
                    bool found = false;
                    for (int g = 0; g < 4; g++)
                    {
                        if (g == 2) continue;
                        // Looks at spots 60 past each gate exit, except the south gate. A spot is
                        // skipped when it is too close to a hunt zone, and the cheapest one to
                        // reach wins.
                        Vector3 spot = TownPt(GateDir(g), GateExitR(g) + 60f);
                        if (HuntZones.InAnyZone(spot, NoviceZoneGap)) continue;
                        float route = NoviceRoute(me, spot, out _, out _, out _);
                        if (route < best) { best = route; noviceGoal = spot; found = true; }
                    }
                    if (!found)
                    {
                        // With no usable gate spot, the goal goes 150 units out in the player's
                        // direction from the centre, or straight north when the player stands on
                        // the centre.
                        Vector3 away = me - gm.World.townCenter;
                        away.y = 0f;
                        if (away.sqrMagnitude < 1f) away = Vector3.forward;
                        noviceGoal = TownPt(away.normalized, 150f);
                    }
                }
                // A new goal makes the next route calculation run at once.
                noviceRouteT = -99f;
            }

            // Follows a moving target each call.
            if (noviceTarget != null) noviceGoal = noviceTarget.transform.position;

            if (Time.time - noviceRouteT > 0.25f)
            {
                noviceRouteT = Time.time;
                // Passes the locked gate, so the route keeps using it. The first gate picked for a
                // target is locked until the target changes.
                float route = NoviceRoute(me, noviceGoal, out noviceFirst, out noviceVia, out int gate, noviceGate);
                if (gate >= 0 && noviceGate < 0) noviceGate = gate;
                // Without a clean route, the arrow points straight at the goal unless the player
                // is in town.
                if (route == float.MaxValue)
                {
                    noviceFirst = noviceGoal;
                    noviceVia = null;
                    Vector3 rel = me - gm.World.townCenter;
                    rel.y = 0f;
                    if (rel.magnitude < 50f)
                    {
                        // dentro del pueblo sin camino limpio: la puerta que mira hacia el objetivo
                        Vector3 toGoal = noviceGoal - gm.World.townCenter;
                        toGoal.y = 0f;
                        // Picks the gate whose direction best matches the goal's direction from
                        // the centre, except the south gate. A locked gate overrides the pick, and
                        // the pick is locked when none is.
                        int pick = 0;
                        float bestDot = -2f;
                        for (int g = 0; g < 4; g++)
                        {
                            if (g == 2) continue;
                            float dot = Vector3.Dot(toGoal.normalized, GateDir(g));
                            if (dot > bestDot) { bestDot = dot; pick = g; }
                        }
                        if (noviceGate >= 0) pick = noviceGate;
                        else noviceGate = pick;
                        // Points at the inner gate point, 52 from the centre, so the player first
                        // heads out of town.
                        noviceFirst = TownPt(GateDir(pick), 52f);
                        noviceVia = L.T("Puerta " + GateNames[pick]);
                    }
                }
            }

            pos = noviceFirst;
            // Shows the gate hint followed by the goal label when a gate is involved.
            label = noviceVia != null ? noviceVia + L.T(" · luego ") + noviceGoalLabel : noviceGoalLabel;
            return true;
        }

        // ------------------------------------------------------------------
        //  Destinos por zona, especie y mazmorra
        // ------------------------------------------------------------------

        private int MyLevel()
        {
            // Level 1 stands in when there is no active beast.
            BeastData active = P.ActiveBeast;
            return active != null ? active.level : 1;
        }

        /// <summary>Zona de caza más adecuada al nivel (opcionalmente de un bioma).</summary>
        private bool BestZone(int biome, int minLevel, out Vector3 pos, out string label, string suffix = "")
        {
            // Returns false without hunt zones, so callers can fall back.
            pos = Vector3.zero; label = null;
            if (HuntZones.Instance == null || HuntZones.Instance.Zones.Count == 0) return false;
            // Levels are compared using the larger of the player's level and the required minimum.
            int lv = Mathf.Max(MyLevel(), minLevel);
            HuntZones.Zone best = null;
            int bestGap = 999;
            foreach (HuntZones.Zone z in HuntZones.Instance.Zones)
            {
                if (biome >= 0 && (int)z.biome != biome) continue;
                if (z.max < minLevel) continue;
                // Being below a zone scores double the gap, so under-levelled zones cost more.
                // Level 5 scores 6 against 8–12 and 2 against 1–3. Ties keep the earlier zone, and
                // zones whose top is below minLevel are skipped.
                int gap = lv < z.min ? (z.min - lv) * 2 : (lv > z.max ? lv - z.max : 0);
                if (gap < bestGap) { bestGap = gap; best = z; }
            }
            if (best == null) return false;
            pos = best.center;
            label = best.name + suffix;
            return true;
        }

        /// <summary>
        /// Night-only species get a zone from any biome, with a note. Otherwise the best zone in
        /// the species' biome is tried first, then the biome's label position, then any zone.
        /// </summary>
        private bool SpeciesWaypoint(string speciesId, out Vector3 pos, out string label)
        {
            pos = Vector3.zero; label = null;
            SpeciesDef sp = Catalog.GetSpecies(speciesId);
            if (sp == null) return false;
            if (sp.nightOnly) return BestZone(-1, sp.minLevel, out pos, out label, " (" + sp.name + L.T(": solo de noche)"));
            if (BestZone(sp.biome, sp.minLevel, out pos, out label, " (" + sp.name + ")")) return true;
            if (sp.biome >= 1 && sp.biome - 1 < gm.World.biomeLabelPos.Count)
            {
                pos = gm.World.biomeLabelPos[sp.biome - 1];
                pos.y = gm.GroundHeight(pos);
                label = WorldGenerator.BiomeNames[sp.biome] + " (" + sp.name + ")";
                return true;
            }
            return BestZone(-1, sp.minLevel, out pos, out label, " (" + sp.name + ")");
        }

        /// <summary>Portal de mazmorra más adecuado al nivel (penaliza las de nivel superior).</summary>
        private bool BestDungeon(out Vector3 pos, out string label)
        {
            // Returns false without a dungeon system or when no portal position is available.
            pos = Vector3.zero; label = null;
            if (gm.Dungeon == null) return false;
            int lv = MyLevel();
            int best = -1;
            int bestScore = 999;
            for (int i = 0; i < DungeonSystem.Count; i++)
            {
                if (!gm.Dungeon.PortalPos(i, out Vector3 portal)) continue;
                int rec = DungeonSystem.RecLevel[i];
                // Score is the level gap plus 4 when the dungeon is above the player. At level 5,
                // a dungeon for 7 scores 6 and one for 2 scores 3, so the easier one wins.
                int score = Mathf.Abs(rec - lv) + (rec > lv ? 4 : 0);
                if (score < bestScore) { bestScore = score; best = i; pos = portal; }
            }
            if (best < 0) return false;
            label = DungeonSystem.Names[best];
            return true;
        }

        // ------------------------------------------------------------------
        //  NPC y tablón
        // ------------------------------------------------------------------

        public bool CommanderHasNews => P.storyStarted && !StoryFinished && P.story.complete;

        /// <summary>
        /// Builds the commander at CommanderPos, facing the pad, with a box collider around the
        /// torso.
        /// </summary>
        private void BuildCommander()
        {
            Transform root = new GameObject("NPC_ComandanteVega").transform;
            root.position = CommanderPos;
            root.rotation = FaceFlat(CommanderPos, gm.World.padPos);
            Material coat = Mats.Solid(new Color(0.55f, 0.12f, 0.12f), 0.2f, 0.4f);
            Material dark = Mats.Solid(new Color(0.15f, 0.15f, 0.17f), 0.3f, 0.4f);
            Material gold = Mats.Solid(new Color(0.95f, 0.75f, 0.25f), 0.7f, 0.6f);
            Material skin = Mats.Solid(new Color(0.72f, 0.52f, 0.38f), 0.15f, 0.3f);
            Material hair = Mats.Solid(new Color(0.12f, 0.1f, 0.1f), 0.15f, 0.3f);
            // Read before the body is built. The cap and visor are added only when no model exists
            // for this character.
            bool hasModel = MeshyPeople.Has("comandante");
            Transform body = Props.Person(root, "Cuerpo", Vector3.zero, coat, gold, skin, hair, dark, 4f, "comandante", true);
            BoxCollider col = root.gameObject.AddComponent<BoxCollider>();
            col.center = new Vector3(0f, 1.15f, 0f);
            col.size = new Vector3(0.55f, 0.65f, 0.32f);
            if (!hasModel)
            {
                // gorra y visera
                Shapes.Make(PrimitiveType.Cylinder, body, new Vector3(0f, 1.86f, 0f), new Vector3(0.38f, 0.04f, 0.38f), dark, null, false, null);
                Shapes.Make(PrimitiveType.Cube, body, new Vector3(0f, 1.84f, 0.17f), new Vector3(0.3f, 0.03f, 0.12f), dark, null, false, null);
            }
            // Its height matches the base height AnimateMarkers uses for this marker.
            commanderMarker = MakeMarker(root, 2.5f);
        }

        /// <summary>
        /// Builds the board from posts, a panel, a top bar, three tilted papers and glowing pins,
        /// all kept in parts.
        /// </summary>
        private void BuildBoard()
        {
            Transform root = new GameObject("TablonEncargos").transform;
            root.position = BoardPos;
            root.rotation = FaceFlat(BoardPos, gm.World.padPos);
            Material wood = Mats.Solid(new Color(0.42f, 0.3f, 0.18f), 0.15f, 0.3f);
            Material paper = Mats.Solid(new Color(0.92f, 0.88f, 0.75f), 0.15f, 0.3f);
            Material pin = Mats.Glow(new Color(1f, 0.5f, 0.1f), 2f);
            var parts = new List<GameObject>();
            for (int side = -1; side <= 1; side += 2)
                parts.Add(Shapes.Make(PrimitiveType.Cube, root, new Vector3(side * 1.1f, 1.1f, 0f), new Vector3(0.15f, 2.2f, 0.15f), wood, null, true, null));
            parts.Add(Shapes.Make(PrimitiveType.Cube, root, new Vector3(0f, 1.45f, 0f), new Vector3(2.4f, 1.3f, 0.1f), wood, null, true, null));
            parts.Add(Shapes.Make(PrimitiveType.Cube, root, new Vector3(0f, 2.2f, 0f), new Vector3(2.6f, 0.15f, 0.3f), wood, null, false, null));
            float[] xs = { -0.7f, 0f, 0.7f };
            float[] ys = { 1.65f, 1.3f, 1.55f };
            for (int i = 0; i < 3; i++)
            {
                parts.Add(Shapes.Make(PrimitiveType.Cube, root, new Vector3(xs[i], ys[i], 0.06f), new Vector3(0.5f, 0.65f, 0.02f), paper, Quaternion.Euler(0f, 0f, (i - 1) * 6f), false, null));
                parts.Add(Shapes.Make(PrimitiveType.Sphere, root, new Vector3(xs[i], ys[i] + 0.28f, 0.08f), Vector3.one * 0.07f, pin, null, false, null));
            }
            // con modelo del tablón, las piezas sueltas se ocultan
            if (MeshyWorld.Put(root, "d_tablon", MeshyWorld.Fit.Height, new Bounds(new Vector3(0f, 1.3f, 0f), new Vector3(2.6f, 2.6f, 1f)), 0f, 1f, null) != null)
                foreach (GameObject go in parts) MeshyWorld.Hide(go);
            // Its height matches the base height AnimateMarkers uses for the board.
            boardMarker = MakeMarker(root, 2.9f);
        }

        /// <summary>
        /// Yaw-only rotation toward the target. Points closer than 0.1 on the ground plane get the
        /// identity rotation, avoiding a zero-length look direction.
        /// </summary>
        private static Quaternion FaceFlat(Vector3 from, Vector3 to)
        {
            Vector3 dir = to - from;
            dir.y = 0f;
            return dir.sqrMagnitude > 0.01f ? Quaternion.LookRotation(dir) : Quaternion.identity;
        }

        /// <summary>
        /// Builds a pivot at the given height holding a glowing cube tilted 45 degrees, so it shows
        /// as a diamond.
        /// </summary>
        private Transform MakeMarker(Transform parent, float height)
        {
            Transform pivot = Shapes.Pivot("Marcador", parent, new Vector3(0f, height, 0f), null);
            Shapes.Make(PrimitiveType.Cube, pivot, Vector3.zero, new Vector3(0.28f, 0.28f, 0.28f), Mats.Glow(new Color(1f, 0.82f, 0.15f), 3f), Quaternion.Euler(45f, 0f, 45f), false, null);
            return pivot;
        }

        private void AnimateMarkers()
        {
            // Both markers bob 0.12 units up and down around their base height. The sine is driven
            // by time × 3.
            float bob = Mathf.Sin(Time.time * 3f) * 0.12f;
            if (commanderMarker != null)
            {
                // The commander marker shows only when a completed story step is waiting to be
                // turned in.
                commanderMarker.gameObject.SetActive(CommanderHasNews);
                commanderMarker.localPosition = new Vector3(0f, 2.5f + bob, 0f);
                // Spins 120 degrees per second around the world vertical axis, regardless of the
                // root's rotation.
                commanderMarker.Rotate(0f, 120f * Time.deltaTime, 0f, Space.World);
            }
            if (boardMarker != null)
            {
                // The board marker shows whenever no bounty is active.
                boardMarker.gameObject.SetActive(!P.bountyActive);
                boardMarker.localPosition = new Vector3(0f, 2.9f + bob, 0f);
                boardMarker.Rotate(0f, 120f * Time.deltaTime, 0f, Space.World);
            }
        }
    }
}
