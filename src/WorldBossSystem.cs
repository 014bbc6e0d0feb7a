/*
 * Runs a clock-driven world boss schedule: each real second, Update turns GameClock.Now into an
 * hour key, picks one of the four boss definitions from that key, warns once from minute 55,
 * spawns the boss during minutes 0–14 at a spot found once by FindSpots, and removes it once the
 * window closes. OnBossDied records the hour, stores a cooldown lasting until the next hour in the
 * profile through Cooldowns, and pays rewards only when the killer belongs to the player. ForceNow
 * spawns with the hour key -2, which skips the schedule checks and the cooldown.
 */
using System;
using UnityEngine;

namespace MecaBestias
{
    // Cada hora en punto aparece un jefe de mundo en el bioma que le toca y está fuera 15 minutos
    // (minutos 0–14 de la hora). En el minuto 55 se avisa del que viene y de dónde sale.
    // Si lo matas, no vuelve hasta la próxima hora en punto.
    // Mata un jefe: 3000+nivel·150 créditos, 3 fragmentos, un Núcleo Antiguo, quizá un arma forjada
    // y material del bioma.
    public class WorldBossSystem : MonoBehaviour
    {
        public static WorldBossSystem Instance { get; private set; }
        public BeastController Boss { get; private set; }
        public int CurrentIndex { get; private set; } = -1;

        public const int ActiveMinutes = 15;   // minutos 0–14
        public const int WarnMinute = 55;      // 5 minutos antes de cada hora en punto
        public class BossDef { public string name, title, species; public Biome biome; public int paint; }
        public static readonly BossDef[] Bosses = new[]
        {
            new BossDef { name = L.T("Rey Chatarra"), title = L.T("el devorador de pueblos"), species = "coloso",  biome = Biome.Pradera, paint = 8 },
            new BossDef { name = L.T("Sultán de Ámbar"), title = L.T("la tormenta con aguijón"), species = "aguijon", biome = Biome.Desierto, paint = 9 },
            new BossDef { name = L.T("Corazón de Magma"), title = L.T("el que nunca se enfría"), species = "brasero", biome = Biome.Volcan, paint = 10 },
            new BossDef { name = L.T("Patriarca Glacial"), title = L.T("el mamut del fin del mundo"), species = "tempano", biome = Biome.Tundra, paint = 11 }
        };
        readonly Vector3[] spots = new Vector3[4];
        /// <summary>
        /// Each field holds an hour key, with -1 meaning none. warnedHour allows one warning per
        /// hour. spawnedHour allows one spawn attempt per hour, even when that attempt fails.
        /// doneHour blocks a respawn in the hour the boss died.
        /// </summary>
        long doneHour = -1, warnedHour = -1, spawnedHour = -1;
        /// <summary>
        /// Last Cooldowns.Epoch seen. When the epoch changes, nextAllowed is rebuilt from the
        /// profile's stored cooldown.
        /// </summary>
        int cdEpoch = -1;

        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        // Clave de la hora
        static long HourKey(DateTime t) => t.Ticks / TimeSpan.TicksPerHour;
        /// <summary>
        /// The key counts whole hours since DateTime.MinValue, so the bosses rotate by absolute
        /// hour. For example, key 5 gives 5 % 4 = 1, the desert boss.
        /// </summary>
        public static int IndexFor(long hourKey) => (int)(hourKey % Bosses.Length);   // 0..3: uno por bioma, en orden
        public Vector3 Spot(int i) => spots[Mathf.Clamp(i, 0, 3)];

        // Texto para el cartel del minimapa: cuánto queda del actual o quién viene en la próxima hora en punto
        public static string NextText()
        {
            DateTime now = GameClock.Now;
            // At minute 10 this reports 15 - 10 = 5 minutes left.
            if (now.Minute < ActiveMinutes) return Bosses[IndexFor(HourKey(now))].name + L.T(" está fuera (") + (ActiveMinutes - now.Minute) + L.T(" min)");
            DateTime nxt = now.AddHours(1);
            int minLeft = 60 - now.Minute;
            // At minute 40 this names the boss for the next hour key, 60 - 40 = 20 minutes away.
            return L.T("Próximo jefe de mundo: ") + Bosses[IndexFor(HourKey(nxt))].name + L.T(" en ") + minLeft + " min";
        }

        /// <summary>
        /// For each boss it scans a 33×33 grid with a 30 m step around the world origin. A point is
        /// kept only if it lies in the boss's biome, is at least 120 m from town, is 1.5 m or more
        /// above water, is outside hunt zones with a 40 m margin, and is not within 90 m of a ruin
        /// or camp. If no point passes, the spot stays 200 m east of the town centre.
        /// </summary>
        void FindSpots(GameManager gm)
        {
            // The flag is set first, so the search runs only once, even if it finds no valid
            // point.
            spotsReady = true;
            WorldInfo w = gm.World;
            for (int i = 0; i < 4; i++)
            {
                Vector3 best = w.townCenter + new Vector3(200f, 0f, 0f);
                float bestScore = -1f;
                for (int sx = -480; sx <= 480; sx += 30)
                    for (int sz = -480; sz <= 480; sz += 30)
                    {
                        Vector3 p = new Vector3(sx, 0f, sz);
                        if (WorldGenerator.BiomeAt(p, out float b) != Bosses[i].biome) continue;
                        if (gm.IsInTown(p, 120f) || gm.GroundHeight(p) < w.waterLevel + 1.5f) continue;
                        if (HuntZones.InAnyZone(p, 40f)) continue;
                        bool bad = false;
                        foreach (var q in w.ruins) if ((q - p).sqrMagnitude < 90f * 90f) bad = true;
                        foreach (var q in w.camps) if ((q - p).sqrMagnitude < 90f * 90f) bad = true;
                        if (bad) continue;
                        // prefiere terreno llano (desnivel a 15 m)
                        float open = 1f - Mathf.Clamp01(Mathf.Abs(gm.GroundHeight(p + Vector3.right * 15f) - gm.GroundHeight(p)) / 8f);
                        float score = b + open * 0.3f;
                        if (score > bestScore) { bestScore = score; best = p; }
                    }
                best.y = gm.GroundHeight(best);
                spots[i] = best;
            }
        }

        bool spotsReady;
        float tick;
        const string CdKey = "jefemundo";
        float nextAllowed;

        void Update()
        {
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.World == null || gm.Profile == null || gm.Spawner == null) return;
            // esperar a que lleguen las zonas de caza
            if (!spotsReady && HuntZones.Instance != null && HuntZones.Instance.Zones.Count == 0) return;
            if (!spotsReady) FindSpots(gm);
            if (gm.InTitle) return;
            // Unscaled time keeps the one-second check running when the time scale changes.
            tick -= Time.unscaledDeltaTime;
            if (tick > 0) return;
            tick = 1f;
            // Converts the remaining seconds saved in the profile into a realtimeSinceStartup
            // deadline.
            if (cdEpoch != Cooldowns.Epoch) { cdEpoch = Cooldowns.Epoch; nextAllowed = Time.realtimeSinceStartup + Cooldowns.Remaining(gm.Profile, CdKey); }

            DateTime now = GameClock.Now;
            long hk = HourKey(now);
            if (now.Minute >= WarnMinute && warnedHour != hk)
            {
                warnedHour = hk;
                // The warning is about the boss of the coming hour, hk + 1.
                BossDef nb = Bosses[IndexFor(hk + 1)];
                if (!gm.Novice)
                {
                    gm.Toast(L.T("AVISO: en ") + (60 - now.Minute) + L.T(" min aparece el jefe de mundo ") + nb.name + " (" + WorldGenerator.BiomeNames[(int)nb.biome] + L.T("). Prepárate."), 8f);
                    Sfx.Play2D(Sfx.Special, 0.6f);
                }
            }
            bool active = now.Minute < ActiveMinutes;
            // A spawn needs the active window, no current boss, no attempt or kill in this hour,
            // and an expired cooldown.
            if (active && Boss == null && spawnedHour != hk && doneHour != hk && Time.realtimeSinceStartup >= nextAllowed)
                Spawn(gm, IndexFor(hk), hk);
            // Once minute 15 is reached, a living boss is destroyed without any reward.
            if (!active && Boss != null && Boss.IsAlive)
            {
                if (!gm.Novice) gm.Toast(Bosses[CurrentIndex].name + L.T(" se retiró. Vuelve a la próxima hora en punto."), 6f);
                Destroy(Boss.gameObject);
                Boss = null;
                CurrentIndex = -1;
            }
            // Clears a dead boss so the marker stops. The kill itself has already been recorded by
            // OnBossDied.
            if (Boss != null && !Boss.IsAlive) { Boss = null; CurrentIndex = -1; }
        }
        /// <summary>
        /// Replaces any current boss with this hour's boss at once, ignoring nextAllowed and the
        /// spawned and done hours.
        /// </summary>
        public void ForceNow(GameManager gm)
        {
            if (!spotsReady) FindSpots(gm);
            if (Boss != null) Destroy(Boss.gameObject);
            Boss = null;
            Spawn(gm, IndexFor(HourKey(GameClock.Now)), -2);
        }

        void Spawn(GameManager gm, int i, long hk)
        {
            spawnedHour = hk;
            BossDef d = Bosses[i];
            // Threat 8 gives 12, which clamps up to 14. Threat 20 gives 24. The top value is 30.
            int lv = Mathf.Clamp(gm.ThreatLevel + 4, 14, 30);
            string sp = Catalog.GetSpecies(d.species) != null ? d.species : "coloso";
            Vector3 pos = spots[i] + Vector3.up * 2f;
            // Both static fields are set just before SpawnExtra, so keep them next to that call.
            BeastController.nextSpawnIsTitan = true;
            BeastController.nextRivalPaint = d.paint;
            BeastController e = gm.Spawner.SpawnExtra(pos, lv, sp, true, UnityEngine.Random.Range(1, 4), false);
            // spawnedHour is already set at this point, so a failed spawn is not retried until the
            // next hour.
            if (e == null) return;
            e.gameObject.name = "JefeMundo_" + d.name;
            e.noTame = true;
            Boss = e;
            CurrentIndex = i;
            // The lambda captures i and hk, so the handler knows which boss died and in which
            // hour.
            e.Died += (bc, src) => OnBossDied(gm, bc, src, i, hk);
            if (gm.Novice) return;
            gm.Toast(L.T("¡JEFE DE MUNDO! ") + d.name + ", " + d.title + L.T(", apareció en ") + WorldGenerator.BiomeNames[(int)d.biome] + L.T(". Marca morada en el mapa. Quedan ") + ActiveMinutes + " min.", 9f);
            Sfx.Play2D(Sfx.Special, 0.9f);
        }

        void OnBossDied(GameManager gm, BeastController bc, object src, int i, long hk)
        {
            // The kill counts for the player if the source is the deployed unit, any
            // PilotController, or a beast on Team.Player.
            bool killerMine = (gm.Deployed != null && src == (object)gm.Deployed)
                              || src is PilotController
                              || (src is BeastController bck && bck.team == Team.Player);
            doneHour = hk;
            // A forced spawn uses a negative key, so its death sets no cooldown.
            if (hk >= 0)   // no vuelve hasta la próxima hora en punto
            {
                DateTime n = GameClock.Now;
                // At 10:07:30 this gives 53·60 - 30 = 3150 s, with a floor of 60 s.
                float secToNext = Mathf.Max(60f, (60 - n.Minute) * 60f - n.Second);
                nextAllowed = Time.realtimeSinceStartup + secToNext;
                Cooldowns.Set(gm.Profile, CdKey, secToNext);
            }
            if (!killerMine) return;
            PlayerProfile p = gm.Profile;
            p.worldBosses++;
            Ranks.Add(gm, Ranks.Activity.BigBoss, 20);
            int lv = bc.data != null ? bc.data.level : 20;
            // Level 20 gives 3000 + 3000 = 6000 before Econ.Cr. A missing data object counts as
            // level 20.
            int cr = Econ.Cr(3000 + lv * 150);
            p.credits += cr; p.fragments += 3; p.ancientCores++;
            ForgedWeapon w = Forge.Drop(lv, 0.08f, 0f, 75f, 23f, 2f);
            string wtxt = w != null ? L.T(" y ") + w.name + " (" + Forge.RarityName(w.Rarity) + ")" : ", " + Forge.Consuelo(gm, lv, 3f);
            if (w != null) p.forged.Add(w);
            Forge.MaybeCore(gm, 0.5f);
            // The material index is the biome enum value minus one, clamped to 0–2. Pradera gets
            // no material.
            int bm = Mathf.Clamp((int)Bosses[i].biome - 1, 0, 2);
            if (Bosses[i].biome != Biome.Pradera) gm.AddBiomeMat(bm, 10, L.T("jefe de mundo"));
            gm.Say(L.T("¡Derroté a ") + Bosses[i].name + "! +" + cr + L.T(" cr, +3 fragmentos, +1 Núcleo Antiguo") + wtxt + ".", 9f, true);
            Sfx.Play2D(Sfx.LevelUp, 1f);
            gm.Save();
        }

        /// <summary>
        /// Returns false and Vector3.zero when no living boss exists.
        /// </summary>
        public bool TryGetMarker(out Vector3 pos)
        {
            pos = Vector3.zero;
            if (Boss == null || !Boss.IsAlive) return false;
            pos = Boss.transform.position;
            return true;
        }
    }
}
