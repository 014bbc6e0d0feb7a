/*
 * Draws two hangar views in immediate-mode GUI. The first is a row for one forged item, showing
 * its stats, durability bar, infusions and recipe, with restore, infuse, reforge, ascend, recipe,
 * equip and salvage buttons. The second is the equip doll: an inventory grid for the selected doll
 * slot, six slot boxes around the beast image, and a detail panel. DrawEquipDoll sets iconSpecies,
 * builds the slot's list with GearFor, and resolves the shown entry from dollPick or the equipped
 * id before handing it to DollDetail. Every state-changing click is passed to Do as a closure
 * instead of acting inline.
 */
using System.Collections.Generic;
using UnityEngine;
namespace MecaBestias {
public partial class HangarUI : MonoBehaviour {
    /// <summary>
    /// d is the target beast and may be null. In that case fits is true, no stat delta is shown and
    /// the equip column only offers salvage. The row lays out a rarity strip, an icon, an info
    /// column and a 200-wide action column.
    /// </summary>
    void DrawForgedRow(GameManager gm, BeastData d, ForgedWeapon w) {
        Color rc = Forge.RarityColor(w.Rarity);
        bool isWeapon = w.Slot == PartSlot.Weapon;
        // Non-weapons get a zero DamageType. It is only read when isWeapon is true.
        DamageType dmg = isWeapon ? Catalog.DamageOf(w.Type) : 0;
        // The level gate compares the beast's level with the item's. A level 5 beast and a level 7
        // item give fits false, which shows red level text and "Requiere Nv 7".
        bool fits = d == null || d.level >= w.level;

        // Who is currently wearing it
        string wornBy = EquippedBy(gm, w);
        BeastData wearerB = OwnerOf(gm, w, d);
        // True only when there is a target beast and the owner found is a different beast. When
        // wearerB equals d, the item is worn by this beast.
        bool wornElsewhere = d != null && wearerB != null && wearerB != d;

        GUILayout.BeginHorizontal(UIKit.Panel);
        // A 6x64 strip in the rarity colour marks the row's left edge.
        UIKit.Fill(GUILayoutUtility.GetRect(6, 64, GUILayout.Width(6), GUILayout.Height(64)), rc);
        GUILayout.Space(6);

        Rect ic = GUILayoutUtility.GetRect(64, 64, GUILayout.Width(64), GUILayout.Height(64));
        // Armor is drawn as a scaled image using art for the target beast's species, or a null
        // species when there is no beast. Other items use weapon or slot icons.
        if (w.IsArmor) UIKit.Image(ic, ArtLibrary.Armor(w.armorBase, d?.speciesId), 1.5f, false);
        else UIKit.Icon(ic, isWeapon ? ArtLibrary.WeaponIcon(w.Type) : ArtLibrary.SlotIcon(w.Slot));
        GUILayout.Space(10);

        GUILayout.BeginVertical();
        string levelTxt = UIKit.Col(L.T("Nv ") + w.level, fits ? new Color(0.6f, 0.9f, 0.6f) : new Color(1f, 0.45f, 0.35f));
        // Builds the header in order: name and rarity in rarity colour, level coloured by fits, an
        // optional VERIFICADA tag when CloudSave verifies the uid, then an orange note naming the
        // other wearer or a cyan note for this beast. Nothing is added when there is no owner.
        GUILayout.Label($"<b>{UIKit.Col(w.name, rc)}</b>  {UIKit.Col(Forge.RarityName(w.Rarity), rc)}  {levelTxt}{(CloudSave.IsVerified(w.uid) ? "  " + UIKit.Col(L.T("<b>· VERIFICADA</b>"), new Color(0.45f, 0.9f, 1f)) : "")}" +
                        (wearerB == null ? "" : wornElsewhere ? UIKit.Col(L.T("   (ya equipada en ") + wornBy + ")", new Color(1f, 0.75f, 0.3f)) : UIKit.Col(L.T("   (equipada en esta bestia)"), UIKit.Cyan)), UIKit.Label);
        GUILayout.Label(Forge.StatsText(w) + (isWeapon ? $"   {UIKit.Col(Catalog.DamageName(dmg), Catalog.DamageColor(dmg))}" : ""), UIKit.Small);

        GUILayout.BeginHorizontal();
        GUILayout.Label(UIKit.Col(L.T("Vida útil ") + Durability.LifeText(w), Durability.LifeColor(w)), UIKit.Small, GUILayout.Width(120));
        // Barra de vida
        float lf = Durability.Life(w);
        Rect lr = GUILayoutUtility.GetRect(120, 10, GUILayout.Width(120), GUILayout.Height(10));
        // The bar is shifted down 6 px so it lines up vertically with the 120-wide life label
        // beside it.
        lr.y += 6;
        UIKit.Fill(lr, new Color(0.15f, 0.15f, 0.17f));
        // The fill width scales by lf. An lf of 0.25 fills 30 of the 120 px over the dark
        // background.
        UIKit.Fill(new Rect(lr.x, lr.y, lr.width * lf, lr.height), Durability.LifeColor(w));
        // The restore button appears only once the item has taken wear.
        if (w.wear > 0)
        {
            Durability.Cost(gm.Profile, w, Durability.IsMechanic(gm.Profile), out int rsC, out int rsS);
            GUILayout.Space(8);
            // The button is enabled only when both credits and scrap cover the cost. GUI.enabled
            // is reset right after so later controls are not greyed out.
            GUI.enabled = gm.Profile.credits >= rsC && gm.Profile.scrap >= rsS;
            if (GUILayout.Button(L.T("Restaurar (") + rsC + " cr" + (rsS > 0 ? " + " + rsS + L.T(" chat") : "") + ")", UIKit.Button, GUILayout.Height(26)))
            { Do(() => { if (Durability.Restore(gm, w, inHangar: true)) { gm.Toast(w.name + L.T(" restaurada al 100%."), 4f); gm.Save(); } }); }
            GUI.enabled = true;
        }
        GUILayout.EndHorizontal();
        string aff = Forge.AffixText(w);
        if (aff != "") GUILayout.Label(UIKit.Col(aff, new Color(0.85f, 0.85f, 0.6f)), UIKit.Small);
        // The three infusion fields use 0 for empty and a 1-based biome index otherwise, hence the
        // inf - 1 lookups.
        foreach (int inf in new[] { w.infusion, w.infusion2, w.infusion3 })
            if (inf > 0) GUILayout.Label($"<b>{UIKit.Col(BiomeMats.InfusionNames[inf - 1], BiomeMats.Colors[inf - 1])}</b>  {UIKit.Col(BiomeMats.InfusionDesc[inf - 1], UIKit.Muted)}", UIKit.Small);
        if (showInfuse)
        {
            // The material cost and credit cost are computed once and shared by every biome button
            // in every row.
            int boxes, cst = BiomeMats.MatCost(w), cstC = gm.InfuseCredits(w);
            // The number of infusion rows comes from the commander profile. Row 0 edits infusion,
            // row 1 edits infusion2 and later rows edit infusion3.
            boxes = Commander.MaxInfusions(gm.Profile);
            for (int row = 0; row < boxes; row++)
            {
                int cur = row == 0 ? w.infusion : row == 1 ? w.infusion2 : w.infusion3;
                // A later slot only shows once the previous one is filled. With infusion set and
                // infusion2 empty, rows 0 and 1 draw and row 2 stops the loop.
                if (row > 0 && (row == 1 ? w.infusion : w.infusion2) == 0) break; // aún no hay hueco
                GUILayout.BeginHorizontal();
                GUILayout.Label(UIKit.Col(row == 0 ? (cur > 0 ? L.T("Cambiar infusión:") : L.T("Infundir:")) : (cur > 0 ? (row == 1 ? L.T("Cambiar 2ª:") : L.T("Cambiar 3ª:")) : (row == 1 ? L.T("2ª infusión:") : L.T("3ª infusión:"))), UIKit.Muted), UIKit.Small, GUILayout.Width(130));
                for (int b = 0; b < BiomeMats.Count; b++)
                {
                    // Biomes already present in any of the three slots are skipped, so one biome
                    // never fills two slots. The b + 1 matches the 1-based storage.
                    if (w.infusion != b + 1 && w.infusion2 != b + 1 && w.infusion3 != b + 1)
                    {
                        GUI.enabled = BiomeMats.Get(gm.Profile, b) >= cst && gm.Profile.credits >= cstC;
                        // Loop variables are copied into locals so each deferred closure keeps
                        // this iteration's biome and row. A C# for-loop variable is shared across
                        // iterations.
                        int bi = b, sl = row; ForgedWeapon wi = w;
                        if (GUILayout.Button(UIKit.Col(BiomeMats.Short[b], BiomeMats.Colors[b]) + " " + cst + " + " + cstC + " cr", UIKit.Button, GUILayout.Height(30))) Do(() => gm.Infuse(wi, bi, sl));
                        GUI.enabled = true;
                    }
                }
                GUILayout.EndHorizontal();
            }
            // Acciones del Talismán de reforja: cambiar rasgos y subir de rareza.
            {
                bool canReforge = Commander.Has(gm.Profile, "he_reforja");
                // Ascension is offered while the next rarity step stays at or below the profile's
                // AscendMax.
                bool canAscend = w.rarity + 1 <= Commander.AscendMax(gm.Profile);
                if (canReforge || canAscend)
                {
                    GUILayout.BeginHorizontal();
                    if (canReforge)
                    {
                        // Reforging costs twice the level's base scrap plus its base credits.
                        int cs = Forge.BaseScrap(w.level) * 2, cc2 = Forge.BaseCredits(w.level);
                        GUI.enabled = gm.Profile.scrap >= cs && gm.Profile.credits >= cc2;
                        if (GUILayout.Button(L.T("Reforjar rasgos (") + cs + L.T(" chat + ") + cc2 + L.T(" cr)"), UIKit.Button, GUILayout.Height(30))) Do(() => gm.Reforge(w));
                        GUI.enabled = true;
                    }
                    if (canAscend)
                    {
                        int cs = GameManager.AscendScrap(gm.Profile, w), cc2 = GameManager.AscendCredits(gm.Profile, w);
                        GUI.enabled = gm.Profile.scrap >= cs && gm.Profile.credits >= cc2;
                        // The label previews the next rarity's name in that rarity's colour.
                        if (GUILayout.Button(L.T("Subir a ") + UIKit.Col(Forge.RarityName(w.Rarity + 1), Forge.RarityColor(w.Rarity + 1)) + " (" + cs + L.T(" chat + ") + cc2 + L.T(" cr)"), UIKit.Button, GUILayout.Height(30))) Do(() => gm.Ascend(w));
                        GUI.enabled = true;
                    }
                    GUILayout.EndHorizontal();
                }
            }
            // Recetas: solo para armas.
            if (!w.IsArmor && w.Slot == PartSlot.Weapon && Content.On(Content.Feature.Recetas))
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(UIKit.Col(w.recipe > 0 ? L.T("Cambiar receta:") : L.T("Receta:"), UIKit.Muted), UIKit.Small, GUILayout.Width(130));
                // Recipe ids run from 1 to Count, with a recipe value of 0 meaning none. The
                // item's current recipe is left out of the choices.
                for (int r = 1; r <= Recipes.Count; r++)
                    if (w.recipe != r)
                    {
                        GUI.enabled = Recipes.CanAfford(gm.Profile, r);
                        int ri = r; ForgedWeapon wr = w;
                        if (GUILayout.Button(Recipes.Names[r], UIKit.Button, GUILayout.Height(30))) Do(() => gm.ApplyRecipe(wr, ri));
                        GUI.enabled = true;
                    }
                GUILayout.EndHorizontal();
            }
        }
        if (w.recipe > 0)
            GUILayout.Label($"<b>{UIKit.Col(L.T("Receta: ") + Recipes.Names[w.recipe], new Color(1f, 0.55f, 0.85f))}</b>  {UIKit.Col(Recipes.Desc[w.recipe], UIKit.Muted)}", UIKit.Small);
        // The stat delta is shown only for a target beast that meets the level and does not
        // already wear the item.
        if (d != null && fits && !EquippedOn(d, w))
        { GUILayout.Label(DeltaText(d, w), UIKit.Small); }
        GUILayout.EndVertical();

        GUILayout.FlexibleSpace();
        GUILayout.BeginVertical(GUILayout.Width(200));
        // fw is the copy captured by the equip, move and salvage closures below.
        ForgedWeapon fw = w;
        if (d != null)
        {
            bool isPart = !w.IsArmor && w.Slot == PartSlot.Weapon;

            // Branches are checked in order: worn elsewhere, level too low, broken, weapon part,
            // already equipped here, then equip. An item worn by another beast therefore gets the
            // move option before the broken check is reached.
            if (wornElsewhere)
            {
                // Already equipped on another beast: show where, and offer to move it here.
                GUI.enabled = false;
                GUILayout.Button(L.T("Ya equipada en ") + wearerB.DisplayName, UIKit.Button);
                GUI.enabled = true;
                // The move button is disabled below the required level, and then shows that level
                // as its label.
                GUI.enabled = fits;
                if (GUILayout.Button(fits ? L.T("Traer a esta bestia") : L.T("Requiere Nv ") + w.level, UIKit.Button))
                {
                    // The current owner is captured now because the action changes ownership
                    // before the toast reads the name.
                    var from = wearerB;
                    Do(() =>
                    {
                        // The item is first removed from every other beast, then equipped on d.
                        // Armor goes through the catalog armor with the same id, and other items
                        // go into their own slot.
                        gm.UnequipForgedFromOthers(fw.Id, d);
                        if (fw.IsArmor) gm.EquipArmor(d, Catalog.GetArmor(fw.Id));
                        else gm.EquipPart(d, fw.Slot, fw.Id);
                        gm.Toast(fw.name + L.T(" pasó de ") + from.DisplayName + " a " + d.DisplayName + ".", 4f);
                    });
                }
                GUI.enabled = true;
            }
            else if (!fits)
            {
                GUI.enabled = false;
                GUILayout.Button(L.T("Requiere Nv ") + w.level, UIKit.Button);
                GUI.enabled = true;
            }
            else if (w.Broken)
            {
                GUI.enabled = false;
                GUILayout.Button(L.T("Rota: restáurala"), UIKit.Button);
                GUI.enabled = true;
            }
            else if (isPart)
            {
                // Weapon-slot parts are handed to WeaponSlotButtons with the item id instead of
                // getting a single Equipar button.
                WeaponSlotButtons(gm, d, w.Id);
            }
            else if (EquippedOn(d, w))
            {
                GUI.enabled = false;
                GUILayout.Button(L.T("Equipada"), UIKit.Button);
                GUI.enabled = true;
            }
            else if (GUILayout.Button(L.T("Equipar"), UIKit.Button))
            {
                if (fw.IsArmor) Do(() => { gm.EquipArmor(d, Catalog.GetArmor(fw.Id)); });
                else Do(() => { gm.EquipPart(d, fw.Slot, fw.Id); });
            }
        }
        // Salvage stays disabled whenever EquippedBy names any wearer, whether this beast or
        // another.
        GUI.enabled = wornBy == null;           // forjada no se puede desguazar puesta
        int val = Forge.SalvageValue(w);
        if (GUILayout.Button(L.T("Desguazar (+") + val + ")", UIKit.Button)) Do(() => gm.SalvageWeapon(fw));
        GUI.enabled = true;
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();
    }

    // ============================ Garaje ============================

    // Which PartSlot a doll cell edits.
    static PartSlot DollPartSlot(int s) => s <= 1 ? PartSlot.Weapon : s == 3 ? PartSlot.Plate : s == 2 ? PartSlot.Engine : PartSlot.Generator;

    // What is currently equipped in a doll slot.
    static string DollEquippedId(BeastData d, int s) => s == 5 ? d.armorId : s == 1 ? d.weapon2Id : s == 0 ? d.weaponId : d.GetSlot(DollPartSlot(s));

    /// <summary>
    /// Each GearEntry helper checks fw first, then part, then armor, and reads the first one that
    /// is set.
    /// </summary>
    static string EntryId(GearEntry e) => e.fw != null ? e.fw.Id : (e.part != null ? e.part.id : e.armor.id);
    static string EntryName(GearEntry e) => e.fw != null ? e.fw.name : (e.part != null ? e.part.name : e.armor.name);
    static int EntryLevel(GearEntry e) => e.fw != null ? e.fw.level : (e.part != null ? e.part.level : e.armor.level);
    /// <summary>
    /// Catalog parts and armors carry no rarity here, so they always show as Comun.
    /// </summary>
    static Rarity EntryRarity(GearEntry e) => e.fw != null ? e.fw.Rarity : Rarity.Comun;
    static bool EntryIsArmor(GearEntry e) => e.armor != null || (e.fw != null && e.fw.IsArmor);
    /// <summary>
    /// Armor art uses the iconSpecies field, which DrawEquipDoll sets to the target beast's species
    /// before any cell is drawn.
    /// </summary>
    static Texture2D EntryIcon(GearEntry e) => e.fw != null
        ? (e.fw.IsArmor ? ArtLibrary.Armor(e.fw.armorBase, iconSpecies)
            : e.fw.Slot != PartSlot.Weapon ? ArtLibrary.SlotIcon(e.fw.Slot) : ArtLibrary.WeaponIcon(e.fw.Type))
        : e.part != null ? ArtLibrary.PartIcon(e.part) : ArtLibrary.Armor(e.armor.id, iconSpecies);

    /// <summary>
    /// Doll slot 5 lists forged Plate items plus owned catalog armors. Other slots list forged
    /// items for the mapped PartSlot plus owned catalog parts of that slot. Forged entries always
    /// come first, in SortedForged order.
    /// </summary>
    List<GearEntry> GearFor(GameManager gm, int s)
    {
        var p = gm.Profile;
        var out_ = new List<GearEntry>();
        if (s == 5)
        {
            foreach (var w in SortedForged(gm, PartSlot.Plate)) out_.Add(new GearEntry { fw = w });
            foreach (var a in Catalog.Armors) if (p.ownedArmors.Contains(a.id)) out_.Add(new GearEntry { armor = a });
        }
        else
        {
            PartSlot slot = DollPartSlot(s);
            foreach (var w in SortedForged(gm, slot)) out_.Add(new GearEntry { fw = w });
            foreach (var pt in Catalog.Parts) if (pt.slot == slot && p.ownedParts.Contains(pt.id)) out_.Add(new GearEntry { part = pt });
        }
        return out_;
    }

    /// <summary>
    /// Returns null for a null or empty id, otherwise the first entry whose id matches.
    /// </summary>
    static GearEntry FindEntry(List<GearEntry> l, string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        foreach (var e in l) if (EntryId(e) == id) return e;
        return null;
    }

    /// <summary>
    /// Without a target beast the view shows only the picker and a hint. Otherwise it draws a
    /// header row, then the inventory, doll and detail panels side by side.
    /// </summary>
    void DrawEquipDoll(GameManager gm)
    {
        var p = gm.Profile;

        BeastPicker(gm);
        var d = Target(gm);
        if (d == null)
        {
            GUILayout.Label(L.T("Elige una bestia activa en \"Garaje y party\"."), UIKit.Label);
            return;
        }
        iconSpecies = d.speciesId;
        // Both styles are created together on first use, so checking cellBtn alone is enough.
        if (cellBtn == null)
        {
            cellBtn = new GUIStyle(GUIStyle.none);
            slotLabel = new GUIStyle(UIKit.Small) { alignment = TextAnchor.UpperCenter, wordWrap = false, fontSize = 15 };
        }

        var stats = BeastStats.Compute(d);
        var choices = GearFor(gm, dollSlot);
        string equippedId = DollEquippedId(d, dollSlot);
        // The player's pick wins if it is in this slot's list. Otherwise the equipped item is
        // shown. After switching slots, a pick from the old slot is not found, so the equipped
        // piece appears instead.
        var shown = FindEntry(choices, dollPick) ?? FindEntry(choices, equippedId);

        GUILayout.BeginHorizontal();
        GUILayout.Label(L.T("Toca una <b>ranura</b> de la bestia y luego una <b>pieza</b> de la izquierda."), UIKit.Label);
        GUILayout.FlexibleSpace();
        // Costs are totalled over the beast's pieces. The restore-all button shows only when at
        // least one piece needs restoring, as counted in rsN.
        Durability.CostAll(gm, true, d, out int rsC, out int rsS, out int rsN);
        if (rsN > 0)
        {
            GUI.enabled = p.credits >= rsC && p.scrap >= rsS;
            if (GUILayout.Button(L.T("Restaurar piezas (") + rsC + " cr" + (rsS > 0 ? " + " + rsS + L.T(" chat") : "") + ")", UIKit.Button, GUILayout.Width(280), GUILayout.Height(40)))
                Do(() => Durability.RestoreAll(gm, true, d));
            GUI.enabled = true;
        }
        if (GUILayout.Button(L.T("<b>Equipar lo mejor</b>"), UIKit.Button, GUILayout.Width(220), GUILayout.Height(40)))
            Do(() => gm.EquipBest(d));
        GUILayout.EndHorizontal();
        GUILayout.Space(8);

        float leftW = 440, dollW = 600;
        // The detail panel takes the leftover width but never less than 380. A contentW of 1600
        // gives 1600 - 440 - 600 - 40 = 520.
        float detailW = Mathf.Max(380, contentW - leftW - dollW - 40);

        // ---------------- Inventory (gear you own) ----------------
        GUILayout.BeginHorizontal();
        GUILayout.BeginVertical(UIKit.Panel, GUILayout.Width(leftW), GUILayout.MinHeight(470));
        GUILayout.Label($"<b>{DollSlotNames[dollSlot]}</b>  {UIKit.Col("(" + choices.Count + L.T(" piezas)"), UIKit.Muted)}", UIKit.Big);
        GUILayout.Label(UIKit.Col(L.T("Borde = rareza · barra azul = la trae puesta · punto naranja = la lleva otra bestia"), UIKit.Muted), UIKit.Small);
        GUILayout.Space(4);
        if (choices.Count == 0)
            GUILayout.Label(UIKit.Col(L.T("No tienes piezas para esta ranura. Se forjan en Taller → Forja."), MiniMap.GoalColor), UIKit.Small);

        for (int i = 0; i < choices.Count; i++)
        {
            // Cells wrap five per row. A row opens at i % 5 == 0 and closes at i % 5 == 4 or on
            // the last entry, so 7 entries give rows of 5 and 2.
            if (i % 5 == 0) GUILayout.BeginHorizontal();
            var e = choices[i];
            Rect c = GUILayoutUtility.GetRect(76, 76, GUILayout.Width(76), GUILayout.Height(76));
            string id = EntryId(e);
            bool sel = shown != null && EntryId(shown) == id;
            Color rc = Forge.RarityColor(EntryRarity(e));
            // A selected cell gets a white 3 px frame outside its rarity border and a lighter
            // inner fill.
            if (sel) UIKit.Fill(new Rect(c.x - 3, c.y - 3, c.width + 6, c.height + 6), Color.white);
            UIKit.Fill(c, rc);
            UIKit.Fill(new Rect(c.x + 3, c.y + 3, c.width - 6, c.height - 6), sel ? new Color(0.24f, 0.29f, 0.38f) : new Color(0.07f, 0.09f, 0.13f));
            Rect ic = new Rect(c.x + 8, c.y + 8, c.width - 16, c.height - 16);
            if (EntryIsArmor(e)) UIKit.Image(ic, EntryIcon(e), 1.5f, false);
            else UIKit.Icon(ic, EntryIcon(e));
            // marks: currently equipped (cyan bar) / worn by another beast (orange dot)
            if (id == equippedId) UIKit.Fill(new Rect(c.x + 3, c.yMax - 9, c.width - 6, 6), UIKit.Cyan);
            else if (e.fw != null)
            {
                // The orange dot appears only on forged items, and only when another beast wears
                // them.
                var wb = OwnerOf(gm, e.fw, d);
                if (wb != null && wb != d) UIKit.Fill(new Rect(c.xMax - 15, c.y + 6, 9, 9), new Color(1f, 0.6f, 0.2f));
            }
            if (e.fw != null && e.fw.Broken)
                GUI.Label(new Rect(c.x, c.y, c.width, 26), UIKit.Col(L.T("<b>ROTA</b>"), new Color(1f, 0.35f, 0.3f)), slotLabel);
            // Cells above the beast's level are dimmed with a half-transparent overlay but stay
            // clickable.
            if (EntryLevel(e) > d.level) UIKit.Fill(new Rect(c.x + 3, c.y + 3, c.width - 6, c.height - 6), new Color(0, 0, 0, 0.5f));
            // An invisible button covers the whole cell and records its id as dollPick.
            if (GUI.Button(c, GUIContent.none, cellBtn))
                Do(() => { dollPick = id; });
            GUILayout.Space(6);
            if (i % 5 == 4 || i == choices.Count - 1)
            {
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GUILayout.Space(6);
            }
        }
        GUILayout.EndVertical();
        GUILayout.Space(12);

        // ---------------- Doll ----------------
        GUILayout.BeginVertical(UIKit.Panel, GUILayout.Width(dollW), GUILayout.MinHeight(470));
        GUILayout.BeginHorizontal();
        // left column: slots 0-2
        GUILayout.BeginVertical(GUILayout.Width(100));
        // Slots 0 to 2 sit to the left of the beast and slots 3 to 5 to the right.
        for (int s = 0; s < 3; s++) DollSlotBox(gm, d, s);
        GUILayout.EndVertical();
        // bestia
        Rect vp = GUILayoutUtility.GetRect(360, 330, GUILayout.Width(360), GUILayout.Height(330));
        UIKit.Fill(vp, new Color(0, 0, 0, 0.3f));
        var tex = ArtLibrary.BeastImage(d, out float fr);
        UIKit.Image(vp, tex, fr, false);
        GUI.Label(new Rect(vp.x, vp.yMax - 30, vp.width, 28), $"<b>{d.DisplayName}</b>  {UIKit.Col(L.T("Nv ") + d.level, UIKit.Muted)}", new GUIStyle(UIKit.Label) { alignment = TextAnchor.MiddleCenter });
        // right column: slots 3-5
        GUILayout.BeginVertical(GUILayout.Width(100));
        for (int s = 3; s < 6; s++) DollSlotBox(gm, d, s);
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();
        GUILayout.Space(8);
        WeightBar(stats);
        // DPS is damage times fire rate times firepower times the fire-rate multiplier. For
        // example, 10 × 2 × 1.5 × 1 gives 30. With no weapon it is 0.
        float dps = stats.weapon == null ? 0 : stats.weapon.damage * stats.weapon.fireRate * stats.firepower * stats.fireRateMult;
        GUILayout.Label(L.T("Vida <b>") + Mathf.RoundToInt(stats.maxHp) + L.T("</b>   ·   Defensa <b>") + Mathf.RoundToInt(stats.defense) + L.T("</b>   ·   Velocidad <b>") + stats.speed.ToString("0.0") + L.T("</b>   ·   Daño/s <b>") + Mathf.RoundToInt(dps) + L.T("</b>   ·   Energía <b>") + Mathf.RoundToInt(stats.maxEnergy) + "</b>",
            new GUIStyle(UIKit.Small) { alignment = TextAnchor.MiddleCenter });
        GUILayout.EndVertical();
        GUILayout.Space(12);

        // ---------------- Detail ----------------
        GUILayout.BeginVertical(UIKit.Panel, GUILayout.Width(detailW), GUILayout.MinHeight(470));
        // With nothing picked and nothing equipped in this slot, only a hint is shown.
        if (shown == null)
        {
            GUILayout.Label(UIKit.Col(L.T("Toca una pieza de la izquierda para ver qué hace y equiparla."), UIKit.Muted), UIKit.Label);
        }
        else
        {
            DollDetail(gm, d, shown, equippedId);
        }
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();
    }
}
}
