/*
 * Runs timed raids on camps the player has discovered. Update waits on a timer (480 s at first,
 * then 600–900 s). When the timer fires and the active beast is level 6 or higher, it picks a
 * random discovered camp and calls Begin. Tick then gives the player 180 s to arrive while
 * piloting within 150 units; otherwise the raid ends on its own. Once engaged, attackers near the
 * camp drain its HP, and a new wave spawns after each one is cleared, ending in Win or Fail. Stop
 * resets the static AttackedCamp that Active, Banner and TryGetMarker read.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>Ataques periódicos a un campamento descubierto: hay que llegar a tiempo y aguantar 3 oleadas.</summary>
    public class CampDefense : MonoBehaviour
    {
        public const float CampMaxHp = 1000f;
        public const int Waves = 3;
        /// <summary>Índice del campamento atacado (-1 = ninguno). Estático para el banner/render del HUD.</summary>
        public static int AttackedCamp { get; private set; } = -1;
        /// <summary>
        /// The deadline is the Time.time by which the player must engage. It also drives the banner
        /// countdown.
        /// </summary>
        float deadline;
        float campHp;
        float waveDelay;
        int wave;
        bool engaged;
        /// <summary>
        /// A negative value means the timer has not been armed yet; Update sets it on the first
        /// frame with valid game state.
        /// </summary>
        float nextTime = -1f;
        /// <summary>
        /// These are the live raiders of the current wave. Emptying this list is what triggers the
        /// next wave.
        /// </summary>
        readonly List<BeastController> attackers = new List<BeastController>();

        // ResetStatics: el campamento atacado vuelve a -1 al reentrar en play (sin recarga de dominio un estático quedaba en el valor anterior).
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { AttackedCamp = -1; }

        public bool Active => AttackedCamp >= 0;

        /// <summary>
        /// Returns 1 at the start of a raid and 0 at failure.
        /// </summary>
        public float CampHpFraction => campHp / CampMaxHp;

        void Update()
        {
            var gm = GameManager.Instance;
            if (gm == null || gm.Profile == null || gm.World == null || gm.Spawner == null) return;
            if (nextTime < 0f) nextTime = Time.time + 480f; // la primera no llega al instante al entrar
            // While paused (title, arena, or novice with no raid running), both timers slide
            // forward by the frame time, so paused seconds never count. A raid already underway
            // keeps running for novices.
            if (gm.InTitle || gm.InArena || (gm.Novice && !Active)) { nextTime += Time.deltaTime; deadline += Time.deltaTime; return; }
            if (!Active)
            {
                if (Time.time < nextTime) return;
                // The next timer is rescheduled before the checks below, so a failed check (low
                // level, no discovered camp) waits a full new interval.
                nextTime = Time.time + UnityEngine.Random.Range(600f, 900f);
                var act = gm.Profile.ActiveBeast;
                if (act == null || act.level < 6) return;
                var discovered = new List<int>();
                for (int i = 0; i < gm.World.camps.Count; i++)
                    if (CampSystem.State(gm.Profile, i).discovered) discovered.Add(i);
                if (discovered.Count == 0) return;
                Begin(gm, discovered[UnityEngine.Random.Range(0, discovered.Count)]);
                return;
            }
            Tick(gm);
        }

        /// <summary>Prueba: fuerza un ataque si hay campamento descubierto y bestia Nv 6+ — para probar la defensa sin esperar al temporizador.</summary>
        public void ForceSoon()
        {
            // Setting the timer to now only makes the next Update eligible. The level and
            // discovered-camp checks still apply there.
            nextTime = Time.time;
            var gmD = GameManager.Instance;
            if (gmD != null) gmD.Toast(L.T("[Prueba] Ataque a un campamento en camino (necesitas uno descubierto y bestia Nv 6+)."), 4f);
        }

        void Begin(GameManager gm, int camp)
        {
            AttackedCamp = camp;
            campHp = CampMaxHp;
            wave = 0;
            engaged = false;
            // Begin resets every per-raid field, so a new raid never inherits HP, wave or
            // attackers from a previous one.
            deadline = Time.time + 180f;
            attackers.Clear();
            float d = Vector3.Distance(gm.PlayerPosition, gm.World.camps[camp]);
            gm.Say(L.T("¡Radio de ") + CampSystem.Factions[camp] + L.T(": nos atacan! El ") + CampSystem.CampNames[camp] + L.T(" está a ") + Mathf.RoundToInt(d) + L.T(" m. Tengo 3 minutos para llegar (viaje rápido desde el hangar si lo necesito)."), 9f, true);
            Sfx.Play2D(Sfx.Special, 0.8f);
        }

        int CampLevel(GameManager gm, int camp)
        {
            // When there is no active beast, a threat of 8 is assumed.
            int threat = gm.Profile.ActiveBeast != null ? gm.ThreatLevel : 8;
            // The camp level is the higher of threat−1 and 6+4·camp, clamped to 1–30. For example,
            // camp 2 with threat 10 gives max(9, 14) = 14.
            return Mathf.Clamp(Mathf.Max(threat - 1, 6 + camp * 4), 1, 30);
        }

        void Tick(GameManager gm)
        {
            int camp = AttackedCamp;
            var center = gm.World.camps[camp];
            // Dead or destroyed raiders are pruned first, so both the HP drain and the wave check
            // see only living ones.
            attackers.RemoveAll(a => a == null || !a.IsAlive);
            if (!engaged)
            {
                // Arriving on foot does not count; the player must be piloting within 150 units.
                if (Vector3.Distance(gm.PlayerPosition, center) < 150f && gm.Piloting)
                {
                    engaged = true;
                    waveDelay = 3f;
                    gm.Toast(L.T("¡Defiende el campamento! 3 oleadas."), 4f);
                }
                else if (Time.time > deadline)
                {
                    gm.Toast(CampSystem.Factions[camp] + L.T(" resistió el ataque por su cuenta."), 5f);
                    Stop();
                }
                return;
            }
            // dañan el campamento
            foreach (var a in attackers)
            {
                Vector3 dd = a.transform.position - center; dd.y = 0f;
                // Each raider within 20 units drains 12 HP per second. Three raiders drain 36/s,
                // emptying 1000 HP in about 28 s.
                if (dd.magnitude < 20f) campHp -= 12f * Time.deltaTime;
            }
            if (campHp <= 0f) { Fail(gm); return; }
            if (attackers.Count == 0)
            {
                // Victory is checked only once the final wave is cleared, so the camp must survive
                // all three waves.
                if (wave >= Waves) { Win(gm); return; }
                waveDelay -= Time.deltaTime;
                // The first wave comes 3 s after engaging; later waves come 6 s after the previous
                // one is cleared.
                if (waveDelay <= 0f) SpawnWave(gm, center, camp);
            }
        }

        void SpawnWave(GameManager gm, Vector3 center, int camp)
        {
            wave++;
            waveDelay = 6f;
            // Level rises by one per wave, and the count grows 4, 5, 6 over the three waves.
            int lvl = CampLevel(gm, camp) + wave - 1;
            int count = 3 + wave;
            var spec = Catalog.BiomeSpecies(camp + 1);
            for (int i = 0; i < count; i++)
            {
                float a = UnityEngine.Random.value * Mathf.PI * 2f;
                Vector3 p = center + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * UnityEngine.Random.Range(70f, 95f);
                p.y = gm.GroundHeight(p) + 1f;
                // About 40% of raiders use the camp's biome species when one exists; the rest are
                // chosen by level.
                string sp = spec != null && UnityEngine.Random.value < 0.4f ? spec.id : WildSpawner.SpeciesForLevel(lvl);
                // Only the first beast of the final wave is spawned with the flag set to true.
                var c = gm.Spawner.SpawnExtra(p, lvl, sp, wave == Waves && i == 0, -1, false);
                var ai = c.GetComponent<WildBeastAI>();
                // Each raider is anchored to the camp center and switched to raider behavior.
                if (ai != null) { ai.SetHome(center); ai.MakeRaider(); }
                attackers.Add(c);
            }
            gm.Toast(L.T("Oleada ") + wave + "/" + Waves + ": " + count + L.T(" bestias van hacia el campamento."), 4f);
            Sfx.Play2D(Sfx.Special, 0.6f);
        }

        void Win(GameManager gm)
        {
            int camp = AttackedCamp;
            CampSystem.State(gm.Profile, camp).rep += 120;
            int lvl = CampLevel(gm, camp);
            var fw = Forge.Drop(lvl, 0.10f, 0f, 100f, 0f, 0f);
            if (fw != null) gm.Profile.forged.Add(fw);
            // When the forge yields nothing, a consolation reward is granted instead and its text
            // is used.
            string what = fw != null ? (fw.name + " (" + Forge.RarityName(fw.Rarity) + ")") : Forge.Consuelo(gm, lvl, 1.5f);
            gm.Profile.campDefenses++;
            gm.AddBiomeMat(camp, 5, L.T("defensa"));
            // Coins and experience scale with camp level. At level 14 they are 2900 and 96.
            gm.GrantReward(1500 + 100 * lvl, 40 + 4 * lvl, 4, L.T("¡") + CampSystem.CampNames[camp] + L.T(" a salvo! +120 de reputación y ") + what + ".");
            League.AddPoints(gm, 150, "defensa");
            Ranks.Add(gm, Ranks.Activity.Defense, 8);
            Stop();
        }

        void Fail(GameManager gm)
        {
            int camp = AttackedCamp;
            var st = CampSystem.State(gm.Profile, camp);
            // Reputation is floored at 0, so a loss of 40 never drives it negative.
            st.rep = Mathf.Max(0, st.rep - 40);
            gm.Say(L.T("El ") + CampSystem.CampNames[camp] + L.T(" cayó... perdimos 40 de reputación. Lo reconstruirán, pero no lo olvidarán."), 8f, false);
            // Surviving raiders are destroyed only on failure. A win already has an empty list.
            foreach (var a in attackers) if (a != null) Destroy(a.gameObject);
            Stop();
            gm.Save();
        }

        void Stop()
        {
            AttackedCamp = -1;
            attackers.Clear();
        }

        public bool TryGetMarker(GameManager gm, out Vector3 pos)
        {
            // The position is zero whenever no raid is active.
            pos = Vector3.zero;
            if (!Active) return false;
            pos = gm.World.camps[AttackedCamp];
            return true;
        }

        public string Banner()
        {
            if (!Active) return null;
            // Before engagement the banner shows the seconds left, rounded up and never negative.
            // Afterwards it shows the wave, living enemies and camp HP percentage.
            string t = engaged
                ? L.T("oleada ") + wave + "/" + Waves + L.T(" · enemigos ") + attackers.Count + L.T(" · campamento ") + Mathf.RoundToInt(CampHpFraction * 100f) + "%"
                : L.T("llega en ") + Mathf.CeilToInt(Mathf.Max(0f, deadline - Time.time)) + " s";
            return UIKit.Col(L.T("DEFENSA"), new Color(1f, 0.45f, 0.2f)) + "  <b>" + CampSystem.CampNames[AttackedCamp] + "</b>   " + UIKit.Col(t, Color.gray);
        }
    }
}
