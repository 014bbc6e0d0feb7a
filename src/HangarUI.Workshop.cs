/*
 * Draws the hangar's workshop and armor tabs with immediate-mode GUI: a beast carousel on top,
 * then the owned catalog parts and forged pieces for each slot, with equip, remove, buy and repair
 * buttons. The beast being edited comes from Target(gm), and the carousel changes it by setting
 * editUid. Button actions here are handed to Do as lambdas that capture local copies of loop
 * values, so a click never changes the lists while they are being drawn. DeltaText briefly puts a
 * forged piece on the beast to compare stats before and after, and caches the text in deltaCache
 * under the key held in deltaKey. SortedForged, OwnerOf and EquippedOn select forged pieces and
 * find which beast wears them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    public partial class HangarUI : MonoBehaviour
    {
        /// <summary>
        /// Carrusel de bestias para equipar: primero la activa y las compañeras, luego el resto del garaje;
        /// aquí se elige cualquiera sin salir del taller, con la vida, sincronía, pureza y nivel de cada una.
        /// </summary>
        void BeastPicker(GameManager gm)
        {
            // The carousel reads the profile for the active beast and its companions, and
            // Target(gm) gives the beast that is shown.
            PlayerProfile pp = gm.Profile;
            BeastData cur = Target(gm);
            // With no target beast the carousel draws nothing, and the caller then does its own
            // null check.
            if (cur == null) return;
            var starred = new List<BeastData>();
            var rest = new List<BeastData>();
            // Splits the garage in one pass: the active beast and companions go to starred and
            // every other beast goes to rest, each list keeping profile order as it is filled.
            foreach (BeastData x in pp.beasts)
                (pp.activeBeastUid == x.uid || pp.IsCompanion(x.uid) ? starred : rest).Add(x);
            // The comparator orders by whether a beast is the active one, with b and a swapped, so
            // true sorts first and the active beast leads the starred group.
            starred.Sort((a, b) => (pp.activeBeastUid == b.uid).CompareTo(pp.activeBeastUid == a.uid));
            var ordered = new List<BeastData>(starred); ordered.AddRange(rest);
            // IndexOf gives -1 when the current beast is not in the ordered list, and Max clamps
            // that to 0 so the arrows and the counter still work from the first entry.
            int ci = Mathf.Max(0, ordered.IndexOf(cur));
            // With a single beast, both arrows, the counter and the "choose another" list are
            // hidden.
            bool multi = ordered.Count > 1;

            GUILayout.BeginHorizontal(UIKit.Panel, GUILayout.Height(96));
            // Previous wraps around: with 5 beasts and ci = 0, (0 - 1 + 5) % 5 = 4, the last one.
            // The uid is copied to a local so the deferred lambda uses the value from the click.
            if (multi && GUILayout.Button("◄", UIKit.Button, GUILayout.Width(48), GUILayout.Height(76)))
            { string prev = ordered[(ci - 1 + ordered.Count) % ordered.Count].uid; Do(() => editUid = prev); }
            GUILayout.Space(8);
            // BeastImage also hands back sa through an out parameter, and LayoutImage takes it for
            // the 124×76 box.
            float sa; var bsp = ArtLibrary.BeastImage(cur, out sa);
            UIKit.LayoutImage(bsp, 124, 76, sa, true);
            GUILayout.Space(14);
            GUILayout.BeginVertical();
            SpeciesDef sdp = Catalog.GetSpecies(cur.speciesId);
            // Active takes priority over companion in the tag, and any other beast is labelled as
            // in the garage.
            string mark = pp.activeBeastUid == cur.uid ? UIKit.Col(L.T("ACTIVA"), UIKit.Accent)
                : pp.IsCompanion(cur.uid) ? UIKit.Col(L.T("compañera"), UIKit.Cyan) : UIKit.Col(L.T("en el garaje"), UIKit.Muted);
            GUILayout.Label($"<b>{cur.DisplayName}</b>  " + UIKit.Col(L.T("Nv ") + $"{cur.level} · " + (sdp != null ? sdp.animal : "") + " · ", new Color(.6f, .66f, .74f)) + mark, UIKit.Big);
            // The bar fills at sync / 100 and turns brighter gold once sync reaches 100. The label
            // floors the value, so 99.9 reads 99%.
            UIKit.Bar(GUILayoutUtility.GetRect(300, 18, GUILayout.Height(18), GUILayout.MaxWidth(520)), cur.sync / 100f,
                cur.sync >= 100f ? new Color(1f, .75f, .2f) : new Color(.85f, .6f, .2f),
                L.T("Sincronía ") + $"{Mathf.FloorToInt(cur.sync)}%");
            // The position is shown 1-based: ci = 2 of 5 ordered beasts reads "3 de 5".
            GUILayout.Label(UIKit.Col(L.T("Vida ") + $"{Mathf.RoundToInt(cur.hpFraction * 100)}" + L.T("%   ·   Pureza ") + $"{cur.purity}/11" + (multi ? $"   ·   {ci + 1}" + L.T(" de ") + ordered.Count : ""), new Color(.6f, .66f, .74f)), UIKit.Small);
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            if (multi)
            {
                // Toggles the inline garage list drawn further down. The state persists in
                // showGaragePick across frames.
                if (GUILayout.Button(showGaragePick ? L.T("Cerrar lista") : L.T("Elegir otra ▼"), UIKit.Button, GUILayout.Width(170), GUILayout.Height(44)))
                    Do(() => showGaragePick = !showGaragePick);
            }
            GUILayout.Space(8);
            // Next wraps the same way: ci = 4 of 5 gives (4 + 1) % 5 = 0, back to the first beast.
            if (multi && GUILayout.Button("►", UIKit.Button, GUILayout.Width(48), GUILayout.Height(76)))
            { string next = ordered[(ci + 1) % ordered.Count].uid; Do(() => editUid = next); }
            GUILayout.EndHorizontal();
            // The list needs multi as well, so a leftover showGaragePick = true shows nothing once
            // only one beast remains.
            if (multi && showGaragePick)
            {
                GUILayout.Label(UIKit.Col(L.T("● activa   » compañera"), UIKit.Muted), UIKit.Small);
                GUILayout.BeginHorizontal();
                for (int i = 0; i < ordered.Count; i++)
                {
                    // Starts a new row after every 6 buttons: at i = 6 the first row is closed and
                    // a second one begins.
                    if (i > 0 && i % 6 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                    PickerButton(pp, ordered[i], cur, 230f, 38f);
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(10);
        }

        /// <summary>
        /// Draws one button in the garage list. It marks companions with "»" and the active beast
        /// with "●", and the companion test runs first. It highlights the entry that is the same
        /// object as cur and sets editUid on click.
        /// </summary>
        void PickerButton(PlayerProfile pp, BeastData b, BeastData cur, float w, float h)
        {
            string star = pp.IsCompanion(b.uid) ? "» " : (pp.activeBeastUid == b.uid ? "● " : "");
            // Names longer than 16 characters are cut to 15 plus an ellipsis, so a 20-character
            // name becomes 16 characters.
            string nm = b.DisplayName; if (nm.Length > 16) nm = nm.Substring(0, 15) + "…";
            string pick = b.uid;
            if (GUILayout.Button(star + nm + "  Nv " + b.level, b == cur ? UIKit.TabOn : UIKit.Tab, GUILayout.Width(w), GUILayout.Height(h)))
                Do(() => editUid = pick);
        }

        /// <summary>
        /// Lo que cambian los stats si se pone esta pieza: calcula los stats con esa pieza
        /// puesta y compara contra el estado actual —no la suma de sus atributos sueltos—, así el
        /// aviso coincide siempre con los números de esta misma pantalla. Se guarda en caché
        /// por bestia+equipo y se vacía cuando algo de eso cambia.
        /// </summary>
        string DeltaText(BeastData d, ForgedWeapon w)
        {
            // The key joins the uid, the equipped ids of every slot and the level. Any change to
            // one of them clears the whole cache, so cached texts never outlive the gear they were
            // computed against.
            string stateKey = d.uid + "|" + d.weaponId + d.weapon2Id + d.engineId + d.plateId + d.generatorId + d.armorId + d.level;
            if (stateKey != deltaKey) { deltaCache.Clear(); deltaKey = stateKey; }
            // Results are cached per forged piece id, so each row's text is computed once per gear
            // state, not every GUI frame.
            if (deltaCache.TryGetValue(w.Id, out string hit)) return hit;

            // Daño/s del arma principal — la métrica pensada para comparar armas entre sí;
            // lo demás abajo son efectos secundarios de toda pieza.
            float Dps(BeastStats s) => s.weapon == null ? 0f : s.weapon.damage * s.weapon.fireRate * s.firepower * s.fireRateMult;
            BeastStats cur = BeastStats.Compute(d);
            // Saves every field the swap below touches: primary weapon, armor, the slot being
            // replaced and the active weapon index.
            string saveW1 = d.weaponId, saveArmor = d.armorId, saveSlot = w.IsArmor ? null : d.GetSlot(w.Slot); int savedActive = d.activeWeapon;
            // Puts the piece on the beast only for the Compute call, in the armor field or in its
            // own slot.
            if (w.IsArmor) d.armorId = w.Id; else d.SetSlot(w.Slot, w.Id);
            d.activeWeapon = 0; // comparar la electiva también solo en el fuego principal.
            // after is computed with exactly the current gear plus this one piece, so the shown
            // deltas match the stats on this screen.
            BeastStats after = BeastStats.Compute(d);
            // Puts every saved field back, including weaponId and activeWeapon, so the beast
            // leaves this method with the gear it had.
            if (w.IsArmor) d.armorId = saveArmor; else d.SetSlot(w.Slot, saveSlot);
            d.weaponId = saveW1; d.activeWeapon = savedActive;

            // p collects the text fragments. AppendDelta gets it by ref together with a label, the
            // old and new values, a format and a per-stat number, and speed uses a finer format
            // and a smaller number than the other stats.
            var p = new DeltaLine { s = "" };
            // The DPS line appears only for weapon-slot pieces. Armor and other slots report just
            // the shared stats below.
            if (!w.IsArmor && w.Slot == PartSlot.Weapon) AppendDelta(L.T("daño/s (ranura 1)"), Dps(cur), Dps(after), "0", 0.5f, ref p);
            AppendDelta(L.T("vida"), cur.maxHp, after.maxHp, "0", 0.5f, ref p);
            AppendDelta(L.T("defensa"), cur.defense, after.defense, "0", 0.5f, ref p);
            AppendDelta(L.T("velocidad"), cur.speed, after.speed, "0.0", 0.05f, ref p);
            AppendDelta(L.T("energía"), cur.maxEnergy, after.maxEnergy, "0", 0.5f, ref p);
            AppendDelta(L.T("peso"), cur.weight, after.weight, "0", 0.5f, ref p);
            // no basta con que el número suba — si la pieza hace pasar el peso de la capacidad, se avisa del sobrepeso.
            if (!cur.Overweight && after.Overweight) p.s += UIKit.Col(L.T("¡sobrepeso!"), new Color(1f, 0.45f, 0.35f));
            // When AppendDelta added nothing, the text says the piece changes nothing; otherwise
            // the collected deltas get a prefix.
            hit = p.s == "" ? UIKit.Col(L.T("Igual que lo que trae puesto."), UIKit.Muted) : (L.T("Si la equipas: ") + p.s);
            deltaCache[w.Id] = hit;
            return hit;
        }

        void DrawWorkshop(GameManager gm)
        {
            PlayerProfile p = gm.Profile;

            // The carousel is drawn first. A click there only queues an editUid change through Do,
            // so Target below still returns this frame's beast.
            BeastPicker(gm);

            BeastData d = Target(gm);
            if (d == null) { GUILayout.Label(L.T("Elige una bestia activa en \"Mis bestias\"."), UIKit.Label); return; }
            // s holds the current stats and feeds both the weight bar and the projected weight of
            // each listed part.
            BeastStats s = BeastStats.Compute(d);
            GUILayout.BeginHorizontal();
            GUILayout.Label(L.T("Equipando a <b>") + d.DisplayName + "</b>  " + UIKit.Col(L.T("Nv ") + d.level, UIKit.Muted), UIKit.Big);
            GUILayout.FlexibleSpace();
            // Reparación del set completo de equipo — todo de un vistazo, una sola vez, sin entrar pieza por pieza.
            Durability.CostAll(gm, true, d, out int crC, out int chC, out int brC);
            if (brC > 0)
            {
                // The button is disabled unless both credits and scrap cover the cost, and
                // GUI.enabled is reset right after so the rest of the tab stays clickable.
                GUI.enabled = gm.Profile.credits >= crC && gm.Profile.scrap >= chC;
                if (GUILayout.Button(L.T("Restaurar piezas (") + $"{crC} cr" + (chC > 0 ? $" + {chC}" + L.T(" chat") : "") + ")", UIKit.Button, GUILayout.Width(280), GUILayout.Height(40))) Do(() => Durability.RestoreAll(gm, true, d));
                GUI.enabled = true;
            }
            if (GUILayout.Button(L.T("<b>Equipar lo mejor</b>"), UIKit.Button, GUILayout.Width(220), GUILayout.Height(40))) { Do(() => gm.EquipBest(d)); }
            GUILayout.EndHorizontal();

            // Filtro por ranura: hay MUCHAS piezas y la lista
            // sale entera — con filtro se recorre "solo motores" o "solo blindajes" sin saltarse una.
            GUILayout.BeginHorizontal();
            string[] cats = { L.T("Todo"), L.T("Armas"), L.T("Motor"), L.T("Blindaje"), L.T("Generador") };
            PartSlot[] catSlot = { PartSlot.Weapon, PartSlot.Weapon, PartSlot.Engine, PartSlot.Plate, PartSlot.Generator };
            for (int i = 0; i < cats.Length; i++)
            {
                int fc = i - 1;
                if (GUILayout.Button(cats[i], workSlot == fc ? UIKit.TabOn : UIKit.Tab, GUILayout.Width(150), GUILayout.Height(34))) Do(() => workSlot = fc);
            }
            GUILayout.EndHorizontal();
            WeightBar(s);
            GUILayout.Label(UIKit.Col(L.T("Criterio de peso: cada pieza pesa. Si superas la capacidad (sube con el nivel del núcleo), la bestia pierde velocidad y giro."), UIKit.Muted), UIKit.Small);
            GUILayout.Label(L.T("Tipos de daño:  ") + UIKit.Col(L.T("Energía"), Catalog.DamageColor(DamageType.Energia)) + L.T(" vence a ") + UIKit.Col(L.T("Ágiles"), Catalog.TraitColor(EnemyTrait.Agil)) + "  ·  " + UIKit.Col(L.T("Perforante"), Catalog.DamageColor(DamageType.Perforante)) + L.T(" vence a ") + UIKit.Col(L.T("Blindadas"), Catalog.TraitColor(EnemyTrait.Blindada)) + "  ·  " + UIKit.Col(L.T("Explosivo"), Catalog.DamageColor(DamageType.Explosivo)) + L.T(" vence a ") + UIKit.Col(L.T("Pesadas"), Catalog.TraitColor(EnemyTrait.Pesada)), UIKit.Small);

            // Walks every PartSlot value in enum order, so with no filter every slot gets its own
            // section.
            foreach (PartSlot slot in (PartSlot[])Enum.GetValues(typeof(PartSlot)))
            {
                // With "Motor" chosen, workSlot = 1 and catSlot[2] is Engine, so every other slot
                // is skipped.
                if (workSlot >= 0 && catSlot[workSlot + 1] != slot) continue;
                GUILayout.Space(10);
                PartDef equipped = Catalog.GetPart(d.GetSlot(slot));
                GUILayout.BeginHorizontal();
                LayoutIcon(ArtLibrary.SlotIcon(slot), 44);
                string slotLine = L.T("equipado: ") + (equipped != null ? equipped.name : L.T("ninguno"));
                // The weapon slot lists both weapon positions; equipped only reflects position 1.
                if (slot == PartSlot.Weapon)
                {
                    PartDef w2 = Catalog.GetPart(d.weapon2Id);
                    slotLine = "[1] " + (equipped != null ? equipped.name : "-") + "   [2] " + (w2 != null ? w2.name : L.T("vacía"));
                }
                GUILayout.Label("<b>" + Catalog.SlotName(slot).ToUpper() + "</b>  " + UIKit.Col(slotLine, UIKit.Muted), UIKit.Big);
                GUILayout.FlexibleSpace();
                // No "remove" button for weapons. For other slots, EquipPart is called with an
                // empty id to clear the slot.
                if (slot != PartSlot.Weapon && equipped != null)
                {
                    PartSlot se = slot;
                    if (GUILayout.Button(L.T("Quitar"), UIKit.Button, GUILayout.Width(120))) Do(() => gm.EquipPart(d, se, ""));
                }
                GUILayout.EndHorizontal();

                // Ordenar por nivel y, a igual nivel, por precio.
                var opts = new List<PartDef>(Catalog.Parts);
                // Ascending level, and at equal level ascending price, so the cheapest low-level
                // parts come first.
                opts.Sort((a, b2) => a.level != b2.level ? a.level.CompareTo(b2.level) : a.price.CompareTo(b2.price));
                // Piezas de la Forja: se ponen desde aquí igual que las de serie — la misma ranura, la misma idea, una sola armería.
                var forged = SortedForged(gm, slot);
                // When no forged piece fits this slot, a hint points to the Forge tab; forged rows
                // are always drawn above the catalog parts.
                if (forged.Count == 0) GUILayout.Label(UIKit.Col(L.T("Las piezas nuevas se consiguen en la pestaña Forja."), MiniMap.GoalColor), UIKit.Small);
                foreach (ForgedWeapon fw in forged) DrawForgedRow(gm, d, fw);
                foreach (PartDef def in opts)
                {
                    if (def.slot != slot) continue;
                    bool owned = p.ownedParts.Contains(def.id);
                    // Only parts in ownedParts are listed, so catalog parts the player lacks never
                    // appear in this tab.
                    if (!owned) continue;
                    bool isEquipped = d.GetSlot(slot) == def.id;
                    bool canWear = d.level >= def.level;
                    // Projected total weight = current total − equipped part + candidate. For
                    // example 80 − 10 + 15 = 85. For weapons only the position-1 weapon is
                    // subtracted.
                    float w = s.weight - (equipped != null ? equipped.weight : 0f) + def.weight;

                    GUILayout.BeginHorizontal(UIKit.Panel);
                    LayoutIcon(ArtLibrary.PartIcon(def), 64);
                    GUILayout.Space(10);
                    GUILayout.BeginVertical();
                    GUILayout.Label("<b>" + def.name + "</b>  " + UIKit.Col(L.T("Nv ") + def.level, canWear ? new Color(.6f, .9f, .6f) : new Color(1, .45f, .35f)) + "  " + UIKit.Col(def.desc, UIKit.Muted), UIKit.Label);
                    if (def.slot == PartSlot.Weapon)
                    {
                        DamageType dt = Catalog.DamageOf(def.weaponType);
                        GUILayout.Label(UIKit.Col(L.T("Daño ") + Catalog.DamageName(dt), Catalog.DamageColor(dt)) + UIKit.Col(" — " + Catalog.StrongAgainst(dt), UIKit.Muted), UIKit.Small);
                    }
                    string wline = L.T("Peso ") + def.weight;
                    if (def.slot == PartSlot.Weapon) wline += L.T(" · Daño ") + def.damage + " · " + def.fireRate + L.T(" disp/s · Alcance ") + def.range + L.T(" · Energía/disparo ") + def.energyCost + (def.splash > 0f ? L.T(" · Área ") + def.splash + " m" : "");
                    // Peso total con esta pieza puesta contra la capacidad de la bestia.
                    if (!isEquipped) wline += "   " + UIKit.Col(L.T("(peso total → ") + Mathf.RoundToInt(w) + "/" + Mathf.RoundToInt(s.capacity) + ")", w > s.capacity ? new Color(1, .45f, .35f) : new Color(.6f, .9f, .6f));
                    GUILayout.Label(wline, UIKit.Small);
                    GUILayout.EndVertical();
                    GUILayout.FlexibleSpace();
                    GUILayout.BeginVertical(GUILayout.Width(220));
                    // A copy for the lambdas, so each button equips its own part and not whatever
                    // def holds when Do runs.
                    PartDef pc = def;

                    // Branch order matters. An equipped non-weapon part shows a disabled button, a
                    // part above the beast's level shows its required level, and a wearable weapon
                    // always goes to WeaponSlotButtons, even when equipped, so it can be moved
                    // between positions.
                    if (isEquipped && def.slot != PartSlot.Weapon) { GUI.enabled = false; GUILayout.Button(L.T("Equipado"), UIKit.Button); GUI.enabled = true; }
                    else if (owned && !canWear) { GUI.enabled = false; GUILayout.Button(L.T("Requiere Nv ") + def.level, UIKit.Button); GUI.enabled = true; }
                    else if (owned && def.slot == PartSlot.Weapon) WeaponSlotButtons(gm, d, def.id);
                    else if (owned)
                    {
                        if (GUILayout.Button(L.T("Equipar"), UIKit.Button)) Do(() => gm.EquipPart(d, pc.slot, pc.id));
                    }
                    else
                    {
                        GUI.enabled = p.credits >= def.price && p.fragments >= def.fragments;
                        string price = def.price + " cr" + (def.fragments > 0 ? " + " + def.fragments + " frag" : "");
                        if (GUILayout.Button(L.T("Comprar  ") + price, UIKit.Button)) Do(() => gm.BuyPart(pc));
                        GUI.enabled = true;
                    }
                    GUILayout.EndVertical();
                    GUILayout.EndHorizontal();
                }
            }
        }

        void WeightBar(BeastStats s)
        {
            // The bar stretches to the available width, with a minimum request of 100×30.
            Rect r = GUILayoutUtility.GetRect(100, 30, GUILayout.ExpandWidth(true));
            Color c = s.Overweight ? new Color(1f, .35f, .3f) : new Color(.4f, .85f, .45f);
            // The speed penalty text is (1 − overweightPenalty) × 100. A penalty factor of 0.8
            // reads "-20% velocidad".
            string label = L.T("Peso ") + $"{Mathf.RoundToInt(s.weight)}" + L.T(" / Capacidad ") + $"{Mathf.RoundToInt(s.capacity)}" + (s.Overweight ? L.T("   ¡SOBREPESO: -") + $"{Mathf.RoundToInt((1f - s.overweightPenalty) * 100f)}" + L.T("% velocidad!") : "");
            // The fill divides by at least 1, so a capacity of 0 gives no division by zero. An
            // overweight beast's ratio goes past 1.
            UIKit.Bar(r, s.weight / Mathf.Max(1f, s.capacity), c, label);
        }

        /// <summary>
        /// Armor tab: the same carousel and null check as the workshop, then forged plates, then
        /// owned catalog armors with their multipliers and equip buttons.
        /// </summary>
        void DrawArmors(GameManager gm)
        {
            PlayerProfile p = gm.Profile;
            BeastPicker(gm);
            BeastData d = Target(gm);
            if (d == null) { GUILayout.Label(L.T("Elige una bestia activa en \"Mis bestias\"."), UIKit.Label); return; }
            GUILayout.Label(L.T("Armaduras intercambiables para <b>") + d.DisplayName + L.T("</b>: cambian el rol completo de la bestia y su aspecto."), UIKit.Label);
            GUILayout.Label(UIKit.Col(L.T("Las armaduras nuevas se forjan en la pestaña Forja. Aquí equipas las que tienes. La Estándar es gratis."), MiniMap.GoalColor), UIKit.Small);
            WeightBar(BeastStats.Compute(d));

            // Armaduras de la Forja: se ponen igual que las de serie.
            foreach (ForgedWeapon fw in SortedForged(gm, PartSlot.Plate)) DrawForgedRow(gm, d, fw);

            foreach (ArmorDef def in Catalog.Armors)
            {
                bool owned = p.ownedArmors.Contains(def.id);
                if (!owned) continue;
                bool isEq = d.armorId == def.id;
                GUILayout.BeginHorizontal(UIKit.Panel);
                // The artwork depends on both the armor and the beast's species, so the same armor
                // looks different per species.
                var sp = ArtLibrary.Armor(def.id, d.speciesId);
                UIKit.LayoutImage(sp, 210, 140, 1.50f, false);
                GUILayout.Space(14);
                GUILayout.BeginVertical();
                bool canWear = d.level >= def.level;
                GUILayout.Label("<b>" + def.name + "</b>  " + UIKit.Col(L.T("Nv ") + def.level, canWear ? new Color(.6f, .9f, .6f) : new Color(1, .45f, .35f)), UIKit.Big);
                GUILayout.Label(def.desc, UIKit.Small);
                // Multipliers use two decimals, and defense gets an explicit "+" when it is zero
                // or positive.
                GUILayout.Label(L.T("Vida x") + $"{def.hpMult:F2}" + L.T(" · Velocidad x") + $"{def.speedMult:F2}" + L.T(" · Giro x") + $"{def.turnMult:F2}" + L.T(" · Fuego x") + $"{def.fireMult:F2}" + L.T(" · Defensa ") + (def.defenseAdd >= 0 ? "+" : "") + $"{def.defenseAdd}" + L.T(" · Peso ") + def.weight, UIKit.Label);
                GUILayout.EndVertical();
                GUILayout.FlexibleSpace();
                GUILayout.BeginVertical(GUILayout.Width(220));
                ArmorDef ac = def;
                // An equipped armor shows a disabled button first, then the level requirement, and
                // only then the equip button.
                if (isEq) { GUI.enabled = false; GUILayout.Button(L.T("Equipada"), UIKit.Button); GUI.enabled = true; }
                else if (owned && !canWear) { GUI.enabled = false; GUILayout.Button(L.T("Requiere Nv ") + def.level, UIKit.Button); GUI.enabled = true; }
                else if (owned) { if (GUILayout.Button(L.T("Equipar"), UIKit.Button)) Do(() => gm.EquipArmor(d, ac)); }
                else
                {
                    GUI.enabled = p.credits >= def.price && p.fragments >= def.fragments;
                    if (GUILayout.Button(L.T("Comprar  ") + def.price + " cr" + (def.fragments > 0 ? " + " + def.fragments + " frag" : ""), UIKit.Button)) Do(() => gm.BuyArmor(ac));
                    GUI.enabled = true;
                }
                GUILayout.EndVertical();
                GUILayout.EndHorizontal();
                GUILayout.Space(4);
            }
        }

        /// <summary>Armas/armaduras de la Forja, ordenadas por rareza+nivel — si <paramref name="slot"/> viene dado, solo las de esa ranura.</summary>
        List<ForgedWeapon> SortedForged(GameManager gm, PartSlot? slot = null)
        {
            var list = new List<ForgedWeapon>();
            // A null slot keeps every forged piece, while a given slot keeps only the pieces whose
            // Slot matches.
            foreach (var fw in gm.Profile.forged) if (slot == null || fw.Slot == slot.Value) list.Add(fw);
            // Descending rarity, and at equal rarity descending level, so the best pieces are
            // listed first.
            list.Sort((a, b) => a.rarity != b.rarity ? b.rarity.CompareTo(a.rarity) : b.level.CompareTo(a.level));
            return list;
        }

        /// <summary>Nombre de la bestia de la plantilla que la tiene puesta, o null si nadie.</summary>
        string EquippedBy(GameManager gm, ForgedWeapon w) { var o = OwnerOf(gm, w, null); return o == null ? null : $"{o.DisplayName} " + L.T("Nv ") + o.level; }

        /// <summary>
        /// Bestia de la plantilla que tiene puesta esta misma pieza, o null si nadie. Prefiere la
        /// bestia indicada en <paramref name="prefer"/> antes que a la primera de la
        /// lista que la tenga.
        /// </summary>
        static BeastData OwnerOf(GameManager gm, ForgedWeapon w, BeastData prefer)
        {
            // The preferred beast is checked first, so when it wears the piece it wins over any
            // earlier beast in the roster.
            if (prefer != null && EquippedOn(prefer, w)) return prefer;
            // Otherwise the first roster beast wearing the piece is returned, in profile order.
            foreach (var o in gm.Profile.beasts) if (EquippedOn(o, w)) return o;
            return null;
        }

        /// <summary>
        /// Armor is matched against armorId and other pieces against their own slot. A weapon-slot
        /// piece also matches when it sits in the second weapon position.
        /// </summary>
        static bool EquippedOn(BeastData b, ForgedWeapon w) =>
            ((w.IsArmor ? b.armorId : b.GetSlot(w.Slot)) == w.Id) || (!w.IsArmor && w.Slot == PartSlot.Weapon && b.weapon2Id == w.Id);
    }
}
