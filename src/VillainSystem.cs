/*
 * Two MonoBehaviours: VillainSystem runs the final-mission boss fight at the crater, and
 * WildSpawner fills the world with wild beasts, ruin guardians and extra spawns. While the final
 * mission is active, VillainSystem taunts once at 220 units from the crater and spawns the boss at
 * 110 units when the player is piloting. It hands the boss to the spawner's extra list through
 * AdoptExtra and, in phase 2, calls SpawnExtra for four guards. On death or retreat it releases
 * the surviving guards into the spawner's wild list. WildSpawner's Update creates at most one
 * beast per frame from its pack queue or pending count, and every 1.5 seconds it culls distant
 * wild beasts, recomputes the pending count and respawns guardians. MakeWildData builds every wild
 * beast's level-based gear.
 */
using UnityEngine;
using System.Collections.Generic;

namespace MecaBestias
{
    // "Varkos": villano enmascarado de la misión final. Cerca del cráter aparece pilotando a su Coloso (jefe).
    // Por fases: llama a guardaespaldas y luego entra en furia.
    // Al ganar: recompensa fuerte y se marca villainDefeated.
    public class VillainSystem : MonoBehaviour
    {
        public const string VillainName = "Varkos";
        /// <summary>
        /// BossName goes through L.T wherever it is shown, while VillainName is concatenated into
        /// messages untranslated.
        /// </summary>
        public const string BossName = "Némesis";
        /// <summary>
        /// Null while no fight is running; set by Spawn and cleared by OnBossDied or by the retreat
        /// branch in Update.
        /// </summary>
        private BeastController boss;
        /// <summary>
        /// Runs 1 to 3; Spawn resets it to 1, so a fight restarted after a retreat begins again at
        /// phase 1.
        /// </summary>
        private int phase = 1;
        /// <summary>
        /// Keeps the crater taunt to once per approach; the retreat branch resets it.
        /// </summary>
        private bool announcedNear;
        /// <summary>
        /// Guards summoned in phase 2, kept here so they can be handed to the spawner's wild list
        /// when the fight ends.
        /// </summary>
        private readonly List<BeastController> guards = new List<BeastController>();

        // los guardaespaldas que queden pasan a ser salvajes
        private void ReleaseGuards(GameManager gm)
        {
            if (gm != null && gm.Spawner != null)
                foreach (var g in guards) gm.Spawner.ReleaseToWild(g);
            // The list is cleared even when the manager or spawner is missing, so old guards are
            // never released in a later fight.
            guards.Clear();
        }

        /// <summary>
        /// Returns null both before a spawn and once the boss is dead, so callers like TryGetMarker
        /// stop seeing it immediately.
        /// </summary>
        public BeastController Boss => (boss != null && boss.IsAlive) ? boss : null;
        public int Phase => phase;

        /// <summary>
        /// Expects gm and gm.Profile to be non-null; Update checks both before calling.
        /// </summary>
        public static bool FinalMissionActive(GameManager gm)
        {
            PlayerProfile p = gm.Profile;
            return p.storyStarted && p.story != null && !p.story.complete && p.story.Type == MissionType.DefeatVillain;
        }

        void Update()
        {
            GameManager gm = GameManager.Instance;
            // In the title screen or the arena the whole fight is frozen, including phase checks
            // and the retreat distance.
            if (gm == null || gm.Profile == null || gm.World == null || gm.Spawner == null || gm.InTitle || gm.InArena) return;

            if (boss == null)
            {
                // Once villainDefeated is set, the boss never spawns again.
                if (!FinalMissionActive(gm) || gm.Profile.villainDefeated) return;
                float d = Vector3.Distance(gm.PlayerPosition, gm.World.crater);
                // Example: at 150 units the taunt plays once; at 100 units the boss appears only
                // if the player is piloting, and on foot the check simply repeats every frame.
                if (d < 220f && !announcedNear)
                {
                    announcedNear = true;
                    gm.Toast(VillainName + L.T(": \"Así que tú eres el piloto que derribó a mis titanes. Ven al centro del cráter... si te atreves.\""), 7f);
                }
                if (d < 110f && gm.Piloting) Spawn(gm);
                // Returning here means phase checks begin on the frame after the spawn.
                return;
            }

            // A dead boss does nothing here until OnBossDied clears the field.
            if (!boss.IsAlive) return;
            // Mathf.Max keeps the divisor at least 1; phase 2 starts below two-thirds health and
            // phase 3 below one-third.
            float ratio = boss.hp / Mathf.Max(1, boss.stats.maxHp);
            // Because of the else-if, at most one phase change happens per frame: a hit past both
            // thresholds gives phase 2 now and phase 3 on the next frame, so guards always come
            // before the enrage.
            if (phase == 1 && ratio < 0.66f)
            {
                phase = 2;
                for (int i = 0; i < 4; i++)
                {
                    // Angles 0, 90, 180 and 270 degrees put the four guards 22 units from the boss
                    // on its +z, +x, -z and -x sides; the height is then replaced by ground height
                    // plus 1.
                    float ang = i * Mathf.PI * 0.5f;
                    Vector3 gp = boss.transform.position + new Vector3(Mathf.Sin(ang) * 22f, 2f, Mathf.Cos(ang) * 22f);
                    gp.y = gm.GroundHeight(gp) + 1f;
                    // Guards are non-elite, boss level minus 4 (never below 1), with a species
                    // drawn from the common pool for the boss level; for example, a level 27 boss
                    // gives level 23 guards of any of the four common species. A null result is
                    // simply not tracked.
                    var g = gm.Spawner.SpawnExtra(gp, Mathf.Max(1, boss.data.level - 4), WildSpawner.SpeciesForLevel(boss.data.level), false);
                    if (g != null) guards.Add(g);
                }
                gm.Toast(VillainName + L.T(": \"¡Guardias del Núcleo Negro, a mí!\" (fase 2)"), 5f);
                Sfx.Play2D(Sfx.Special);
            }
            else if (phase == 2 && ratio < 0.33f)
            {
                phase = 3;
                boss.Enrage(1.5f);
                gm.Toast(VillainName + L.T(": \"¡NÉMESIS, LIBERA EL NÚCLEO!\" (fase 3: furia)"), 5f);
                Sfx.Play2D(Sfx.Special);
            }

            // Checked every frame in any phase: moving beyond 320 units removes the boss, resets
            // the taunt and frees the guards, so the next approach repeats the whole sequence.
            if (Vector3.Distance(gm.PlayerPosition, boss.transform.position) > 320f)
            {
                gm.Toast(VillainName + L.T(" se retiró al cráter. Te estará esperando."), 5f);
                Destroy(boss.gameObject);
                boss = null;
                announcedNear = false;
                ReleaseGuards(gm);
            }
        }

        void Spawn(GameManager gm)
        {
            // Level is threat plus 3, never under 24 and capped at 30: threat 10 gives 24, threat
            // 25 gives 28, and threat 40 gives 30. The lower clamp bound of 1 never applies.
            int lvl = Mathf.Clamp(Mathf.Max(24, gm.ThreatLevel + 3), 1, 30);
            BeastData d = WildSpawner.MakeWildData(lvl, "coloso");
            // This uid differs from the "salvaje" uid that MakeWildData sets on ordinary wild
            // beasts.
            d.uid = "villano";
            d.nickname = L.T(BossName);
            d.trait = (int)EnemyTrait.Blindada;
            d.weaponId = "w_rail_2";
            Vector3 p = gm.World.crater + Vector3.up * 3f;
            BeastController.nextSpawnIsTitan = true;
            BeastController.nextSpawnIsRival = true;
            BeastController.nextRivalPaint = 4;
            boss = BeastController.Spawn(d, Team.Wild, p, Quaternion.Euler(0f, Random.value * 360f, 0f), true);
            // guardianIndex -2 is the same value SpawnData gives elite extras.
            boss.guardianIndex = -2;
            boss.gameObject.name = "Villano_Nemesis";
            var ai = boss.gameObject.AddComponent<WildBeastAI>();
            ai.Init(p, false);
            ai.MakeRival();
            // Handlers run in subscription order, so the generic wild-kill handling runs before
            // OnBossDied.
            boss.Died += (b, src) => gm.OnWildKilled(b, src);
            // Adopting puts the boss in the spawner's extra list, which All() reports and the
            // 420-unit distance cull never touches.
            gm.Spawner.AdoptExtra(boss);
            boss.Died += OnBossDied;
            phase = 1;
            gm.Say(VillainName + L.T(" aparece pilotando a ") + L.T(BossName) + L.T(", un Coloso colosal corrompido. ¡Es blindado: el daño Perforante (riel) le hace mucho! Apunta a la cabeza."), 10f, true);
            Sfx.Play2D(Sfx.Special);
        }

        /// <summary>
        /// The profile is not null-checked; the boss is only spawned after Update has checked it.
        /// </summary>
        void OnBossDied(BeastController b, object src)
        {
            GameManager gm = GameManager.Instance;
            if (gm == null) return;
            PlayerProfile profile = gm.Profile;
            profile.villainDefeated = true;
            // Loot level is the boss level with a floor of 20.
            int lvl = Mathf.Max(b.data.level, 20);
            ForgedWeapon drop = Forge.Drop(lvl, 0.08f, 0f, 75f, 23f, 2f);
            // With a forged drop the message shows its name and rarity in capitals; otherwise it
            // shows the string returned by Forge.Consuelo.
            string loot = drop != null ? drop.name + " (" + Forge.RarityName(drop.Rarity).ToUpperInvariant() + ")" : Forge.Consuelo(gm, lvl, 4f);
            if (drop != null) profile.forged.Add(drop);
            Forge.MaybeCore(gm, 0.5f);
            profile.ancientCores += 2;
            Relics.Grant(gm);
            gm.GrantReward(20000, 300, 20, L.T("¡") + VillainName + L.T(" y ") + L.T(BossName) + L.T(" han caído!"));
            gm.Say(L.T("¡Lo logré! El Núcleo Negro se apaga... ") + VillainName + L.T(" escapó a pie, pero su máquina dejó ") + loot + L.T(" y 2 Núcleos Antiguos."), 10f, true);
            // The field is cleared before the guards are released, so Update returns to the
            // approach branch, where villainDefeated now stops any new spawn.
            boss = null;
            ReleaseGuards(gm);
            // Saves last, after villainDefeated and all rewards are applied.
            gm.Save();
        }

        // marcador de mapa: posición del jefe mientras siga vivo
        public bool TryGetMarker(out Vector3 pos, out string label)
        {
            // Out values get defaults so callers have something defined when false is returned.
            pos = Vector3.zero; label = null;
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.World == null) return false;
            // The position is read from the field after Boss has confirmed it is alive.
            if (Boss != null) { pos = boss.transform.position; label = L.T(BossName); return true; }
            return false;
        }
    }

    // Genera bestias salvajes alrededor del jugador (a veces en manada), guardianes en las ruinas
    // y extras (jefes, arena).
    public class WildSpawner : MonoBehaviour
    {
        /// <summary>
        /// With NoviceSpawnExtra, anything within 310 units of the town center counts as the
        /// starter zone while gm.Novice is set; NoviceSpawnExtra is also subtracted from distance
        /// in the level formulas.
        /// </summary>
        public const float NoviceRadius = 250f;
        public const float NoviceSpawnExtra = 60f;

        /// <summary>
        /// Used as the live cap except when Perf.Step is 3 or more, where Cap drops to 14.
        /// </summary>
        public int maxWild = 20;
        public float guardianRespawnSeconds = 240f;

        /// <summary>
        /// Only wild is culled by distance and counted against Cap; extra only loses destroyed
        /// entries; guardians has one slot per ruin.
        /// </summary>
        private readonly List<BeastController> wild = new List<BeastController>();
        private readonly List<BeastController> extra = new List<BeastController>();
        private BeastController[] guardians;
        /// <summary>
        /// Time.time at which each ruin's slot may respawn; it starts at 0, so a guardian appears
        /// as soon as the player first comes near.
        /// </summary>
        private float[] guardianReady;
        /// <summary>
        /// Starting at 1 delays the first sweep by one second; after that the interval is 1.5
        /// seconds.
        /// </summary>
        private float tick = 1f;
        private int Cap => Perf.Step >= 3 ? 14 : maxWild;   // rendimiento bajo: menos salvajes a la vez

        /// <summary>
        /// Lazily yields live beasts from all three collections, skipping destroyed ones; guardians
        /// is skipped until Update has created it.
        /// </summary>
        public IEnumerable<BeastController> All()
        {
            foreach (var b in wild) if (b != null) yield return b;
            foreach (var b in extra) if (b != null) yield return b;
            if (guardians != null) foreach (var b in guardians) if (b != null) yield return b;
        }

        /// <summary>
        /// Gives null before the arrays exist or for an index past the ruin count.
        /// </summary>
        public BeastController Guardian(int i) => (guardians != null && i < guardians.Length) ? guardians[i] : null;

        void Update()
        {
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.World == null) return;
            // Both arrays are sized once, from the ruin count seen on the first frame.
            if (guardians == null) { guardians = new BeastController[gm.World.ruins.Count]; guardianReady = new float[gm.World.ruins.Count]; }
            // Entering the arena discards queued pack members and pending spawns.
            if (gm.InArena) { pendingSpawns = 0; packQueue.Clear(); }
            // manadas entrantes: una por frame (así no aparecen todas de golpe)
            else if (packQueue.Count > 0)
            {
                var pr = packQueue.Dequeue();
                // A queued pack member is dropped if the cap is already reached when it is
                // dequeued.
                if (wild.Count < Cap) AddWild(gm, pr.Key, pr.Value);
            }
            else if (pendingSpawns > 0)
            {
                // A pending spawn is used up even if the cap is full or TrySpawn finds no spot.
                pendingSpawns--;
                if (wild.Count < Cap) TrySpawn(gm, gm.PlayerPosition);
            }

            tick -= Time.deltaTime;
            if (tick > 0f) return;
            tick = 1.5f;

            Vector3 p = gm.PlayerPosition;
            // Extras are pruned even in the arena; wild and guardian management is skipped there.
            extra.RemoveAll(b => b == null);
            if (gm.InArena) return;   // en la Arena no se gestionan salvajes ni guardianes
            // Iterates backwards so RemoveAt does not skip the next entry.
            for (int i = wild.Count - 1; i >= 0; i--)
            {
                var b = wild[i];
                if (b == null) { wild.RemoveAt(i); continue; }
                if (Vector3.Distance(b.transform.position, p) > 420f)
                {
                    Destroy(b.gameObject);
                    wild.RemoveAt(i);
                }
            }

            // Refills up to 3 spawns per sweep within the cap: Cap 20, 15 wild and 1 queued gives
            // min(3, 4) = 3; 19 wild and 2 queued gives -1, clamped to 0.
            pendingSpawns = Mathf.Max(0, Mathf.Min(3, Cap - wild.Count - packQueue.Count));

            for (int i = 0; i < guardians.Length; i++)
            {
                if (guardians[i] != null) continue;
                // A guardian respawns only if its slot is empty, its cooldown has passed and the
                // player is within 360 units of its ruin.
                if (Time.time < guardianReady[i]) continue;
                Vector3 spot = gm.World.ruins[i];
                if (Vector3.Distance(p, spot) > 360f) continue;
                SpawnGuardian(gm, i);
            }
        }

        void TrySpawn(GameManager gm, Vector3 player)
        {
            WorldInfo world = gm.World;
            // Up to six random spots are tried; spots in town, in hunt zones or on shoreline
            // ground are rejected, and after six failures nothing spawns this time.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                float ang = Random.value * Mathf.PI * 2f;
                // The spot is 110 to 260 units from the player, then clamped into the square from
                // -520 to 520 on x and z.
                float d = Random.Range(110f, 260f);
                Vector3 p = player + new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * d;
                p.x = Mathf.Clamp(p.x, -520f, 520f);
                p.z = Mathf.Clamp(p.z, -520f, 520f);
                if (gm.IsInTown(p, 70f) || HuntZones.InAnyZone(p, 15f)) continue;

                float gh = gm.GroundHeight(p);

                // anfibia en el lago
                SpeciesDef swim = Catalog.Swimmer();
                // Ground more than 1.5 below water level counts as lake; ground between that and
                // 0.5 above water level fits neither case and the attempt is retried.
                bool waterSpot = gh < world.waterLevel - 1.5f;
                float dist = new Vector2(p.x - world.townCenter.x, p.z - world.townCenter.z).magnitude;
                // zona inicial (base + alrededores): aparecen a nivel 1, sin especies especiales
                bool novice = gm.Novice && dist < NoviceRadius + NoviceSpawnExtra;
                if (waterSpot && !novice && swim != null && Content.On(Content.Feature.Anfibias) && Random.value < 0.6f)
                {
                    Vector3 wp = new Vector3(p.x, world.waterLevel, p.z);
                    float dl = new Vector2(wp.x - world.townCenter.x, wp.z - world.townCenter.z).magnitude;
                    // Example: 300 units from town gives 1 + floor(240 / 40) = 7, raised to the
                    // swimmer's minimum, shifted by -1, 0 or 1 and clamped to the wild maximum.
                    int lvlW = Mathf.Clamp(Mathf.Max(swim.minLevel, 1 + Mathf.FloorToInt((dl - NoviceSpawnExtra) / 40f)) + Random.Range(-1, 2), 1, Progression.WildMaxLevel);
                    var bw = BeastController.Spawn(MakeWildData(lvlW, swim.id), Team.Wild, wp, Quaternion.Euler(0f, Random.value * 360f, 0f));
                    var aw = bw.gameObject.AddComponent<WildBeastAI>(); aw.Init(wp, false);
                    bw.Died += (b, src) => gm.OnWildKilled(b, src);
                    wild.Add(bw);
                    return;
                }
                if (gh < world.waterLevel + 0.5f) continue;   // el resto, fuera del agua

                // Sets height half a unit above the ground.
                p.y = gh + 0.5f;
                Biome biome = WorldGenerator.BiomeAt(p, out float h);
                // Distance gives the base level (300 units gives 7), the biome adds its offset
                // scaled by h, a random -1 to 1 is applied, and night adds 2; the result is
                // clamped to 1 through WildMaxLevel.
                int lvl = Mathf.Clamp(1 + Mathf.FloorToInt((dist - NoviceSpawnExtra) / 40f) + Mathf.RoundToInt(h * WorldGenerator.BiomeLevelOffset[(int)biome]) + Random.Range(-1, 2) + (SkySystem.IsNight ? 2 : 0), 1, Progression.WildMaxLevel);
                if (novice) lvl = 1;
                // especie: la nocturna de noche; la voladora en las cimas; lo raro de cada bioma a veces; si no, la del nivel
                string forcedSp = null;
                SpeciesDef flyer = Catalog.Flyer();
                SpeciesDef night = Catalog.Nocturnal();
                // Only the first matching branch applies: nocturnal, then flyer on high ground,
                // then a biome species, then the meadow species; each raises the level to that
                // species' minimum.
                if (!novice && NightHunt.Enabled && SkySystem.IsNight && night != null && lvl >= night.minLevel - 2 && Random.value < 0.25f)
                { forcedSp = night.id; lvl = Mathf.Max(lvl, night.minLevel); }   // de noche, con el modo Caza activo
                else if (!novice && flyer != null && gh > 58.8f && Content.On(Content.Feature.Voladoras) && Random.value < 0.5f)
                { forcedSp = flyer.id; lvl = Mathf.Max(lvl, flyer.minLevel); }   // en las cimas
                else if (!novice && biome != Biome.Pradera && Random.value < 0.4f)
                {
                    SpeciesDef sp = Catalog.RandomBiomeSpecies((int)biome, lvl);   // lo raro de ese bioma
                    if (sp != null) { forcedSp = sp.id; lvl = Mathf.Max(lvl, sp.minLevel); }
                }
                else if (!novice && biome == Biome.Pradera && Content.On(Content.Feature.Historias) && Random.value < 0.18f)
                {
                    // Historias: una especie propia a veces se cruza por la Llanura
                    SpeciesDef meadow = Catalog.MeadowSpecies();
                    if (meadow != null && lvl >= meadow.minLevel - 1) { forcedSp = meadow.id; lvl = Mathf.Max(lvl, meadow.minLevel); }
                }
                var b = BeastController.Spawn(MakeWildData(lvl, forcedSp), Team.Wild, p, Quaternion.Euler(0f, Random.value * 360f, 0f));
                var ai = b.gameObject.AddComponent<WildBeastAI>();
                ai.Init(p, false);
                b.Died += (bb, src) => gm.OnWildKilled(bb, src);
                wild.Add(b);

                // manada: a veces aparecen una o dos más de la misma especie
                if (forcedSp == null && !novice && Random.value < 0.35f)
                {
                    int packExtra = Random.Range(1, 3);
                    for (int e = 0; e < packExtra && wild.Count + packQueue.Count < Cap; e++)
                    {
                        float a2 = Random.value * Mathf.PI * 2f;
                        Vector3 p2 = p + new Vector3(Mathf.Sin(a2), 0f, Mathf.Cos(a2)) * Random.Range(7f, 13f);
                        float gh2 = gm.GroundHeight(p2);
                        // A pack spot in water or town is skipped without retrying, so the pack
                        // can be smaller.
                        if (gh2 < world.waterLevel + 0.5f || gm.IsInTown(p2, 70f)) continue;
                        p2.y = gh2 + 0.5f;
                        packQueue.Enqueue(new KeyValuePair<BeastData, Vector3>(MakeWildData(Mathf.Clamp(lvl + Random.Range(-1, 1), 1, Progression.WildMaxLevel), b.data.speciesId), p2));
                    }
                }
                return;
            }
        }

        /// <summary>
        /// Pack members wait here and are spawned one per frame by Update.
        /// </summary>
        private readonly Queue<KeyValuePair<BeastData, Vector3>> packQueue = new Queue<KeyValuePair<BeastData, Vector3>>();
        private int pendingSpawns;

        private void AddWild(GameManager gm, BeastData d, Vector3 p)
        {
            var b = BeastController.Spawn(d, Team.Wild, p, Quaternion.Euler(0f, Random.value * 360f, 0f));
            var ai = b.gameObject.AddComponent<WildBeastAI>(); ai.Init(p, false);
            b.Died += (bb, src) => gm.OnWildKilled(bb, src);
            wild.Add(b);
        }

        /// <summary>
        /// Guardian level grows by 6 per ruin: 8, 14, 20, 26. Species and trait cycle together, so
        /// ruin 3 gets a level 26 garra with the Agil trait.
        /// </summary>
        private void SpawnGuardian(GameManager gm, int i)
        {
            string[] pool = { "garra", "navaja", "coloso" };
            int lvl = 8 + i * 6;
            Vector3 p = gm.World.ruins[i] + new Vector3(0f, 0f, -9f);
            p.y = gm.GroundHeight(p) + 1f;
            BeastData d = MakeWildData(lvl, pool[i % pool.Length]);
            EnemyTrait[] traits = { EnemyTrait.Agil, EnemyTrait.Blindada, EnemyTrait.Pesada };
            // Overrides any random trait MakeWildData rolled.
            d.trait = (int)traits[i % traits.Length];
            var b = BeastController.Spawn(d, Team.Wild, p, Quaternion.identity, true);
            b.gameObject.name = "Guardian_" + gm.World.ruinNames[i];
            b.guardianIndex = i;
            var ai = b.gameObject.AddComponent<WildBeastAI>();
            ai.Init(p, false);
            b.Died += (bb, src) => gm.OnWildKilled(bb, src);
            int idx = i;
            // Death starts the slot's respawn cooldown, which Update checks together with player
            // distance.
            b.Died += (bb, src) => { guardianReady[idx] = Time.time + guardianRespawnSeconds; };
            guardians[i] = b;
        }

        public BeastController SpawnExtra(Vector3 p, int lvl, string speciesId, bool elite, int trait = -1, bool arena = false)
        {
            GameManager gm = GameManager.Instance;
            // en mazmorra (arena) o en la Región el nivel puede llegar hasta 100
            int maxLvl = (gm != null && (arena && gm.InDungeon || gm.InRegion)) ? Progression.WorldMaxLevel : Progression.WildMaxLevel;
            BeastData d = MakeWildData(Mathf.Clamp(lvl, 1, maxLvl), speciesId);
            if (trait >= 0) d.trait = trait;
            return SpawnData(p, d, elite, arena);
        }

        /// <summary>Genera un salvaje extra con estos datos exactos.</summary>
        public BeastController SpawnData(Vector3 p, BeastData d, bool elite, bool arena = false)
        {
            GameManager gm = GameManager.Instance;
            var b = BeastController.Spawn(d, Team.Wild, p, Quaternion.Euler(0f, Random.value * 360f, 0f), elite);
            // Elite extras share guardianIndex -2 with the villain's boss; arena spawns cannot be
            // tamed.
            if (elite) b.guardianIndex = -2;
            b.noTame = arena;   // en la Arena no se capturan
            var ai = b.gameObject.AddComponent<WildBeastAI>();
            ai.Init(p, arena);
            if (gm != null) b.Died += (bb, src) => gm.OnWildKilled(bb, src);
            extra.Add(b);
            return b;
        }

        /// <summary>Un extra que sigue vivo pasa a ser salvaje normal (se gestiona y despawnea como los demás).</summary>
        public void ReleaseToWild(BeastController b)
        {
            // Dead or null beasts are ignored; a released beast moves from extra into wild, so
            // distance culling and the cap now apply.
            if (b == null || !b.IsAlive) return;
            extra.Remove(b);
            if (!wild.Contains(b)) wild.Add(b);
        }

        /// <summary>
        /// Adds at most once; null is ignored.
        /// </summary>
        public void AdoptExtra(BeastController b) { if (b != null && !extra.Contains(b)) extra.Add(b); }

        public static string SpeciesForLevel(int lvl)
        {
            List<string> p = CommonSpecies(lvl);
            return p[Random.Range(0, p.Count)];
        }

        // lo que puede salir de un encuentro salvaje según el nivel
        public static List<string> CommonSpecies(int lvl)
        {
            // Pools grow with level: levels 1 to 3 give only colmillo, and level 10 and up gives
            // all four.
            var p = new List<string> { "colmillo" };
            if (lvl >= 4) p.Add("garra");
            if (lvl >= 7) p.Add("navaja");
            if (lvl >= 10) p.Add("coloso");
            return p;
        }

        public static BeastData MakeWildData(int lvl, string speciesId)
        {
            // A null or empty species means a random pick from the level pool.
            if (string.IsNullOrEmpty(speciesId))
            {
                List<string> pool = CommonSpecies(lvl);
                speciesId = pool[Random.Range(0, pool.Count)];
            }
            BeastData d = new BeastData { uid = "salvaje", speciesId = speciesId, level = lvl, purity = Progression.MaxPurity };
            GameManager gm = GameManager.Instance;
            float sm = gm != null ? Commander.ShinyMult(gm.Profile) : 1f;   // los mandos suben la probabilidad de variocolor
            // Base shiny chance is 1 in 150, scaled by the commander multiplier; a multiplier of 2
            // gives 1 in 75.
            if (Content.On(Content.Feature.Variocolor) && Random.value < (1f / 150f) * sm) d.shiny = true;

            string[] weapons;
            // One weapon is picked at random from the tier for the level: below 5, below 9, below
            // 14, below 20, below 25, and 25 or more.
            if (lvl < 5) weapons = new[] { "w_pulse_1" };
            else if (lvl < 9) weapons = new[] { "w_pulse_2", "w_laser_1" };
            else if (lvl < 14) weapons = new[] { "w_pulse_2", "w_laser_2", "w_missile_1" };
            else if (lvl < 20) weapons = new[] { "w_pulse_3", "w_laser_2", "w_missile_2" };
            else if (lvl < 25) weapons = new[] { "w_pulse_4", "w_laser_3", "w_missile_3", "w_rail_1" };
            else weapons = new[] { "w_pulse_5", "w_laser_4", "w_missile_4", "w_rail_2" };
            d.weaponId = weapons[Random.Range(0, weapons.Length)];

            // No trait below level 3, 40% from 3 to 7, 70% from 8 up; the trait value is 1, 2 or
            // 3.
            float traitChance = lvl < 3 ? 0f : (lvl < 8 ? 0.4f : 0.7f);
            if (Random.value < traitChance) d.trait = Random.Range(1, 4);

            // Plates start at level 6 and engines at level 10; lower levels leave these fields as
            // the BeastData defaults.
            if (lvl >= 24) d.plateId = "p_4";
            else if (lvl >= 18) d.plateId = "p_3";
            else if (lvl >= 12) d.plateId = "p_2";
            else if (lvl >= 6) d.plateId = "p_1";

            if (lvl >= 16) d.engineId = "e_2";
            else if (lvl >= 10) d.engineId = "e_1";

            // From level 8 on, a 40% chance of a random armor.
            if (lvl >= 8 && Random.value < 0.4f)
            {
                string[] armors = { "asalto", "viento", "bastion" };
                d.armorId = armors[Random.Range(0, armors.Length)];
            }

            return d;
        }
    }
}
