/*
 * Draws two hangar screens with Unity's immediate-mode GUILayout: a per-beast talent tree, and a
 * core panel covering level, purity, pilot sync, fusion, evolution and final stats. Both screens
 * start from BeastPicker and Target, and they stop after a hint when no beast is targeted. Both
 * re-read the beast through static helpers (Talents, Progression, BeastStats) on every GUI pass.
 * Every state-changing button shown here hands its GameManager call to Do as a lambda. The rest of
 * the file declares the class's mutable UI state, the AppendDelta helper, and the navigation enums
 * and their parallel name tables.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    public partial class HangarUI : MonoBehaviour
    {
        // ---------- TALENTOS (árbol por bestia) ----------
        void DrawTalents(GameManager gm)
        {
            BeastPicker(gm);
            var d = Target(gm);
            // With no target, only the hint is drawn and the method returns, so nothing below ever
            // runs with a null beast.
            if (d == null) { GUILayout.Label(L.T("Elige una bestia activa en \"Mis bestias\"."), UIKit.Label); return; }
            // avail is read once and sets both the number and its colour: GoalColor when above
            // zero, muted otherwise.
            int avail = Talents.Available(d);

            GUILayout.BeginHorizontal();
            // BeastImage writes the image's aspect ratio into ar, which is handed straight to
            // LayoutImage together with the 120 by 80 size.
            float ar; UIKit.LayoutImage(ArtLibrary.BeastImage(d, out ar), 120, 80, ar, false);
            GUILayout.Space(12);
            GUILayout.BeginVertical();
            GUILayout.Label("<b>" + d.DisplayName + "</b>  " + UIKit.Col(L.T("Nv ") + d.level, UIKit.Muted), UIKit.Big);
            // The evolution bonus (EvolvedBonusPoints) appears in the note only when d.evolved is
            // true.
            GUILayout.Label(L.T("Puntos disponibles: ") + UIKit.Col("<b>" + avail + "</b>", avail > 0 ? MiniMap.GoalColor : UIKit.Muted) + UIKit.Col(L.T("   (1 por nivel") + (d.evolved ? " + " + Talents.EvolvedBonusPoints + L.T(" por evolución") : "") + ")", UIKit.Muted), UIKit.Label);
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            int rcost = Talents.ResetCost(d);
            // Reset is clickable only when at least one point is spent and the credits cover
            // ResetCost. GUI.enabled is global GUI state, so it is set back to true right after
            // the button, or every later control would stay greyed out.
            GUI.enabled = Talents.Spent(d) > 0 && gm.Profile.credits >= rcost;
            { var d2 = d; if (GUILayout.Button(L.T("Reiniciar talentos\n(") + rcost + L.T(" cr)"), UIKit.Button, GUILayout.Width(200), GUILayout.Height(56))) Do(() => gm.ResetTalents(d2)); }
            GUI.enabled = true;
            GUILayout.EndHorizontal();

            GUILayout.Label(UIKit.Col(L.T("Cada bestia tiene su propio árbol. Los escalones de abajo se abren al invertir puntos en esa rama. No alcanza para todo: especialízate."), UIKit.Muted), UIKit.Small);
            GUILayout.Space(6);

            DrawAbilities(gm, d); // habilidades especiales (al inicio)
            GUILayout.Space(10);

            GUILayout.BeginHorizontal();
            // Enum.GetValues yields the branches in ascending order of their underlying values,
            // giving one ColW(3)-wide column per branch.
            foreach (TalentBranch br in System.Enum.GetValues(typeof(TalentBranch)))
            {
                GUILayout.BeginVertical(GUILayout.Width(ColW(3)));
                Color bc = Talents.BranchColor(br);
                GUILayout.Label("<b>" + UIKit.Col(Talents.BranchName(br).ToUpper(), bc) + "</b>  " + UIKit.Col(Talents.SpentInBranch(d, br) + " pts", UIKit.Muted), UIKit.Big);
                // For each tier from 1 to MaxTier, the whole Talents.All list is scanned for this
                // branch and tier. Position comes from the tier first, and list order only decides
                // placement within a tier.
                for (int tier = 1; tier <= Talents.MaxTier; tier++)
                {
                    // The notice is printed once per column, just above tier 6. If MaxTier were
                    // below 6 it would never show.
                    if (tier == 6) GUILayout.Label(UIKit.Col(L.T("— Escalones avanzados: en los que dicen ELIGE, solo uno de los dos —"), UIKit.Muted), UIKit.Small);
                    foreach (var tf in Talents.All)
                        if (tf.branch == br && tf.tier == tier) DrawTalent(gm, d, tf, bc);
                }
                GUILayout.EndVertical();
                GUILayout.Space(8);
            }
            GUILayout.EndHorizontal();
        }

        void DrawTalent(GameManager gm, BeastData d, TalentDef t, Color bc)
        {
            // Rank, tier lock and CanLearn are queried separately. The why text filled by CanLearn
            // is used by both footnotes at the end of the panel.
            int rank = Talents.Rank(d, t.id);
            bool lockTier = !Talents.TierUnlocked(d, t);
            string why;
            bool can = Talents.CanLearn(d, t, out why);

            GUILayout.BeginVertical(UIKit.Panel);
            GUILayout.BeginHorizontal();
            string nm = (t.tier == 5 || t.tier == 10 ? "» " : "") + t.name; // marcar los escalones definitivos
            // Locked takes precedence and gives a muted name; otherwise a maxed talent gets the
            // branch colour and the rest are white. Example: rank 3 of maxRank 3 on an unlocked
            // tier shows in bc.
            Color nc = lockTier ? UIKit.Muted : rank >= t.maxRank ? bc : Color.white;
            GUILayout.Label("<b>" + UIKit.Col(nm, nc) + "</b>", UIKit.Label);
            GUILayout.FlexibleSpace();
            // The counter reads like "2/5" and takes the branch colour once any rank is learned.
            GUILayout.Label(UIKit.Col(rank + "/" + t.maxRank, rank > 0 ? bc : UIKit.Muted), UIKit.Label, GUILayout.Width(44));
            // invertir un punto en un talento ES la elección final de ese escalón (no pides permiso en cada subida)
            GUI.enabled = can;
            { var tc = t; if (GUILayout.Button("+", UIKit.Button, GUILayout.Width(40), GUILayout.Height(30))) Do(() => gm.LearnTalent(d, tc)); }
            // Restores GUI.enabled so the description and the next talent panel are not drawn
            // disabled.
            GUI.enabled = true;
            GUILayout.EndHorizontal();

            GUILayout.Label(UIKit.Col(t.desc, lockTier ? UIKit.Muted : new Color(0.8f, 0.84f, 0.88f)), UIKit.Small);
            // At most one footnote is shown. The lock reason wins; otherwise, for an unranked
            // talent whose ChosenRival is non-null, the CanLearn message is shown in muted colour.
            if (lockTier)
                GUILayout.Label(UIKit.Col(L.T("Bloqueado: ") + why, new Color(1f, 0.6f, 0.4f)), UIKit.Small);
            else if (rank == 0 && Talents.ChosenRival(d, t) != null)
                GUILayout.Label(UIKit.Col(why, UIKit.Muted), UIKit.Small);
            GUILayout.EndVertical();
        }

        // ---------- NÚCLEO Y SINCRONÍA ----------
        void DrawCore(GameManager gm)
        {
            var p = gm.Profile;
            BeastPicker(gm);
            var d = Target(gm);
            if (d == null) { GUILayout.Label(L.T("Elige una bestia activa en \"Mis bestias\"."), UIKit.Label); return; }
            // The computed stats are used only by the final statistics panel at the bottom.
            BeastStats s = BeastStats.Compute(d);
            SpeciesDef sp = Catalog.GetSpecies(d.speciesId);
            int maxLv = Progression.MaxLevel(d);

            GUILayout.BeginHorizontal();
            float ar; UIKit.LayoutImage(ArtLibrary.BeastImage(d, out ar), 210, 140, ar, false);
            GUILayout.Space(14);
            GUILayout.BeginVertical();
            GUILayout.Label("<b>" + d.DisplayName + "</b>  " + UIKit.Col(sp.animal, UIKit.Muted), UIKit.Title);
            GUILayout.Label(sp.description, UIKit.Small);
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();

            // Núcleo
            GUILayout.BeginVertical(UIKit.Panel);
            GUILayout.Label(L.T("<b>NÚCLEO</b> — nivel ") + d.level + " / " + maxLv, UIKit.Big);
            Rect xr = GUILayoutUtility.GetRect(100, 22, GUILayout.ExpandWidth(true));
            float need = Progression.XpToNext(d.level);
            // At or above maxLv the bar is full and carries the limit text; otherwise it fills xp
            // / need. Example: xp 150 with need 300 fills half and reads "150 / 300 XP".
            UIKit.Bar(xr, d.level >= maxLv ? 1f : d.xp / need, new Color(0.6f, 0.4f, 1f), d.level >= maxLv ? L.T("Al límite de su pureza") : Mathf.RoundToInt(d.xp) + " / " + Mathf.RoundToInt(need) + " XP");
            GUILayout.Label(L.T("El núcleo gana experiencia derrotando bestias salvajes. Cada nivel mejora vida, potencia de fuego, defensa y capacidad de carga."), UIKit.Small);
            GUILayout.Space(4);
            GUILayout.Label(L.T("<b>Pureza ") + d.purity + " / " + Progression.MaxPurity + L.T("</b> — limita el nivel máximo (") + maxLv + ").", UIKit.Label);
            // The purify button exists only while purity is below MaxPurity, so a fully purified
            // core shows just the header line.
            if (d.purity < Progression.MaxPurity)
            {
                int cf = Progression.PurityCostFragments(d.purity), cc = Progression.PurityCostCredits(d.purity);
                int cm = Progression.PurityCostMat(d.purity), mi = Progression.PurityMatIndex(d.purity);
                // All costs depend on the current purity. The material check is skipped when cm <=
                // 0, so such a step needs only fragments and credits, and its label omits the
                // material.
                GUI.enabled = p.fragments >= cf && p.credits >= cc && (cm <= 0 || RegionMats.Get(p, mi) >= cm);
                { var d2 = d; if (GUILayout.Button(L.T("Purificar núcleo → nivel máx. ") + Progression.CapAt(d.purity + 1) + "   (" + cc + L.T(" cr + ") + cf + L.T(" fragmentos") + (cm > 0 ? " + " + cm + " " + RegionMats.Name(mi) : "") + ")", UIKit.Button, GUILayout.Height(40))) Do(() => gm.UpgradePurity(d2)); }
                GUI.enabled = true;
            }
            GUILayout.EndVertical();

            // Sincronía
            GUILayout.BeginVertical(UIKit.Panel);
            // Sync is shown with one decimal, and the bar divides it by 100, treating it as a
            // 0–100 percentage.
            GUILayout.Label(L.T("<b>SINCRONÍA CON EL PILOTO</b> — ") + d.sync.ToString("F1") + "%", UIKit.Big);
            UIKit.Bar(GUILayoutUtility.GetRect(100, 22, GUILayout.ExpandWidth(true)), d.sync / 100f, new Color(1f, 0.8f, 0.2f), null);
            GUILayout.Label(L.T("Sube pilotando (+3% por minuto en movimiento) y con cada derribo (+2%). Baja 10% si tu bestia es derribada. ") +
                L.T("Da hasta +10% de velocidad y +15% de fuego."), UIKit.Small);
            // Each milestone line goes through UIKit.Ok with its threshold test, and
            // Abilities.Get(sp, 3) supplies the ability name.
            GUILayout.Label(UIKit.Ok(d.sync >= Progression.SpecialSync, L.T("50%: desbloquea la habilidad ") + Abilities.Get(sp, 3).name + L.T(" (Talentos → Habilidades)")), UIKit.Label);
            GUILayout.Label(UIKit.Ok(d.sync >= Progression.OverdriveSync, L.T("100%: Sobrecarga [R] — daño x2, velocidad x1.4, energía infinita 10 s")), UIKit.Label);
            GUILayout.EndVertical();

            // Fusión
            DrawFusion(gm, d);

            // Evolución
            GUILayout.BeginVertical(UIKit.Panel);
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical();
            GUILayout.Label(L.T("<b>EVOLUCIÓN</b> ") + (d.evolved ? UIKit.Col(L.T("— DESPERTADA"), new Color(1f, 0.85f, 0.3f)) : ""), UIKit.Big);
            if (d.evolved)
            {
                GUILayout.Label(L.T("Tu bestia ya liberó el poder de un núcleo antiguo: +35% vida, fuego y energía, +25% tamaño, +10 capacidad."), UIKit.Small);
                if (EvoRoutes.Enabled)
                {
                    // evoRoute is clamped to 0–2 before indexing Names, Glow and Desc, so
                    // out-of-range stored values read as route 0 or 2 (-1 becomes 0, 5 becomes 2)
                    // rather than indexing past the arrays.
                    int r = Mathf.Clamp(d.evoRoute, 0, 2);
                    GUILayout.Label(L.T("Ruta: <b>") + UIKit.Col(EvoRoutes.Names[r], EvoRoutes.Glow[r]) + "</b>  " + UIKit.Col(EvoRoutes.Desc[r], UIKit.Muted), UIKit.Label);
                    GUILayout.Label(UIKit.Col(L.T("La ruta del Despertar es para siempre: ya no se cambia ni regresa a la Clásica."), UIKit.Muted), UIKit.Small);
                }
            }
            else
            {
                GUILayout.Label(L.T("Despiértala venciendo a su Eco en la ") + L.T("Torre del Eco") + L.T(": +35% vida, fuego y energía, +25% tamaño y su forma Ω."), UIKit.Small);
                GUILayout.Label(UIKit.Ok(d.level >= Progression.AwakenLevel, L.T("Nivel ") + Progression.AwakenLevel + L.T(" (núcleo purificado)")), UIKit.Label);
                GUILayout.Label(UIKit.Ok(Ranks.Rank(p) >= Progression.AwakenRank, L.T("Rango ") + Ranks.Names[Progression.AwakenRank] + L.T(" o más")), UIKit.Label);
                // Progress counts are capped with Mathf.Min. Example: 7 dungeons against a
                // requirement of 5 displays "5/5".
                GUILayout.Label(UIKit.Ok(d.bondDungeons >= Progression.AwakenBond && d.bondCrypts >= Progression.AwakenBondCrypts, L.T("Vínculo: ") + Mathf.Min(d.bondDungeons, Progression.AwakenBond) + "/" + Progression.AwakenBond + L.T(" mazmorras con ella desplegada (") + Mathf.Min(d.bondCrypts, Progression.AwakenBondCrypts) + L.T("/1 Cripta)")), UIKit.Label);
                GUILayout.Label(UIKit.Ok(d.sync >= Progression.OverdriveSync, L.T("Sincronía 100%")), UIKit.Label);
                GUILayout.Label(UIKit.Ok(p.resonantCores >= 1 && p.ancientCores >= Progression.AwakenAncientCores, L.T("1 Núcleo Resonante (Guardián de la Cripta) + ") + Progression.AwakenAncientCores + L.T(" Núcleos Antiguos · se cobran solo si gana")), UIKit.Label);
                // AwakenAttemptCost writes the credit and fragment costs into cc and cf. The spec
                // == 3 suffix only adds a label to the line.
                int cc, cf; Progression.AwakenAttemptCost(p, false, out cc, out cf);
                GUILayout.Label(UIKit.Ok(p.credits >= cc && p.fragments >= cf, cc + L.T(" créditos + ") + cf + L.T(" fragmentos por intento (aunque pierda)") + (p.spec == 3 ? L.T(" · Domador −30 %") : "")), UIKit.Label);
                GUILayout.Label(UIKit.Col(L.T("Va sola: sin compañeras, sin cambiar de bestia, sin torretas, aparatos ni kits; sí con sus armas, armaduras y piezas. ") +
                    L.T("Si pierde, su sincronía baja a 50 % y pierde 2 mazmorras del vínculo. Elige bien: la ruta es para siempre."), UIKit.Muted), UIKit.Small);
                // A prepared trial is recorded on the profile by beast uid, so the ready note
                // appears only on the matching beast. Its route index is clamped the same way.
                if (p.awakenUid == d.uid)
                    GUILayout.Label(UIKit.Col(L.T("Prueba lista: ") + EvoRoutes.Names[Mathf.Clamp(p.awakenRoute, 0, 2)] + L.T(". Despliégala y entra a la ") + L.T("Torre del Eco") + ".", UIKit.Accent), UIKit.Small);
                // One CanEvolve result enables or disables every prepare button below.
                string er; GUI.enabled = Progression.CanEvolve(d, p, out er);
                { var d2 = d; string[] ste = { L.T("pelea normal contra su Eco"), L.T("gánale antes de ") + TowerSystem.FuriaTime + " s", L.T("aguanta ") + TowerSystem.TitanTime + L.T(" s de oleadas") };
                  // Only route 0 gets a button when EvoRoutes is disabled; otherwise routes 0
                  // through 2 do, matching ste's three entries by index. Each iteration copies o
                  // into its own local r, so every lambda prepares its own route.
                  for (int o = 0; o <= (EvoRoutes.Enabled ? 2 : 0); o++)
                    { int r = o;
                      GUILayout.BeginHorizontal(); if (GUILayout.Button(L.T("PREPARAR PRUEBA · ") + EvoRoutes.Names[o], UIKit.Button, GUILayout.Width(300), GUILayout.Height(40))) Do(() => gm.PrepareAwakening(d2, r));
                      GUILayout.Label(UIKit.Col(EvoRoutes.Desc[o] + L.T(" Prueba: ") + ste[o] + ".", EvoRoutes.Glow[o]), UIKit.Small); GUILayout.EndHorizontal(); } }
                GUI.enabled = true;
            }
            GUILayout.EndVertical();
            GUILayout.Space(12);
            GUILayout.BeginVertical(GUILayout.Width(220));
            // The species name falls back to the raw speciesId when the catalog lookup returns
            // null.
            var spM = Catalog.GetSpecies(d.speciesId);
            string nm = spM != null ? spM.name : d.speciesId;
            // An evolved beast shows just the form image of its clamped route. An unevolved one
            // shows every available route's form, keyed "o" plus the route number.
            if (MeshyBeasts.Enabled)
            {
                if (d.evolved)
                { int rt = Mathf.Clamp(d.evoRoute, 0, 2); UIKit.LayoutImage(ArtLibrary.FormImage(d.speciesId, "o" + rt), 220, 147, 1.5f, false); GUILayout.Label(UIKit.Col(nm + " Ω · " + EvoRoutes.Names[rt], EvoRoutes.Glow[rt]), UIKit.Small); }
                else for (int rt = 0; rt <= (EvoRoutes.Enabled ? 2 : 0); rt++) { UIKit.LayoutImage(ArtLibrary.FormImage(d.speciesId, "o" + rt), 200, 133, 1.5f, false); GUILayout.Label(UIKit.Col(nm + " Ω · " + EvoRoutes.Names[rt], EvoRoutes.Glow[rt]), UIKit.Small); }
            }
            else
            {
                // Without MeshyBeasts a single fixed example image is shown, and only the beast
                // with speciesId "colmillo" gets its own caption.
                UIKit.LayoutImage(ArtLibrary.Get("evolucion_colmillo"), 220, 220, 1f, false);
                GUILayout.Label(UIKit.Col(d.speciesId == "colmillo" ? L.T("Colmillo Ω (forma despertada)") : L.T("Ejemplo: Colmillo Ω"), UIKit.Muted), UIKit.Small);
            }
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();

            // Stats finales
            GUILayout.BeginVertical(UIKit.Panel);
            GUILayout.Label(L.T("<b>ESTADÍSTICAS ACTUALES</b>"), UIKit.Big);
            // Per-hit damage is weapon damage times firepower, and theoretical DPS multiplies that
            // by fireRate. Example: damage 20, firepower 1.5 and fireRate 2 give 30 per hit and 60
            // DPS.
            GUILayout.Label(L.T("Vida máx. ") + Mathf.RoundToInt(s.maxHp) + L.T("     Defensa ") + Mathf.RoundToInt(s.defense) + L.T("     Velocidad ") + s.speed.ToString("F1") + L.T(" m/s     Giro ") + Mathf.RoundToInt(s.turn) + "°/s\n" +
                L.T("Energía ") + Mathf.RoundToInt(s.maxEnergy) + " (+" + s.regen.ToString("F0") + L.T("/s)     Potencia de fuego x") + s.firepower.ToString("F2") + L.T("     Salto ") + s.jump.ToString("F1") + "\n" +
                L.T("Arma: ") + s.weapon.name + " → " + Mathf.RoundToInt(s.weapon.damage * s.firepower) + L.T(" daño por impacto, ") + Mathf.RoundToInt(s.weapon.damage * s.firepower * s.weapon.fireRate) + L.T(" DPS teórico\n") +
                L.T("Peso ") + Mathf.RoundToInt(s.weight) + " / " + Mathf.RoundToInt(s.capacity) + (s.Overweight ? UIKit.Col(L.T("  (sobrepeso)"), new Color(1f, 0.4f, 0.3f)) : ""), UIKit.Label);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Appends a signed, coloured difference b − a and its label to c.s, or nothing when the
        /// change is smaller than min. Example: with fmt "0" and min 0.5, a 10, b 12.3 gives a
        /// green "+2 label"; a 10, b 9.7 adds nothing.
        /// </summary>
        static void AppendDelta(string label, float a, float b, string fmt, float min, ref DeltaLine c)
        {
            float dv = b - a; if (Mathf.Abs(dv) < min) return;
            // The trailing spaces separate consecutive deltas appended to the same DeltaLine.
            c.s += UIKit.Col((dv > 0 ? "+" : "") + dv.ToString(fmt) + " " + label, dv > 0 ? new Color(0.5f, 0.95f, 0.5f) : new Color(1f, 0.45f, 0.35f)) + "   ";
        }

        // Estado mutable de la interfaz (rellenado por los dibujadores parciales).
        float contentW = 1076;
        /// <summary>
        /// The forge starts on the Pulse weapon type, and the hangar opens on the Garaje tab.
        /// </summary>
        WeaponType forgeType = WeaponType.Pulse;
        Tab tab = Tab.Garaje;
        /// <summary>
        /// These are caches keyed by colour and by string; they are readonly references whose
        /// contents may still change.
        /// </summary>
        readonly Dictionary<Color, GUIStyle> chipStyles = new Dictionary<Color, GUIStyle>();
        readonly Dictionary<string, string> deltaCache = new Dictionary<string, string>();
        /// <summary>
        /// Starts at -1, before any slot has been picked.
        /// </summary>
        int workSlot = -1;                  // slot que se está configurando al armar
        class GearEntry { public ForgedWeapon fw; public PartDef part; public ArmorDef armor; }
        private struct DeltaLine { public string s; }
        /// <summary>
        /// Six slot labels, built once when the class is first used.
        /// </summary>
        static readonly string[] DollSlotNames = { L.T("Arma 1"), L.T("Arma 2"), L.T("Motor"), L.T("Blindaje"), L.T("Generador"), L.T("Armadura") };
        int autoCount = 4; // enemigos rivales para la auto-batalla

        // Secciones del hangar.
        enum Nav { Garaje, Equipo, Mejorar, Forja, Concesionario, Comandante, Carrera, Pueblo, Diarias, Arena, Registro, Shadow }
        /// <summary>
        /// Tab is a separate enum from Nav, with its own members and order.
        /// </summary>
        enum Tab { Concesionario, Garaje, Taller, Forja, Armaduras, Nucleo, Talentos, Arena, Pueblo, Bestiario, Diarias, Comandante, Shadow, Carrera }
        /// <summary>
        /// NavNames, NavGroupOf and the Nav enum are parallel by index: 12 entries each.
        /// </summary>
        static readonly string[] NavNames = { "Garaje y party", "Equipo", "Mejorar", "Forja", "Concesionario", "Comandante", "Rango y academias", "Pueblo", "Misiones diarias", "Arena y liga", "Registro", "Tienda Shadow" };
        static readonly string[] NavGroups = { L.T("MIS BESTIAS"), L.T("TALLER"), L.T("PILOTO"), L.T("PUEBLO Y ACTIVIDADES") };
        /// <summary>
        /// Each value indexes NavGroups, and -1 leaves Shadow outside every group. Example: Forja
        /// is Nav index 3, maps to group 1, and falls under the second group heading.
        /// </summary>
        static readonly int[] NavGroupOf = { 0, 0, 0, 1, 1, 2, 2, 3, 3, 3, 3, -1 };
        /// <summary>
        /// Pairs a display name with the action that draws that sub-section.
        /// </summary>
        struct TownSub { public string name; public System.Action draw; }
    }
}
