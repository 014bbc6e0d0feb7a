/*
 * Runs at most one dynamic world event at a time near the player. Update waits on a timer, then
 * StartRandom picks a spot, a level and a kind and builds the `current` record. UpdateCurrent
 * advances that record every frame, and Finish tears it down, schedules the next event and hands
 * out rewards. The state shared between these steps is `current` plus the timers `nextTime` and
 * `lastTitanTime`. On the title screen or in the arena, the next-event timer and the running
 * event's deadline are both pushed forward by the frame time, so neither runs out. Herd, storm,
 * crystal and titan-reinforcement spawns are queued as closures and released one per UpdateCurrent
 * call. Other systems read the event through Titan, TitanPhase, Active, ScrapMultiplierAt,
 * TryGetMarker and Banner.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    // Eventos mundiales dinámicos: cada pocos minutos aparece uno a cierta distancia del jugador.
    public class WorldEvents : MonoBehaviour
    {
        public enum Kind { Manada, Jefe, Tormenta, Cristales, Titan }
        /// <summary>
        /// Mutable record of the running event. `beasts` is pruned of destroyed or dead controllers
        /// every frame, while `pending` holds spawn actions that run one per frame. `total` is the
        /// progress denominator: the herd size, 1 for boss or titan, the crystal count, and left at
        /// 0 for a storm.
        /// </summary>
        class Ev
        {
            public Kind kind;
            public Vector3 pos;
            public float radius;
            public float endTime;
            public int level;
            public int total;
            public string title;
            public Transform visual;
            public BeastController titan;
            /// <summary>
            /// Starts at 1 for every kind; only the titan branch of UpdateCurrent moves it to 2 and
            /// then 3.
            /// </summary>
            public int phase = 1;
            public readonly List<BeastController> beasts = new List<BeastController>();
            public readonly Queue<Action> pending = new Queue<Action>();
            public readonly List<Transform> crystals = new List<Transform>();
        }

        /// <summary>
        /// Measured in seconds against `lastTitanTime`, which StartRandom stamps when a titan
        /// spawns, not when one dies.
        /// </summary>
        public const float TitanCooldown = 900f;   // un titán mundial cada 15 min como mucho
        Ev current;
        /// <summary>
        /// Starting far in the past means the very first titan check already clears the cooldown;
        /// ForceTitan restores this value for the same reason.
        /// </summary>
        float lastTitanTime = -9999f;
        bool forceTitan;

        /// <summary>
        /// Non-null only while a titan event runs and its boss is alive, so callers can treat null
        /// as "no titan fight".
        /// </summary>
        public BeastController Titan => current != null && current.kind == Kind.Titan && current.titan != null && current.titan.IsAlive ? current.titan : null;
        public int TitanPhase => current != null ? current.phase : 1;
        public bool Active => current != null;

        /// <summary>
        /// Does nothing without a GameManager or while in the arena. A running event is first ended
        /// as a failure, which releases its beasts and destroys a titan. If FindSpot then fails,
        /// StartRandom returns before clearing `forceTitan`, so the next attempt 20 s later is
        /// still a titan.
        /// </summary>
        public void ForceTitan() // "Invocar titán" del dev
        {
            var gm = GameManager.Instance;
            if (gm == null || gm.InArena) return;
            if (current != null) Finish(gm, false);
            forceTitan = true; lastTitanTime = -9999f; StartRandom(gm);
        }

        /// <summary>
        /// Seconds between a finished event and the next one, multiplied by Town.EventIntervalMult
        /// inside Finish.
        /// </summary>
        public float minDelay = 150f, maxDelay = 260f;
        /// <summary>
        /// Negative means not yet scheduled; the first Update with every system present sets the
        /// first event 90 s out.
        /// </summary>
        float nextTime = -1f;

        void Update()
        {
            var gm = GameManager.Instance;
            if (gm == null || gm.Profile == null || gm.World == null || gm.Spawner == null) return;
            if (nextTime < 0) nextTime = Time.time + 90f;
            if (gm.InTitle || gm.InArena) { nextTime += Time.deltaTime; if (current != null) current.endTime += Time.deltaTime; return; }

            // New events also need at least one owned beast and a non-novice player; until both
            // hold, `nextTime` stays in the past and the check repeats each frame.
            if (current == null) { if (Time.time >= nextTime && gm.Profile.beasts.Count > 0 && !gm.Novice) StartRandom(gm); }
            else UpdateCurrent(gm);
        }

        void StartRandom(GameManager gm)
        {
            Vector3 pos;
            if (!FindSpot(gm, out pos)) { nextTime = Time.time + 20f; return; }
            var w = gm.World;
            float dist = new Vector2(pos.x - w.townCenter.x, pos.z - w.townCenter.z).magnitude;
            // Level grows by one per 40 m beyond 60 m from the town centre. Example: a distance of
            // 180 gives floor(120/40)=3, so level 4; anything under 100 m gives level 1, and the
            // cap is 28.
            int lvl = Mathf.Clamp(1 + Mathf.FloorToInt((dist - 60f) / 40f), 1, 28);
            // The integer Range excludes its upper bound, so only the first four kinds come out
            // here; Titan is reachable only through the override below.
            var kind = (Kind)UnityEngine.Random.Range(0, 4);
            // un titán mundial (boss raro)
            var act0 = gm.Profile.ActiveBeast;
            // A titan needs either the dev force flag, or the feature enabled, an active beast of
            // level 6 or more, an elapsed cooldown and a 22% roll.
            if (forceTitan || (Content.On(Content.Feature.Titanes) &&
                (act0 != null && act0.level >= 6)
                && Time.time - lastTitanTime > TitanCooldown && UnityEngine.Random.value < 0.22f))
                kind = Kind.Titan;
            // Reached only after a spot was found, so a failed search keeps a forced titan
            // pending.
            forceTitan = false;

            current = new Ev { kind = kind, pos = pos, level = lvl };
            switch (kind)
            {
                case Kind.Manada:
                    // 5-7 del mismo tipo, algunas mutadas
                    string sp = WildSpawner.SpeciesForLevel(lvl);
                    // From level 3 there is a 60% chance that the whole herd shares trait 1 to 3;
                    // 0 means no trait, and the title then skips the trait name.
                    int trait = lvl >= 3 && UnityEngine.Random.value < 0.6f ? UnityEngine.Random.Range(1, 4) : 0;
                    int n = UnityEngine.Random.Range(5, 8);
                    // The closures read the `current` field when they run, not when they are
                    // queued. UpdateCurrent only dequeues from `current`, and Finish drops the
                    // queue together with the record.
                    for (int i = 0; i < n; i++) current.pending.Enqueue(() => current.beasts.Add(gm.Spawner.SpawnExtra(Around(gm, pos, 18f), lvl, sp, false, trait)));
                    current.total = n; current.radius = 30f; current.endTime = Time.time + 300f;
                    current.title = L.T("Manada de ") + Catalog.GetSpecies(sp).name + (trait > 0 ? " " + Catalog.TraitName((EnemyTrait)trait) + L.T("s") : "");
                    break;
                case Kind.Jefe:
                    // The boss is five levels above the zone, capped at 30, and spawns at once, so
                    // `beasts` is never empty at the start and the end check cannot fire early.
                    int jl = Mathf.Min(30, lvl + 5);
                    string jsp = WildSpawner.SpeciesForLevel(jl);
                    int jt = UnityEngine.Random.Range(1, 4);
                    current.beasts.Add(gm.Spawner.SpawnExtra(pos + Vector3.up * 1f, jl, jsp, true, jt));
                    current.total = 1; current.radius = 30f; current.endTime = Time.time + 360f;
                    current.title = L.T("Jefe errante: ") + Catalog.GetSpecies(jsp).name + " " + Catalog.TraitName((EnemyTrait)jt) + " " + L.T("Nv ") + jl;
                    break;
                case Kind.Tormenta:
                    // Storm beasts carry trait -1, and each one's species is chosen when its
                    // closure runs. Storm `total` stays 0 because only the timer ends a storm.
                    for (int i = 0; i < 4; i++) current.pending.Enqueue(() => current.beasts.Add(gm.Spawner.SpawnExtra(Around(gm, pos, 50f), lvl, WildSpawner.SpeciesForLevel(lvl), false, -1)));
                    current.radius = 90f; current.endTime = Time.time + 180f;
                    current.title = L.T("Tormenta de chatarra (x2 chatarra en la zona)");
                    break;
                case Kind.Titan:
                    float tBase; var biome = WorldGenerator.BiomeAt(pos, out tBase);
                    // Example: zone level 3 with an active beast at level 10 gives max(3,10)+4=14.
                    // The result is clamped to 8–30.
                    int tl = Mathf.Clamp(Mathf.Max(lvl, act0 != null ? act0.level : lvl) + 4, 8, 30);
                    // Meadow, or a biome with no catalogue species at that level, falls back to
                    // "coloso".
                    var sd = biome != Biome.Pradera ? Catalog.RandomBiomeSpecies((int)biome, tl) : null; // titán del bioma en el que está
                    string tsp = sd != null ? sd.id : "coloso";
                    // Set immediately before SpawnExtra; the order matters, because the flag must
                    // be up when this spawn runs.
                    BeastController.nextSpawnIsTitan = true;
                    var titan = gm.Spawner.SpawnExtra(pos + Vector3.up * 2f, tl, tsp, true, UnityEngine.Random.Range(1, 4));
                    titan.name = "Titan_" + tsp;
                    current.titan = titan; current.beasts.Add(titan);
                    // Overwriting `level` makes Finish's rewards and the phase-2 reinforcements
                    // scale with the titan's level instead of the zone's.
                    current.total = 1; current.level = tl; current.radius = 45f; current.endTime = Time.time + 600f;
                    current.title = L.T("TITÁN: ") + Catalog.GetSpecies(tsp).name + L.T(" colosal Nv ") + tl;
                    lastTitanTime = Time.time;
                    break;
                default:
                    // This branch is reached only by Cristales. Five crystals are placed at once
                    // and three guards one level higher are queued.
                    for (int i = 0; i < 5; i++) current.crystals.Add(MakeCrystal(gm, Around(gm, pos, 26f)));
                    for (int i = 0; i < 3; i++) current.pending.Enqueue(() => current.beasts.Add(gm.Spawner.SpawnExtra(Around(gm, pos, 20f), lvl + 1, WildSpawner.SpeciesForLevel(lvl + 1), false, -1)));
                    current.total = current.crystals.Count; current.radius = 35f; current.endTime = Time.time + 300f;
                    current.title = L.T("Campo de cristales de núcleo");
                    break;
            }
            // The beacon gets the event radius, so its ring of posts outlines the same zone used
            // for scrap and crystals.
            current.visual = MakeBeacon(pos, kind, current.radius);
            float pd = Vector3.Distance(gm.PlayerPosition, pos);
            if (kind == Kind.Titan)
                gm.Say(L.T("¡¿Qué es ESO?! Un ") + current.title + L.T(" a ") + Mathf.RoundToInt(pd) +
                    L.T(" m. Es un jefe: no se le rompen piezas, apunta a la cabeza. Botín legendario si lo tumbo."), 9f, true);
            else
                gm.Say(L.T("¡Evento cerca! ") + current.title + L.T(" a ") + Mathf.RoundToInt(pd) + L.T(" m. Está marcado en la brújula y en el mapa."), 7f, true);
            Sfx.Play2D(Sfx.Special, 0.7f);
        }

        /// <summary>
        /// Makes up to 15 random tries 140–300 m from the player, clamped to the ±480 square. A try
        /// is rejected if it lies in town with a 90 m margin, within 60 m of a ruin, or on ground
        /// below water level + 1. On success y is snapped to the ground; if every try fails the
        /// result is zero with false, and StartRandom retries after 20 s.
        /// </summary>
        bool FindSpot(GameManager gm, out Vector3 pos)
        {
            var w = gm.World; Vector3 pc = gm.PlayerPosition;
            for (int i = 0; i < 15; i++)
            {
                float ang = UnityEngine.Random.value * Mathf.PI * 2f;
                float d = UnityEngine.Random.Range(140f, 300f);
                Vector3 p = pc + new Vector3(Mathf.Sin(ang), 0, Mathf.Cos(ang)) * d;
                p.x = Mathf.Clamp(p.x, -480f, 480f); p.z = Mathf.Clamp(p.z, -480f, 480f);
                if (gm.IsInTown(p, 90f)) continue;
                bool nearRuin = false;
                // The loop does not stop at the first hit; one ruin within range is enough to
                // reject the point.
                foreach (var ru in w.ruins) if (Vector2.Distance(new Vector2(ru.x, ru.z), new Vector2(p.x, p.z)) < 60f) nearRuin = true;
                if (nearRuin) continue;
                float h = gm.GroundHeight(p);
                if (h < w.waterLevel + 1f) continue;
                p.y = h; pos = p; return true;
            }
            pos = Vector3.zero; return false;
        }

        /// <summary>
        /// Picks a uniform point in a horizontal disc of radius r, lifted 1 m above the ground
        /// there.
        /// </summary>
        static Vector3 Around(GameManager gm, Vector3 c, float r)
        {
            var off = UnityEngine.Random.insideUnitCircle * r;
            var p = c + new Vector3(off.x, 0, off.y); p.y = gm.GroundHeight(p) + 1f; return p;
        }

        // Señal luminosa del evento (haz vertical visible de lejos).
        Transform MakeBeacon(Vector3 pos, Kind kind, float radius)
        {
            var go = new GameObject("Evento_" + kind);
            var t = go.transform; t.position = pos;
            Color c = KindColor(kind);
            Shapes.Make(PrimitiveType.Cylinder, t, new Vector3(0, 40, 0), new Vector3(0.6f, 40f, 0.6f), Glows.Energy(c), null, false);
            MeshyWorld.PutGlow(t, "e_baliza_evento", MeshyWorld.Fit.Height, new Bounds(new Vector3(0, 1.3f, 0), new Vector3(2.4f, 2.6f, 2.4f)), c, 0.55f);
            // The storm's 90 m ring gets twice as many posts as the others.
            int posts = kind == Kind.Tormenta ? 20 : 10;
            for (int i = 0; i < posts; i++)
            {
                // Posts are spaced evenly, for example every 36° for 10 posts.
                float a = i * Mathf.PI * 2f / posts;
                var off = new Vector3(Mathf.Sin(a) * radius, 0, Mathf.Cos(a) * radius);
                var gm = GameManager.Instance;
                // The height is taken relative to the beacon base because the posts are children
                // of `t`, which sits at `pos`; this keeps each post on the terrain along the ring.
                float h = gm != null ? gm.GroundHeight(pos + off) - pos.y : 0f;
                Shapes.Make(PrimitiveType.Capsule, t, off + new Vector3(0, h + 1.5f, 0), new Vector3(0.4f, 3f, 0.4f), Mats.Glow(c, 2f));
                MeshyWorld.PutGlow(t, "e_baliza_evento", MeshyWorld.Fit.Height, new Bounds(off + new Vector3(0, h + 0.6f, 0), new Vector3(1.2f, 1.2f, 1.2f)), c, 0.55f, a * Mathf.Rad2Deg);
            }
            return t;
        }

        Transform MakeCrystal(GameManager gm, Vector3 p)
        {
            var go = new GameObject("Cristal"); var t = go.transform; t.position = p;
            var mat = Mats.Glow(new Color(0.3f, 0.85f, 1f), 3f);
            // When PutGlow returns a model it is used alone; otherwise two tilted capsules are
            // built. The yaw comes from the position, so x=10, z=0 gives 370 % 360 = 10°, and C# %
            // keeps the sign for negative coordinates.
            if (MeshyWorld.PutGlow(t, "e_cristal_evento", MeshyWorld.Fit.Height, new Bounds(new Vector3(0.15f, 1.3f, 0.1f), new Vector3(2f, 2.6f, 2f)), Color.white, 0.9f, (p.x * 37f + p.z * 53f) % 360f) != null)
                return t;
            Shapes.Make(PrimitiveType.Capsule, t, new Vector3(0, 1.2f, 0), new Vector3(0.9f, 2.2f, 0.9f), mat, Quaternion.Euler(0, 45, 20));
            Shapes.Make(PrimitiveType.Capsule, t, new Vector3(0.6f, 0.7f, 0.2f), new Vector3(0.5f, 1.2f, 0.5f), mat, Quaternion.Euler(0, 10, -25));
            return t;
        }

        /// <summary>
        /// Manada has no case of its own and takes the default colour.
        /// </summary>
        public static Color KindColor(Kind k)
        {
            switch (k)
            {
                case Kind.Jefe: return new Color(1f, 0.25f, 0.85f);
                case Kind.Tormenta: return new Color(1f, 0.6f, 0.15f);
                case Kind.Cristales: return new Color(0.3f, 0.85f, 1f);
                case Kind.Titan: return new Color(1f, 0.15f, 0.15f);
                default: return new Color(1f, 0.35f, 0.25f);
            }
        }

        void UpdateCurrent(GameManager gm)
        {
            var ev = current;
            // Only one queued spawn runs per call, so a herd of 7 appears over 7 frames.
            if (ev.pending.Count > 0) ev.pending.Dequeue()();
            ev.beasts.RemoveAll(b => b == null || !b.IsAlive);

            if (ev.kind == Kind.Cristales)
            {
                // recoger: cargar encima con la bestia o pasar andando (con bestia se recogen de un empujón)
                float reach = gm.Piloting && gm.Deployed != null ? gm.Deployed.Radius + 3f : 2.5f;
                Vector3 pp = gm.PlayerPosition;
                // Reach is the deployed beast's radius + 3 m while piloting, else 2.5 m, measured
                // horizontally. The backward loop lets RemoveAt run without skipping the next
                // crystal.
                for (int i = ev.crystals.Count - 1; i >= 0; i--)
                {
                    var c = ev.crystals[i]; if (c == null) { ev.crystals.RemoveAt(i); continue; }
                    c.Rotate(0, 60f * Time.deltaTime, 0);
                    Vector3 d = c.position - pp; d.y = 0;
                    if (d.magnitude < reach)
                    {
                        gm.Profile.fragments++;
                        gm.Profile.scrap += 8;
                        Effects.Spark(c.position + Vector3.up, new Color(0.3f, 0.85f, 1f), 3f, 0.3f);
                        // The count is taken before removal. Example: 5 crystals of 5 left gives
                        // 5-5+1, shown as "1/5".
                        Sfx.Play2D(Sfx.Coin); gm.Toast(L.T("Cristal recogido: +1 fragmento, +8 chatarra (") + (ev.total - ev.crystals.Count + 1) + "/" + ev.total + ")", 4f);
                        UnityEngine.Object.Destroy(c.gameObject);
                        ev.crystals.RemoveAt(i);
                    }
                }
            }
            if (ev.visual != null) ev.visual.Rotate(0, 20f * Time.deltaTime, 0);
            // fases del titán según su vida
            if (ev.kind == Kind.Titan && ev.titan != null && ev.titan.IsAlive)
            {
                // The Max with 1 keeps the health ratio from dividing by zero.
                float hpr = ev.titan.hp / Mathf.Max(1f, ev.titan.stats.maxHp);
                // The else-if allows one phase per frame, so a hit that drops the titan from phase
                // 1 below 33% gives phase 2 now and phase 3 on the next frame.
                if (ev.phase == 1 && hpr < 0.66f)
                {
                    ev.phase = 2;
                    string sp = ev.titan.data.speciesId;
                    // Reinforcements are the titan's species at its level minus 4, minimum 1. Each
                    // is placed around the titan's position when it runs and is skipped if the
                    // titan is gone.
                    for (int i = 0; i < 3; i++) ev.pending.Enqueue(() => { if (ev.titan != null) ev.beasts.Add(gm.Spawner.SpawnExtra(Around(gm, ev.titan.transform.position, 25f), Mathf.Max(1, ev.level - 4), sp, false, -1)); });
                    Effects.Ring(ev.titan.transform.position, 30f, new Color(1f, 0.6f, 0.2f), 30);
                    gm.Toast(L.T("¡El titán ruge y llama refuerzos! (fase 2)"), 4f);
                    Sfx.Play2D(Sfx.Special, 0.9f);
                }
                else if (ev.phase == 2 && hpr < 0.33f)
                {
                    ev.phase = 3; ev.titan.Enrage(1.4f);
                    gm.Toast(L.T("¡FURIA! El titán se mueve y dispara más rápido (fase 3)"), 4f);
                    Sfx.Play2D(Sfx.Special, 1f);
                }
            }
            bool over = false;
            switch (ev.kind)
            {
                case Kind.Manada:
                // A herd or boss is beaten only once every queued spawn has run and none of them
                // are alive.
                case Kind.Jefe: over = ev.beasts.Count == 0 && ev.pending.Count == 0; break;
                case Kind.Titan: over = ev.titan == null || !ev.titan.IsAlive; break;
                case Kind.Cristales: over = ev.crystals.Count == 0; break;
                // Storms end only on time and count as success, but Finish leaves early with a
                // message and no reward.
                case Kind.Tormenta: over = Time.time >= ev.endTime; break;
            }
            // Any other event that reaches its deadline unbeaten ends as a failure.
            if (over) Finish(gm, true);
            else if (Time.time >= ev.endTime) Finish(gm, false);
        }

        void Finish(GameManager gm, bool success)
        {
            // `current` is cleared first and the next event is scheduled before any cleanup or
            // reward.
            var ev = current; current = null;
            nextTime = Time.time + UnityEngine.Random.Range(minDelay, maxDelay) * Town.EventIntervalMult();
            if (ev.visual != null) UnityEngine.Object.Destroy(ev.visual.gameObject);
            foreach (var c in ev.crystals) if (c != null) UnityEngine.Object.Destroy(c.gameObject);
            // The titan is left out here: on failure it is destroyed below, and on success it is
            // already dead or gone.
            foreach (var b in ev.beasts) if (b != null && b != ev.titan) gm.Spawner.ReleaseToWild(b);

            if (ev.kind == Kind.Tormenta)
            {
                gm.Toast(L.T("La tormenta de chatarra se disipó."), 4f); return;
            }
            if (!success)
            {
                if (ev.kind == Kind.Titan && ev.titan != null)
                {
                    UnityEngine.Object.Destroy(ev.titan.gameObject);
                    gm.Toast(L.T("El titán se retiró a las profundidades..."), 4f);
                }
                else gm.Toast(L.T("El evento terminó: ") + ev.title, 4f);
                return;
            }
            int lvl = ev.level;
            switch (ev.kind)
            {
                case Kind.Manada:
                    // Both the first two amounts scale with level; at level 4 they are 310 and 35.
                    gm.GrantReward(150 + 40 * lvl, 15 + 5 * lvl, 2, L.T("¡Manada eliminada!"));
                    break;
                case Kind.Jefe:
                    gm.GrantReward(400 + 60 * lvl, 40 + 8 * lvl, 4, L.T("¡Jefe errante derrotado!"));
                    if (UnityEngine.Random.value < 0.3f) Capsules.Add(gm, 1, L.T("jefe errante"));
                    break;
                case Kind.Cristales:
                    gm.GrantReward(100 + 20 * lvl, 10, 0, L.T("¡Campo de cristales limpio!"));
                    break;
                case Kind.Titan:
                    {
                        var p0 = gm.Profile; int capLvl = lvl;
                        gm.GrantReward(1200 + 100 * lvl, 80 + 10 * lvl, 8, L.T("¡TITÁN DERRIBADO!"));
                        var drop = Forge.Drop(capLvl, 0.08f, 0f, 75f, 23f, 2f);
                        if (drop != null) { p0.forged.Add(drop); gm.Toast(L.T("El titán dejó ") + drop.name + " (" + Forge.RarityName(drop.Rarity) + ").", 5f); }
                        else gm.Toast(Forge.Consuelo(gm, capLvl, 2f) + ".", 4f);
                        // The titan kill count sits with the capsule, guild, league and rank
                        // credits, and all are granted before the single save at the end.
                        p0.titansKilled++;
                        Capsules.Add(gm, 1, L.T("titán"));
                        Guilds.Track(gm, Guilds.Task.Rival);    // el gremio: "derroté a un rival"
                        League.AddPoints(gm, 200, L.T("titán"));
                        Ranks.Add(gm, Ranks.Activity.BigBoss, 20);
                        if (UnityEngine.Random.value < 0.3f) Relics.Grant(gm); // a veces una reliquia
                        // material de bioma de la zona del titán
                        float _b; int bi = BiomeMats.ForBiome(WorldGenerator.BiomeAt(ev.pos, out _b));
                        // A negative index means the titan's biome has no material, and nothing is
                        // added.
                        if (bi >= 0) gm.AddBiomeMat(bi, 8, L.T("titán"));
                        string ancName = "";
                        if (UnityEngine.Random.value < 0.3f) { p0.ancientCores++; ancName = L.T(" ¡Y un NÚCLEO ANTIGUO!"); }
                        gm.Say(drop != null ? L.T("¡Lo logré! El titán soltó: ") + drop.name + " (" + Forge.RarityName(drop.Rarity) + ")." + ancName
                            : L.T("¡Lo logré! Tumbé al titán.") + ancName, 9f, true);
                        gm.Save();
                    }
                    break;
            }
        }

        // Multiplicador de chatarra dentro de una tormenta de chatarra (×2 cerca del evento)
        public float ScrapMultiplierAt(Vector3 p)
        {
            // The town multiplier only applies inside a storm's horizontal radius, as 2 × that
            // value; everywhere else the result is 1.
            float evMult = Town.EventScrapMult();
            if (current == null || current.kind != Kind.Tormenta) return 1f;
            Vector3 d = p - current.pos; d.y = 0;
            return d.magnitude <= current.radius ? 2f * evMult : 1f;
        }

        public bool TryGetMarker(out Vector3 pos, out string label, out Color color)
        {
            pos = Vector3.zero; label = null; color = Color.white;
            if (current == null) return false;
            // While an event runs the marker is always shown; only the titan gets its own label.
            pos = current.pos; label = current.kind == Kind.Titan ? L.T("TITÁN") : L.T("Evento"); color = KindColor(current.kind); return true;
        }

        public string Banner()
        {
            if (current == null) return null;
            var ev = current;
            // The value is clamped at zero and formatted as minutes and seconds, for example 125 s
            // gives "2:05".
            int left = Mathf.Max(0, Mathf.CeilToInt(ev.endTime - Time.time));
            string t = (left / 60) + ":" + (left % 60).ToString("00");
            string extra = "";
            switch (ev.kind)
            {
                // Remaining herd members include queued spawns, so the count starts at the full
                // herd size.
                case Kind.Manada: extra = L.T("quedan ") + (ev.beasts.Count + ev.pending.Count) + "/" + ev.total; break;
                case Kind.Jefe: extra = ev.beasts.Count > 0 ? L.T("jefe con vida") : ""; break;
                case Kind.Cristales: extra = L.T("cristales ") + (ev.total - ev.crystals.Count) + "/" + ev.total; break;
                case Kind.Tormenta: extra = L.T("caza dentro del anillo"); break;
                case Kind.Titan: extra = L.T("fase ") + ev.phase + "/3"; break;
            }
            return UIKit.Col(L.T("EVENTO"), KindColor(ev.kind)) + "  <b>" + ev.title + "</b>  " + UIKit.Col(extra + "  ·  " + t, Color.gray);
        }
    }
}
