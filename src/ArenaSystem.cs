/*
 * Runs a wave-survival arena on a platform built once, 380 units above the town centre, and pays
 * the rewards into the player's profile. Enter resets the counters and moves the deployed beast
 * onto the platform. Each frame, Update pulls stray beasts back onto the platform and steps a
 * loop: a countdown between waves, then StartWave, then WaveCleared once every enemy is gone. The
 * wave number, the waveRunning flag, the reward counters and the enemy list are shared by all of
 * these steps. The run ends in one of three ways: End pays out and returns the beast to the pad,
 * BankEarnings pays out mid-run without closing, and Abort discards everything.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>La Arena: duelo entre oleadas (plataforma con 4 modificadores
    /// que rotan cada semana) con recompensas en Créditos, Chatarra y fragmentos de Forja.</summary>
    public class ArenaSystem : MonoBehaviour
    {
        /// <summary>
        /// Indexed by the weekly modifier value 0–3, so the order here must match ModifierHints and
        /// the checks on mod in StartWave and Spawn.
        /// </summary>
        public static readonly string[] ModifierNames = new[]
            {L.T("Solo Blindadas"), L.T("Solo Ágiles"), L.T("Solo Pesadas"), L.T("Élite en cada oleada")};

        public static readonly string[] ModifierHints = new[]
        {
            L.T("Lleva daño Perforante (riel)."), L.T("Lleva daño de Energía (pulso o láser)."),
            L.T("Lleva daño Explosivo (misiles)."), L.T("Cada oleada incluye una bestia de élite."),
        };

        public bool Active { get; private set; }
        /// <summary>
        /// True only during the countdown of an active run; Update ticks the countdown only in this
        /// state.
        /// </summary>
        public bool BetweenWaves => Active && !waveRunning;
        public int Wave => wave;
        public int CreditsEarned => credits;
        public int ScrapEarned => scrap;
        public int FragmentsEarned => frags;
        public float Countdown => countdown;
        /// <summary>
        /// The list is pruned of dead or destroyed beasts only in Update, so between frames this
        /// can briefly count a beast that has just died.
        /// </summary>
        public int EnemiesLeft => enemies.Count;
        public float FloorTop { get; private set; }
        public Vector3 Center { get; private set; }

        /// <summary>
        /// Integer division by 7 groups the days of the year into blocks of seven, and adding the
        /// year shifts the cycle from one year to the next. The result modulo 4 is always an index
        /// from 0 to 3 into ModifierNames.
        /// </summary>
        public static int WeeklyModifier => (GameClock.Now.DayOfYear / 7 + GameClock.Now.Year) % 4;

        private Transform root;
        private int wave;
        private int credits, scrap, frags;
        private readonly List<BeastController> enemies = new List<BeastController>();
        private readonly List<string> items = new List<string>();
        private int mod;
        private bool waveRunning;
        private float countdown;

        private void Build(GameManager gm)
        {
            // The geometry is created only on the first Enter; later runs reuse the same root,
            // FloorTop and Center.
            if (root != null) return;
            Vector3 t = gm.World.townCenter;
            FloorTop = t.y + 380f;
            Center = new Vector3(t.x, FloorTop, t.z);
            root = new GameObject("Arena").transform;
            root.position = Center;

            Material stone = Mats.Solid(new Color(0.25f, 0.27f, 0.3f), 0.5f, 0.4f);
            Material stone2 = Mats.Solid(new Color(0.35f, 0.33f, 0.36f), 0.4f, 0.3f);
            Material lum = Mats.Glow(new Color(1f, 0.55f, 0.15f), 2.5f);
            Material cyan = Mats.Glow(new Color(0.3f, 0.85f, 1f), 2.5f);

            // Suelo de losas con retícula.
            GameObject floor = Shapes.Make(PrimitiveType.Cube, root, new Vector3(0f, -1f, 0),
                new Vector3(170f, 2f, 170f), stone, null, true, "Suelo");
            // The stone cube stays as the floor; this call applies the floor's look to it.
            MeshyWorld.Floor(floor, "arena", new Color(0.8f, 0.76f, 0.7f), 17f, 0.2f);
            // Anillos pintados sobre el suelo; el exterior, en naranja.
            PaintRing(root, 20f, 0.5f, new Color(0.93f, 0.91f, 0.86f));
            PaintRing(root, 40f, 0.5f, new Color(0.93f, 0.91f, 0.86f));
            PaintRing(root, 60f, 0.7f, new Color(0.95f, 0.62f, 0.18f));

            // Paredes bajas con reflectores (radio 80, h 18). Con los modelos listos los cubos
            // se ocultan y cada dos tramos se coloca un modelo de muro.
            bool meshyWalls = MeshyWorld.Ready("e_pared_arena");
            // There are 48 wall segments, each 7.5° apart on a radius of 80. Each cube is rotated
            // by its angle so it lies tangent to the circle.
            for (int i = 0; i < 48; i++)
            {
                float a = i * Mathf.PI * 2f / 48f;
                Vector3 p = new Vector3(Mathf.Sin(a) * 80f, 9f, Mathf.Cos(a) * 80f);
                GameObject w = Shapes.Make(PrimitiveType.Cube, root, p, new Vector3(11f, 18f, 2.5f),
                    stone2, Quaternion.Euler(0f, a * Mathf.Rad2Deg, 0f));
                // Modelo girado 180° para que mire al interior.
                if (meshyWalls)
                {
                    // Every cube is hidden once the model exists. One model covers two segments,
                    // so models are placed only on even indices, at the half-step angle between
                    // segment i and i+1.
                    MeshyWorld.Hide(w);
                    if (i % 2 == 0)
                    {
                        float mid = (i + 0.5f) * Mathf.PI * 2f / 48f;
                        Transform pared = Shapes.Pivot("MuroArena", root,
                            new Vector3(Mathf.Sin(mid) * 79.9f, 0f, Mathf.Cos(mid) * 79.9f),
                            Quaternion.Euler(0f, mid * Mathf.Rad2Deg, 0f));
                        // Two stretched copies of the wall model are placed at different heights
                        // and bounds, stacked to fill the 18-high wall.
                        MeshyWorld.Put(pared, "e_pared_arena", MeshyWorld.Fit.Stretch, new Bounds(
                            new Vector3(0f, 7.6f, -0.1f), new Vector3(21.4f, 15.2f, 2.3f)), 180f);
                        MeshyWorld.Put(pared, "e_pared_arena", MeshyWorld.Fit.Stretch, new Bounds(
                            new Vector3(0f, 13.4f, 0f), new Vector3(21.4f, 9.2f, 2.6f)), 180f);
                    }
                }
                // Every fourth segment gets a reflector, which gives 12 in total. The glowing cube
                // is hidden only when PutGlow returns a model.
                if (i % 4 == 0)
                {
                    GameObject bulb = Shapes.Make(PrimitiveType.Cube, root, p + new Vector3(0f, 9.5f, 0f),
                        new Vector3(2f, 1.2f, 2f), lum, null, false);
                    // El reflector con modelo: si el modelo no está, queda el cubo luminoso.
                    if (MeshyWorld.PutGlow(root, "e_reflector_arena", MeshyWorld.Fit.Height, new Bounds(
                            p + new Vector3(0f, 10.4f, 0f), new Vector3(3f, 3.4f, 3f)),
                        Color.white, 0.8f, a * Mathf.Rad2Deg + 180f) != null) MeshyWorld.Hide(bulb);
                }
            }

            // Columnas.
            for (int i = 0; i < 6; i++)
            {
                // Six columns on a radius of 35, at 30°, 90°, …, 330°, offset so none sits on the
                // player's spawn axis at angle 180°.
                float a = (i * 60 + 30) * Mathf.Deg2Rad;
                GameObject col = Shapes.Make(PrimitiveType.Cube, root,
                    new Vector3(Mathf.Sin(a) * 35f, 4f, Mathf.Cos(a) * 35f), new Vector3(5f, 8f, 5f), stone2);
                // The column cube stays visible as a fallback when Put returns null.
                if (MeshyWorld.Put(col.transform, "e_columna_arena", MeshyWorld.Fit.Stretch,
                    new Bounds(Vector3.zero, Vector3.one), i * 90f) != null) MeshyWorld.Hide(col);
            }

            var lg = new GameObject("LuzArena").AddComponent<Light>();
            lg.type = LightType.Point; lg.transform.SetParent(root, false);
            lg.transform.localPosition = new Vector3(0, 40, 0); lg.intensity = 2f; lg.range = 160f;
        }

        /// <summary>Pinta un anillo fino sobre el suelo de la arena.</summary>
        private static void PaintRing(Transform parent, float radius, float width, Color c)
        {
            // With 128 segments there are 129 vertex pairs. The last pair repeats the first
            // position with u = 1, so the texture wraps without a seam; that makes 258 vertices
            // and 768 triangle indices.
            const int seg = 128;
            var verts = new Vector3[(seg + 1) * 2];
            var uv = new Vector2[verts.Length];
            var tris = new int[seg * 6];
            float r0 = radius - width * 0.5f, r1 = radius + width * 0.5f;
            for (int s = 0; s <= seg; s++)
            {
                float a = s * Mathf.PI * 2f / seg, sn = Mathf.Sin(a), cs = Mathf.Cos(a);
                verts[s * 2] = new Vector3(sn * r0, 0f, cs * r0);
                verts[s * 2 + 1] = new Vector3(sn * r1, 0f, cs * r1);
                uv[s * 2] = new Vector2((float)s / seg, 0f);
                uv[s * 2 + 1] = new Vector2((float)s / seg, 1f);
                // The final pair has no following pair to form a quad with, so the loop stops
                // before writing triangles that would index past the end.
                if (s == seg) break;
                int t = s * 6, v = s * 2;
                tris[t] = v; tris[t + 1] = v + 1; tris[t + 2] = v + 2;
                tris[t + 3] = v + 1; tris[t + 4] = v + 3; tris[t + 5] = v + 2;
            }
            var m = new Mesh { name = "AnilloPintado", vertices = verts, uv = uv, triangles = tris };
            m.RecalculateNormals(); m.RecalculateBounds();
            var go = new GameObject("AnilloPintado");
            go.transform.SetParent(parent, false);
            // Raised 0.02 above the floor top so the ring does not z-fight with the floor surface.
            go.transform.localPosition = new Vector3(0f, 0.02f, 0f);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Mats.Solid(c, 0f, 0.12f);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        public void Enter()
        {
            GameManager gm = GameManager.Instance;
            // Does nothing while a run is already active, so repeated calls cannot reset a run in
            // progress.
            if (gm == null || Active) return;
            if (gm.Deployed == null) { gm.Toast(L.T("Necesitas una bestia desplegada para entrar a la arena."), 4f); return; }
            Build(gm);
            // The modifier is fixed for the whole run when it starts, even if the week changes
            // during play.
            mod = WeeklyModifier; wave = 0; credits = scrap = frags = 0; items.Clear();
            enemies.Clear(); waveRunning = false; countdown = 6f; Active = true;
            gm.PrepareForArena();

            // Must be read before Heal(1f) on the next line, or it would always be 1. For example,
            // hp 60 of maxHp 200 stores 0.3. A maxHp of zero falls back to 1 to avoid dividing by
            // zero.
            entryHpFraction = gm.Deployed.stats.maxHp > 0f ? Mathf.Clamp01(gm.Deployed.hp / gm.Deployed.stats.maxHp) : 1f;
            gm.Deployed.Heal(1f);
            // The beast appears 30 units south of the centre, inside the innermost painted ring.
            gm.Deployed.TeleportTo(Center + new Vector3(0f, 1f, -30f), Quaternion.identity);
            gm.PlaceCompanionNearPlayer();
            gm.Say(L.T("¡Bienvenido a la arena! Modificador de la semana: ") + ModifierNames[mod] + ". " + ModifierHints[mod], 8f, true);
            Sfx.Play2D(Sfx.Special, 1f);
        }

        /// <summary>Cierra la arena y cobra lo ganado: créditos, chatarra y fragmentos.</summary>
        public void End(bool voluntary)
        {
            GameManager gm = GameManager.Instance;
            // The Active guard makes a second End, or an End after Abort, do nothing, so rewards
            // are paid once.
            if (!Active || gm == null) { return; }
            Active = false;

            foreach (BeastController e in enemies)
                if (e != null) { Destroy(e.gameObject); }
            enemies.Clear();
            // Cada oleada completa cuenta (la que está en curso no).
            int cleared = waveRunning ? wave - 1 : wave;

            PlayerProfile prof = gm.Profile;
            prof.credits += credits; prof.scrap += scrap; prof.fragments += frags; prof.arenaRuns++;
            // League points are 10 per cleared wave, for example 4 cleared waves give 40.
            if (Content.On(Content.Feature.Liga)) League.AddPoints(gm, cleared * 10, "arena");
            if (cleared > 0) Guilds.Track(gm, Guilds.Task.Arena, cleared);
            // Récord local.
            bool record = cleared > prof.arenaBest; if (record) prof.arenaBest = cleared;

            // Volver al muelle.
            if (gm.Deployed != null)
            {
                // With no wave cleared, the full heal given on entry is taken back through
                // RestoreEntryHp.
                if (cleared <= 0) RestoreEntryHp(gm.Deployed);
                gm.Deployed.TeleportTo(gm.World.padPos + Vector3.up * 0.5f, gm.World.padRotation);
                gm.PlaceCompanionNearPlayer();
            }
            string msg = (voluntary ? L.T("Salí de la arena") : L.T("Me sacaron de la arena"))
                       + L.T(" tras ") + cleared + L.T(" oleada") + (cleared == 1 ? "" : "s")
                       + L.T(". Gané ") + credits + L.T(" créditos, ") + scrap + L.T(" chatarra")
                       + (frags > 0 ? ", " + frags + L.T(" fragmentos") : "")
                       + (items.Count > 0 ? L.T(" y ") + items.Count + L.T(" pieza(s) forjada(s)") : "") + "."
                       + (record ? L.T(" ¡NUEVO RÉCORD!") : "");
            // The message reports whatever is left in the counters; after BankEarnings those can
            // be 0 while the cleared count still shows.
            gm.Say(msg, 9f, voluntary || record);
            Sfx.Play2D(record ? Sfx.Mission : Sfx.Coin, 1f);
            gm.Save();
        }

        /// <summary>Ingresa en el perfil lo ganado hasta ahora y pone a cero los contadores de la arena.</summary>
        public void BankEarnings()
        {
            GameManager gm = GameManager.Instance;
            // Credits, scrap and fragments are added here and the counters are zeroed, so a later
            // End adds only what is earned after this point. arenaRuns and league points are left
            // for End.
            if (!Active || gm == null || gm.Profile == null) { return; }
            PlayerProfile prof = gm.Profile;
            prof.credits += credits; prof.scrap += scrap; prof.fragments += frags;
            credits = 0; scrap = 0; frags = 0;
            int cleared = waveRunning ? wave - 1 : wave;
            if (cleared > prof.arenaBest) prof.arenaBest = cleared;
            // As in End, the entry heal is undone when no wave has been cleared.
            if (cleared <= 0 && gm.Deployed != null) RestoreEntryHp(gm.Deployed);
        }

        /// <summary>
        /// Set by Enter and read only by RestoreEntryHp.
        /// </summary>
        private float entryHpFraction = 1f;

        /// <summary>Si no se superó ninguna oleada, la bestia no sale con más vida de la que
        /// traía al entrar.</summary>
        private void RestoreEntryHp(BeastController b)
        {
            // Dead beasts are skipped, and so is a maxHp of zero, which guards the division on the
            // last line.
            if (b == null || !b.IsAlive || b.stats.maxHp <= 0f) return;
            // The floor of 0.01 keeps this from setting hp to zero. For example, with maxHp 200
            // and an entry fraction of 0.3, hp is capped at 60.
            float hp = b.stats.maxHp * Mathf.Clamp(entryHpFraction, 0.01f, 1f);
            if (b.hp <= hp) return;   // no resucita vida lograda
            b.hp = hp;
            // Keeps the stored fraction in sync with the lowered hp.
            if (b.data != null) b.data.hpFraction = b.hp / b.stats.maxHp;
        }

        /// <summary>Salida sin recompensa.</summary>
        public void Abort()
        {
            // No profile changes, no teleport and no save: the beast stays where it is and
            // everything earned is discarded.
            if (!Active) return;
            Active = false;
            foreach (BeastController e in enemies) if (e != null) Destroy(e.gameObject);
            enemies.Clear(); items.Clear(); waveRunning = false; wave = 0; credits = scrap = frags = 0;
        }

        private void Update()
        {
            GameManager gm = GameManager.Instance;
            if (!Active || gm == null) return;
            // Losing the deployed beast ends the run as involuntary, and the rewards are still
            // paid.
            if (gm.Deployed == null) { End(false); return; }

            // Pruned before the enemy-count check below, so a wave counts as cleared once every
            // spawned beast is dead or destroyed.
            enemies.RemoveAll(e => e == null || !e.IsAlive);
            KeepOnPlatform(gm.Deployed);
            foreach (var a in gm.Companions) if (a != null) KeepOnPlatform(a);
            foreach (var e in enemies) KeepOnPlatform(e);

            if (!waveRunning)
            {
                countdown -= Time.deltaTime;
                // The countdown runs only between waves; 6 s before the first wave and 7 s after
                // each cleared one.
                if (countdown <= 0f) StartWave(gm);
            }
            else if (enemies.Count == 0) WaveCleared(gm);
        }

        private void KeepOnPlatform(BeastController b)
        {
            if (b == null) return;
            Vector3 p = b.transform.position;
            Vector3 d = p - Center; d.y = 0f;
            // A beast more than 15 below the floor, or more than 85 from the centre horizontally,
            // is pulled back. Its offset is clamped to 40: for example, at 90 out it lands 40 from
            // the centre in the same direction, 2 above the floor.
            if (p.y < FloorTop - 15f || d.magnitude > 85f)
                b.TeleportTo(Center + new Vector3(0f, 2f, 0f) + Vector3.ClampMagnitude(d, 40f), b.transform.rotation);
        }

        private void StartWave(GameManager gm)
        {
            wave++; waveRunning = true;
            // For a beast of level 10, base is 7 and wave 5 fights at level 11. Enemy levels never
            // go above 30.
            int baseLvl = Mathf.Max(1, gm.Deployed.data.level - 3);
            int enemyLvl = Mathf.Min(30, baseLvl + wave - 1);   // la oleada escala contigo
            bool boss = wave % 5 == 0;
            // Wave 1 has 2 enemies, wave 4 has 4, and from wave 12 on there are 8. On boss waves
            // (every fifth) two are removed, with a minimum of 2, and a boss 3 levels higher is
            // added. For example, wave 5 has 2 normal enemies and a boss.
            int count = Mathf.Min(2 + wave / 2, 8);
            if (boss) count = Mathf.Max(2, count - 2);
            for (int i = 0; i < count; i++) enemies.Add(Spawn(gm, enemyLvl, false));
            if (boss) enemies.Add(Spawn(gm, Mathf.Min(30, enemyLvl + 3), true));
            else if (mod == 3) enemies.Add(Spawn(gm, enemyLvl, true));
            gm.Toast(L.T("OLEADA ") + wave + (boss ? L.T(" — ¡JEFE!") : "") + "  (" + enemies.Count + L.T(" enemigos, Nv ") + enemyLvl + ")", 4f);
            Sfx.Play2D(Sfx.Special, 0.6f);
        }

        private BeastController Spawn(GameManager gm, int lvl, bool elite)
        {
            float a = Random.value * Mathf.PI * 2f;
            // Enemies spawn on a radius of 55 at a random angle, inside the outer orange ring.
            Vector3 p = Center + new Vector3(Mathf.Sin(a) * 55f, 1.5f, Mathf.Cos(a) * 55f);
            // Modifiers 0, 1 and 2 map to modes 2, 1 and 3; any other modifier passes -1.
            int mode = mod == 0 ? 2 : mod == 1 ? 1 : mod == 2 ? 3 : -1;
            return gm.Spawner.SpawnExtra(p, lvl, WildSpawner.SpeciesForLevel(lvl), elite, mode, true);
        }

        private void WaveCleared(GameManager gm)
        {
            waveRunning = false; countdown = 7f;
            // For wave 5 and beast level 10, the values passed are 350 for credits and 28 for
            // scrap. Econ decides the final amounts.
            int c = Econ.Cr(40 * wave + 15 * gm.Deployed.data.level);
            int s = Econ.Sc(8 + 4 * wave);
            credits += c; scrap += s;
            string msg = L.T("Oleada ") + wave + L.T(" superada: +") + c + L.T(" cr, +") + s + L.T(" chatarra");
            if (wave % 5 == 0)
            {
                // Fragments come only on every fifth wave: wave 5 passes 3, wave 10 passes 4.
                // Those same waves heal the beast and each companion by 0.3.
                int frag = Econ.Fr(2 + wave / 5);
                frags += frag;
                msg += ", +" + frag + L.T(" fragmentos"); gm.Deployed.Heal(0.3f);
                foreach (var a in gm.Companions) if (a != null) { a.Heal(0.3f); }
                msg += L.T(". Reparación de emergencia: +30% vida");
            }
            // Hito de la arena: cada 5 oleadas a partir de la 10 sale pieza forjada; a partir de
            // la 20, con mejores probabilidades. Si no sale pieza, consuelo en moneda.
            if (wave >= 10 && wave % 5 == 0)
            {
                int lvl = gm.Deployed.data.level;
                // The prize draw starts at wave 10, every fifth wave. From wave 20 on, Drop is
                // called with a different argument set that includes an extra value.
                ForgedWeapon won = wave >= 20 ? Forge.Drop(lvl, 0.10f, 60f, 37f, 3f) : Forge.Drop(lvl, 0.10f, 75f, 25f);
                if (won != null)
                {
                    gm.Profile.forged.Add(won); items.Add(won.name);
                    gm.Say(L.T("¡Premio de la arena: ") + won.name + " (" + Forge.RarityName(won.Rarity) + L.T(")! Ya está en tu inventario de la Forja."), 7f, true);
                }
                else
                    gm.Toast(L.T("Hito de la arena: ") + Forge.Consuelo(gm, lvl, 1.5f) + ".", 5f);
                Sfx.Play2D(Sfx.Mission, 1f);
            }
            else Sfx.Play2D(Sfx.Coin, 1f);
            // Saving after every wave also stores the forged piece added to the profile, but the
            // counters are only paid in by End or BankEarnings.
            gm.Toast(msg + L.T(".  [E] salir · siguiente oleada en 7 s"), 6f);
            gm.Save();
        }

        private static ForgedWeapon RandomItem(GameManager gm, Rarity r)
        {
            return Forge.RandomItem(gm.Deployed.data.level, r);
        }

        public string Banner()
        {
            if (!Active) return null;
            string phase = waveRunning ? L.T("enemigos: ") + enemies.Count : L.T("siguiente oleada en ") + Mathf.CeilToInt(Mathf.Max(0f, countdown)) + L.T(" s  ·  [E] salir");
            // Max(1, wave) shows "1" during the first countdown, before wave is incremented.
            return UIKit.Col(L.T("ARENA"), UIKit.Accent) + L.T("  <b>Oleada ") + Mathf.Max(1, wave) + "</b>  " + UIKit.Col(ModifierNames[mod], Color.gray) + "   " + UIKit.Col(phase, Color.gray)
                 + "   " + UIKit.Col(L.T("ganado: ") + credits + L.T(" cr · ") + scrap + L.T(" chatarra"), UIKit.Cyan);
        }
    }
}
