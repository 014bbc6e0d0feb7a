/*
 * Draws the hangar's doll-style dressing room with immediate-mode GUI: one 88×88 box per equipment
 * slot, a detail panel for the chosen piece with its action buttons, and a row of weapon-slot
 * buttons. The fields dollSlot and dollPick link the parts: clicking a box sets both, and the
 * detail panel reads dollSlot to pick its action. Slot 1 maps to the second weapon, slot 5 to
 * armor, and other slots go through DollPartSlot. Every state change is wrapped in Do(...) instead
 * of running inline during drawing.
 */
using System;
using UnityEngine;

namespace MecaBestias
{
    public partial class HangarUI : MonoBehaviour
    {
        // ============ VESTIDOR CON MUÑECA ============
        /// <summary>Ranura-prenda: 88×88 con icono (o texto "vacía") y barra de vida si tiene desgaste.</summary>
        void DollSlotBox(GameManager gm, BeastData d, int s)
        {
            // Resolves the id equipped in slot s against that slot's gear list; a null entry means
            // nothing was found, and the box shows "vacía".
            string id = DollEquippedId(d, s);
            HangarUI.GearEntry g = FindEntry(GearFor(gm, s), id);
            Rect b = GUILayoutUtility.GetRect(88f, 88f, GUILayout.Width(88f), GUILayout.Height(88f));
            bool selected = dollSlot == s;
            // Border colour priority is selection accent first, then the equipped piece's rarity,
            // then neutral grey.
            Color acc = selected ? UIKit.Accent : g != null ? Forge.RarityColor(EntryRarity(g)) : new Color(0.30f, 0.34f, 0.40f);
            UIKit.Fill(b, acc);
            // The dark inner panel is inset 4px when selected and 3px otherwise, so the 88px box
            // keeps an 80px or 82px interior and the selected border looks thicker.
            UIKit.Fill(new Rect(b.x + (selected ? 4f : 3f), b.y + (selected ? 4f : 3f),
                b.width - (selected ? 8f : 6f), b.height - (selected ? 8f : 6f)), new Color(0.07f, 0.09f, 0.13f));
            Rect at = new Rect(b.x + 10f, b.y + 10f, b.width - 20f, b.height - 20f);
            if (g != null)
            {
                if (EntryIsArmor(g)) UIKit.Image(at, EntryIcon(g), 1.5f, true);
                else UIKit.Icon(at, EntryIcon(g));
            }
            else GUI.Label(b, UIKit.Col(L.T("vacía"), UIKit.Muted),
                    new GUIStyle(UIKit.Small) { alignment = TextAnchor.MiddleCenter });
            // Only forged gear with some wear gets a life bar; its fill is (88−12)×Life, so Life
            // 0.5 gives 38px.
            if (g != null && g.fw != null && g.fw.wear > 0f)
            {
                UIKit.Fill(new Rect(b.x + 6f, b.yMax - 10f, b.width - 12f, 5f), new Color(0.15f, 0.15f, 0.17f));
                UIKit.Fill(new Rect(b.x + 6f, b.yMax - 10f, (b.width - 12f) * Durability.Life(g.fw), 5f), Durability.LifeColor(g.fw));
            }
            // The lambda passed to Do captures these per-call copies; a click selects this slot
            // and makes its equipped id the current pick.
            int ss = s;
            string sid = id;
            // The invisible button is drawn after the contents and spans the whole box, so a click
            // anywhere on it counts.
            if (GUI.Button(b, GUIContent.none, cellBtn)) Do(() => { dollSlot = ss; dollPick = sid; });
            GUILayout.Label(selected ? UIKit.Col("<b>" + DollSlotNames[s] + "</b>", UIKit.Accent)
                : DollSlotNames[s], slotLabel, GUILayout.Width(88f));
            GUILayout.Space(4f);
        }

        /// <summary>Detalle de la prenda elegida en el escaparate (o un toque) con su acción.</summary>
        void DollDetail(GameManager gm, BeastData d, HangarUI.GearEntry e, string eqId)
        {
            // The profile supplies credits and scrap for the restore button below.
            PlayerProfile p = gm.Profile;
            string id = EntryId(e);
            Color rc = Forge.RarityColor(EntryRarity(e));
            // Level gate, reused for the level colour, the stat delta and the choice of action.
            bool can = d.level >= EntryLevel(e);
            GUILayout.BeginHorizontal();
            Rect ic = GUILayoutUtility.GetRect(96f, 96f, GUILayout.Width(96f), GUILayout.Height(96f));
            UIKit.Fill(ic, rc);
            UIKit.Fill(new Rect(ic.x + 3f, ic.y + 3f, ic.width - 6f, ic.height - 6f), new Color(0.07f, 0.09f, 0.13f));
            Rect iin = new Rect(ic.x + 8f, ic.y + 8f, ic.width - 16f, ic.height - 16f);
            if (EntryIsArmor(e)) UIKit.Image(iin, EntryIcon(e), 1.5f, true);
            else UIKit.Icon(iin, EntryIcon(e));
            GUILayout.Space(10f);
            GUILayout.BeginVertical();
            GUILayout.Label("<b>" + UIKit.Col(EntryName(e), rc) + "</b>", UIKit.Big);
            GUILayout.Label(UIKit.Col(Forge.RarityName(EntryRarity(e)), rc) + "   "
                + UIKit.Col(L.T("Nv ") + EntryLevel(e), can ? new Color(0.6f, 0.9f, 0.6f) : new Color(1f, 0.45f, 0.35f))
                + (id == eqId ? "   " + UIKit.Col(L.T("PUESTA"), UIKit.Cyan) : ""), UIKit.Label);
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            GUILayout.Space(8f);
            // An entry is treated as forged, a catalog part, or else armor; the last branch reads
            // e.armor without a null check.
            if (e.fw != null)
            {
                ForgedWeapon f = e.fw;
                GUILayout.Label(Forge.StatsText(f), UIKit.Small);
                if (f.Slot == PartSlot.Weapon && !f.IsArmor)
                {
                    DamageType dt = Catalog.DamageOf(f.Type);
                    GUILayout.Label(UIKit.Col(L.T("Daño ") + Catalog.DamageName(dt), Catalog.DamageColor(dt))
                        + UIKit.Col(" — " + Catalog.StrongAgainst(dt), UIKit.Muted), UIKit.Small);
                }
                string af = Forge.AffixText(f);
                if (af != "") GUILayout.Label(UIKit.Col(af, new Color(0.85f, 0.85f, 0.6f)), UIKit.Small);
                // The stat delta appears only for pieces this beast may use and doesn't already
                // wear.
                if (can && !EquippedOn(d, f))
                {
                    GUILayout.Space(4f);
                    GUILayout.Label(DeltaText(d, f), UIKit.Small);
                }
                GUILayout.Space(6f);
                Rect bar = GUILayoutUtility.GetRect(200f, 12f, GUILayout.Height(12f));
                UIKit.Fill(bar, new Color(0.15f, 0.15f, 0.17f));
                UIKit.Fill(new Rect(bar.x, bar.y, bar.width * Durability.Life(f), bar.height), Durability.LifeColor(f));
                GUILayout.Label(UIKit.Col(L.T("Vida útil ") + Durability.LifeText(f), Durability.LifeColor(f)), UIKit.Small);
            }
            else if (e.part != null)
            {
                PartDef q = e.part;
                // Weapon parts add damage, fire rate and range to the weight line.
                string txt = q.desc + L.T("\nPeso ") + q.weight;
                if (q.slot == PartSlot.Weapon)
                    txt += L.T(" · Daño ") + q.damage + " · " + q.fireRate + L.T(" disp/s · Alcance ") + q.range;
                GUILayout.Label(txt, UIKit.Small);
            }
            else
            {
                ArmorDef a = e.armor;
                GUILayout.Label(a.desc, UIKit.Small);
                GUILayout.Label(L.T("Vida x") + a.hpMult.ToString("F2") + L.T(" · Velocidad x") + a.speedMult.ToString("F2")
                    + L.T(" · Fuego x") + a.fireMult.ToString("F2") + L.T(" · Defensa ") + (a.defenseAdd >= 0f ? "+" : "")
                    + a.defenseAdd + L.T(" · Peso ") + a.weight, UIKit.Small);
            }
            // Pushes the action buttons to the bottom of the panel.
            GUILayout.FlexibleSpace();
            // === ACCIÓN ===
            BeastData from = e.fw != null ? OwnerOf(gm, e.fw, d) : null;
            // Only forged pieces have an owner lookup; cross is true when another beast holds the
            // piece.
            bool cross = from != null && from != d;
            // The checks run in order: level, then broken, then already equipped, then equip, so a
            // broken piece above the beast's level shows only the level message.
            if (!can)
            {
                GUI.enabled = false;
                GUILayout.Button(L.T("Requiere Nv ") + EntryLevel(e), UIKit.Button, GUILayout.Height(44f));
                GUI.enabled = true;
            }
            else if (e.fw != null && e.fw.Broken)
            {
                GUI.enabled = false;
                GUILayout.Button(L.T("Rota: restáurala"), UIKit.Button, GUILayout.Height(44f));
                GUI.enabled = true;
            }
            else if (id == eqId)
            {
                // Equipped pieces can be removed from slot 1 (second weapon cleared with "") and
                // slots 2–4; slots 0 and 5 show a disabled label with no removal.
                if (dollSlot == 1 && GUILayout.Button(L.T("Quitar de ") + DollSlotNames[1], UIKit.Button, GUILayout.Height(44f)))
                    Do(() => gm.EquipWeapon2(d, ""));
                else if (dollSlot >= 2 && dollSlot <= 4 && GUILayout.Button(L.T("Quitar"), UIKit.Button, GUILayout.Height(44f)))
                {
                    PartSlot sl = DollPartSlot(dollSlot);
                    Do(() => gm.EquipPart(d, sl, ""));
                }
                else if (dollSlot == 0 || dollSlot == 5)
                {
                    GUI.enabled = false;
                    GUILayout.Button(L.T("Puesta en ") + DollSlotNames[dollSlot], UIKit.Button, GUILayout.Height(44f));
                    GUI.enabled = true;
                }
            }
            else if (GUILayout.Button("<b>" + (cross ? L.T("Traer de ") + from.DisplayName + L.T(" y equipar")
                : L.T("Equipar en ") + DollSlotNames[dollSlot]) + "</b>", PrimaryButton, GUILayout.Height(48f)))
            {
                // Snapshot of slot, entry and owner for the deferred action.
                int s0 = dollSlot;
                HangarUI.GearEntry g0 = e;
                BeastData from0 = from;
                Do(() =>
                {
                    // A piece held by another beast is first taken off the others, then equipped
                    // here.
                    if (from0 != null && from0 != d) gm.UnequipForgedFromOthers(g0.fw.Id, d);
                    // Armor uses the entry's own definition, or a catalog lookup by the entry id
                    // when that is null.
                    if (s0 == 5) gm.EquipArmor(d, g0.armor ?? Catalog.GetArmor(EntryId(g0)));
                    else if (s0 == 1) gm.EquipWeapon2(d, EntryId(g0));
                    else gm.EquipPart(d, DollPartSlot(s0), EntryId(g0));
                });
            }
            if (e.fw != null)
            {
                ForgedWeapon f = e.fw;
                GUILayout.BeginHorizontal();
                if (f.wear > 0f)
                {
                    // Cost reports credits and scrap needed, with the mechanic flag from the
                    // profile.
                    Durability.Cost(p, f, Durability.IsMechanic(p), out int rcr, out int rch);
                    // Both resources must suffice; needing 120 credits with 100 on hand disables
                    // the button.
                    GUI.enabled = p.credits >= rcr && p.scrap >= rch;
                    if (GUILayout.Button(L.T("Restaurar (") + rcr + " cr" + (rch > 0 ? " + " + rch + L.T(" chat") : "") + ")",
                            UIKit.Button, GUILayout.Height(40f)))
                        Do(() => { if (Durability.Restore(gm, f, true)) { gm.Toast(f.name + L.T(" restaurada al 100%."), 4f); gm.Save(); } });
                    GUI.enabled = true;
                }
                // Salvage is disabled whenever OwnerOf found any beast, including this one.
                GUI.enabled = from == null;
                if (GUILayout.Button(L.T("Desguazar (+") + Forge.SalvageValue(f) + ")", UIKit.Button, GUILayout.Height(40f)))
                    Do(() => { gm.SalvageWeapon(f); dollPick = null; });
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Row letting an id go into either weapon slot: slot 1 shows a disabled "En 1" when it
        /// already holds it, while slot 2 turns into a removal button.
        /// </summary>
        void WeaponSlotButtons(GameManager gm, BeastData d, string id)
        {
            GUILayout.BeginHorizontal();
            if (d.weaponId == id) { GUI.enabled = false; GUILayout.Button(L.T("En 1"), UIKit.Button); GUI.enabled = true; }
            else if (GUILayout.Button(L.T("Ranura 1"), UIKit.Button)) Do(() => gm.EquipPart(d, PartSlot.Weapon, id));
            if (d.weapon2Id == id)
            {
                if (GUILayout.Button(L.T("Quitar 2"), UIKit.Button)) Do(() => gm.EquipWeapon2(d, ""));
            }
            else if (GUILayout.Button(L.T("Ranura 2"), UIKit.Button)) Do(() => gm.EquipWeapon2(d, id));
            GUILayout.EndHorizontal();
        }
    }
}
