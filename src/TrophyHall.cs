/*
 * Builds a memorial plaza next to the town centre from the player's profile and keeps it up to
 * date. Update creates the fixed platform and ring of posts once the world and profile exist.
 * After that, every three seconds while the player is within 120 units, it compares a string key
 * of the profile's achievements with the last key and rebuilds only the children of the content
 * node when the key differs. Rebuild fills the shared label list along with the geometry, and
 * OnGUI projects those labels to the screen when the player is within 45 units.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    // PLAZA DE TROFEOS + LEYENDAS: las gestas del jugador se materializan como una plaza
    // conmemorativa junto a la ciudad-refugio: pedestal por cada gesta (Ámbar, Ciudadela,
    // Gris, titanes, legendarias…), la bestia elegida y un pedestal mayor si eres General del ejército.
    // El Prestigio (suma de gestas) se lee en el cartel de la plaza.
    public class TrophyHall : MonoBehaviour
    {
        /// <summary>
        /// root is null until BuildPlaza runs, which is what triggers that one-time build. content
        /// is the only node Rebuild clears. display is the chosen beast that Update spins.
        /// </summary>
        Transform root, content, display;
        /// <summary>
        /// Labels are anchored in world space and hold rich-text strings. Rebuild clears and
        /// refills the list, and OnGUI reads it every frame.
        /// </summary>
        readonly List<System.Collections.Generic.KeyValuePair<Vector3, string>> labels = new();
        /// <summary>
        /// lastKey starts null, so the first check in range always rebuilds. checkT counts down the
        /// seconds to the next check. center is the plaza origin in world space and is set once.
        /// </summary>
        string lastKey; float checkT; Vector3 center;

        // Suma de gestas — el "Prestigio" con el que el jugador cuenta lo que ha hecho del mapa.
        public static int Prestige(PlayerProfile p)
        {
            // For example, storyStep 10, 12 titans, one legendary, the villain beaten, 2 league
            // wins and 3 dungeon clears give 2+10+3+5+4+3 = 27, plus the raw medal values of the
            // races.
            int n = 0;
            if (p.storyStep >= 8) n++;
            if (p.storyStep >= 10) n++;
            if (p.storyStep >= 11) n++;
            // Titans and dungeon clears are capped at 10 each. Each legendary is worth 3 and each
            // league win is worth 2.
            n += Mathf.Min(p.titansKilled, 10);
            n += (p.legendaries != null ? p.legendaries.Count : 0) * 3;
            if (p.villainDefeated) n += 5;
            if (p.races != null) foreach (var r in p.races) n += r.medal;
            n += p.leagueWins * 2;
            n += Mathf.Min(p.dungeonClears, 10);
            return n;
        }

        // Clave de estado: la estatua solo se reconstruye cuando lo conseguido cambia.
        string Key(PlayerProfile p)
        {
            // Every profile field that Rebuild reads must appear here, including Rank and
            // activeBeastUid for the general's pedestal. Otherwise the plaza stays stale until
            // some other field changes. Reordering the legendaries also changes the key, which
            // matters because statue positions depend on list order.
            return p.storyStep + "|" + p.titansKilled + "|" + (p.legendaries != null ? string.Join(",", p.legendaries.ToArray()) : "")
                   + "|" + p.villainDefeated + "|" + p.leagueWins + "|" + p.dungeonClears + "|" + p.displayBeastUid
                   + "|" + RaceKey(p) + "|" + Ranks.Rank(p) + "|" + p.activeBeastUid;
        }

        static string RaceKey(PlayerProfile p)
        {
            // Concatenates track:medal pairs in list order and returns an empty string when races
            // is null.
            string s = "";
            if (p.races != null) foreach (var r in p.races) s += r.track + ":" + r.medal + ";";
            return s;
        }

        void Update()
        {
            var gm = GameManager.Instance;
            // Nothing happens until all three exist. The plaza is built on the first frame they
            // do.
            if (gm == null || gm.World == null || gm.Profile == null) return;
            if (root == null) BuildPlaza(gm);

            checkT -= Time.deltaTime;
            if (checkT <= 0f)
            {
                // The timer resets before the distance test, so the check still runs every 3
                // seconds when the player is far away. Comparing against 120 squared avoids a
                // square root.
                checkT = 3f;
                // The key is not evaluated away from the plaza, so achievements earned elsewhere
                // appear within 3 seconds of coming back.
                if ((gm.PlayerPosition - center).sqrMagnitude < 120f * 120f)
                {
                    var key = Key(gm.Profile);
                    if (key != lastKey) { lastKey = key; Rebuild(gm); }
                }
            }
            // The rotation runs every frame whatever the player's distance.
            if (display != null) display.Rotate(0f, 15f * Time.deltaTime, 0f);   // la bestia elegida gira despacio
        }

        // La plaza se sienta un poco al lado de la ciudad-refugio (offset estable).
        void BuildPlaza(GameManager gm)
        {
            var town = gm.World.townCenter;
            // The offset is fixed relative to townCenter, so the same world always puts the plaza
            // in the same place. Height is sampled only at the centre point.
            center = town + new Vector3(-14f, 0f, 32f);
            center.y = gm.GroundHeight(center);
            // BuildPlaza runs only once, because root is no longer null after this.
            var go = new GameObject("PlazaDeTrofeos"); root = go.transform;
            root.position = center;

            var stone = Mats.Solid(new Color(0.6f, 0.58f, 0.55f), 0.05f, 0.3f);
            var gold = Mats.Glow(new Color(1f, 0.8f, 0.3f), 1.6f);

            // Plataforma y pedestal central.
            MeshyWorld.Floor(Shapes.Make(PrimitiveType.Cylinder, root, new Vector3(0f, 0.1f, 0f), new Vector3(20f, 0.2f, 20f), stone),
                "plaza", Color.white, 10f);
            // The central pedestal is where Rebuild later stands the chosen beast, at local height
            // 1.2.
            MeshyWorld.Floor(Shapes.Make(PrimitiveType.Cylinder, root, new Vector3(0f, 0.6f, 0f), new Vector3(4.5f, 0.6f, 4.5f), stone), "plaza", Color.white, 4.5f);
            MeshyWorld.Put(root, "e_base_trofeo", MeshyWorld.Fit.Stretch,
                new Bounds(new Vector3(0f, 1.02f, 0f), new Vector3(4.7f, 0.4f, 4.7f)));

            // Anillo de postes con orbes doradas.
            for (int i = 0; i < 8; i++)
            {
                // Eight posts 45 degrees apart at radius 9.5. For example, i = 2 gives 90 degrees
                // and a post at (9.5, 1.5, 0).
                float ang = i * 45f * Mathf.Deg2Rad;
                var post = Shapes.Make(PrimitiveType.Cube, root,
                    new Vector3(Mathf.Sin(ang) * 9.5f, 1.5f, Mathf.Cos(ang) * 9.5f), new Vector3(0.5f, 3f, 0.5f), stone, null, false);
                // When Put returns non-null, the cube post is hidden and the orb shrinks from 0.5
                // to 0.36.
                bool stylized = MeshyWorld.Put(root, "e_poste_plaza", MeshyWorld.Fit.Stretch,
                    new Bounds(new Vector3(Mathf.Sin(ang) * 9.4f, 1.65f, Mathf.Cos(ang) * 9.4f), new Vector3(0.95f, 2.9f, 0.95f))) != null;
                if (stylized) MeshyWorld.Hide(post);
                Shapes.Make(PrimitiveType.Sphere, root,
                    new Vector3(Mathf.Sin(ang) * 9.4f, stylized ? 3.2f : 3.2f, Mathf.Cos(ang) * 9.4f), Vector3.one * (stylized ? 0.36f : 0.5f), Glows.Pulse(gold, .25f, .75f),
                    null, false);
            }

            // Keeping trophies under their own child lets Rebuild wipe them without touching the
            // fixed platform. Passing false keeps the child at root's origin.
            content = new GameObject("Trofeos").transform; content.SetParent(root, false);
        }

        // Posición y geometría compartidas por los trofeos y por las estatuas que pueblan el anillo.
        Vector3 Slot(int i, int total, float radius)
        {
            // The half-step offset keeps slots off the axes, and Max(1, total) avoids division by
            // zero. For example, i = 0 and total = 8 gives pi/8 (22.5 degrees), which at radius 7
            // is (2.68, 0, 6.47).
            float ang = (i + 0.5f) / Mathf.Max(1, total) * Mathf.PI * 2f;
            return new Vector3(Mathf.Sin(ang) * radius, 0f, Mathf.Cos(ang) * radius);
        }

        void Pedestal(Vector3 local, Material top, out Vector3 topPos)
        {
            var stone = Mats.Solid(new Color(0.45f, 0.43f, 0.42f), 0.05f, 0.3f);
            // The block is 1.2 tall and centred at 0.6, so its base sits on the slot's ground
            // level.
            var block = Shapes.Make(PrimitiveType.Cube, content, local + new Vector3(0f, 0.6f, 0f), new Vector3(1.6f, 1.2f, 1.6f), stone);
            // The model is fitted to unit bounds in the block's own space, so the block's 1.6 x
            // 1.2 x 1.6 scale stretches it. The block is hidden only when a model is placed.
            if (MeshyWorld.Put(block.transform, "d_pedestal", MeshyWorld.Fit.Stretch, new Bounds(Vector3.zero, Vector3.one)) != null)
                MeshyWorld.Hide(block);
            if (top != null) Shapes.Make(PrimitiveType.Cube, content, local + new Vector3(0f, 1.25f, 0f), new Vector3(1.7f, .1f, 1.7f), top, null, false);
            // topPos is 1.3 up, just above the 1.25 cap plate. Every caller stacks its top
            // ornament, base or statue from this point.
            topPos = local + new Vector3(0f, 1.3f, 0f);
        }

        void Rebuild(GameManager gm)
        {
            if (content == null) return;
            // Iterates backwards over the children. Destroy takes effect at the end of the frame,
            // so for this frame the old objects coexist with the ones created below.
            for (int i = content.childCount - 1; i >= 0; i--) Destroy(content.GetChild(i).gameObject);
            // display is cleared so Update stops spinning a destroyed transform when no chosen
            // beast exists.
            labels.Clear(); display = null;
            var p = gm.Profile;

            // —— 1) Gestas colectivas: un pedestal de color por cada hazaña conseguida.
            var feats = new List<KeyValuePair<string, Color>>();
            string[] guards = { L.T("Guardián Ámbar"), L.T("Guardián de la Ciudadela"), L.T("Guardián Gris") };
            // These thresholds must match the storyStep checks in Prestige.
            int[] needs = { 8, 10, 11 };
            for (int i = 0; i < 3; i++) if (p.storyStep >= needs[i]) feats.Add(new KeyValuePair<string, Color>(guards[i], new Color(.8f, .5f, 1f)));
            if (p.titansKilled > 0) feats.Add(new KeyValuePair<string, Color>(L.T("Titanes derribados: ") + p.titansKilled, new Color(1f, .3f, .25f)));
            if (p.villainDefeated) feats.Add(new KeyValuePair<string, Color>(L.T("Núcleo de Némesis"), new Color(.6f, .2f, 1f)));
            if (p.dungeonClears > 0) feats.Add(new KeyValuePair<string, Color>(L.T("Cofres de mazmorra: ") + p.dungeonClears, new Color(1f, .8f, .3f)));
            if (p.leagueWins > 0) feats.Add(new KeyValuePair<string, Color>(L.T("Copas de liga: ") + p.leagueWins, new Color(1f, .85f, .2f)));
            if (p.races != null) foreach (var r in p.races)
                if (r.medal > 0) feats.Add(new KeyValuePair<string, Color>(RaceSystem.Names[r.track] + ": " + RaceSystem.MedalName(r.medal), RaceSystem.MedalColor(r.medal)));
            for (int i = 0; i < feats.Count; i++)
            {
                // The ring uses at least 8 slots. For example, three feats occupy 22.5, 67.5 and
                // 112.5 degrees and leave the rest of the circle empty. Nine or more feats share
                // the full circle evenly.
                var featPos = Slot(i, Mathf.Max(feats.Count, 8), 7f);
                var glow = Mats.Glow(feats[i].Value, 1.8f);
                Pedestal(featPos, glow, out var top);
                // Remate luminoso de la gesta encima del pedestal.
                Shapes.Make(PrimitiveType.Sphere, content, top + Vector3.up * .6f, Vector3.one * 1f, glow, null, false);
                var featBase = Shapes.Make(PrimitiveType.Cube, content, top + Vector3.up * .15f, new Vector3(.9f, .3f, .9f), Mats.Solid(new Color(.2f, .2f, .22f), 0.15f, .3f), null, false);
                if (MeshyWorld.Put(featBase.transform, "e_base_trofeo", MeshyWorld.Fit.Stretch, new Bounds(Vector3.zero, new Vector3(1.25f,1f,1.25f))) != null) MeshyWorld.Hide(featBase);
                // root is never rotated or scaled, so center plus the local offset gives the world
                // position that OnGUI projects.
                labels.Add(new KeyValuePair<Vector3, string>(center + top + Vector3.up*1.8f, UIKit.Col(feats[i].Key, feats[i].Value)));
            }

            // —— 2) Hall de las legendarias: una estatua de cada compañera única conseguida.
            if (p.legendaries != null)
                for (int i = 0; i < p.legendaries.Count; i++)
                {
                    LegendaryDef ld = null;
                    // This is a linear search, and the last match wins. An unknown id is skipped
                    // but still uses up its index i, which leaves a gap in the row.
                    foreach (var d in LegendarySystem.All) if (d.id == p.legendaries[i]) ld = d;
                    if (ld == null) continue;
                    // Statues stand in a row at z = -12, 4 apart starting at x = -6. Index 0 is at
                    // -6 and index 3 is at 6.
                    var legPos = new Vector3(-6f + i * 4f, 0f, -12f);
                    Pedestal(legPos, Mats.Glow(new Color(1f, .85f, .3f), 1.5f), out var top);
                    Statue(Catalog.GetSpecies(ld.species), ld.paint, top, .45f);
                    labels.Add(new KeyValuePair<Vector3, string>(center + top + Vector3.up * 3f, UIKit.Col(L.T("Legendaria: ") + ld.name, new Color(1f, .85f, .3f))));
                }

            // —— 3) Tu bestia elegida: pedestal destacado con ella girando sin parar.
            var cur = p.GetBeast(p.displayBeastUid);
            if (cur != null)
            {
                var sp = Catalog.GetSpecies(cur.speciesId);
                // The statue stands on the central pedestal and is larger when evolved (0.8
                // instead of 0.65).
                display = Statue(sp, cur.paint, new Vector3(0f, 1.2f, 0f), cur.evolved ? .8f : .65f);
                labels.Add(new KeyValuePair<Vector3, string>(center + new Vector3(0f, 5.5f, 0f),
                    "<b>" + UIKit.Col(cur.DisplayName, UIKit.Accent) + "</b>"));
            }

            // —— 4) General del ejército: pedestal mayor con la pareja del piloto.
            if (Ranks.Rank(p) >= 13)
            {
                var goldGlow = Mats.Glow(new Color(1f, .82f, .3f), 1.2f);
                var officer = Mats.Solid(new Color(.55f, .42f, .22f), 0.6f, 0.5f);
                var goldBase = new Vector3(0f, 0f, 13f);
                // The pedestal follows ground lower than the plaza but is never raised. For
                // example, ground 0.5 below the centre gives y = -0.5, and ground 2 above gives 0.
                goldBase.y = Mathf.Min(0f, gm.GroundHeight(center + goldBase) - center.y);
                var gp = Shapes.Make(PrimitiveType.Cube, content, goldBase + new Vector3(0f, .8f, 0f), new Vector3(7f, 1.6f, 4f), Mats.Solid(new Color(.45f, .43f, .42f), 0.05f, .3f), null, true);
                var gpTop = Shapes.Make(PrimitiveType.Cube, content, goldBase + new Vector3(0f, 1.65f, 0f), new Vector3(7.2f, .1f, 4.2f), goldGlow, null, false);
                // Both primitives are hidden only when the general's model is placed.
                if (MeshyWorld.Put(content, "e_pedestal_general", MeshyWorld.Fit.Stretch, new Bounds(goldBase + new Vector3(0f, .29f, 0f), new Vector3(7.2f, 2.9f, 4.2f)), 180f) != null)
                {
                    MeshyWorld.Hide(gp); MeshyWorld.Hide(gpTop);
                }
                var piloto = Props.Person(content, "EstatuaGeneral", goldBase + new Vector3(-1.8f, 1.7f, 0f),
                    officer, goldGlow, officer, officer, officer, 0f, "piloto", false);
                piloto.localScale = Vector3.one * 1.6f;
                var pilotoBody = piloto.GetComponentInChildren<SkinnedMeshRenderer>();
                // When a skinned body exists, the officer material replaces its own, and both
                // animation paths are stopped so the figure stays still like a statue.
                if (pilotoBody != null)
                {
                    pilotoBody.sharedMaterial = officer;
                    var pilotoAnim = piloto.GetComponentInChildren<MeshyPersonAnim>();
                    if (pilotoAnim != null) pilotoAnim.enabled = false;
                    var pilotoAnimation = piloto.GetComponentInChildren<Animation>();
                    if (pilotoAnimation != null) foreach (AnimationState state in pilotoAnimation) state.speed = 0f;
                }
                // This uses the active beast, not displayBeastUid, which is why activeBeastUid is
                // part of Key.
                var gb = p.ActiveBeast; var gsp = gb != null ? Catalog.GetSpecies(gb.speciesId) : null;
                if (gsp != null) Statue(gsp, gb.paint, goldBase + new Vector3(1.8f, 1.7f, 0f), .4f);
                // The title is added after a separator only when it is non-empty.
                string gName = L.T("General de División") + (string.IsNullOrEmpty(p.title) ? "" : " · " + L.T(p.title));
                labels.Add(new KeyValuePair<Vector3, string>(center + goldBase + new Vector3(0f, 6.5f, 0f), UIKit.Col(gName, new Color(1f, .85f, .3f))));
            }

            // Cartel de la plaza con el Prestigio total.
            labels.Add(new KeyValuePair<Vector3, string>(center + new Vector3(0f, 8f, 0f),
                UIKit.Col(L.T("PLAZA DE TROFEOS · Prestigio ") + Prestige(p), MiniMap.GoalColor)));
        }

        // Una bestia sobre su pedestal: armadura estándar, arma de pulso y la pintura indicada.
        Transform Statue(SpeciesDef sp, int paint, Vector3 local, float size)
        {
            var go = new GameObject("Estatua_" + sp.id); var t = go.transform;
            t.SetParent(content, false); t.localPosition = local;
            // A paint of 0, or an index outside Paints.Colors, sets nextPaint to null. It is set
            // just before Build on every call.
            BeastBuilder.nextPaint = (paint > 0 && paint < Paints.Colors.Length) ? Paints.Colors[paint] : (Color?)null;
            BeastBuilder.Build(sp, Catalog.GetArmor("std"), Catalog.GetPart("w_pulse_1"), false, false, false, t, size);
            return t;
        }

        // Los cartelitos se dibujan en el IMGUI:
        void OnGUI()
        {
            if (VideoTour.CleanHud) return;
            var gm = GameManager.Instance;
            // Labels are hidden in the title screen, the hangar, dialogs, or when nothing has been
            // built.
            if (gm == null || gm.InTitle || gm.HangarOpen || gm.DialogOpen || labels.Count == 0) return;
            if (gm.IntroBeast != null && !gm.Piloting && Time.time < gm.IntroUntil) return;
            var cam = Camera.main; if (cam == null) return;
            // 45 units is well inside the 120-unit rebuild radius, so labels are usually current
            // by the time they show.
            if (Vector3.Distance(gm.PlayerPosition, center) > 45f) return;
            UIKit.Begin(); float S = UIKit.Scale;
            var sty = UIKit.Variant(UIKit.Small, TextAnchor.MiddleCenter);
            foreach (var kv in labels)
            {
                // Points with z at or below 0 are behind the camera and are skipped.
                var sp = cam.WorldToScreenPoint(kv.Key); if (sp.z <= 0f) continue;
                // Screen y points up but GUI y points down, so y is flipped and divided by
                // UIKit.Scale. The 320 x 24 box is centred on the projected point.
                GUI.Label(new Rect(sp.x / S - 160f, (Screen.height - sp.y) / S - 12f, 320f, 24f), kv.Value, sty);
            }
        }
    }
}
