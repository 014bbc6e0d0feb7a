/*
 * Runs a boss event in the world's deepest lake. The lake is located once; after that, the boss
 * emerges once readyAt has passed while a deployed beast of level 15 or higher is active and
 * either a storm is active or 300 more seconds have gone by. While the boss is alive, Update
 * leashes it to the lake, derives its phase from its health, runs a warning-ring-then-wave cycle
 * and summons three minions once when phase 2 is reached. An emergence ends by timeout through
 * Submerge, with a 750 s cooldown, or by death through OnBossDied, with a 1500 s cooldown and
 * rewards. Each cooldown is also written to the saved Cooldowns store, and SyncCooldown re-reads
 * that store into readyAt whenever Cooldowns.Epoch changes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    /// El Leviatán: una bestia gigante que vive bajo el agua del lago más hondo.
    /// Emerge cuando pilotas una bestia Nv 15+ y hay una tormenta activa, o tras
    /// una larga espera. Fases por vida (olas → llamada de crías) y, si se
    /// sumerge, vuelve más tarde. No se puede domar: se derrota como un jefe.
    public class LeviathanSystem : MonoBehaviour
    {
        /// <summary>
        /// Both content features must be on.
        /// </summary>
        public static bool Enabled => Content.On(Content.Feature.Leviatan) && Content.On(Content.Feature.Anfibias);
        public const int MinLevel = 15;
        /// <summary>
        /// Lifetime is the number of seconds an emergence lasts before it times out; Cooldown is
        /// the wait after a defeat.
        /// </summary>
        public const float Lifetime = 360f;
        public const float Cooldown = 1500f;

        public BeastController Boss { get; private set; }   // null = no está (puede aparecer)
        public int Phase { get; private set; }

        private Vector3 lake;
        private bool lakeFound;
        /// <summary>
        /// Reset on each emergence, so minions come at most once per emergence.
        /// </summary>
        private bool calledMinions;
        /// <summary>
        /// Time.time is in seconds, so by default the first emergence cannot happen before 600 s of
        /// play.
        /// </summary>
        private float readyAt = FirstWait;
        private const float FirstWait = 600f;
        private float endAt;
        private float waveT;
        private float warnT;
        private readonly List<BeastController> minions = new List<BeastController>();
        // Relojes guardables (Cooldowns):
        private const string CdKey = "leviatan";
        /// <summary>
        /// Starting at -1 forces a sync on the first frame.
        /// </summary>
        private int cdEpoch = -1;
        private void SyncCooldown(GameManager gm)
        {
            if (cdEpoch == Cooldowns.Epoch) return;
            cdEpoch = Cooldowns.Epoch;
            float rem = Cooldowns.Remaining(gm.Profile, CdKey);
            // With a saved remainder the result is max(600, now + rem); at time 100 with rem 200
            // that gives 600, and at time 1000 it gives 1200. With no remainder, a later in-memory
            // readyAt is pulled back to at most 600.
            readyAt = rem > 0f ? Mathf.Max(FirstWait, Time.time + rem) : Mathf.Min(readyAt, FirstWait);
        }

        // ---------------- comprobación global ----------------

        private void Update()
        {
            var gm = GameManager.Instance;
            if (gm == null || gm.World == null || gm.Profile == null || gm.InTitle || !Enabled) return;
            // Retried until found; when no lake exists, FindLake disables the component, which
            // stops Update.
            if (!lakeFound) FindLake(gm);
            if (!lakeFound) return;
            SyncCooldown(gm);

            if (Boss == null)
            {
                if (gm.InArena || gm.Deployed == null) return;
                BeastData a = gm.Profile.ActiveBeast;
                if (a == null || a.level < MinLevel) return;
                bool storm = SkySystem.Instance != null && SkySystem.Instance.StormActive;
                // Example with readyAt 600: with a storm the boss can emerge from 600, and without
                // one from 900.
                if (Time.time >= readyAt && (storm || Time.time >= readyAt + 300f))  // la espera larga se hace siempre
                    Emerge(gm);
                return;
            }
            // This path sets no cooldown itself.
            if (!Boss.IsAlive) { Boss = null; return; }

            if (Time.time > endAt) { Submerge(gm, true); return; }
            // No sale del lago: si se aleja demasiado, vuelve a su centro.
            Vector3 off = Boss.transform.position - lake;
            off.y = 0f;
            // The leash is 70 units of horizontal distance. The boss is moved to the lake centre
            // at water level and keeps its rotation.
            if (off.magnitude > 70f)
                Boss.TeleportTo(new Vector3(lake.x, gm.World.waterLevel, lake.z), Boss.transform.rotation);

            // Max(1, maxHp) avoids dividing by zero. Above 0.66 is phase 1, above 0.33 is phase 2
            // and the rest is phase 3; for example, 500 of 1200 hp (0.42) is phase 2.
            float hpR = Boss.hp / Mathf.Max(1f, Boss.stats.maxHp);
            Phase = hpR > 0.66f ? 1 : (hpR > 0.33f ? 2 : 3);

            // Olas: empieza con un aviso (anillo) y a los 1.4 s el empujón.
            waveT -= Time.deltaTime;
            // While the 1.4 s warning runs, waveT stays at or below zero, but warnT > 0 keeps the
            // ring from restarting. The first wave comes 8 + 1.4 = 9.4 s after emergence.
            if (waveT <= 0f && warnT <= 0f)
            {
                warnT = 1.4f;
                Effects.Ring(Boss.transform.position, 10f, new Color(0.3f, 0.7f, 1f), 24);
            }
            if (warnT > 0f)
            {
                warnT -= Time.deltaTime;
                if (warnT <= 0f)
                {
                    Wave(gm);
                    // The gap between waves is 6 s in phase 3 and 9 s otherwise.
                    waveT = Phase == 3 ? 6f : 9f;
                }
            }
            // Uses >= so that a boss pushed straight into phase 3 still summons its minions.
            if (Phase >= 2 && !calledMinions)
            {
                calledMinions = true;
                SpawnMinions(gm);
            }
            // Drops destroyed or dead minions every frame.
            minions.RemoveAll(m => m == null || !m.IsAlive);
        }

        private void FindLake(GameManager gm)
        {
            WorldInfo w = gm.World;
            float best = 1e9f;
            // Samples a 30×30 grid with a spacing of 1000/29, so indices 0 and 29 land on -500 and
            // 500 and cover the ±500 square. It skips points within 60 units of a town and keeps
            // the lowest ground it finds.
            for (int i = 0; i < 30; i++)
                for (int j = 0; j < 30; j++)
                {
                    Vector3 p = new Vector3(-500f + j * 34.482758f, 0f, -500f + i * 34.482758f);
                    if (gm.IsInTown(p, 60f)) continue;
                    p.y = gm.GroundHeight(p);
                    if (p.y < best) { best = p.y; lake = p; }
                }
            // The lowest point counts as a lake only if it is more than 3 units below water level.
            lakeFound = best < w.waterLevel - 3f;    // sin lago real, el sistema duerme
            if (!lakeFound) enabled = false;
        }

        private void Emerge(GameManager gm)
        {
            SpeciesDef sp = Catalog.Swimmer();
            if (sp == null) return;
            // Level is ThreatLevel + 5, clamped to 15..30; threat 12 gives 17 and threat 5 gives
            // 15. With no active beast the base is 15, which gives 20.
            int lv = Mathf.Clamp((gm.Profile.ActiveBeast != null ? GameManager.Instance.ThreatLevel : MinLevel) + 5, MinLevel, 30);
            Vector3 at = new Vector3(lake.x, gm.World.waterLevel, lake.z);
            BeastController.nextSpawnIsTitan = true;
            BeastController.nextRivalPaint = 0;
            Boss = gm.Spawner.SpawnExtra(at, lv, sp.id, true, 2, false);
            Boss.gameObject.name = "Leviatan";
            Boss.noTame = true;
            // Health is raised by a quarter and then refilled, so the boss starts full; 2000
            // becomes 2500.
            Boss.stats.maxHp *= 1.25f;
            Boss.hp = Boss.stats.maxHp;
            var ai = Boss.GetComponent<WildBeastAI>();
            // Only set when the spawned beast has a WildBeastAI.
            if (ai != null) ai.SetHome(at);
            Boss.Died += OnBossDied;
            // The per-emergence state is reset here, so each emergence starts in phase 1 with no
            // minions called.
            endAt = Time.time + Lifetime;
            waveT = 8f;
            warnT = 0f;
            calledMinions = false;
            Phase = 1;
            gm.Say(L.T("¡El agua del lago hierve...! ¡EL LEVIATÁN EMERGIÓ! Atácalo desde la orilla con armas de largo alcance, o nada con una Marea. Cuidado con sus olas."), 9f, false);
            Sfx.Play2D(Sfx.Special);
        }

        /// Empujón de agua: daña a tu bestia y a tus compañeros cercanos.
        private void Wave(GameManager gm)
        {
            if (Boss == null) return;
            Vector3 c = Boss.transform.position;
            Effects.Ring(c, 45f, new Color(0.35f, 0.75f, 1f), 36);
            Sfx.PlayAt(Sfx.Hit, c, 1f);
            // Damage is 50 + 8 per boss level, so level 20 deals 210. Full damage applies within
            // 20 horizontal units and half damage from 20 up to 40. The 45-unit ring is only the
            // visual.
            float dmg = 50f + 8f * Boss.data.level;
            var objs = new List<BeastController>();
            // Only the deployed beast and the non-null companions are hit.
            if (gm.Deployed != null) objs.Add(gm.Deployed);
            foreach (var c2 in gm.Companions) if (c2 != null) objs.Add(c2);
            foreach (var o in objs)
            {
                if (o == null || !o.IsAlive) continue;
                Vector3 off = o.transform.position - c;
                off.y = 0f;
                if (off.magnitude >= 40f) continue;
                o.TakeDamage(dmg * (off.magnitude < 20f ? 1f : 0.5f), o.transform.position + Vector3.up, Boss);
            }
        }

        /// Tres crías nadadoras alrededor del jefe; no se pueden domar.
        private void SpawnMinions(GameManager gm)
        {
            SpeciesDef cria = Catalog.Swimmer();
            if (cria == null || Boss == null) return;
            gm.Toast(L.T("¡El Leviatán llama a sus crías!"), 4f);
            for (int i = 0; i < 3; i++)
            {
                // Places the three minions 120° apart, 18 units from the boss at water level. They
                // use the boss's swimmer species at the boss level minus 4, with a minimum of 1.
                float ang = i * Mathf.PI * 2f / 3f;
                Vector3 p = Boss.transform.position + new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * 18f;
                p.y = gm.World.waterLevel;
                var m = gm.Spawner.SpawnExtra(p, Mathf.Max(1, Boss.data.level - 4), cria.id, false, -1, false);
                m.noTame = true;
                minions.Add(m);
            }
        }

        // ---------------- fin ----------------

        private void Submerge(GameManager gm, bool timeout)
        {
            if (Boss != null)
            {
                Effects.Ring(Boss.transform.position, 20f, new Color(0.3f, 0.7f, 1f), 30);
                Destroy(Boss.gameObject);
            }
            Boss = null;
            // The 750 s return time is set in memory and in the saved store, so it survives a
            // reload through SyncCooldown.
            readyAt = Time.time + 750f;   // vuelve más tarde
            Cooldowns.Set(gm.Profile, CdKey, 750f);
            if (timeout) gm.Toast(L.T("El Leviatán se sumergió en las profundidades... volverá con la próxima tormenta."), 5f);
            gm.Save();
        }

        private void OnBossDied(BeastController b, object src)
        {
            var gm = GameManager.Instance;
            if (gm == null) return;
            PlayerProfile p = gm.Profile;
            // Sets the longer 1500 s cooldown in memory and in the saved store.
            p.leviathans++;
            readyAt = Time.time + Cooldown;
            Cooldowns.Set(p, CdKey, Cooldown);
            ForgedWeapon drop = Forge.Drop(b.data.level, 0.08f, 0f, 75f, 23f, 2f);
            string loot = drop != null ? drop.name + " (" + Forge.RarityName(drop.Rarity) + ")"
                : Forge.Consuelo(gm, b.data.level, 3f);
            if (drop != null) p.forged.Add(drop);
            Forge.MaybeCore(gm, 0.3f);
            BiomeMats.Ensure(p);
            // Adds 5 of each of the biome materials at indices 0, 1 and 2.
            for (int i = 0; i < 3; i++) gm.AddBiomeMat(i, 5, L.T("Leviatán"));
            // The reward grows with level: 3000 + 150 × level, so level 20 gives 6000.
            gm.GrantReward(3000 + 150 * b.data.level, 150, 15, L.T("¡EL LEVIATÁN HA CAÍDO!"));
            string extra = "";
            // Half the time a relic is granted; an empty result adds no suffix to the message.
            if (Random.value < 0.5f)
            {
                string r = Relics.Grant(gm);
                if (r != "") extra = " · " + r;
            }
            League.AddPoints(gm, 300, L.T("Leviatán"));
            Ranks.Add(gm, Ranks.Activity.BigBoss, 20);
            gm.Say(L.T("¡Derrotamos al Leviatán! Dejó ") + loot + extra + ".", 9f, true);
            // Any remaining minions are destroyed along with the boss.
            foreach (var m in minions) if (m != null) Destroy(m.gameObject);
            minions.Clear();
            Boss = null;
            gm.Save();
        }

        public bool TryGetMarker(out Vector3 pos)
        {
            pos = Vector3.zero;
            if (Boss == null || !Boss.IsAlive) return false;
            pos = Boss.transform.position;
            return true;
        }

        public void ForceSoon()
        {
            // Placing readyAt 400 s in the past makes Time.time already exceed readyAt + 300, so
            // the boss can emerge without a storm on the next eligible frame. A later change of
            // Cooldowns.Epoch can move readyAt again.
            readyAt = Time.time - 400f;
            var gm = GameManager.Instance;
            if (gm != null) gm.Toast(L.T("[Prueba] El Leviatán emergerá en cuanto pilotes una bestia Nv ") + MinLevel + "+.", 4f);
        }
    }
}
