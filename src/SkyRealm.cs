/*
 * Runs a floating-island zone that the piloted beast enters through a portal near town and leaves
 * through an exit portal on the central island. Update builds the town portal lazily, resyncs the
 * guardian cooldown and tracks whether the player is near the portal. While the zone is active,
 * Update prunes dead enemies and teleports any beast that falls below the island floor back to the
 * hub. Enter builds the archipelago on first use, reactivates it, moves the player there and
 * spawns enemies, plus a guardian when its cooldown has run out. Exit destroys the spawned
 * enemies, hides the zone and returns the player beside the town portal. The guardian's death
 * restarts its cooldown both locally and in the profile, grants rewards and saves.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>Archipiélago Celeste: dimensión de islas flotantes (~Nv22+) desbloqueada tras el Acto 2 de historia. Vacíos por los que caer, 7 islas unidas por puentes, criaturas Nv22+, vetas celestes y un guardián celeste con cooldown real que deja una arma grande forjada.</summary>
    public class SkyRealm : MonoBehaviour
    {
        /// <summary>
        /// Unlocked compares this against PlayerProfile.storyStep, so a profile at step 21 or
        /// higher can enter.
        /// </summary>
        public const int UnlockStep = 21;   // tras el último objetivo del Acto 2
        public const int Islands = 7;

        /// <summary>
        /// portal is the town-side marker built by Update; root parents the whole archipelago and
        /// is switched on and off by Enter and Exit; exitPortal is a child of root on the central
        /// island.
        /// </summary>
        Transform portal, root, exitPortal;
        /// <summary>
        /// Set by Build so the archipelago is created once; later entries only reactivate root.
        /// </summary>
        bool built;
        public bool Active { get; private set; }
        /// <summary>
        /// Set by Build; Rescue treats anything 40 units below it as fallen.
        /// </summary>
        public float FloorY { get; private set; }
        public Vector3 Hub { get; private set; }
        /// <summary>
        /// Recomputed every frame in Update and read by Prompt.
        /// </summary>
        public bool NearPortal { get; private set; }

        public static bool Unlocked(PlayerProfile p) { return p.storyStep >= UnlockStep; }

        void Update()
        {
            var gm = GameManager.Instance;
            // The portal is built before the title check, so it already exists when the title
            // screen closes.
            if (gm == null || gm.World == null || gm.Profile == null) return;
            if (portal == null) BuildPortal(gm);
            if (gm.InTitle) return;
            // Cheap on most frames: SyncCooldown returns at once unless Cooldowns.Epoch has
            // changed.
            SyncCooldown(gm);
            if (portal != null) portal.Rotate(0f, 25f * Time.deltaTime, 0f);

            NearPortal = false;
            // Proximity ignores height; with a beast radius of 2 the flag turns on within 8
            // horizontal units of the portal.
            if (!Active && gm.Piloting && gm.Deployed != null)
            {
                var d = gm.Deployed.transform.position - portal.position; d.y = 0f;
                NearPortal = d.magnitude < gm.Deployed.Radius + 6f;
            }
            if (!Active) return;
            // Losing the deployed beast counts as an involuntary exit, which triggers the repair
            // message.
            if (gm.Deployed == null) { Exit(gm, false); return; }
            // Destroyed or dead enemies are dropped so the Banner count and the rescue loop below
            // skip them.
            enemies.RemoveAll(e => e == null || !e.IsAlive);
            // Only the player takes the fall penalty; companions and enemies are just moved back.
            Rescue(gm, gm.Deployed, true);
            foreach (var c in gm.Companions) if (c != null) Rescue(gm, c, false);
            foreach (var e in enemies) Rescue(gm, e, false);
            if (exitPortal != null) exitPortal.Rotate(0f, 25f * Time.deltaTime, 0f);
        }

        public string Prompt(GameManager gm)
        {
            // Inside the zone only the exit portal is prompted, using a 5-unit margin; NearExit
            // repeats the same test so the text and the interaction agree.
            if (Active && gm.Deployed != null && exitPortal != null)
            {
                var d = gm.Deployed.transform.position - exitPortal.position; d.y = 0f;
                if (d.magnitude < gm.Deployed.Radius + 5f) return L.T("[E] Volver al pueblo");
                return null;
            }
            if (!NearPortal) return null;
            // A locked portal still shows a hint that names the unlock condition.
            return Unlocked(gm.Profile) ? L.T("[E] Viajar al Archipiélago Celeste (Nv 22+)") : L.T("Portal celeste: se abre al terminar el Acto 2 de la historia");
        }

        public bool NearExit(GameManager gm)
        {
            if (!Active || gm.Deployed == null || exitPortal == null) return false;
            var d = gm.Deployed.transform.position - exitPortal.position; d.y = 0f;
            return d.magnitude < gm.Deployed.Radius + 5f;
        }

        void BuildPortal(GameManager gm)
        {
            // Offset 16 on x and 30 on z from the town center, then snapped to the ground height.
            var pos = gm.World.townCenter + new Vector3(16f, 0f, 30f);
            pos.y = gm.GroundHeight(pos);
            portal = new GameObject("PortalCeleste").transform; portal.position = pos;
            var glow = Mats.Glow(new Color(0.5f, 0.85f, 1f), 3.0f);
            var baseMat = Mats.Solid(new Color(0.85f, 0.88f, 0.92f), 0.10f, 0.5f);
            // With the portal model ready, the primitive pad and pillars are still created but
            // hidden.
            bool hasPortalModel = MeshyWorld.Ready("d_portal");
            if (hasPortalModel)
            {
                var modelRoot = new GameObject("PortalCelesteBase").transform; modelRoot.position = pos;
                MeshyWorld.Put(modelRoot, "d_portal", MeshyWorld.Fit.Footprint, new Bounds(new Vector3(0f, 1.1f, 0f), new Vector3(8.6f, 2.2f, 8.6f)), 0f, 1f, new Color(1.25f, 1.35f, 1.5f));
            }
            var basePad = Shapes.Make(PrimitiveType.Cylinder, portal, new Vector3(0, 0.15f, 0), new Vector3(8, 0.3f, 8), baseMat);
            if (hasPortalModel) MeshyWorld.Hide(basePad);
            // Six pillars at 60° steps on a radius of 3.2; i = 1 gives about (2.77, 2, 1.6).
            for (int i = 0; i < 6; i++)
            {
                float a = i * 60f * Mathf.Deg2Rad;
                var p = Shapes.Make(PrimitiveType.Cube, portal, new Vector3(Mathf.Sin(a) * 3.2f, 2f, Mathf.Cos(a) * 3.2f), new Vector3(0.35f, 4f, 0.35f), glow);
                if (hasPortalModel) MeshyWorld.Hide(p);
            }
            var orb = Shapes.Make(PrimitiveType.Sphere, portal, new Vector3(0, 3f, 0), Vector3.one * 1.8f, glow);
            var ringHolder = new GameObject("PortalCelesteAro").transform; ringHolder.position = pos;
            // dir points from the portal to town; the ring is turned by atan2(-dir.x, -dir.z), and
            // the orb is hidden only when the ring was created, otherwise the empty holder is
            // destroyed.
            var dir = gm.World.townCenter - pos;
            if (MeshyWorld.PortalRing(ringHolder, new Vector3(0f, hasPortalModel ? 1.6f : 0.3f, 0f), 5f, new Color(0.55f, 0.85f, 1f), Mathf.Atan2(-dir.x, -dir.z) * Mathf.Rad2Deg, false) != null)
                MeshyWorld.Hide(orb);
            else Destroy(ringHolder.gameObject);
        }

        // ---------- construcción del archipiélago ----------
        readonly List<Vector3> islandCenters = new List<Vector3>();

        void Build(GameManager gm)
        {
            built = true;
            // The zone sits 1100 units above the town center and far out at (-2600, -2600) on x
            // and z.
            FloorY = gm.World.townCenter.y + 1100f;
            Hub = new Vector3(-2600f, FloorY, -2600f);
            root = new GameObject("ArchipielagoCeleste").transform; root.position = Hub;
            var rock = Mats.Solid(new Color(0.55f, 0.58f, 0.66f), 0.05f, 0.30f);
            var grass = Mats.Solid(new Color(0.55f, 0.75f, 0.85f), 0.05f, 0.30f);
            var stone = Mats.Solid(new Color(0.85f, 0.85f, 0.9f), 0.3f, 0.6f);
            var glow = Mats.Glow(new Color(0.5f, 0.85f, 1f), 2.5f);
            // A fixed seed makes island heights repeat on every build; the same generator is
            // handed to BuildOre, so vein rolls depend on call order.
            var rng = new System.Random(777);
            islandCenters.Clear();
            islandCenters.Add(Vector3.zero); // isla central (donde está el portal)
            for (int i = 0; i < 6; i++)
            {
                float a = i * Mathf.PI * 2f / 6f;
                // Outer islands sit on a 130-unit circle, each raised or lowered by a value in
                // [-8, 8).
                islandCenters.Add(new Vector3(Mathf.Sin(a) * 130f, (float)(rng.NextDouble() * 16 - 8), Mathf.Cos(a) * 130f));
            }
            for (int i = 0; i < islandCenters.Count; i++)
            {
                var c = islandCenters[i];
                // The central island is 56 wide and outer ones 64; the grass slab is centered 3
                // below c with height 6, so its top is at c.y.
                float r = i == 0 ? 56f : 64f;
                var col = Shapes.Make(PrimitiveType.Cube, root, c + new Vector3(0, -3f, 0), new Vector3(r, 6f, r), grass, null, true, "Isla");
                var rk = Shapes.Make(PrimitiveType.Cube, root, c + new Vector3(0, -12f, 0), new Vector3(r * 0.7f, 14f, r * 0.7f), rock);
                var rk2 = Shapes.Make(PrimitiveType.Cube, root, c + new Vector3(0, -24f, 0), new Vector3(r * 0.35f, 14f, r * 0.35f), rock);
                // e.g. r = 64 gives a model footprint of 72.96.
                float mod = r * 1.14f;            // erosión celeste 3D (la malla cubre la falda y se funde con la corteza)
                // When the island model is placed, the box collider is disabled and a hidden
                // convex cylinder at 97% of that footprint takes over collision.
                if (MeshyWorld.Put(root, "e_isla", MeshyWorld.Fit.Stretch, new Bounds(c + new Vector3(0f, -15.47f, 0f), new Vector3(mod, 34f, mod)), i * 90f) != null)
                {
                    MeshyWorld.Hide(col); MeshyWorld.Hide(rk); MeshyWorld.Hide(rk2);
                    var bx = col.GetComponent<BoxCollider>(); if (bx != null) bx.enabled = false;
                    var top = Shapes.Make(PrimitiveType.Cylinder, root, c + new Vector3(0, -3f, 0), new Vector3(mod * 0.97f, 3f, mod * 0.97f), grass, null, false, "IslaChoque");
                    MeshyWorld.Hide(top); // el tope queda solo para colisionar con el terreno 3D
                    var mc2 = top.AddComponent<MeshCollider>(); mc2.sharedMesh = top.GetComponent<MeshFilter>().sharedMesh; mc2.convex = true;
                }
                // pilares de cristal por isla (4, alternados, con luz celeste)
                for (int p = 0; p < 4; p++)
                {
                    // Four pillars at 45°, 135°, 225° and 315° on a circle of 0.4 r, each turned a
                    // further p·30°.
                    float a = (45f + p * 90f) * Mathf.Deg2Rad;
                    var posP = c + new Vector3(Mathf.Sin(a) * r * 0.4f, 2f, Mathf.Cos(a) * r * 0.4f);
                    var pil = Shapes.Make(PrimitiveType.Cube, root, posP, new Vector3(2, 4, 2), rock, Quaternion.Euler(0, p * 30f, 0), true);
                    bool mPil = MeshyWorld.Put(pil.transform, "e_pilar_isla", MeshyWorld.Fit.Stretch, new Bounds(Vector3.zero, new Vector3(1.15f, 1f, 1.15f)), 0f) != null;
                    if (mPil) MeshyWorld.Hide(pil);
                    var cr = Shapes.Make(PrimitiveType.Sphere, root, posP + Vector3.up * (mPil ? 2.15f : 2.6f), Vector3.one * 0.8f, glow);
                    // The glowing sphere is hidden only when both the pillar model and the pulsing
                    // crystal were placed.
                    if (mPil && MeshyWorld.PutPulse(root, "e_cristal_veta", MeshyWorld.Fit.Height, new Bounds(posP + Vector3.up * 2.45f, new Vector3(1f, 1.2f, 1f)), new Color(0.6f, 0.88f, 1f), 1.4f, p * 40f + i * 17f) != null)
                        MeshyWorld.Hide(cr);
                }
                // puentes entre islas: planchas de roca saliendo de la isla central
                if (i > 0)
                {
                    var from = Vector3.zero;
                    var to = c;
                    var mid = (from + to) * 0.5f;
                    // Length is the horizontal distance minus 50; an outer island 130 away gives
                    // 80, and the slab is 92 long, centered at the midpoint.
                    var span = (to - from); float len = new Vector2(span.x, span.z).magnitude - 50f;
                    // The look direction keeps the vertical component, so bridges tilt to meet
                    // islands at other heights.
                    var rot = Quaternion.LookRotation(new Vector3(span.x, span.y, span.z).normalized);
                    var bridge = Shapes.Make(PrimitiveType.Cube, root, mid + new Vector3(0, -0.5f, 0), new Vector3(10f, 1f, len + 12f), stone, rot, true, "Puente");
                    if (MeshyWorld.Ready("e_puente"))
                    {
                        // El cubo de roca queda como colisión invisible y el puente real (modelo) se coloca en trozos.
                        MeshyWorld.Hide(bridge);
                        var bRoot = Shapes.Pivot("Puente3D", root, mid + new Vector3(0, -0.5f, 0), rot);
                        float useLen = len + 12f;
                        // Pieces = round(useLen / 30), at least one; 92 gives 3 pieces of about
                        // 30.67, laid from -46 to +46 along local z.
                        int trozos = Mathf.Max(1, Mathf.RoundToInt(useLen / 30f));
                        for (int t = 0; t < trozos; t++)
                            MeshyWorld.Put(bRoot, "e_puente", MeshyWorld.Fit.Stretch, new Bounds(new Vector3(0f, -1.04f, -useLen * 0.5f + useLen * (t + 0.5f) / trozos), new Vector3(11.6f, 7f, useLen / trozos)), 90f);
                    }
                    // dos vetas en cada isla exterior
                    for (int e = 0; e < 2; e++)
                    {
                        // Unlike the other positions here, this one adds root.position, so it is a
                        // world position; the two veins sit 14 units left and right and 10 forward
                        // of the island center.
                        var opos = root.position + c + new Vector3((e == 0 ? -1f : 1f) * 14f, 0f, 10f);
                        // (i + e) % 3 cycles through three material kinds across the outer
                        // islands.
                        WorldGenerator.BuildOre(root, opos, (i + e) % 3, rng, "veta_cielo" + i + "_" + e);
                    }
                }
            }
            // Local to root, 18 units behind the hub on the central island.
            exitPortal = new GameObject("PortalSalida").transform; exitPortal.SetParent(root, false); exitPortal.localPosition = new Vector3(0, 0, -18f);
            var exPad = Shapes.Make(PrimitiveType.Cylinder, exitPortal, new Vector3(0, 0.1f, 0), new Vector3(7, 0.2f, 7), glow);
            MeshyWorld.Pad(exPad, "e_plataforma_salida", 0.9f);
            var exOrb = Shapes.Make(PrimitiveType.Sphere, exitPortal, new Vector3(0, 2.5f, 0), Vector3.one * 1.6f, glow);
            if (MeshyWorld.PortalRing(exitPortal, new Vector3(0f, 0.2f, 0f), 4.2f, new Color(0.55f, 0.85f, 1f), 180f, false) != null) MeshyWorld.Hide(exOrb);
            // luz celeste general
            var l = new GameObject("LuzCeleste").AddComponent<Light>(); l.type = LightType.Point; l.transform.SetParent(root, false); l.transform.localPosition = new Vector3(0, 60f, 0);
            l.range = 400f; l.intensity = 1.6f; l.color = new Color(0.8f, 0.9f, 1f);
        }

        public void Enter()
        {
            var gm = GameManager.Instance;
            // Entry requires an unlocked profile, a deployed beast being piloted, and the zone not
            // already active.
            if (gm == null || Active || !Unlocked(gm.Profile) || gm.Deployed == null || !gm.Piloting) return;
            if (!built) Build(gm);
            root.gameObject.SetActive(true);
            Active = true;
            gm.PrepareForArena();
            // The player lands 2 above and 6 ahead of the hub, 24 units from the exit portal.
            gm.Deployed.TeleportTo(Hub + new Vector3(0, 2.0f, 6f), Quaternion.identity);
            gm.PlaceCompanionNearPlayer();
            SpawnEnemies(gm);
            gm.Say(L.T("El Archipiélago Celeste... islas flotando sobre las nubes. Bestias Nv 22+ y vetas de los tres materiales. Cuidado con caer al vacío."), 9f, true);
            Sfx.Play2D(Sfx.Special, 1f);
        }

        readonly List<BeastController> enemies = new List<BeastController>();
        const string CdKey = "guardian";
        public const float BossCooldown = 20f * 60f;   // 20 min entre guardianes celestes
        float bossReady;
        /// <summary>
        /// -1 forces the first SyncCooldown call to read the stored cooldown.
        /// </summary>
        int cdEpoch = -1;
        void SyncCooldown(GameManager gm)
        {
            // Converts the profile's remaining seconds into an absolute Time.time deadline.
            if (cdEpoch == Cooldowns.Epoch) return;
            cdEpoch = Cooldowns.Epoch;
            bossReady = Time.time + Cooldowns.Remaining(gm.Profile, CdKey);
        }
        BeastController boss;

        void SpawnEnemies(GameManager gm)
        {
            foreach (var e in enemies) if (e != null) Destroy(e.gameObject);
            enemies.Clear();
            var active = gm.Profile.ActiveBeast;
            // Level is at least 22 and at most 30; ThreatLevel counts only with an active beast,
            // so threat 26 gives 26 and threat 18 gives 22.
            int baseLevel = Mathf.Clamp(Mathf.Max(22, active != null ? GameManager.Instance.ThreatLevel : 22), 1, 30);
            for (int i = 1; i < islandCenters.Count; i++)
            {
                var c = Hub + islandCenters[i];
                int n = 3;
                for (int k = 0; k < n; k++)
                {
                    float a = k * Mathf.PI * 2f / n;
                    var spawnPos = c + new Vector3(Mathf.Sin(a) * 14f, 2f, Mathf.Cos(a) * 14f);
                    // Integer Random.Range excludes its upper bound, so the offset is -1 to 2;
                    // base 22 gives levels 21–24.
                    int lv = Mathf.Clamp(baseLevel + Random.Range(-1, 3), 1, 30);
                    // 40% chance of a flying species when the catalog has one, otherwise a species
                    // picked for the level.
                    string sp = Random.value < 0.4f && Catalog.Flyer() != null ? Catalog.Flyer().id : WildSpawner.SpeciesForLevel(lv);
                    var e = gm.Spawner.SpawnExtra(spawnPos, lv, sp, Random.value < 0.12f);
                    // Each enemy's home is its island's world-space center.
                    var aiE = e.GetComponent<WildBeastAI>(); if (aiE != null) { aiE.SetHome(c); aiE.nativeOfInstance = true; }
                    enemies.Add(e);
                }
            }
            SyncCooldown(gm);
            // Without an expired cooldown the zone holds only the 18 regular enemies, three on
            // each of the six outer islands.
            if (Time.time >= bossReady)
            {
                // Count / 2 = 3 picks the outer island at 120°, about (112.6, y, -65) from the
                // hub.
                var bc = Hub + islandCenters[islandCenters.Count / 2];
                var sp = Catalog.Flyer();
                // Guardian level is base + 4, capped at 30.
                boss = gm.Spawner.SpawnExtra(bc + new Vector3(0f, 3f, 0f), Mathf.Min(30, baseLevel + 4), sp != null ? sp.id : "coloso", true, Random.Range(1, 4));
                boss.gameObject.name = "GuardianCeleste";
                var aiB = boss.GetComponent<WildBeastAI>(); if (aiB != null) aiB.nativeOfInstance = true;
                boss.Died += OnBossDied;
                enemies.Add(boss);
            }
        }

        void OnBossDied(BeastController b, object src)
        {
            var gm = GameManager.Instance; if (gm == null) return;
            // The cooldown is stored both locally and in the profile so a save reload or a new
            // cooldown epoch keeps the 20 minutes.
            bossReady = Time.time + BossCooldown;
            Cooldowns.Set(gm.Profile, CdKey, BossCooldown);
            var w = Forge.Drop(b.data.level, 0.08f, 0f, 75f, 23f, 2f);   // carta muy específica: arma celeste grande
            // When no weapon drops, the loot text comes from the consolation reward instead.
            string loot = w != null ? w.name + " (" + Forge.RarityName(w.Rarity) + ")" : Forge.Consuelo(gm, b.data.level, 2f);
            if (w != null) gm.Profile.forged.Add(w);
            Forge.MaybeCore(gm, 0.3f);
            gm.Profile.skyBosses++;
            // Grants 3 of each of the three biome materials.
            for (int i = 0; i < 3; i++) gm.AddBiomeMat(i, 3, L.T("guardián celeste"));
            gm.Say(L.T("¡Cayó el Guardián Celeste! Dejó ") + loot + ".", 8f, true);
            League.AddPoints(gm, 250, L.T("guardián celeste"));
            if (Random.value < 0.5f) Relics.Grant(gm);
            // Saved after every reward has been applied.
            gm.Save();
        }

        public void Exit(GameManager gm, bool voluntary)
        {
            // Exit does nothing when the zone is not active.
            if (!Active) return;
            Active = false;
            foreach (var e in enemies) if (e != null) Destroy(e.gameObject);
            enemies.Clear();
            if (root != null) root.gameObject.SetActive(false);
            if (gm.Deployed != null)
            {
                // The beast reappears 1 up and 8 along z from the town portal, keeping its
                // rotation.
                var dest = portal.position + new Vector3(0f, 1f, 8f);
                gm.Deployed.TeleportTo(dest, gm.Deployed.transform.rotation);
                gm.PlaceCompanionNearPlayer();
            }
            if (!voluntary) gm.Say(L.T("Volví al pueblo desde el Archipiélago... necesito reparar a mi bestia."), 6f, false);
            gm.Save();
        }

        // -------- caídas al vacío --------
        void Rescue(GameManager gm, BeastController b, bool player)
        {
            if (b == null) return;
            // Anything above FloorY - 40 is left alone; the outer islands sit at most 8 below the
            // hub.
            if (b.transform.position.y > FloorY - 40f) return;
            if (player)
            {
                // The 15% max-HP hit comes first; if it kills the beast, the IsAlive check below
                // skips the teleport.
                b.TakeDamage(b.stats.maxHp * 0.15f, b.transform.position, null);
                gm.Toast(L.T("¡Caíste al vacío! Volviste a la isla central (−15% de vida)."), 4f);
            }
            if (b != null && b.IsAlive)
                b.TeleportTo(Hub + new Vector3(0f, 3f, 0f), b.transform.rotation);
        }

        public string Banner()
        {
            if (!Active) return null;
            // The enemy count includes the guardian while it is alive.
            return UIKit.Col(L.T("ARCHIPIÉLAGO CELESTE"), new Color(0.5f, 0.85f, 1f)) + "   " + UIKit.Col(L.T("enemigos: ") + enemies.Count + (boss != null && boss.IsAlive ? L.T(" · Guardián Celeste activo") : "") + L.T(" · portal de salida en la isla central"), Color.gray);
        }
    }
}
