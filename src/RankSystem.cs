/*
 * Builds a testing-ground post beside the town once the game manager, world and profile exist.
 * Each frame it checks whether the player is in reach and closes the rank panel if they walk away.
 * Update also runs a daily special hunt: after a timer it spawns a strong marked beast at a random
 * valid spot, and OnMarkedDied rewards the player if their side landed the kill. OnGUI draws
 * either a floating label over the post or, while open, the rank panel with progress toward the
 * next exam. Button clicks only store an action in pending, which LateUpdate runs outside the GUI
 * pass.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    // Campo de pruebas: rangos por logros, exámenes de progreso y la recompensa del rango nuevo.
    // El puesto está junto a la ciudad: al entrar en su radio se puede abrir el panel de rangos.
    public class RankSystem : MonoBehaviour
    {
        /// <summary>
        /// Null until Build runs, so it also marks whether the post has been built; Update builds
        /// it on the first frame where the manager, world and profile all exist.
        /// </summary>
        private Transform root;
        /// <summary>
        /// Horizontal offset from the town center, with y set to the ground height there; the reach
        /// test, the label and the panel all measure from this point.
        /// </summary>
        private Vector3 center;
        public bool Near { get; private set; }
        public bool IsOpen { get; private set; }
        public Vector3 Center { get { return center; } }

        private void Update()
        {
            var gm = GameManager.Instance;
            if (gm == null || gm.World == null || gm.Profile == null) return;
            // Build runs before the title check, so the post is created even while the title
            // screen is up.
            if (root == null) Build(gm);
            if (gm.InTitle) { Near = false; return; }
            Vector3 d = gm.PlayerPosition - center;
            // Height is dropped, so standing on a slope or a tall beast does not push the player
            // out of reach.
            d.y = 0f;
            // Pilotando, el radio crece con el tamaño de la bestia desplegada.
            float radio = gm.Piloting && gm.Deployed != null ? 9f + gm.Deployed.Radius : 6f;
            Near = d.magnitude < radio;
            // Moving out of reach closes the panel automatically and relocks the cursor.
            if (IsOpen && !Near) Close(gm);
            TickSpecialHunt(gm);
        }

        // ---------------- Cacería especial: una bestia marcada en el mapa ----------------
        // Desde el rango 8, una vez al día aparece en el mapa una bestia fuerte marcada
        // con una columna morada. Si la abates tú, te llevas un arma de la Forja y méritos.
        public BeastController Marked { get; private set; }
        /// <summary>
        /// Seconds before the first spawn attempt; after each attempt it resets to 120, and it only
        /// counts down while every gate condition passes.
        /// </summary>
        private float huntTimer = 90f;

        private void TickSpecialHunt(GameManager gm)
        {
            PlayerProfile p = gm.Profile;
            // Drops the reference once the beast is dead, even if OnMarkedDied has not cleared it,
            // so a new hunt can start.
            if (Marked != null && !Marked.IsAlive) Marked = null;        // ya no está viva
            if (Marked != null) return;
            // No hunt below the SpecialHunt rank, after today's hunt was claimed, inside the
            // arena, or without a spawner. huntDay is only set when the player's side makes the
            // kill.
            if (Ranks.Rank(p) < Ranks.SpecialHunt || p.huntDay == Commander.TodayKey() || gm.InArena || gm.Spawner == null) return;
            huntTimer -= Time.deltaTime;
            if (huntTimer > 0f) return;
            // Reset before placement, so if all placement tries fail the next attempt still waits
            // 120 seconds.
            huntTimer = 120f;
            // Example: threat 25 gives level 28, threat 5 gives 8 and is clamped up to 10, and
            // with no active beast the level is 23.
            int lv = Mathf.Clamp((p.ActiveBeast != null ? gm.ThreatLevel : 20) + 3, 10, 30);
            Vector3 sp = Vector3.zero;
            bool ok = false;
            // Up to 20 random points on a ring 180 to 380 units from the town, each clamped into a
            // ±520 square.
            for (int i = 0; i < 20 && !ok; i++)
            {
                float ang = UnityEngine.Random.value * Mathf.PI * 2f, r = UnityEngine.Random.Range(180f, 380f);
                sp = gm.World.townCenter + new Vector3(Mathf.Sin(ang) * r, 0f, Mathf.Cos(ang) * r);
                sp.x = Mathf.Clamp(sp.x, -520f, 520f); sp.z = Mathf.Clamp(sp.z, -520f, 520f);
                // A point is accepted only if it lies outside the town with a 40-unit margin and
                // the ground is more than 1 unit above the water level.
                ok = !gm.IsInTown(sp, 40f) && gm.GroundHeight(sp) > gm.World.waterLevel + 1f;
            }
            if (!ok) return;
            // The beast is placed 2 units above the ground at the chosen point.
            sp.y = gm.GroundHeight(sp) + 2f;
            var species = WildSpawner.SpeciesForLevel(lv);
            // With integer arguments, Random.Range(1, 4) yields 1, 2 or 3; a null result means
            // nothing spawned, and the timer has already been reset.
            var b = gm.Spawner.SpawnExtra(sp, lv, species, true, UnityEngine.Random.Range(1, 4));
            if (b == null) return;
            b.data.nickname = L.T("Bestia marcada");
            // columna ancha y muy visible desde lejos
            var pil = Shapes.Make(PrimitiveType.Cylinder, null, b.transform.position + Vector3.up * 30f, new Vector3(1.4f, 30f, 1.4f),
                Glows.Energy(new Color(0.75f, 0.35f, 1f), 2f, 0.6f, 0.6f));
            // worldPositionStays keeps the column 30 units above the beast while it follows the
            // beast around.
            pil.transform.SetParent(b.transform, true);   // con la bestia, va donde ella vaya
            // The handler is subscribed here, and OnMarkedDied does the reward when this beast
            // dies.
            b.Died += OnMarkedDied;
            Marked = b;
            gm.Toast(L.T("CACERÍA ESPECIAL: apareció una bestia marcada (Nv ") + lv + L.T("). Columna morada en el mapa."), 7f);
            Sfx.Play2D(Sfx.Special, 0.7f);
        }

        /// <summary>
        /// Marked is cleared first, whoever made the kill, so the hunt can start again.
        /// </summary>
        private void OnMarkedDied(BeastController b, object src)
        {
            GameManager gm = GameManager.Instance;
            Marked = null;
            if (gm == null || gm.Profile == null) return;
            // The kill counts as the player's when the source is the deployed beast, any
            // PilotController, or any beast on the player team.
            bool por_mi = (gm.Deployed != null && src == gm.Deployed) || src is PilotController ||
                          (src is BeastController sb && sb.team == Team.Player);
            if (!por_mi) return;                                // la abatió otro: no hay premio
            PlayerProfile p = gm.Profile;
            // The day is stamped only on the player's own kill. If someone else kills the beast,
            // another can still spawn the same day.
            p.huntDay = Commander.TodayKey();
            int lvx = b.data != null ? b.data.level : 20;
            // If Drop returns null, no weapon is added and the message shows the Forge.Consuelo
            // text for the same level.
            var w = Forge.Drop(lvx, 0.10f, 0f, 98, 2f); // arma de la Forja
            if (w != null) p.forged.Add(w);
            string premio = w != null ? w.name + " (" + Forge.RarityName(w.Rarity) + ")" : Forge.Consuelo(gm, lvx, 2f);
            Ranks.Add(gm, Ranks.Activity.Hunt, 10);
            gm.Say(L.T("¡Cacería especial cumplida! La bestia marcada soltó ") + premio + L.T(". Mañana habrá otra."), 9f, true);
            Sfx.Play2D(Sfx.LevelUp, 1f);
            // Saves after the profile has gained the day stamp, the weapon and the merits.
            gm.Save();
        }

        // Las acciones de los botones se ejecutan después, fuera de OnGUI.
        private System.Action pending;
        /// <summary>
        /// The action is copied and pending cleared before the call, so an action that sets pending
        /// again is kept for the next frame.
        /// </summary>
        private void LateUpdate()           { if (pending != null) { var a = pending; pending = null; a(); } }

        /// <summary>
        /// All pieces are parented under root at the post center, so every position below is local
        /// to the post.
        /// </summary>
        private void Build(GameManager gm)
        {
            Vector3 t = gm.World.townCenter;
            center = t + new Vector3(WorldGenerator.CampoXZ.x, 0f, WorldGenerator.CampoXZ.y);
            center.y = gm.GroundHeight(center);
            root = new GameObject("CampoDePruebas").transform;
            root.position = center;

            Material painted = Mats.Solid(new Color(0.42f, 0.44f, 0.4f), 0.05f, 0.25f);
            Material pillar = Mats.Solid(new Color(0.25f, 0.3f, 0.26f), 0.6f, 0.4f);
            Material blue = Mats.Glow(new Color(0.45f, 0.75f, 1f), 2.2f);
            Material red = Mats.Solid(new Color(0.55f, 0.12f, 0.1f), 0.1f, 0.4f);
            MeshyWorld.Floor(Shapes.Make(PrimitiveType.Cylinder, root, new Vector3(0f, 0.1f, 0f), new Vector3(16f, 0.2f, 16f), painted), "puesto", Color.white, 8f, 0.2f);
            // If the stretched gate model is placed, every primitive collected here is hidden.
            // Otherwise the primitives stay as the visible gate.
            var piezasPortico = new List<GameObject>();   // piezas del pórtico: si hay modelo, se esconden
            // side takes only -1 and 1, which puts the two pillars and their lamps at x = ±4.5.
            for (int side = -1; side <= 1; side += 2)
            {
                piezasPortico.Add(Shapes.Make(PrimitiveType.Cube, root, new Vector3(side * 4.5f, 3.5f, 0f), new Vector3(1.2f, 7f, 1.2f), pillar));
                piezasPortico.Add(Shapes.Make(PrimitiveType.Sphere, root, new Vector3(side * 4.5f, 7.4f, 0f), Vector3.one * 0.8f, blue, null, false));
            }
            piezasPortico.Add(Shapes.Make(PrimitiveType.Cube, root, new Vector3(0f, 7f, 0f), new Vector3(10.5f, 1f, 1.4f), pillar));
            piezasPortico.Add(Shapes.Make(PrimitiveType.Cube, root, new Vector3(0f, 7f, -0.75f), new Vector3(8f, 0.5f, 0.1f), blue, null, false));
            // un palo con una bandera en la punta
            piezasPortico.Add(Shapes.Make(PrimitiveType.Cylinder, root, new Vector3(-6.5f, 5f, 4f), new Vector3(0.18f, 5f, 0.18f), pillar, null, false));
            piezasPortico.Add(Shapes.Make(PrimitiveType.Cube, root, new Vector3(-5.4f, 9f, 4f), new Vector3(2f, 1.2f, 0.06f), red, null, false));
            if (MeshyWorld.Put(root, "d_portico", MeshyWorld.Fit.Stretch,
                new Bounds(new Vector3(-0.69f, 4.12f, 0f), new Vector3(14.47f, 9.4f, 13.08f)), 0f, 1f) != null)
                foreach (var g in piezasPortico) MeshyWorld.Hide(g);

            // Dianas en el patio
            for (int i = 0; i < 3; i++)
            {
                // The three targets sit at x = -3, 0 and 3, 6 units toward +z.
                Vector3 dp = new Vector3(-3f + i * 3f, 1.6f, 6f);
                var board = Shapes.Make(PrimitiveType.Cylinder, root, dp, new Vector3(1.6f, 0.08f, 1.6f), painted, Quaternion.Euler(90f, 0f, 0f), false);
                var bull = Shapes.Make(PrimitiveType.Cylinder, root, dp + new Vector3(0f, 0f, -0.06f), new Vector3(0.7f, 0.08f, 0.7f), blue, Quaternion.Euler(90f, 0f, 0f), false);
                // Each target is replaced on its own: a model that places hides only that target's
                // board and bullseye.
                if (MeshyWorld.Put(root, "e_diana", MeshyWorld.Fit.Height,
                    new Bounds(new Vector3(dp.x, 1.4f, dp.z), new Vector3(2f, 2.4f, 2f)), 180f, 1f) != null)
                { MeshyWorld.Hide(board); MeshyWorld.Hide(bull); }
            }
        }

        // ------------------------------------------------------------------
        public void Open(GameManager gm)
        {
            // Resets the list scroll, frees the cursor, and clears the deployed beast's input so
            // held keys do not keep driving it behind the panel.
            IsOpen = true;
            scroll = Vector2.zero;
            gm.SetCursorLocked(false);
            if (gm.Deployed != null) gm.Deployed.input.Clear();
            Sfx.Play2D(Sfx.Click, 1f);
        }

        public void Close(GameManager gm)
        {
            // Close can be called again safely: once closed it does not relock the cursor.
            if (!IsOpen) return;
            IsOpen = false;
            gm.SetCursorLocked(true);
        }

        private Vector2 scroll;

        // ------------------------------------------------------------------
        private void OnGUI()
        {
            if (VideoTour.CleanHud) return;
            var gm = GameManager.Instance;
            if (gm == null || gm.Profile == null || gm.InTitle) return;

            // While closed, only the world label can be drawn.
            if (!IsOpen) { WorldLabel(gm); return; }

            UIKit.Begin();
            GUI.depth = 1;
            PlayerProfile p = gm.Profile;
            float sw = UIKit.W, sh = UIKit.H;
            float w = 980f, h = 760f;
            // Centered on screen, but the top never goes above 40. Example: height 700 gives (700
            // - 760) / 2 = -30, raised to 40.
            var r = new Rect((sw - w) / 2f, Mathf.Max(40f, (sh - h) / 2f), w, h);
            UIKit.Fill(new Rect(0, 0, sw, sh), new Color(0, 0, 0, 0.5f));
            GUI.Box(r, GUIContent.none, UIKit.Panel);
            // A 6-wide strip down the left edge of the panel in the current rank's color.
            UIKit.Fill(new Rect(r.x, r.y, 6f, r.height), Ranks.ColorOf(p));

            GUILayout.BeginArea(new Rect(r.x + 30f, r.y + 20f, r.width - 60f, r.height - 40f));

            int idx = Ranks.Rank(p);
            GUILayout.Label("<b>" + UIKit.Col(L.T("CAMPO DE PRUEBAS"), new Color(0.45f, 0.75f, 1f)) + L.T("</b>  · Cuerpo de Pilotos"), UIKit.Big);
            GUILayout.BeginHorizontal();
            Ranks.DrawInsignia(GUILayoutUtility.GetRect(40f, 30f, GUILayout.Width(40f), GUILayout.Height(30f)), p);
            GUILayout.Space(10f);
            GUILayout.Label(L.T("Tu rango: <b>") + UIKit.Col(Ranks.Names[idx], Ranks.ColorOf(p)) + "</b>  " + UIKit.Col("(" + Ranks.GroupNames[Ranks.Group[idx]] + ")", Color.gray)
                + L.T("     Méritos: <b>") + p.merits + "</b>", UIKit.Label);
            GUILayout.EndHorizontal();
            GUILayout.Label(UIKit.Col(
                L.T("El rango no da estadísticas: muestra los desafíos que superaste. Para subir junta los Méritos y aprueba el examen. ")
                + L.T("Méritos: misión de historia 15 · jefe de mundo, titán o Leviatán 20 · mazmorra 6/12/18 · defensa 8 · Alfa de zona 5 · logro 5 · encargo 3 · duelo 2 ")
                + L.T("(completos 3 veces al día por actividad; después, la mitad)."),
                Color.gray), UIKit.Small);

            GUILayout.Space(8f);
            // The state picks the branch below. exam and next describe the rank above the current
            // one and are only read when the state is not MaxRank.
            Ranks.ExamState state = Ranks.CanTake(p, out Ranks.ExamDef exam, out int next);
            GUILayout.BeginVertical(UIKit.Panel);
            // With idx 13 or higher the top-rank message shows; otherwise the demo-limit message
            // shows.
            if (state == Ranks.ExamState.MaxRank)
            {
                GUILayout.Label(idx >= 13 ? L.T("<b>Llegaste al rango más alto.</b> ¡Mi general!") : L.T("<b>Rango máximo de la demo.</b> En la versión completa sigues hasta General de División."), UIKit.Label);
            }
            else
            {
                GUILayout.Label(L.T("Siguiente: <b>") + UIKit.Col(Ranks.Names[next], Ranks.GroupColors[Ranks.Group[next]]) + L.T("</b>  —  examen: <b>") + exam.name + "</b>", UIKit.Label);
                int need = Ranks.MeritsFor[next];
                // The merit bar is clamped to full. Example: 30 of 20 merits shows 20 / 20, and a
                // need of 0 draws a full bar.
                int have = Mathf.Min(p.merits, need);
                Rect m = GUILayoutUtility.GetRect(400f, 14f, GUILayout.Height(14f));
                UIKit.Fill(m, new Color(0.15f, 0.15f, 0.17f));
                UIKit.Fill(new Rect(m.x, m.y, m.width * (need > 0 ? (float)have / need : 1f), m.height), Ranks.GroupColors[Ranks.Group[next]]);
                GUILayout.Label(L.T("Méritos ") + have + " / " + need, UIKit.Small);

                string kindText = exam.kind == Ranks.ExamKind.Seals ? L.T("Cripta de examen (sellos en orden, sin Cavador)") : exam.kind == Ranks.ExamKind.Defense ? L.T("Defensa de puesto: 3 generadores, 6 oleadas") : exam.kind == Ranks.ExamKind.Council ? L.T("Simulacro: escuadrón de Varkos y después Némesis en furia") : L.T("Mazmorra: ") + DungeonSystem.Names[exam.dungeon];
                GUILayout.Label(
                    (exam.big ? UIKit.Col(L.T("EXAMEN GRANDE · "), new Color(1f, 0.75f, 0.3f)) : "")
                    + kindText + L.T(" · Nv ") + exam.Level + "   "
                    + UIKit.Col(L.T("Reglas: ") + Ranks.RulesText(exam), new Color(0.85f, 0.85f, 0.6f)), UIKit.Small);
                int best = Ranks.Best(p, next);
                GUILayout.Label(UIKit.Col(L.T("Intentos hoy: ") + Ranks.TriesLeft(p, next) + "/" + Ranks.TriesPerDay
                    + (best > 0 ? L.T("   · Mejor tiempo: ") + Ranks.Clock(best) : ""), Color.gray), UIKit.Small);

                GUILayout.BeginHorizontal();
                GUILayout.FlexibleSpace();
                // The first failing check names the button: tries, then merits, then piloting,
                // then companions. Any reason disables the button.
                string blocked = state == Ranks.ExamState.NoTries ? L.T("Sin intentos hoy")
                               : state == Ranks.ExamState.NoMerits ? L.T("Faltan Méritos")
                               : !gm.Piloting ? L.T("Sube a tu bestia")
                               : gm.Companions.Count < exam.minCompanions ? L.T("Lleva ") + exam.minCompanions + L.T(" compañeras") : null;
                GUI.enabled = blocked == null;
                // The scheduled action uses this copy of next to enter the exam.
                int nx = next;
                if (blocked == null) blocked = L.T("<b>Presentar examen</b>");
                if (GUILayout.Button(blocked, UIKit.Button, GUILayout.Width(300f), GUILayout.Height(50f)))
                {
                    // Se cierra el panel y el examen se arma después, fuera de OnGUI.
                    pending = () => { Close(gm); if (gm.Dungeon != null) gm.Dungeon.TryEnterExam(gm, nx); };
                }
                // GUI is re-enabled so the rank list and the close button are not left disabled.
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
            GUILayout.EndVertical();

            GUILayout.Space(6f);
            GUILayout.Label(L.T("<b>Escalafón</b>"), UIKit.Label);
            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(300f));
            for (int i = 0; i < Ranks.Count; i++)
            {
                // A rank counts as reached when it is at or below the current index. Ranks past
                // MaxRank get the full-version tag, and e is null for ranks without an exam.
                bool got = i <= idx, beyond = i > Ranks.MaxRank;
                Ranks.ExamDef e = Ranks.Exams[i];
                GUILayout.Label("<b>" + UIKit.Col(Ranks.Names[i], got ? Ranks.GroupColors[Ranks.Group[i]] : Color.white) + "</b>"
                    + UIKit.Col("   " + Ranks.MeritsFor[i] + L.T(" Méritos") + (e != null ? " · " + e.name + L.T(" (Nv ") + e.Level + ")" : ""), Color.gray)
                    + (i > 0 ? UIKit.Col("   → " + Ranks.Reward(i), new Color(0.7f, 0.8f, 0.7f)) : "")
                    + (got ? UIKit.Col(L.T("   · logrado"), Ranks.GroupColors[Ranks.Group[i]]) : "")
                    + (beyond ? UIKit.Col(L.T("   (versión completa)"), new Color(1f, 0.6f, 0.4f)) : ""), UIKit.Small);
            }
            GUILayout.EndScrollView();
            GUILayout.FlexibleSpace();
            // The click only schedules Close, so the panel shuts after the GUI pass.
            if (GUILayout.Button(L.T("Cerrar  [E / Esc]"), UIKit.Button, GUILayout.Height(44f)))
                pending = () => Close(gm);
            GUILayout.EndArea();
        }

        // Cartel sobre el puesto cuando estás cerca.
        private void WorldLabel(GameManager gm)
        {
            if (gm.HangarOpen || gm.DialogOpen) return;
            Camera cam = Camera.main;
            // The label is hidden when the player is more than 60 units from the post.
            if (cam == null || Vector3.Distance(gm.PlayerPosition, center) > 60f) return;
            Vector3 sp = cam.WorldToScreenPoint(center + Vector3.up * (9.5f));
            // A z of 0 or less means the point is behind the camera.
            if (sp.z <= 0f) return;
            UIKit.Begin();
            float s = UIKit.Scale;
            GUIStyle st = UIKit.Variant(UIKit.Small, TextAnchor.MiddleCenter);
            // Screen y is flipped for GUI space and divided by the UI scale, then a 320 by 24 box
            // is centered on the point.
            GUI.Label(new Rect(sp.x / s - 160f, (Screen.height - sp.y) / s - 12f, 320f, 24f), UIKit.Col(L.T("CAMPO DE PRUEBAS · rangos"), new Color(0.45f, 0.75f, 1f)), st);
        }
    }
}
