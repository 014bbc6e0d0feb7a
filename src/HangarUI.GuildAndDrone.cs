/*
 * Builds the hangar's academy, support drone, pilot gadget, town upgrade, expedition and fusion
 * panels with Unity's GUILayout, rebuilding them every frame from the player profile. Each
 * purchase button is greyed through GUI.enabled when the profile cannot pay or the action is not
 * allowed, and its action is passed to Do as a lambda that calls the matching GameManager method.
 * Choices that must last between frames live in the fields expBeast, fuseDonor and editUid. Target
 * resolves editUid to the beast that the forge tab works on, falling back to the active beast.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    public partial class HangarUI : MonoBehaviour
    {
        /// <summary>
        /// Guilds.CheckWeek runs before anything else, so the academy, rank, reputation and weekly
        /// task progress below are all read after that check.
        /// </summary>
        private void DrawGuild(GameManager gm)
        {
            var p = gm.Profile;
            Guilds.CheckWeek(p);
            int cur = Guilds.Current(p);

            GUILayout.BeginVertical(UIKit.Panel);
            // Academy index 0 means no academy. The hint differs between having no specialization
            // (spec 0) and having a specialization without an academy.
            if (cur == 0)
            {
                GUILayout.Label(L.T("<b>ACADEMIAS</b>  ")
                    + UIKit.Col(L.T("(una por especialización)"), UIKit.Muted), UIKit.Big);
                GUILayout.Label(UIKit.Col(p.spec == 0
                        ? L.T("Llega a nivel ") + Commander.ChooseLevel + L.T(" de comandante y elige tu especialización (pestaña Comandante): tu Academia es la de tu especialización.")
                        : L.T("Tu especialización no tiene Academia."), UIKit.Muted), UIKit.Small);
            }
            else
            {
                int rank = Guilds.Rank(p, cur);
                int rep = Guilds.Rep(p, cur);
                // Ranks go up to 5. Below that, RankRep[rank] is the reputation needed for the
                // next rank, shown as current/required.
                string next = rank < 5
                    ? L.T("  ·  siguiente rango: ") + rep + "/" + Guilds.RankRep[rank]
                    : L.T("  ·  rango máximo");
                GUILayout.Label("<b>" + UIKit.Col(Guilds.Names[cur], Guilds.Colors[cur]) + "</b>  "
                    + UIKit.Col(Guilds.Leaders[cur] + L.T("  ·  rango ") + rank + "/5" + next, UIKit.Muted), UIKit.Big);
                if (rank < 5)
                    GUILayout.Label(UIKit.Col(L.T("Rango ") + (rank + 1) + ": " + Guilds.RankReward(cur, rank + 1), Guilds.Colors[cur]), UIKit.Small);

                GUILayout.Label(L.T("<b>Encargos de esta semana</b> ") + UIKit.Col(L.T("(se renuevan el lunes)"), UIKit.Muted), UIKit.Label);
                var tasks = Guilds.Tasks[cur];
                for (int i = 0; i < tasks.Length; i++)
                {
                    // guildClaimed is a bit mask with bit i for task i, so a value of 5 (binary
                    // 101) marks tasks 0 and 2 as done. guildProg is read with the same index, so
                    // it needs an entry for every task.
                    bool done = (p.guildClaimed & (1 << i)) != 0;
                    GUILayout.Label(UIKit.Ok(done, tasks[i].text + "  " + p.guildProg[i] + "/" + tasks[i].goal), UIKit.Label);
                }
                GUILayout.Label(UIKit.Col(L.T("Cada encargo: +") + Guilds.TaskXp(p) + L.T(" XP de comandante y +") + Guilds.TaskRep + L.T(" reputación. Los 3: pieza Épica y +") + Guilds.AllDoneRep + L.T(" reputación."), UIKit.Muted), UIKit.Small);
            }
            GUILayout.Label(UIKit.Col(Guilds.NextSlotText(p) + L.T(". Cuantas más llevas, menos pega cada una (con 4: 70%)."), UIKit.Cyan), UIKit.Small);

            // Reputación con el resto de Academias (la de la especialización del jugador va arriba).
            var otras = new System.Text.StringBuilder();
            // Academy indices run from 1 to Guilds.Count inclusive. The player's own academy and
            // any academy with zero or negative reputation are left out, and the line is shown
            // only when something remains.
            for (int g = 1; g <= Guilds.Count; g++)
            {
                if (g == cur) continue;
                if (Guilds.Rep(p, g) <= 0) continue;
                if (otras.Length > 0) otras.Append("  ·  ");
                otras.Append(Guilds.Names[g] + L.T(": rango ") + Guilds.Rank(p, g));
            }
            if (otras.Length > 0) GUILayout.Label(UIKit.Col(L.T("Otras Academias: ") + otras, UIKit.Muted), UIKit.Small);
            GUILayout.EndVertical();
            GUILayout.Space(8f);
        }

        private void DrawDrone(GameManager gm)
        {
            var p = gm.Profile;
            int lv = DroneSystem.Level(p);
            GUILayout.BeginVertical(UIKit.Panel);
            string seg = "";
            // Draws one square per level up to MaxLevel, filled for levels reached. With MaxLevel
            // 3 and level 1 this gives ■□□.
            for (int i = 0; i < DroneSystem.MaxLevel; i++) seg += i < lv ? "■" : "□";
            GUILayout.Label(L.T("<b>DRON DE APOYO</b>  ") + UIKit.Col(seg, UIKit.Accent)
                + UIKit.Col(lv > 0 ? L.T("  modo: ") + DroneSystem.ModeNames[(int)DroneSystem.CurrentMode(p)] + L.T(" (B para cambiar)") : L.T("  (no lo tienes)"), UIKit.Muted), UIKit.Big);
            for (int i = 0; i < 3; i++)
                GUILayout.Label(UIKit.Col("· " + DroneSystem.ModeNames[i] + ": ", new Color(0.3f, 1f, 0.8f))
                    + UIKit.Col(DroneSystem.ModeDesc[i], UIKit.Muted), UIKit.Small);

            if (lv < DroneSystem.MaxLevel)
            {
                // Upgrade costs are indexed by the current level. Entry 0 prices buying the drone,
                // and entry lv prices the step to lv + 1.
                int c = DroneSystem.UpCredits[lv];
                int f = DroneSystem.UpFragments[lv];
                int m = DroneSystem.UpMats[lv];
                bool afford = p.credits >= c && p.fragments >= f;
                // The same amount m is required of each of the three biome materials. Being short
                // of any one disables the button.
                for (int b = 0; b < 3; b++) if (BiomeMats.Get(p, b) < m) afford = false;
                GUI.enabled = afford;
                if (GUILayout.Button((lv == 0 ? L.T("Comprar dron: ") : L.T("Mejorar a nivel ") + (lv + 1) + ": ") + c + L.T(" cr + ") + f + " frag" + (m > 0 ? " + " + m + L.T(" de cada material") : ""), UIKit.Button, GUILayout.Height(40f)))
                    Do(() => gm.UpgradeDrone());
                GUI.enabled = true;
            }
            GUILayout.EndVertical();
            GUILayout.Space(8f);
        }

        private void DrawGadgets(GameManager gm)
        {
            var p = gm.Profile;
            GUILayout.Label(L.T("<b>GADGETS DEL PILOTO</b>  ") + UIKit.Col(L.T("(se usan a pie o pilotando)"), UIKit.Muted), UIKit.Title);
            // There are exactly three gadgets, indexed 0 to 2 across all the GadgetSystem arrays.
            for (int i = 0; i < 3; i++)
            {
                bool owned = GadgetSystem.Owned(p, i);
                GUILayout.BeginHorizontal(UIKit.Panel);
                GUILayout.BeginVertical();
                GUILayout.Label("<b>[" + GadgetSystem.Keys[i] + "] " + GadgetSystem.Names[i] + "</b>"
                    + "  " + UIKit.Col(L.T("recarga ") + Mathf.RoundToInt(GadgetSystem.Cooldowns[i]) + " s", UIKit.Muted), UIKit.Big);
                GUILayout.Label(GadgetSystem.Desc[i], UIKit.Small);
                GUILayout.EndVertical();
                GUILayout.FlexibleSpace();
                if (owned)
                {
                    // An owned gadget shows a disabled button so the row keeps the same layout.
                    GUI.enabled = false;
                    GUILayout.Button(L.T("Lo tienes"), UIKit.Button, GUILayout.Width(260f), GUILayout.Height(44f));
                    GUI.enabled = true;
                }
                else
                {
                    int c = GadgetSystem.PriceCredits[i];
                    int f = GadgetSystem.PriceFragments[i];
                    GUI.enabled = p.credits >= c && p.fragments >= f;
                    // gi copies i because a for loop shares one i across all iterations. A lambda
                    // capturing i directly would see its final value, 3.
                    int gi = i;
                    if (GUILayout.Button(L.T("Comprar: ") + c + " cr" + (f > 0 ? " + " + f + " frag" : ""), UIKit.Button, GUILayout.Width(260f), GUILayout.Height(44f)))
                        Do(() => gm.BuyGadget(gi));
                    GUI.enabled = true;
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(14f);
        }

        // Mejoras del pueblo: bonos permanentes.
        private void DrawTownUpgrades(GameManager gm)
        {
            var p = gm.Profile;
            GUILayout.Label(L.T("<b>MEJORAS DEL PUEBLO</b>"), UIKit.Title);
            GUILayout.Label(L.T("Bonos permanentes. Cada mejora tiene 3 niveles y cuesta créditos, ")
                + UIKit.Col(L.T("chatarra"), new Color(0.85f, 0.7f, 0.5f)) + L.T(" y fragmentos: no alcanza para todo, elige qué te conviene primero.   ")
                + UIKit.Col(L.T("Chatarra ") + p.scrap, new Color(0.85f, 0.7f, 0.5f)), UIKit.Small);
            for (int i = 0; i < Town.Count; i++)
            {
                // Upgrades are addressed by casting the loop index to Town.Up. The enum values
                // must therefore run from 0 to Town.Count - 1, in the same order as Town.Names and
                // Town.Effects.
                var up = (Town.Up)i;
                int lv = Town.Level(p, up);
                GUILayout.BeginHorizontal(UIKit.Panel);
                GUILayout.BeginVertical();
                string seg = "";
                for (int s = 0; s < Town.MaxLevel; s++) seg += s < lv ? "■" : "□";
                GUILayout.Label("<b>" + Town.Names[i] + "</b>  " + UIKit.Col(seg, UIKit.Accent)
                    + UIKit.Col(L.T("  nivel ") + lv + "/" + Town.MaxLevel, UIKit.Muted), UIKit.Big);
                GUILayout.Label(Town.Effects[i], UIKit.Small);
                GUILayout.EndVertical();
                GUILayout.FlexibleSpace();
                if (lv >= Town.MaxLevel)
                {
                    GUI.enabled = false;
                    GUILayout.Button(L.T("Al máximo"), UIKit.Button, GUILayout.Width(330f), GUILayout.Height(44f));
                    GUI.enabled = true;
                }
                else
                {
                    // The credit cost depends on both the upgrade and its current level, while
                    // scrap and fragments depend only on the level. All three must be covered.
                    int c = Town.CostCredits(up, lv);
                    int sc = Town.CostScrap(lv);
                    int f = Town.CostFragments(lv);
                    GUI.enabled = p.credits >= c && p.scrap >= sc && p.fragments >= f;
                    var uc = up;
                    if (GUILayout.Button(L.T("Mejorar: ") + c + L.T(" cr · ") + sc + L.T(" chat. · ") + f + " frag", UIKit.Button, GUILayout.Width(330f), GUILayout.Height(44f)))
                        Do(() => gm.UpgradeTown(uc));
                    GUI.enabled = true;
                }
                GUILayout.EndHorizontal();
            }
        }

        // Expediciones: ganancias por tiempo real (corren aunque cierres el juego).
        private void DrawExpeditions(GameManager gm)
        {
            var p = gm.Profile;
            GUILayout.Space(14f);
            // Town.ExpeditionSlots limits how many expeditions can run at once.
            int slots = Town.ExpeditionSlots(p);
            GUILayout.Label(L.T("<b>EXPEDICIONES</b>  ")
                + UIKit.Col(p.expeditions.Count + "/" + slots + L.T(" en curso"), UIKit.Cyan), UIKit.Title);
            GUILayout.Label(L.T("Manda bestias que no estés usando a buscar botín. El tiempo es real: corre aunque cierres el juego. ")
                + L.T("Si la bestia tiene menos nivel del recomendado puede fallar y volver dañada con poco botín."), UIKit.Small);
            // En curso (con barra y recogida).
            foreach (ExpeditionState ex in new List<ExpeditionState>(p.expeditions))
            {
                BeastData b = p.GetBeast(ex.beastUid);
                if (b == null) continue;
                GUILayout.BeginHorizontal(UIKit.Panel);
                GUILayout.BeginVertical();
                GUILayout.Label("<b>" + b.DisplayName + L.T("") + b.level + "  " + UIKit.Col(Expeditions.Names[ex.kind], UIKit.Muted), UIKit.Label);
                Rect br = GUILayoutUtility.GetRect(100f, 20f, GUILayout.ExpandWidth(true));
                UIKit.Bar(br, Expeditions.Progress(ex), new Color(0.95f, 0.75f, 0.35f), Expeditions.RemainingText(ex) + L.T("   · éxito ") + Mathf.RoundToInt(Expeditions.SuccessChance(b, ex.kind) * 100f) + "%");
                GUILayout.EndVertical();
                GUILayout.Space(10f);
                // An expedition can be collected only once it is done, and the button text changes
                // with that state.
                bool done = Expeditions.IsDone(ex);
                GUI.enabled = done;
                ExpeditionState exCopy = ex;
                if (GUILayout.Button(done ? L.T("<b>Recoger</b>") : L.T("En camino…"), UIKit.Button, GUILayout.Width(200f), GUILayout.Height(44f)))
                    Do(() => gm.ClaimExpedition(exCopy));
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
            // When every slot is in use, the launch section is skipped entirely.
            if (p.expeditions.Count >= slots)
            {
                GUILayout.Label(UIKit.Col(L.T("No hay lugares libres. Mejora el Puesto de expediciones para mandar más a la vez."), MiniMap.GoalColor), UIKit.Small);
                return;
            }
            // Lanzar.
            var idle = new List<BeastData>();
            // A beast can be sent only if it is not already away, is not the active beast and is
            // not the beast currently deployed.
            foreach (var b in p.beasts)
            {
                if (Expeditions.IsAway(p, b)) continue;                                  // ya está fuera
                if (p.activeBeastUid == b.uid) continue;                                 // la activa del squad
                if (gm.Deployed != null && gm.Deployed.data == b) continue;              // espejo desplegado
                idle.Add(b);
            }
            GUILayout.Space(6f);
            if (idle.Count == 0)
            {
                GUILayout.Label(UIKit.Col(L.T("No tienes bestias libres: la activa no puede irse. Doma o compra otra bestia."), MiniMap.GoalColor), UIKit.Small);
                return;
            }
            // expBeast keeps the chosen beast between frames. If that beast is no longer idle, the
            // first idle beast is selected and stored instead.
            BeastData sel = null;
            foreach (var b in idle) if (b.uid == expBeast) sel = b;
            if (sel == null) { sel = idle[0]; expBeast = sel.uid; }
            GUILayout.Label(L.T("Bestia a enviar:"), UIKit.Label);
            GUILayout.BeginHorizontal();
            for (int i = 0; i < idle.Count; i++)
            {
                // Starts a new row after every four buttons.
                if (i > 0 && i % 4 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                var b = idle[i];
                string nm = b.DisplayName;
                // Names longer than 18 characters are cut to 17 plus an ellipsis, so a
                // 20-character name is shown as 18 characters.
                if (nm.Length > 18) nm = nm.Substring(0, 17) + "…";
                if (GUILayout.Button((p.IsCompanion(b.uid) ? "» " : "") + nm + "  Nv " + b.level, b == sel ? UIKit.TabOn : UIKit.Tab, GUILayout.Width(250f), GUILayout.Height(34f)))
                {
                    string u2 = b.uid; Do(() => expBeast = u2);
                }
            }
            GUILayout.EndHorizontal();
            // Sending needs at least 50% health. Below that every Send button is disabled, and
            // this warning explains why.
            if (sel.hpFraction < 0.5f)
                GUILayout.Label(UIKit.Col(sel.DisplayName + L.T(" tiene ") + Mathf.RoundToInt(sel.hpFraction * 100f) + L.T("% de vida: repárala al menos al 50% en \"Mis bestias\"."), new Color(1f, 0.5f, 0.4f)), UIKit.Small);
            for (int k = 0; k < Expeditions.Names.Length; k++)
            {
                float chance = Expeditions.SuccessChance(sel, k);
                bool recOk = sel.level >= Expeditions.RecLevel[k];
                GUILayout.BeginHorizontal(UIKit.Panel);
                GUILayout.BeginVertical();
                GUILayout.Label("<b>" + Expeditions.Names[k] + "</b>  " + UIKit.Col(Expeditions.DurationText(k), UIKit.Cyan)
                    + "   " + UIKit.Col(L.T("Nv recomendado ") + Expeditions.RecLevel[k], recOk ? new Color(0.6f, 0.9f, 0.6f) : new Color(1f, 0.45f, 0.35f)), UIKit.Label);
                GUILayout.Label(UIKit.Col(Expeditions.Desc[k], UIKit.Muted), UIKit.Small);
                GUILayout.EndVertical();
                GUILayout.FlexibleSpace();
                // Success chance colouring: 80% or more is green, 50% or more uses the goal
                // colour, and anything lower is red.
                Color sc = chance >= 0.8f ? new Color(0.5f, 1f, 0.5f) : chance >= 0.5f ? MiniMap.GoalColor : new Color(1f, 0.45f, 0.35f);
                GUILayout.Label(UIKit.Col(L.T("Éxito ") + Mathf.RoundToInt(chance * 100f) + "%", sc), UIKit.Big, GUILayout.Width(150f));
                GUI.enabled = sel.hpFraction >= 0.5f;
                BeastData selCopy = sel; int kCopy = k;
                if (GUILayout.Button(L.T("Enviar"), UIKit.Button, GUILayout.Width(140f), GUILayout.Height(44f)))
                    Do(() => gm.StartExpedition(selCopy, kCopy));
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Lists every other beast of the same species as a possible donor for d. Donors that are
        /// deployed, active or on an expedition are blocked, and the rest go through a two-click
        /// confirmation held in fuseDonor.
        /// </summary>
        private void DrawFusion(GameManager gm, BeastData d)
        {
            var p = gm.Profile;
            GUILayout.BeginVertical(UIKit.Panel);
            GUILayout.Label(L.T("<b>FUSIÓN</b> — potencial ") + UIKit.Col(BeastData.PotentialName(d.potential)
                    + " (" + (d.potential >= 0 ? "+" : "") + Mathf.RoundToInt(d.potential * 100) + "%)", BeastData.PotentialColor(d.potential))
                + UIKit.Col(L.T("   fusiones: ") + d.fusions, UIKit.Muted), UIKit.Big);
            // Barra del potencial (-15% … +15%): verla acumular da la motivación de mejorarla.
            UIKit.Bar(GUILayoutUtility.GetRect(100f, 18f, GUILayout.ExpandWidth(true)), (d.potential + Progression.PotentialMax) / (2f * Progression.PotentialMax), BeastData.PotentialColor(d.potential));
            GUILayout.Label(L.T("Sacrifica otra bestia de la <b>misma especie</b>: esta gana potencial (+2% si la otra es Baja … +8% si es Perfecta, máximo +15%), ")
                + L.T("el 40% de su experiencia y un poco de sincronía. La otra desaparece para siempre."), UIKit.Small);
            int listed = 0;
            foreach (var other in p.beasts)
            {
                if (other == d) continue;
                if (other.speciesId != d.speciesId) continue;
                listed++;
                bool onField = gm.Deployed != null && gm.Deployed.data == other;
                bool isActive = p.activeBeastUid == other.uid;
                bool isAway = Expeditions.IsAway(p, other);
                // The gain shown is capped by the room left on d. With d at 0.12, PotentialMax at
                // 0.15 and a donor worth 0.08, the label shows +3%.
                float gain = Mathf.Min(Progression.FusionGain(other), Mathf.Max(0f, Progression.PotentialMax - d.potential));
                GUILayout.BeginHorizontal();
                GUILayout.Label("· " + other.DisplayName + "  Nv " + other.level + "  " + UIKit.Col(BeastData.PotentialName(other.potential) + " ("
                        + (other.potential >= 0 ? "+" : "") + Mathf.RoundToInt(other.potential * 100) + "%)", BeastData.PotentialColor(other.potential))
                    + UIKit.Col("   → +" + Mathf.RoundToInt(gain * 100) + L.T("% potencial, +") + Mathf.RoundToInt(Progression.FusionXp(other)) + " XP", UIKit.Muted)
                    + (p.IsCompanion(other.uid) ? UIKit.Col(L.T("  (compañera)"), new Color(0.55f, 1f, 0.85f)) : ""), UIKit.Label);
                GUILayout.FlexibleSpace();
                // The price depends on the receiving beast d, not on the donor.
                int cost = Progression.FusionCost(d);
                var donor = other;
                // When several apply, the label reports deployed before active, and active before
                // away.
                if (onField || isActive || isAway)
                {
                    GUI.enabled = false;
                    GUILayout.Button(onField ? L.T("Desplegada") : isActive ? L.T("Es la activa") : L.T("De expedición"), UIKit.Button, GUILayout.Width(260f));
                    GUI.enabled = true;
                }
                else if (fuseDonor == other.uid)
                {
                    if (GUILayout.Button(UIKit.Col(L.T("¿Seguro? Fusionar"), new Color(1f, 0.6f, 0.5f)), UIKit.Button, GUILayout.Width(170f)))
                        Do(() => { fuseDonor = null; gm.Fuse(d, donor); });
                    if (GUILayout.Button("No", UIKit.Button, GUILayout.Width(80f)))
                        Do(() => fuseDonor = null);
                }
                else
                {
                    // This is the first step. It records the donor's uid, which switches this row
                    // to the confirmation buttons on the next frame, and it is gated on the credit
                    // cost.
                    GUI.enabled = p.credits >= cost;
                    if (GUILayout.Button(L.T("Fusionar (") + cost + L.T(" cr)"), UIKit.Button, GUILayout.Width(260f)))
                        { string u = other.uid; Do(() => fuseDonor = u); }
                    GUI.enabled = true;
                }
                GUILayout.EndHorizontal();
            }
            if (listed == 0)
                GUILayout.Label(UIKit.Col(L.T("No tienes otra ") + Catalog.GetSpecies(d.speciesId).name + L.T(". Doma o compra otra para poder fusionarlas."), MiniMap.GoalColor), UIKit.Small);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Returns the beast named by editUid while it still exists in the profile. Otherwise
        /// editUid is cleared so the stale choice is dropped, and the active beast is returned.
        /// DrawForge handles a null result by using level 1.
        /// </summary>
        private BeastData Target(GameManager gm)
        {
            var p = gm.Profile;
            if (!string.IsNullOrEmpty(editUid))
                foreach (var b in p.beasts) if (b.uid == editUid) return b;
            editUid = null;
            return p.ActiveBeast;
        }
    }
}
