/*
 * Runs an endless wave arena in a room built far above the map, entered through a portal near the
 * town center, and also hosts a solo trial against copies of the deployed beast. Update polls the
 * GameManager every frame. It builds the portal once, tracks whether the pilot is close to it, and
 * while the room is active it prunes dead enemies, pulls stray beasts back inside, and then either
 * ticks the trial or detects a cleared floor. Enter starts either the trial or a run. In a run,
 * NextFloor spawns waves, FloorCleared pays rewards and shows the lift and exit pads, and
 * HandleInteract sends the interact press to NextFloor or Exit. Exit removes the enemies and the
 * room, then either resolves the trial or reports the run totals. The enemies list is shared by
 * the spawning, clearing, trial and banner code.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// La Torre del Eco: modo infinito de oleadas. Cada piso es una oleada y cada diez, un jefe. Al limpiar un piso
    /// aparecen dos plataformas: la verde sube al siguiente piso y la morada saca de la torre con lo ganado.
    /// La misma sala acoge la Prueba del Despertar contra el Eco de la propia bestia.
    /// </summary>
    public class TowerSystem : MonoBehaviour
    {
        /// <summary>
        /// Always passed through L.T before being shown in prompts and messages.
        /// </summary>
        public const string TowerName = "Torre del Eco";

        /// <summary>
        /// Walls are centered at ±Half on x and z around origin, so the playable floor is 60 units
        /// square; KeepInside allows 4 units of slack beyond this.
        /// </summary>
        const float Half = 30f;
        /// <summary>
        /// Walls are centered at y = 8, so with this height they span from the floor up to 16.
        /// </summary>
        const float WallH = 16f;

        /// <summary>
        /// portal is built once in town and lives for the whole session; root parents every piece
        /// of room geometry and is destroyed on rebuild and on exit.
        /// </summary>
        Transform portal;
        Transform root;
        /// <summary>
        /// Both pads are children of root, so they are destroyed along with the room; they stay
        /// inactive until a floor is cleared.
        /// </summary>
        Transform liftPad;
        Transform exitPad;
        Vector3 origin;

        /// <summary>
        /// Totals for the current run only, used in the exit message; Enter resets them, and trials
        /// never touch them.
        /// </summary>
        int runCredits;
        int runScrap;
        int runFrags;

        /// <summary>
        /// FuriaTime is the kill deadline for trial route 1, TitanTime the survival time for route
        /// 2, and TitanWaveEvery the gap between route 2 waves, all in seconds.
        /// </summary>
        public const float FuriaTime = 75f;
        public const float TitanTime = 90f;
        public const float TitanWaveEvery = 30f;

        /// <summary>
        /// Trial state, set by StartTrial and read by TickTrial, Banner and Exit; trialT counts
        /// seconds since the trial began.
        /// </summary>
        bool trial;
        bool trialReroute;
        bool trialWon;
        int trialRoute;
        int trialWave;
        float trialT;
        BeastData trialBeast;

        /// <summary>La torre está activa: el jugador está dentro.</summary>
        public bool Active { get; private set; }
        /// <summary>El jugador está al lado del portal de la torre.</summary>
        public bool NearPortal { get; private set; }
        /// <summary>Piso en curso.</summary>
        public int Floor { get; private set; }
        /// <summary>Altura del suelo de la torre sobre el mapa.</summary>
        public float FloorY { get; private set; }
        /// <summary>El piso está superado: hay plataformas para subir o salir.</summary>
        public bool Cleared { get; private set; }

        /// <summary>
        /// Integer division rounds the record down to its decade, then adds one. For example, a
        /// record of 27 gives 21, a record of 30 gives 31, and a record of 0 gives 1. Max keeps the
        /// result at 1 or more.
        /// </summary>
        public static int Checkpoint(PlayerProfile p)
        {
            return Mathf.Max(1, (p.towerBest / 10) * 10 + 1);
        }

        /// <summary>Cada décimo piso es un jefe.</summary>
        public static bool IsBossFloor(int f)
        {
            // True for floors 10, 20, 30 and so on; run floors start at 1, so floor 0 never
            // reaches this check in a run.
            return f % 10 == 0;
        }

        // ---------- portal ----------

        void Update()
        {
            // Does nothing until the manager, world and profile all exist.
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.World == null || gm.Profile == null) return;
            // The portal is built lazily on the first valid frame, even while the title screen is
            // showing.
            if (portal == null) BuildPortal(gm);
            if (gm.InTitle) return;

            // Only the portal transform spins: the plate and six pillars are its children, while
            // basePivot is a separate object, so the tower stack stays still.
            portal.Rotate(0f, 20f * Time.deltaTime, 0f);

            // Reset every frame; it is only true outside the room while piloting, using horizontal
            // distance against the beast radius plus 6.
            NearPortal = false;
            if (!Active && gm.Piloting && gm.Deployed != null)
            {
                Vector3 d = gm.Deployed.transform.position - portal.position;
                d.y = 0f;
                NearPortal = d.magnitude < gm.Deployed.Radius + 6f;
            }

            if (!Active) return;

            // If the deployed beast is gone, the run or trial ends as an involuntary exit; a trial
            // then fails with the fallen reason.
            if (gm.Deployed == null)
            {
                Exit(gm, false);
                return;
            }

            // Pruning comes first so that the empty-list test below and the Banner count only see
            // living enemies.
            enemies.RemoveAll(e => e == null || !e.IsAlive);
            KeepInside(gm.Deployed);
            foreach (BeastController cb in gm.Companions) if (cb != null) KeepInside(cb);
            foreach (BeastController e in enemies) KeepInside(e);

            // The lift pad spins even while inactive.
            if (liftPad != null) liftPad.Rotate(0f, 40f * Time.deltaTime, 0f);

            // During a trial the normal floor-clear check is skipped, and TickTrial alone decides
            // how it ends.
            if (trial)
            {
                TickTrial(gm);
                return;
            }

            // Cleared becomes true inside FloorCleared, so rewards are paid once per floor.
            if (!Cleared && enemies.Count == 0) FloorCleared(gm);
        }

        void BuildPortal(GameManager gm)
        {
            // The portal stands 44 units toward −z from the town center, snapped to ground height.
            Vector3 pos = gm.World.townCenter + new Vector3(0f, 0f, -44f);
            pos.y = gm.GroundHeight(pos);
            portal = new GameObject("PortalTorre").transform;
            portal.position = pos;

            Material dark = Mats.Solid(new Color(0.22f, 0.22f, 0.27f), 0.3f, 0.3f);
            Material glow = Mats.Glow(new Color(0.35f, 0.75f, 1f), 3f);
            // The primitive plate and pillars are always created, and are hidden when the portal
            // model is available.
            bool hasModel = MeshyWorld.Ready("d_portal");
            // The tower stack sits 7.5 units to the −x side of the portal center, on the
            // non-spinning basePivot.
            Vector3 localCenter = new Vector3(-7.5f, 0f, 0f);

            Transform basePivot = new GameObject("PortalTorreBase").transform;
            basePivot.position = pos;
            if (hasModel)
            {
                MeshyWorld.Put(basePivot, "d_portal", MeshyWorld.Fit.Footprint,
                    new Bounds(new Vector3(0f, 1.3f, 0f), new Vector3(10.6f, 2.6f, 10.6f)), 0f, 1f,
                    new Color(0.8f, 0.95f, 1.25f));
            }
            GameObject plate = Shapes.Make(PrimitiveType.Cylinder, portal, new Vector3(0f, 0.2f, 0f),
                new Vector3(10f, 0.4f, 10f), dark);
            if (hasModel) MeshyWorld.Hide(plate);
            bool hasTorrecita = MeshyWorld.Put(basePivot, "e_torrecita", MeshyWorld.Fit.Stretch,
                new Bounds(localCenter + new Vector3(0f, 5.8f, 0f), new Vector3(3.4f, 11.6f, 3.4f))) != null;
            // The box collider is only added when the tower model is used, because the primitive
            // rings keep their own colliders, which are disabled in that case.
            if (hasTorrecita)
            {
                BoxCollider col = basePivot.gameObject.AddComponent<BoxCollider>();
                col.center = localCenter + new Vector3(0f, 5.8f, 0f);
                col.size = new Vector3(3f, 11.6f, 3f);
            }
            // torre: anillos giratorios apilados
            for (int i = 0; i < 5; i++)
            {
                // Ring sizes shrink as 4.2, 3.5, 2.8, 2.1 and 1.4. Each ring is 2.2 tall and
                // stacked from y = 1.2, each is twisted 12° more than the one below, and its
                // glowing seam sits on its top edge at 2.3 + i·2.2.
                float s = 4.2f - i * 0.7f;
                GameObject ring = Shapes.Make(PrimitiveType.Cube, basePivot,
                    localCenter + new Vector3(0f, 1.2f + i * 2.2f, 0f), new Vector3(s, 2.2f, s), dark,
                    Quaternion.Euler(0f, i * 12f, 0f), keepCollider: true);
                GameObject seam = Shapes.Make(PrimitiveType.Cube, basePivot,
                    localCenter + new Vector3(0f, 2.3f + i * 2.2f, 0f), new Vector3(s + 0.15f, 0.12f, s + 0.15f),
                    glow, Quaternion.Euler(0f, i * 12f, 0f));
                if (hasTorrecita)
                {
                    MeshyWorld.Hide(ring);
                    MeshyWorld.Hide(seam);
                    Collider sc = ring.GetComponent<Collider>();
                    if (sc != null) sc.enabled = false;
                }
            }
            // The orb is placed lower when the tower model is present, to match the model's
            // height.
            GameObject orb = Shapes.Make(PrimitiveType.Sphere, basePivot,
                localCenter + new Vector3(0f, hasTorrecita ? 12.2f : 13f, 0f), Vector3.one * 1.3f, glow);
            // The ring's yaw is that of the horizontal direction from the town center to the
            // portal. If PortalRing returns an object, the orb is hidden.
            Vector3 toTown = gm.World.townCenter - pos;
            if (MeshyWorld.PortalRing(basePivot, localCenter + new Vector3(0f, hasTorrecita ? 11.25f : 12.05f, 0f),
                alto: 3f, tint: new Color(0.35f, 0.75f, 1f),
                yawDeg: Mathf.Atan2(-toTown.x, -toTown.z) * Mathf.Rad2Deg, sinBase: true) != null)
                MeshyWorld.Hide(orb);
            for (int i = 0; i < 6; i++)
            {
                // Six glowing pillars at 60° steps on a radius of 4, parented to the spinning
                // portal.
                float a = i * 60f * Mathf.Deg2Rad;
                GameObject s = Shapes.Make(PrimitiveType.Cube, portal,
                    new Vector3(Mathf.Sin(a) * 4f, 1.4f, Mathf.Cos(a) * 4f), new Vector3(0.35f, 2.8f, 0.35f), glow);
                if (hasModel) MeshyWorld.Hide(s);
            }
        }

        /// <summary>
        /// Inside the room there is no prompt until the floor is cleared, then the prompt depends
        /// on which pad is near; on floor 9 the lift text reads up to floor 10 with the boss tag.
        /// Outside the room the trial prompt takes priority over the entry prompt.
        /// </summary>
        public string Prompt(GameManager gm)
        {
            if (Active && gm.Deployed != null)
            {
                if (!Cleared) return null;
                if (Near(gm, liftPad, 5f))
                    return L.T("[E] Subir al piso ") + (Floor + 1) + (IsBossFloor(Floor + 1) ? L.T("  (¡JEFE!)") : "");
                if (Near(gm, exitPad, 5f))
                    return L.T("[E] Salir de la torre con lo ganado");
                return null;
            }
            if (!NearPortal) return null;
            if (TrialReady(gm))
            {
                BeastData d = gm.Deployed.data;
                bool re = d.evolved;
                // The route index is clamped to 0..2 before lookup. A free reroute shows no cost;
                // otherwise the cost is shown, and StartTrial charges it before the fight.
                Progression.AwakenAttemptCost(gm.Profile, re, out int ca, out int fa);
                bool free = re && EvoRoutes.RerouteFree(d);
                return L.T("[E] Prueba del ") + (re ? L.T("cambio de ruta") : L.T("Despertar")) + ": " + d.DisplayName
                    + L.T(" contra su Eco → ") + EvoRoutes.Names[Mathf.Clamp(gm.Profile.awakenRoute, 0, 2)]
                    + (free ? L.T(" (gratis)") : L.T(" · cuesta ") + ca + L.T(" créditos y ") + fa + L.T(" fragmentos aunque pierdas"));
            }
            return L.T("[E] Entrar a la ") + L.T(TowerName) + L.T(" (empiezas en el piso ") + Checkpoint(gm.Profile)
                + L.T(" · récord ") + gm.Profile.towerBest + ")";
        }

        /// <summary>
        /// Returns true only when the press was used: between floors, beside the lift or exit pad.
        /// Entering the tower goes through Enter instead.
        /// </summary>
        public bool HandleInteract(GameManager gm)
        {
            if (!Active || !Cleared || gm.Deployed == null) return false;
            if (Near(gm, liftPad, 5f)) { NextFloor(gm); return true; }
            if (Near(gm, exitPad, 5f)) { Exit(gm, true); return true; }
            return false;
        }

        /// <summary>
        /// Uses horizontal distance only and does not check whether the pad is active; callers gate
        /// this on Cleared.
        /// </summary>
        bool Near(GameManager gm, Transform t, float r)
        {
            if (t == null || gm.Deployed == null) return false;
            Vector3 d = gm.Deployed.transform.position - t.position;
            d.y = 0f;
            return d.magnitude < gm.Deployed.Radius + r;
        }

        // ---------- construcción de la torre (muy por encima del mapa) ----------

        void Build(GameManager gm)
        {
            // The old room is destroyed, and tinted is cleared because its renderers belonged to
            // that room.
            if (root != null) Destroy(root.gameObject);
            tinted.Clear();
            // The room is placed 1500 above the town center's height, at x −2600 and z 2600.
            FloorY = gm.World.townCenter.y + 1500f;
            origin = new Vector3(-2600f, FloorY, 2600f);

            root = new GameObject("TorreDelEco").transform;
            root.position = origin;

            Material floorMat = Mats.Solid(new Color(0.16f, 0.17f, 0.2f), 0.4f, 0.4f);
            Material wallMat = Mats.Solid(new Color(0.28f, 0.29f, 0.34f), 0.3f, 0.3f);
            // The strips start with the first decade color; Tint replaces their material on every
            // floor.
            Material glow = Glows.Pulse(Mats.Glow(Decade[0], 2.5f), 0.35f, 0.65f);

            MeshyWorld.Floor(Shapes.Make(PrimitiveType.Cube, root, new Vector3(0f, -1f, 0f), new Vector3(60f, 2f, 60f),
                floorMat, null, true, "Suelo"), "torre", new Color(0.85f, 0.88f, 1f), 10f, 0.4f);

            // muros y franjas luminosas que cambian de color con la decena
            for (int s = -1; s <= 1; s += 2)
            {
                MeshyWorld.WallTiles(Shapes.Make(PrimitiveType.Cube, root, new Vector3(s * Half, 8f, 0f),
                    new Vector3(2f, WallH, 60f), wallMat, null, true, null), "e_pared_torre", new Vector3(-s, 0f, 0f), null, 1, false);
                MeshyWorld.WallTiles(Shapes.Make(PrimitiveType.Cube, root, new Vector3(0f, 8f, s * Half),
                    new Vector3(60f, WallH, 2f), wallMat, null, true, null), "e_pared_torre", new Vector3(0f, 0f, -s), null, 1, false);
                tinted.Add(Shapes.Make(PrimitiveType.Cube, root, new Vector3(s * 28.9f, 3f, 0f),
                    new Vector3(0.2f, 0.4f, 56f), glow).GetComponent<Renderer>());
                tinted.Add(Shapes.Make(PrimitiveType.Cube, root, new Vector3(0f, 3f, s * 28.9f),
                    new Vector3(56f, 0.4f, 0.2f), glow).GetComponent<Renderer>());
            }

            // columnas
            for (int i = 0; i < 4; i++)
            {
                // Columns stand at 45°, 135°, 225° and 315° on a radius of 14, which is about
                // (±9.9, ±9.9).
                float a = (45f + i * 90f) * Mathf.Deg2Rad;
                GameObject column = Shapes.Make(PrimitiveType.Cube, root,
                    new Vector3(Mathf.Sin(a) * 14f, 3.5f, Mathf.Cos(a) * 14f), new Vector3(3.5f, 7f, 3.5f), wallMat, null, true, null);
                if (MeshyWorld.Put(column.transform, "e_columna_torre", MeshyWorld.Fit.Stretch,
                    new Bounds(Vector3.zero, new Vector3(0.95f, 1f, 0.95f))) != null)
                    MeshyWorld.Hide(column);
            }

            Light l = new GameObject("Luz").AddComponent<Light>();
            l.type = LightType.Point;
            l.transform.SetParent(root, false);
            l.transform.localPosition = new Vector3(0f, 22f, 0f);
            l.intensity = 2.4f;
            l.range = 80f;

            // The lift pad is at z +23 and the exit pad at z −23. The player lands at z −21, which
            // is within reach of the exit pad, but both pads stay hidden and unusable until the
            // floor is cleared.
            liftPad = Shapes.Make(PrimitiveType.Cylinder, root, new Vector3(0f, 0.08f, 23f), new Vector3(7f, 0.12f, 7f),
                Mats.Glow(new Color(0.4f, 1f, 0.6f), 2f)).transform;
            exitPad = Shapes.Make(PrimitiveType.Cylinder, root, new Vector3(0f, 0.08f, -23f), new Vector3(6f, 0.12f, 6f),
                Mats.Glow(new Color(0.7f, 0.3f, 1f), 2f)).transform;
            MeshyWorld.Pad(liftPad.gameObject, "e_plataforma_salida", 0.9f);
            MeshyWorld.Pad(exitPad.gameObject, "e_plataforma_salida", 0.9f);
            liftPad.gameObject.SetActive(false);
            exitPad.gameObject.SetActive(false);
        }

        void Tint(int f)
        {
            // The decade index is ((f − 1) / 10) % 6: floors 1–10 use color 0, floors 11–20 use
            // color 1, and floor 61 wraps back to 0. A new material is made on each call and
            // shared by all strips.
            Color c = Decade[((f - 1) / 10) % Decade.Length];
            Material glow = Glows.Pulse(Mats.Glow(c, 2.5f), 0.35f, 0.65f);
            foreach (Renderer rend in tinted) if (rend != null) rend.sharedMaterial = glow;
        }

        // ---------- entrar / salir ----------

        public void Enter()
        {
            GameManager gm = GameManager.Instance;
            // Entry is only possible from outside the room while piloting a deployed beast.
            if (gm == null || Active || gm.Deployed == null || !gm.Piloting) return;
            if (TrialReady(gm))
            {
                StartTrial(gm);
                return;
            }
            // Arena preparation runs before the room is built and before Active is set.
            gm.PrepareForArena();
            Build(gm);
            Active = true;
            runCredits = runScrap = runFrags = 0;
            gm.Profile.towerRuns++;
            // Floor is set one below the checkpoint because NextFloor increments it first. For
            // example, a record of 27 gives Floor 20, and NextFloor then starts floor 21.
            Floor = Checkpoint(gm.Profile) - 1;
            gm.Say(L.T("La ") + L.T(TowerName) + L.T(". Cada piso es una oleada; cada 10, un jefe. Entre pisos puedo subir (plataforma verde) o salir (morada)."), 9f, true);
            NextFloor(gm);
        }

        void NextFloor(GameManager gm)
        {
            // The pads are hidden and the strips retinted before the player is moved to z −21
            // facing +z; the wave spawns after the teleport.
            Floor++;
            Cleared = false;
            liftPad.gameObject.SetActive(false);
            exitPad.gameObject.SetActive(false);
            Tint(Floor);
            gm.Deployed.TeleportTo(origin + new Vector3(0f, 1.5f, -21f), Quaternion.identity);
            gm.PlaceCompanionNearPlayer();
            SpawnWave(gm);
            Sfx.Play2D(IsBossFloor(Floor) ? Sfx.Special : Sfx.Click, 0.9f);
        }

        void SpawnWave(GameManager gm)
        {
            // cap is 3 + Floor, reaching its limit of 30 from floor 27. scale grows 6% per floor
            // above 27, so floor 37 gives 1.6.
            int cap = Mathf.Min(30, 3 + Floor);
            float scale = 1f + Mathf.Max(0, Floor - 27) * 0.06f;
            // Center of the spawn ellipses, 6 units toward the lift pad from the room center.
            Vector3 c = origin + new Vector3(0f, 2f, 6f);

            if (IsBossFloor(Floor))
            {
                // The boss name index is (Floor / 10 + 2) % 7: floor 10 gives 3, floor 40 gives 6,
                // and floor 50 wraps to 0. The boss spawns 8 units beyond the center.
                string boss = Pool[(Floor / 10 + 2) % Pool.Length];
                BeastController b = gm.Spawner.SpawnExtra(c + new Vector3(0f, 0f, 8f), cap, boss, elite: true, trait: Random.Range(1, 4), arena: true);
                // The boss gets an extra factor of 1.3 + 0.01·Floor. Floor 10 gives 1.4, while
                // floor 40 gives 1.78 × 1.7 ≈ 3.03.
                Scale(b, scale * (1.3f + Floor * 0.01f));
                if (Floor >= 30) b.Enrage(1.25f);
                enemies.Add(b);
                // Minions number 1 + Floor/20, up to 4: floor 10 has 1 and floor 40 has 3. They
                // are drawn from the first four pool names, on a 14 by 10 ellipse.
                int minions = Mathf.Min(4, 1 + Floor / 20);
                for (int i = 0; i < minions; i++)
                {
                    float ang = i * Mathf.PI * 2f / minions;
                    BeastController m = gm.Spawner.SpawnExtra(c + new Vector3(Mathf.Sin(ang) * 14f, 0f, Mathf.Cos(ang) * 10f),
                                                              Mathf.Max(1, cap - 2), Pool[Random.Range(0, 4)], false, -1, true);
                    Scale(m, scale);
                    enemies.Add(m);
                }
                gm.Toast(L.T("PISO ") + Floor + L.T(" · ¡JEFE DE LA TORRE!"), 4f);
                return;
            }

            // Normal waves have 2 + Floor/4 enemies, up to 7: floor 1 has 2 and floor 20 has 7.
            // The elite chance is Floor%, up to 35%. The name range is 2 + Floor/5, so floors 1–4
            // use two names and floor 25 and above use all seven.
            int n = Mathf.Min(7, 2 + Floor / 4);
            for (int i = 0; i < n; i++)
            {
                float ang = i * Mathf.PI * 2f / n;
                bool elite = Random.value < Mathf.Min(0.35f, Floor * 0.01f);
                string name = Pool[Random.Range(0, Mathf.Min(Pool.Length, 2 + Floor / 5))];
                BeastController b = gm.Spawner.SpawnExtra(c + new Vector3(Mathf.Sin(ang) * 16f, 0f, Mathf.Cos(ang) * 12f),
                                                          cap, name, elite, -1, arena: true);
                Scale(b, scale);
                enemies.Add(b);
            }
            gm.Toast(L.T("Piso ") + Floor + ": " + n + L.T(" enemigos"), 3f);
        }

        /// <summary>
        /// Null beasts and factors of 1.001 or less are skipped; hp is refilled to the new maximum.
        /// </summary>
        static void Scale(BeastController b, float m)
        {
            if (b == null || m <= 1.001f) return;
            b.stats.maxHp *= m;
            b.stats.firepower *= m;
            b.hp = b.stats.maxHp;
        }

        void FloorCleared(GameManager gm)
        {
            Cleared = true;
            PlayerProfile p = gm.Profile;
            // Base rewards are 150 + 40·Floor credits and 8 + Floor scrap, passed through Econ.
            // Every fifth floor gives one fragment, so boss floors get 1 + 8 = 9.
            int cr = Econ.Cr(150 + 40 * Floor), sc = Econ.Sc(8 + Floor);
            int fr = Floor % 5 == 0 ? 1 : 0;
            string extra = "";
            if (IsBossFloor(Floor))
            {
                fr += 8;
                BeastData d = p.ActiveBeast;
                // The drop level is the active beast's level, or the floor number if there is no
                // beast, clamped to 1..100; from floor 30 the drop uses different parameters.
                int lv = Mathf.Clamp(d != null ? d.level : Floor, 1, 100);
                ForgedWeapon dr = Floor >= 30 ? Forge.Drop(lv, 0.10f, 60f, 37f, 3f) : Forge.Drop(lv, 0.10f, 75f, 25f);
                if (dr != null)
                {
                    p.forged.Add(dr);
                    extra = " · " + dr.name + " (" + Forge.RarityName(dr.Rarity) + ")";
                }
                else
                {
                    extra = " · " + Forge.Consuelo(gm, lv, 1.5f);
                }
                // 50% chance of a relic; an empty string from Grant means nothing was added.
                if (Random.value < 0.5f)
                {
                    string rl = Relics.Grant(gm);
                    if (rl != "") extra += " · " + rl;
                }
                // Evaluated left to right as 4·Floor + 60, so floor 10 gives 100 and floor 30
                // gives 180.
                League.AddPoints(gm, 40 * Floor / 10 + 60, "torre");
            }
            // The profile and the run totals are credited with the same amounts.
            p.credits += cr;
            p.scrap += sc;
            p.fragments += fr;
            runCredits += cr;
            runScrap += sc;
            runFrags += fr;
            Guilds.Track(gm, Guilds.Task.Tower);
            // A new boss-floor record moves the checkpoint to the next floor, matching Checkpoint:
            // a record of 20 gives 21.
            if (Floor > p.towerBest)
            {
                p.towerBest = Floor;
                if (IsBossFloor(Floor)) extra += L.T(" · ¡nuevo punto de control: piso ") + (Floor + 1) + "!";
            }
            // The deployed beast and its companions are healed by 0.2.
            gm.Deployed.Heal(0.2f);
            foreach (BeastController cb in gm.Companions) if (cb != null) cb.Heal(0.2f);

            liftPad.gameObject.SetActive(true);
            exitPad.gameObject.SetActive(true);
            gm.Toast(L.T("¡Piso ") + Floor + L.T(" superado! +") + cr + L.T(" créditos, +") + sc + L.T(" chatarra")
                     + (fr > 0 ? ", +" + fr + L.T(" fragmentos") : "") + extra + L.T(". (+20% vida)"), 6f);
            Sfx.Play2D(IsBossFloor(Floor) ? Sfx.LevelUp : Sfx.Coin, 1f);
            // Saved after every clear, so rewards are kept even if the run ends by defeat.
            gm.Save();
        }

        /// <summary>Sale de la torre y deja al jugador junto al portal. voluntary = salió por su cuenta.</summary>
        public void Exit(GameManager gm, bool voluntary)
        {
            // Active is cleared first, so repeated calls and the Update path cannot run this
            // twice.
            if (!Active) return;
            Active = false;
            foreach (BeastController e in enemies) if (e != null) Destroy(e.gameObject);
            enemies.Clear();
            if (gm.Deployed != null && portal != null)
            {
                // The player is dropped 8 units east and 6 north of the portal, 1 above the
                // ground.
                Vector3 next = portal.position + new Vector3(8f, 0f, 6f);
                next.y = gm.GroundHeight(next) + 1f;
                gm.Deployed.TeleportTo(next, gm.Deployed.transform.rotation);
                gm.PlaceCompanionNearPlayer();
            }
            // Destroying root also removes both pads and the strips.
            if (root != null) { Destroy(root.gameObject); root = null; }

            // A trial resolves here. A win finishes the awakening; a loss gives fell if the beast
            // is missing or dead, then trialWhy if set, otherwise left the trial. The run summary
            // is skipped.
            if (trial)
            {
                trial = false;
                if (trialWon) gm.FinishAwakening(trialBeast, trialRoute, trialReroute);
                else gm.FailAwakening(trialBeast, gm.Deployed == null || !gm.Deployed.IsAlive
                    ? L.T("cayó") : (!string.IsNullOrEmpty(trialWhy) ? trialWhy : L.T("salió de la prueba")));
                trialBeast = null;
                return;
            }
            // An uncleared floor is not counted, so the last completed floor is reported.
            int floor = Cleared ? Floor : Floor - 1;
            gm.Say((voluntary ? L.T("Salí de la torre") : L.T("Me sacaron de la torre"))
                   + L.T(" en el piso ") + floor + L.T(". Ganado en total: ")
                   + runCredits + L.T(" créditos, ") + runScrap + L.T(" chatarra, ") + runFrags
                   + L.T(" fragmentos. Récord: piso ") + gm.Profile.towerBest + ".", 9f, voluntary);
            gm.Save();
        }

        /// <summary>Quien cae o se sale de la sala vuelve al centro.</summary>
        void KeepInside(BeastController b)
        {
            // Beasts more than 12 below the floor or past ±34 on x or z are teleported 2 above the
            // room center, keeping their rotation.
            if (b == null) return;
            Vector3 r = b.transform.position - origin;
            if (r.y < -12f || Mathf.Abs(r.x) > 34f || Mathf.Abs(r.z) > 34f)
                b.TeleportTo(origin + new Vector3(0f, 2f, 0f), b.transform.rotation);
        }

        // ---------- Prueba del Despertar ----------

        /// <summary>La torre está en plena prueba del Despertar.</summary>
        public bool InTrial => Active && trial;

        /// <summary>La torre de la partida está en plena prueba del Despertar.</summary>
        public static bool SoloTrial
        {
            get
            {
                GameManager gm = GameManager.Instance;
                return gm != null && gm.Tower != null && gm.Tower.InTrial;
            }
        }

        /// <summary>La bestia desplegada es la que tiene pendiente la prueba.</summary>
        public static bool TrialReady(GameManager gm)
        {
            // True only when a pending uid is set and matches the deployed beast's data.
            return gm != null && gm.Profile != null && gm.Deployed != null
                   && gm.Deployed.data != null && !string.IsNullOrEmpty(gm.Profile.awakenUid)
                   && gm.Deployed.data.uid == gm.Profile.awakenUid;
        }

        void StartTrial(GameManager gm)
        {
            PlayerProfile p = gm.Profile;
            BeastData d = gm.Deployed.data;
            // The route is clamped to 0..2. An already evolved beast is checked for a reroute,
            // otherwise for evolution. On failure the pending uid is cleared, so the trial stops
            // being offered, and the reason is shown.
            int route = Mathf.Clamp(p.awakenRoute, 0, 2);
            bool re = d.evolved;
            if (re ? !EvoRoutes.CanReroute(d, p, route, out string why) : !Progression.CanEvolve(d, p, out why))
            {
                p.awakenUid = "";
                gm.Toast(why, 5f);
                return;
            }
            // The cost is deducted before the fight unless this is a free reroute, so it is spent
            // even if the trial is lost.
            if (!re || !EvoRoutes.RerouteFree(d))
            {
                Progression.AwakenAttemptCost(p, re, out int ca, out int fa);
                p.credits -= ca;
                p.fragments -= fa;
            }
            gm.PrepareForArena();
            Build(gm);
            Active = true;
            trial = true;
            trialWon = false;
            trialWhy = "";
            trialBeast = d;
            trialRoute = route;
            trialReroute = re;
            trialT = 0f;
            trialWave = 0;
            // Floor and Cleared are set for the shared room code. Tint uses 51, 1 or 21 to pick
            // decade colors 5, 0 or 2 for routes 1, 2 and 0.
            Floor = 1;
            Cleared = false;
            Tint(route == 1 ? 51 : (route == 2 ? 1 : 21));
            gm.Deployed.TeleportTo(origin + new Vector3(0f, 1.5f, -21f), Quaternion.identity);
            // The beast starts the trial at full hp.
            gm.Deployed.hp = gm.Deployed.stats.maxHp;
            // Route 2 opens with its first wave, which sets trialWave to 1. The other routes face
            // one Eco 10 units ahead, with 60% (route 1) or 75% (route 0) hp and 70% firepower.
            if (route == 2) SpawnEcoWave(gm);
            else SpawnEco(gm, origin + new Vector3(0f, 2f, 10f), route == 1 ? 0.6f : 0.75f, 0.7f);
            string extra = route == 2 ? L.T("aguanta ") + Mathf.RoundToInt(TitanTime) + L.T(" s de oleadas de Ecos")
                         : (route == 1 ? L.T("gánale antes de ") + Mathf.RoundToInt(FuriaTime) + " s"
                                       : L.T("derrota a tu Eco"));
            gm.Say(L.T("Prueba del ") + (re ? L.T("cambio de ruta") : L.T("Despertar")) + " (" + EvoRoutes.Names[route] + "): " + extra + ". " + d.DisplayName + L.T(" va sola."), 9f, true);
            Sfx.Play2D(Sfx.Special, 1f);
            gm.Save();
        }

        BeastController SpawnEco(GameManager gm, Vector3 pos, float hpK, float fireK)
        {
            // The JSON round trip makes a separate BeastData, so later edits do not change the
            // player's beast.
            BeastData copy = JsonUtility.FromJson<BeastData>(JsonUtility.ToJson(trialBeast));
            // The random uid carries an eco_ prefix, so it is distinct from the player's uid. The
            // copy is shown already evolved into the trial route, at full health and sync.
            copy.uid = "eco_" + Random.Range(1, int.MaxValue);
            copy.nickname = L.T("Eco de ") + trialBeast.DisplayName;
            copy.evolved = true;
            copy.evoRoute = trialRoute;
            copy.hpFraction = 1f;
            copy.sync = 100f;
            // Spawned on the wild team facing −z, toward the player's start.
            BeastController e = BeastController.Spawn(copy, Team.Wild, pos, Quaternion.Euler(0f, 180f, 0f));
            e.guardianIndex = -2;
            e.noTame = true;
            e.gameObject.AddComponent<WildBeastAI>().Init(pos, arena: true);
            gm.Spawner.AdoptExtra(e);
            // Stats are scaled after spawning and hp is refilled, then the Eco joins the enemy
            // list.
            e.stats.maxHp *= hpK;
            e.stats.firepower *= fireK;
            e.hp = e.stats.maxHp;
            enemies.Add(e);
            return e;
        }

        void SpawnEcoWave(GameManager gm)
        {
            trialWave++;
            // Two Ecos spawn at x ±12, with z at 12 − 2·wave: 10, 8 and 6 for waves 1 to 3. Each
            // has 30% hp and 45% firepower.
            int n = 2;
            for (int i = 0; i < n; i++)
            {
                float side = i == 0 ? -12f : 12f;
                SpawnEco(gm, origin + new Vector3(side, 2f, 12f - trialWave * 2f), 0.3f, 0.45f);
            }
            gm.Toast(L.T("Oleada ") + trialWave + L.T(" de 3"), 3f);
        }

        void TickTrial(GameManager gm)
        {
            // Cleared is forced false on every tick, so the pads and pad prompts never act during
            // a trial.
            trialT += Time.deltaTime;
            Cleared = false;
            switch (trialRoute)
            {
                // Route 1: the kill check runs before the timeout, so clearing on the final frame
                // still counts as a win.
                case 1:
                    if (enemies.Count == 0) { trialWon = true; Exit(gm, true); return; }
                    if (trialT >= FuriaTime) { trialWhy = L.T("se acabó el tiempo"); Exit(gm, false); return; }
                    break;
                case 2:
                    // Route 2: trialWave is 1 after start, so wave 2 comes at 30 s and wave 3 at
                    // 60 s. Surviving to 90 s wins whether or not the Ecos are dead.
                    if (trialWave < 3 && trialT >= trialWave * TitanWaveEvery) SpawnEcoWave(gm);
                    if (trialT >= TitanTime) { trialWon = true; Exit(gm, true); return; }
                    break;
                // Route 0 has no time limit; it wins once every Eco is dead.
                default:
                    if (enemies.Count == 0) { trialWon = true; Exit(gm, true); return; }
                    break;
            }
        }

        /// <summary>
        /// Outside the room there is no banner. The trial countdown rounds up, so 64.8 s left shows
        /// 65.
        /// </summary>
        public string Banner()
        {
            if (!Active) return null;
            if (trial)
            {
                string left = trialRoute == 1 ? L.T("tiempo: ") + Mathf.CeilToInt(Mathf.Max(0f, FuriaTime - trialT)) + " s"
                            : (trialRoute == 2 ? L.T("aguanta: ") + Mathf.CeilToInt(Mathf.Max(0f, TitanTime - trialT)) + L.T(" s · oleada ") + trialWave + "/3"
                                               : L.T("Ecos: ") + enemies.Count);
                return UIKit.Col(L.T("DESPERTAR Ω"), EvoRoutes.Glow[Mathf.Clamp(trialRoute, 0, 2)]) + "  <b>" + EvoRoutes.Names[Mathf.Clamp(trialRoute, 0, 2)] + "</b>   "
                       + UIKit.Col(left, Color.gray);
            }
            string right = Cleared ? L.T("superado · verde = subir, morado = salir") : (L.T("enemigos: ") + enemies.Count);
            // The label uses the same decade color as Tint, so it matches the strips.
            return UIKit.Col(L.T("TORRE"), Decade[((Floor - 1) / 10) % Decade.Length])
                   + L.T("  <b>Piso ") + Floor + (IsBossFloor(Floor) ? L.T(" (jefe)") : "") + "</b>   "
                   + UIKit.Col(right, Color.gray);
        }

        /// <summary>
        /// Seven names: bosses cycle through all of them, minions use the first four, and normal
        /// waves unlock more names as floors rise.
        /// </summary>
        static readonly string[] Pool =
            { "colmillo", "garra", "navaja", "coloso", "aguijon", "igneo", "escarcha" };

        /// <summary>
        /// Six colors, cycled every ten floors by Tint and Banner.
        /// </summary>
        static readonly Color[] Decade =
        {
            new Color(0.35f, 0.75f, 1f), new Color(0.5f, 1f, 0.5f), new Color(1f, 0.8f, 0.3f),
            new Color(1f, 0.45f, 0.2f), new Color(0.9f, 0.3f, 1f), new Color(1f, 0.2f, 0.3f)
        };

        /// <summary>
        /// The enemy list is filled by the spawners, pruned in Update, and emptied in Exit. tinted
        /// is refilled on every Build.
        /// </summary>
        readonly List<BeastController> enemies = new List<BeastController>();
        readonly List<Renderer> tinted = new List<Renderer>();
        /// <summary>
        /// Set when trial route 1 times out and reset in StartTrial; Exit uses it as the failure
        /// reason.
        /// </summary>
        string trialWhy = "";
    }
}
