/*
 * Keeps idle beasts on a ranch where they produce scrap, fragments, their biome's material and,
 * with the right commander perks, XP and credits, all worked out from the real time elapsed since
 * a tick stamp stored in the profile. Static methods act on the PlayerProfile: Accrue settles
 * production since the stamp, Collect moves whole units into the player's stock, and Rest and
 * Leave toggle `onRanch` after settling. The component builds the fenced pen and keeper once the
 * world exists, then once per second settles production and syncs the visible beasts, which wander
 * inside the fence. OnGUI draws the window but only queues actions in `pending`, which LateUpdate
 * then runs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// Rancho. Un hueco con una valla y una puerta en el pueblo. En él van las
    /// bestias que no están en uso.
    /// - Mientras están se les pasa el tiempo: producen chatarra, fragmentos y el
    ///   material de su bioma, aunque el juego esté cerrado — se calcula por la
    ///   diferencia con `ranchTicks`.
    /// - Con `do_entreno` ganan experiencia; con `do_hacienda`, créditos.
    /// - Los puestos disponibles los da `Commander.RanchSlots`.
    /// - Para estar ahí no pueden estar desplegadas, ser la bestia activa, ir en la
    ///   party, estar de expedición ni estar inutilizadas, y tiene que haber sitio.
    /// Las que están en el rancho se ven paseando dentro del hueco.
    /// </summary>
    public class RanchSystem : MonoBehaviour
    {
        /// <summary>
        /// Set only by Open and Close; OnGUI draws the window only while it is true.
        /// </summary>
        public bool IsOpen { get; private set; }
        /// <summary>
        /// Recomputed every Update from the horizontal distance between the player and the keeper.
        /// </summary>
        public bool Near { get; private set; }

        public const int Slots = 3;
        /// <summary>
        /// Caps both stock and XP: stored stock never exceeds 12 hours of the ranch's combined
        /// output, and a single accrual grants at most 12 hours of XP.
        /// </summary>
        public const float MaxHours = 12f;
        public const string Keeper = "Ranchera Marga";

        private Vector3 center, keeperPos;
        private Transform root;
        /// <summary>
        /// Maps beast uid to the spawned model in the pen; SyncBeasts adds and removes entries to
        /// match the profile.
        /// </summary>
        private readonly Dictionary<string, Transform> shown = new Dictionary<string, Transform>();
        /// <summary>
        /// Maps beast uid to its current wander target, kept in step with `shown`.
        /// </summary>
        private readonly Dictionary<string, Vector3> wanderTo = new Dictionary<string, Vector3>();
        private float tick;
        /// <summary>
        /// Actions queued by OnGUI buttons; LateUpdate runs and clears it, so the profile never
        /// changes in the middle of a GUI layout pass.
        /// </summary>
        private Vector2 scroll;
        private Action pending;

        // --- Tasas ------------------------------------------------------------------------
        // Materiales de bioma: 0,42 mat/hora (12 h ≈ 5 por bestia).
        // Fragmentos: 12 h = 1,2.
        public const float FragmentsPerHour = 12f / 120f;   // 12 h ≈ 1,2 fragmentos por bestia
        /// <summary>
        /// Over the 12 h cap, 0.42 × 12 = 5.04 units per beast.
        /// </summary>
        public const float MatPerHour = 0.42f;

        /// <summary>
        /// For example, a level 10 beast gives (8 + 5) × 0.75 = 9.75 scrap per hour before the
        /// grassland bonus and the commander multiplier.
        /// </summary>
        public static float ScrapPerHour(BeastData b) => (8f + b.level * 0.5f) * 0.75f;
        public static int MatOf(BeastData b)
        {
            SpeciesDef s = Catalog.GetSpecies(b.speciesId);
            // Biomes 1 to 3 map to material indices 0 to 2; an unknown species or any other biome
            // gives -1, which means no material and 1.5 times the scrap.
            return s != null && s.biome >= 1 && s.biome <= 3 ? s.biome - 1 : -1;
        }

        public static int Count(PlayerProfile p)
        {
            int n = 0;
            foreach (BeastData b in p.beasts)
            {
                if (b.onRanch)
                {
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// Acumula lo producido desde la última vez que se miró el rancho.
        /// Tope en horas: si has estado una semana fuera, no es una sangría infinita.
        /// </summary>
        public static void Accrue(PlayerProfile p)
        {
            // Elapsed time comes from GameClock in UTC ticks, so production keeps counting while
            // the game is closed.
            long now = GameClock.UtcNow.Ticks;
            // A missing or short array is replaced with three zeros, so any earlier values in it
            // are lost.
            if (p.ranchMats == null || p.ranchMats.Length < 3)
            {
                p.ranchMats = new float[3];
            }
            // On a first run, or when the stamp lies in the future after a clock change, only the
            // stamp is reset and nothing is paid, so elapsed time can never be negative.
            if (p.ranchTicks <= 0 || p.ranchTicks > now)
            {
                p.ranchTicks = now;
                return;
            }
            float dt = (float)TimeSpan.FromTicks(now - p.ranchTicks).TotalHours;
            // The stamp moves forward before any payout, so calling Accrue again at once adds
            // nothing.
            p.ranchTicks = now;
            if (dt <= 0)
            {
                return;
            }
            // The multiplier scales both the hours produced and every cap below.
            float mult = Commander.RanchMult(p);
            bool entrena = Commander.Has(p, "do_entreno");
            bool hacienda = Commander.Has(p, "do_hacienda");
            foreach (BeastData b in p.beasts)
            {
                if (!b.onRanch)
                {
                    continue;
                }
                float h = dt * mult;
                // XP uses the raw hours capped at 12, not the multiplier; a level 5 beast away 2 h
                // gets 2 × (20 + 30) = 100 XP.
                if (entrena && b.level < Progression.MaxLevel(b))
                {
                    Progression.AddXp(b, Mathf.Min(dt, MaxHours) * (20f + 6 * b.level));
                }
                if (hacienda)
                {
                    // The credit cap is 12 hours of every ranch beast's credit rate; two level 5
                    // beasts at multiplier 1 cap at (50 + 50) × 12 = 1200 credits.
                    p.ranchCredits = Mathf.Min(
                        p.ranchCredits + (30f + 4 * b.level) * h,
                        Cap(p, x => (30f + 4 * x.level) * mult));
                }
                int m = MatOf(b);
                // Grassland beasts (MatOf is -1) count 1.5 times in both their scrap gain and the
                // scrap cap.
                p.ranchScrap = Mathf.Min(
                    p.ranchScrap + ScrapPerHour(b) * (m < 0 ? 1.5f : 1f) * h,
                    Cap(p, x => ScrapPerHour(x) * (MatOf(x) < 0 ? 1.5f : 1f)) * mult);
                // The cap is 0.1 × 12 = 1.2 fragments per ranch beast, times the multiplier.
                p.ranchFragments = Mathf.Min(
                    p.ranchFragments + FragmentsPerHour * h,
                    Cap(p, x => FragmentsPerHour) * mult);
                if (m >= 0)
                {
                    // Each material's cap counts only the beasts of that biome, so beasts of other
                    // biomes do not raise it.
                    p.ranchMats[m] = Mathf.Min(p.ranchMats[m] + MatPerHour * h,
                        Cap(p, x => MatOf(x) == m ? MatPerHour : 0f) * mult);
                }
            }
        }

        // Tope por lo que rinden las bestias de este rancho.
        private static float Cap(PlayerProfile p, Func<BeastData, float> perHour)
        {
            // Sums the given hourly rate over every beast on the ranch and multiplies by MaxHours;
            // with no ranch beasts the cap is zero.
            float r = 0;
            foreach (BeastData b in p.beasts)
            {
                if (b.onRanch)
                {
                    r += perHour(b);
                }
            }
            return r * MaxHours;
        }

        public static string StockText(PlayerProfile p)
        {
            // Amounts are floored to show what Collect would move; a material appears only once at
            // least one whole unit is stored.
            var s = Mathf.FloorToInt(p.ranchScrap) + L.T(" chatarra · ") + Mathf.FloorToInt(p.ranchFragments) + L.T(" fragmentos");
            // Reads three entries of `ranchMats`, which Accrue makes sure exist.
            for (int i = 0; i < 3; i++)
            {
                if (p.ranchMats[i] >= 1f)
                {
                    s += " · " + Mathf.FloorToInt(p.ranchMats[i]) + " " + BiomeMats.Short[i];
                }
            }
            return s;
        }

        public static void Collect(GameManager gm)
        {
            PlayerProfile p = gm.Profile;
            // Settles production first, so the collected amounts include time up to now.
            Accrue(p);
            // Only whole units move and the fraction stays stored; 7.6 scrap gives 7 and leaves
            // 0.6 for later.
            int sc = Mathf.FloorToInt(p.ranchScrap);
            int fr = Mathf.FloorToInt(p.ranchFragments);
            int cr = Mathf.FloorToInt(p.ranchCredits);
            p.scrap += sc;
            p.ranchScrap -= sc;
            p.fragments += fr;
            p.ranchFragments -= fr;
            p.credits += cr;
            p.ranchCredits -= cr;
            if (cr > 0)
            {
                gm.Toast(L.T("Hacienda: +") + cr + L.T(" créditos."), 3f);
            }
            BiomeMats.Ensure(p);
            int mats = 0;
            for (int i = 0; i < 3; i++)
            {
                int n = Mathf.FloorToInt(p.ranchMats[i]);
                if (n > 0)
                {
                    p.mats[i] += n;
                    p.ranchMats[i] -= n;
                    mats += n;
                }
            }
            // The sum counts scrap, fragments and materials; credits are reported by their own
            // toast above.
            if (sc + fr + mats == 0)
            {
                gm.Toast(L.T("Todavía no hay nada para recoger. Vuelve en un rato."), 4f);
                return;
            }
            Sfx.Play2D(Sfx.Coin, 1f);
            gm.Toast(L.T("Rancho: +") + sc + L.T(" chatarra, +") + fr + L.T(" fragmentos") + (mats > 0 ? ", +" + mats + L.T(" materiales") : "") + ".", 5f);
            gm.Save();
        }

        /// <summary>
        /// Returns null when the beast may go to the ranch, otherwise a short reason phrase that
        /// callers put into a sentence; the first failing check wins, and capacity is not checked
        /// here.
        /// </summary>
        public static string CannotRest(GameManager gm, BeastData b)
        {
            PlayerProfile p = gm.Profile;
            if (gm.Deployed != null && gm.Deployed.data == b)
            {
                return L.T("es la que está desplegada");
            }
            if (p.activeBeastUid == b.uid)
            {
                return L.T("es tu bestia activa");
            }
            if (p.IsCompanion(b.uid))
            {
                return L.T("va en tu party");
            }
            if (Expeditions.IsAway(p, b))
            {
                return L.T("está de expedición");
            }
            // A health fraction at or below 0.001 counts as disabled.
            if (b.hpFraction <= 0.001f)
            {
                return L.T("está inutilizada");
            }
            return null;
        }

        public static void Rest(GameManager gm, BeastData b)
        {
            PlayerProfile p = gm.Profile;
            // A beast already on the ranch is a no-op, so a double click cannot count it twice.
            if (b.onRanch)
            {
                return;
            }
            string block = CannotRest(gm, b);
            if (block != null)
            {
                gm.Toast(b.DisplayName + L.T(" no puede ir al rancho: ") + block + ".", 4f);
                return;
            }
            if (Count(p) >= Commander.RanchSlots(p))
            {
                gm.Toast(L.T("El rancho está lleno (") + Commander.RanchSlots(p) + L.T(" lugares)."), 4f);
                return;
            }
            // Settling before setting the flag keeps the new beast from being paid for time before
            // it arrived.
            Accrue(p);
            b.onRanch = true;
            gm.Toast(b.DisplayName + L.T(" se queda en el rancho."), 3f);
            gm.Save();
        }

        public static void Leave(GameManager gm, BeastData b)
        {
            if (!b.onRanch)
            {
                return;
            }
            // Settling before clearing the flag credits the beast's output up to the moment it
            // leaves.
            Accrue(gm.Profile);
            b.onRanch = false;
            gm.Toast(b.DisplayName + L.T(" vuelve al hangar."), 3f);
            gm.Save();
        }

        // ---------------------------------------------------------------------------- mundo

        private void Build(GameManager gm)
        {
            Vector3 town = gm.World.townCenter;
            // The pen centre is a fixed offset from the town centre, set on the ground.
            center = town + new Vector3(WorldGenerator.RanchXZ.x, 0f, WorldGenerator.RanchXZ.y);
            center.y = gm.GroundHeight(center);
            // Dirección hacia el pueblo: ahí va la puerta.
            Vector3 toTown = town + new Vector3(52f, 0f, 0f) - center;
            toTown.y = 0f;
            float dir = Mathf.Atan2(toTown.x, toTown.z) * Mathf.Rad2Deg;

            root = new GameObject("Rancho").transform;
            root.position = center;

            Material wood = Mats.Solid(new Color(0.45f, 0.3f, 0.18f), 0.15f, 0.3f);
            Material fence = Mats.Solid(new Color(0.35f, 0.38f, 0.42f), 0.6f, 0.4f);
            // Valla de 12 tramos (paso de 30º) con un hueco, la puerta, del lado del pueblo.
            const float radius = 13f;
            // Twelve fence sections 30° apart; with a = i × 30 + dir − 270, section 9 lands on a =
            // dir, so skipping it leaves the gate facing the town.
            for (int i = 0; i < 12; i++)
            {
                float a = i * 30f + (dir - 270f);
                if (i == 9)
                {
                    continue;
                }
                float r = a * Mathf.Deg2Rad;
                // A point on the 13-unit circle; its height is then taken from the terrain so the
                // fence follows the ground.
                var pos = new Vector3(Mathf.Sin(r) * radius, 1.2f, Mathf.Cos(r) * radius);
                Vector3 wp = center + pos;
                wp.y = gm.GroundHeight(wp) + 1.2f;
                // Rotating by a + 90 sets each section along the circle's tangent.
                Props.Palisade(root, root.InverseTransformPoint(wp), Quaternion.Euler(0, a + 90f, 0), wood, fence);
            }

            // La Ranchera: un humano al lado de la puerta, mirando hacia el pueblo.
            keeperPos = center + new Vector3(Mathf.Sin(dir * Mathf.Deg2Rad) * (radius + 3f), 0f, Mathf.Cos(dir * Mathf.Deg2Rad) * (radius + 3f));
            keeperPos.y = gm.GroundHeight(keeperPos);
            Transform k = new GameObject("Ranchera").transform;
            k.SetParent(root, true);
            k.position = keeperPos;
            Vector3 toV = town - keeperPos;
            toV.y = 0;
            k.rotation = Quaternion.LookRotation(toV.normalized);
            Props.Person(k, "Cuerpo", Vector3.zero,
                Mats.Solid(new Color(0.55f, 0.45f, 0.3f), 0.15f, 0.3f),
                Mats.Solid(new Color(0.3f, 0.55f, 0.3f), 0.15f, 0.3f),
                Mats.Solid(new Color(0.7f, 0.52f, 0.38f), 0.15f, 0.3f),
                Mats.Solid(new Color(0.55f, 0.3f, 0.15f), 0.15f, 0.3f),
                Mats.Solid(new Color(0.85f, 0.82f, 0.75f), 0.15f, 0.3f), 3f, "tome", true);
            // The capsule collider gives the keeper a solid body about as tall as a person.
            var col = k.gameObject.AddComponent<CapsuleCollider>();
            col.center = new Vector3(0f, 0.9f, 0f);
            col.height = 1.8f;
            col.radius = 0.35f;

            // Un bebedero en el centro, para que no parezca un solar.
            var trough = new GameObject("Bebedero").transform;
            trough.SetParent(root, true);
            // Because `center.y` is already ground height, this puts the trough on the ground at
            // the centre.
            trough.position = center + new Vector3(0f, gm.GroundHeight(center) - center.y, 0f);
            GameObject blTrough = Shapes.Make(PrimitiveType.Cube, trough,
                new Vector3(0f, 0.4f, 0f), new Vector3(3.2f, 0.8f, 1.2f), wood);
            GameObject blWater = Shapes.Make(PrimitiveType.Cube, trough,
                new Vector3(0f, 0.75f, 0f), new Vector3(2.8f, 0.1f, 0.8f),
                Mats.Glow(new Color(0.3f, 0.6f, 1f), 0.8f), null, false);
            // Si hay modelo, las piezas básicas se ocultan.
            if (MeshyWorld.Put(trough, "e_bebedero", MeshyWorld.Fit.Stretch, new Bounds(new Vector3(0f, 0.58f, 0f), new Vector3(3.4f, 1.16f, 1.25f))) != null)
            {
                MeshyWorld.Hide(blTrough);
                MeshyWorld.Hide(blWater);
            }
        }

        private void SyncBeasts(GameManager gm)
        {
            PlayerProfile p = gm.Profile;
            // Removals are gathered first because a dictionary cannot be changed while it is being
            // enumerated.
            var rest = new List<string>();
            foreach (KeyValuePair<string, Transform> kv in shown)
            {
                BeastData b = p.GetBeast(kv.Key);
                if (b == null || !b.onRanch)
                {
                    rest.Add(kv.Key);
                }
            }
            foreach (string uid in rest)
            {
                // Unity's null check also catches models that were already destroyed.
                if (shown[uid] != null)
                {
                    Destroy(shown[uid].gameObject);
                }
                shown.Remove(uid);
                wanderTo.Remove(uid);
            }
            int i = 0;
            foreach (BeastData b in p.beasts)
            {
                if (!b.onRanch)
                {
                    continue;
                }
                // The index counts every ranch beast in profile order, including ones already
                // shown, so each keeps a steady slot: the first at 120°, the second at 240°, the
                // third at 360°, and later ones reuse those angles.
                i++;
                if (shown.ContainsKey(b.uid))
                {
                    continue;
                }
                SpeciesDef s = Catalog.GetSpecies(b.speciesId);
                var beastRoot = new GameObject("RanchoBestia_" + b.uid).transform;
                beastRoot.SetParent(root, true);
                float a = i * 120f * Mathf.Deg2Rad;
                // En un aro alrededor del bebedero, para que no aparezcan todas en un bulto.
                Vector3 pos = center + new Vector3(Mathf.Sin(a) * 6f, 0f, Mathf.Cos(a) * 6f);
                pos.y = gm.GroundHeight(pos);
                beastRoot.position = pos;
                beastRoot.rotation = Quaternion.Euler(0, i * 120f + 90f, 0);
                // Con su pintura, su ruta evolutiva y sus piezas reales.
                BeastBuilder.nextPaint = b.paint > 0 && b.paint < Paints.Colors.Length ? Paints.Colors[b.paint] : (Color?)null;
                BeastBuilder.nextEvoRoute = EvoRoutes.RouteOf(b);
                BeastBuilder.nextShiny = b.shiny;
                BeastBuilder.nextDecal = b.decal;
                BeastBuilder.Build(s, Catalog.GetArmor(b.armorId),
                    Catalog.GetPart(b.weaponId) ?? Catalog.GetPart("w_pulse_1"), false, false,
                    b.evolved, beastRoot, BeastStats.Compute(b).size,
                    string.IsNullOrEmpty(b.weapon2Id) ? null : Catalog.GetPart(b.weapon2Id));
                shown[b.uid] = beastRoot;
                // The target starts at the spawn point, so the first Update is within 0.5 and
                // picks a random wander target.
                wanderTo[b.uid] = pos;
            }
        }

        private void Update()
        {
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.World == null || gm.Profile == null)
            {
                return;
            }
            // Building waits until the world exists, and happens again if the root has been
            // destroyed.
            if (root == null)
            {
                Build(gm);
            }
            // On the title screen nothing accrues or moves, but the pen stays built.
            if (gm.InTitle)
            {
                return;
            }
            // Accrual and syncing run once per second rather than every frame.
            tick -= Time.deltaTime;
            if (tick <= 0f)
            {
                tick = 1f;
                Accrue(gm.Profile);
                SyncBeasts(gm);
            }
            foreach (KeyValuePair<string, Transform> kv in shown)
            {
                Transform t = kv.Value;
                if (t == null)
                {
                    continue;
                }
                Vector3 to = wanderTo[kv.Key] - t.position;
                to.y = 0;
                // Within 0.5 units of the target, a new one is picked at most 8 units from the
                // centre, inside the 13-unit fence.
                if (to.magnitude < 0.5f)
                {
                    Vector2 r = UnityEngine.Random.insideUnitCircle * 8f;
                    Vector3 np = center + new Vector3(r.x, 0f, r.y);
                    np.y = gm.GroundHeight(np);
                    wanderTo[kv.Key] = np;
                }
                else
                {
                    Vector3 h = to.normalized;
                    // The beast turns gradually and walks along its current facing at 1.2 units
                    // per second, so it moves in arcs and stays on the ground.
                    t.rotation = Quaternion.Slerp(t.rotation, Quaternion.LookRotation(h), Time.deltaTime * 1.5f);
                    Vector3 np = t.position + t.forward * 1.2f * Time.deltaTime;
                    np.y = gm.GroundHeight(np);
                    t.position = np;
                }
            }

            // Para hablar con la Ranchera hay que estar cerca.
            Vector3 d = gm.PlayerPosition - keeperPos;
            d.y = 0;
            // While piloting, the range grows with the deployed beast's radius plus 6; on foot it
            // is 4 units.
            float talkRange = gm.Piloting && gm.Deployed != null ? gm.Deployed.Radius + 6f : 4f;
            Near = d.magnitude < talkRange;
        }

        public void Open(GameManager gm)
        {
            IsOpen = true;
            // Settling on open makes the displayed stock current; clearing the deployed beast's
            // input stops it acting on keys held when the window opened.
            Accrue(gm.Profile);
            gm.SetCursorLocked(false);
            if (gm.Deployed != null)
            {
                gm.Deployed.input.Clear();
            }
        }

        public void Close(GameManager gm)
        {
            IsOpen = false;
            gm.SetCursorLocked(true);
            // Saving on close keeps ranch changes made while the window was open.
            gm.Save();
        }

        private void LateUpdate()
        {
            if (pending != null)
            {
                // `pending` is cleared before running, so an action that queues another is not
                // lost or run twice.
                Action a = pending;
                pending = null;
                a();
            }
        }

        private void OnGUI()
        {
            if (VideoTour.CleanHud)
            {
                return;
            }
            GameManager gm = GameManager.Instance;
            if (gm == null || !IsOpen || gm.Profile == null)
            {
                return;
            }
            UIKit.Begin();
            GUI.depth = 1;
            PlayerProfile p = gm.Profile;
            float sw = UIKit.W;
            // A 980 × 840 window centred horizontally, 110 units from the top, over a half-dark
            // backdrop.
            var win = new Rect((sw - 980f) / 2f, 110f, 980f, 840f);
            UIKit.Fill(new Rect(0, 0, sw, UIKit.H), new Color(0f, 0f, 0f, 0.5f));
            GUI.Box(win, GUIContent.none, UIKit.Panel);
            GUILayout.BeginArea(new Rect(win.x + 30f, win.y + 22f, win.width - 60f, win.height - 44f));
            GUILayout.Label("<b>" + UIKit.Col(L.T("RANCHO"), new Color(0.55f, 0.85f, 0.4f)) + "</b>  " + UIKit.Col(L.T(Keeper), Color.gray), UIKit.Big);
            GUILayout.Label(L.T("Deja aquí bestias que no uses: producen chatarra, fragmentos y el material de su bioma, incluso con el juego cerrado ") +
                L.T("(hasta ") + MaxHours + L.T(" h acumuladas). Mientras están aquí no se pueden desplegar."), UIKit.Small);
            GUILayout.Space(8);
            GUILayout.BeginHorizontal();
            GUILayout.Label(L.T("Para recoger: ") + UIKit.Col(StockText(p), UIKit.Accent), UIKit.Label);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(L.T("<b>Recoger</b>"), UIKit.Button, GUILayout.Width(180f), GUILayout.Height(40f)))
            {
                pending = () => Collect(gm);
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(8);
            GUILayout.Label(L.T("<b>En el rancho (") + Count(p) + "/" + Commander.RanchSlots(p) + ")</b>", UIKit.Label);
            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(560f));
            foreach (BeastData b in p.beasts)
            {
                if (!b.onRanch)
                {
                    continue;
                }
                int m = MatOf(b);
                GUILayout.BeginHorizontal(UIKit.Panel);
                // Grassland beasts show their scrap bonus in place of a material rate.
                GUILayout.Label("<b>" + b.DisplayName + L.T(" Niv. ") + b.level + "   " + UIKit.Col(L.T("produce ") + ScrapPerHour(b).ToString("0") + L.T(" chatarra/h") + (m < 0 ? L.T(" (pradera: +50% chatarra)") : " · " + MatPerHour.ToString("0.0") + " " + BiomeMats.Short[m] + "/h"), Color.gray), UIKit.Label);
                GUILayout.FlexibleSpace();
                // `bb` holds this iteration's beast for the queued lambda.
                BeastData bb = b;
                if (GUILayout.Button(L.T("Sacar"), UIKit.Button, GUILayout.Width(140f)))
                {
                    pending = () => Leave(gm, bb);
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(10f);
            GUILayout.Label(L.T("<b>Pueden venir</b>"), UIKit.Label);
            foreach (BeastData b in p.beasts)
            {
                if (b.onRanch)
                {
                    continue;
                }
                string why = CannotRest(gm, b);
                GUILayout.BeginHorizontal(UIKit.Panel);
                GUILayout.Label("<b>" + b.DisplayName + L.T(" Niv. ") + b.level + (why != null ? "   " + UIKit.Col("(" + why + ")", Color.gray) : ""), UIKit.Label);
                GUILayout.FlexibleSpace();
                // The button is greyed out when the beast is blocked or the ranch is full; Rest
                // still checks both when it runs.
                GUI.enabled = why == null && Count(p) < Commander.RanchSlots(p);
                BeastData bb = b;
                if (GUILayout.Button(L.T("Dejar aquí"), UIKit.Button, GUILayout.Width(140f)))
                {
                    pending = () => Rest(gm, bb);
                }
                // GUI.enabled is reset so later controls are not greyed out.
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(L.T("Cerrar  [E / Esc]"), UIKit.Button, GUILayout.Height(44f)))
            {
                pending = () => Close(gm);
            }
            GUILayout.EndArea();
        }
    }
}
