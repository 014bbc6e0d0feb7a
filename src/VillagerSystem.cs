/*
 * Runs a small quest system for four town villagers. A static table defines each villager's
 * three-quest chain and final gift, while per-player progress lives in the profile as
 * VillagerState entries keyed by the villager's array index. Update places the villagers and their
 * "!" markers on first use, tracks which villager is in talking range, and shows a marker when a
 * quest can be accepted or turned in. OnKill and OnTame count events, and Value reads material,
 * bestiary, beast-count, biome and ruin goals. The OnGUI dialog queues Accept, TurnIn or Close
 * into pending, and LateUpdate runs it after the GUI pass.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// One instance holds the scene-side state: spots, markers, the near and open villager, and the
    /// pending action. Quest data and the progress helpers are static, so other code can use them
    /// with only a profile.
    /// </summary>
    public class VillagerSystem : MonoBehaviour
    {
        /// <summary>
        /// Sets how a quest measures progress. Kill and tame goals count events into
        /// VillagerState.progress. BringMat, Bestiary and OwnBeasts read the profile live.
        /// VisitBiome and ReachRuin latch progress to 1 once the player has been there.
        /// </summary>
        public enum Goal
        {
            KillAny,
            KillSpecies,
            KillMinLevel,
            Tame,
            BringMat,
            VisitBiome,
            ReachRuin,
            Bestiary,
            OwnBeasts
        }

        /// <summary>
        /// Static definition of one step in a villager's chain. target is a species id for
        /// KillSpecies and a numeric index string for BringMat, VisitBiome and ReachRuin; no other
        /// goal reads it. credits, fragments and scrap are base amounts that Econ scales at
        /// turn-in.
        /// </summary>
        public class Quest
        {
            public string title;
            public string ask;
            public string done;
            public Goal goal;
            public string target = "";
            /// <summary>
            /// Amount needed to finish. VisitBiome and ReachRuin only ever latch progress to 1, so
            /// their count must stay 1 or Ready can never pass.
            /// </summary>
            public int count = 1;
            public int credits;
            public int fragments;
            public int scrap;
        }

        public class Villager
        {
            public string name;
            public string role;
            public Color cloth;
            public Color accent;
            /// <summary>
            /// Degrees around the town center, used by Init. x takes the sine and z the cosine at
            /// radius 30, so 60 places the villager about (26, 0, 15) from the center.
            /// </summary>
            public float angle;
            public string hello;
            public string finished;
            /// <summary>
            /// Granted on finishing the whole chain, but only when the profile has no title yet.
            /// rewardRarity sets the rarity of the forged item given at the same moment.
            /// </summary>
            public string rewardTitle;
            public Rarity rewardRarity;
            public Quest[] quests;
        }

        /// <summary>
        /// Indexed by villager. The same index keys VillagerState entries in the saved profile, as
        /// well as spots, markers, NearIndex and OpenIndex. Reordering entries would attach saved
        /// progress to different villagers.
        /// </summary>
        public static readonly Villager[] All;

        /// <summary>
        /// -1 means nobody is in range. Otherwise it holds the villager index found by the latest
        /// Update.
        /// </summary>
        public int NearIndex { get; private set; } = -1;
        /// <summary>
        /// -1 while the dialog is closed. OnGUI draws only while this is 0 or more.
        /// </summary>
        public int OpenIndex { get; private set; } = -1;
        public bool IsOpen => OpenIndex >= 0;
        /// <summary>
        /// Horizontal talking distance on foot. Update widens it while the player pilots a deployed
        /// beast.
        /// </summary>
        public const float TalkRadius = 4f;

        static VillagerSystem()
        {
            // Builds four villagers with three quests each. TurnIn, Current and the dialog take
            // the chain length from quests.Length rather than assuming three.
            All = new[]
            {
                new Villager
                {
                    name = L.T("Doña Petra"), role = L.T("mecánica jubilada"),
                    cloth = new Color(0.35f, 0.42f, 0.55f), accent = new Color(1f, 0.6f, 0.2f), angle = 60f,
                    hello = L.T("¡Ah, el piloto nuevo! Yo armaba mecabestias antes de que tú nacieras. Ayúdame con unos asuntos y te enseño un par de trucos."),
                    finished = L.T("Mi taller vuelve a oler a aceite. Gracias, piloto. Esa pieza la guardaba para alguien que se la mereciera."),
                    rewardTitle = L.T("Aprendiz de Petra"), rewardRarity = Rarity.Epica,
                    quests = new[]
                    {
                        new Quest
                        {
                            // This is the only quest in the table with a scrap reward, so it is
                            // the only one whose dialog shows a chatarra range.
                            title = L.T("Chatarra con historia"), goal = Goal.KillAny, count = 6, credits = 600, scrap = 60,
                            ask = L.T("Las bestias salvajes andan rompiendo mis trampas de chatarra. Derriba 6 y recupero piezas de lo que quede."),
                            done = L.T("¡Mira cuánto tornillo bueno! Con esto reparo el elevador del taller.")
                        },
                        new Quest
                        {
                            title = L.T("Cristal para el soldador"), goal = Goal.BringMat, target = "1", count = 4, credits = 900, fragments = 3,
                            ask = L.T("Mi soldador funciona con magma cristalizado. Tráeme 4 de Magma (lo sueltan las vetas y bestias del volcán)."),
                            done = L.T("Ese brillo naranja... ¡igualito al de mis tiempos! Ya suelda otra vez.")
                        },
                        new Quest
                        {
                            title = L.T("La prueba de la vieja escuela"), goal = Goal.KillMinLevel, count = 3, target = "", credits = 1500, fragments = 6,
                            ask = L.T("Quiero ver de qué estás hecho. Derriba 3 bestias de nivel 12 o más, como hacíamos antes, sin trucos."),
                            done = L.T("Eso es pilotear. Toma, te ganaste algo de mi colección.")
                        }
                    }
                },
                new Villager
                {
                    name = L.T("Tomi"), role = L.T("niño fan de las bestias"),
                    cloth = new Color(0.25f, 0.65f, 0.35f), accent = new Color(1f, 0.85f, 0.2f), angle = 140f,
                    hello = L.T("¡¿Eres piloto de verdad?! ¡Yo quiero ser piloto cuando sea grande! ¿Me ayudas a llenar mi álbum de bestias?"),
                    finished = L.T("¡Mi álbum está COMPLETÍSIMO! Toma, es mi tesoro. Algún día voy a pilotear contigo."),
                    rewardTitle = L.T("Héroe de Tomi"), rewardRarity = Rarity.Rara,
                    quests = new[]
                    {
                        new Quest
                        {
                            // Matched against the killed beast's data.speciesId by exact string
                            // equality.
                            title = L.T("El lobo de mi álbum"), goal = Goal.KillSpecies, target = "colmillo", count = 3, credits = 500, fragments = 2,
                            ask = L.T("En mi álbum falta la página de los Colmillos. Derriba 3 Colmillos salvajes y me cuentas cómo se mueven."),
                            done = L.T("¡Y aúllan antes de atacar?! ¡Lo voy a dibujar!")
                        },
                        new Quest
                        {
                            title = L.T("¡Una mascota!"), goal = Goal.Tame, count = 1, credits = 900, fragments = 3,
                            ask = L.T("Mi mamá dice que no puedo tener una bestia... ¡pero tú sí! Doma una (debilítala y mantén T) y me la presentas."),
                            done = L.T("¡Es enorme! ¿Puedo ponerle nombre? ...Mejor no, que se enoja.")
                        },
                        new Quest
                        {
                            title = L.T("Investigador junior"), goal = Goal.Bestiary, count = 6, credits = 1200, fragments = 5,
                            ask = L.T("En el Registro hay hitos del bestiario. Llega a 6 hitos en total y mi álbum queda listo."),
                            done = L.T("¡Ya sé más de bestias que mi maestra!")
                        }
                    }
                },
                new Villager
                {
                    name = L.T("Iker"), role = L.T("cartógrafo"),
                    cloth = new Color(0.55f, 0.4f, 0.25f), accent = new Color(0.4f, 0.85f, 1f), angle = 220f,
                    hello = L.T("Hago el mapa más completo de la región, pero mis piernas ya no aguantan las tierras exteriores. Necesito unos ojos con patas mecánicas."),
                    finished = L.T("El mapa está terminado. Ponle tu nombre en la esquina: te lo ganaste. Y llévate esto para el camino."),
                    rewardTitle = L.T("Explorador de Iker"), rewardRarity = Rarity.Epica,
                    quests = new[]
                    {
                        new Quest
                        {
                            // target is parsed to an int and compared with the enum value
                            // WorldGenerator.BiomeAt returns, cast to int.
                            title = L.T("Las arenas de ámbar"), goal = Goal.VisitBiome, target = "1", count = 1, credits = 600, fragments = 2,
                            ask = L.T("Me falta el corazón del Desierto de Ámbar. Llega hasta allá y anoto lo que veas (está en el mapa, M)."),
                            done = L.T("Dunas que cantan con el viento... ¡lo sabía!")
                        },
                        new Quest
                        {
                            title = L.T("Hielo eterno"), goal = Goal.VisitBiome, target = "3", count = 1, credits = 900, fragments = 3,
                            ask = L.T("Ahora la Tundra Gris. Dicen que ahí el hielo brilla de noche. Ve y confírmalo."),
                            done = L.T("¡Brilla! Mi abuelo tenía razón.")
                        },
                        new Quest
                        {
                            title = L.T("Piedras antiguas"), goal = Goal.ReachRuin, target = "2", count = 1, credits = 1400, fragments = 5,
                            ask = L.T("Por último, el Santuario Gris. Hay inscripciones que nadie ha copiado. Llega hasta la ruina."),
                            done = L.T("Estas runas... hablan de bestias más viejas que el pueblo. Increíble.")
                        }
                    }
                },
                new Villager
                {
                    name = L.T("Lía"), role = L.T("cocinera de la cantina"),
                    cloth = new Color(0.75f, 0.3f, 0.35f), accent = new Color(1f, 0.95f, 0.85f), angle = 300f,
                    hello = L.T("Los pilotos comen como bestias, ¡y a mí se me acaban los ingredientes raros! ¿Me echas una mano?"),
                    finished = L.T("¡Mi nuevo menú es un éxito! Esto es para ti, con cariño de la cantina. Y vuelve cuando quieras, la casa invita."),
                    rewardTitle = L.T("Amigo de la cantina"), rewardRarity = Rarity.Rara,
                    quests = new[]
                    {
                        new Quest
                        {
                            // target is parsed to the material index passed to BiomeMats.Get. The
                            // same index is used to subtract from p.mats on turn-in.
                            title = L.T("Especias de ámbar"), goal = Goal.BringMat, target = "0", count = 3, credits = 500, fragments = 2,
                            ask = L.T("Mi salsa secreta lleva polvo de Cristal ámbar. Tráeme 3 y te sirvo el primer plato."),
                            done = L.T("¡Huele a gloria! El secreto es no decirle a nadie.")
                        },
                        new Quest
                        {
                            title = L.T("Postre helado"), goal = Goal.BringMat, target = "2", count = 3, credits = 800, fragments = 3,
                            ask = L.T("Quiero hacer un helado de verdad. Necesito 3 de Hielo de la tundra (no del refrigerador, del bueno)."),
                            done = L.T("¡No se derrite! Los niños van a enloquecer.")
                        },
                        new Quest
                        {
                            title = L.T("Banquete para la escuadra"), goal = Goal.OwnBeasts, count = 4, credits = 1200, fragments = 4,
                            ask = L.T("Quiero dar un banquete para tu escuadra. ¿Cuántas bestias tienes? Junta al menos 4 en tu hangar y las invito a todas."),
                            done = L.T("¡Qué banquete! Nunca había visto a cuatro bestias comer tanto aceite.")
                        }
                    }
                }
            };
        }

        /// <summary>Estado de quests por habitante (perfil). Retrocompatible.</summary>
        public static VillagerState State(PlayerProfile p, int i)
        {
            // A null list is replaced here, so callers never need their own null check before
            // reading progress.
            if (p.villagers == null) p.villagers = new List<VillagerState>();
            // Searches by the stored index, not by list position, because entries are appended in
            // the order villagers are first queried.
            foreach (var s in p.villagers) if (s.index == i) return s;
            var ns = new VillagerState { index = i };
            p.villagers.Add(ns); // nace aceptado-false, paso 0
            return ns;
        }

        /// <summary>Quest actual de un habitante; null si completó su cadena.</summary>
        public static Quest Current(PlayerProfile p, int i)
        {
            // Goes through State, so even asking for the current quest creates the villager's
            // entry in the profile.
            var s = State(p, i);
            // Once step reaches the chain length the chain is finished and null is returned. Every
            // caller treats null as done.
            return s.step >= All[i].quests.Length ? null : All[i].quests[s.step];
        }

        /// <summary>
        /// Ground positions of the villagers, filled by Init in the order of All. Update treats an
        /// empty list as the sign that Init has not run yet.
        /// </summary>
        readonly List<Vector3> spots = new List<Vector3>();
        /// <summary>
        /// Marker pivots, also in the order of All, so Update can show, spin and scale markers[i]
        /// for villager i.
        /// </summary>
        readonly List<Transform> markers = new List<Transform>();

        /// <summary>
        /// Builds one figure per villager on a 30-unit circle around the town center, facing
        /// inward, with a collider and a marker. Each call appends to spots and markers again, so
        /// it must run once, which Update ensures.
        /// </summary>
        public void Init(GameManager gm)
        {
            Vector3 c = gm.World.townCenter;
            for (int i = 0; i < All.Length; i++)
            {
                VillagerSystem.Villager v = All[i];
                float a = v.angle * Mathf.Deg2Rad;
                Vector3 p = c + new Vector3(Mathf.Sin(a) * 30f, 0f, Mathf.Cos(a) * 30f);
                // Snaps the spot to the terrain so the figure stands on the ground and the
                // talk-range check starts from there.
                p.y = gm.GroundHeight(p);
                spots.Add(p);

                var root = new GameObject("Aldeano_" + v.name).transform;
                root.position = p;
                // Flattened so the figure turns only around the vertical axis, toward the town
                // center.
                Vector3 toCenter = c - p; toCenter.y = 0f;
                root.rotation = Quaternion.LookRotation(toCenter.normalized);

                // Skin and hair tones are picked by villager index, and so are the figure's gender
                // label and Tomi's scale below.
                Color skin = i == 1 ? new Color(0.85f, 0.65f, 0.5f) : i == 3 ? new Color(0.62f, 0.45f, 0.32f) : new Color(0.75f, 0.58f, 0.42f);
                Material skinMat = Mats.Solid(skin, 0.15f, 0.3f);
                Material hair = Mats.Solid(i == 3 ? new Color(0.15f, 0.1f, 0.08f) : i == 0 ? new Color(0.8f, 0.8f, 0.82f) : new Color(0.3f, 0.2f, 0.12f), 0.15f, 0.3f);
                Transform body = Props.Person(root, "Cuerpo", Vector3.zero, Mats.Solid(v.cloth, 0.1f, 0.3f), Mats.Solid(v.accent, 0.3f, 0.5f),
                             skinMat, hair, Mats.Solid(new Color(0.85f, 0.82f, 0.75f), 0.05f, 0.3f), 2f,
                             i == 0 || i == 3 ? "aldeana" : "aldeano", true);
                if (i == 1) body.localScale = Vector3.one * 0.72f; // Tomi: niño

                // The capsule spans from the feet to head height: center 0.9 with height 1.8, and
                // a radius of 0.35.
                CapsuleCollider capsule = root.gameObject.AddComponent<CapsuleCollider>();
                capsule.center = new Vector3(0f, 0.9f, 0f); capsule.height = 1.8f; capsule.radius = 0.35f;

                // Marcador "!" amarillo sobre la cabeza.
                var mk = Shapes.Pivot("Marcador", root, new Vector3(0f, i == 1 ? 1.9f : 2.4f, 0f));
                // The glowing bar and the small cube below it form the exclamation mark. Both hang
                // under the Marcador pivot, which Update spins, scales and toggles.
                Shapes.Make(PrimitiveType.Cube, mk, Vector3.zero, new Vector3(0.12f, 0.42f, 0.12f), Mats.Glow(new Color(1f, 0.82f, 0.15f), 3f));
                Shapes.Make(PrimitiveType.Cube, mk, new Vector3(0f, -0.36f, 0f), new Vector3(0.12f, 0.12f, 0.12f), Mats.Glow(new Color(1f, 0.82f, 0.15f), 3f));
                // Added in the same order as spots, so markers[i] belongs to spots[i] and All[i].
                markers.Add(mk);
            }
        }

        // --- Estado de quests ---------------------------------------------
        public static int Value(GameManager gm, VillagerState s, Quest q)
        {
            // Returns the number compared with q.count. Material, bestiary and beast-count goals
            // give live profile values; every other goal returns the stored progress, which the
            // biome and ruin cases may first set to 1.
            var p = gm.Profile;
            switch (q.goal)
            {
                // Reads the current stock, so materials spent elsewhere lower the value again
                // before turn-in.
                case Goal.BringMat: return BiomeMats.Get(p, Parse(q.target));
                case Goal.Bestiary: return Bestiary.TotalLevels(p);
                // Counts every beast in the profile at the moment of checking.
                case Goal.OwnBeasts: return p.beasts.Count;
                case Goal.VisitBiome:
                    // Counts as 1 once the player has been in the target biome with BiomeAt's
                    // second output over 0.6, not merely when the biome matches: being there
                    // stores it, so it still counts back in town.
                    return ((int)WorldGenerator.BiomeAt(gm.PlayerPosition, out float strength) == Parse(q.target) && strength > 0.6f) ? s.progress = 1 : s.progress;
                case Goal.ReachRuin:
                    int ri = Parse(q.target);
                    // An out-of-range ruin index never satisfies the goal. Within range, the
                    // player must have come closer than 45 units to that ruin (stored, as above).
                    return (ri < gm.World.ruins.Count && Vector3.Distance(gm.PlayerPosition, gm.World.ruins[ri]) < 45f) ? s.progress = 1 : s.progress;
                // KillAny, KillSpecies, KillMinLevel and Tame progress is advanced only by OnKill
                // and OnTame.
                default: return s.progress;
            }
        }

        /// <summary>
        /// Acceptance is required first. A goal already met beforehand, such as enough materials,
        /// beasts or bestiary levels, can be turned in right after Accept.
        /// </summary>
        public static bool Ready(GameManager gm, VillagerState s, Quest q)
        {
            return s.accepted && Value(gm, s, q) >= q.count;
        }
        /// <summary>
        /// Non-numeric targets yield 0, because TryParse sets its out value to 0 on failure.
        /// </summary>
        static int Parse(string t) { int.TryParse(t, out int i); return i; }

        // --- Hooks ---------------------------------------------------------
        public void OnKill(BeastController wild)
        {
            GameManager gm = GameManager.Instance;
            if (gm == null) return;
            // Every villager is checked, so one kill can advance several accepted quests at once.
            for (int i = 0; i < All.Length; i++)
            {
                VillagerState s = State(gm.Profile, i);
                Quest q = Current(gm.Profile, i);
                // Skipping quests that already reached count keeps progress from overshooting and
                // stops the ready toast from repeating.
                if (q == null || !s.accepted || s.progress >= q.count) continue;
                // KillMinLevel checks a fixed level of 12 rather than the quest's target.
                // KillSpecies compares the species id exactly.
                bool hit = q.goal == Goal.KillAny
                    || (q.goal == Goal.KillSpecies && wild.data.speciesId == q.target)
                    || (q.goal == Goal.KillMinLevel && wild.data.level >= 12);
                if (hit)
                {
                    s.progress++;
                    // For example, a KillAny quest with count 6 toasts 1/6 through 6/6, and the
                    // sixth kill adds the return-to-town hint.
                    gm.Toast(All[i].name + " · " + q.title + ": " + s.progress + "/" + q.count + (s.progress >= q.count ? L.T(" — ¡listo, vuelve al pueblo!") : ""), 4f);
                }
            }
        }

        /// <summary>
        /// Any tame advances every accepted Tame quest by one, up to its count.
        /// </summary>
        public void OnTame()
        {
            GameManager gm = GameManager.Instance;
            if (gm == null) return;
            for (int i = 0; i < All.Length; i++)
            {
                VillagerState s = State(gm.Profile, i);
                Quest q = Current(gm.Profile, i);
                if (q == null || !s.accepted || q.goal != Goal.Tame || s.progress >= q.count) continue;
                s.progress++;
                // The toast carries no counter. With the Tame quest's count of 1 in the table, a
                // single increment completes it.
                gm.Toast(All[i].name + " · " + q.title + L.T(": ¡listo, vuelve al pueblo!"), 4f);
            }
        }

        // --- Diálogo -------------------------------------------------------
        // Acciones diferidas: UIKit.Button aún no dibujó este frame, reusar Begin()
        // la anularía; se ejecutan en LateUpdate ya con el contador reiniciado.
        System.Action pending;

        /// <summary>
        /// Starts the current quest, or does nothing when the chain is done or the quest is already
        /// accepted. Progress restarts at 0 so counting begins from this moment, then the profile
        /// is saved.
        /// </summary>
        public static void Accept(GameManager gm, int i)
        {
            VillagerState s = State(gm.Profile, i);
            if (Current(gm.Profile, i) == null || s.accepted) return;
            s.accepted = true;
            s.progress = 0;
            Sfx.Play2D(Sfx.Click, 1f);
            gm.Save();
        }

        /// <summary>
        /// Pays out the current quest only if Ready. Otherwise it returns false and changes
        /// nothing.
        /// </summary>
        public static bool TurnIn(GameManager gm, int i)
        {
            var p = gm.Profile;
            VillagerState s = State(p, i);
            Quest q = Current(p, i);
            if (q == null || !Ready(gm, s, q)) return false;

            // Material quests consume the delivered amount from the profile's stock. Other goals
            // cost nothing.
            if (q.goal == Goal.BringMat) p.mats[Parse(q.target)] -= q.count;
            // Econ converts the base rewards into the amounts paid. The same values go into the
            // profile and into the message.
            int cr = Econ.Cr(q.credits);
            int fr = Econ.Fr(q.fragments);
            int sc = Econ.Sc(q.scrap);
            p.credits += cr; p.fragments += fr; p.scrap += sc;
            // Moves to the next quest in the unaccepted state, so that quest must be accepted
            // before any progress counts.
            s.step++; s.accepted = false; s.progress = 0;

            string msg = q.title + L.T(" entregada: +") + cr + " cr" + (fr > 0 ? ", +" + fr + L.T(" fragmentos") : "") + (sc > 0 ? ", +" + sc + L.T(" chatarra") : "");
            // The chain reward is granted once, because step then stays past the end and Current
            // returns null from then on.
            if (s.step >= All[i].quests.Length)
            {
                BeastData lead = p.ActiveBeast;
                // Item level follows the active beast with a floor of 5, or is 5 when there is no
                // active beast. A level 3 lead gives 5; a level 9 lead gives 9.
                var wep = Forge.RandomItem(lead != null ? Mathf.Max(5, lead.level) : 5, All[i].rewardRarity);
                p.forged.Add(wep);
                // A title already set on the profile is kept.
                if (string.IsNullOrEmpty(p.title)) p.title = All[i].rewardTitle;
                msg += L.T(". Regalo especial: ") + wep.name + L.T(" y el título «") + All[i].rewardTitle + "»";
                Sfx.Play2D(Sfx.LevelUp, 0.8f);
            }
            else Sfx.Play2D(Sfx.Mission, 1f);
            gm.Toast(msg + ".", 7f);
            // Saves immediately, so the payout and the step advance are stored together.
            gm.Save();
            return true;
        }

        /// <summary>
        /// Each frame it builds the villagers once the world exists, then recomputes NearIndex and
        /// the marker states.
        /// </summary>
        void Update()
        {
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.World == null) return;
            // Init waits for gm.World because it needs the town center and ground height.
            if (spots.Count == 0) Init(gm);
            if (gm.Profile == null || gm.InTitle) return;

            Vector3 pp = gm.PlayerPosition;
            // A bordo, charlamos desde la cabina de la bestia.
            float talk = gm.Piloting && gm.Deployed != null ? gm.Deployed.Radius + TalkRadius + 2f : TalkRadius;
            // Reset every frame. When several villagers are in range, the loop leaves the highest
            // index. While piloting a beast of radius 3, the talk range is 3 + 4 + 2 = 9 units.
            NearIndex = -1;
            for (int i = 0; i < spots.Count; i++)
            {
                // Height is ignored, so the talk range is a vertical cylinder around each spot.
                Vector3 d = pp - spots[i]; d.y = 0f;
                if (d.magnitude < talk) NearIndex = i;

                VillagerState s = State(gm.Profile, i);
                Quest q = Current(gm.Profile, i);
                // A marker shows when a quest can be accepted, or when an accepted quest is ready
                // to turn in. It stays hidden while a quest is in progress and after the chain
                // ends.
                bool show = q != null && (!s.accepted || Ready(gm, s, q));
                markers[i].gameObject.SetActive(show);
                if (show)
                {
                    // Turn-in markers spin four times faster, at 240 against 60 degrees per
                    // second, and are drawn 25% larger.
                    bool turnIn = s.accepted;
                    markers[i].localRotation = Quaternion.Euler(0f, Time.time * (turnIn ? 240f : 60f), 0f);
                    markers[i].localScale = Vector3.one * (turnIn ? 1.25f : 1f);
                }
            }
        }

        /// <summary>
        /// Unlocks the cursor for the dialog and clears the deployed beast's input buffer.
        /// </summary>
        public void Open(GameManager gm, int i)
        {
            OpenIndex = i;
            gm.SetCursorLocked(false);
            if (gm.Deployed != null) gm.Deployed.input.Clear();
        }

        /// <summary>
        /// Relocks the cursor and saves the profile. The dialog reaches it through pending, so it
        /// runs after the GUI pass.
        /// </summary>
        public void Close(GameManager gm)
        {
            OpenIndex = -1;
            gm.SetCursorLocked(true);
            gm.Save();
        }

        void LateUpdate()
        {
            // pending is cleared before the call, so an action that queues another waits for the
            // next LateUpdate. Only the last button pressed within a frame's GUI passes is kept.
            if (pending != null) { var a = pending; pending = null; a(); }
        }

        // Misma política de redondeo que Econ.Cr/Fr/Sc: lo creíble en la UI es el
        // *rango exacto* del pago calculado desde la base, no la cifra final redondeada,
        // que puede diferir del total físico por ±1 (arrastre acumulado en los helpers).
        static string PayRange(int amount, float mult, int min)
        {
            // Worked example: amount 3 with multiplier 1.5 gives raw 4.5, floor 4 and ceil 5,
            // shown as "4–5". With multiplier 2, raw 6 gives 6 both ways, because the 0.001 nudges
            // absorb float error on exact products.
            float raw = amount * mult;
            // min clamps both ends, so a tiny reward still shows at least min.
            int a = Mathf.Max(min, Mathf.FloorToInt(raw + 0.001f));
            int b = Mathf.Max(min, Mathf.CeilToInt(raw - 0.001f));
            return a == b ? a.ToString() : a + "–" + b;
        }

        void OnGUI()
        {
            if (VideoTour.CleanHud) return;
            GameManager gm = GameManager.Instance;
            // Draws only during play with a profile loaded and a villager's dialog open.
            if (gm == null || !IsOpen || gm.Profile == null) return;
            UIKit.Begin();
            GUI.depth = 1;

            // Copied to a local, so the queued lambdas keep this villager's index even if
            // OpenIndex changes before LateUpdate runs them.
            int i = OpenIndex;
            Villager v = All[i];
            PlayerProfile p = gm.Profile;
            VillagerState s = State(p, i);
            Quest q = Current(p, i);

            float w = UIKit.W;
            // Draws a 900 by 600 panel, centered horizontally in UIKit's width, over a
            // half-transparent black overlay covering the whole screen.
            var r = new Rect((w - 900f) / 2f, 200f, 900f, 600f);
            UIKit.Fill(new Rect(0f, 0f, w, UIKit.H), new Color(0f, 0f, 0f, 0.5f));
            GUI.Box(r, GUIContent.none, UIKit.Panel);
            UIKit.Fill(new Rect(r.x, r.y, 6f, r.height), v.accent);
            GUILayout.BeginArea(new Rect(r.x + 30f, r.y + 22f, r.width - 60f, r.height - 44f));
            GUILayout.Label("<b>" + UIKit.Col(v.name, v.accent) + "</b>  " + UIKit.Col(v.role, Color.gray), UIKit.Big);
            // Capped at the chain length, so a finished chain shows 3 of 3 rather than 4 of 3.
            GUILayout.Label(UIKit.Col(L.T("Historia ") + Mathf.Min(s.step + 1, v.quests.Length) + L.T(" de ") + v.quests.Length, Color.gray), UIKit.Small);
            GUILayout.Space(10f);

            string body;
            bool showAccept = false;
            bool showTurnIn = false;
            // There are three dialog states: chain finished, quest offered, and quest accepted.
            // Only the accepted state can show the turn-in button.
            if (q == null)
            {
                body = v.finished;
            }
            else if (!s.accepted)
            {
                // The greeting is prepended only before the first quest of the chain.
                body = (s.step == 0 ? v.hello + "\n\n" : "") + "<b>" + q.title + "</b>\n" + q.ask;
                showAccept = true;
            }
            else
            {
                // Value runs here as well, so keeping the dialog open can latch biome or ruin
                // progress, just as Update does.
                int val = Value(gm, s, q);
                // Uses val directly instead of Ready, because this branch already knows the quest
                // is accepted.
                bool ready = val >= q.count;
                showTurnIn = ready;
                body = ready
                    ? "<b>" + q.title + "</b>\n" + q.done
                    : "<b>" + q.title + "</b>\n" + q.ask + "\n\n" + UIKit.Col(L.T("Progreso: ") + Mathf.Min(val, q.count) + " / " + q.count, UIKit.Cyan);
            }
            GUILayout.Label(body, UIKit.Label);
            // The reward line shows credits as one exact figure, fragments and scrap as ranges,
            // and a gift note on the chain's last quest.
            if (q != null)
            {
                GUILayout.Space(8f);
                // Econ's multipliers with the minimums that Econ.Fr and Econ.Sc apply (0 and 1), so
                // the shown range contains the actual payout.
                GUILayout.Label(UIKit.Col(L.T("Recompensa: ") + Econ.Cr(q.credits) + " cr" + (q.fragments > 0 ? " · " + PayRange(q.fragments, Econ.Fragments, 0) + L.T(" fragmentos") : "")
                    + (q.scrap > 0 ? " · " + PayRange(q.scrap, Econ.Scrap, 1) + L.T(" chatarra") : "")
                    + (s.step == v.quests.Length - 1 ? L.T(" · ¡y un regalo especial!") : ""), UIKit.Accent), UIKit.Small);
            }
            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            // The buttons only record the action. Accept, TurnIn and Close run later in
            // LateUpdate.
            if (showAccept && GUILayout.Button(L.T("<b>Aceptar</b>"), UIKit.Button, GUILayout.Height(46f))) pending = () => Accept(gm, i);
            if (showTurnIn && GUILayout.Button(L.T("<b>Entregar</b>"), UIKit.Button, GUILayout.Height(46f))) pending = () => TurnIn(gm, i);
            if (GUILayout.Button(L.T("Cerrar  [E / Esc]"), UIKit.Button, GUILayout.Height(46f))) pending = () => Close(gm);
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }
    }
}
