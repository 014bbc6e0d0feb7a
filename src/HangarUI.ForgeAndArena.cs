/*
 * Builds the hangar's forge and arena tabs with Unity's GUILayout, rebuilding them every frame
 * from the profile held by GameManager. In the forge tab, the level of the beast returned by
 * Target decides which weapon types and armors are unlocked and what a forge costs. The current
 * choice is kept across frames in forgeSlot, forgeType and forgeArmor. Each forge button passes a
 * lambda to Do that calls a GameManager forge method with a snapshot of that choice. The arena tab
 * shows the duel, league and season panels only when their content flags are on, then the weekly
 * modifier, the rewards, the player's record and the entry button.
 */
using System.Linq;
using UnityEngine;

namespace MecaBestias
{
    public partial class HangarUI : MonoBehaviour
    {
        #region Forge
        private void DrawForge(GameManager gm)
        {
            // Both thresholds are used only in the text below: p.forgePity and p.forgeLegPity are
            // shown against them but never compared with them here.
            const int EpicPity = 40, LegendaryPity = 80;
            var p = gm.Profile;
            BeastPicker(gm);
            // Every unlock and cost on this tab follows the level of the beast Target returns.
            // With no beast, tg falls back to 1, so only items requiring level 1 or less unlock.
            var data = Target(gm);
            int tg = data != null ? data.level : 1;
            GUILayout.Label(
                L.T("Forja armas y piezas con ") + UIKit.Col(L.T("chatarra"), new Color(0.85f, 0.7f, 0.5f)) + L.T(" (la sueltan las bestias que derribas) y créditos. ") +
                L.T("Salen del nivel de la bestia elegida (") + (data != null ? data.DisplayName : "-") + "): " + UIKit.Col(L.T("") + tg + "</b>", MiniMap.GoalColor) + ".",
                UIKit.Label);
            GUILayout.Label(UIKit.Col(L.T("Chatarra "), new Color(0.85f, 0.7f, 0.5f))
                + "<b>" + p.scrap + "</b>     " + UIKit.Col(L.T("Forjas "), UIKit.Muted) + p.forgeRolls + "     "
                + UIKit.Col(L.T("Seguro de épica: "), UIKit.Muted) + p.forgePity + "/" + EpicPity
                + UIKit.Col(L.T("  (si llegas a ") + EpicPity + L.T(" sin épica o mejor, la siguiente tirada es épica)"), UIKit.Muted)
                + "\n" + UIKit.Col(L.T("Seguro de legendaria: "), UIKit.Muted) + p.forgeLegPity + "/" + LegendaryPity
                + UIKit.Col(L.T("  (cada ") + LegendaryPity + L.T(" forjas al azar sin legendaria, la siguiente es legendaria)"), UIKit.Muted),
                UIKit.Small);
            var ec = p.economy;
            // A negative ScrapPerMin means there is no rate yet. Both the rate line and the
            // play-time estimate on the forge button need it to be zero or more.
            if (ec != null && ec.ScrapPerMin >= 0f)
                GUILayout.Label(UIKit.Col(L.T("Tu ritmo (últimos ") + Mathf.RoundToInt(ec.WindowMinutes) + L.T(" min jugando): "), UIKit.Muted)
                    + UIKit.Col(ec.ScrapPerMin.ToString("0.#") + L.T(" chatarra/min"), new Color(0.85f, 0.7f, 0.5f))
                    + UIKit.Col(" · ", UIKit.Muted) + UIKit.Col(Mathf.RoundToInt(ec.CreditsPerMin) + " cr/min", UIKit.Accent)
                    + UIKit.Col(L.T("   → debajo de cada botón ves cuánto tiempo de juego te cuesta."), UIKit.Muted), UIKit.Small);
            else
                GUILayout.Label(UIKit.Col(L.T("Juega un par de minutos fuera del hangar y aquí verás tu ritmo de chatarra y créditos por minuto."), UIKit.Muted), UIKit.Small);
            GUILayout.Space(6);
            GUILayout.BeginHorizontal();
            GUILayout.Label(L.T("<b>Armas:</b>"), UIKit.Label, GUILayout.Width(90));
            // Weapon types appear in this fixed order. A type whose Forge.TypeMinLevel is above tg
            // is drawn disabled, with its required level added to the label.
            foreach (var w in new[] { WeaponType.Pulse, WeaponType.Laser, WeaponType.Missile, WeaponType.Rail })
            {
                var req = Forge.TypeMinLevel(w); bool ok = tg >= req;
                // If the selected weapon type is locked at the current level, for example after
                // switching to a lower-level beast, the selection drops back to Pulse so a locked
                // type does not stay chosen.
                if (!ok && forgeSlot == PartSlot.Weapon && forgeType == w) forgeType = WeaponType.Pulse;
                GUI.enabled = ok;
                // An armor choice overrides the slot. A weapon tab is lit only while forgeArmor is
                // null, and clicking any weapon or part tab clears forgeArmor.
                var act = forgeArmor == null && forgeSlot == PartSlot.Weapon && forgeType == w;
                if (GUILayout.Button(Forge.TypeName(w) + (ok ? "" : L.T("  (Nv ") + req + ")"), act ? UIKit.TabOn : UIKit.Tab, GUILayout.Height(38)))
                {
                    forgeSlot = PartSlot.Weapon; forgeType = w; forgeArmor = null;
                }
                // GUI.enabled is global state that applies to every control drawn after it, so it
                // is set back to true right after each gated button.
                GUI.enabled = true;
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label(L.T("<b>Piezas:</b>"), UIKit.Label, GUILayout.Width(90));
            foreach (var o in new[] { PartSlot.Engine, PartSlot.Plate, PartSlot.Generator })
            {
                if (GUILayout.Button(Forge.SlotItemName(o, WeaponType.None), (forgeArmor == null && forgeSlot == o) ? UIKit.TabOn : UIKit.Tab, GUILayout.Height(38)))
                { forgeSlot = o; forgeArmor = null; }
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label(L.T("<b>Armaduras:</b>"), UIKit.Label, GUILayout.Width(90));
            // Armor bases unlock by their catalog level. A selected armor that is out of reach at
            // tg is cleared, which returns the view to the slot and type still held in forgeSlot
            // and forgeType.
            foreach (var ar in Forge.ArmorBases)
            {
                var def = Catalog.GetArmor(ar);
                bool ok = tg >= def.level;
                if (!ok && forgeArmor == ar) forgeArmor = null;
                GUI.enabled = ok;
                if (GUILayout.Button(def.name + (ok ? "" : L.T("  (Nv ") + def.level + ")"), forgeArmor == ar ? UIKit.TabOn : UIKit.Tab, GUILayout.Height(38)))
                {
                    forgeArmor = ar;
                }
                GUI.enabled = true;
            }
            GUILayout.EndHorizontal();

            // The help line follows the same precedence as the tabs: armor first, then the
            // weapon's damage type, then the part slot.
            if (forgeArmor != null)
                GUILayout.Label(UIKit.Col(Catalog.GetArmor(forgeArmor).desc + L.T(" La rareza potencia sus ventajas y reduce sus desventajas."), UIKit.Muted), UIKit.Small);
            else if (forgeSlot == PartSlot.Weapon)
            {
                var dt = Catalog.DamageOf(forgeType);
                GUILayout.Label(UIKit.Col(L.T("Daño ") + Catalog.DamageName(dt), Catalog.DamageColor(dt)) + UIKit.Col(" — " + Catalog.StrongAgainst(dt), UIKit.Muted), UIKit.Small);
            }
            else
            {
                GUILayout.Label(UIKit.Col((forgeSlot == PartSlot.Engine ? L.T("Motor: más velocidad.") : forgeSlot == PartSlot.Plate ? L.T("Blindaje: más vida y defensa.") : L.T("Generador: más energía y regeneración.")) +
                                          L.T(" Las rarezas altas traen rasgos extra (Turbo, Reforzado, Vital, Sobrecargado, Regenerativo, Ligero)."), UIKit.Muted), UIKit.Small);
            }
            GUILayout.Space(6);
            // Gets the base cost at this level. The -1 matches the rarity argument of the random
            // forge call below, and the mold and commission buttons multiply these same two
            // numbers.
            Forge.Costs(p, tg, -1, out int c1, out int c2);
            GUILayout.BeginHorizontal();
            GUI.enabled = p.scrap >= c1 && p.credits >= c2;
            // These locals snapshot this frame's selection, so the lambdas capture them instead of
            // reading the fields whenever they run.
            var ft = forgeType; var fs = forgeSlot; var fa = forgeArmor; var lv = tg;
            string playTime = ec != null && ec.ScrapPerMin >= 0f ? "  (≈" + EconomyStats.TimeText(ec.MinutesFor(c1, c2)) + ")" : "";
            if (GUILayout.Button(L.T("<b>FORJAR AL AZAR</b>\n") + c1 + L.T(" chatarra + ") + c2 + " cr" + playTime,
                UIKit.Button, GUILayout.Width(360), GUILayout.Height(64)))
            {
                Do(() => gm.ForgeWeapon(fs, ft, lv, -1, fa));
            }
            GUI.enabled = true;
            GUILayout.Space(12);
            GUILayout.BeginVertical();
            // The rarity bonus applies only when the commander has he_ojo. Otherwise the table
            // shows Forge.Chances unchanged.
            int bonus = Commander.Has(p, "he_ojo") ? Commander.RarityBonusPct(p) : 0;
            GUILayout.Label(L.T("<b>Probabilidades</b>") + (bonus > 0 ? UIKit.Col(L.T("  (con tus bonos de Herrero: +") + bonus + "%)", new Color(1f, 0.7f, 0.3f)) : ""), UIKit.Small);
            string prob = "";
            double acc = 0;
            double shift = bonus / 100d;
            // Each rarity owns the slice [lo, hi) of a cumulative roll. With a bonus, the slice
            // ends are remapped by (x - shift) / (1 - shift) and clamped to 0..1, as if the roll
            // were lifted into [shift, 1). For example, with a 10% bonus the slice [0, 0.5)
            // becomes 0 to 0.444, so 44.4%, and [0.9, 1.0) becomes 0.889 to 1, so 11.1%. Weight
            // moves from earlier slices to later ones.
            for (int i = 0; i < Forge.Chances.Length; i++)
            {
                var rr = (Rarity)i;
                double lo = acc;
                double hi = acc + Forge.Chances[i];
                acc = hi;
                double chance = bonus > 0
                    ? System.Math.Max(0d, System.Math.Min(1d, (hi - shift) / (1d - shift)) - System.Math.Max(0d, (lo - shift) / (1d - shift)))
                    : Forge.Chances[i];
                prob += UIKit.Col(Forge.RarityName(rr) + " " + (chance * 100).ToString("0.#") + "%", Forge.RarityColor(rr)) + "   ";
            }
            GUILayout.Label(prob, UIKit.Small);
            // Both the core counter and the boolean flag count toward the number of cores shown.
            int cores = p.forgeCores + (p.forgeCore ? 1 : 0);
            if (cores > 0)
                GUILayout.Label(UIKit.Col(L.T("<b>Núcleos de forja: ") + cores + L.T("</b> · cada uno hace que tu siguiente forja al azar salga Épica o mejor."), new Color(1f, 0.7f, 0.3f)), UIKit.Small);
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            GUILayout.Space(8);
            // This row is only for the Herrero specialization, and each button inside it appears
            // only when its own commander skill is present.
            if (Commander.Is(p, Commander.Spec.Herrero))
            {
                GUILayout.BeginHorizontal();
                if (Commander.Value(p, "he_tanda") > 0)
                {
                    // A batch of three forges costs three times the base, scaled by the discount.
                    // With he_tanda 0.2 and a base of 100 scrap, it costs round(100 × 3 × 0.8) =
                    // 240.
                    float tandaMul = 1f - Commander.Value(p, "he_tanda");
                    int c1b = Mathf.RoundToInt(c1 * 3 * tandaMul), c2b = Mathf.RoundToInt(c2 * 3 * tandaMul);
                    GUI.enabled = p.scrap >= c1b && p.credits >= c2b;
                    if (GUILayout.Button(L.T("<b>FORJAR 3</b> (Tanda)\n") + c1b + L.T(" chat + ") + c2b + " cr", UIKit.Button, GUILayout.Width(260), GUILayout.Height(58)))
                        Do(() => gm.ForgeBatch(fs, ft, lv, fa));
                    GUI.enabled = true;
                }
                if (Commander.MoldUsesPerDay(p) > 0)
                {
                    // The mold forces rarity mr at mm times the base cost and is limited by the
                    // uses left today. The rarity is copied into mri as an int, so ForgeWeapon
                    // receives that index instead of -1.
                    Rarity mr = Commander.MoldRarity(p); int mm = Commander.MoldMult(p); int left = Commander.MoldUsesLeft(p);
                    GUI.enabled = left > 0 && p.scrap >= c1 * mm && p.credits >= c2 * mm;
                    // GUI.color also tints every later control, so the old colour is saved in c
                    // and restored right after this button.
                    var c = GUI.color; GUI.color = Color.Lerp(Color.white, Forge.RarityColor(mr), .5f);
                    int mri = (int)mr;
                    if (GUILayout.Button(L.T("<b>MOLDE: ") + Forge.RarityName(mr) + "</b> (×" + mm + L.T(", quedan ") + left + L.T(" hoy)\n")
                        + (c1 * mm) + L.T(" chat + ") + (c2 * mm) + " cr", UIKit.Button, GUILayout.Width(360), GUILayout.Height(58)))
                        Do(() => gm.ForgeWeapon(fs, ft, lv, mri, fa));
                    GUI.color = c; GUI.enabled = true;
                }
                if (Commander.Has(p, "he_encargo"))
                {
                    bool rOk = Commander.EncargoReady(p);
                    // The weekly commission forces Mítica at a fixed 20 times the base cost. It is
                    // enabled only when EncargoReady is true and both currencies cover that total.
                    GUI.enabled = rOk && p.scrap >= c1 * 20 && p.credits >= c2 * 20;
                    var c = GUI.color; GUI.color = Color.Lerp(Color.white, Forge.RarityColor(Rarity.Mitica), .5f);
                    if (GUILayout.Button(L.T("<b>ENCARGO: Mítica</b> (×20") + (rOk ? L.T(", 1 por semana") : L.T(", ya usado esta semana"))
                        + ")\n" + (c1 * 20) + L.T(" chat + ") + (c2 * 20) + " cr", UIKit.Button, GUILayout.Width(380), GUILayout.Height(58)))
                        Do(() => gm.ForgeWeapon(fs, ft, lv, (int)Rarity.Mitica, fa));
                    GUI.color = c; GUI.enabled = true;
                }
                GUILayout.EndHorizontal();
            }
            else
                GUILayout.Label(UIKit.Col(L.T("¿Quieres asegurar rarezas o forjar más barato? Elige la especialización de Herrero en la pestaña Comandante."), UIKit.Muted), UIKit.Small);
            GUILayout.Space(10);
            // The newest piece gets its own row only while it is still in the forged list. The
            // main loop below skips it by reference, so it is not drawn twice.
            if (gm.LastForged != null && p.forged.Contains(gm.LastForged))
            {
                GUILayout.Label(L.T("<b>Recién forjada</b>"), UIKit.Big);
                DrawForgedRow(gm, data, gm.LastForged);
                GUILayout.Space(8);
            }
            GUILayout.Label(L.T("<b>Tus piezas forjadas</b>  ") + UIKit.Col("(" + p.forged.Count + ")", UIKit.Muted), UIKit.Big);
            if (p.forged.Count == 0)
                GUILayout.Label(UIKit.Col(L.T("Todavía no has forjado nada."), UIKit.Muted), UIKit.Small);
            GUILayout.Label(UIKit.Col(L.T("Infusiones de bioma (una por pieza, el mismo tipo cuenta hasta 2 veces por bestia): "), UIKit.Muted)
                  + UIKit.Col(L.T("Ámbar"), BiomeMats.Colors[0]) + UIKit.Col(" " + BiomeMats.InfusionDesc[0] + " · ", UIKit.Muted)
                  + UIKit.Col(L.T("Magma"), BiomeMats.Colors[1]) + UIKit.Col(" " + BiomeMats.InfusionDesc[1] + " · ", UIKit.Muted)
                  + UIKit.Col(L.T("Hielo"), BiomeMats.Colors[2]) + UIKit.Col(" " + BiomeMats.InfusionDesc[2], UIKit.Muted), UIKit.Small);
            // Recipe indices run from 1 to 4, so entry 0 of Recipes.Names and Recipes.Desc is
            // never listed. The text is built every frame but shown only when the Recetas feature
            // is on.
            string rec = "";
            for (int i = 1; i <= 4; i++)
                rec += UIKit.Col(Recipes.Names[i], new Color(1f, 0.55f, 0.85f)) + UIKit.Col(" (" + Recipes.CostText(i) + "): " + Recipes.Desc[i] + "   ", UIKit.Muted);
            if (Content.On(Content.Feature.Recetas))
                GUILayout.Label(UIKit.Col(L.T("Recetas para armas (una por arma, solo cuenta el arma activa): "), UIKit.Muted) + rec, UIKit.Small);
            // showInfuse is raised only around this loop and lowered afterwards. DrawForgedRow
            // therefore sees it set for the main list, but not for rows drawn elsewhere, such as
            // the newest-piece row on later frames.
            showInfuse = true;
            foreach (var fo in SortedForged(gm, null))
                if (!ReferenceEquals(fo, gm.LastForged))
                    DrawForgedRow(gm, data, fo);
            showInfuse = false;
        }
        #endregion
        #region Arena
        /// <summary>
        /// Gets the standings from League for the current week and its progress fraction, and draws
        /// them in list order with the player's entry highlighted.
        /// </summary>
        private void DrawLeague(GameManager gm)
        {
            var p = gm.Profile;
            int wk = League.CurrentWeek();
            float progress = League.WeekProgress();
            var standings = League.Standings(p, wk, progress);
            GUILayout.BeginVertical(UIKit.Panel);
            // Remaining time comes from the week's progress. At progress 0.6 there are 2.8 days
            // left, shown as "2 d 19 h" (0.8 × 24 = 19.2, floored). Below one day only hours
            // appear, so 0.7 days shows "16 h".
            float daysLeft = (1f - progress) * 7f;
            GUILayout.Label(L.T("<b>LIGA SEMANAL DE PILOTOS</b>  ") + UIKit.Col(L.T("termina en ") + (daysLeft >= 1f ? Mathf.FloorToInt(daysLeft) + " d " : "") + Mathf.FloorToInt(daysLeft % 1f * 24f) + " h", UIKit.Muted), UIKit.Big);
            GUILayout.Label(UIKit.Col(L.T("Puntos: rival vencido 100×su rango · titán 200 · mazmorra 120/240/360 · medalla de carrera 30/60/90 · arena 10 por oleada. ")
                + L.T("Los rivales suman puntos solos durante la semana. El lunes recibes el premio de tu puesto."), UIKit.Muted), UIKit.Small);
            for (int i = 0; i < standings.Count; i++)
            {
                var entry = standings[i];
                // Positions past the end of either prize table reuse that table's last entry, so
                // every rank shows a prize.
                string prize = League.PrizeCredits[Mathf.Min(i, League.PrizeCredits.Length - 1)] + L.T(" cr + pieza ") + Forge.RarityName(League.PrizeItem[Mathf.Min(i, League.PrizeItem.Length - 1)]);
                GUILayout.Label((i + 1) + ". " + (entry.player ? "<b>" + UIKit.Col(entry.name, UIKit.Accent) + "</b>" : entry.name) + "   "
                    + UIKit.Col(entry.points + " pts", UIKit.Cyan) + UIKit.Col("   → " + prize, UIKit.Muted), UIKit.Label);
            }
            GUILayout.Label(UIKit.Col(L.T("Ligas ganadas: ") + p.leagueWins, MiniMap.GoalColor), UIKit.Small);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Duels, the league and the season panel are each gated by content flags, and the season
        /// needs both Liga and Temporadas. The arena block below is always drawn.
        /// </summary>
        private void DrawArena(GameManager gm)
        {
            var p = gm.Profile;
            // The weekly modifier index selects from both the name array and the hint array.
            int mod = ArenaSystem.WeeklyModifier;
            if (Content.On(Content.Feature.Duelos))
            {
                DuelSystem.DrawPanel(gm, Do);
                GUILayout.Space(10);
            }
            if (Content.On(Content.Feature.Liga))
            {
                DrawLeague(gm);
                GUILayout.Space(10);
            }
            if (Content.On(Content.Feature.Liga) && Content.On(Content.Feature.Temporadas))
            {
                League.DrawSeason(gm);
                GUILayout.Space(10);
            }
            GUILayout.Label(L.T("<b>ARENA DE DESAFÍOS</b>"), UIKit.Title);
            GUILayout.Label(L.T("Oleadas de bestias cada vez más fuertes en una plataforma cerrada. Entre oleadas puedes salir con todo lo ganado (tecla E). ")
                + L.T("Si tu bestia cae, también conservas lo ganado."), UIKit.Label);
            GUILayout.Space(6);
            GUILayout.BeginVertical(UIKit.Panel);
            GUILayout.Label(L.T("Modificador de esta semana: ") + UIKit.Col("<b>" + ArenaSystem.ModifierNames[mod] + "</b>", UIKit.Accent), UIKit.Big);
            GUILayout.Label(UIKit.Col(ArenaSystem.ModifierHints[mod], UIKit.Muted), UIKit.Label);
            GUILayout.EndVertical();
            GUILayout.Space(6);
            GUILayout.BeginVertical(UIKit.Panel);
            GUILayout.Label(L.T("<b>Recompensas</b>"), UIKit.Big);
            GUILayout.Label(L.T("· Cada oleada: créditos y chatarra (más mientras más avances).\n")
                + L.T("· Cada 5 oleadas: jefe, fragmentos y reparación de emergencia (+30% vida).\n")
                + L.T("· Oleada 10: pieza forjada ") + UIKit.Col(L.T("Rara"), Forge.RarityColor(Rarity.Rara))
                + " · 15: " + UIKit.Col(L.T("Épica"), Forge.RarityColor(Rarity.Epica))
                + " · 20: " + UIKit.Col(L.T("Legendaria"), Forge.RarityColor(Rarity.Legendaria))
                + " · 25+: " + UIKit.Col(L.T("Mítica"), Forge.RarityColor(Rarity.Mitica)), UIKit.Label);
            GUILayout.Label(L.T("Los enemigos empiezan 3 niveles por debajo de tu bestia activa y suben 1 nivel por oleada. Tu compañera entra contigo."), UIKit.Small);
            GUILayout.EndVertical();
            GUILayout.Space(6);
            GUILayout.Label(L.T("Récord: ") + UIKit.Col("<b>" + p.arenaBest + L.T("</b> oleadas"), MiniMap.GoalColor) + L.T("     Intentos: ") + p.arenaRuns, UIKit.Label);
            GUILayout.Space(8);
            // Entering needs a deployed beast. Without one the button stays disabled and a hint
            // points to the beasts tab.
            bool deployed = gm.Deployed != null;
            GUI.enabled = deployed;
            if (GUILayout.Button(L.T("<b>ENTRAR A LA ARENA</b>") + (deployed ? L.T("  con ") + gm.Deployed.data.DisplayName + L.T(" (Nv ") + gm.Deployed.data.level + ")" : ""),
                UIKit.Button, GUILayout.Height(60)))
                Do(() => gm.Arena.Enter());
            GUI.enabled = true;
            if (!deployed)
                GUILayout.Label(UIKit.Col(L.T("Primero despliega una bestia en \"Mis bestias\"."), new Color(1f, 0.5f, 0.4f)), UIKit.Small);
        }
        #endregion
    }
}
