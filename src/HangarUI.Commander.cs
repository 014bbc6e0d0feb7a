/*
 * Draws three hangar panels with Unity's immediate-mode GUI: the commander level and
 * specialization tree, the Shadow shop tied to the cloud account, and one beast's ability loadout.
 * Each method re-reads the player profile through GameManager on every GUI pass and rebuilds its
 * labels and buttons. Button actions go through Do(...) instead of running inline, and changes to
 * the profile are followed by gm.OnCommanderChanged and/or gm.Save. Shop balance, busy flags and
 * messages live in static CloudSave members, while shopOpened, shopCat and showSpecChange are
 * instance fields that persist between passes. GUI.enabled is set before each conditional button
 * and reset to true right after, so later controls are not greyed out.
 */
using System;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>Lateral del hangar: árbol del Comandante y tienda Shadow (cuenta JalraTro).</summary>
    public partial class HangarUI : MonoBehaviour
    {
        private void DrawCommander(GameManager gm)
        {
            PlayerProfile p = gm.Profile;
            // Ensure runs before every other Commander query on the profile in this method.
            Commander.Ensure(p);
            int lvl = Commander.Level(p);
            int free = Commander.FreePoints(p);
            Commander.Spec sp = Commander.Current(p);

            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical();
            // The specialization name is appended only when one is chosen; SpecNames and
            // SpecColors are indexed by the enum's integer value.
            GUILayout.Label(L.T("<b>Comandante nivel ") + lvl + "</b>" + (sp != Commander.Spec.Ninguna ? "  ·  " + UIKit.Col(Commander.SpecNames[(int)sp], Commander.SpecColors[(int)sp]) : ""), UIKit.Big);
            // The XP line and bar appear only below MaxLevel, so a maxed commander sees just the
            // level header.
            if (lvl < Commander.MaxLevel)
            {
                float need = Commander.XpToNext(lvl);
                GUILayout.Label(UIKit.Col("XP " + Mathf.FloorToInt(p.cmdXp) + " / " + need + L.T("  ·  ganas XP con el 25% de lo que gana tu manada, al forjar, domar y cumplir misiones."), UIKit.Muted), UIKit.Small);
                Rect r = GUILayoutUtility.GetRect(420, 10, GUILayout.Width(420), GUILayout.Height(10));
                UIKit.Fill(r, new Color(1, 1, 1, 0.12f));
                // The fill width is 420 * clamp01(cmdXp / max(1, need)). For example, 150 XP
                // toward 300 gives 210 px. Max(1, …) keeps the division finite if need is zero or
                // less.
                UIKit.Fill(new Rect(r.x, r.y, r.width * Mathf.Clamp01(p.cmdXp / Mathf.Max(1f, need)), r.height), UIKit.Accent);
            }
            if (sp != Commander.Spec.Ninguna)
                GUILayout.Label(L.T("Puntos libres: ") + UIKit.Col("<b>" + free + "</b>", free > 0 ? MiniMap.GoalColor : UIKit.Muted) + UIKit.Col(L.T("   (1 por nivel de comandante)"), UIKit.Muted), UIKit.Label);
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            if (sp != Commander.Spec.Ninguna)
            {
                int cost = Commander.RespecCost(p);
                // Resetting points requires at least one spent point and enough credits for
                // RespecCost.
                GUI.enabled = Commander.Spent(p) > 0 && p.credits >= cost;
                if (GUILayout.Button(L.T("Reiniciar puntos\n(") + cost + L.T(" cr)"), UIKit.Button, GUILayout.Width(200), GUILayout.Height(56)))
                {
                    // Respec returns a message string on failure and null on success, so ?? shows
                    // the default success text. OnCommanderChanged fires either way.
                    Do(() => { gm.Toast(Commander.Respec(gm) ?? L.T("Puntos reiniciados."), 3f); gm.OnCommanderChanged(); });
                }
                GUI.enabled = true;
                // Toggling showSpecChange opens or closes the specialization picker below for a
                // commander who already has a spec.
                if (GUILayout.Button(showSpecChange ? L.T("Ocultar") : L.T("Cambiar de\nespecialización"), UIKit.Button, GUILayout.Width(200), GUILayout.Height(56)))
                    showSpecChange = !showSpecChange;
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(6);

            // --- Especialización ---
            if (sp == Commander.Spec.Ninguna || showSpecChange)
            {
                if (sp == Commander.Spec.Ninguna)
                    GUILayout.Label(lvl < Commander.ChooseLevel
                        ? UIKit.Col(L.T("Al llegar a nivel ") + Commander.ChooseLevel + L.T(" de comandante eliges tu especialización. Cada una tiene su propio árbol de habilidades."), MiniMap.GoalColor)
                        : UIKit.Col(L.T("<b>¡Elige tu especialización!</b> Solo una a la vez; la primera elección es gratis."), MiniMap.GoalColor), UIKit.Label);
                else
                {
                    // The remaining-days note is appended only when DaysToChange is positive.
                    int days = Commander.DaysToChange(p);
                    GUILayout.Label(UIKit.Col(L.T("Cambiar cuesta ") + Commander.ChangeCost(p) + L.T(" créditos y solo se puede cada ") + Commander.ChangeDays + L.T(" días") + (days > 0 ? L.T(" (te faltan ") + days + ")" : "") + L.T(". Tus puntos se devuelven completos."), UIKit.Muted), UIKit.Small);
                }
                // Counting from 1 skips enum value 0, so that value is never offered as a choice.
                // SpecNames, SpecColors and SpecDesc must therefore hold entries up to index 5.
                for (int i = 1; i <= 5; i++)  // 5 especializaciones
                {
                    var s = (Commander.Spec)i;
                    GUILayout.BeginHorizontal(UIKit.Panel);
                    GUILayout.BeginVertical();
                    GUILayout.Label("<b>" + UIKit.Col(Commander.SpecNames[i], Commander.SpecColors[i]) + "</b>" + (Commander.Available(s) ? "" : UIKit.Col(L.T("   (llega en la próxima actualización)"), UIKit.Muted)), UIKit.Label);
                    GUILayout.Label(UIKit.Col(Commander.SpecDesc[i], UIKit.Muted), UIKit.Small);
                    GUILayout.EndVertical();
                    GUILayout.FlexibleSpace();
                    // Choosing needs an available spec, a level of at least ChooseLevel, and a
                    // spec different from the current one.
                    GUI.enabled = Commander.Available(s) && lvl >= Commander.ChooseLevel && s != sp;
                    if (GUILayout.Button(s == sp ? L.T("Tu especialización") : L.T("Elegir"), UIKit.Button, GUILayout.Width(200), GUILayout.Height(44)))
                        Do(() => { string err = Commander.ChangeSpec(gm, s); gm.Toast(err ?? L.T("Ahora eres ") + Commander.SpecNames[(int)s] + ".", 4f); showSpecChange = false; gm.OnCommanderChanged(); });
                    GUI.enabled = true;
                    GUILayout.EndHorizontal();
                }
                // With no spec there is no tree to show, so drawing stops after the picker.
                if (sp == Commander.Spec.Ninguna) return;
                GUILayout.Space(8);
            }

            // --- Árbol de la especialización ---
            GUILayout.Label(UIKit.Col(Commander.SpecDesc[(int)sp] + L.T("  Cada rama: un tronco y, con ") + Commander.SubUnlock + L.T(" puntos en él, dos subramas; eliges una (la otra se abre en el nivel ") + Commander.SecondSubLevel + L.T("). Cada subrama termina en una MAESTRÍA. Nivel ") + Commander.VeteranLevel + L.T(": nodos Veteranos en cada tronco. Nivel ") + Commander.SupremeLevel + L.T(": Maestría suprema."), UIKit.Muted), UIKit.Small);
            // The supreme node, when the spec has one, is drawn in gold above the three branch
            // columns.
            var supreme = Commander.SupremeOf(sp);
            if (supreme != null) DrawCmdNode(gm, supreme, new Color(1f, 0.8f, 0.30f));
            GUILayout.Space(4);
            GUILayout.BeginHorizontal();
            // Each of the three branches gets its own fixed-width column sized by ColW(3).
            for (int b = 0; b < 3; b++)
            {
                GUILayout.BeginVertical(GUILayout.Width(ColW(3)));
                Color bc = Commander.SpecColors[(int)sp];
                GUILayout.Label("<b>" + UIKit.Col(Commander.BranchNames[(int)sp][b].ToUpper(), bc) + "</b>  " + UIKit.Col(Commander.TrunkPoints(p, b) + L.T(" pts en el tronco"), UIKit.Muted), UIKit.Big);
                // Side -1 lists the trunk nodes. Sides 0 and 1 below list the two sub-branches.
                foreach (var n in Commander.Nodes(sp, b, -1)) DrawCmdNode(gm, n, bc);
                // cmdPick[b] holds the side picked in this branch and is compared against each
                // side to add the "(elegida)" tag.
                int pick = p.cmdPick[b];
                for (int side = 0; side < 2; side++)
                {
                    // A closed sub-branch still shows its muted heading with "(cerrada)", but its
                    // nodes are skipped.
                    bool closed = Commander.SubClosed(p, b, side);
                    // Sub-branch names are stored flat, two per branch, at index b * 2 + side.
                    // Branch 1, side 1 reads entry 3. When the spec row or the entry is missing, a
                    // numbered "Subrama" label is used instead.
                    string subName = Commander.SubNames.Length > (int)sp && Commander.SubNames[(int)sp].Length > b * 2 + side ? Commander.SubNames[(int)sp][b * 2 + side] : L.T("Subrama ") + (side + 1);
                    GUILayout.Label("<b>" + UIKit.Col("— " + subName, closed ? UIKit.Muted : bc) + "</b>" + (closed ? UIKit.Col(L.T("  (cerrada)"), UIKit.Muted) : pick == side ? UIKit.Col(L.T("  (elegida)"), MiniMap.GoalColor) : ""), UIKit.Label);
                    if (!closed) foreach (var n in Commander.Nodes(sp, b, side)) DrawCmdNode(gm, n, bc);
                }
                GUILayout.EndVertical();
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Draws one tree node as a panel with a header, a learn button and a description. CanLearn
        /// returns null when the node can be learned and a reason string otherwise; both the button
        /// state and the hint below depend on that.
        /// </summary>
        private void DrawCmdNode(GameManager gm, CmdNodeDef n, Color bc)
        {
            PlayerProfile p = gm.Profile;
            int rank = Commander.Rank(p, n.id);
            string blocked = Commander.CanLearn(p, n);
            GUILayout.BeginVertical(UIKit.Panel);
            GUILayout.BeginHorizontal();
            // The name takes the branch colour once at least one rank is learned, and the rank
            // counter turns to the goal colour at max. Only one tag is shown, in the order
            // Mastery, Supreme, Veteran. The level requirement shows only while the commander is
            // below minLevel.
            GUILayout.Label("<b>" + UIKit.Col(n.name, rank > 0 ? bc : Color.white) + "</b>  " + UIKit.Col(rank + "/" + n.maxRank, rank >= n.maxRank ? MiniMap.GoalColor : UIKit.Muted)
                + (n.Mastery ? UIKit.Col(L.T("  MAESTRÍA"), new Color(1f, 0.8f, 0.30f)) : (n.Supreme ? UIKit.Col(L.T("  SUPREMA"), new Color(1f, 0.8f, 0.30f)) : (n.Veteran ? UIKit.Col(L.T("  VETERANO"), new Color(0.7f, 0.85f, 1f)) : ""))) + (n.minLevel > 0 && Commander.Level(p) < n.minLevel ? UIKit.Col(L.T("  (nivel ") + n.minLevel + ")", UIKit.Muted) : ""), UIKit.Label);
            GUILayout.FlexibleSpace();
            GUI.enabled = blocked == null;
            CmdNodeDef nn = n;
            if (GUILayout.Button("+", UIKit.Button, GUILayout.Width(40), GUILayout.Height(30)))
                Do(() => { if (Commander.Learn(gm.Profile, nn)) { gm.OnCommanderChanged(); gm.Save(); } });
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.Label(UIKit.Col(n.desc, new Color(0.8f, 0.8f, 0.85f)), new GUIStyle(UIKit.Small) { wordWrap = true });
            // The blocking reason is shown only when the node is not maxed and free points exist,
            // so nodes that are full, or unaffordable for lack of points, do not repeat it.
            if (blocked != null && rank < n.maxRank && Commander.FreePoints(p) > 0)
                GUILayout.Label(UIKit.Col(blocked, UIKit.Muted), new GUIStyle(UIKit.Small) { wordWrap = true });
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Reserves a square rect of the given size in the current layout row and draws the Shadow
        /// icon into it.
        /// </summary>
        private static void ShadowIcon(float size) => UIKit.Icon(GUILayoutUtility.GetRect(size, size, GUILayout.Width(size), GUILayout.Height(size)), ArtLibrary.Get("icono_shadow"));

        private void DrawShadowShop(GameManager gm)
        {
            PlayerProfile p = gm.Profile;
            // OnGUI runs several times per frame, so shopOpened limits the message clear and shop
            // refresh to the first draw instead of every pass.
            if (!shopOpened)
            {
                shopOpened = true;
                CloudSave.ShopMsg = "";
                CloudSave.RefreshShop();
            }
            GUILayout.BeginHorizontal();
            GUILayout.Label("<b>" + UIKit.Col(L.T("TIENDA SHADOW"), new Color(0.75f, 0.6f, 1f)) + "</b>   " + UIKit.Col(L.T("Solo estilo, comodidad y tiempo: el poder se gana jugando. 1 Shadow = 0.10 USD."), UIKit.Muted), UIKit.Label);
            GUILayout.FlexibleSpace();
            // ShopBalance uses -1 for "still checking" and -2 for "no connection". Any other value
            // is shown as the amount. Not being logged in overrides all of these.
            string bal = !CloudSave.LoggedIn ? L.T("sin cuenta") : (CloudSave.ShopBalance == -1 ? L.T("revisando…") : (CloudSave.ShopBalance == -2 ? L.T("sin conexión") : CloudSave.ShopBalance + L.T(" Shadow")));
            GUILayout.Label(L.T("Tu saldo:"), UIKit.Label);
            ShadowIcon(28);
            GUILayout.Label("<b>" + UIKit.Col(bal, new Color(0.75f, 0.6f, 1f)) + "</b>", UIKit.Label);
            GUILayout.Space(8);
            // The general purchase button is disabled while the Shadow purchase window is open. It
            // passes 0 to BuyShadow, while item rows pass the missing amount.
            GUI.enabled = !CloudSave.ShadowWindowOpen;
            if (GUILayout.Button(CloudSave.ShadowWindowOpen ? L.T("Comprando…") : L.T("<b>Comprar Shadow</b>"), PrimaryButton, GUILayout.Width(220), GUILayout.Height(36)))
                Do(() => CloudSave.BuyShadow(0));
            GUI.enabled = true;
            if (CloudSave.LoggedIn && GUILayout.Button(L.T("Actualizar"), UIKit.Button, GUILayout.Width(140), GUILayout.Height(36)))
                Do(() => { CloudSave.ShadowMsg = ""; CloudSave.RefreshShop(); });
            GUILayout.EndHorizontal();
            if (!string.IsNullOrEmpty(CloudSave.ShadowMsg))
                GUILayout.Label(UIKit.Col(CloudSave.ShadowMsg, new Color(0.6f, 1f, 0.6f)), UIKit.Label);
            if (!string.IsNullOrEmpty(CloudSave.ShopMsg) && CloudSave.LoggedIn)
                GUILayout.Label(UIKit.Col(CloudSave.ShopMsg, MiniMap.GoalColor), UIKit.Label);

            GUILayout.BeginHorizontal();
            // One tab per Shop.Cat value. The Pase tab is skipped while the season pass is off.
            // Any category that is not Fichas, Comodidad or Apariencia gets the pass label with
            // the capsule count.
            foreach (Shop.Cat c0 in Enum.GetValues(typeof(Shop.Cat)))
            {
                if (c0 == Shop.Cat.Pase && !SeasonPass.On) continue;
                Shop.Cat c = c0;
                string tabName = c0 == Shop.Cat.Fichas ? L.T("Fichas") : (c0 == Shop.Cat.Comodidad ? L.T("Comodidad") : (c0 == Shop.Cat.Apariencia ? L.T("Apariencia") : L.T("Pase y cápsulas") + (p.capsules > 0 ? " (" + p.capsules + ")" : "")));
                if (GUILayout.Button(tabName, shopCat == c ? UIKit.TabOn : UIKit.Tab, GUILayout.Width(200), GUILayout.Height(36))) Do(() => shopCat = c);
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(6);
            // The pass tab hands drawing to SeasonPass and returns before the login check, so it
            // works without an account.
            if (shopCat == Shop.Cat.Pase && SeasonPass.On) { SeasonPass.Draw(gm, Target(gm)); return; }
            // Every other tab needs a logged-in account and stops here otherwise.
            if (!CloudSave.LoggedIn)
            {
                GUILayout.Label(UIKit.Col(L.T("Conecta tu cuenta JalraTro (Opciones → Cuenta) para usar la tienda. Lo que compres queda en tu cuenta y lo tienes en cualquier compu y en la web."), new Color(1f, 0.8f, 0.4f)), UIKit.Label);
                return;
            }
            if (shopCat == Shop.Cat.Apariencia)
            {
                GUILayout.BeginHorizontal(UIKit.Panel);
                GUILayout.Label(L.T("<b>Aura</b> (la bestia que pilotas)"), UIKit.Label, GUILayout.Width(330));
                // Auras at index 5 and above are listed only once owned. Unowned ones below 5
                // appear as disabled buttons. Index 0 is drawn in white rather than its aura
                // colour.
                for (int i = 0; i < Shop.AuraNames.Length; i++)
                {
                    bool owned = Shop.AuraOwned(p, i);
                    if (i >= 5 && !owned) continue;
                    GUI.enabled = owned;
                    int ii = i;
                    if (GUILayout.Button(UIKit.Col(Shop.AuraNames[i], i == 0 ? Color.white : Shop.AuraColors[i]), p.aura == i ? UIKit.TabOn : UIKit.Tab, GUILayout.Width(130), GUILayout.Height(32))) Do(() => { p.aura = ii; gm.Save(); });
                    GUI.enabled = true;
                }
                GUILayout.EndHorizontal();
                GUILayout.Label(UIKit.Col(L.T("Las pinturas, calcomanías, trajes y cascos que compres se ponen en \"Mis bestias\" (pintura y calcomanía) y en \"Tu piloto\"."), UIKit.Muted), UIKit.Small);
            }
            // The beast target matters only in the Fichas tab, where the talent-reset token
            // applies to it.
            BeastData target = shopCat == Shop.Cat.Fichas ? Target(gm) : null;
            if (shopCat == Shop.Cat.Fichas) GUILayout.Label(UIKit.Col(L.T("Las fichas se usan en el momento de comprarlas. El reinicio de talentos es para la bestia elegida: ") + (target != null ? "<b>" + target.DisplayName + "</b>" : L.T("ninguna (elige una en \"Mis bestias\")")) + ".", UIKit.Muted), UIKit.Small);
            foreach (var it in Shop.All)
            {
                if (it.cat != shopCat) continue;
                // Fichas never count as owned, so consumable tokens stay purchasable. An item with
                // a requiere id stays blocked until that id is owned.
                bool owned = !it.ficha && Shop.Owns(p, it.id);
                bool blocked = !string.IsNullOrEmpty(it.requiere) && !Shop.Owns(p, it.requiere);
                GUILayout.BeginHorizontal(UIKit.Panel);
                // muestrario de lo que compran: color de la pintura o del aura
                Color sw = Color.clear;
                // The paint swatch index is FirstPaint plus the id's position in this six-id list.
                // For example, "pint_neon" is position 2 and reads Paints.Colors[FirstPaint + 2].
                if (it.id.StartsWith("pint_")) sw = Paints.Colors[Shop.FirstPaint + Array.IndexOf(new[] { "pint_cromo", "pint_carbono", "pint_neon", "pint_holograma", "pint_lava", "pint_aurora" }, it.id)];
                // An aura item finds its colour through its position in Shop.AuraIds.
                if (it.id.StartsWith("aura_")) sw = Shop.AuraColors[Array.IndexOf(Shop.AuraIds, it.id)];
                Rect swatchRect = GUILayoutUtility.GetRect(24, 24, GUILayout.Width(24), GUILayout.Height(24));
                // Color.clear means no swatch. The 24 px rect is still reserved so row text stays
                // aligned.
                if (sw != Color.clear) UIKit.Fill(swatchRect, sw);
                GUILayout.Space(8);
                GUILayout.Label("<b>" + it.name + "</b>   " + UIKit.Col(it.desc, UIKit.Muted), UIKit.Label);
                GUILayout.FlexibleSpace();
                // The first reason that applies, in this order, replaces the price label: already
                // owned, prerequisite missing, talent reset without a target or with no spent
                // talents, shop busy. Null means the item can be bought.
                string why = owned ? L.T("Ya es tuyo") : (blocked ? L.T("Primero el anterior") : (it.id == "ficha_talentos" && (target == null || Talents.Spent(target) == 0) ? L.T("Elige una bestia con talentos") : (CloudSave.ShopBusy ? "…" : null)));
                // The shortfall is computed only for a buyable item with a known balance, since ≥
                // 0 excludes the -1 and -2 sentinels. With a price of 50 and a balance of 30 it is
                // 20, and the button then buys 20 Shadow instead of the item.
                int short_ = why == null && CloudSave.ShopBalance >= 0 && CloudSave.ShopBalance < it.price ? it.price - CloudSave.ShopBalance : 0;
                GUI.enabled = why == null && !CloudSave.ShadowWindowOpen;
                // Copies of the id and target are captured for the deferred Do action.
                string iid = it.id; BeastData tg = target;
                if (GUILayout.Button(why ?? (short_ > 0 ? L.T("      Te faltan ") + short_ + L.T(" · Comprar") : L.T("      Comprar  ") + it.price), short_ > 0 ? UIKit.Button : UIKit.Button, GUILayout.Width(260), GUILayout.Height(36))) { if (short_ > 0) Do(() => CloudSave.BuyShadow(short_)); else Do(() => CloudSave.Buy(iid, tg)); }
                // The icon sits over the left edge of the button just drawn, only when it shows a
                // price. The leading spaces in those labels leave room for it.
                if (why == null) { // icono de Shadow sobre el botón
                    Rect br = GUILayoutUtility.GetLastRect();
                    UIKit.Icon(new Rect(br.x + 12, br.y + 6, 24, 24), ArtLibrary.Get("icono_shadow"));
                }
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Returns without drawing if the beast's species is not in the catalog. keys maps slot
        /// positions to their hotkey labels.
        /// </summary>
        private void DrawAbilities(GameManager gm, BeastData d)
        {
            SpeciesDef sp = Catalog.GetSpecies(d.speciesId);
            if (sp == null) return;
            var slots = Abilities.SlotsOf(d);
            string[] keys = { "Q", "3", "4" };
            GUILayout.BeginVertical(UIKit.Panel);
            GUILayout.Label("<b>" + UIKit.Col(L.T("HABILIDADES"), UIKit.Accent) + "</b>   " + UIKit.Col(L.T("Lleva 3 de las 5. Toca la ranura (Q, 3 o 4) donde quieres cada una."), UIKit.Muted), UIKit.Label);
            for (int i = 0; i < Abilities.PerSpecies; i++)
            {
                var a = Abilities.Get(sp, i);
                bool unlocked = Abilities.Unlocked(d, i);
                // IndexOf gives the slot holding ability i, or -1 when it is not equipped, in
                // which case blank padding replaces the key tag.
                int equipped = slots.IndexOf(i);
                GUILayout.BeginHorizontal();
                // The label column is at least 600 px wide, or contentW minus 280 when that is
                // wider.
                GUILayout.Label((equipped >= 0 ? UIKit.Col("[" + keys[equipped] + "] ", MiniMap.GoalColor) : "      ") + "<b>" + UIKit.Col(a.name, unlocked ? Color.white : UIKit.Muted) + "</b>  " + UIKit.Col(a.desc + "  (" + Mathf.RoundToInt(a.energy) + L.T(" energía · ") + Mathf.RoundToInt(a.cooldown) + " s)", UIKit.Muted) + (unlocked ? "" : UIKit.Col(L.T("   Se desbloquea: ") + Abilities.UnlockText(i), new Color(1f, 0.6f, 0.4f))), UIKit.Small, GUILayout.Width(Mathf.Max(600, contentW - 280)));
                GUILayout.FlexibleSpace();
                for (int s = 0; s < Abilities.Slots; s++)
                {
                    int ss = s, ii = i;
                    // A slot button is disabled when it already holds this ability. Pressing
                    // another slot assigns the ability there and saves.
                    GUI.enabled = slots[s] != i;
                    if (GUILayout.Button(keys[s], slots[s] == i ? UIKit.TabOn : UIKit.Tab, GUILayout.Width(48), GUILayout.Height(28)))
                        Do(() => { Abilities.Assign(d, ss, ii); gm.Save(); });
                    GUI.enabled = true;
                }
                GUILayout.EndHorizontal();
            }
            // Ataque cuerpo a cuerpo y definitivo de la especie.
            GUILayout.Label(UIKit.Col("[C] " + BeastController.MeleeName(sp.id) + L.T(": combo de 3 sin gastar energía; mantén C para el golpe cargado.   ") + L.T("[R] Definitivo: ") + BeastController.UltimateName(sp.id) + " — " + BeastController.UltimateDesc(sp.id) + L.T(" (sincronía 100%, junto con la Sobrecarga)"), MiniMap.GoalColor), UIKit.Small);
            var arch = BeastController.ArchetypeOf(sp.id);
            string combos = "";
            // Builds one "archetype: combo" entry per Archetype value for this species' own type,
            // joined with " · ".
            foreach (BeastController.Archetype o in Enum.GetValues(typeof(BeastController.Archetype))) combos += (combos == "" ? "" : " · ") + BeastController.ArchetypeNames[(int)o] + ": " + BeastController.ComboName(arch, o);
            GUILayout.Label(UIKit.Col(L.T("Tipo: ") + BeastController.ArchetypeNames[(int)arch] + L.T(".  Terreno: ") + BeastController.TerrainName(sp.id) + L.T(" (+10% de daño, recargas más rápidas).  [H] Combinado con tu compañera según su tipo — ") + combos, new Color(0.6f, 1f, 0.7f)), UIKit.Small);
            GUILayout.Label(UIKit.Col(L.T("Estados: Fuga (pierde aceite), Corrosión (ácido), Sobrecalentado, Congelado (3 golpes de frío = congelado), Cortocircuito y Derribado. ") + L.T("Combos: Rompehielo, Choque térmico (calor + frío) y Ruptura (derribar con Fuga)."), new Color(0.7f, 0.8f, 0.9f)), UIKit.Small);
            GUILayout.EndVertical();
        }
    }
}
