/*
 * Runs the portal dungeons: overworld portals, a tier picker panel, and one active arena built
 * under a single root far above the world and ticked every frame until the run ends. Update builds
 * the portals once, refreshes cooldowns when Cooldowns.Epoch changes, finds NearPortal and
 * forwards to Tick, which dispatches by Index and exam kind to the scrap cavern, the seal crypt,
 * the defense outpost, the council drill or the five-room dungeon. TryEnter and TryEnterExam set
 * Tier (and Exam) before calling Build, so each builder sees the new run's settings, and only then
 * set Active. End, EndExam and ExamFail destroy the spawned enemies and the root, and Loot pays
 * the chest and unlocks the next tier. Picker clicks are queued in pending and run in LateUpdate.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// Mazmorras por puntos de interés: cada entrada es distinta.
    ///  - Caverna de Chatarra: explora 4 zonas, junta 3 núcleos y abre el Nido.
    ///  - Cripta de los Sellos: 3 pisos, lee 4 grabados, despierta 4 sellos en
    ///    orden (emboscada si te equivocas) y vence al Guardián.
    /// </summary>
    public partial class DungeonSystem : MonoBehaviour
    {
        // --- portales -------------------------------------------------------
        public const int Count = 5;
        /// <summary>
        /// Difficulty count. Unlocked clamps a stored value to 0..Tiers, where the value Tiers
        /// means every difficulty has been cleared, while entry tiers are clamped to at most 2.
        /// </summary>
        public const int Tiers = 3;
        /// <summary>
        /// Rooms in the linear dungeon: room 0 is the empty start room with the exit pad, rooms
        /// 1..3 spawn waves and room 4 holds the boss.
        /// </summary>
        public const int Rooms = 5;
        /// <summary>
        /// Side of each square room. Rooms sit RoomSize + CorridorLen apart on local z, so room k's
        /// center is at k * 116.
        /// </summary>
        private const float RoomSize = 88f;
        private const float CorridorLen = 28f;
        /// <summary>
        /// Corridor width; also the width of the door slab at each room's far wall and of the
        /// opening left in the inner end walls.
        /// </summary>
        private const float CorridorW = 32f;
        private const float WallH = 22f;
        /// <summary>
        /// Spread factor for pillar, trap and spawn offsets inside a room; for example 11 * RoomK
        /// puts the pillars 22 out on each diagonal.
        /// </summary>
        private const float RoomK = 2f;
        /// <summary>
        /// Seconds a portal stays locked after a completed or looted run; PortalPrompt shows the
        /// wait rounded up in minutes, so a full 900 s reads as 15 min.
        /// </summary>
        public const float Cooldown = 900f;

        /// <summary>
        /// Dungeon of the current or last run, -1 before the first entry; it keeps its value after
        /// End, so read it together with Active.
        /// </summary>
        public int Index { get; private set; } = -1;
        /// <summary>
        /// True from a successful entry until End or EndExam; Update only calls Tick while it
        /// holds.
        /// </summary>
        public bool Active { get; private set; }
        /// <summary>
        /// Difficulty of the running dungeon, 0..2; most spawn counts add it, for example 3 + Tier
        /// members per cavern pack.
        /// </summary>
        public int Tier { get; private set; }
        /// <summary>
        /// World height of the arena base, set in Build; every fall-out check compares against an
        /// offset below it.
        /// </summary>
        public float FloorY { get; private set; }
        /// <summary>
        /// True while the tier picker is shown; Update closes it as soon as NearPortal stops
        /// matching openFor.
        /// </summary>
        public bool IsOpen { get; private set; }
        /// <summary>
        /// Portal within reach this frame, recomputed every Update; when several are in range the
        /// highest index wins because the loop keeps overwriting.
        /// </summary>
        public int NearPortal { get; private set; } = -1;

        /// <summary>
        /// Overworld portal transforms by dungeon index; an entry stays null when BuildPortals
        /// finds no ruin for it, and all readers skip nulls.
        /// </summary>
        private readonly Transform[] portals = new Transform[Count];
        /// <summary>
        /// Time.time at which each portal may be entered again; rebuilt from the saved cooldowns
        /// when the epoch changes and set directly by End.
        /// </summary>
        private readonly float[] readyAt = new float[Count];
        /// <summary>
        /// Last Cooldowns.Epoch seen; the initial -1 forces a refresh on the first eligible Update.
        /// </summary>
        private int cdEpoch = -1;
        /// <summary>
        /// Portal whose picker is open, -1 when closed; OnGUI reads it to know which dungeon to
        /// show.
        /// </summary>
        private int openFor = -1;
        /// <summary>
        /// Makes BuildPortals run once, on the first Update where the dungeon feature is on.
        /// </summary>
        private bool portalsBuilt;

        // Arena activa
        private Transform root;
        /// <summary>
        /// World position of root; all layout is in local coordinates and W adds this to reach
        /// world space.
        /// </summary>
        private Vector3 origin;
        /// <summary>
        /// Current room of the linear dungeon: 1..4 while playing and 5 once the boss group is
        /// gone.
        /// </summary>
        private int room;
        /// <summary>
        /// True while the current room's enemies are out; the room clears when it is set and
        /// enemies is empty.
        /// </summary>
        private bool roomStarted;
        /// <summary>
        /// Set once the final boss group is gone; shared by the rooms, the cavern and the crypt so
        /// the chest is spawned only once.
        /// </summary>
        private bool bossDead;
        /// <summary>
        /// Set when the chest is taken; changes the exit prompt and makes End apply the cooldown.
        /// </summary>
        private bool looted;
        /// <summary>
        /// Every enemy spawned in the active arena, across all modes; ticks prune null or dead
        /// entries and End or EndExam destroy what remains.
        /// </summary>
        private readonly List<BeastController> enemies = new List<BeastController>();
        /// <summary>
        /// Door slabs of the room dungeon; gates[k] is the door leading out of room k.
        /// </summary>
        private readonly List<GameObject> gates = new List<GameObject>();
        /// <summary>
        /// World-space XZ squares of damaging floor, filled by the room builder and tested by
        /// InTrap.
        /// </summary>
        private readonly List<Rect> trapRects = new List<Rect>();
        /// <summary>
        /// Reward chest, null until the boss falls; Loot destroys it.
        /// </summary>
        private Transform chest;
        /// <summary>
        /// Exit pad; the cavern and crypt move it next to the chest once their boss dies.
        /// </summary>
        private Transform exitPortal;
        /// <summary>
        /// Countdown to the next floor damage tick, reset to 0.25 s after each tick.
        /// </summary>
        private float trapTick;
        /// <summary>
        /// Action queued by a picker button in OnGUI and run once by LateUpdate.
        /// </summary>
        private System.Action pending;
        /// <summary>
        /// True only inside ExitByPortal, so End can tell an exam left by the portal from a beast
        /// that fell.
        /// </summary>
        private bool leftByPortal;

        // --- Caverna de Chatarra --------------------------------------------
        public const int CavernIndex = 3;
        /// <summary>
        /// Half size of the square cavern floor; the outer walls stand at ±180 in unscaled local
        /// units.
        /// </summary>
        private const float CHalf = 180f;
        /// <summary>
        /// Height of cavern walls; CrossWall raises its cube by 9, half of this, so the wall rests
        /// on the floor.
        /// </summary>
        private const float CWall = 18f;
        /// <summary>
        /// The three cores built for this run, with their kind, zone and state.
        /// </summary>
        private readonly List<Core> cores = new List<Core>();
        /// <summary>
        /// One pack per cavern zone, spawned lazily when the player comes within 80.
        /// </summary>
        private readonly List<Pack> packs = new List<Pack>();
        /// <summary>
        /// Press head pivots in the foundry; a press's list index k sets its phase in the press
        /// cycle.
        /// </summary>
        private readonly List<Transform> presses = new List<Transform>();
        /// <summary>
        /// The four coloured pads, in the same order as PadPos, PadNames and PadColors.
        /// </summary>
        private readonly List<Transform> pads = new List<Transform>();
        /// <summary>
        /// Enemies spawned by the trap pad, also present in enemies; the ambush ends when this list
        /// empties.
        /// </summary>
        private readonly List<BeastController> ambushEnemies = new List<BeastController>();
        private Transform npc;
        private Transform switchT;
        /// <summary>
        /// Door segment of the nest ring, destroyed by OpenNest.
        /// </summary>
        private Transform nestGate;
        /// <summary>
        /// Breakable wall in front of the kind-2 core; null once broken, which CoreFree reads as
        /// that core being open.
        /// </summary>
        private Transform crackWall;
        /// <summary>
        /// Red beam shown over the nest between OpenNest and SpawnNestBoss.
        /// </summary>
        private Transform nestBeam;
        private Vector3 switchPos;
        private Vector3 crackPos;
        /// <summary>
        /// Index of the pad that starts the ambush, drawn from the build's rng.
        /// </summary>
        private int trapPad = -1;
        private int coresTaken;
        private int packsCleared;
        private int npcTalks;
        /// <summary>
        /// While true the kind-1 core stays locked; the switch turns it off for the rest of the
        /// run.
        /// </summary>
        private bool lasersOn;
        /// <summary>
        /// Set once the trap pad has been recoloured, by the second cleared pack or by surviving
        /// the ambush.
        /// </summary>
        private bool trapRevealed;
        private bool nestOpen;
        private bool bossSpawned;
        private bool inAmbush;
        /// <summary>
        /// Pad the ambush started from; the party is sent back beside it afterwards.
        /// </summary>
        private int ambushFrom = -1;
        /// <summary>
        /// Press currently pinning the player, -1 if none; a new pin needs this to be -1, so at
        /// most one press pins at a time.
        /// </summary>
        private int pressPin = -1;
        /// <summary>
        /// Press that has just released the player; while set, that head only caps the player's
        /// height instead of pushing them sideways.
        /// </summary>
        private int pressLoose = -1;
        /// <summary>
        /// Time until any pad may fire again; each use sets it to 2 s.
        /// </summary>
        private float padCooldown;
        /// <summary>
        /// Time.time until which the cavern objective card is drawn.
        /// </summary>
        private float objectiveUntil;
        private Material padTrapMat;
        /// <summary>
        /// Local center of the ambush pit, 40 below the cavern floor.
        /// </summary>
        private Vector3 ambushCenter;
        /// <summary>
        /// GUI styles created on first draw and shared by the cavern and crypt HUDs.
        /// </summary>
        private GUIStyle tagStyle, objStyle;
        /// <summary>
        /// Scale Sc applies to cavern layout coordinates; Sc(-55, 55) is (-99, 0, 99).
        /// </summary>
        private const float S = 1.8f;

        /// <summary>
        /// Size of the furnace fire sphere and x offset of its chimney, both inside the furnace
        /// pivot.
        /// </summary>
        private const float HornoFireSize = 4.1f;
        private const float HornoChimX = 5.47f;

        // --- Simulacro del Consejo ------------------------------------------
        private const float CouncilR = 60f;
        private readonly List<BeastController> councilSquad = new List<BeastController>();
        private BeastController councilBoss;
        /// <summary>
        /// 0 waiting for the squad, 1 squad alive or counting down to the boss, 2 boss alive.
        /// </summary>
        private int councilPhase;
        /// <summary>
        /// Countdown used in phases 0 and 1, 4 s each time.
        /// </summary>
        private float councilDelay;

        // --- Cripta de los Sellos -------------------------------------------
        public const int CryptIndex = 0;
        /// <summary>
        /// Half width of the crypt; its side walls stand at x ±130.
        /// </summary>
        private const float XH = 130f;
        /// <summary>
        /// Top surface heights of the crypt floors: Atrio 28, Galerías 14 and Catacumbas 0, each 14
        /// apart.
        /// </summary>
        private const float TopA = 28f;
        private const float TopB = 14f;
        private const float TopC = 0f;
        private const float ChamberR = 26f;
        /// <summary>
        /// A wrong seal spawns guards at most 4 times per run, and never while 12 or more enemies
        /// are alive.
        /// </summary>
        private const int MaxSealPunishes = 4;
        private const int SealPunishEnemyCap = 12;
        private readonly List<Seal> seals = new List<Seal>();
        private readonly List<Engraving> engravings = new List<Engraving>();
        private readonly List<Tomb> tombs = new List<Tomb>();
        private readonly List<Pack> cryptPacks = new List<Pack>();
        private readonly List<BeastController> guardianGroup = new List<BeastController>();
        private readonly List<Transform> guardianPlates = new List<Transform>();
        /// <summary>
        /// sealOrder[k] is the symbol that must be woken k-th; BuildCrypt replaces it with a
        /// shuffled permutation of 0..3.
        /// </summary>
        private int[] sealOrder = new int[4];
        /// <summary>
        /// Seals woken in the right order so far; it is also the index into sealOrder of the next
        /// expected symbol.
        /// </summary>
        private int sealsOn;
        /// <summary>
        /// Number of talks with the Cavador, choosing which line he says.
        /// </summary>
        private int cavadorTalks;
        /// <summary>
        /// Highest armour phase already applied to the guardian, 0..2.
        /// </summary>
        private int guardianPhase;
        /// <summary>
        /// Times a wrong seal has spawned guards this run.
        /// </summary>
        private int sealPunishes;
        private bool chamberOpen;
        private bool guardianSpawned;
        private Transform cavador;
        private Transform chamberGate;
        private Transform chamberBeam;
        /// <summary>
        /// The crypt boss (or exam instructor); GuardianPhases reads its hp.
        /// </summary>
        private BeastController guardian;
        /// <summary>
        /// Dim seal material built in BuildCrypt.
        /// </summary>
        private Material sealOffMat;
        private Material sealOnMat;
        /// <summary>
        /// Time.time until which the crypt objective card is drawn.
        /// </summary>
        private float cryptObjectiveUntil;
        /// <summary>
        /// Seal touches are ignored while this is above 0; each touch sets it to 1 s.
        /// </summary>
        private float sealCooldown;

        // --- Exámenes -------------------------------------------------------
        private float examStart;
        /// <summary>
        /// Position and rotation the beast had before the exam, restored by EndExam.
        /// </summary>
        private Vector3 examReturn;
        private Quaternion examReturnRot;

        // --- Puesto avanzado (examen de defensa) ----------------------------
        private const int OutpostWaves = 6;
        /// <summary>
        /// Half size of the outpost floor; walls stand at ±70.
        /// </summary>
        private const float OutHalf = 70f;
        /// <summary>
        /// Generator hp; a raider in reach drains GenDps per second, so one raider alone takes 20 s
        /// to drop a full generator, and several stack.
        /// </summary>
        private const float GenMaxHp = 100f;
        /// <summary>
        /// Distance from a generator, plus the raider's radius, at which a raider drains it.
        /// </summary>
        private const float GenReach = 10f;
        private const float GenDps = 5f;
        /// <summary>
        /// Size and position of the generator orb when the generator model is used.
        /// </summary>
        private const float GenCoreSize3D = 2.3f;
        /// <summary>
        /// Hit points of the three generators; 0 means destroyed.
        /// </summary>
        private readonly float[] genHp = new float[3];
        /// <summary>
        /// Generator pivots, indexed like GenLocal and GenNames.
        /// </summary>
        private readonly Transform[] genT = new Transform[3];
        private readonly List<BeastController> raiders = new List<BeastController>();
        /// <summary>
        /// Generator index each raider is assigned to; RetargetRaider updates it.
        /// </summary>
        private readonly Dictionary<BeastController, int> raiderTarget = new Dictionary<BeastController, int>();
        /// <summary>
        /// Waves spawned so far, 0 before the first.
        /// </summary>
        private int outWave;
        /// <summary>
        /// Delay before the next wave; reset to 6 s at each spawn and only counting down while no
        /// raider is alive.
        /// </summary>
        private float outDelay;

        // --- datos ----------------------------------------------------------
        private static readonly string[] ZoneNames = { L.T("Chatarrería"), L.T("Túneles de Cables"), L.T("Fundición"), L.T("Lago de Aceite") };
        /// <summary>
        /// Zone centers in the same order, used for lights and packs.
        /// </summary>
        private static readonly Vector3[] ZoneCenters = { Sc(-55f, -55f), Sc(-55f, 55f), Sc(55f, 55f), Sc(55f, -55f) };
        /// <summary>
        /// Cavern arrival point, in the -x -z zone.
        /// </summary>
        private static readonly Vector3 Entrance = Sc(-82f, -82f);
        /// <summary>
        /// Pad colour words, also passed through L.T when shown.
        /// </summary>
        private static readonly string[] PadNames = { "azul", "verde", "amarillo", "morado" };
        private static readonly Color[] PadColors = { new Color(0.3f, 0.7f, 1f), new Color(0.4f, 1f, 0.5f), new Color(1f, 0.85f, 0.3f), new Color(0.8f, 0.45f, 1f) };
        /// <summary>
        /// One pad per zone in zone order: pad 0 lies in zone 0, pad 1 in zone 1, pad 2 in zone 2
        /// and pad 3 in zone 3.
        /// </summary>
        private static readonly Vector3[] PadPos = { Sc(-40f, -78f), Sc(-80f, 22f), Sc(40f, 84f), Sc(84f, -22f) };
        private static readonly Color CoreColor = new Color(0.45f, 1f, 0.8f);
        private static readonly Color CavernFloorTint = new Color(0.72f, 0.68f, 0.64f);
        /// <summary>
        /// XZ points kept free of random scrap, including the pads, the four core spots, the switch
        /// spots, the wrecks, the foundry props and the four passages through the cross walls.
        /// </summary>
        private static readonly Vector3[] CavernKeep =
        {
            Sc(-40f, -78f), Sc(-80f, 22f), Sc(40f, 84f), Sc(84f, -22f), Sc(-72f, 74f), Sc(72f, -74f), Sc(76f, 76f), Sc(-76f, -36f),
            Sc(-93f, 40f), Sc(93f, -44f), Sc(-84f, 40f), Sc(84f, -44f), Sc(-30f, 82f), Sc(30f, -84f), Sc(-62f, 40f), Sc(-44f, 70f),
            Sc(-30f, 46f), Sc(-70f, 12f), Sc(42f, 40f), Sc(58f, 34f), Sc(70f, 46f), Sc(50f, 62f), Sc(0f, 60f), Sc(0f, -60f),
            Sc(60f, 0f), Sc(-60f, 0f)
        };
        /// <summary>
        /// Box the furnace model is stretched into, local to the furnace pivot.
        /// </summary>
        private static readonly Bounds HornoBox = new Bounds(new Vector3(1.24f, 6.1f, 0f), new Vector3(11.47f, 12.2f, 9f));
        private static readonly Vector3 HornoFire = new Vector3(0f, 6.45f, 0f);
        /// <summary>
        /// Crypt arrival point on the Atrio floor (y 28), near the +z wall.
        /// </summary>
        private static readonly Vector3 CryptEntrance = new Vector3(0f, 28f, 140f);
        /// <summary>
        /// Guardian chamber center on the Catacumbas floor.
        /// </summary>
        private static readonly Vector3 ChamberCenter = new Vector3(0f, 0f, -120f);
        /// <summary>
        /// Seal names by symbol, 0..3.
        /// </summary>
        public static readonly string[] SealNames = { L.T("del Colmillo"), L.T("de la Garra"), L.T("del Ala"), L.T("del Cuerno") };
        private static readonly string[] SealShort = { L.En ? "Fang" : "Colmillo", L.T("Garra"), L.T("Ala"), L.T("Cuerno") };
        private static readonly Color[] SealColors = { new Color(0.95f, 0.95f, 0.85f), new Color(1f, 0.45f, 0.25f), new Color(0.45f, 0.8f, 1f), new Color(0.75f, 0.5f, 1f) };
        /// <summary>
        /// Crypt floor names by FloorOf index: 0 Catacumbas, 1 Galerías, 2 Atrio.
        /// </summary>
        private static readonly string[] TierFloorNames = { L.T("Catacumbas"), L.T("Galerías"), L.T("Atrio") };
        private static readonly Color CryptFloorTint = new Color(0.55f, 0.52f, 0.52f);
        /// <summary>
        /// XZ points kept free of rubble: all tomb spots, seal spots and the engraving spots away
        /// from the side walls.
        /// </summary>
        private static readonly Vector2[] CryptKeep =
        {
            new Vector2(-100f, 95f), new Vector2(95f, 125f), new Vector2(-90f, -20f), new Vector2(30f, 15f), new Vector2(105f, 40f),
            new Vector2(-30f, 45f), new Vector2(-40f, -70f), new Vector2(70f, -160f), new Vector2(-100f, 130f), new Vector2(100f, 100f),
            new Vector2(-55f, 80f), new Vector2(-105f, 30f), new Vector2(105f, -20f), new Vector2(-40f, -30f), new Vector2(55f, 45f),
            new Vector2(-100f, -80f), new Vector2(100f, -150f), new Vector2(-75f, -155f), new Vector2(20f, 58f), new Vector2(-60f, 58f),
            new Vector2(40f, -168f)
        };
        /// <summary>
        /// Local generator spots about 24 from the outpost center: north, south-west and
        /// south-east.
        /// </summary>
        private static readonly Vector3[] GenLocal = { new Vector3(0f, 0f, 24f), new Vector3(-21f, 0f, -12f), new Vector3(21f, 0f, -12f) };
        private static readonly string[] GenNames = { "norte", "suroeste", "sureste" };
        private static readonly Vector3 GenCore3D = new Vector3(0f, 2.95f, 0f);
        /// <summary>
        /// Display names by dungeon index; index 0 is the crypt and 3 the cavern.
        /// </summary>
        public static readonly string[] Names = { L.T("Criptas del Templo Ámbar"), L.T("Fundición de la Ciudadela"), L.T("Bóvedas del Santuario Gris"), L.T("Madriguera de Chatarra"), L.T("Abismo del Núcleo") };
        /// <summary>
        /// Recommended level per dungeon on tier 0; LevelOf adds 12 per tier, so the cavern on tier
        /// 2 is 3 + 24 = 27.
        /// </summary>
        public static readonly int[] RecLevel = { 8, 14, 20, 3, 26 };
        /// <summary>
        /// Dungeon indices sorted by RecLevel: 3 (3), 0 (8), 1 (14), 2 (20), 4 (26).
        /// </summary>
        public static readonly int[] ByLevel = { 3, 0, 1, 2, 4 };
        public static readonly string[] TierNames = { L.T("Normal"), L.T("Difícil"), L.T("Pesadilla") };
        public static readonly Color[] TierColors = { new Color(0.5f, 0.9f, 0.5f), new Color(1f, 0.7f, 0.25f), new Color(1f, 0.3f, 0.35f) };
        /// <summary>
        /// Wall tint per dungeon; floors use it at 60%.
        /// </summary>
        private static readonly Color[] Tint = { new Color(0.55f, 0.45f, 0.3f), new Color(0.3f, 0.22f, 0.2f), new Color(0.5f, 0.55f, 0.62f), new Color(0.42f, 0.36f, 0.3f), new Color(0.22f, 0.16f, 0.28f) };
        /// <summary>
        /// Lamp colour per dungeon, shifted toward red by tier in the builders.
        /// </summary>
        private static readonly Color[] Lamp = { new Color(1f, 0.75f, 0.25f), new Color(1f, 0.38f, 0.1f), new Color(0.5f, 0.85f, 1f), new Color(0.55f, 1f, 0.45f), new Color(1f, 0.25f, 0.45f) };

        // --- Caverna: prensas para los vídeos -------------------------------
        public int VideoPressCount { get { return presses.Count; } }

        /// <summary>
        /// World point under press k at root level: subtracting the head's local height from its
        /// world position removes its raise, since root is not rotated or scaled.
        /// </summary>
        public Vector3 VideoPress(int k)
        {
            Transform t = presses[k];
            Vector3 p = t.position;
            p.y -= t.localPosition.y;
            return p;
        }

        /// <summary>
        /// Same phase test TickCavern uses, so a caller can tell when head k is being driven down.
        /// </summary>
        public bool VideoPressDown(int k)
        {
            return Mathf.Sin(Time.time * 1.6f + k * 2.1f) > 0.55f;
        }

        /// <summary>
        /// Current local height of press head k's pivot.
        /// </summary>
        public float VideoPressY(int k)
        {
            return presses[k].localPosition.y;
        }

        /// <summary>
        /// Seconds until the press phase Time.time * 1.6 + k * 2.1 next reaches 0.5824 modulo 2π,
        /// found by wrapping the remaining phase and dividing by the same 1.6 rate.
        /// </summary>
        public float VideoPressSecsToDown(int k)
        {
            return Mathf.Repeat(0.5824f - (Time.time * 1.6f + k * 2.1f), Mathf.PI * 2f) / 1.6f;
        }

        /// <summary>
        /// True while any press holds the player pinned.
        /// </summary>
        public bool VideoPressPinned { get { return pressPin >= 0; } }

        /// <summary>
        /// Scales cavern XZ by S, with y fixed at 0.
        /// </summary>
        private static Vector3 Sc(float x, float z)
        {
            return new Vector3(x * S, 0f, z * S);
        }

        /// <summary>
        /// Scales XZ by S and keeps y.
        /// </summary>
        private static Vector3 Sc(Vector3 v)
        {
            return new Vector3(v.x * S, v.y, v.z * S);
        }

        /// <summary>
        /// Local arena point to world; valid because root sits at origin with no rotation or scale.
        /// </summary>
        private Vector3 W(Vector3 local)
        {
            return origin + local;
        }

        /// <summary>
        /// Wall cube between a and b, lengthened by 3 on each axis so neighbouring segments overlap
        /// at corners; the tiling direction follows whichever axis the wall runs along.
        /// </summary>
        private void CrossWall(Vector3 a, Vector3 b, Material m)
        {
            Vector3 c = (a + b) * 0.5f;
            Vector3 d = b - a;
            MeshyWorld.WallTiles(Shapes.Make(PrimitiveType.Cube, root, c + new Vector3(0f, 9f, 0f), new Vector3(Mathf.Abs(d.x) + 3f, CWall, Mathf.Abs(d.z) + 3f), m, null, true, null),
                "e_pared_madriguera", Mathf.Abs(d.x) > Mathf.Abs(d.z) ? new Vector3(0f, 0f, 1f) : new Vector3(1f, 0f, 0f), null, 1, true);
        }

        /// <summary>
        /// True when p must stay empty: within dist of any keep point in XZ, or within 36 of the
        /// center, which is the nest ring radius.
        /// </summary>
        private static bool CavernKeepClear(Vector3 p, float dist)
        {
            foreach (Vector3 k in CavernKeep)
            {
                Vector3 e = p - k;
                e.y = 0f;
                if (e.magnitude < dist) return true;
            }
            Vector3 flat = p;
            flat.y = 0f;
            return flat.magnitude < 36f;
        }

        /// <summary>
        /// One scrap heap at local p, scaled by s, with every random value drawn from rng so the
        /// heap follows the build's seed; when the scrap model is available the rock uses it, the
        /// primitive extras are hidden and the pipe's collider is turned off.
        /// </summary>
        private void ScrapPile(Vector3 p, float s, System.Random rng, Material scrap, Material rust, Material dark, Material paint)
        {
            // Uniform float in [a, b) from rng.
            float R(float a, float b) { return a + (float)rng.NextDouble() * (b - a); }
            bool meshy = MeshyWorld.Ready("d_chatarra");
            Props.Rock(root, W(p), Quaternion.Euler(R(-10f, 10f), R(0f, 360f), R(-10f, 10f)), new Vector3(R(5f, 9f), R(3f, 6f), R(5f, 9f)) * s, rng.Next(3), rng.Next(2) == 0 ? scrap : rust, meshy ? "d_chatarra" : null, null);
            GameObject pipe = Shapes.Make(PrimitiveType.Cylinder, root, p + new Vector3(R(-3f, 3f), 1.2f * s, R(-3f, 3f)), new Vector3(1.4f, R(4f, 7f), 1.4f) * s, rust, null, true, null);
            pipe.transform.localRotation = Quaternion.Euler(R(60f, 90f), R(0f, 360f), 0f);
            GameObject beam = Shapes.Make(PrimitiveType.Cube, root, p + new Vector3(R(-3f, 3f), 2.5f * s, R(-3f, 3f)), new Vector3(0.8f, 0.8f, R(8f, 12f)) * s, paint, null, false, null);
            beam.transform.localRotation = Quaternion.Euler(R(-25f, 25f), R(0f, 360f), R(-10f, 10f));
            GameObject tire = Shapes.Make(PrimitiveType.Cylinder, root, p + new Vector3(R(-4f, 4f), 0.5f, R(-4f, 4f)), new Vector3(2.6f, 0.45f, 2.6f) * s, dark, null, false, null);
            tire.transform.localRotation = Quaternion.Euler(R(-15f, 15f), 0f, R(-15f, 15f));
            if (meshy)
            {
                MeshyWorld.Hide(pipe);
                MeshyWorld.Hide(beam);
                MeshyWorld.Hide(tire);
                Collider col = pipe.GetComponent<Collider>();
                if (col != null) col.enabled = false;
            }
        }

        /// <summary>
        /// Car wreck pivot at local p with the given yaw and a random roll of up to 12 either way;
        /// body, cabin and four wheels are then dressed with a car model.
        /// </summary>
        private void Wreck(Vector3 p, float yaw, Material body, Material dark, Material rust)
        {
            Transform car = new GameObject("Chatarra coche").transform;
            car.SetParent(root, false);
            car.localPosition = p;
            car.localRotation = Quaternion.Euler(0f, yaw, Random.Range(-12f, 12f));
            Shapes.Make(PrimitiveType.Cube, car, new Vector3(0f, 1.6f, 0f), new Vector3(4.5f, 1.8f, 9f), body, null, true, null);
            Shapes.Make(PrimitiveType.Cube, car, new Vector3(0f, 3.1f, -0.8f), new Vector3(4f, 1.4f, 4.5f), rust, null, false, null);
            // w < 2 puts a wheel on the left and even w at the front: w 0 is (-2.4, 3) and w 3 is
            // (2.4, -3); the 90° roll stands each cylinder on its side.
            for (int w = 0; w < 4; w++)
            {
                Shapes.Make(PrimitiveType.Cylinder, car, new Vector3(w < 2 ? -2.4f : 2.4f, 0.9f, w % 2 == 0 ? 3f : -3f), new Vector3(1.8f, 0.4f, 1.8f), dark, null, false, null)
                    .transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            }
            MeshyWorld.Dress(car, "d_coche", MeshyWorld.Fit.Long, 0f, 1f, false, null, null);
        }

        /// <summary>
        /// Builds a core: a pivot 2.6 above local holding the gem (or its model) and a light, plus
        /// a beam parented to root so it stays upright while TickCavern spins the pivot; the new
        /// Core is added to cores with its zone from ZoneOf.
        /// </summary>
        private Core AddCore(Vector3 local, int kind, Material m, Material beamMat)
        {
            GameObject go = new GameObject("Nucleo");
            go.transform.SetParent(root, false);
            go.transform.localPosition = local + new Vector3(0f, 2.6f, 0f);
            GameObject gem = Shapes.Make(PrimitiveType.Cube, go.transform, Vector3.zero, Vector3.one * 2.2f, m, null, false, null);
            gem.transform.localRotation = Quaternion.Euler(45f, 0f, 45f);
            if (MeshyWorld.PutGlow(go.transform, "e_nucleo_madriguera", MeshyWorld.Fit.Height, new Bounds(new Vector3(0f, -0.6f, 0f), new Vector3(3f, 4f, 3f)), Color.white, 0.8f, 0f, 1f) != null)
                MeshyWorld.Hide(gem);
            // Cylinder of half height 40 centred at y 40, so the beam runs from the floor to 80.
            Transform beam = Shapes.Make(PrimitiveType.Cylinder, root, local + new Vector3(0f, 40f, 0f), new Vector3(1.1f, 40f, 1.1f), beamMat, null, false, null).transform;
            Light light = new GameObject("Luz nucleo").AddComponent<Light>();
            light.type = LightType.Point;
            light.transform.SetParent(go.transform, false);
            light.intensity = 3f;
            light.range = 26f;
            light.color = CoreColor;
            Core core = new Core { pos = local, kind = kind, zone = ZoneOf(local), t = go.transform, beam = beam };
            cores.Add(core);
            return core;
        }

        /// <summary>
        /// Quadrant by sign: x &lt; 0 gives 0 when z &lt; 0, else 1; otherwise 2 when z ≥ 0, else
        /// 3. Points on x = 0 fall on the +x side.
        /// </summary>
        private static int ZoneOf(Vector3 p)
        {
            if (p.x < 0f) return p.z < 0f ? 0 : 1;
            return p.z >= 0f ? 2 : 3;
        }

        /// <summary>
        /// Rebuilds the cavern under root and resets every cavern field first, since the same
        /// fields survive from the last run.
        /// </summary>
        private void BuildCavern(GameManager gm)
        {
            cores.Clear();
            packs.Clear();
            presses.Clear();
            pads.Clear();
            ambushEnemies.Clear();
            coresTaken = packsCleared = npcTalks = 0;
            lasersOn = true;
            trapRevealed = nestOpen = bossSpawned = inAmbush = false;
            ambushFrom = pressPin = pressLoose = -1;
            padCooldown = 0f;
            nestBeam = null;
            // The objective card shows for 10 s after entry.
            objectiveUntil = Time.time + 10f;
            ambushCenter = new Vector3(0f, -40f, 0f);

            // Fresh seed from UnityEngine.Random, so each entry lays out differently while the
            // rest of the build stays reproducible from this one rng.
            System.Random rng = new System.Random(Random.Range(1, int.MaxValue));
            float R(float a, float b) { return a + (float)rng.NextDouble() * (b - a); }

            // Lamp colour moves 25% toward red per tier, half-way at tier 2.
            Color lampCol = Color.Lerp(Lamp[CavernIndex], new Color(1f, 0.2f, 0.2f), Tier * 0.25f);
            Material floor = Mats.Solid(Tint[CavernIndex] * 0.6f, 0.1f, 0.2f);
            Material wall = Mats.Solid(Tint[CavernIndex], 0.1f, 0.2f);
            Material scrap = Mats.Solid(new Color(0.45f, 0.45f, 0.48f), 0.6f, 0.35f);
            Material rust = Mats.Solid(new Color(0.45f, 0.25f, 0.12f), 0.3f, 0.2f);
            Material dark = Mats.Solid(new Color(0.12f, 0.12f, 0.13f), 0.2f, 0.3f);
            Material paint = Mats.Solid(new Color(0.75f, 0.55f, 0.15f), 0.3f, 0.4f);
            Material warn = Mats.Glow(new Color(1f, 0.6f, 0.15f), 2f);
            Material fire = Mats.Glow(new Color(1f, 0.5f, 0.15f), 3f);
            Material crack = Mats.Glow(new Color(1f, 0.8f, 0.35f), 2.6f);
            Material laser = Glows.Energy(new Color(1f, 0.15f, 0.1f), 2.4f, 0.8f, 0.6f);
            Material gate = Glows.Energy(new Color(1f, 0.3f, 0.35f), 1.8f, 0.5f, 0.6f);
            Material exit = Glows.Energy(new Color(0.7f, 0.3f, 1f), 1.8f, 0.5f, 0.6f);
            Material coreMat = Mats.Glow(CoreColor, 2.5f);
            Material beamMat = Glows.Energy(CoreColor, 1.6f, 0.5f, 0.5f);
            padTrapMat = Glows.Energy(new Color(1f, 0.25f, 0.2f), 2f, 0.6f, 0.6f);

            // Suelo, muro exterior y muros en cruz entre las 4 zonas (con un paso en cada brazo)
            MeshyWorld.Floor(Shapes.Make(PrimitiveType.Cube, root, new Vector3(0f, -1f, 0f), new Vector3(CHalf * 2f, 2f, CHalf * 2f), floor, null, true, "Suelo"), "crater", CavernFloorTint, 16f, 0.2f);
            // Sides -1 and +1 give the four outer walls.
            for (int side = -1; side <= 1; side += 2)
            {
                CrossWall(new Vector3(side * CHalf, 0f, -CHalf), new Vector3(side * CHalf, 0f, CHalf), wall);
                CrossWall(new Vector3(-CHalf, 0f, side * CHalf), new Vector3(CHalf, 0f, side * CHalf), wall);
            }
            // Each axis arm has wall from 37 to 94 and from 122 to 180, leaving the 94..122 gap as
            // the passage between neighbouring zones; inside 37 is the nest ring.
            for (int k = 0; k < 4; k++)
            {
                Vector3 dir = Quaternion.Euler(0f, k * 90f, 0f) * Vector3.forward;
                CrossWall(dir * 37f, dir * 94f, wall);
                CrossWall(dir * 122f, dir * CHalf, wall);
            }

            // Nido del centro: anillo con una puerta hacia la Chatarrería
            for (int k = 0; k < 16; k++)
            {
                float ang = k * Mathf.PI * 2f / 16f;
                bool door = k == 10;
                GameObject seg = Shapes.Make(PrimitiveType.Cube, root, new Vector3(Mathf.Sin(ang) * 36f, 9f, Mathf.Cos(ang) * 36f), new Vector3(15f, CWall, 3f),
                    door ? gate : wall, Quaternion.Euler(0f, ang * Mathf.Rad2Deg, 0f), true, door ? "PuertaNido" : null);
                if (door)
                {
                    nestGate = seg.transform;
                    MeshyWorld.Gate(seg, gate, 0f);
                }
                else
                {
                    MeshyWorld.WallTiles(seg, "e_pared_madriguera", new Vector3(0f, 0f, 1f), null, 1, true);
                }
            }

            // Luz y manada por zona
            for (int z = 0; z < 4; z++)
            {
                Light light = new GameObject("Luz " + ZoneNames[z]).AddComponent<Light>();
                light.type = LightType.Point;
                light.transform.SetParent(root, false);
                light.transform.localPosition = ZoneCenters[z] + new Vector3(0f, 30f, 0f);
                light.intensity = 2f;
                light.range = 150f;
                light.color = lampCol;
                Vector3 p = ZoneCenters[z] + new Vector3(R(-12f, 12f), 0f, R(-12f, 12f));
                // Packs closer than 100 to the entrance are pushed out to exactly 100 along the
                // same direction; zone 0's center lies about 69 away, so its pack is always
                // pushed.
                if ((p - Entrance).magnitude < 100f) p = Entrance + (p - Entrance).normalized * 100f;
                packs.Add(new Pack { pos = p });
            }

            // Fundición: el horno y tres prensas (TickCavern las mueve; sin colisionador, el empuje va a mano)
            Transform horno = Shapes.Pivot("Horno", root, Sc(58f, 34f), null);
            GameObject hornoBody = Shapes.Make(PrimitiveType.Cube, horno, new Vector3(0f, 3f, 0f), new Vector3(9f, 6f, 9f), dark, null, true, null);
            GameObject chimney = Shapes.Make(PrimitiveType.Cylinder, horno, new Vector3(HornoChimX, 6.1f, 0f), new Vector3(3f, 6.1f, 3f), rust, null, true, null);
            Shapes.Make(PrimitiveType.Sphere, horno, HornoFire, Vector3.one * HornoFireSize, fire, null, false, null);
            if (MeshyWorld.Put(horno, "d_horno", MeshyWorld.Fit.Stretch, HornoBox, 0f, 1f, null) != null)
            {
                MeshyWorld.Hide(hornoBody);
                MeshyWorld.Hide(chimney);
            }
            // Three presses, each with a warning square on the floor and a head pivot starting at
            // local height 6, the raised height TickCavern returns it to.
            foreach (Vector3 p in new Vector3[] { Sc(42f, 40f), Sc(70f, 46f), Sc(50f, 62f) })
            {
                Shapes.Make(PrimitiveType.Cube, root, p + new Vector3(0f, 0.05f, 0f), new Vector3(9f, 0.1f, 9f), warn, null, false, null);
                Transform press = Shapes.Pivot("Prensa", root, p + new Vector3(0f, 6f, 0f), null);
                Shapes.Make(PrimitiveType.Cube, press, Vector3.zero, new Vector3(8f, 3f, 8f), scrap, null, false, null);
                Shapes.Make(PrimitiveType.Cylinder, press, new Vector3(0f, 11.5f, 0f), new Vector3(1.6f, 10f, 1.6f), dark, null, false, null);
                MeshyWorld.Dress(press, "d_prensa", MeshyWorld.Fit.Footprint, 0f, 1f, false, null, null);
                presses.Add(press);
            }

            // Coches en los Túneles de Cables y chatarra suelta
            foreach (Vector3 p in new Vector3[] { Sc(-62f, 40f), Sc(-44f, 70f), Sc(-30f, 46f), Sc(-70f, 12f) })
                Wreck(p, R(0f, 360f), paint, dark, rust);
            // Up to 40 candidate piles; candidates near the entrance, within 10 of either axis
            // where the cross walls run, or near a keep point are skipped, so fewer may appear.
            for (int k = 0; k < 40; k++)
            {
                Vector3 p = new Vector3(R(-CHalf + 12f, CHalf - 12f), 0f, R(-CHalf + 12f, CHalf - 12f));
                if ((p - Entrance).magnitude < 30f || Mathf.Abs(p.x) < 10f || Mathf.Abs(p.z) < 10f || CavernKeepClear(p, 18f)) continue;
                ScrapPile(p, R(0.8f, 1.4f), rng, scrap, rust, dark, paint);
            }

            // Portales de colores, uno por zona (uno de ellos es la trampa)
            trapPad = rng.Next(4);
            for (int p = 0; p < 4; p++)
            {
                GameObject pad = Shapes.Make(PrimitiveType.Cylinder, root, PadPos[p] + new Vector3(0f, 0.1f, 0f), new Vector3(7f, 0.15f, 7f), Glows.Energy(PadColors[p], 1.8f, 0.5f, 0.6f), null, false, "Portal " + PadNames[p]);
                MeshyWorld.Pad(pad, "e_plataforma_portal", 0.9f, PadColors[p]);
                pads.Add(pad.transform);
            }

            // Núcleos en 3 de las 4 zonas: uno con mini-jefe, uno tras láseres y uno tras un muro agrietado
            List<Vector3> coreSpots = new List<Vector3> { Sc(-72f, 74f), Sc(72f, -74f), Sc(76f, 76f), Sc(-76f, -36f) };
            List<int> kinds = new List<int> { 0, 1, 2 };
            Shuffle(coreSpots, rng);
            Shuffle(kinds, rng);
            for (int k = 0; k < 3; k++)
            {
                Vector3 p = coreSpots[k];
                Core core = AddCore(p, kinds[k], coreMat, beamMat);
                if (core.kind == 1)
                {
                    core.block = Shapes.Pivot("Laseres", root, p, null).gameObject;
                    // Ten laser posts on a radius-7 ring under core.block; the switch destroys the
                    // whole block.
                    for (int b = 0; b < 10; b++)
                    {
                        float ang = b * Mathf.PI * 2f / 10f;
                        Shapes.Make(PrimitiveType.Cylinder, core.block.transform, new Vector3(Mathf.Sin(ang) * 7f, 5f, Mathf.Cos(ang) * 7f), new Vector3(0.35f, 5f, 0.35f), laser, null, true, null);
                    }
                }
                else if (core.kind == 2)
                {
                    // Nicho cerrado; el muro agrietado mira hacia el centro
                    float f = Mathf.Sign(p.z);
                    CrossWall(p + new Vector3(-12f, 0f, -12f), p + new Vector3(-12f, 0f, 12f), wall);
                    CrossWall(p + new Vector3(12f, 0f, -12f), p + new Vector3(12f, 0f, 12f), wall);
                    CrossWall(p + new Vector3(-12f, 0f, 12f * f), p + new Vector3(12f, 0f, 12f * f), wall);
                    crackPos = p - new Vector3(0f, 0f, 12f * f);
                    crackWall = Shapes.Make(PrimitiveType.Cube, root, crackPos + new Vector3(0f, 9f, 0f), new Vector3(24f, CWall, 3f), rust, null, true, "Muro agrietado").transform;
                    // Three glowing strips inside the cracked wall, stepped and rotated to read as
                    // a crack.
                    for (int c = 0; c < 3; c++)
                        Shapes.Make(PrimitiveType.Cube, crackWall, new Vector3(-0.2f + c * 0.2f, 0.1f - c * 0.1f, 0f), new Vector3(0.015f, 0.5f, 1.2f), crack, Quaternion.Euler(0f, 0f, 20f - c * 20f), false, null);
                }
            }

            // Interruptor de los láseres, siempre en otra zona; su primer hijo es la luz que se apaga
            Core lasered = cores.Find(c => c.kind == 1);
            List<Vector3> switchSpots = new List<Vector3> { Sc(-93f, 40f), Sc(93f, -44f), Sc(-30f, 82f), Sc(30f, -84f) };
            switchSpots.RemoveAll(s => ZoneOf(s) == lasered.zone);
            // The switch spot is also drawn from rng.
            switchPos = switchSpots[rng.Next(switchSpots.Count)];
            switchT = Shapes.Pivot("Interruptor", root, switchPos, null);
            Shapes.Make(PrimitiveType.Sphere, switchT, new Vector3(0f, 5.2f, 0f), Vector3.one * 1.2f, laser, null, false, "Luz");
            GameObject console = Shapes.Make(PrimitiveType.Cube, switchT, new Vector3(0f, 2.2f, 0f), new Vector3(3f, 4.4f, 2f), dark, null, true, null);
            if (MeshyWorld.Put(switchT, "d_interruptor", MeshyWorld.Fit.Height, new Bounds(new Vector3(0f, 2.2f, 0f), new Vector3(3f, 4.4f, 2f)), 0f, 1f, null) != null)
                MeshyWorld.Hide(console);

            // Foso de la emboscada, bajo la caverna
            MeshyWorld.Floor(Shapes.Make(PrimitiveType.Cube, root, ambushCenter + new Vector3(0f, -1f, 0f), new Vector3(64f, 2f, 64f), floor, null, true, "Suelo"), "crater", CavernFloorTint, 16f, 0.2f);
            for (int side = -1; side <= 1; side += 2)
            {
                CrossWall(ambushCenter + new Vector3(side * 32f, 0f, -32f), ambushCenter + new Vector3(side * 32f, 0f, 32f), wall);
                CrossWall(ambushCenter + new Vector3(-32f, 0f, side * 32f), ambushCenter + new Vector3(32f, 0f, side * 32f), wall);
            }
            Light pit = new GameObject("Luz emboscada").AddComponent<Light>();
            pit.type = LightType.Point;
            pit.transform.SetParent(root, false);
            pit.transform.localPosition = ambushCenter + new Vector3(0f, 24f, 0f);
            pit.intensity = 2.4f;
            pit.range = 80f;
            pit.color = new Color(1f, 0.35f, 0.3f);

            // Explorador y portal de salida junto a la entrada
            npc = Props.Person(root, "Explorador", Entrance + new Vector3(10f, 0f, 8f),
                Mats.Solid(new Color(0.3f, 0.38f, 0.25f), 0.15f, 0.3f), Mats.Solid(new Color(0.85f, 0.6f, 0.2f), 0.15f, 0.3f),
                Mats.Solid(new Color(0.8f, 0.62f, 0.5f), 0.15f, 0.3f), Mats.Solid(new Color(0.25f, 0.2f, 0.15f), 0.15f, 0.3f),
                Mats.Solid(new Color(0.3f, 0.3f, 0.32f), 0.15f, 0.3f), 0f, "aldeano", true);
            // Exit pad beside the entrance; BossDefeatedCavern later moves it into the nest.
            exitPortal = Shapes.Make(PrimitiveType.Cylinder, root, Entrance + new Vector3(-8f, 0.1f, -8f), new Vector3(7f, 0.15f, 7f), exit, null, false, null).transform;
            MeshyWorld.Pad(exitPortal.gameObject, "e_plataforma_salida", 0.9f, null);
        }

        /// <summary>
        /// Per-frame cavern logic: fall recovery, packs, cores, presses, floor traps, pads, ambush
        /// exit, nest boss, chest, then the interact key. It ends the run when no beast is
        /// deployed.
        /// </summary>
        private void TickCavern(GameManager gm)
        {
            if (gm.Deployed == null) { End(false); return; }
            BeastController me = gm.Deployed;
            Vector3 pos = me.transform.position;
            Vector3 local = pos - origin;
            enemies.RemoveAll(e => e == null || !e.IsAlive);
            ambushEnemies.RemoveAll(e => e == null || !e.IsAlive);
            // The player is caught 12 below the floor outside the ambush, or 70 below inside it
            // because the pit floor is at -40; they return to the entrance or to the pit center.
            if (pos.y < FloorY - 70f || !inAmbush && pos.y < FloorY - 12f)
                me.TeleportTo(W(inAmbush ? ambushCenter : Entrance) + new Vector3(0f, 2f, 0f), me.transform.rotation);
            foreach (BeastController e in enemies)
            {
                bool ambusher = ambushEnemies.Contains(e);
                // Each enemy uses its own floor: ambushers fall out below -65 (-40 - 25), others
                // below -25; they go back to their AI home if they have one.
                if (FellOut(e, FloorY + (ambusher ? ambushCenter.y : 0f) - 25f))
                {
                    WildBeastAI ai = e.GetComponent<WildBeastAI>();
                    e.TeleportTo(ai != null ? ai.Home : W(ambusher ? ambushCenter : Entrance) + new Vector3(0f, 2f, 0f), e.transform.rotation);
                }
            }

            padCooldown -= Time.deltaTime;
            // Cavern level, at least 1; tier 0 gives 3 and tier 1 gives 15.
            int lvl = Mathf.Max(LevelOf(Index, Tier), 1);
            foreach (Pack pack in packs)
            {
                // A pack spawns once, when the player is within 80 of it and outside the ambush;
                // Random.Range(0, 3) gives 0..2, so tier 1 spawns 4 to 6 members.
                if (!pack.spawned && !inAmbush && (local - pack.pos).magnitude < 80f)
                {
                    pack.spawned = true;
                    int n = 3 + Tier + Random.Range(0, 3);
                    for (int k = 0; k < n; k++)
                    {
                        string native = LocalSpecies();
                        // About 35% of members use the local species when there is one; the rest
                        // follow the level.
                        string sp = native != null && Random.value < 0.35f ? native : WildSpawner.SpeciesForLevel(lvl);
                        // Tier 2 members get a random trait 1..3, lower tiers pass -1.
                        BeastController b = gm.Spawner.SpawnExtra(W(pack.pos) + new Vector3(Random.Range(-10f, 10f), 2f, Random.Range(-10f, 10f)), lvl, sp, false, Tier >= 2 ? Random.Range(1, 4) : -1, true);
                        if (b != null) { pack.members.Add(b); enemies.Add(b); }
                    }
                }
                // TrueForAll on an empty list is true, so a pack whose spawns all returned null
                // clears on the next check.
                if (pack.spawned && !pack.cleared && pack.members.TrueForAll(b => b == null || !b.IsAlive))
                {
                    pack.cleared = true;
                    packsCleared++;
                    // The second cleared pack reveals the trap pad unless the ambush already did;
                    // every other clear only shows the count.
                    if (packsCleared == 2 && !trapRevealed) RevealTrapPad(gm, L.T("Un terminal se encendió al limpiar la zona"));
                    else gm.Toast(L.T("Manada derrotada (") + packsCleared + "/" + packs.Count + ")", 2.5f);
                }
            }

            foreach (Core core in cores)
            {
                if (core.taken) continue;
                core.t.Rotate(0f, 70f * Time.deltaTime, 0f);
                float dist = (local - core.pos).magnitude;
                // The mini-boss spawns once, when the player first comes within 40; before that
                // CoreFree is false even though there is no guard.
                if (core.kind == 0 && !core.guardSpawned && dist < 40f)
                {
                    core.guardSpawned = true;
                    // Guard level is lvl + 2, capped at 100, with a random trait.
                    core.guard = gm.Spawner.SpawnExtra(W(core.pos) + new Vector3(0f, 2f, 8f), Mathf.Min(100, lvl + 2), LocalSpecies() ?? "garra", true, Random.Range(1, 4), true);
                    if (core.guard != null) enemies.Add(core.guard);
                    gm.Toast(L.T("¡Un mini-jefe cuida este núcleo! Derrótalo para tomarlo."), 4f);
                    Sfx.Play2D(Sfx.Special, 0.7f);
                }
                // The core is taken once unlocked and the player is within radius + 4 of its floor
                // position, measured in 3D.
                if (CoreFree(core) && dist < me.Radius + 4f)
                {
                    core.taken = true;
                    coresTaken++;
                    Destroy(core.t.gameObject);
                    if (core.beam != null) Destroy(core.beam.gameObject);
                    gm.Toast(L.T("¡Núcleo ") + coresTaken + L.T(" de 3!") + (coresTaken < 3 ? L.T(" Busca las otras columnas de luz verde.") : ""), 4f);
                    Sfx.Play2D(Sfx.Coin, 1f);
                    // The third core opens the nest.
                    if (coresTaken == 3) OpenNest(gm);
                }
            }

            // Prensas: aplastan al que pilla debajo y empujan al que se mete de lado
            for (int k = 0; k < presses.Count; k++)
            {
                Transform press = presses[k];
                bool down = Mathf.Sin(Time.time * 1.6f + k * 2.1f) > 0.55f;
                Vector3 pp = press.localPosition;
                float gap = pp.y - 1.5f;
                Vector2 off = new Vector2(local.x - pp.x, local.z - pp.z);
                // Squashing uses a narrow square of half size 4 + 0.3 r and pushing a wider one of
                // 4 + 0.9 r; with radius 5 these are 5.5 and 8.5.
                float hitHalf = 4f + me.Radius * 0.3f;
                float pushHalf = 4f + me.Radius * 0.9f;
                // under only compares height; off is the player's XZ offset from the press center.
                bool under = me.IsAlive && local.y < gap + 1f;
                bool hit = under && Mathf.Abs(off.x) < hitHalf && Mathf.Abs(off.y) < hitHalf;
                // A pin ends as soon as the head stops being driven down or the player dies, and
                // that press becomes the loose one.
                if (pressPin == k && (!down || !me.IsAlive))
                {
                    pressPin = -1;
                    pressLoose = k;
                }
                // Clearance expected after this frame's 30-per-second descent.
                float next = down ? Mathf.Max(0f, gap - Time.deltaTime * 30f) : gap;
                // A new pin needs no active pin, a descending head over the player, a next
                // clearance at or below the player's height, and a current gap above 60% of the
                // squashed height.
                if (pressPin < 0 && down && hit && next <= me.Height && gap > BeastSquash.FlatHeight(me) * 0.6f)
                {
                    pressPin = k;
                    me.TeleportTo(me.transform.position, me.transform.rotation);
                    // Damage is 25% of max hp plus 5% per tier, so 35% on tier 2.
                    me.TakeDamage(me.stats.maxHp * (0.25f + Tier * 0.05f), pos, null);
                    Vector3 at = W(new Vector3(pp.x, 0.2f, pp.z));
                    Effects.Ring(at, 9f, new Color(1f, 0.7f, 0.3f), 26);
                    Effects.Spark(pos + Vector3.up * 0.8f, new Color(1f, 0.9f, 0.6f), 3.5f, 0.3f);
                    Sfx.PlayAt(Sfx.Explosion, at, 0.9f, 0.1f);
                    ThirdPersonCamera.Shake(0.6f, 0.4f);
                }
                bool pinned = pressPin == k && me.IsAlive;
                // Raised heads return to 6; a head over a pinned player stops at 1.5 plus the
                // squashed height, any other lowered head goes down to 1.5. Heads fall at 30 and
                // rise at 6 per second.
                float target = !down ? 6f : pinned ? 1.5f + BeastSquash.FlatHeight(me) : 1.5f;
                pp.y = Mathf.MoveTowards(pp.y, target, Time.deltaTime * (target < pp.y ? 30f : 6f));
                press.localPosition = pp;
                gap = pp.y - 1.5f;
                bool near = Mathf.Abs(off.x) < pushHalf && Mathf.Abs(off.y) < pushHalf;
                // The loose state ends when the head comes down again, the player leaves the push
                // square, or the gap clears 105% of the player's height.
                if (pressLoose == k && (down || !near || gap >= me.Height * 1.05f)) pressLoose = -1;
                // Pinned players are held at the gap, a loose press only caps the player's height,
                // and otherwise a head that is too low shoves the player out.
                if (pinned)
                {
                    BeastSquash.Hold(me, gap);
                }
                else if (pressLoose == k)
                {
                    BeastSquash.Ceiling(me, gap);
                }
                else if (under && gap < me.Height * 0.95f)
                {
                    // px and pz are how deep the player sits inside the push square; with pushHalf
                    // 8.5 and offset (7, 2) they are 1.5 and 6.5, so the shove is 1.5 along +x,
                    // the shorter way out.
                    float px = pushHalf - Mathf.Abs(off.x);
                    float pz = pushHalf - Mathf.Abs(off.y);
                    if (px > 0f && pz > 0f)
                    {
                        Vector3 push = px < pz ? new Vector3(Mathf.Sign(off.x) * px, 0f, 0f) : new Vector3(0f, 0f, Mathf.Sign(off.y) * pz);
                        me.TeleportTo(me.transform.position + push, me.transform.rotation);
                    }
                }
            }

            // Floor damage ticks every 0.25 s for 2.5% of max hp plus 0.8% per tier, which is 10%
            // per second on tier 0; companions take the same share of their own hp.
            trapTick -= Time.deltaTime;
            if (trapTick <= 0f)
            {
                trapTick = 0.25f;
                float dmg = 0.025f + Tier * 0.008f;
                if (InTrap(pos)) me.TakeDamage(me.stats.maxHp * dmg, pos, null);
                foreach (BeastController c in gm.Companions)
                {
                    if (c != null && InTrap(c.transform.position))
                        c.TakeDamage(c.stats.maxHp * dmg, c.transform.position, null);
                }
            }

            // Pads work only outside the ambush; standing within 4.5 of one in XZ fires it and
            // sets the 2 s pad cooldown.
            if (!inAmbush && padCooldown <= 0f)
            {
                for (int p = 0; p < pads.Count; p++)
                {
                    Vector3 dp = local - PadPos[p];
                    dp.y = 0f;
                    if (dp.magnitude > 4.5f) continue;
                    padCooldown = 2f;
                    if (p == trapPad)
                    {
                        StartAmbush(gm, p);
                        break;
                    }
                    // The destination is the next pad, skipping the trap pad; with trap 1, pad 0
                    // leads to pad 2 and pad 3 leads to pad 0.
                    int to = (p + 1) % 4;
                    if (to == trapPad) to = (to + 1) % 4;
                    if (to == p) to = (to + 1) % 4;
                    // Arrival is 9 along +z from the destination pad, outside its 4.5 trigger.
                    TeleportParty(gm, W(PadPos[to]) + new Vector3(0f, 2f, 9f));
                    gm.Toast(L.T("Portal ") + L.T(PadNames[p]) + " → " + ZoneNames[ZoneOf(PadPos[to])], 3f);
                    Sfx.Play2D(Sfx.Special, 0.5f);
                    break;
                }
            }

            // When every ambusher is dead the ambush ends, the trap pad is revealed if it was not,
            // and the party returns 10 along +z from the pad they stepped on.
            if (inAmbush && ambushEnemies.Count == 0)
            {
                inAmbush = false;
                if (!trapRevealed) RevealTrapPad(gm, L.T("Ya sé cuál es el portal trampa"));
                TeleportParty(gm, W(PadPos[ambushFrom]) + new Vector3(0f, 2f, 10f));
                gm.Toast(L.T("¡Saliste de la emboscada!"), 3f);
            }

            // The nest boss spawns when the player first comes within 17 of the center in XZ after
            // the nest opens.
            if (nestOpen && !bossSpawned && !inAmbush && new Vector2(local.x, local.z).magnitude < 17f)
                SpawnNestBoss(gm, lvl);
            // The fight counts as won when enemies is empty, and that list also holds any pack or
            // guard enemies still alive elsewhere in the cavern.
            if (bossSpawned && !bossDead && enemies.Count == 0)
                BossDefeatedCavern(gm);

            if (chest != null && !looted)
            {
                chest.Rotate(0f, 40f * Time.deltaTime, 0f);
                Vector3 dc = pos - chest.position;
                dc.y = 0f;
                // The chest is taken by touch, within radius + 4 in XZ.
                if (dc.magnitude < me.Radius + 4f) Loot(gm);
            }

            // Only the highest-priority interaction in reach is acted on: explorer, switch,
            // cracked wall, then exit.
            if (GInput.Down(GKey.Interact))
            {
                string what = NearestInteraction(gm, out string label);
                if (what == "npc")
                {
                    TalkNpc(gm);
                    return;
                }
                if (what == "switch")
                {
                    // Turning the switch off is permanent: the laser blocks are destroyed and the
                    // switch's first child, its light sphere, is removed.
                    lasersOn = false;
                    foreach (Core core in cores)
                        if (core.block != null) Destroy(core.block);
                    gm.Toast(L.T("Interruptor activado: se apagaron los láseres de la ") + ZoneNames[cores.Find(c => c.kind == 1).zone] + ".", 4f);
                    Sfx.Play2D(Sfx.Mission, 1f);
                    if (switchT != null && switchT.childCount > 0) Destroy(switchT.GetChild(0).gameObject);
                    return;
                }
                if (what == "crack")
                {
                    // Breaking the wall sets crackWall to null, which both unlocks the kind-2 core
                    // and removes the crack prompt.
                    Destroy(crackWall.gameObject);
                    crackWall = null;
                    gm.Toast(L.T("¡El muro agrietado se vino abajo! Hay un núcleo adentro."), 4f);
                    Sfx.Play2D(Sfx.Special, 1f);
                    return;
                }
                if (what == "exit") ExitByPortal();
            }
        }

        /// <summary>
        /// Kind 0 needs the guard spawned and dead or gone; kind 1 needs the lasers off; any other
        /// kind needs the cracked wall broken.
        /// </summary>
        private bool CoreFree(Core c)
        {
            if (c.kind == 0) return c.guardSpawned && (c.guard == null || !c.guard.IsAlive);
            if (c.kind == 1) return !lasersOn;
            return crackWall == null;
        }

        /// <summary>
        /// Returns the first interaction in reach as a key and fills label with its prompt;
        /// explorer, switch and crack use 3D local distance, the exit uses XZ only.
        /// </summary>
        private string NearestInteraction(GameManager gm, out string label)
        {
            label = null;
            Vector3 local = gm.Deployed.transform.position - origin;
            float r = gm.Deployed.Radius;
            if (npc != null && (local - npc.localPosition).magnitude < r + 7f)
            {
                label = L.T("[E] Hablar con el explorador");
                return "npc";
            }
            // The switch is only offered while the lasers are on.
            if (lasersOn && switchT != null && (local - switchPos).magnitude < r + 6f)
            {
                label = L.T("[E] Activar el interruptor");
                return "switch";
            }
            if (crackWall != null && (local - crackPos).magnitude < r + 7f)
            {
                label = L.T("[E] Romper el muro agrietado");
                return "crack";
            }
            if (exitPortal != null)
            {
                Vector3 d = gm.Deployed.transform.position - exitPortal.position;
                d.y = 0f;
                if (d.magnitude < r + 3.5f)
                {
                    // The exit label warns that progress is lost until the chest has been taken.
                    label = looted ? L.T("[E] Salir de la mazmorra") : L.T("[E] Salir (pierdes el progreso)");
                    return "exit";
                }
            }
            return null;
        }

        /// <summary>
        /// Cycles hints: the first talk names the walled core's zone, the second the lasered core's
        /// zone and the switch's zone, and every later talk repeats the trap pad hint.
        /// </summary>
        private void TalkNpc(GameManager gm)
        {
            Core walled = cores.Find(c => c.kind == 2);
            Core lasered = cores.Find(c => c.kind == 1);
            npcTalks++;
            string line = npcTalks == 1
                ? L.T("Explorador: «¡Por fin alguien! Los NÚCLEOS son esos cristales verdes con una columna de luz. Junta los 3 y se abre el Nido del centro. Uno está en ") + ZoneNames[walled.zone] + L.T(", detrás de un muro agrietado.»")
                : npcTalks == 2
                    ? L.T("Explorador: «El núcleo de ") + ZoneNames[lasered.zone] + L.T(" está tras unos láseres rojos. El interruptor que los apaga está en ") + ZoneNames[ZoneOf(switchPos)] + ".»"
                    : L.T("Explorador: «Ojo con los portales: uno te manda a una emboscada. Cuando limpies un par de manadas, un terminal te dirá cuál es.»");
            gm.Say(line, 10f, true);
            Sfx.Play2D(Sfx.Click, 1f);
        }

        /// <summary>
        /// Marks the trap pad red by swapping its renderer material and reglowing its model child;
        /// the range check skips the recolour if the pad list is shorter than trapPad.
        /// </summary>
        private void RevealTrapPad(GameManager gm, string why)
        {
            trapRevealed = true;
            if (trapPad >= 0 && trapPad < pads.Count)
            {
                Renderer r = pads[trapPad].GetComponent<Renderer>();
                if (r != null) r.sharedMaterial = padTrapMat;
                MeshyWorld.Reglow(pads[trapPad].Find("Meshy_e_plataforma_portal"), "e_plataforma_portal", new Color(1f, 0.25f, 0.2f), 1.2f);
            }
            gm.Toast(why + L.T(": el portal ") + L.T(PadNames[trapPad]).ToUpper() + L.T(" es una trampa (ahora se ve rojo)."), 5f);
            Sfx.Play2D(Sfx.Mission, 0.7f);
        }

        /// <summary>
        /// Sends the party into the pit and rings 6 + 2·Tier enemies of the level's species around
        /// it at radius 18, evenly spaced by angle; they go into both enemies and ambushEnemies.
        /// </summary>
        private void StartAmbush(GameManager gm, int from)
        {
            inAmbush = true;
            ambushFrom = from;
            ambushEnemies.Clear();
            TeleportParty(gm, W(ambushCenter) + new Vector3(0f, 2f, -8f));
            int lvl = Mathf.Max(LevelOf(Index, Tier), 1);
            int n = 6 + Tier * 2;
            for (int k = 0; k < n; k++)
            {
                float ang = k * Mathf.PI * 2f / n;
                BeastController b = gm.Spawner.SpawnExtra(W(ambushCenter) + new Vector3(Mathf.Sin(ang) * 18f, 2f, Mathf.Cos(ang) * 18f), lvl, WildSpawner.SpeciesForLevel(lvl), false, -1, true);
                if (b != null)
                {
                    enemies.Add(b);
                    ambushEnemies.Add(b);
                }
            }
            gm.Toast(L.T("¡EMBOSCADA! El portal ") + L.T(PadNames[from]) + L.T(" era una trampa: derrota a ") + n + L.T(" enemigos para salir."), 5f);
            Sfx.Play2D(Sfx.Special, 0.9f);
        }

        /// <summary>
        /// Moves the player and then places the companions near them.
        /// </summary>
        private void TeleportParty(GameManager gm, Vector3 to)
        {
            gm.Deployed.TeleportTo(to, gm.Deployed.transform.rotation);
            gm.PlaceCompanionNearPlayer();
        }

        /// <summary>
        /// Removes the nest gate and raises a red beam at the center as a marker; SpawnNestBoss
        /// removes the beam.
        /// </summary>
        private void OpenNest(GameManager gm)
        {
            nestOpen = true;
            if (nestGate != null) Destroy(nestGate.gameObject);
            nestBeam = Shapes.Make(PrimitiveType.Cylinder, root, new Vector3(0f, 40f, 0f), new Vector3(2f, 40f, 2f), Glows.Energy(new Color(1f, 0.3f, 0.35f), 2f, 0.6f, 0.6f), null, false, null).transform;
            gm.Say(L.T("¡Los 3 núcleos! La puerta del Nido se abrió: es la columna de luz roja del centro de la caverna."), 8f, true);
            Sfx.Play2D(Sfx.Mission, 1f);
        }

        /// <summary>
        /// Boss level is lvl + 3, plus 2 on tier 2, capped at 100, so tier 0 gives 6; 3 + Tier
        /// escorts stand in a row 7 apart centred on x 0, for 4 escorts at x -10.5, -3.5, 3.5 and
        /// 10.5.
        /// </summary>
        private void SpawnNestBoss(GameManager gm, int lvl)
        {
            bossSpawned = true;
            if (nestBeam != null)
            {
                Destroy(nestBeam.gameObject);
                nestBeam = null;
            }
            string species = LocalSpecies() ?? "garra";
            int bossLvl = Mathf.Min(100, lvl + 3 + (Tier >= 2 ? 2 : 0));
            enemies.Add(gm.Spawner.SpawnExtra(W(new Vector3(0f, 2f, 8f)), bossLvl, species, true, Random.Range(1, 4), true));
            int escort = 3 + Tier;
            for (int k = 0; k < escort; k++)
                enemies.Add(gm.Spawner.SpawnExtra(W(new Vector3((k - (escort - 1) * 0.5f) * 7f, 2f, -2f)), lvl, WildSpawner.SpeciesForLevel(lvl), false, -1, true));
            gm.Toast(L.T("¡LA REINA CHATARRA!") + (Tier > 0 ? " (" + TierNames[Tier] + ")" : ""), 4f);
            Sfx.Play2D(Sfx.Special, 0.9f);
        }

        /// <summary>
        /// Spawns the chest 10 along +z from the nest center and moves the exit pad to 12 on the
        /// other side, inside the nest.
        /// </summary>
        private void BossDefeatedCavern(GameManager gm)
        {
            bossDead = true;
            GameObject box = new GameObject("Cofre");
            box.transform.position = W(new Vector3(0f, 0f, 10f));
            Material glow = Mats.Glow(Tier >= 2 ? new Color(1f, 0.35f, 0.3f) : new Color(1f, 0.8f, 0.3f), 2f);
            Props.Chest(box.transform, Mats.Solid(new Color(0.4f, 0.25f, 0.12f), 0.15f, 0.3f), glow);
            Shapes.Make(PrimitiveType.Sphere, box.transform, new Vector3(0f, 2.6f, 0f), Vector3.one * 0.7f, glow, null, false, null);
            box.transform.SetParent(root, true);
            chest = box.transform;
            if (exitPortal != null) exitPortal.position = W(new Vector3(0f, 0.1f, -12f));
            gm.Say(L.T("¡La Reina Chatarra cayó! Abro el cofre y salgo por el portal del Nido."), 7f, true);
            Sfx.Play2D(Sfx.Mission, 1f);
        }

        /// <summary>
        /// Prompt for the nearest cavern interaction, or null.
        /// </summary>
        private string CavernPrompt(GameManager gm)
        {
            if (gm.Deployed == null) return null;
            NearestInteraction(gm, out string label);
            return label;
        }

        /// <summary>
        /// State text by priority: looted, boss stage, ambush count, nest open, then cores taken.
        /// </summary>
        private string CavernBanner()
        {
            string state = looted ? L.T("completada · sal por el portal del Nido")
                : bossSpawned ? (bossDead ? L.T("¡abre el cofre!") : L.T("¡derrota a la Reina Chatarra!"))
                : inAmbush ? L.T("¡EMBOSCADA! enemigos: ") + ambushEnemies.Count
                : nestOpen ? L.T("el Nido está abierto")
                : L.T("núcleos ") + coresTaken + "/3";
            return UIKit.Col(L.T("MAZMORRA"), new Color(0.75f, 0.4f, 1f)) + "  <b>" + Names[Index] + "</b> " + UIKit.Col(TierNames[Tier], TierColors[Tier]) + "   " + UIKit.Col(state, Color.gray);
        }

        /// <summary>
        /// Draws only the fading objective card; nothing is drawn during the ambush or without a
        /// main camera.
        /// </summary>
        private void CavernGUI(GameManager gm)
        {
            if (!Active || Index != CavernIndex || gm.Deployed == null || inAmbush) return;
            if (Camera.main == null) return;
            UIKit.Begin();
            if (tagStyle == null)
            {
                tagStyle = new GUIStyle(UIKit.Label) { alignment = TextAnchor.MiddleCenter, fontSize = 20, richText = true };
                objStyle = new GUIStyle(UIKit.Label) { alignment = TextAnchor.UpperCenter, fontSize = 26, wordWrap = true, richText = true };
            }
            if (Time.time < objectiveUntil)
            {
                // Alpha stays 1 until the last 0.67 s, then fades to 0.
                float alpha = Mathf.Clamp01((objectiveUntil - Time.time) * 1.5f);
                Rect r = new Rect(UIKit.W * 0.5f - 430f, 170f, 860f, 190f);
                UIKit.Fill(r, new Color(0f, 0f, 0f, 0.72f * alpha));
                Color prev = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, alpha);
                GUI.Label(new Rect(r.x + 20f, r.y + 14f, r.width - 40f, r.height - 20f),
                    "<b>" + UIKit.Col(L.T("OBJETIVO"), UIKit.Accent) + L.T("</b>\nEncuentra los <b>3 NÚCLEOS</b> (cristales verdes con columna de luz) en el orden que quieras.\n")
                    + L.T("Con los 3 se abre el <b>NIDO</b> del centro, donde está el jefe.\nEl explorador de aquí junto te da pistas [E]."), objStyle);
                GUI.color = prev;
            }
        }

        // --- Simulacro del Consejo (examen) ---------------------------------
        private void BuildCouncil(GameManager gm)
        {
            // Resets the drill to phase 0 with 4 s before the squad appears, then builds a round
            // floor, a glowing grid and a 24-segment wall.
            councilSquad.Clear();
            councilBoss = null;
            councilPhase = 0;
            councilDelay = 4f;
            Material floor = Mats.Solid(new Color(0.12f, 0.16f, 0.24f), 0.5f, 0.6f);
            Material line = Glows.Pulse(Mats.Glow(new Color(0.35f, 0.7f, 1f), 1.8f), 0.3f, 0.6f);
            Material wall = Mats.Solid(new Color(0.1f, 0.12f, 0.18f), 0.6f, 0.5f);
            MeshyWorld.Floor(Shapes.Make(PrimitiveType.Cylinder, root, new Vector3(0f, -1f, 0f), new Vector3(120f, 1f, 120f), floor, null, true, "Suelo"), "consejo", new Color(0.75f, 0.85f, 1.1f), 24f, 0.45f);
            // Eleven lines each way, 10 apart, from -50 to 50.
            for (int k = -5; k <= 5; k++)
            {
                Shapes.Make(PrimitiveType.Cube, root, new Vector3(k * 10f, 0.03f, 0f), new Vector3(0.15f, 0.05f, 108f), line, null, false, null);
                Shapes.Make(PrimitiveType.Cube, root, new Vector3(0f, 0.03f, k * 10f), new Vector3(108f, 0.05f, 0.15f), line, null, false, null);
            }
            for (int k = 0; k < 24; k++)
            {
                float ang = k * Mathf.PI * 2f / 24f;
                GameObject seg = Shapes.Make(PrimitiveType.Cube, root, new Vector3(Mathf.Sin(ang) * CouncilR, 8f, Mathf.Cos(ang) * CouncilR), new Vector3(16.5f, 16f, 2f), wall, null, true, null);
                seg.transform.localRotation = Quaternion.Euler(0f, ang * Mathf.Rad2Deg, 0f);
                MeshyWorld.WallTiles(seg, "e_pared_consejo", new Vector3(0f, 0f, -1f), null, 2, false);
                Shapes.Make(PrimitiveType.Cube, seg.transform, new Vector3(0f, 0.45f, -0.6f), new Vector3(1f, 0.04f, 0.2f), line, null, false, null);
            }
            Light light = new GameObject("Luz Simulacro").AddComponent<Light>();
            light.type = LightType.Point;
            light.transform.SetParent(root, false);
            light.transform.localPosition = new Vector3(0f, 36f, 0f);
            light.intensity = 2.6f;
            light.range = 140f;
            light.color = new Color(0.6f, 0.8f, 1f);
        }

        /// <summary>
        /// Phase machine: phase 0 counts down to the squad, phase 1 waits for the squad to die and
        /// counts another 4 s to the boss, phase 2 passes the exam when the boss is dead. Fallen
        /// enemies are put back within 48 of the center.
        /// </summary>
        private void TickCouncil(GameManager gm)
        {
            enemies.RemoveAll(e => e == null || !e.IsAlive);
            councilSquad.RemoveAll(e => e == null || !e.IsAlive);
            foreach (BeastController b in enemies)
            {
                if (FellOut(b, FloorY - 25f))
                {
                    Vector3 p = b.transform.position - origin;
                    p.y = 0f;
                    p = Vector3.ClampMagnitude(p, 48f);
                    b.TeleportTo(W(new Vector3(p.x, 2f, p.z)), b.transform.rotation);
                }
            }
            if (councilPhase == 0)
            {
                councilDelay -= Time.deltaTime;
                if (councilDelay <= 0f) SpawnCouncilSquad(gm);
                return;
            }
            if (councilPhase == 1 && councilSquad.Count == 0)
            {
                // SpawnCouncilSquad reset councilDelay to 4, so the boss appears 4 s after the
                // last squad member dies.
                councilDelay -= Time.deltaTime;
                if (councilDelay <= 0f) SpawnNemesis(gm);
                return;
            }
            if (councilPhase == 2 && (councilBoss == null || !councilBoss.IsAlive))
                ExamBossDown(gm);
        }

        /// <summary>
        /// Five members on an arc 40 out at angles (k - 2) · 0.45 rad, spanning ±0.9 rad around +z;
        /// species come from a shuffled common pool, reused in turn if it holds fewer than five,
        /// with "coloso" when it is empty.
        /// </summary>
        private void SpawnCouncilSquad(GameManager gm)
        {
            councilPhase = 1;
            councilDelay = 4f;
            int lvl = Mathf.Max(1, CurLevel);
            List<string> pool = new List<string>(WildSpawner.CommonSpecies(lvl));
            for (int k = pool.Count - 1; k > 0; k--)
            {
                int j = Random.Range(0, k + 1);
                string tmp = pool[k];
                pool[k] = pool[j];
                pool[j] = tmp;
            }
            // Trait per squad member, giving the pattern 1, 2, 3, 1, 2.
            int[] traits = { 1, 2, 3, 1, 2 };
            for (int k = 0; k < 5; k++)
            {
                float ang = (k - 2) * 0.45f;
                Vector3 at = W(new Vector3(Mathf.Sin(ang) * 40f, 2f, Mathf.Cos(ang) * 40f));
                string species = pool.Count > 0 ? pool[k % pool.Count] : "coloso";
                BeastController b = gm.Spawner.SpawnExtra(at, lvl, species, true, traits[k], true);
                if (b == null) continue;
                councilSquad.Add(b);
                enemies.Add(b);
            }
            gm.Say(L.T("Simulacro: \"Escuadrón de Varkos en el campo.\" Cada bestia tiene un rasgo distinto: Ágil, Blindada o Pesada. Cambio de arma según a quién le disparo."), 9f, true);
            Sfx.Play2D(Sfx.Special, 0.8f);
        }

        /// <summary>
        /// The three static flags shape the next spawn, so they are set just before SpawnExtra; the
        /// boss is BossLevel + 2 capped at 100, gets a nickname and rival AI, and starts a 45 s
        /// overdrive.
        /// </summary>
        private void SpawnNemesis(GameManager gm)
        {
            councilPhase = 2;
            int lvl = BossLevel(Mathf.Max(1, CurLevel)) + 2;
            BeastController.nextSpawnIsTitan = true;
            BeastController.nextSpawnIsRival = true;
            BeastController.nextRivalPaint = 4;
            councilBoss = gm.Spawner.SpawnExtra(W(new Vector3(0f, 3f, 30f)), Mathf.Min(100, lvl), "coloso", true, 2, true);
            if (councilBoss != null)
            {
                councilBoss.data.nickname = L.T("Némesis");
                WildBeastAI ai = councilBoss.GetComponent<WildBeastAI>();
                if (ai != null) ai.MakeRival();
                councilBoss.StartOverdrive(45f);
                enemies.Add(councilBoss);
            }
            gm.Say(L.T("Simulacro: \"") + "Varkos" + L.T(" pilota a ") + L.T("Némesis") + L.T(" en furia.\" Es blindado: el daño Perforante le hace mucho. Apunto a la cabeza."), 9f, true);
            Sfx.Play2D(Sfx.Special, 1f);
        }

        /// <summary>
        /// Banner text for each council phase.
        /// </summary>
        private string CouncilState()
        {
            if (councilPhase == 0) return L.T("preparando el simulacro...");
            if (councilPhase == 1) return L.T("escuadrón ") + councilSquad.Count + "/5";
            return L.T("¡") + L.T("Némesis") + L.T(" en furia!");
        }

        // --- Cripta de los Sellos -------------------------------------------
        private static int FloorOf(Vector3 local)
        {
            // Floor by local z: 60 and above is Atrio (2), -50 up to 60 Galerías (1), below -50
            // Catacumbas (0); the railings stand on the same z lines.
            if (local.z >= 60f) return 2;
            return local.z >= -50f ? 1 : 0;
        }

        /// <summary>
        /// Resets crypt state and lays out three stepped floors, ramps, torches, rubble, tombs,
        /// four seals, four clue engravings, the guardian chamber and the floor packs; one rng
        /// drives every random choice, so spots, symbols, order and clue walls change per entry.
        /// </summary>
        private void BuildCrypt(GameManager gm)
        {
            seals.Clear();
            engravings.Clear();
            tombs.Clear();
            cryptPacks.Clear();
            guardianGroup.Clear();
            guardianPlates.Clear();
            sealsOn = cavadorTalks = guardianPhase = sealPunishes = 0;
            chamberOpen = guardianSpawned = false;
            guardian = null;
            chest = null;
            chamberBeam = null;
            cryptObjectiveUntil = Time.time + 10f;

            System.Random rng = new System.Random(Random.Range(1, int.MaxValue));
            float R(float a, float b) { return a + (float)rng.NextDouble() * (b - a); }
            // N(k) names the seal that must be woken k-th.
            string N(int k) { return L.T("sello ") + SealNames[sealOrder[k]]; }

            Material floor = Mats.Solid(new Color(0.3f, 0.27f, 0.24f), 0.05f, 0.15f);
            Material wall = Mats.Solid(new Color(0.18f, 0.16f, 0.15f), 0.05f, 0.1f);
            Material bone = Mats.Solid(new Color(0.75f, 0.7f, 0.6f), 0.05f, 0.3f);
            Material amber = Mats.Glow(new Color(1f, 0.65f, 0.2f), 2.2f);
            Material torch = Mats.Glow(new Color(1f, 0.5f, 0.15f), 3f);
            Material gate = Glows.Energy(new Color(1f, 0.6f, 0.2f), 1.8f, 0.5f, 0.6f);
            Material crack = Mats.Glow(new Color(1f, 0.8f, 0.35f), 2.6f);
            Material rune = Mats.Glow(new Color(0.95f, 0.75f, 0.4f), 1.8f);
            sealOffMat = Mats.Solid(new Color(0.35f, 0.32f, 0.3f), 0.1f, 0.3f);
            sealOnMat = Mats.Glow(new Color(1f, 0.85f, 0.4f), 3.2f);

            // Tres pisos: Atrio (arriba), Galerías y Catacumbas
            MeshyWorld.Floor(Shapes.Make(PrimitiveType.Cube, root, new Vector3(0f, 13f, 110f), new Vector3(260f, 30f, 100f), floor, null, true, "Suelo"), "cripta", CryptFloorTint, 14f, 0.2f);
            MeshyWorld.Floor(Shapes.Make(PrimitiveType.Cube, root, new Vector3(0f, 6f, 5f), new Vector3(260f, 16f, 110f), floor, null, true, "Suelo"), "cripta", CryptFloorTint, 14f, 0.2f);
            MeshyWorld.Floor(Shapes.Make(PrimitiveType.Cube, root, new Vector3(0f, -1f, -110f), new Vector3(260f, 2f, 120f), floor, null, true, "Suelo"), "cripta", CryptFloorTint, 14f, 0.2f);
            for (int side = -1; side <= 1; side += 2)
                MeshyWorld.WallTiles(Shapes.Make(PrimitiveType.Cube, root, new Vector3(side * XH, 23f, -5f), new Vector3(3f, 50f, 330f), wall, null, true, null), "e_pared_cripta", new Vector3(-side, 0f, 0f), null, 2, false);
            MeshyWorld.WallTiles(Shapes.Make(PrimitiveType.Cube, root, new Vector3(0f, 23f, 160f), new Vector3(260f, 50f, 3f), wall, null, true, null), "e_pared_cripta", new Vector3(0f, 0f, -1f), null, 2, false);
            MeshyWorld.WallTiles(Shapes.Make(PrimitiveType.Cube, root, new Vector3(0f, 23f, -170f), new Vector3(260f, 50f, 3f), wall, null, true, null), "e_pared_cripta", new Vector3(0f, 0f, 1f), null, 2, false);

            // Rampas entre pisos
            float rampAngle = Mathf.Atan2(14f, 40f) * Mathf.Rad2Deg;
            // The square root is the slope length, sqrt(14² + 40²) = sqrt(1796) ≈ 42.4, plus 6.
            float rampLen = Mathf.Sqrt(1796f) + 6f;
            // The upper pair at x ±75 spans z 20.3..60.3, crossing the Atrio edge at 60; the lower
            // pair at x ±95 spans z -89.7..-49.7, crossing the Galerías edge at -50.
            foreach (float x in new float[] { -75f, 75f })
                Ramp(new Vector3(x, 20.05f, 40.3f), rampLen, rampAngle, floor, Glows.Pulse(amber, 0.3f, 0.6f));
            foreach (float x in new float[] { -95f, 95f })
                Ramp(new Vector3(x, 6.05f, -69.7f), rampLen, rampAngle, floor, Glows.Pulse(amber, 0.3f, 0.6f));
            // Railings along the two floor edges, with gaps at the ramp x positions.
            Railing(TopA, 60f, new float[] { -75f, 75f }, wall);
            Railing(TopB, -50f, new float[] { -95f, 95f }, wall);
            // Thin facade walls on the two step faces are only built when the crypt wall model is
            // available.
            if (MeshyWorld.Ready("e_pared_cripta"))
            {
                MeshyWorld.WallTiles(Shapes.Make(PrimitiveType.Cube, root, new Vector3(0f, 21f, 59.75f), new Vector3(260f, 14f, 0.7f), wall, null, false, null), "e_pared_cripta", new Vector3(0f, 0f, -1f), null, 1, false);
                MeshyWorld.WallTiles(Shapes.Make(PrimitiveType.Cube, root, new Vector3(0f, 7f, -50.25f), new Vector3(260f, 14f, 0.7f), wall, null, false, null), "e_pared_cripta", new Vector3(0f, 0f, -1f), null, 1, false);
            }

            // Antorchas y luz por piso
            float[] floorY = { TopC, TopB, TopA };
            float[] floorZ = { -110f, 5f, 110f };
            for (int fl = 0; fl < 3; fl++)
            {
                for (int k = 0; k < 6; k++)
                {
                    // Three torches per side wall at x ±127, 40 apart around each floor's center
                    // z.
                    float x = k < 3 ? -127f : 127f;
                    float z = floorZ[fl] - 40f + k % 3 * 40f;
                    GameObject post = Shapes.Make(PrimitiveType.Cube, root, new Vector3(x, floorY[fl] + 3f, z), new Vector3(1f, 6f, 1f), wall, null, false, null);
                    Shapes.Make(PrimitiveType.Sphere, root, new Vector3(x, floorY[fl] + 6.4f, z), Vector3.one * 1.1f, torch, null, false, null);
                    if (MeshyWorld.Put(root, "d_antorcha", MeshyWorld.Fit.Height, new Bounds(new Vector3(x, floorY[fl] + 3.4f, z), new Vector3(1.5f, 6.8f, 1.5f)), 0f, 1f, null) != null)
                        MeshyWorld.Hide(post);
                }
                Light light = new GameObject("Luz " + TierFloorNames[fl]).AddComponent<Light>();
                light.type = LightType.Point;
                light.transform.SetParent(root, false);
                light.transform.localPosition = new Vector3(0f, floorY[fl] + 26f, floorZ[fl]);
                light.intensity = 1.6f;
                light.range = 120f;
                light.color = Color.Lerp(new Color(1f, 0.6f, 0.3f), new Color(1f, 0.25f, 0.2f), Tier * 0.3f);
            }

            // Escombros y huesos
            for (int k = 0; k < 24; k++)
            {
                Vector3 p = new Vector3(R(-115f, 115f), 0f, R(-160f, 150f));
                if ((p - CryptEntrance).magnitude < 25f) continue;
                if ((p - ChamberCenter).magnitude < 34f || NearRamp(p)) continue;
                p.y = floorY[FloorOf(p)];
                if (CryptKeepClear(p, 12f)) continue;
                if (k % 3 == 0)
                    Props.Rock(root, W(p), Quaternion.Euler(0f, R(0f, 360f), 0f), new Vector3(R(4f, 8f), R(3f, 6f), R(4f, 8f)), k % 3, wall, "roca", new Color(0.45f, 0.42f, 0.45f));
                else
                    Bones(p, R(0f, 360f), bone);
            }

            // Tumbas (3 secretas, con grieta brillante)
            List<Vector3> tombSpots = new List<Vector3>
            {
                new Vector3(-100f, TopA, 95f), new Vector3(95f, TopA, 125f),
                new Vector3(-90f, TopB, -20f), new Vector3(30f, TopB, 15f), new Vector3(105f, TopB, 40f), new Vector3(-30f, TopB, 45f),
                new Vector3(-40f, TopC, -70f), new Vector3(70f, TopC, -160f)
            };
            // After the shuffle the first three spots become the secret tombs, so which tombs hold
            // loot changes per run.
            Shuffle(tombSpots, rng);
            for (int k = 0; k < tombSpots.Count; k++)
            {
                Vector3 p = tombSpots[k];
                Tomb tomb = new Tomb { pos = p, secret = k < 3 };
                GameObject body = Shapes.Make(PrimitiveType.Cube, root, p + new Vector3(0f, 1f, 0f), new Vector3(4.5f, 2f, 8f), wall, null, true, null);
                tomb.lid = Shapes.Make(PrimitiveType.Cube, root, p + new Vector3(0f, 2.3f, 0f), new Vector3(5f, 0.6f, 8.5f), floor, null, true, "Tapa").transform;
                if (MeshyWorld.Put(body.transform, "d_tumba", MeshyWorld.Fit.Box, new Bounds(Vector3.zero, Vector3.one), 0f, 1f, null) != null)
                    MeshyWorld.Hide(body);
                if (MeshyWorld.Put(tomb.lid, "d_tapa", MeshyWorld.Fit.Box, new Bounds(Vector3.zero, Vector3.one), 0f, 1f, null) != null)
                    MeshyWorld.Hide(tomb.lid.gameObject);
                if (tomb.secret)
                {
                    for (int c = 0; c < 3; c++)
                        Shapes.Make(PrimitiveType.Cube, tomb.lid, new Vector3(-0.25f + c * 0.25f, 0.55f, -0.3f + c * 0.3f), new Vector3(0.06f, 0.2f, 0.35f), crack, null, false, null);
                }
                tombs.Add(tomb);
            }

            // Sellos: uno arriba, dos en las Galerías y uno abajo
            List<Vector3> topSpots = new List<Vector3> { new Vector3(-100f, TopA, 130f), new Vector3(100f, TopA, 100f), new Vector3(-55f, TopA, 80f) };
            List<Vector3> midSpots = new List<Vector3> { new Vector3(-105f, TopB, 30f), new Vector3(105f, TopB, -20f), new Vector3(-40f, TopB, -30f), new Vector3(55f, TopB, 45f) };
            List<Vector3> lowSpots = new List<Vector3> { new Vector3(-100f, TopC, -80f), new Vector3(100f, TopC, -150f), new Vector3(-75f, TopC, -155f) };
            Shuffle(topSpots, rng);
            Shuffle(midSpots, rng);
            Shuffle(lowSpots, rng);
            List<Vector3> sealSpots = new List<Vector3> { topSpots[0], midSpots[0], midSpots[1], lowSpots[0] };
            List<int> symbols = new List<int> { 0, 1, 2, 3 };
            // Symbols are shuffled over the spots, and the waking order is a separate shuffle, so
            // where a seal is says nothing about when it wakes.
            Shuffle(symbols, rng);
            for (int k = 0; k < 4; k++) AddSeal(sealSpots[k], symbols[k]);
            List<int> order = new List<int> { 0, 1, 2, 3 };
            Shuffle(order, rng);
            sealOrder = order.ToArray();

            // Grabados con las pistas del orden
            List<Vector3> topWalls = new List<Vector3> { new Vector3(-128f, TopA, 105f), new Vector3(128f, TopA, 135f) };
            List<Vector3> midWalls = new List<Vector3> { new Vector3(-128f, TopB, -10f), new Vector3(128f, TopB, 15f), new Vector3(20f, TopB, 58.2f), new Vector3(-60f, TopB, 58.2f) };
            List<Vector3> lowWalls = new List<Vector3> { new Vector3(-128f, TopC, -120f), new Vector3(128f, TopC, -100f), new Vector3(40f, TopC, -168f) };
            Shuffle(topWalls, rng);
            Shuffle(midWalls, rng);
            Shuffle(lowWalls, rng);
            // The four clues fix the order: 3 is last, 2 comes right after 1, and 1 comes after 0,
            // so the first three places can only be 0, 1, 2; the clue that 0 is not last adds
            // nothing beyond that.
            List<string> clues = new List<string>
            {
                L.T("El ") + N(1) + L.T(" despierta después del ") + N(0) + ".",
                L.T("El ") + N(2) + L.T(" despierta justo después del ") + N(1) + ".",
                L.T("El ") + N(3) + L.T(" es el último en despertar."),
                L.T("El ") + N(0) + L.T(" no despierta al final.")
            };
            // Clues are shuffled onto one Atrio wall, two Galerías walls and one Catacumbas wall.
            Shuffle(clues, rng);
            Vector3[] clueSpots = { topWalls[0], midWalls[0], midWalls[1], lowWalls[0] };
            for (int k = 0; k < 4; k++) AddEngraving(clueSpots[k], clues[k], rune, wall);

            // Cámara del Guardián
            for (int k = 0; k < 16; k++)
            {
                float ang = k * Mathf.PI * 2f / 16f;
                Vector3 at = ChamberCenter + new Vector3(Mathf.Sin(ang) * ChamberR, 7f, Mathf.Cos(ang) * ChamberR);
                bool door = k == 0;
                GameObject seg = Shapes.Make(PrimitiveType.Cube, root, at, new Vector3(11f, 14f, 2.4f), door ? gate : wall, null, true, door ? "PuertaCamara" : null);
                seg.transform.localRotation = Quaternion.Euler(0f, ang * Mathf.Rad2Deg, 0f);
                if (door)
                {
                    chamberGate = seg.transform;
                    MeshyWorld.Gate(seg, gate, 0f);
                }
                else
                {
                    MeshyWorld.WallTiles(seg, "e_pared_cripta", new Vector3(0f, 0f, 1f), null, 2, true);
                }
            }
            // Four pedestals on the diagonals at radius 15.
            for (int k = 0; k < 4; k++)
            {
                float ang = (45f + k * 90f) * Mathf.Deg2Rad;
                Vector3 at = ChamberCenter + new Vector3(Mathf.Sin(ang) * 15f, 1f, Mathf.Cos(ang) * 15f);
                GameObject ped = Shapes.Make(PrimitiveType.Cylinder, root, at, new Vector3(3f, 1f, 3f), floor, null, true, null);
                if (MeshyWorld.Put(root, "d_sello", MeshyWorld.Fit.Stretch, new Bounds(at, new Vector3(3.1f, 2f, 3.1f)), 0f, 1f, null) != null)
                    MeshyWorld.Hide(ped);
            }

            // Manadas por piso
            for (int fl = 0; fl < 3; fl++)
            {
                for (int k = 0; k < 3; k++)
                {
                    Vector3 p = new Vector3(R(-100f, 100f), floorY[fl], floorZ[fl] + R(-35f, 35f));
                    if ((p - CryptEntrance).magnitude < 40f) p.x += p.x < 0f ? -45f : 45f;
                    if ((p - ChamberCenter).magnitude < 36f) p.x += p.x < 0f ? -50f : 50f;
                    cryptPacks.Add(new Pack { pos = p });
                }
            }

            cavador = null;
            // The Cavador and his campfire are only built outside exams; the Seals exam text tells
            // the player he is absent.
            if (Exam == null)
            {
                cavador = Props.Person(root, "Viejo Cavador", CryptEntrance + new Vector3(14f, 0f, -4f),
                    Mats.Solid(new Color(0.4f, 0.33f, 0.25f), 0.15f, 0.3f), Mats.Solid(new Color(0.75f, 0.55f, 0.2f), 0.15f, 0.3f),
                    Mats.Solid(new Color(0.8f, 0.62f, 0.5f), 0.15f, 0.3f), Mats.Solid(new Color(0.85f, 0.85f, 0.85f), 0.15f, 0.3f),
                    Mats.Solid(new Color(0.3f, 0.3f, 0.32f), 0.15f, 0.3f), 0f, "aldeano", true);
                Props.Campfire(root, CryptEntrance + new Vector3(18f, 0f, 0f), wall, Mats.Solid(new Color(0.35f, 0.22f, 0.12f), 0.15f, 0.3f), torch);
            }
            // Exit pad beside the entrance; GuardianDefeated moves it to the chamber.
            exitPortal = Shapes.Make(PrimitiveType.Cylinder, root, CryptEntrance + new Vector3(-12f, 0.1f, 6f), new Vector3(7f, 0.15f, 7f), gate, null, false, null).transform;
            MeshyWorld.Pad(exitPortal.gameObject, "e_plataforma_salida", 0.9f, null);
        }

        private static string Cap(string s)
        {
            // Null or empty strings come back as they are.
            if (string.IsNullOrEmpty(s)) return s;
            return char.ToUpper(s[0]) + s.Substring(1);
        }

        private static bool NearRamp(Vector3 p)
        {
            // True inside the footprint around either ramp pair: |x| within 14 of 75 for z 14..66,
            // or within 14 of 95 for z -96..-44.
            return Mathf.Abs(Mathf.Abs(p.x) - 75f) < 14f && p.z > 14f && p.z < 66f
                || Mathf.Abs(Mathf.Abs(p.x) - 95f) < 14f && p.z > -96f && p.z < -44f;
        }

        private static void Shuffle<T>(List<T> list, System.Random rng)
        {
            // In-place Fisher–Yates with the given rng, so the result follows the rng's seed.
            for (int k = list.Count - 1; k > 0; k--)
            {
                int j = rng.Next(k + 1);
                T tmp = list[k];
                list[k] = list[j];
                list[j] = tmp;
            }
        }

        private void Ramp(Vector3 center, float len, float angle, Material m, Material edge)
        {
            // Pitching the cube by -angle about x makes it rise toward +z, matching floors that
            // step up toward the entrance.
            GameObject ramp = Shapes.Make(PrimitiveType.Cube, root, center, new Vector3(18f, 2f, len), m, Quaternion.Euler(-angle, 0f, 0f), true, "Rampa");
            // The ramp model is only placed when the floor dressing succeeds.
            if (MeshyWorld.Floor(ramp, "cripta", CryptFloorTint, 14f, 0.2f))
                MeshyWorld.Put(root, "e_rampa", MeshyWorld.Fit.Stretch, new Bounds(center + new Vector3(0f, -1.6f, 0f), new Vector3(18.6f, 13.2f, 40f)), 90f, 1f, null);
            // Two glowing strips on the ramp's side edges, in the ramp's unit-cube space.
            for (int side = -1; side <= 1; side += 2)
                Shapes.Make(PrimitiveType.Cube, ramp.transform, new Vector3(side * 0.5f, 0.8f, 0f), new Vector3(0.04f, 0.6f, 1f), edge, null, false, null);
        }

        private void Railing(float top, float z, float[] gaps, Material m)
        {
            // Walks from -128 to 128, ending a segment 10 before each gap and resuming 10 after
            // it; with gaps -75 and 75 the segments are -128..-85, -65..65 and 85..128.
            float from = -128f;
            List<float> sorted = new List<float>(gaps);
            sorted.Sort();
            foreach (float gap in sorted)
            {
                float to = gap - 10f;
                if (to > from)
                    MeshyWorld.WallTiles(Shapes.Make(PrimitiveType.Cube, root, new Vector3((from + to) * 0.5f, top + 1.2f, z - 0.8f), new Vector3(to - from, 2.4f, 1.4f), m, null, true, null), "e_barandal", new Vector3(0f, 0f, -1f), new Color(0.6f, 0.57f, 0.55f), 1, false);
                from = gap + 10f;
            }
            float end = 128f;
            if (end > from)
                MeshyWorld.WallTiles(Shapes.Make(PrimitiveType.Cube, root, new Vector3((from + end) * 0.5f, top + 1.2f, z - 0.8f), new Vector3(end - from, 2.4f, 1.4f), m, null, true, null), "e_barandal", new Vector3(0f, 0f, -1f), new Color(0.6f, 0.57f, 0.55f), 1, false);
        }

        private static bool CryptKeepClear(Vector3 p, float dist)
        {
            foreach (Vector2 c in CryptKeep)
            {
                // Square test on both axes rather than a circle.
                if (Mathf.Abs(p.x - c.x) < dist && Mathf.Abs(p.z - c.y) < dist) return true;
            }
            return false;
        }

        private void Bones(Vector3 p, float yaw, Material bone)
        {
            // Bone pile pivot at local p with the given yaw: spine, five ribs and a skull, then
            // dressed with a model.
            Transform t = Shapes.Pivot("Huesos", root, p, null);
            t.localRotation = Quaternion.Euler(0f, yaw, 0f);
            Shapes.Make(PrimitiveType.Cube, t, new Vector3(0f, 0.4f, 0f), new Vector3(0.7f, 0.7f, 7f), bone, null, false, null);
            for (int k = -2; k <= 2; k++)
                Shapes.Make(PrimitiveType.Cube, t, new Vector3(0f, 1.2f, k * 1.3f), new Vector3(4.5f, 0.35f, 0.35f), bone, Quaternion.Euler(0f, 0f, 20f), false, null);
            Shapes.Make(PrimitiveType.Cube, t, new Vector3(0f, 0.9f, 4.2f), new Vector3(1.8f, 1.4f, 2.2f), bone, null, false, null);
            MeshyWorld.Dress(t, "d_huesos", MeshyWorld.Fit.Long, 0f, 1f, false, null, null);
        }

        /// <summary>
        /// Builds a seal: stone base (or model), a glyph pivot 5.2 up shaped by symbol, and a
        /// light; the glyph renderers are kept so TouchSeal can swap their materials.
        /// </summary>
        private void AddSeal(Vector3 local, int symbol)
        {
            Transform t = Shapes.Pivot("Sello " + SealShort[symbol], root, local, null);
            Material stone = Mats.Solid(new Color(0.2f, 0.18f, 0.17f), 0.05f, 0.1f);
            GameObject baseDisc = Shapes.Make(PrimitiveType.Cylinder, t, new Vector3(0f, 0.6f, 0f), new Vector3(6f, 0.6f, 6f), stone, null, true, null);
            GameObject block = Shapes.Make(PrimitiveType.Cube, t, new Vector3(0f, 2.6f, 0f), new Vector3(2.4f, 3.2f, 2.4f), stone, null, true, null);
            if (MeshyWorld.Put(t, "d_sello", MeshyWorld.Fit.Stretch, new Bounds(new Vector3(0f, 2.1f, 0f), new Vector3(6f, 4.2f, 6f)), 0f, 1f, null) != null)
            {
                MeshyWorld.Hide(baseDisc);
                MeshyWorld.Hide(block);
            }
            Transform glyph = Shapes.Pivot("Simbolo", t, new Vector3(0f, 5.2f, 0f), null);
            Material col = Mats.Glow(SealColors[symbol], 1.2f);
            List<Renderer> parts = new List<Renderer>();
            void Part(Vector3 pos, Vector3 size, Vector3 rot)
            {
                parts.Add(Shapes.Make(PrimitiveType.Cube, glyph, pos, size, col, Quaternion.Euler(rot), false, null).GetComponent<Renderer>());
            }
            // Symbols 0, 1 and 2 have their own shapes; any other value gets the two-horn shape.
            switch (symbol)
            {
                case 0:
                    Part(new Vector3(0f, 0.4f, 0f), new Vector3(0.5f, 1.8f, 0.5f), Vector3.zero);
                    Part(new Vector3(0f, -0.7f, 0f), new Vector3(0.3f, 0.6f, 0.3f), Vector3.zero);
                    break;
                case 1:
                    for (int k = -1; k <= 1; k++)
                        Part(new Vector3(k * 0.45f, 0f, 0f), new Vector3(0.2f, 1.8f, 0.2f), new Vector3(0f, 0f, -20f));
                    break;
                case 2:
                    Part(new Vector3(-0.55f, 0f, 0f), new Vector3(1.4f, 0.25f, 0.25f), new Vector3(0f, 0f, 25f));
                    Part(new Vector3(0.55f, 0f, 0f), new Vector3(1.4f, 0.25f, 0.25f), new Vector3(0f, 0f, -25f));
                    break;
                default:
                    Part(new Vector3(-0.5f, 0.3f, 0f), new Vector3(0.3f, 1.5f, 0.3f), new Vector3(0f, 0f, 25f));
                    Part(new Vector3(0.5f, 0.3f, 0f), new Vector3(0.3f, 1.5f, 0.3f), new Vector3(0f, 0f, -25f));
                    break;
            }
            Light light = new GameObject("Luz sello").AddComponent<Light>();
            light.type = LightType.Point;
            light.transform.SetParent(t, false);
            light.transform.localPosition = new Vector3(0f, 6f, 0f);
            light.intensity = 1.2f;
            light.range = 18f;
            light.color = SealColors[symbol];
            seals.Add(new Seal { symbol = symbol, pos = local, t = glyph, light = light, glow = parts.ToArray() });
        }

        /// <summary>
        /// Engravings with |x| above 125 stand on a side wall and face inward along x; others face
        /// along -sign(z). Four rune rows are added, as pulsing models when available or as bars
        /// otherwise, and the engraving is recorded unread.
        /// </summary>
        private void AddEngraving(Vector3 local, string text, Material glow, Material stoneDark)
        {
            bool onSide = Mathf.Abs(local.x) > 125f;
            Transform t = Shapes.Pivot("Grabado", root, local + new Vector3(0f, 4f, 0f), null);
            MeshyWorld.WallTiles(Shapes.Make(PrimitiveType.Cube, t, Vector3.zero, onSide ? new Vector3(0.5f, 5f, 7f) : new Vector3(7f, 5f, 0.5f), stoneDark, null, false, null),
                "e_estela", onSide ? new Vector3(Mathf.Sign(-local.x), 0f, 0f) : new Vector3(0f, 0f, Mathf.Sign(-local.z)), new Color(0.75f, 0.73f, 0.72f), 1, false);
            Vector3 face = onSide ? new Vector3(Mathf.Sign(-local.x), 0f, 0f) : new Vector3(0f, 0f, Mathf.Sign(-local.z));
            // Yaw that turns the rune model to the engraving's face direction.
            float yaw = Mathf.Atan2(face.x, face.z) * Mathf.Rad2Deg;
            bool meshy = MeshyWorld.Ready("e_runas");
            for (int k = 0; k < 4; k++)
            {
                Vector3 row = new Vector3(0f, 1.5f - k * 1f, 0f);
                if (meshy)
                {
                    float h = k % 2 == 0 ? 0.62f : 0.5f;
                    MeshyWorld.PutPulse(t, "e_runas", MeshyWorld.Fit.Height, new Bounds(row + face * 0.3f, new Vector3(1f, h, 1f)), new Color(1f, 0.78f, 0.38f), 1.6f, yaw, 0.3f, 0.6f);
                }
                else
                {
                    Vector3 size = new Vector3(0.12f, 0.25f, 4.5f - k % 2 * 1.2f);
                    // Bars run along z on side walls and along x otherwise, so the size axes are
                    // swapped.
                    if (!onSide) size = new Vector3(size.z, size.y, size.x);
                    Vector3 off = onSide ? new Vector3(Mathf.Sign(-local.x) * 0.3f, 0f, 0f) : new Vector3(0f, 0f, Mathf.Sign(-local.z) * 0.3f);
                    Shapes.Make(PrimitiveType.Cube, t, row + off, size, glow, null, false, null);
                }
            }
            engravings.Add(new Engraving { pos = local, text = text });
        }

        /// <summary>
        /// Per-frame crypt logic, also used by Seals exams: exam timer, fall recovery, floor packs,
        /// seal spin, guardian fight, chest, then interaction.
        /// </summary>
        private void TickCrypt(GameManager gm)
        {
            if (gm.Deployed == null) { End(false); return; }
            // ExamTick returns true after failing the exam on time, which has already torn the
            // arena down, so nothing below may run.
            if (ExamTick(gm)) return;
            BeastController me = gm.Deployed;
            Vector3 pos = me.transform.position;
            Vector3 local = pos - origin;
            enemies.RemoveAll(e => e == null || !e.IsAlive);
            guardianGroup.RemoveAll(e => e == null || !e.IsAlive);
            // A party member more than 12 below the base is returned to the entrance.
            if (pos.y < FloorY - 12f) TeleportParty(gm, W(CryptEntrance) + new Vector3(0f, 2f, -6f));
            foreach (BeastController e in enemies)
            {
                // Fallen enemies are clamped into the crypt's bounds and put 2 above the floor for
                // their z.
                if (FellOut(e, FloorY - 25f))
                {
                    Vector3 p = e.transform.position - origin;
                    p.x = Mathf.Clamp(p.x, -118f, 118f);
                    p.z = Mathf.Clamp(p.z, -158f, 148f);
                    p.y = (p.z >= 60f ? TopA : p.z >= -50f ? TopB : TopC) + 2f;
                    e.TeleportTo(W(p), e.transform.rotation);
                }
            }

            sealCooldown -= Time.deltaTime;
            int lvl = Mathf.Max(CurLevel, 1);
            foreach (Pack pack in cryptPacks)
            {
                // A pack triggers within 70 and only when the player is within 10 in height;
                // floors are 14 apart, so a pack on another floor stays dormant.
                if (!pack.spawned && (local - pack.pos).magnitude < 70f && Mathf.Abs(local.y - pack.pos.y) < 10f)
                {
                    pack.spawned = true;
                    // Random.Range(0, 2) adds 0 or 1, so tier 0 packs have 3 or 4 members.
                    int n = 3 + Tier + Random.Range(0, 2);
                    for (int k = 0; k < n; k++)
                    {
                        string native = LocalSpecies();
                        string sp = native != null && Random.value < 0.4f ? native : WildSpawner.SpeciesForLevel(lvl);
                        BeastController b = gm.Spawner.SpawnExtra(W(pack.pos) + new Vector3(Random.Range(-9f, 9f), 2f, Random.Range(-9f, 9f)), lvl, sp, false, Tier >= 2 ? Random.Range(1, 4) : -1, true);
                        if (b != null) { pack.members.Add(b); enemies.Add(b); }
                    }
                }
                // Crypt packs only record that they are cleared; no reward or reveal is tied to
                // it.
                if (pack.spawned && !pack.cleared && pack.members.TrueForAll(b => b == null || !b.IsAlive))
                    pack.cleared = true;
            }

            // Lit glyphs spin at 90° per second, dim ones at 20°.
            foreach (Seal s in seals)
                if (s.t != null) s.t.Rotate(0f, (s.on ? 90f : 20f) * Time.deltaTime, 0f);

            // The guardian spawns once the chamber is open and the player is within 20 of its
            // center in XZ and below local height 6, which is the Catacumbas floor.
            if (chamberOpen && !guardianSpawned && new Vector2(local.x - ChamberCenter.x, local.z - ChamberCenter.z).magnitude < 20f && local.y < 6f)
                SpawnGuardian(gm, lvl);
            // GuardianDefeated may end an exam, after which Active is false and the rest of the
            // tick must not run.
            if (guardianSpawned && !bossDead)
            {
                GuardianPhases(gm, lvl);
                if (guardianGroup.Count == 0) GuardianDefeated(gm);
                if (!Active) return;
            }

            if (chest != null && !looted)
            {
                chest.Rotate(0f, 40f * Time.deltaTime, 0f);
                Vector3 dc = pos - chest.position;
                dc.y = 0f;
                if (dc.magnitude < me.Radius + 4f) Loot(gm);
            }

            if (GInput.Down(GKey.Interact))
            {
                // target carries the seal, engraving or tomb matched by CryptInteraction.
                string what = CryptInteraction(gm, out string label, out object target);
                if (what == "npc") { TalkCavador(gm); return; }
                if (what == "seal") { TouchSeal(gm, (Seal)target, lvl); return; }
                if (what == "engraving") { ReadEngraving(gm, (Engraving)target); return; }
                if (what == "tomb") { OpenTomb(gm, (Tomb)target, lvl); return; }
                if (what == "exit") ExitByPortal();
            }
        }

        /// <summary>
        /// Returns the first interaction in reach as a key, its prompt and its target, in the order
        /// Cavador, seal, engraving, tomb, exit.
        /// </summary>
        private string CryptInteraction(GameManager gm, out string label, out object target)
        {
            label = null;
            target = null;
            Vector3 local = gm.Deployed.transform.position - origin;
            float r = gm.Deployed.Radius;
            if (cavador != null && (local - cavador.localPosition).magnitude < r + 7f)
            {
                label = L.T("[E] Hablar con el Viejo Cavador");
                return "npc";
            }
            foreach (Seal s in seals)
            {
                // Seals stop being offered once lit or once the chamber is open.
                if (!s.on && !chamberOpen && (local - s.pos).magnitude < r + 6f)
                {
                    target = s;
                    label = L.T("[E] Activar el sello ") + SealNames[s.symbol];
                    return "seal";
                }
            }
            foreach (Engraving e in engravings)
            {
                if ((local - e.pos).magnitude < r + 7f)
                {
                    target = e;
                    label = e.read ? L.T("[E] Volver a leer el grabado") : L.T("[E] Leer el grabado");
                    return "engraving";
                }
            }
            foreach (Tomb t in tombs)
            {
                // Only secret tombs not yet opened are offered.
                if (t.secret && !t.opened && (local - t.pos).magnitude < r + 6f)
                {
                    target = t;
                    label = L.T("[E] Mover la tapa agrietada");
                    return "tomb";
                }
            }
            if (exitPortal != null)
            {
                Vector3 d = gm.Deployed.transform.position - exitPortal.position;
                d.y = 0f;
                if (d.magnitude < r + 3.5f)
                {
                    label = looted ? L.T("[E] Salir de la cripta") : L.T("[E] Salir (pierdes el progreso)");
                    return "exit";
                }
            }
            return null;
        }

        /// <summary>
        /// A right seal lights, counts and opens the chamber at four; a wrong one dims every seal,
        /// resets the count and may spawn guards.
        /// </summary>
        private void TouchSeal(GameManager gm, Seal s, int lvl)
        {
            // A touch within 1 s of the previous one is ignored.
            if (sealCooldown > 0f) return;
            sealCooldown = 1f;
            // sealsOn is below 4 here because lit seals and an open chamber stop CryptInteraction
            // from offering seals.
            if (s.symbol == sealOrder[sealsOn])
            {
                s.on = true;
                sealsOn++;
                foreach (Renderer r in s.glow)
                    if (r != null) r.sharedMaterial = sealOnMat;
                if (s.light != null)
                {
                    s.light.intensity = 4f;
                    s.light.range = 30f;
                    s.light.color = new Color(1f, 0.85f, 0.45f);
                }
                Sfx.Play2D(Sfx.Mission, 0.7f);
                gm.Toast(L.T("El sello ") + SealNames[s.symbol] + L.T(" despertó. (") + sealsOn + "/4)", 4f);
                if (sealsOn == 4) OpenChamber(gm);
                return;
            }

            // Sello equivocado: se apagan todos
            foreach (Seal other in seals)
            {
                other.on = false;
                foreach (Renderer r in other.glow)
                    if (r != null) r.sharedMaterial = Mats.Glow(SealColors[other.symbol], 1.2f);
                if (other.light != null)
                {
                    other.light.intensity = 1.2f;
                    other.light.range = 18f;
                    other.light.color = SealColors[other.symbol];
                }
            }
            sealsOn = 0;
            Sfx.Play2D(Sfx.Special, 0.9f);
            int alive = 0;
            foreach (BeastController e in enemies)
                if (e != null && e.IsAlive) alive++;
            // Guards are skipped after 4 punishments or with 12 or more enemies alive, but the
            // seals still reset.
            if (sealPunishes >= MaxSealPunishes || alive >= SealPunishEnemyCap)
            {
                gm.Say(L.T("¡Ese no era! Los sellos se apagaron. Tengo que empezar de nuevo."), 7f, false);
                return;
            }
            sealPunishes++;
            // 4 + 2·Tier guards ring the player at radius 16, evenly spaced by angle.
            int n = 4 + Tier * 2;
            Vector3 at = gm.Deployed.transform.position;
            for (int k = 0; k < n; k++)
            {
                float ang = k * Mathf.PI * 2f / n;
                BeastController b = gm.Spawner.SpawnExtra(at + new Vector3(Mathf.Sin(ang) * 16f, 2f, Mathf.Cos(ang) * 16f), lvl, WildSpawner.SpeciesForLevel(lvl), false, -1, true);
                if (b != null) enemies.Add(b);
            }
            gm.Say(L.T("¡Ese no era! Los sellos se apagaron y despertaron los guardias de la cripta. Tengo que empezar de nuevo."), 7f, false);
        }

        private void ReadEngraving(GameManager gm, Engraving e)
        {
            // Marking it read feeds the HUD list, the banner count and UnreadFloor.
            e.read = true;
            gm.Say(L.T("Grabado: «") + e.text + "»", 9f, true);
            Sfx.Play2D(Sfx.Click, 1f);
        }

        /// <summary>
        /// Slides the lid aside and pays out credits (150 + 30·lvl) and scrap (15 + 3·lvl), each
        /// times 1 + 0.5·Tier before Econ; level 8 on tier 0 gives 390 and 39 before Econ. It adds
        /// a 40% chance of amber crystal and a weapon drop attempt.
        /// </summary>
        private void OpenTomb(GameManager gm, Tomb t, int lvl)
        {
            t.opened = true;
            if (t.lid != null) t.lid.localPosition += new Vector3(3.5f, 0.6f, 0f);
            PlayerProfile prof = gm.Profile;
            float mult = 1f + Tier * 0.5f;
            int credits = Econ.Cr(Mathf.RoundToInt((150 + 30 * lvl) * mult));
            int scrap = Econ.Sc(Mathf.RoundToInt((15 + 3 * lvl) * mult));
            prof.credits += credits;
            prof.scrap += scrap;
            string msg = L.T("Cofre de la tumba: +") + credits + L.T(" créditos, +") + scrap + L.T(" chatarra");
            if (Random.value < 0.4f)
            {
                gm.AddBiomeMat(0, 2 + Tier, L.T("tumba"));
                msg += L.T(", Cristal ámbar");
            }
            ForgedWeapon weapon = Forge.Drop(lvl, 0.05f, 75f - Tier * 10f, 25f + Tier * 10f, 0f, 0f);
            if (weapon != null)
            {
                prof.forged.Add(weapon);
                msg = msg + L.T(" y ") + weapon.name + " (" + Forge.RarityName(weapon.Rarity) + ")";
            }
            gm.Toast(msg + ".", 6f);
            Sfx.Play2D(Sfx.Coin, 1f);
        }

        /// <summary>
        /// Talk 1 explains the rules. On tier 2 every later talk gives no hint; otherwise talk 2
        /// names the first seal on tier 0 or a floor with an unread engraving on tier 1, and talk 3
        /// onward mentions the secret tombs.
        /// </summary>
        private void TalkCavador(GameManager gm)
        {
            cavadorTalks++;
            string line;
            if (cavadorTalks == 1)
                line = L.T("Viejo Cavador: «Cuatro sellos guardan la Cámara del fondo, y hay que despertarlos en orden. Los antiguos lo tallaron en las paredes, ")
                    + L.T("un pedazo en cada grabado. Cuando aciertas suena una campana clara; si te equivocas... despiertan los guardias.»");
            else if (Tier >= 2)
                line = L.T("Viejo Cavador: «En esta oscuridad ya no recuerdo nada, piloto. Confía en los grabados y en la campana.»");
            else if (cavadorTalks == 2)
                line = Tier == 0
                    ? L.T("Viejo Cavador: «Recuerdo una cosa: el primero es el sello ") + SealNames[sealOrder[0]] + ".»"
                    : L.T("Viejo Cavador: «Hay un grabado en ") + UnreadFloor() + L.T(" que todavía no has leído.»");
            else
                line = L.T("Viejo Cavador: «Las tumbas con una grieta brillante se pueden mover. Los antiguos escondían ofrendas ahí.»");
            gm.Say(line, 11f, true);
            Sfx.Play2D(Sfx.Click, 1f);
        }

        /// <summary>
        /// Floor of the first unread engraving in build order, or a line saying all were read.
        /// </summary>
        private string UnreadFloor()
        {
            foreach (Engraving e in engravings)
                if (!e.read) return L.T("las ") + TierFloorNames[FloorOf(e.pos)];
            return L.T("ningún lado: ya los leíste todos");
        }

        /// <summary>
        /// Removes the chamber gate and raises an amber beam over the chamber; SpawnGuardian
        /// removes the beam.
        /// </summary>
        private void OpenChamber(GameManager gm)
        {
            chamberOpen = true;
            if (chamberGate != null) Destroy(chamberGate.gameObject);
            chamberBeam = Shapes.Make(PrimitiveType.Cylinder, root, ChamberCenter + new Vector3(0f, 40f, 0f), new Vector3(2f, 40f, 2f), Glows.Energy(new Color(1f, 0.7f, 0.25f), 2f, 0.6f, 0.6f), null, false, null).transform;
            gm.Say(L.T("¡Los 4 sellos despertaron! La Cámara del Guardián se abrió: es la columna de luz ámbar de las Catacumbas."), 8f, true);
            Sfx.Play2D(Sfx.Mission, 1f);
        }

        /// <summary>
        /// Guardian level is lvl + 3, plus 2 on tier 2, capped at 100; four stone plates are set
        /// around its body in its own frame and parented to it so they move with it, then 2 + Tier
        /// escorts spawn. Everything joins guardianGroup, whose emptying ends the fight.
        /// </summary>
        private void SpawnGuardian(GameManager gm, int lvl)
        {
            guardianSpawned = true;
            if (chamberBeam != null)
            {
                Destroy(chamberBeam.gameObject);
                chamberBeam = null;
            }
            int bossLvl = Mathf.Min(100, lvl + 3 + (Tier >= 2 ? 2 : 0));
            guardian = gm.Spawner.SpawnExtra(W(ChamberCenter + new Vector3(0f, 2f, -6f)), bossLvl, "coloso", true, Random.Range(1, 4), true);
            if (guardian != null)
            {
                guardianGroup.Add(guardian);
                enemies.Add(guardian);
                Material stone = Mats.Solid(new Color(0.42f, 0.4f, 0.37f), 0.05f, 0.2f);
                float r = guardian.Radius;
                float h = guardian.Height;
                for (int k = 0; k < 4; k++)
                {
                    float sx = k % 2 == 0 ? -1f : 1f;
                    float sz = k < 2 ? 1f : -1f;
                    Transform plate = Shapes.Make(PrimitiveType.Cube, null,
                        guardian.transform.position + guardian.transform.rotation * new Vector3(sx * r * 0.75f, h * 0.65f, sz * r * 0.45f),
                        new Vector3(r * 0.45f, h * 0.35f, r * 0.8f), stone, guardian.transform.rotation, false, null).transform;
                    plate.SetParent(guardian.transform, true);
                    guardianPlates.Add(plate);
                }
            }
            // Escort x is (k - 0.5 - 0.5·Tier)·8: tier 0 gives -4 and 4, tier 1 gives -8, 0 and 8,
            // tier 2 gives -12, -4, 4 and 12.
            for (int k = 0; k < 2 + Tier; k++)
            {
                BeastController b = gm.Spawner.SpawnExtra(W(ChamberCenter + new Vector3((k - 0.5f - Tier * 0.5f) * 8f, 2f, 6f)), lvl, LocalSpecies() ?? WildSpawner.SpeciesForLevel(lvl), false, -1, true);
                if (b != null)
                {
                    guardianGroup.Add(b);
                    enemies.Add(b);
                }
            }
            gm.Toast(Exam != null ? L.T("¡EL INSTRUCTOR DE LA ESCUELA!") : L.T("¡EL GUARDIÁN DE LA CRIPTA!") + (Tier > 0 ? " (" + TierNames[Tier] + ")" : ""), 4f);
            Sfx.Play2D(Sfx.Special, 0.9f);
        }

        /// <summary>
        /// Phase by hp fraction: under 66% is 1 and under 33% is 2. The while loop applies every
        /// phase skipped, so one hit from 70% to 20% runs both; each sheds two plates, starts
        /// overdrive (12 s, then 25 s) and adds two escorts.
        /// </summary>
        private void GuardianPhases(GameManager gm, int lvl)
        {
            if (guardian == null || !guardian.IsAlive || guardian.stats.maxHp <= 0f) return;
            float frac = guardian.hp / guardian.stats.maxHp;
            int phase = frac < 0.33f ? 2 : frac < 0.66f ? 1 : 0;
            while (guardianPhase < phase)
            {
                guardianPhase++;
                for (int k = 0; k < 2 && guardianPlates.Count > 0; k++)
                {
                    Transform plate = guardianPlates[guardianPlates.Count - 1];
                    guardianPlates.RemoveAt(guardianPlates.Count - 1);
                    if (plate != null)
                    {
                        Effects.Ring(plate.position, 5f, new Color(0.7f, 0.65f, 0.55f), 14);
                        Destroy(plate.gameObject);
                    }
                }
                guardian.StartOverdrive(guardianPhase == 1 ? 12f : 25f);
                for (int k = 0; k < 2; k++)
                {
                    BeastController b = gm.Spawner.SpawnExtra(guardian.transform.position + new Vector3(k == 0 ? -10f : 10f, 2f, 4f), lvl, LocalSpecies() ?? WildSpawner.SpeciesForLevel(lvl), false, -1, true);
                    if (b != null)
                    {
                        guardianGroup.Add(b);
                        enemies.Add(b);
                    }
                }
                gm.Toast(guardianPhase == 1 ? L.T("¡Se le cayeron placas de piedra al Guardián! Se enfurece.") : L.T("¡El Guardián perdió toda su coraza! Está desatado."), 4f);
                Sfx.Play2D(Sfx.Special, 0.8f);
            }
        }

        /// <summary>
        /// In an exam the kill passes the exam; otherwise it spawns the chest at the chamber center
        /// and moves the exit pad 14 toward +z.
        /// </summary>
        private void GuardianDefeated(GameManager gm)
        {
            bossDead = true;
            if (Exam != null)
            {
                ExamBossDown(gm);
                return;
            }
            GameObject box = new GameObject("Cofre");
            box.transform.position = W(ChamberCenter);
            Material glow = Mats.Glow(Tier >= 2 ? new Color(1f, 0.35f, 0.3f) : new Color(1f, 0.8f, 0.3f), 2f);
            Props.Chest(box.transform, Mats.Solid(new Color(0.4f, 0.25f, 0.12f), 0.15f, 0.3f), glow);
            Shapes.Make(PrimitiveType.Sphere, box.transform, new Vector3(0f, 2.6f, 0f), Vector3.one * 0.7f, glow, null, false, null);
            box.transform.SetParent(root, true);
            chest = box.transform;
            if (exitPortal != null) exitPortal.position = W(ChamberCenter + new Vector3(0f, 0.1f, 14f));
            gm.Say(L.T("¡El Guardián de la Cripta cayó! Abro el cofre y salgo por el portal de la Cámara."), 7f, true);
            Sfx.Play2D(Sfx.Mission, 1f);
        }

        /// <summary>
        /// Test run: enters the crypt on tier 0, touches one wrong seal and then all four in order,
        /// opens a secret tomb (paying its rewards), spawns the guardian, ends the run and returns
        /// a log line.
        /// </summary>
        public string DebugCryptRun(GameManager gm)
        {
            if (Active || gm.Deployed == null || !gm.Piloting) return "sin bestia pilotada";
            TryEnter(0, 0);
            if (!Active || Index != CryptIndex) return "no entró";
            int lvl = Mathf.Max(CurLevel, 1);
            string log = "sellos=" + seals.Count + " grabados=" + engravings.Count + " tumbas=" + tombs.Count + " manadas=" + cryptPacks.Count;
            // Seal symbols are distinct, so a seal other than the first in order always exists.
            Seal wrong = seals.Find(s => s.symbol != sealOrder[0]);
            int before = enemies.Count;
            sealCooldown = 0f;
            TouchSeal(gm, wrong, lvl);
            log += " emboscada=" + (enemies.Count > before);
            for (int k = 0; k < 4; k++)
            {
                sealCooldown = 0f;
                TouchSeal(gm, seals.Find(s => s.symbol == sealOrder[k]), lvl);
            }
            log += " cámara=" + chamberOpen;
            OpenTomb(gm, tombs.Find(t => t.secret), lvl);
            SpawnGuardian(gm, lvl);
            log += " guardián=" + (guardian != null) + " placas=" + guardianPlates.Count;
            End(false);
            log += " salió=" + !Active;
            return log;
        }

        public Vector3 VideoEntrance { get { return W(CryptEntrance); } }
        public Vector3 VideoChamber { get { return W(ChamberCenter); } }
        public BeastController VideoGuardian { get { return guardian; } }

        /// <summary>
        /// World position of the k-th seal in order, or the entrance if none matches.
        /// </summary>
        public Vector3 VideoSealPos(int k)
        {
            Seal s = seals.Find(x => x.symbol == sealOrder[k]);
            if (s == null) return W(CryptEntrance);
            return W(s.pos);
        }

        /// <summary>
        /// Touches the k-th seal in order with the cooldown cleared; lit seals are skipped, and a
        /// touch out of turn counts as a wrong seal.
        /// </summary>
        public void VideoTouchSeal(GameManager gm, int k)
        {
            Seal s = seals.Find(x => x.symbol == sealOrder[k]);
            if (s == null || s.on) return;
            sealCooldown = 0f;
            TouchSeal(gm, s, Mathf.Max(CurLevel, 1));
        }

        private string CryptPrompt(GameManager gm)
        {
            if (gm.Deployed == null) return null;
            CryptInteraction(gm, out string label, out object target);
            return label;
        }

        /// <summary>
        /// Counts read engravings and picks the state by priority: looted, guardian stage, chamber
        /// open, then seals and engravings.
        /// </summary>
        private string CryptBanner()
        {
            int read = 0;
            foreach (Engraving e in engravings)
                if (e.read) read++;
            string state = looted ? L.T("completada · sal por el portal de la Cámara")
                : guardianSpawned ? (bossDead ? L.T("¡abre el cofre!") : L.T("¡derrota al Guardián de la Cripta!"))
                : chamberOpen ? L.T("la Cámara está abierta")
                : L.T("sellos ") + sealsOn + L.T("/4 · grabados ") + read + "/4";
            return UIKit.Col(L.T("MAZMORRA"), new Color(0.75f, 0.4f, 1f)) + "  <b>" + Names[Index] + "</b> " + UIKit.Col(TierNames[Tier], TierColors[Tier]) + "   " + UIKit.Col(state, Color.gray);
        }

        /// <summary>
        /// Draws the objective card for its first 10 s and, until the chamber opens, a box listing
        /// the read engravings that grows 26 per line upward from 300 above the bottom.
        /// </summary>
        private void CryptGUI(GameManager gm)
        {
            if (!Active || !CryptMode || gm.Deployed == null) return;
            UIKit.Begin();
            if (tagStyle == null)
            {
                tagStyle = new GUIStyle(UIKit.Label) { alignment = TextAnchor.MiddleCenter, fontSize = 20, richText = true };
                objStyle = new GUIStyle(UIKit.Label) { alignment = TextAnchor.UpperCenter, fontSize = 26, wordWrap = true, richText = true };
            }
            if (Time.time < cryptObjectiveUntil)
            {
                float alpha = Mathf.Clamp01((cryptObjectiveUntil - Time.time) * 1.5f);
                Rect r = new Rect(UIKit.W * 0.5f - 430f, 170f, 860f, 150f);
                UIKit.Fill(r, new Color(0f, 0f, 0f, 0.72f * alpha));
                Color prev = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, alpha);
                GUI.Label(new Rect(r.x + 20f, r.y + 14f, r.width - 40f, r.height - 20f),
                    "<b>" + UIKit.Col(L.T("OBJETIVO"), UIKit.Accent) + L.T("</b>\nAbre la <b>Cámara del Guardián</b>: activa los <b>4 sellos</b> en el orden correcto."), objStyle);
                GUI.color = prev;
            }
            List<string> lines = new List<string>();
            foreach (Engraving e in engravings)
                if (e.read) lines.Add("«" + e.text + "»");
            if (lines.Count > 0 && !chamberOpen)
            {
                float h = 34f + lines.Count * 26f;
                Rect box = new Rect(UIKit.W - 560f, UIKit.H - 300f - h, 540f, h);
                UIKit.Fill(box, new Color(0f, 0f, 0f, 0.55f));
                GUI.Label(new Rect(box.x + 12f, box.y + 6f, box.width - 24f, 24f), "<b>" + UIKit.Col(L.T("Grabados leídos"), new Color(0.95f, 0.75f, 0.4f)) + "</b>", UIKit.Small);
                for (int k = 0; k < lines.Count; k++)
                    GUI.Label(new Rect(box.x + 12f, box.y + 30f + k * 26, box.width - 24f, 26f), lines[k], UIKit.Small);
            }
        }

        // --- Exámenes de rango ----------------------------------------------
        public Ranks.ExamDef Exam { get; private set; }
        /// <summary>
        /// Rank of the running exam; ExamFail uses it to look up the tries left.
        /// </summary>
        public int ExamRank { get; private set; }

        /// <summary>
        /// Whether the dungeon feature is enabled; gates the portal build.
        /// </summary>
        private static bool PortalsOn { get { return Content.On(Content.Feature.Mazmorras); } }

        public static DungeonSystem Instance
        {
            // Reached through GameManager.Instance; null when there is no game manager.
            get { return GameManager.Instance != null ? GameManager.Instance.Dungeon : null; }
        }

        private static Ranks.ExamDef ActiveExam
        {
            // Exam only while a run is active, so the rule flags below read false outside one.
            get
            {
                DungeonSystem d = Instance;
                if (d == null || !d.Active) return null;
                return d.Exam;
            }
        }

        /// <summary>
        /// Rule flags read by other systems; ExamNoFire reports the packOnly rule.
        /// </summary>
        public static bool ExamNoRepair { get { Ranks.ExamDef e = ActiveExam; return e != null && e.noRepair; } }
        public static bool ExamNoCompanions { get { Ranks.ExamDef e = ActiveExam; return e != null && e.soloBeast; } }
        public static bool ExamNoFire { get { Ranks.ExamDef e = ActiveExam; return e != null && e.packOnly; } }
        public static bool ExamHalfDamage { get { Ranks.ExamDef e = ActiveExam; return e != null && e.halfDamage; } }

        private bool ExamKindIs(Ranks.ExamKind k)
        {
            return Exam != null && Exam.kind == k;
        }

        private bool CryptMode
        {
            // The crypt outside exams, or a Seals exam, which is held in the crypt.
            get { return Index == CryptIndex && (Exam == null || Exam.kind == Ranks.ExamKind.Seals); }
        }

        private int CurLevel
        {
            // Exam level during exams, otherwise LevelOf the dungeon and tier.
            get { return Exam == null ? LevelOf(Index, Tier) : Exam.Level; }
        }

        private int BossLevel(int lvl)
        {
            // lvl + 3, plus 2 on tier 2 outside exams, capped at 100.
            return Mathf.Min(100, lvl + 3 + (Exam == null && Tier >= 2 ? 2 : 0));
        }

        private int TimeLeft
        {
            get
            {
                // -1 means no limit; otherwise whole seconds left, rounded up and never below 0.
                if (Exam == null || Exam.timeLimit <= 0) return -1;
                return Mathf.Max(0, Mathf.CeilToInt(Exam.timeLimit - (Time.time - examStart)));
            }
        }

        /// <summary>
        /// Checks rank 1..13, an exam definition, piloting and the companion rules before spending
        /// anything; then spends a try, records the return pose, sets Exam before Build so Build
        /// picks the exam arena, and places the player by exam kind.
        /// </summary>
        public bool TryEnterExam(GameManager gm, int r)
        {
            if (gm == null || Active || r <= 0 || r >= 14) return false;
            Ranks.ExamDef exam = Ranks.Exams[r];
            if (exam == null) return false;
            if (gm.Deployed == null || !gm.Piloting)
            {
                gm.Toast(L.T("Sube a tu bestia para presentar el examen."), 4f);
                return false;
            }
            if (exam.packOnly && gm.Companions.Count == 0)
            {
                gm.Toast(L.T("Este examen es \"solo con la manada\": lleva al menos una compañera en tu party."), 4f);
                return false;
            }
            if (gm.Companions.Count < exam.minCompanions)
            {
                gm.Toast(exam.name + L.T(": lleva al menos ") + exam.minCompanions + L.T(" compañeras en tu party."), 4f);
                return false;
            }
            // The try is spent before the build, so every started exam costs one.
            Ranks.UseTry(gm.Profile, r);
            Exam = exam;
            ExamRank = r;
            examReturn = gm.Deployed.transform.position;
            examReturnRot = gm.Deployed.transform.rotation;
            // Exam tier clamped to 0..2 so tier-indexed arrays stay in range.
            Tier = Mathf.Clamp(exam.tier, 0, 2);
            Build(gm, exam.dungeon);
            Index = exam.dungeon;
            Active = true;
            room = 1;
            roomStarted = false;
            bossDead = false;
            looted = false;
            enemies.Clear();
            chest = null;
            examStart = Time.time;
            gm.PrepareForArena();
            string goal;
            switch (exam.kind)
            {
                case Ranks.ExamKind.Seals:
                    gm.Deployed.TeleportTo(origin + CryptEntrance + new Vector3(0f, 1.5f, -6f), Quaternion.Euler(0f, 180f, 0f));
                    goal = L.T("despierta los 4 sellos en orden (solo hay grabados: aquí no está el Cavador) y vence al Instructor.");
                    break;
                case Ranks.ExamKind.Defense:
                    gm.Deployed.TeleportTo(origin + new Vector3(0f, 1.5f, -6f), Quaternion.identity);
                    goal = L.T("protege los 3 generadores durante ") + OutpostWaves + L.T(" oleadas. Tu bestia pega la mitad: manda a tu manada con G.");
                    break;
                case Ranks.ExamKind.Council:
                    gm.Deployed.TeleportTo(origin + new Vector3(0f, 1.5f, -48f), Quaternion.identity);
                    goal = L.T("vence al escuadrón de Varkos (cambia de arma según su rasgo) y después a Némesis en furia.");
                    break;
                default:
                    // Room exams start in room 0 like the normal room dungeon.
                    gm.Deployed.TeleportTo(RoomCenter(0) + new Vector3(0f, 1.5f, -8f), Quaternion.identity);
                    goal = L.T("llega al fondo y derriba al jefe.");
                    break;
            }
            gm.PlaceCompanionNearPlayer();
            gm.Say(exam.name + L.T(" (Nv ") + exam.Level + "): " + goal + " " + Ranks.RulesText(exam) + ".", 10f, true);
            Sfx.Play2D(Sfx.Special, 1f);
            gm.Save();
            return true;
        }

        /// <summary>
        /// Enters exam r and fast-forwards its main steps per kind, then calls End(false), which
        /// for an exam goes through ExamFail, so the run counts as a failed attempt.
        /// </summary>
        public string DebugExamRun(GameManager gm, int r)
        {
            if (Active) return "ya había algo activo";
            if (!TryEnterExam(gm, r)) return "no entró";
            string log = Exam.name + " Nv " + Exam.Level + " tipo=" + Exam.kind;
            int lvl = Mathf.Max(1, CurLevel);
            switch (Exam.kind)
            {
                case Ranks.ExamKind.Seals:
                    log += " cavador=" + (cavador != null) + " sellos=" + seals.Count;
                    for (int k = 0; k < 4; k++)
                    {
                        sealCooldown = 0f;
                        TouchSeal(gm, seals.Find(x => x.symbol == sealOrder[k]), lvl);
                    }
                    log += " cámara=" + chamberOpen;
                    SpawnGuardian(gm, lvl);
                    log += " instructor=" + (guardian != null);
                    break;
                case Ranks.ExamKind.Defense:
                    SpawnOutpostWave(gm);
                    log += " generadores=" + GensAlive + " oleada=" + outWave + " atacantes=" + raiders.Count;
                    break;
                case Ranks.ExamKind.Council:
                    SpawnCouncilSquad(gm);
                    log += " escuadrón=" + councilSquad.Count;
                    foreach (BeastController b in councilSquad)
                        if (b != null) Destroy(b.gameObject);
                    councilSquad.Clear();
                    enemies.Clear();
                    SpawnNemesis(gm);
                    log += " némesis=" + (councilBoss != null) + (councilBoss != null ? " Nv " + councilBoss.data.level : "");
                    break;
            }
            End(false);
            log += " salió=" + !Active;
            return log;
        }

        /// <summary>
        /// Room exams only: clears enemies and doors, jumps to room 4 not yet started, and
        /// backdates examStart by secsUsed. The player lands 50 before room 4's center (z 414), 9
        /// short of its start line at 423.
        /// </summary>
        public void VideoExamToBoss(GameManager gm, float secsUsed)
        {
            if (!Active || Exam == null || Exam.kind != Ranks.ExamKind.Rooms || gm.Deployed == null) return;
            foreach (BeastController b in enemies)
                if (b != null) Destroy(b.gameObject);
            enemies.Clear();
            foreach (GameObject g in gates)
                if (g != null) Destroy(g);
            room = 4;
            roomStarted = false;
            examStart = Time.time - secsUsed;
            gm.Deployed.TeleportTo(RoomCenter(4) + new Vector3(0f, 1.5f, -50f), Quaternion.identity);
            gm.PlaceCompanionNearPlayer();
        }

        public List<BeastController> VideoEnemies { get { return enemies; } }

        /// <summary>
        /// Returns true after failing the exam when a limit exists and time is up; outside the
        /// crypt layout it also lifts a player fallen 12 under the base back to the arena center.
        /// </summary>
        private bool ExamTick(GameManager gm)
        {
            if (Exam == null) return false;
            if (Exam.timeLimit > 0 && TimeLeft <= 0)
            {
                ExamFail(gm, L.T("Se acabó el tiempo."));
                return true;
            }
            if (gm.Deployed != null && gm.Deployed.transform.position.y < FloorY - 12f && !CryptMode)
                gm.Deployed.TeleportTo(origin + new Vector3(0f, 2f, 0f), gm.Deployed.transform.rotation);
            return false;
        }

        /// <summary>
        /// Reads rank, name and elapsed seconds before EndExam clears Exam, then reports the pass.
        /// </summary>
        private void ExamBossDown(GameManager gm)
        {
            int secs = Mathf.CeilToInt(Time.time - examStart);
            int rank = ExamRank;
            string name = Exam.name;
            EndExam(gm);
            Ranks.Passed(gm, rank, secs);
            if (Ranks.Rank(gm.Profile) < rank)
                gm.Toast(name + L.T(" aprobada en ") + Ranks.Clock(secs) + ".", 5f);
        }

        /// <summary>
        /// Reads the tries left before EndExam, then ends the exam and reports the failure.
        /// </summary>
        private void ExamFail(GameManager gm, string why)
        {
            string name = Exam != null ? Exam.name : "";
            int tries = Ranks.TriesLeft(gm.Profile, ExamRank);
            EndExam(gm);
            gm.Say(why + L.T(" Reprobé el examen \"") + name + "\". "
                + (tries > 0 ? L.T("Me quedan ") + tries + (tries == 1 ? L.T(" intento") : L.T(" intentos")) + L.T(" hoy.") : L.T("Ya no me quedan intentos hoy: mañana vuelvo.")), 8f, false);
        }

        /// <summary>
        /// Tears the exam down without cooldowns or Loot: enemies and root are destroyed and the
        /// player returns 1 above the recorded pose.
        /// </summary>
        private void EndExam(GameManager gm)
        {
            Active = false;
            foreach (BeastController b in enemies)
                if (b != null) Destroy(b.gameObject);
            enemies.Clear();
            Exam = null;
            if (gm.Deployed != null)
            {
                gm.Deployed.TeleportTo(examReturn + Vector3.up, examReturnRot);
                gm.PlaceCompanionNearPlayer();
            }
            if (root != null)
            {
                Destroy(root.gameObject);
                root = null;
            }
            gm.Save();
        }

        /// <summary>
        /// Banner for the running exam, plus a clock that turns red under 60 s.
        /// </summary>
        private string ExamBanner()
        {
            string state;
            switch (Exam.kind)
            {
                case Ranks.ExamKind.Seals:
                    state = guardianSpawned ? L.T("¡vence al Instructor!") : chamberOpen ? L.T("la Cámara está abierta") : L.T("sellos ") + sealsOn + "/4";
                    break;
                case Ranks.ExamKind.Defense:
                    state = OutpostState();
                    break;
                case Ranks.ExamKind.Council:
                    state = CouncilState();
                    break;
                default:
                    state = room >= 5 ? L.T("¡jefe derribado!") : L.T("sala ") + room + "/" + 4 + (roomStarted ? L.T(" · enemigos: ") + enemies.Count : "");
                    break;
            }
            int left = TimeLeft;
            string clock = left >= 0 ? "   " + UIKit.Col(L.T("Tiempo ") + Ranks.Clock(left), left < 60 ? new Color(1f, 0.35f, 0.3f) : Color.white) : "";
            return UIKit.Col(L.T("EXAMEN"), new Color(0.45f, 0.75f, 1f)) + "  <b>" + Exam.name + "</b>   " + UIKit.Col(state, Color.gray) + clock;
        }

        // --- Puesto avanzado (examen de defensa) ----------------------------
        private int GensAlive
        {
            // Counts generators with hp above 0.
            get
            {
                int n = 0;
                for (int k = 0; k < 3; k++)
                    if (genHp[k] > 0f) n++;
                return n;
            }
        }

        /// <summary>
        /// Square arena with walls at ±70, six barricades on a radius-42 hexagon, three generators
        /// reset to full hp, and lights; the first wave comes 6 s after entry.
        /// </summary>
        private void BuildOutpost(GameManager gm)
        {
            raiders.Clear();
            raiderTarget.Clear();
            outWave = 0;
            outDelay = 6f;
            Material floor = Mats.Solid(new Color(0.28f, 0.3f, 0.27f), 0.2f, 0.2f);
            Material wall = Mats.Solid(new Color(0.22f, 0.25f, 0.22f), 0.4f, 0.3f);
            Material warn = Mats.Glow(new Color(1f, 0.6f, 0.15f), 2f);
            Material core = Mats.Glow(new Color(0.4f, 0.8f, 1f), 2.6f);
            MeshyWorld.Floor(Shapes.Make(PrimitiveType.Cube, root, new Vector3(0f, -1f, 0f), new Vector3(140f, 2f, 140f), floor, null, true, "Suelo"), "puesto", new Color(0.8f, 0.82f, 0.76f), 20f, 0.2f);
            for (int side = -1; side <= 1; side += 2)
            {
                MeshyWorld.WallTiles(Shapes.Make(PrimitiveType.Cube, root, new Vector3(side * OutHalf, 7f, 0f), new Vector3(2f, 14f, 140f), wall, null, true, null), "e_pared_puesto", new Vector3(-side, 0f, 0f), null, 1, false);
                MeshyWorld.WallTiles(Shapes.Make(PrimitiveType.Cube, root, new Vector3(0f, 7f, side * OutHalf), new Vector3(140f, 14f, 2f), wall, null, true, null), "e_pared_puesto", new Vector3(0f, 0f, -side), null, 1, false);
                Shapes.Make(PrimitiveType.Cube, root, new Vector3(side * 68.8f, 4f, 0f), new Vector3(0.2f, 0.5f, 136f), Glows.Pulse(warn, 0.35f, 0.65f), null, false, null);
            }
            for (int k = 0; k < 6; k++)
            {
                // Barricades sit at 30° + 60°·k and are turned 90° from their radial direction, so
                // they lie along the ring.
                float ang = (30f + k * 60f) * Mathf.Deg2Rad;
                Vector3 at = new Vector3(Mathf.Sin(ang) * 42f, 1.5f, Mathf.Cos(ang) * 42f);
                MeshyWorld.WallTiles(Shapes.Make(PrimitiveType.Cube, root, at, new Vector3(10f, 3f, 1.6f), wall, Quaternion.Euler(0f, ang * Mathf.Rad2Deg + 90f, 0f), true, null), "e_barricada", new Vector3(0f, 0f, 1f), null, 1, false);
            }
            for (int k = 0; k < 3; k++)
            {
                genHp[k] = GenMaxHp;
                Transform gen = Shapes.Pivot("Generador " + GenNames[k], root, GenLocal[k], null);
                GameObject pad = Shapes.Make(PrimitiveType.Cylinder, gen, new Vector3(0f, 0.4f, 0f), new Vector3(7f, 0.4f, 7f), wall, null, true, null);
                GameObject body = Shapes.Make(PrimitiveType.Cylinder, gen, new Vector3(0f, 3.4f, 0f), new Vector3(3f, 2.6f, 3f), wall, null, true, null);
                GameObject orb = Shapes.Make(PrimitiveType.Sphere, gen, new Vector3(0f, 6.6f, 0f), Vector3.one * 2.4f, core, null, false, "Nucleo");
                // With the generator model, the base primitives hide and the orb moves and shrinks
                // to fit the model.
                if (MeshyWorld.Put(gen, "d_generador", MeshyWorld.Fit.Footprint, new Bounds(new Vector3(0f, 2.4f, 0f), new Vector3(7f, 4.8f, 7f)), 0f, 1f, null) != null)
                {
                    MeshyWorld.Hide(pad);
                    MeshyWorld.Hide(body);
                    orb.transform.localPosition = GenCore3D;
                    orb.transform.localScale = Vector3.one * GenCoreSize3D;
                }
                Light light = new GameObject("Luz").AddComponent<Light>();
                light.type = LightType.Point;
                light.transform.SetParent(gen, false);
                light.transform.localPosition = new Vector3(0f, 7f, 0f);
                light.intensity = 2.5f;
                light.range = 26f;
                light.color = new Color(0.4f, 0.8f, 1f);
                genT[k] = gen;
            }
            Light main = new GameObject("Luz Puesto").AddComponent<Light>();
            main.type = LightType.Point;
            main.transform.SetParent(root, false);
            main.transform.localPosition = new Vector3(0f, 40f, 0f);
            main.intensity = 2.4f;
            main.range = 160f;
            main.color = new Color(1f, 0.85f, 0.7f);
        }

        /// <summary>
        /// Prunes dead raiders, returns fallen ones within ±62, then lets each raider near its
        /// generator drain it. The exam fails with all three down and passes when no raider is
        /// alive after wave 6; between waves the delay counts down.
        /// </summary>
        private void TickOutpost(GameManager gm)
        {
            raiders.RemoveAll(r => r == null || !r.IsAlive);
            enemies.RemoveAll(e => e == null || !e.IsAlive);
            foreach (BeastController b in raiders)
            {
                if (FellOut(b, FloorY - 25f))
                {
                    Vector3 p = b.transform.position - origin;
                    float lim = 62f;
                    b.TeleportTo(W(new Vector3(Mathf.Clamp(p.x, -lim, lim), 2f, Mathf.Clamp(p.z, -lim, lim))), b.transform.rotation);
                }
            }
            foreach (BeastController raider in raiders)
            {
                // Raiders without a target entry are skipped.
                if (!raiderTarget.TryGetValue(raider, out int g)) continue;
                // A raider whose generator is gone is retargeted; with none left it does nothing.
                if (genHp[g] <= 0f)
                {
                    g = RetargetRaider(raider);
                    if (g < 0) continue;
                }
                Vector3 d = raider.transform.position - W(GenLocal[g]);
                d.y = 0f;
                if (d.magnitude < GenReach + raider.Radius)
                {
                    float before = genHp[g];
                    genHp[g] = Mathf.Max(0f, genHp[g] - GenDps * Time.deltaTime);
                    // The half-hp warning fires once, on the frame hp crosses 50.
                    if (before > 50f && genHp[g] <= 50f)
                        gm.Toast(L.T("¡El generador ") + L.T(GenNames[g]) + L.T(" está a la mitad!"), 3f);
                    // GeneratorDown runs once, on the frame hp reaches 0.
                    if (genHp[g] <= 0f && before > 0f) GeneratorDown(gm, g);
                }
            }
            // The loss check comes before the win check, so losing the last generator fails even
            // after the last wave.
            if (GensAlive == 0)
            {
                ExamFail(gm, L.T("Cayeron los 3 generadores."));
                return;
            }
            if (raiders.Count == 0)
            {
                if (outWave >= OutpostWaves)
                {
                    ExamBossDown(gm);
                    return;
                }
                outDelay -= Time.deltaTime;
                if (outDelay <= 0f) SpawnOutpostWave(gm);
            }
        }

        /// <summary>
        /// Picks the nearest living generator by squared distance, stores it and moves the raider's
        /// AI home there; returns -1 with none alive, leaving the old entry in place.
        /// </summary>
        private int RetargetRaider(BeastController r)
        {
            int best = -1;
            float bestD = float.MaxValue;
            for (int k = 0; k < 3; k++)
            {
                if (genHp[k] <= 0f) continue;
                float d = (r.transform.position - W(GenLocal[k])).sqrMagnitude;
                if (d < bestD)
                {
                    bestD = d;
                    best = k;
                }
            }
            if (best < 0) return -1;
            raiderTarget[r] = best;
            WildBeastAI ai = r.GetComponent<WildBeastAI>();
            if (ai != null) ai.SetHome(W(GenLocal[best]));
            return best;
        }

        /// <summary>
        /// Removes the orb, greys the model and dims the light; GensAlive already excludes this
        /// generator, so the message counts those left.
        /// </summary>
        private void GeneratorDown(GameManager gm, int i)
        {
            if (genT[i] != null)
            {
                Effects.Ring(genT[i].position + Vector3.up * 3f, 12f, new Color(0.4f, 0.8f, 1f), 24);
                Transform orb = genT[i].Find("Nucleo");
                if (orb != null) Destroy(orb.gameObject);
                MeshyWorld.Retint(genT[i].Find("Meshy_d_generador"), "d_generador", new Color(0.3f, 0.3f, 0.34f));
                Light light = genT[i].GetComponentInChildren<Light>();
                if (light != null) light.intensity = 0.3f;
            }
            gm.Say(L.T("¡Perdimos el generador ") + L.T(GenNames[i]) + L.T("! Quedan ") + GensAlive + ".", 6f, false);
            Sfx.Play2D(Sfx.Special, 0.8f);
        }

        /// <summary>
        /// Wave w spawns 4 + w raiders at level max(1, CurLevel - 2 + w/2) with integer division;
        /// with CurLevel 20, wave 1 is level 18 and wave 6 level 21.
        /// </summary>
        private void SpawnOutpostWave(GameManager gm)
        {
            outWave++;
            outDelay = 6f;
            int lvl = Mathf.Max(1, CurLevel - 2 + outWave / 2);
            int n = 4 + outWave;
            // One side for waves 1 and 2, two sides for waves 3 to 5, three sides on wave 6.
            int sides = outWave <= 2 ? 1 : outWave < OutpostWaves ? 2 : 3;
            int first = Random.Range(0, 4);
            for (int k = 0; k < n; k++)
            {
                // Raiders cycle through the active sides from a random first one: with first 3 and
                // two sides they alternate between 3 (left) and 0 (forward).
                int side = (first + k % sides) % 4;
                Vector3 dir = side == 0 ? Vector3.forward : side == 1 ? Vector3.right : side == 2 ? Vector3.back : Vector3.left;
                // across is dir turned 90° in XZ, so raiders spread up to 40 along the wall, 62
                // out from the center.
                Vector3 across = new Vector3(dir.z, 0f, -dir.x);
                Vector3 at = W(dir * 62f + across * Random.Range(-40f, 40f)) + Vector3.up * 2f;
                bool boss = outWave == OutpostWaves && k == 0;
                // The first raider of the last wave is a boss at BossLevel; traits start from tier
                // 1.
                BeastController b = gm.Spawner.SpawnExtra(at, boss ? BossLevel(lvl) : lvl, WildSpawner.SpeciesForLevel(lvl), boss, Tier >= 1 ? Random.Range(1, 4) : -1, true);
                if (b == null) continue;
                WildBeastAI ai = b.GetComponent<WildBeastAI>();
                if (ai != null) ai.MakeRaider();
                raiders.Add(b);
                enemies.Add(b);
                // The entry is written before RetargetRaider so the raider is tracked even if no
                // generator can be chosen.
                raiderTarget[b] = 0;
                RetargetRaider(b);
            }
            gm.Toast(L.T("Oleada ") + outWave + "/" + OutpostWaves + ": " + n + L.T(" bestias por ") + (sides == 1 ? L.T("un lado") : sides + L.T(" lados")) + L.T(". ¡Ordena a tu manada (G)!"), 4f);
            Sfx.Play2D(Sfx.Special, 0.6f);
        }

        private string OutpostState()
        {
            return (raiders.Count > 0 ? L.T("oleada ") + outWave + "/" + OutpostWaves + L.T(" · enemigos ") + raiders.Count
                    : outWave >= OutpostWaves ? L.T("¡resististe!") : L.T("siguiente oleada..."))
                + L.T(" · generadores ") + GensAlive + "/3";
        }

        /// <summary>
        /// Draws a health bar 10 above each generator, converting the screen point from bottom-left
        /// origin and dividing by UIKit.Scale; points behind the camera are skipped.
        /// </summary>
        private void OutpostGUI(GameManager gm)
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            UIKit.Begin();
            float scale = UIKit.Scale;
            for (int k = 0; k < 3; k++)
            {
                Vector3 sp = cam.WorldToScreenPoint(W(GenLocal[k]) + Vector3.up * 10f);
                if (sp.z <= 0f) continue;
                Rect bar = new Rect(sp.x / scale - 50f, (Screen.height - sp.y) / scale - 6f, 100f, 10f);
                UIKit.Fill(bar, new Color(0f, 0f, 0f, 0.6f));
                float frac = genHp[k] / GenMaxHp;
                UIKit.Fill(new Rect(bar.x + 1f, bar.y + 1f, (bar.width - 2f) * frac, bar.height - 2f),
                    frac > 0.5f ? new Color(0.4f, 0.85f, 1f) : frac > 0f ? new Color(1f, 0.6f, 0.2f) : Color.gray);
            }
        }

        // --- Portales y mazmorras de salas ----------------------------------
        private Vector3 RoomCenter(int r)
        {
            // World center of room r; room 2 is origin + (0, 0, 232).
            return origin + new Vector3(0f, 0f, r * (RoomSize + CorridorLen));
        }

        public static int LevelOf(int i, int tier)
        {
            // Recommended level plus 12 per tier, capped at 100; dungeon 4 on tier 2 is 26 + 24 =
            // 50.
            return Mathf.Min(100, RecLevel[i] + tier * 12);
        }

        public bool PortalPos(int i, out Vector3 p)
        {
            // False when the index is out of range or that portal was not built.
            p = Vector3.zero;
            if (i < 0 || i >= Count || portals[i] == null) return false;
            p = portals[i].position;
            return true;
        }

        public static int Unlocked(PlayerProfile p, int i)
        {
            // Grows or creates the saved dungeonTier array to Count entries, keeping existing
            // values, so older profiles can be indexed by any dungeon.
            if (p.dungeonTier == null || p.dungeonTier.Length < Count)
            {
                int[] tiers = new int[Count];
                if (p.dungeonTier != null) System.Array.Copy(p.dungeonTier, tiers, Mathf.Min(p.dungeonTier.Length, Count));
                p.dungeonTier = tiers;
            }
            // n means tiers 0..n are open; Tiers means all three are cleared.
            return Mathf.Clamp(p.dungeonTier[i], 0, Tiers);
        }

        /// <summary>
        /// Portals build once the feature is on, even on the title screen; everything else needs
        /// the world and profile and runs only outside the title.
        /// </summary>
        private void Update()
        {
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.World == null || gm.Profile == null) return;
            if (PortalsOn && !portalsBuilt)
            {
                portalsBuilt = true;
                BuildPortals(gm);
            }
            if (gm.InTitle) return;
            // readyAt holds absolute times rebuilt from the saved remaining cooldowns only when
            // the epoch changes.
            if (cdEpoch != Cooldowns.Epoch)
            {
                cdEpoch = Cooldowns.Epoch;
                for (int k = 0; k < Count; k++)
                    readyAt[k] = Time.time + Cooldowns.Remaining(gm.Profile, "mazmorra" + k);
            }
            NearPortal = -1;
            // NearPortal is only found while piloting outside a run, within radius + 7 in XZ.
            if (!Active && gm.Piloting && gm.Deployed != null)
            {
                for (int k = 0; k < Count; k++)
                {
                    if (portals[k] == null) continue;
                    Vector3 d = gm.Deployed.transform.position - portals[k].position;
                    d.y = 0f;
                    if (d.magnitude < gm.Deployed.Radius + 7f) NearPortal = k;
                }
            }
            for (int k = 0; k < Count; k++)
                if (portals[k] != null) portals[k].Rotate(0f, 30f * Time.deltaTime, 0f);
            // Walking away, or entering a run, changes NearPortal and closes the picker.
            if (IsOpen && NearPortal != openFor) Close(gm);
            if (Active) Tick(gm);
        }

        private void LateUpdate()
        {
            // pending is cleared before running, so an action that queues another keeps it for the
            // next frame.
            if (pending != null)
            {
                System.Action run = pending;
                pending = null;
                run();
            }
        }

        public string PortalPrompt()
        {
            if (NearPortal < 0) return null;
            // The wait is rounded up to whole minutes: 61 s left shows 2 min.
            float wait = readyAt[NearPortal] - Time.time;
            if (wait > 0f)
                return Names[NearPortal] + L.T(": se recarga en ") + Mathf.CeilToInt(wait / 60f) + " min";
            return L.T("[E] Entrar a ") + Names[NearPortal] + L.T(" (Nv ") + RecLevel[NearPortal] + L.T("+, elige dificultad)");
        }

        /// <summary>
        /// Tries 24 points: 12 directions 30° apart at startDist, then the same 40 further out,
        /// each clamped to ±540; returns the first outside any town (by minTownGap) and more than 1
        /// above water, else the straight-ahead point at startDist, unclamped.
        /// </summary>
        private static Vector3 FindDry(GameManager gm, Vector3 from, Vector3 dir, float startDist, float minTownGap)
        {
            Vector3 fallback = from + dir * startDist;
            for (int k = 0; k < 24; k++)
            {
                float ang = k % 12 * 30f * Mathf.Deg2Rad;
                float dist = startDist + k / 12 * 40f;
                Vector3 d = Quaternion.Euler(0f, ang * Mathf.Rad2Deg, 0f) * dir;
                Vector3 p = from + d * dist;
                p.x = Mathf.Clamp(p.x, -540f, 540f);
                p.z = Mathf.Clamp(p.z, -540f, 540f);
                if (!gm.IsInTown(p, minTownGap) && !(gm.GroundHeight(p) < gm.World.waterLevel + 1f)) return p;
            }
            return fallback;
        }

        /// <summary>
        /// Portals 0..2 stand 24 from their ruin toward the town center and are skipped when the
        /// world has fewer ruins; portal 3 looks for dry land 170 from town along yaw 200°, portal
        /// 4 45 from the crater toward town. Each is then set on the ground.
        /// </summary>
        private void BuildPortals(GameManager gm)
        {
            WorldInfo world = gm.World;
            for (int k = 0; k < Count; k++)
            {
                Vector3 at;
                if (k < 3)
                {
                    if (k >= world.ruins.Count) continue;
                    Vector3 ruin = world.ruins[k];
                    Vector3 toTown = world.townCenter - ruin;
                    toTown.y = 0f;
                    toTown = toTown.sqrMagnitude > 0.01f ? toTown.normalized : Vector3.forward;
                    at = ruin + toTown * 24f;
                }
                else if (k == 3)
                {
                    at = FindDry(gm, world.townCenter, Quaternion.Euler(0f, 200f, 0f) * Vector3.forward, 170f, 40f);
                }
                else
                {
                    Vector3 toTown = world.townCenter - world.crater;
                    toTown.y = 0f;
                    toTown = toTown.sqrMagnitude > 0.01f ? toTown.normalized : Vector3.forward;
                    at = FindDry(gm, world.crater, toTown, 45f, 60f);
                }
                at.y = gm.GroundHeight(at);
                Transform portal = new GameObject("PortalMazmorra_" + k).transform;
                portal.position = at;
                Color col = k == 4 ? new Color(1f, 0.25f, 0.4f) : k == 3 ? new Color(0.4f, 1f, 0.5f) : new Color(0.7f, 0.3f, 1f);
                Material glow = Mats.Glow(col, 3f);
                Material stone = Mats.Solid(new Color(0.3f, 0.28f, 0.3f), 0.05f, 0.2f);
                bool meshy = MeshyWorld.Ready("d_portal");
                // The model base gets its own unparented pivot, so it stays still while Update
                // spins the portal.
                if (meshy)
                {
                    Transform basePivot = new GameObject("PortalBase_" + k).transform;
                    basePivot.position = at;
                    MeshyWorld.Put(basePivot, "d_portal", MeshyWorld.Fit.Footprint, new Bounds(new Vector3(0f, 1.2f, 0f), new Vector3(9.6f, 2.4f, 9.6f)), 0f, 1f, null);
                }
                GameObject disc = Shapes.Make(PrimitiveType.Cylinder, portal, new Vector3(0f, 0.15f, 0f), new Vector3(9f, 0.3f, 9f), stone, null, false, null);
                if (meshy) MeshyWorld.Hide(disc);
                for (int n = 0; n < 8; n++)
                {
                    float ang = n * 45f * Mathf.Deg2Rad;
                    GameObject post = Shapes.Make(PrimitiveType.Cube, portal, new Vector3(Mathf.Sin(ang) * 3.6f, 1.6f, Mathf.Cos(ang) * 3.6f), new Vector3(0.4f, 3.2f, 0.4f), glow, null, false, null);
                    if (meshy) MeshyWorld.Hide(post);
                }
                Shapes.Make(PrimitiveType.Sphere, portal, new Vector3(0f, 2.5f, 0f), Vector3.one * 1.6f, glow, null, false, null);
                portals[k] = portal;
            }
        }

        /// <summary>
        /// Destroys any previous root, clears doors and traps, and places the new arena 700 + 60·i
        /// above the town center and at x 2600 + 600·i, so dungeon 2 sits 820 up at x 3800. It then
        /// picks a builder in the order cavern, defense exam, council exam, crypt, or the default
        /// five rooms; Exam must already be set.
        /// </summary>
        private void Build(GameManager gm, int i)
        {
            if (root != null) Destroy(root.gameObject);
            gates.Clear();
            trapRects.Clear();
            FloorY = gm.World.townCenter.y + 700f + i * 60f;
            origin = new Vector3(2600f + i * 600f, FloorY, 2600f);
            root = new GameObject("Mazmorra_" + i).transform;
            root.position = origin;
            if (i == CavernIndex)
            {
                BuildCavern(gm);
                return;
            }
            if (ExamKindIs(Ranks.ExamKind.Defense))
            {
                BuildOutpost(gm);
                return;
            }
            if (ExamKindIs(Ranks.ExamKind.Council))
            {
                BuildCouncil(gm);
                return;
            }
            if (i == CryptIndex && (Exam == null || Exam.kind == Ranks.ExamKind.Seals))
            {
                BuildCrypt(gm);
                return;
            }

            Color lampCol = Color.Lerp(Lamp[i], new Color(1f, 0.2f, 0.2f), Tier * 0.25f);
            Material floor = Mats.Solid(Tint[i] * 0.6f, 0.1f, 0.2f);
            Material wall = Mats.Solid(Tint[i], 0.1f, 0.2f);
            Material lamp = Mats.Glow(lampCol, 2.5f);
            Material trap = Glows.Energy(new Color(1f, 0.2f, 0.6f), 1.2f, 0.7f, 0.45f);
            Material gateMat = Glows.Energy(new Color(0.7f, 0.3f, 1f), 1.8f, 0.5f, 0.6f);
            // Wall and floor tints blend white toward the dungeon tint; alpha is reset to 1 after
            // scaling.
            Color wallTint = Color.Lerp(Color.white, Tint[i] * 1.9f, 0.6f);
            wallTint.a = 1f;
            Color floorTint = Color.Lerp(Color.white, Tint[i] * 1.5f, 0.65f) * 0.8f;
            floorTint.a = 1f;
            float half = RoomSize * 0.5f;
            for (int k = 0; k < Rooms; k++)
            {
                Vector3 c = new Vector3(0f, 0f, k * (RoomSize + CorridorLen));
                MeshyWorld.Floor(Shapes.Make(PrimitiveType.Cube, root, c + new Vector3(0f, -1f, 0f), new Vector3(RoomSize, 2f, RoomSize), floor, null, true, "Suelo"), "mazmorra", floorTint, 11f, 0.2f);
                for (int side = -1; side <= 1; side += 2)
                    MeshyWorld.WallTiles(Shapes.Make(PrimitiveType.Cube, root, c + new Vector3(side * half, 11f, 0f), new Vector3(2f, WallH, RoomSize), wall, null, true, null), "e_pared_mazmorra", new Vector3(-side, 0f, 0f), wallTint, 1, false);
                float seg = 28f;
                // Inner end walls are two 28-wide pieces centred at x ±30, leaving the 32-wide
                // opening at x -16..16 that matches the corridor; the outer ends of rooms 0 and 4
                // get a full wall.
                for (int end = -1; end <= 1; end += 2)
                {
                    if (end < 0 && k > 0 || end > 0 && k < Rooms - 1)
                    {
                        for (int side = -1; side <= 1; side += 2)
                            MeshyWorld.WallTiles(Shapes.Make(PrimitiveType.Cube, root, c + new Vector3(side * (16f + seg * 0.5f), 11f, end * half), new Vector3(seg, WallH, 2f), wall, null, true, null), "e_pared_mazmorra", new Vector3(0f, 0f, -end), wallTint, 1, false);
                    }
                    else
                    {
                        MeshyWorld.WallTiles(Shapes.Make(PrimitiveType.Cube, root, c + new Vector3(0f, 11f, end * half), new Vector3(RoomSize, WallH, 2f), wall, null, true, null), "e_pared_mazmorra", new Vector3(0f, 0f, -end), wallTint, 1, false);
                    }
                }
                // Four lit pillars 22 out on the room's diagonals.
                for (int p = 0; p < 4; p++)
                {
                    float ang = (45f + p * 90f) * Mathf.Deg2Rad;
                    Vector3 at = c + new Vector3(Mathf.Sin(ang) * 11f * RoomK, 3f, Mathf.Cos(ang) * 11f * RoomK);
                    Props.DungeonPillar(root, root.TransformPoint(at), wall, lamp);
                    Shapes.Make(PrimitiveType.Sphere, root, at + new Vector3(0f, 3.6f, 0f), Vector3.one * 0.9f, lamp, null, false, null);
                }
                Light light = new GameObject("Luz").AddComponent<Light>();
                light.type = LightType.Point;
                light.transform.SetParent(root, false);
                light.transform.localPosition = c + new Vector3(0f, 24f, 0f);
                light.intensity = 4.4f;
                light.range = 120f;
                light.color = lampCol;
                // Corridor floor 30 long centred half + 14 past the room center, covering the 28
                // gap with 1 to spare at each end; its door sits 1.5 past the room's far wall and
                // is added to gates at index k.
                if (k < Rooms - 1)
                {
                    Vector3 cc = c + new Vector3(0f, 0f, half + CorridorLen * 0.5f);
                    MeshyWorld.Floor(Shapes.Make(PrimitiveType.Cube, root, cc + new Vector3(0f, -1f, 0f), new Vector3(CorridorW, 2f, 30f), floor, null, true, null), "mazmorra", floorTint, 11f, 0.2f);
                    for (int side = -1; side <= 1; side += 2)
                        MeshyWorld.WallTiles(Shapes.Make(PrimitiveType.Cube, root, cc + new Vector3(side * CorridorW * 0.5f, 11f, 0f), new Vector3(2f, WallH, 30f), wall, null, true, null), "e_pared_mazmorra", new Vector3(-side, 0f, 0f), wallTint, 1, false);
                    GameObject door = Shapes.Make(PrimitiveType.Cube, root, c + new Vector3(0f, 11f, half + 1.5f), new Vector3(CorridorW, WallH, 1f), gateMat, null, true, "Puerta");
                    MeshyWorld.Gate(door, gateMat, 180f);
                    gates.Add(door);
                }
                // Room 2 always, and room 3 on tier 2, get four 18-wide trap squares centred at x
                // and z ±20, stored as world XZ rects.
                if (k == 2 || k == 3 && Tier >= 2)
                {
                    for (int t = 0; t < 4; t++)
                    {
                        float x = (t % 2 == 0 ? -1f : 1f) * 10f * RoomK;
                        float z = (t < 2 ? -1f : 1f) * 10f * RoomK;
                        float size = 18f;
                        Vector3 at = c + new Vector3(x, 0.05f, z);
                        Shapes.Make(PrimitiveType.Cube, root, at, new Vector3(size, 0.1f, size), trap, null, false, null);
                        Vector3 world = origin + at;
                        trapRects.Add(new Rect(world.x - size * 0.5f, world.z - size * 0.5f, size, size));
                    }
                }
            }
            // Exit pad near the start of room 0, at local z -38.
            exitPortal = Shapes.Make(PrimitiveType.Cylinder, root, new Vector3(0f, 0.1f, -half + 6f), new Vector3(6f, 0.15f, 6f), gateMat, null, false, null).transform;
            MeshyWorld.Pad(exitPortal.gameObject, "e_plataforma_salida", 0.9f, null);
        }

        /// <summary>
        /// Opens the picker for the nearby portal unless it is cooling down, freeing the cursor and
        /// clearing the beast's input.
        /// </summary>
        public void Open(GameManager gm)
        {
            if (NearPortal < 0 || Active) return;
            if (Time.time < readyAt[NearPortal])
            {
                gm.Toast(L.T("Esta mazmorra se está recargando."), 4f);
                return;
            }
            openFor = NearPortal;
            IsOpen = true;
            gm.ShowMap = false;
            gm.SetCursorLocked(false);
            if (gm.Deployed != null) gm.Deployed.input.Clear();
        }

        /// <summary>
        /// Closes the picker and locks the cursor again.
        /// </summary>
        public void Close(GameManager gm)
        {
            IsOpen = false;
            openFor = -1;
            gm.SetCursorLocked(true);
        }

        /// <summary>
        /// Mode HUDs draw first and the picker only while open; its buttons only set pending, which
        /// LateUpdate runs after GUI handling.
        /// </summary>
        private void OnGUI()
        {
            GameManager gm = GameManager.Instance;
            if (VideoTour.NoHud) return;
            if (gm != null && Active && Index == CavernIndex) CavernGUI(gm);
            if (gm != null && Active && CryptMode) CryptGUI(gm);
            if (gm != null && Active && ExamKindIs(Ranks.ExamKind.Defense)) OutpostGUI(gm);
            if (gm == null || !IsOpen || gm.Profile == null || openFor < 0) return;

            UIKit.Begin();
            GUI.depth = 1;
            int i = openFor;
            int unlocked = Unlocked(gm.Profile, i);
            BeastData beast = gm.Deployed != null ? gm.Deployed.data : null;
            float w = UIKit.W;
            Rect panel = new Rect((w - 900f) / 2f, 150f, 900f, 640f);
            UIKit.Fill(new Rect(0f, 0f, w, UIKit.H), new Color(0f, 0f, 0f, 0.5f));
            GUI.Box(panel, GUIContent.none, UIKit.Panel);
            GUILayout.BeginArea(new Rect(panel.x + 30f, panel.y + 22f, panel.width - 60f, panel.height - 44f));
            GUILayout.Label("<b>" + UIKit.Col(L.T("MAZMORRA"), new Color(0.75f, 0.4f, 1f)) + "</b>  " + Names[i], UIKit.Big);
            GUILayout.Label((i == CavernIndex ? L.T("Una caverna abierta: explora 4 zonas, junta 3 núcleos en el orden que quieras y abre el Nido del jefe. Cada entrada esconde las cosas en otro lugar.")
                    : i == CryptIndex ? L.T("Una cripta de tres pisos: despierta los 4 sellos en el orden correcto para abrir la Cámara del Guardián. El orden cambia cada vez que entras.")
                    : L.T("Cinco salas y un jefe al fondo."))
                + L.T(" Supera una dificultad para desbloquear la siguiente: más nivel, más enemigos y mejor botín.")
                + (beast != null ? L.T("  Tu bestia: <b>") + beast.DisplayName + L.T("") + beast.level : ""), UIKit.Small);
            GUILayout.Space(10f);
            // Tier t is open when t ≤ unlocked and shown as cleared when unlocked > t; a warning
            // shows when the beast is more than 3 levels under the tier's level.
            for (int t = 0; t < Tiers; t++)
            {
                int lvl = LevelOf(i, t);
                bool open = t <= unlocked;
                bool cleared = unlocked > t;
                GUILayout.BeginHorizontal(UIKit.Panel, GUILayout.Height(110f));
                GUILayout.BeginVertical();
                GUILayout.Label("<b>" + UIKit.Col(TierNames[t], open ? TierColors[t] : Color.gray) + L.T("") + lvl
                    + (cleared ? "   " + UIKit.Col(L.T("✓ superada"), new Color(0.5f, 0.9f, 0.5f)) : ""), UIKit.Label);
                string info = t == 0 ? L.T("Enemigos normales · cofre Épico")
                    : t == 1 ? L.T("+1 enemigo por sala, jefe con escolta extra · cofre Épico o Legendario · botín ×1.5")
                    : L.T("+2 enemigos por sala, más suelo de energía, jefe más fuerte · cofre Legendario · botín ×2");
                if (!open)
                    info = L.T("Bloqueada: supera ") + TierNames[t - 1] + L.T(" primero.");
                else if (beast != null && beast.level < lvl - 3)
                    info = info + "   " + UIKit.Col(L.T("(tu bestia va por debajo del nivel)"), new Color(1f, 0.5f, 0.4f));
                GUILayout.Label(UIKit.Col(info, Color.gray), UIKit.Small);
                GUILayout.EndVertical();
                GUILayout.FlexibleSpace();
                GUI.enabled = open;
                // The lambda captures this copy, so each row enters its own tier instead of the
                // loop variable's final value.
                int tier = t;
                if (GUILayout.Button(L.T("<b>Entrar</b>"), UIKit.Button, GUILayout.Width(160f), GUILayout.Height(60f)))
                {
                    pending = () =>
                    {
                        Close(gm);
                        TryEnter(i, tier);
                    };
                }
                GUI.enabled = true;
                GUILayout.EndHorizontal();
                GUILayout.Space(6f);
            }
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(L.T("Cerrar  [E / Esc]"), UIKit.Button, GUILayout.Height(44f)))
                pending = () => Close(gm);
            GUILayout.EndArea();
        }

        /// <summary>
        /// Enters the nearest portal's dungeon on tier 0.
        /// </summary>
        public void TryEnterNearest()
        {
            if (GameManager.Instance == null || NearPortal < 0 || Active) return;
            TryEnter(NearPortal, 0);
        }

        /// <summary>
        /// Refuses while active, out of range, cooling down or not piloting; clamps the tier to
        /// what is unlocked, builds, resets run state and places the player for that dungeon type.
        /// </summary>
        public void TryEnter(int i, int tier)
        {
            GameManager gm = GameManager.Instance;
            if (gm == null || Active || i < 0 || i >= Count) return;
            if (Time.time < readyAt[i])
            {
                gm.Toast(L.T("Esta mazmorra se está recargando."), 4f);
                return;
            }
            if (gm.Deployed == null || !gm.Piloting) return;
            // The tier is capped by the unlocked value and by 2: with unlocked 3, a request for
            // tier 5 becomes 2.
            tier = Mathf.Clamp(tier, 0, Mathf.Min(2, Unlocked(gm.Profile, i)));
            Tier = tier;
            Build(gm, i);
            Index = i;
            Active = true;
            room = 1;
            roomStarted = false;
            bossDead = false;
            looted = false;
            enemies.Clear();
            chest = null;
            gm.PrepareForArena();
            if (i == CavernIndex)
            {
                gm.Deployed.TeleportTo(origin + Entrance + new Vector3(0f, 1.5f, 4f), Quaternion.Euler(0f, 45f, 0f));
                gm.PlaceCompanionNearPlayer();
                gm.Say(L.T("Entré a ") + Names[i] + " (" + TierNames[tier] + L.T(", Nv ") + LevelOf(i, tier) + L.T("). Es una caverna enorme: hay 3 núcleos escondidos que abren el Nido del centro. El explorador de aquí junto me puede dar pistas [E]."), 10f, true);
                Sfx.Play2D(Sfx.Special, 1f);
                return;
            }
            if (i == CryptIndex)
            {
                gm.Deployed.TeleportTo(origin + CryptEntrance + new Vector3(0f, 1.5f, -6f), Quaternion.Euler(0f, 180f, 0f));
                gm.PlaceCompanionNearPlayer();
                gm.Say(L.T("Entré a ") + Names[i] + " (" + TierNames[tier] + L.T(", Nv ") + LevelOf(i, tier) + L.T("). Huele a polvo y piedra vieja... El anciano de la fogata parece saber algo [E]."), 9f, true);
                Sfx.Play2D(Sfx.Special, 1f);
                return;
            }
            gm.Deployed.TeleportTo(RoomCenter(0) + new Vector3(0f, 1.5f, -8f), Quaternion.identity);
            gm.PlaceCompanionNearPlayer();
            gm.Say(L.T("Entré a ") + Names[i] + " (" + TierNames[tier] + L.T(", Nv ") + LevelOf(i, tier) + L.T("). Las puertas se abren al limpiar cada sala. Cuidado con el suelo rosa: quema. Al fondo hay un jefe."), 9f, true);
            Sfx.Play2D(Sfx.Special, 1f);
        }

        /// <summary>
        /// Ends the run as completed only if the chest was taken.
        /// </summary>
        private void ExitByPortal()
        {
            leftByPortal = true;
            End(looted);
            leftByPortal = false;
        }

        /// <summary>
        /// Exams go through ExamFail whatever the reason. Otherwise it destroys enemies, starts the
        /// cooldown when completed or looted, returns the player beside the portal on dry ground,
        /// destroys root and saves.
        /// </summary>
        public void End(bool completed)
        {
            GameManager gm = GameManager.Instance;
            if (!Active || gm == null) return;
            if (Exam != null)
            {
                ExamFail(gm, completed || leftByPortal ? L.T("Salí del examen.") : L.T("Mi bestia cayó."));
                return;
            }
            Active = false;
            foreach (BeastController b in enemies)
                if (b != null) Destroy(b.gameObject);
            enemies.Clear();
            if (completed || looted)
            {
                readyAt[Index] = Time.time + Cooldown;
                Cooldowns.Set(gm.Profile, "mazmorra" + Index, Cooldown);
            }
            if (gm.Deployed != null && portals[Index] != null)
            {
                // Prefers a spot 8, 8 from the portal; if that is water, the portal itself; if
                // that is water too, FindDry from there.
                Vector3 at = portals[Index].position + new Vector3(8f, 0f, 8f);
                if (gm.GroundHeight(at) < gm.World.waterLevel + 1f)
                {
                    at = portals[Index].position;
                    if (gm.GroundHeight(at) < gm.World.waterLevel + 1f) at = FindDry(gm, at, Vector3.forward, 8f, 0f);
                }
                at.y = gm.GroundHeight(at) + 1f;
                gm.Deployed.TeleportTo(at, gm.Deployed.transform.rotation);
                gm.PlaceCompanionNearPlayer();
            }
            if (root != null)
            {
                Destroy(root.gameObject);
                root = null;
            }
            if (!completed) gm.Say(L.T("Tuve que salir de la mazmorra... la próxima vez iré mejor preparado."), 6f, false);
            gm.Save();
        }

        /// <summary>
        /// Dispatches by mode, testing the cavern before the exam kinds and the crypt in the same
        /// order Build uses; what follows is the five-room dungeon.
        /// </summary>
        private void Tick(GameManager gm)
        {
            if (Index == CavernIndex)
            {
                TickCavern(gm);
                return;
            }
            if (ExamKindIs(Ranks.ExamKind.Defense))
            {
                if (gm.Deployed == null) { End(false); return; }
                if (!ExamTick(gm)) TickOutpost(gm);
                return;
            }
            if (ExamKindIs(Ranks.ExamKind.Council))
            {
                if (gm.Deployed == null) { End(false); return; }
                if (!ExamTick(gm)) TickCouncil(gm);
                return;
            }
            if (CryptMode)
            {
                TickCrypt(gm);
                return;
            }
            if (gm.Deployed == null) { End(false); return; }
            if (ExamTick(gm)) return;

            enemies.RemoveAll(e => e == null || !e.IsAlive);
            KeepInside(gm.Deployed);
            foreach (BeastController c in gm.Companions)
                if (c != null) KeepInside(c);
            foreach (BeastController e in enemies)
                KeepInside(e);

            Vector3 pos = gm.Deployed.transform.position;
            float depth = pos.z - origin.z;
            // A room starts when the player is 3 past its near wall: for room 1 that is local z
            // 116 - 44 + 3 = 75.
            if (!roomStarted && room < Rooms && depth > RoomCenter(room).z - origin.z - RoomSize * 0.5f + 3f)
                StartRoom(gm);
            if (roomStarted && enemies.Count == 0)
            {
                roomStarted = false;
                // Clearing room 4 ends the dungeon: room becomes 5, and an exam passes here while
                // a normal run spawns the chest.
                if (room == 4)
                {
                    room = 5;
                    if (Exam != null)
                    {
                        ExamBossDown(gm);
                        return;
                    }
                    BossDefeated(gm);
                }
                else
                {
                    // gates[room] is the door out of the room just cleared.
                    if (room < gates.Count && gates[room] != null) Destroy(gates[room]);
                    gm.Toast(L.T("¡Sala ") + room + L.T(" limpia! La puerta se abrió."), 3f);
                    Sfx.Play2D(Sfx.Coin, 1f);
                    room++;
                }
            }
            // The first door, out of the empty room 0, opens on any frame before room 1 starts.
            if (room == 1 && gates.Count > 0 && gates[0] != null && !roomStarted) Destroy(gates[0]);

            trapTick -= Time.deltaTime;
            if (trapTick <= 0f)
            {
                trapTick = 0.25f;
                float dmg = 0.025f + Tier * 0.008f;
                if (InTrap(pos)) gm.Deployed.TakeDamage(gm.Deployed.stats.maxHp * dmg, pos, null);
                foreach (BeastController c in gm.Companions)
                {
                    if (c != null && InTrap(c.transform.position))
                        c.TakeDamage(c.stats.maxHp * dmg, c.transform.position, null);
                }
            }
            if (chest != null && !looted)
            {
                chest.Rotate(0f, 40f * Time.deltaTime, 0f);
                Vector3 dc = pos - chest.position;
                dc.y = 0f;
                if (dc.magnitude < gm.Deployed.Radius + 4f) Loot(gm);
            }
            if (exitPortal != null)
            {
                Vector3 dp = pos - exitPortal.position;
                dp.y = 0f;
                // The exit needs the interact key within radius + 3 in XZ.
                if (dp.magnitude < gm.Deployed.Radius + 3f && GInput.Down(GKey.Interact)) ExitByPortal();
            }
        }

        /// <summary>
        /// Prompt for the current mode; defense and council exams have none.
        /// </summary>
        public string Prompt(GameManager gm)
        {
            if (!Active || gm.Deployed == null) return null;
            if (Index == CavernIndex) return CavernPrompt(gm);
            if (CryptMode) return CryptPrompt(gm);
            if (ExamKindIs(Ranks.ExamKind.Defense) || ExamKindIs(Ranks.ExamKind.Council)) return null;
            if (exitPortal != null)
            {
                Vector3 d = gm.Deployed.transform.position - exitPortal.position;
                d.y = 0f;
                if (d.magnitude < gm.Deployed.Radius + 3f)
                    return looted ? L.T("[E] Salir de la mazmorra") : L.T("[E] Salir (pierdes el progreso)");
            }
            return null;
        }

        /// <summary>
        /// XZ inside any trap rect and below 2 above FloorY, so a beast in the air takes no damage.
        /// </summary>
        private bool InTrap(Vector3 p)
        {
            foreach (Rect r in trapRects)
                if (r.Contains(new Vector2(p.x, p.z)) && p.y < FloorY + 2f) return true;
            return false;
        }

        /// <summary>
        /// Dungeons 0..2 use their biome (index + 1) at the current level; the cavern uses meadow
        /// species only with the story feature on; others pick a random biome 1..3. Null tells
        /// callers to use their fallback species.
        /// </summary>
        private string LocalSpecies()
        {
            if (Index < 3)
            {
                SpeciesDef s = Catalog.RandomBiomeSpecies(Index + 1, CurLevel);
                return s == null ? null : s.id;
            }
            if (Index == CavernIndex)
            {
                SpeciesDef s = Catalog.MeadowSpecies();
                if (s == null || !Content.On(Content.Feature.Historias)) return null;
                return s.id;
            }
            SpeciesDef any = Catalog.BiomeSpecies(Random.Range(1, 4));
            return any == null ? null : any.id;
        }

        /// <summary>
        /// Room 4 gets a boss 16 past its center at BossLevel, a second boss in doubleBoss exams
        /// and 2 + Tier escorts; elite exams make escorts and wave enemies elite with random
        /// traits.
        /// </summary>
        private void StartRoom(GameManager gm)
        {
            roomStarted = true;
            int lvl = Mathf.Max(CurLevel, 1);
            bool elite = Exam != null && Exam.elite;
            Vector3 c = RoomCenter(room);
            if (room == 4)
            {
                string species = LocalSpecies() ?? (Index == CavernIndex ? "garra" : "coloso");
                int bossLvl = BossLevel(lvl);
                enemies.Add(gm.Spawner.SpawnExtra(c + new Vector3(0f, 2f, 16f), bossLvl, species, true, Random.Range(1, 4), true));
                if (Exam != null && Exam.doubleBoss)
                    enemies.Add(gm.Spawner.SpawnExtra(c + new Vector3(20f, 2f, 16f), bossLvl, LocalSpecies() ?? WildSpawner.SpeciesForLevel(lvl), true, Random.Range(1, 4), true));
                int escort = 2 + Tier;
                for (int k = 0; k < escort; k++)
                {
                    // Escorts stand 18 apart centred on the room: with two, at x -9 and 9.
                    float x = (k - (escort - 1) * 0.5f) * 9f * RoomK;
                    enemies.Add(gm.Spawner.SpawnExtra(c + new Vector3(x, 2f, 4f), lvl, WildSpawner.SpeciesForLevel(lvl), elite, elite ? Random.Range(1, 4) : -1, true));
                }
                gm.Toast((Exam != null && Exam.doubleBoss ? L.T("¡JEFE DOBLE!") : L.T("¡JEFE DE LA MAZMORRA!")) + (Tier > 0 ? " (" + TierNames[Tier] + ")" : ""), 4f);
                Sfx.Play2D(Sfx.Special, 0.9f);
                return;
            }
            // Wave rooms spawn 2 + room + Tier enemies, so room 1 on tier 0 has 3 and room 3 on
            // tier 2 has 7.
            int n = 2 + room + Tier;
            for (int k = 0; k < n; k++)
            {
                float ang = k * Mathf.PI * 2f / n;
                string native = LocalSpecies();
                string sp = native != null && Random.value < 0.35f ? native : WildSpawner.SpeciesForLevel(lvl);
                int trait = Tier >= 2 ? Random.Range(1, 4) : -1;
                // Spawn ring of radius 28 shifted 8 toward +z, evenly spaced by angle.
                enemies.Add(gm.Spawner.SpawnExtra(c + new Vector3(Mathf.Sin(ang) * 14f * RoomK, 2f, (Mathf.Cos(ang) * 14f + 4f) * RoomK), lvl, sp, elite, elite ? Random.Range(1, 4) : trait, true));
            }
            gm.Toast(L.T("Sala ") + room + ": " + n + L.T(" enemigos"), 3f);
        }

        /// <summary>
        /// Spawns the chest 24 past room 4's center; the player walks back to the exit pad in room
        /// 0.
        /// </summary>
        private void BossDefeated(GameManager gm)
        {
            bossDead = true;
            Vector3 c = RoomCenter(4);
            GameObject box = new GameObject("Cofre");
            box.transform.position = c + new Vector3(0f, 0f, 24f);
            Material glow = Mats.Glow(Tier >= 2 ? new Color(1f, 0.35f, 0.3f) : new Color(1f, 0.8f, 0.3f), 2f);
            Props.Chest(box.transform, Mats.Solid(new Color(0.4f, 0.25f, 0.12f), 0.15f, 0.3f), glow);
            Shapes.Make(PrimitiveType.Sphere, box.transform, new Vector3(0f, 2.6f, 0f), Vector3.one * 0.7f, glow, null, false, null);
            box.transform.SetParent(root, true);
            chest = box.transform;
            gm.Say(L.T("¡El jefe cayó! Hay un cofre al fondo. Después vuelvo al portal de la primera sala."), 7f, true);
            Sfx.Play2D(Sfx.Mission, 1f);
        }

        /// <summary>
        /// Pays once: sets looted and the cooldown at once, scales rewards by mult = 1 + 0.5·Tier,
        /// and rolls the weapon at the higher of the dungeon level and the active beast's level.
        /// </summary>
        private void Loot(GameManager gm)
        {
            looted = true;
            PlayerProfile prof = gm.Profile;
            Cooldowns.Set(prof, "mazmorra" + Index, Cooldown);
            int lvl = LevelOf(Index, Tier);
            float mult = 1f + Tier * 0.5f;
            BeastData active = prof.ActiveBeast;
            int dropLvl = Mathf.Max(lvl, active != null ? active.level : lvl);
            ForgedWeapon drop = Forge.Drop(dropLvl, 0.1f, 70f, 25f, 5f + Tier * 5f, 0f);
            if (drop != null) prof.forged.Add(drop);
            else gm.Toast(L.T("Cofre: ") + Forge.Consuelo(gm, dropLvl, 1.5f + Tier * 0.5f) + ".", 5f);
            if (Tier >= 2) Forge.MaybeCore(gm, 0.15f);
            float chestMult = Commander.ChestMult(prof);
            // Credits are 800 + 120·lvl and scrap 40 + 6·lvl, each times mult and the commander
            // chest multiplier; the crypt on tier 0 gives 1760 credits before those.
            int credits = Econ.Cr(Mathf.RoundToInt((800 + 120 * lvl) * mult * chestMult));
            prof.credits += credits;
            prof.scrap += Econ.Sc(Mathf.RoundToInt((40 + 6 * lvl) * mult * chestMult));
            if (Commander.Has(prof, "ex_cofreextra"))
            {
                ForgedWeapon extra = Forge.Drop(dropLvl, 0.1f, 70f, 25f, 5f, 0f);
                if (extra != null)
                {
                    prof.forged.Add(extra);
                    gm.Toast(L.T("Cofre extra: ") + extra.name + " (" + Forge.RarityName(extra.Rarity) + ").", 5f);
                }
                else
                {
                    gm.Toast(L.T("Cofre extra: ") + Forge.Consuelo(gm, dropLvl, 1f) + ".", 5f);
                }
            }
            // Fragments are (4 + 2·min(Index, 2))·mult: 4 for the crypt, 6 for dungeon 1 and 8 for
            // the others on tier 0.
            prof.fragments += Econ.Fr(Mathf.RoundToInt((4 + Mathf.Min(Index, 2) * 2) * mult));
            // Dungeons 0..2 give their own biome material, others a random one.
            gm.AddBiomeMat(Index < 3 ? Index : Random.Range(0, BiomeMats.Count), 6 + Tier * 3, L.T("cofre"));
            prof.dungeonClears++;
            BeastData deployed = gm.Deployed != null ? gm.Deployed.data : null;
            if (deployed != null)
            {
                deployed.bondDungeons++;
                if (Index == CryptIndex) deployed.bondCrypts++;
            }
            if (Index == CryptIndex)
            {
                prof.resonantCores++;
                gm.Toast(L.T("¡Núcleo Resonante! Sirve para el Despertar Ω (tienes ") + prof.resonantCores + ").", 5f);
            }
            // Tier ≥ Unlocked means this was the highest open tier, so clearing it opens the next.
            bool newTier = Tier >= Unlocked(prof, Index);
            if (newTier) prof.dungeonTier[Index] = Tier + 1;
            Guilds.Track(gm, Guilds.Task.Dungeon, 1);
            Ranks.Add(gm, Ranks.Activity.Dungeon, 6 * (Tier + 1));
            // League points 120·(min(Index, 2) + 1)·mult.
            League.AddPoints(gm, Mathf.RoundToInt(120 * (Mathf.Min(Index, 2) + 1) * mult), "mazmorra");
            if (chest != null) Destroy(chest.gameObject);
            if (Random.value < 0.4f + Tier * 0.15f) Relics.Grant(gm);
            string unlock = newTier && Tier + 1 < Tiers ? L.T(" ¡Desbloqueaste la dificultad ") + TierNames[Tier + 1] + "!" : "";
            gm.Say(L.T("Cofre: ") + (drop != null ? drop.name + " (" + Forge.RarityName(drop.Rarity) + "), " : "") + credits
                + L.T(" créditos, chatarra, fragmentos y material.") + unlock + L.T(" Ahora al portal de salida (sala 1)."), 9f, true);
            Sfx.Play2D(Sfx.LevelUp, 1f);
            gm.Save();
        }

        private static bool FellOut(BeastController b, float minY)
        {
            // True for a living beast below minY.
            return b != null && b.IsAlive && b.transform.position.y < minY;
        }

        private void KeepInside(BeastController b)
        {
            // Anything 12 below the floor goes to 6 before the current room's center; room is
            // clamped to 0..4, so after the boss it uses room 4.
            if (b == null) return;
            if (b.transform.position.y < FloorY - 12f)
            {
                Vector3 c = RoomCenter(Mathf.Clamp(room, 0, 4));
                b.TeleportTo(c + new Vector3(0f, 2f, -6f), b.transform.rotation);
            }
        }

        public string Banner()
        {
            // Exams take their own banner first, then the cavern and the crypt; the rest is the
            // room dungeon.
            if (!Active) return null;
            if (Exam != null) return ExamBanner();
            if (Index == CavernIndex) return CavernBanner();
            if (Index == CryptIndex) return CryptBanner();
            string state = room >= 5
                ? (looted ? L.T("completada · vuelve al portal") : L.T("¡abre el cofre!"))
                : L.T("sala ") + room + "/" + 4 + (roomStarted ? L.T(" · enemigos: ") + enemies.Count : "");
            return UIKit.Col(L.T("MAZMORRA"), new Color(0.75f, 0.4f, 1f)) + "  <b>" + Names[Index] + "</b> " + UIKit.Col(TierNames[Tier], TierColors[Tier]) + "   " + UIKit.Col(state, Color.gray);
        }

        // --- tipos internos -------------------------------------------------
        private class Core
        {
            public Vector3 pos;
            /// <summary>
            /// 0 guarded by a mini-boss, 1 behind lasers, 2 behind a cracked wall.
            /// </summary>
            public int kind;
            /// <summary>
            /// ZoneOf the core's position, used for hints and the switch spot.
            /// </summary>
            public int zone;
            /// <summary>
            /// Spinning pivot, destroyed when taken.
            /// </summary>
            public Transform t;
            public Transform beam;
            public bool taken;
            /// <summary>
            /// Laser ring root for kind 1, destroyed by the switch.
            /// </summary>
            public GameObject block;
            /// <summary>
            /// Mini-boss for kind 0, set once guardSpawned is true.
            /// </summary>
            public BeastController guard;
            public bool guardSpawned;
        }

        private class Pack
        {
            /// <summary>
            /// Local spawn center.
            /// </summary>
            public Vector3 pos;
            public bool spawned;
            public bool cleared;
            /// <summary>
            /// Spawned members; they are also in enemies.
            /// </summary>
            public readonly List<BeastController> members = new List<BeastController>();
        }

        private class Seal
        {
            /// <summary>
            /// Index into SealNames, SealColors and sealOrder values.
            /// </summary>
            public int symbol;
            public Vector3 pos;
            /// <summary>
            /// Glyph pivot that spins.
            /// </summary>
            public Transform t;
            public Light light;
            public bool on;
            /// <summary>
            /// Glyph renderers whose materials show lit or dim.
            /// </summary>
            public Renderer[] glow;
        }

        private class Engraving
        {
            public Vector3 pos;
            /// <summary>
            /// Clue text shown when read.
            /// </summary>
            public string text;
            /// <summary>
            /// Set on first read; feeds the banner, the HUD list and UnreadFloor.
            /// </summary>
            public bool read;
        }

        private class Tomb
        {
            public Vector3 pos;
            /// <summary>
            /// Lid moved aside when opened.
            /// </summary>
            public Transform lid;
            /// <summary>
            /// Only secret tombs can be opened and pay out.
            /// </summary>
            public bool secret;
            public bool opened;
        }
    }
}
