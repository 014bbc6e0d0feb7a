using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// Acciones del hangar sobre el perfil: comprar, equipar, forjar, reparar, criar, talentos,
    /// pueblo, expediciones y apariencia. Cada una cobra lo que dice su botón, avisa con un Toast y
    /// guarda. Si no alcanza o la regla la rechaza, no cambia nada y dice por qué.
    /// </summary>
    public partial class GameManager : MonoBehaviour
    {
        // Presentación de la primera bestia comprada: la cámara gira hacia ella unos segundos y el
        // nombre grande con «[F] Súbete» queda hasta que el piloto se sube.
        const float BuyFocusSeconds = 3.6f;
        const float BuyIntroSeconds = 14f;

        /// <summary>La última pieza forjada (la pestaña Forja la muestra arriba).</summary>
        public ForgedWeapon LastForged { get; private set; }

        // ============================ Cobro ============================

        /// <summary>"1200 cr + 30 chatarra + 2 fragmentos" (solo lo que no es cero).</summary>
        static string CostLine(int credits, int scrap, int fragments)
        {
            var parts = new List<string>();
            if (credits > 0) parts.Add(credits + " cr");
            if (scrap > 0) parts.Add(scrap + L.T(" chatarra"));
            if (fragments > 0) parts.Add(fragments + L.T(" fragmentos"));
            return parts.Count > 0 ? string.Join(" + ", parts) : L.T("nada");
        }

        /// <summary>Cobra todo o nada. Si falta algo, avisa de cuánto cuesta y cuánto falta.</summary>
        bool PayOrSay(string what, int credits, int scrap, int fragments)
        {
            PlayerProfile p = Profile;
            int needC = Mathf.Max(0, credits - p.credits);
            int needS = Mathf.Max(0, scrap - p.scrap);
            int needF = Mathf.Max(0, fragments - p.fragments);
            if (needC > 0 || needS > 0 || needF > 0)
            {
                Toast(L.F("{0} cuesta {1}. Te falta: {2}.", what, CostLine(credits, scrap, fragments), CostLine(needC, needS, needF)), 4f);
                Sfx.Play2D(Sfx.Click, 0.6f);
                return false;
            }
            p.credits -= credits;
            p.scrap -= scrap;
            p.fragments -= fragments;
            return true;
        }

        /// <summary>La bestia en el campo (desplegada o compañera) recalcula sus stats.</summary>
        void RefreshOnField(BeastData d, float heal = 0f)
        {
            if (d == null) return;
            if (Deployed != null && Deployed.data == d) Deployed.RefreshStats(heal);
            if (Companions != null)
                foreach (BeastController c in Companions)
                    if (c != null && c.data == d) c.RefreshStats(heal);
        }

        /// <summary>
        /// Armas, pintura y calcomanía cambiadas en el hangar: la desplegada sale de nuevo, porque su
        /// aspecto y sus bocas de fuego se montan al desplegarla.
        /// </summary>
        void RebuildOnField(BeastData d)
        {
            if (Deployed == null || Deployed.data != d) return;
            bool piloting = Piloting;
            Recall(true);
            Deploy(d, piloting);
        }

        /// <summary>Recalcula a quien lleve puesta esa pieza forjada.</summary>
        void RefreshWearers(string id)
        {
            foreach (BeastData b in Profile.beasts) if (WornBy(b, id)) RefreshOnField(b);
        }

        // ============================ Comprar ============================

        public void BuySpecies(SpeciesDef sp)
        {
            PlayerProfile p = Profile;
            if (p == null || sp == null) return;
            if (sp.wildOnly) { Toast(L.F("{0} no se vende: solo se consigue domándola.", sp.name), 4f); return; }
            int cap = Town.BeastCap(p);
            if (p.beasts.Count >= cap) { Toast(L.F("El garaje está lleno ({0}/{1}). Libera una bestia o amplía el garaje en el Pueblo.", p.beasts.Count, cap), 5f); return; }
            // El precio sale del historial de compras (sube con cada una).
            int price = Progression.BuyPrice(p, sp);
            if (!PayOrSay(sp.name, price, 0, 0)) return;

            bool first = p.beasts.Count == 0;
            // Todas salen de fábrica en nivel 1 con el Cañón de Pulso I (los valores por defecto).
            BeastData d = new BeastData
            {
                uid = System.Guid.NewGuid().ToString("N"),
                speciesId = sp.id,
                level = 1,
                potential = BeastData.RollPotential(),
                hpFraction = 1f
            };
            p.beasts.Add(d);
            p.boughtSpecies.Add(sp.id);
            if (p.ActiveBeast == null) p.activeBeastUid = d.uid;
            Sfx.Play2D(Sfx.Coin, 0.8f);

            if (first)
            {
                // La primera: se cierra el hangar, sale a la plataforma y la cámara se la presenta.
                CloseHangar();
                Deploy(d, false);
                if (Deployed != null && Deployed.data == d)
                {
                    IntroBeast = Deployed;
                    IntroUntil = Time.time + BuyIntroSeconds;
                    if (Cam != null) Cam.Focus(Deployed.transform, BuyFocusSeconds, Deployed.Height);
                }
                Toast(L.F("¡{0} es tuya! Acércate y súbete con F.", d.DisplayName), 5f);
            }
            else Toast(L.F("¡{0} es tuya! Te espera en el garaje.", d.DisplayName), 4f);
            Save();
        }

        public void BuyPart(PartDef def)
        {
            PlayerProfile p = Profile;
            if (p == null || def == null) return;
            if (p.ownedParts.Contains(def.id)) { Toast(L.F("Ya tienes {0}.", def.name), 3f); return; }
            if (!PayOrSay(def.name, def.price, 0, def.fragments)) return;
            p.ownedParts.Add(def.id);
            Sfx.Play2D(Sfx.Coin, 0.8f);
            Toast(L.F("Compraste {0}. Ya puedes equiparla.", def.name), 4f);
            Save();
        }

        public void BuyArmor(ArmorDef def)
        {
            PlayerProfile p = Profile;
            if (p == null || def == null) return;
            if (p.ownedArmors.Contains(def.id)) { Toast(L.F("Ya tienes la armadura {0}.", def.name), 3f); return; }
            if (!PayOrSay(def.name, def.price, 0, def.fragments)) return;
            p.ownedArmors.Add(def.id);
            Sfx.Play2D(Sfx.Coin, 0.8f);
            Toast(L.F("Compraste la armadura {0}. Ya puedes equiparla.", def.name), 4f);
            Save();
        }

        public void BuyGadget(int i)
        {
            PlayerProfile p = Profile;
            if (p == null || i < 0 || i >= GadgetSystem.Count) return;
            if (GadgetSystem.Owned(p, i)) { Toast(L.F("Ya tienes {0}.", GadgetSystem.Names[i]), 3f); return; }
            if (!PayOrSay(GadgetSystem.Names[i], GadgetSystem.PriceCredits[i], 0, GadgetSystem.PriceFragments[i])) return;
            // Old saves may carry a shorter array; the owned flags already set are kept.
            if (p.gadgets == null || p.gadgets.Length < GadgetSystem.Count)
            {
                bool[] g = new bool[GadgetSystem.Count];
                if (p.gadgets != null) for (int k = 0; k < p.gadgets.Length && k < g.Length; k++) g[k] = p.gadgets[k];
                p.gadgets = g;
            }
            p.gadgets[i] = true;
            Sfx.Play2D(Sfx.Coin, 0.8f);
            Toast(L.F("¡{0} listo! Úsalo con {1}, a pie o pilotando.", GadgetSystem.Names[i], GadgetSystem.Keys[i]), 5f);
            Save();
        }

        // ============================ Equipar ============================

        /// <summary>¿Lleva puesta esa pieza (en cualquier ranura)?</summary>
        static bool WornBy(BeastData b, string id)
        {
            return b != null && !string.IsNullOrEmpty(id)
                && (b.weaponId == id || b.weapon2Id == id || b.engineId == id || b.plateId == id || b.generatorId == id || b.armorId == id);
        }

        /// <summary>
        /// Why this beast cannot wear the part in that slot, or null. Forged parts must be in the
        /// arsenal and not broken; catalogue parts must be bought; the beast's level must reach the part's.
        /// </summary>
        string PartRefusal(BeastData d, PartSlot slot, string id)
        {
            PlayerProfile p = Profile;
            PartDef def = Catalog.GetPart(id);
            if (def == null) return L.T("Esa pieza ya no está en tu arsenal.");
            if (def.slot != slot) return L.F("{0} no va en la ranura de {1}.", def.name, Catalog.SlotName(slot));
            if (id.StartsWith("f:"))
            {
                ForgedWeapon fw = Forge.Find(p, id);
                if (fw == null) return L.T("Esa pieza ya no está en tu arsenal.");
                if (fw.Broken) return L.F("{0} está rota: restáurala en el Taller.", fw.name);
            }
            else if (!p.ownedParts.Contains(id)) return L.F("Aún no tienes {0}.", def.name);
            if (d.level < def.level) return L.F("{0} requiere Nv {1} ({2} es Nv {3}).", def.name, def.level, d.DisplayName, d.level);
            return null;
        }

        public void EquipPart(BeastData d, PartSlot slot, string id)
        {
            PlayerProfile p = Profile;
            if (p == null || d == null || slot == PartSlot.Armor) return;
            if (string.IsNullOrEmpty(id))
            {
                // Quitar: el arma 1 vuelve al Cañón de Pulso de serie, lo demás queda vacío.
                PartDef old = Catalog.GetPart(d.GetSlot(slot));
                d.SetSlot(slot, "");
                RefreshOnField(d);
                RebuildOnField(d);
                if (old != null) Toast(L.F("{0} se quitó {1}.", d.DisplayName, old.name), 3f);
                Save();
                return;
            }
            string why = PartRefusal(d, slot, id);
            if (why != null) { Toast(why, 4f); return; }
            // Una pieza forjada existe una sola vez: se la quita a la bestia que la tuviera.
            if (id.StartsWith("f:")) UnequipForgedFromOthers(id, d);
            // An arm moved into slot 1 leaves slot 2 instead of being in both.
            if (slot == PartSlot.Weapon && d.weapon2Id == id) { d.weapon2Id = ""; d.activeWeapon = 0; }
            d.SetSlot(slot, id);
            RefreshOnField(d);
            RebuildOnField(d);
            Toast(L.F("{0} lleva ahora {1}.", d.DisplayName, Catalog.GetPart(id).name), 3f);
            Save();
        }

        public void EquipWeapon2(BeastData d, string id)
        {
            PlayerProfile p = Profile;
            if (p == null || d == null) return;
            if (string.IsNullOrEmpty(id))
            {
                PartDef old = Catalog.GetPart(d.weapon2Id);
                d.weapon2Id = "";
                // The active index must not point at the emptied slot.
                d.activeWeapon = 0;
                RefreshOnField(d);
                RebuildOnField(d);
                if (old != null) Toast(L.F("{0} se quitó {1} de la ranura 2.", d.DisplayName, old.name), 3f);
                Save();
                return;
            }
            string why = PartRefusal(d, PartSlot.Weapon, id);
            if (why != null) { Toast(why, 4f); return; }
            if (d.weaponId == id)
            {
                // Pasarla de la ranura 1 a la 2: la 1 se queda con la que había en la 2 (o la de
                // serie), porque nunca queda vacía.
                string prev = d.weapon2Id;
                if (string.IsNullOrEmpty(prev) && id == "w_pulse_1") { Toast(L.T("Ya la lleva en la ranura 1."), 3f); return; }
                d.SetSlot(PartSlot.Weapon, prev);
            }
            else if (id.StartsWith("f:")) UnequipForgedFromOthers(id, d);
            d.weapon2Id = id;
            RefreshOnField(d);
            RebuildOnField(d);
            Toast(L.F("{0} lleva {1} en la ranura 2.", d.DisplayName, Catalog.GetPart(id).name), 3f);
            Save();
        }

        public void EquipArmor(BeastData d, ArmorDef def)
        {
            PlayerProfile p = Profile;
            if (p == null || d == null || def == null) return;
            string id = def.id;
            if (id.StartsWith("f:"))
            {
                ForgedWeapon fw = Forge.Find(p, id);
                if (fw == null || !fw.IsArmor) { Toast(L.T("Esa armadura ya no está en tu arsenal."), 4f); return; }
                if (fw.Broken) { Toast(L.F("{0} está rota: restáurala en el Taller.", fw.name), 4f); return; }
            }
            // La Estándar es gratis y siempre está.
            else if (id != "std" && !p.ownedArmors.Contains(id)) { Toast(L.F("Aún no tienes la armadura {0}.", def.name), 4f); return; }
            if (d.level < def.level) { Toast(L.F("{0} requiere Nv {1} ({2} es Nv {3}).", def.name, def.level, d.DisplayName, d.level), 4f); return; }
            if (d.armorId == id) return;
            if (id.StartsWith("f:")) UnequipForgedFromOthers(id, d);
            d.armorId = id;
            RefreshOnField(d);
            Toast(L.F("{0} viste ahora {1}.", d.DisplayName, def.name), 3f);
            Save();
        }

        /// <summary>Quita esa pieza forjada a toda bestia que no sea <paramref name="keep"/>.</summary>
        public void UnequipForgedFromOthers(string id, BeastData keep)
        {
            PlayerProfile p = Profile;
            if (p == null || string.IsNullOrEmpty(id)) return;
            foreach (BeastData b in p.beasts)
            {
                if (b == keep || !WornBy(b, id)) continue;
                // Same fallbacks as a piece that breaks: slot 1 gets the stock cannon, the armor
                // goes back to Estándar, everything else is left empty.
                if (b.weaponId == id) b.SetSlot(PartSlot.Weapon, "");
                if (b.weapon2Id == id) { b.weapon2Id = ""; b.activeWeapon = 0; }
                if (b.engineId == id) b.engineId = "";
                if (b.plateId == id) b.plateId = "";
                if (b.generatorId == id) b.generatorId = "";
                if (b.armorId == id) b.armorId = "std";
                RefreshOnField(b);
            }
        }

        /// <summary>
        /// What "better" means per slot: damage per second for weapons, speed for engines, hp and
        /// defense for plates, energy and regen for generators.
        /// </summary>
        static float PartScore(PartDef d)
        {
            if (d == null) return -1f;
            switch (d.slot)
            {
                case PartSlot.Weapon: return d.damage * d.fireRate;
                case PartSlot.Engine: return d.speedBonus;
                case PartSlot.Plate: return d.hp + 10f * d.defense;
                default: return d.energy + 5f * d.regen;
            }
        }

        /// <summary>Lo que puede ponerse en esa ranura: lo comprado y lo forjado sano que nadie más lleva.</summary>
        List<string> PartChoices(BeastData d, PartSlot slot)
        {
            PlayerProfile p = Profile;
            var l = new List<string>();
            foreach (PartDef def in Catalog.Parts)
                if (def.slot == slot && p.ownedParts.Contains(def.id) && def.level <= d.level) l.Add(def.id);
            foreach (ForgedWeapon fw in p.forged)
            {
                if (fw.IsArmor || fw.Slot != slot || fw.Broken || fw.level > d.level) continue;
                bool elsewhere = false;
                foreach (BeastData o in p.beasts) if (o != d && WornBy(o, fw.Id)) { elsewhere = true; break; }
                if (!elsewhere) l.Add(fw.Id);
            }
            return l;
        }

        /// <summary>
        /// Pone en cada ranura de pieza lo mejor que tienes para su nivel. No toca la armadura (cada
        /// una cambia el rol de la bestia) ni quita piezas a otras bestias.
        /// </summary>
        public void EquipBest(BeastData d)
        {
            PlayerProfile p = Profile;
            if (p == null || d == null) return;
            int changes = 0;
            foreach (PartSlot slot in new[] { PartSlot.Weapon, PartSlot.Engine, PartSlot.Plate, PartSlot.Generator })
            {
                string best = d.GetSlot(slot);
                float bestScore = string.IsNullOrEmpty(best) ? -1f : PartScore(Catalog.GetPart(best));
                foreach (string id in PartChoices(d, slot))
                {
                    float s = PartScore(Catalog.GetPart(id));
                    if (s > bestScore) { best = id; bestScore = s; }
                }
                if (best != d.GetSlot(slot) && !string.IsNullOrEmpty(best))
                {
                    if (slot == PartSlot.Weapon && d.weapon2Id == best) { d.weapon2Id = ""; d.activeWeapon = 0; }
                    d.SetSlot(slot, best);
                    changes++;
                }
            }
            // Ranura 2: el mejor arma que quede, distinta de la 1.
            string w2 = d.weapon2Id;
            float w2Score = string.IsNullOrEmpty(w2) ? -1f : PartScore(Catalog.GetPart(w2));
            foreach (string id in PartChoices(d, PartSlot.Weapon))
            {
                if (id == d.weaponId) continue;
                float s = PartScore(Catalog.GetPart(id));
                if (s > w2Score) { w2 = id; w2Score = s; }
            }
            if (w2 != d.weapon2Id) { d.weapon2Id = w2; changes++; }

            if (changes == 0) { Toast(L.F("{0} ya lleva lo mejor que tienes para su nivel.", d.DisplayName), 3f); return; }
            RefreshOnField(d);
            Toast(L.F("{0}: equipado lo mejor ({1} cambios).", d.DisplayName, changes), 3f);
            Save();
        }

        // ============================ Forja ============================

        /// <summary>Why the forge refuses this choice for that level, or null.</summary>
        static string ForgeRefusal(PartSlot slot, WeaponType type, int level, string armorBase)
        {
            if (!string.IsNullOrEmpty(armorBase))
            {
                if (System.Array.IndexOf(Forge.ArmorBases, armorBase) < 0) return L.T("La forja no hace esa armadura.");
                ArmorDef a = Catalog.GetArmor(armorBase);
                if (level < a.level) return L.F("La armadura {0} se forja desde Nv {1}.", a.name, a.level);
                return null;
            }
            if (slot == PartSlot.Armor) return L.T("Elige qué armadura forjar.");
            if (slot == PartSlot.Weapon && level < Forge.TypeMinLevel(type))
                return L.F("{0} se forja desde Nv {1}.", Forge.TypeName(type), Forge.TypeMinLevel(type));
            return null;
        }

        /// <summary>
        /// Rarity of one random forge: a forge core makes it Épica or better, otherwise the table
        /// roll with the Épica pity; every LegendPity random forges without a Legendaria the next one
        /// is Legendaria; the luck relic may raise it one step (declared with MarkUpgrade).
        /// </summary>
        Rarity RollRandomForge(PlayerProfile p, out bool lucky)
        {
            Rarity r;
            if (p.forgeCore || p.forgeCores > 0)
            {
                r = Forge.RollRarityMin(Rarity.Epica);
                if (p.forgeCore) p.forgeCore = false; else p.forgeCores--;
            }
            else r = Forge.RollRarity(ref p.forgePity);
            p.forgeLegPity++;
            if (p.forgeLegPity >= Forge.LegendPity && r < Rarity.Legendaria) r = Rarity.Legendaria;
            if (r >= Rarity.Legendaria) p.forgeLegPity = 0;
            lucky = LuckyStep(ref r);
            return r;
        }

        /// <summary>Reliquia de la suerte: 5% de que la forja suba una rareza.</summary>
        static bool LuckyStep(ref Rarity r)
        {
            // LuckyForge rolls on every read, so it is read once, and only when a step up is possible.
            if (r >= Rarity.Mitica || !Relics.LuckyForge) return false;
            r++;
            Forge.MarkUpgrade();
            return true;
        }

        /// <summary>Crea la pieza elegida con esa rareza y le aplica el temple del Herrero.</summary>
        ForgedWeapon MakeForged(PartSlot slot, WeaponType type, Rarity r, int level, string armorBase)
        {
            ForgedWeapon w = !string.IsNullOrEmpty(armorBase)
                ? Forge.CreateArmor(armorBase, r, level)
                : Forge.Create(slot, slot == PartSlot.Weapon ? type : WeaponType.None, r, level);
            Forge.ScaleStats(w, Commander.ForgedStatMult(Profile));
            return w;
        }

        /// <summary>
        /// guaranteed &lt; 0: forja al azar. Con el Molde (su rareza mínima) o el Encargo (5, Mítica)
        /// del Herrero cuesta la forja al azar ×MoldMult o ×20, como dicen sus botones; otra rareza
        /// fija paga la clave de la forja (Forge.Costs con esa rareza).
        /// </summary>
        public void ForgeWeapon(PartSlot slot, WeaponType type, int level, int guaranteed, string armorBase)
        {
            PlayerProfile p = Profile;
            if (p == null) return;
            level = Mathf.Max(1, level);
            string why = ForgeRefusal(slot, type, level, armorBase);
            if (why != null) { Toast(why, 4f); return; }

            Forge.Costs(p, level, -1, out int scrap, out int credits);
            bool mold = false, encargo = false;
            string what = L.T("Forjar");
            if (guaranteed >= (int)Rarity.Mitica && Commander.Has(p, "he_encargo"))
            {
                if (!Commander.EncargoReady(p)) { Toast(L.T("El encargo de Mítica ya se usó esta semana."), 4f); return; }
                encargo = true;
                scrap *= 20; credits *= 20;
                what = L.T("El encargo de Mítica");
            }
            else if (guaranteed >= 0 && Commander.MoldUsesPerDay(p) > 0 && guaranteed == (int)Commander.MoldRarity(p))
            {
                if (Commander.MoldUsesLeft(p) <= 0) { Toast(L.T("Ya usaste el Molde hoy. Vuelve mañana."), 4f); return; }
                mold = true;
                int mm = Commander.MoldMult(p);
                scrap *= mm; credits *= mm;
                what = L.F("El Molde {0}", Forge.RarityName(Commander.MoldRarity(p)));
            }
            else if (guaranteed >= 0)
            {
                guaranteed = Mathf.Clamp(guaranteed, 0, Forge.GuaranteeMult.Length - 1);
                Forge.Costs(p, level, guaranteed, out scrap, out credits);
                what = L.F("Forjar {0} asegurada", Forge.RarityName((Rarity)guaranteed));
            }
            if (!PayOrSay(what, credits, scrap, 0)) return;

            Rarity r;
            bool lucky = false;
            if (guaranteed < 0) r = RollRandomForge(p, out lucky);
            else if (mold)
            {
                // El Molde da una rareza MÍNIMA: la tirada puede salir mejor.
                r = Forge.RollRarityMin(Commander.MoldRarity(p));
                lucky = LuckyStep(ref r);
                if (p.moldDay != Commander.TodayKey()) { p.moldDay = Commander.TodayKey(); p.moldUses = 0; }
                p.moldUses++;
            }
            else
            {
                Forge.MarkGuaranteed();
                r = encargo ? Rarity.Mitica : (Rarity)guaranteed;
                if (encargo) p.encargoWeek = Commander.WeekKey();
            }
            Forge.CountForge(p, guaranteed);

            ForgedWeapon w = MakeForged(slot, type, r, level, armorBase);
            p.forged.Add(w);
            p.forgeRolls++;
            LastForged = w;
            Guilds.Track(this, Guilds.Task.Forge);
            Sfx.Play2D(w.Rarity >= Rarity.Epica ? Sfx.LevelUp : Sfx.Coin, 0.9f);
            Toast(L.F("¡Forjaste {0}! {1}, Nv {2}.", w.name, Forge.RarityName(w.Rarity), w.level)
                  + (lucky ? " " + L.T("La reliquia de la suerte subió su rareza.") : ""), 5f);
            Save();
        }

        /// <summary>Tanda del Herrero: tres forjas al azar por el triple del precio, rebajado por el nodo.</summary>
        public void ForgeBatch(PartSlot slot, WeaponType type, int level, string armorBase)
        {
            PlayerProfile p = Profile;
            if (p == null) return;
            level = Mathf.Max(1, level);
            float cut = Commander.Value(p, "he_tanda");
            if (!Commander.Is(p, Commander.Spec.Herrero) || cut <= 0f) { Toast(L.T("La tanda es del Herrero (nodo Tanda)."), 4f); return; }
            string why = ForgeRefusal(slot, type, level, armorBase);
            if (why != null) { Toast(why, 4f); return; }
            Forge.Costs(p, level, -1, out int baseScrap, out int baseCredits);
            int scrap = Mathf.RoundToInt(baseScrap * 3 * (1f - cut)), credits = Mathf.RoundToInt(baseCredits * 3 * (1f - cut));
            if (!PayOrSay(L.T("Forjar 3"), credits, scrap, 0)) return;

            var names = new List<string>();
            ForgedWeapon best = null;
            bool anyLucky = false;
            for (int i = 0; i < 3; i++)
            {
                Rarity r = RollRandomForge(p, out bool lucky);
                anyLucky |= lucky;
                Forge.CountForge(p, -1);
                ForgedWeapon w = MakeForged(slot, type, r, level, armorBase);
                p.forged.Add(w);
                p.forgeRolls++;
                names.Add(w.name + " (" + Forge.RarityName(w.Rarity) + ")");
                if (best == null || w.rarity > best.rarity) best = w;
            }
            LastForged = best;
            Guilds.Track(this, Guilds.Task.Forge, 3);
            Sfx.Play2D(best.Rarity >= Rarity.Epica ? Sfx.LevelUp : Sfx.Coin, 0.9f);
            Toast(L.F("Tanda lista: {0}.", string.Join(", ", names))
                  + (anyLucky ? " " + L.T("La reliquia de la suerte subió una rareza.") : ""), 6f);
            Save();
        }

        /// <summary>Pone la pieza recreada en el lugar de la vieja (mismo uid: sigue equipada donde estaba).</summary>
        void ReplaceForged(ForgedWeapon old, ForgedWeapon now)
        {
            PlayerProfile p = Profile;
            int i = p.forged.IndexOf(old);
            if (i >= 0) p.forged[i] = now; else p.forged.Add(now);
            // Same uid, so the cached definitions of the old item must go.
            Forge.Forget(now.Id);
            if (ReferenceEquals(LastForged, old)) LastForged = now;
            RefreshWearers(now.Id);
        }

        /// <summary>Talismán de reforja: vuelve a tirar los rasgos (y la variación) sin tocar rareza, infusiones, receta ni desgaste.</summary>
        public void Reforge(ForgedWeapon w)
        {
            PlayerProfile p = Profile;
            if (p == null || w == null || !p.forged.Contains(w)) return;
            if (!Commander.Has(p, "he_reforja")) { Toast(L.T("Reforjar rasgos es del Herrero (nodo Reforja)."), 4f); return; }
            // Lo que dice el botón: el doble de la chatarra base y los créditos base del nivel.
            if (!PayOrSay(L.F("Reforjar {0}", w.name), Forge.BaseCredits(w.level), Forge.BaseScrap(w.level) * 2, 0)) return;
            ForgedWeapon now = Forge.Recreate(w, w.Rarity);
            Forge.ScaleStats(now, Commander.ForgedStatMult(p));
            ReplaceForged(w, now);
            string aff = Forge.AffixText(now);
            Sfx.Play2D(Sfx.Coin, 0.8f);
            Toast(L.F("{0} reforjada: {1}", now.name, aff != "" ? aff : L.T("sin rasgos (la Común no lleva).")), 5f);
            Save();
        }

        /// <summary>Price step from one rarity to the next: the gap between their forge key multipliers.</summary>
        static int AscendStep(ForgedWeapon w)
        {
            int r = Mathf.Clamp(w.rarity, 0, Forge.GuaranteeMult.Length - 2);
            return Forge.GuaranteeMult[r + 1] - Forge.GuaranteeMult[r];
        }

        // Ascenso barato: -10% por punto.
        static float AscendCut(PlayerProfile p) => Mathf.Max(0f, 1f - Commander.Value(p, "he_ascbarato"));

        /// <summary>
        /// Chatarra de subir una rareza: la clave de la forja entre las dos rarezas (Forge.ScrapCost
        /// con la diferencia de GuaranteeMult), con la rebaja de Ascenso barato. Ninguna clase fija
        /// este precio: es la regla de este archivo.
        /// </summary>
        public static int AscendScrap(PlayerProfile p, ForgedWeapon w)
        {
            return w == null ? 0 : Mathf.RoundToInt(Forge.ScrapCost(w.level, AscendStep(w)) * AscendCut(p));
        }

        /// <summary>Créditos de subir una rareza (misma regla que <see cref="AscendScrap"/>).</summary>
        public static int AscendCredits(PlayerProfile p, ForgedWeapon w)
        {
            return w == null ? 0 : Mathf.RoundToInt(Forge.CreditCost(w.level, AscendStep(w)) * AscendCut(p));
        }

        public void Ascend(ForgedWeapon w)
        {
            PlayerProfile p = Profile;
            if (p == null || w == null || !p.forged.Contains(w)) return;
            int max = Commander.AscendMax(p);
            if (w.rarity >= (int)Rarity.Mitica || w.rarity + 1 > max)
            {
                Toast(max < 0 ? L.T("Subir rareza es del Herrero (nodo Ascenso).")
                              : L.F("Tu Herrero sube piezas hasta {0}.", Forge.RarityName((Rarity)max)), 4f);
                return;
            }
            Rarity next = w.Rarity + 1;
            if (!PayOrSay(L.F("Subir {0} a {1}", w.name, Forge.RarityName(next)), AscendCredits(p, w), AscendScrap(p, w), 0)) return;
            ForgedWeapon now = Forge.Recreate(w, next);
            Forge.ScaleStats(now, Commander.ForgedStatMult(p));
            ReplaceForged(w, now);
            CloudSave.ReportAscend(now);
            Sfx.Play2D(Sfx.LevelUp, 0.9f);
            Toast(L.F("¡{0} sube a {1}!", now.name, Forge.RarityName(now.Rarity)), 5f);
            Save();
        }

        /// <summary>
        /// Desguazar: su valor en chatarra (×SalvageMult). Con Rescate da material de bioma (1 +
        /// rareza/2), con Fragmentos la Épica o mejor da rareza−2 fragmentos, y con Núcleo la
        /// Legendaria o mejor da un núcleo de forja.
        /// </summary>
        public void SalvageWeapon(ForgedWeapon w)
        {
            PlayerProfile p = Profile;
            if (p == null || w == null || !p.forged.Contains(w)) return;
            foreach (BeastData b in p.beasts)
                if (WornBy(b, w.Id)) { Toast(L.F("{0} la lleva puesta: quítasela antes de desguazarla.", b.DisplayName), 4f); return; }

            int scrap = Mathf.RoundToInt(Forge.SalvageValue(w) * Commander.SalvageMult(p));
            p.scrap += scrap;
            string extra = "";
            if (w.rarity >= (int)Rarity.Epica && Commander.Has(p, "he_fragmentos"))
            {
                int fr = w.rarity - (int)Rarity.Rara;
                p.fragments += fr;
                extra += L.F(", +{0} fragmentos", fr);
            }
            if (w.rarity >= (int)Rarity.Legendaria && Commander.Has(p, "he_nucleo"))
            {
                p.forgeCores++;
                extra += L.T(", +1 núcleo de forja");
            }
            p.forged.Remove(w);
            Forge.Forget(w.Id);
            if (ReferenceEquals(LastForged, w)) LastForged = null;
            Sfx.Play2D(Sfx.Coin, 0.8f);
            Toast(L.F("Desguazaste {0}: +{1} chatarra", w.name, scrap) + extra + ".", 4f);
            if (Commander.Has(p, "he_rescate")) AddBiomeMat(Random.Range(0, BiomeMats.Count), 1 + w.rarity / 2, L.T("desguace"));
            Save();
        }

        /// <summary>Créditos de una infusión: los de BiomeMats con la rebaja del Herrero.</summary>
        public int InfuseCredits(ForgedWeapon w)
        {
            return w == null ? 0 : Mathf.RoundToInt(BiomeMats.CreditCost(w) * Commander.InfuseCostMult(Profile));
        }

        /// <summary>Infunde el material del bioma en el hueco <paramref name="row"/> (0..MaxInfusions−1).</summary>
        public void Infuse(ForgedWeapon w, int biome, int row)
        {
            PlayerProfile p = Profile;
            if (p == null || w == null || !p.forged.Contains(w) || biome < 0 || biome >= BiomeMats.Count) return;
            int max = Commander.MaxInfusions(p);
            if (row < 0 || row >= max) { Toast(L.F("Tu forja admite {0} infusión(es) por pieza.", max), 4f); return; }
            if ((row >= 1 && w.infusion == 0) || (row >= 2 && w.infusion2 == 0)) { Toast(L.T("Llena antes la infusión anterior."), 4f); return; }
            int code = biome + 1;
            int cur = row == 0 ? w.infusion : row == 1 ? w.infusion2 : w.infusion3;
            if (cur != code && (w.infusion == code || w.infusion2 == code || w.infusion3 == code))
            { Toast(L.F("{0} ya lleva {1}.", w.name, BiomeMats.InfusionNames[biome]), 4f); return; }
            if (cur == code) return;
            int mat = BiomeMats.MatCost(w), cr = InfuseCredits(w);
            if (BiomeMats.Get(p, biome) < mat || p.credits < cr)
            {
                Toast(L.F("Infundir cuesta {0} {1} y {2} cr (tienes {3} y {4} cr).", mat, BiomeMats.Names[biome], cr, BiomeMats.Get(p, biome), p.credits), 4f);
                return;
            }
            BiomeMats.Ensure(p);
            p.mats[biome] -= mat;
            p.credits -= cr;
            if (row == 0) w.infusion = code; else if (row == 1) w.infusion2 = code; else w.infusion3 = code;
            Forge.Forget(w.Id);
            RefreshWearers(w.Id);
            Sfx.Play2D(Sfx.Special, 0.8f);
            Toast(L.F("{0}: {1} ({2}).", w.name, BiomeMats.InfusionNames[biome], BiomeMats.InfusionDesc[biome]), 5f);
            Save();
        }

        public void ApplyRecipe(ForgedWeapon w, int recipe)
        {
            PlayerProfile p = Profile;
            if (p == null || w == null || !p.forged.Contains(w) || recipe < 1 || recipe > Recipes.Count) return;
            if (w.IsArmor || w.Slot != PartSlot.Weapon) { Toast(L.T("Las recetas son solo para armas."), 4f); return; }
            if (w.recipe == recipe) return;
            if (!Recipes.CanAfford(p, recipe)) { Toast(L.F("La receta {0} cuesta {1}.", Recipes.Names[recipe], Recipes.CostText(recipe)), 4f); return; }
            Recipes.Pay(p, recipe);
            w.recipe = recipe;
            Forge.Forget(w.Id);
            RefreshWearers(w.Id);
            Sfx.Play2D(Sfx.Special, 0.8f);
            Toast(L.F("{0}: receta {1}. {2}", w.name, Recipes.Names[recipe], Recipes.Desc[recipe]), 5f);
            Save();
        }

        // ============================ Reparar ============================

        /// <summary>La primera reparación de la partida sale gratis; con «Cliente frecuente», la primera de cada día.</summary>
        public bool FirstRepairFree(BeastData b)
        {
            return Profile != null && FreeRepairLeft(Profile) && b != null && Progression.RepairCost(b) > 0;
        }

        static bool FreeRepairLeft(PlayerProfile p) =>
            !p.firstRepairUsed || (Commander.Has(p, "mc_gratis") && p.freeRepairDay != Commander.TodayKey());

        static void UseFreeRepair(PlayerProfile p)
        {
            if (p.firstRepairUsed) p.freeRepairDay = Commander.TodayKey();
            p.firstRepairUsed = true;
        }

        /// <summary>Las que necesitan taller, la activa primero; las que están de expedición no están.</summary>
        List<BeastData> RepairQueue()
        {
            PlayerProfile p = Profile;
            var l = new List<BeastData>();
            BeastData active = p.ActiveBeast;
            if (active != null && !Expeditions.IsAway(p, active) && Progression.RepairCost(active) > 0) l.Add(active);
            foreach (BeastData b in p.beasts)
                if (b != active && !Expeditions.IsAway(p, b) && Progression.RepairCost(b) > 0) l.Add(b);
            return l;
        }

        /// <summary>
        /// Plan of "repair all" in queue order: the first beast takes the free first repair, then
        /// each one is paid while the credits last (a cheaper one after an unaffordable one still
        /// gets paid). cost is the credit total of every beast but the free one.
        /// </summary>
        void PlanRepairs(List<BeastData> pay, List<BeastData> lacking, out int cost, out BeastData free)
        {
            PlayerProfile p = Profile;
            cost = 0;
            free = null;
            int budget = p.credits;
            foreach (BeastData b in RepairQueue())
            {
                if (free == null && FreeRepairLeft(p)) { free = b; continue; }
                int c = Progression.RepairCost(b);
                cost += c;
                if (c <= budget) { budget -= c; if (pay != null) pay.Add(b); }
                else if (lacking != null) lacking.Add(b);
            }
        }

        /// <summary>Deja la bestia a tope de vida, también la que está en el campo.</summary>
        void FixBeast(BeastData d)
        {
            d.hpFraction = 1f;
            RefreshOnField(d, 1f);
        }

        /// <summary>Con nada desplegado, la bestia reparada sale sola a la plataforma.</summary>
        void BackToPad(BeastData d)
        {
            PlayerProfile p = Profile;
            if (Deployed != null || d == null || d.hpFraction <= 0.001f || d.onRanch
                || Expeditions.IsAway(p, d) || p.IsCompanion(d.uid)) return;
            Deploy(d, false);
        }

        public void Repair(BeastData d)
        {
            PlayerProfile p = Profile;
            if (p == null || d == null || !p.beasts.Contains(d)) return;
            if (Expeditions.IsAway(p, d)) { Toast(L.F("{0} está de expedición.", d.DisplayName), 3f); return; }
            int cost = Progression.RepairCost(d);
            if (cost <= 0)
            {
                // Sana y sin nada en la plataforma: sale igual.
                if (Deployed == null) BackToPad(d);
                else Toast(L.F("{0} no necesita reparación.", d.DisplayName), 3f);
                return;
            }
            bool free = FirstRepairFree(d);
            if (free) UseFreeRepair(p);
            else if (!PayOrSay(L.F("Reparar a {0}", d.DisplayName), cost, 0, 0)) return;
            FixBeast(d);
            Guilds.Track(this, Guilds.Task.Repair);
            Sfx.Play2D(Sfx.Coin, 0.8f);
            Toast(free ? L.F("{0} reparada gratis (la primera reparación corre por cuenta del taller).", d.DisplayName)
                       : L.F("{0} reparada por {1} cr.", d.DisplayName, cost), 4f);
            BackToPad(d);
            Save();
        }

        public int RepairAllCost()
        {
            if (Profile == null) return 0;
            PlanRepairs(null, null, out int cost, out BeastData _);
            return cost;
        }

        public List<BeastData> UnaffordableRepairs()
        {
            var lacking = new List<BeastData>();
            if (Profile == null) return lacking;
            PlanRepairs(null, lacking, out int _, out BeastData _);
            return lacking;
        }

        public void RepairAll()
        {
            PlayerProfile p = Profile;
            if (p == null) return;
            var pay = new List<BeastData>();
            var lacking = new List<BeastData>();
            PlanRepairs(pay, lacking, out int _, out BeastData free);
            if (free == null && pay.Count == 0)
            {
                if (lacking.Count == 0) Toast(L.T("Todas tus bestias están sanas."), 3f);
                else Toast(L.F("No te alcanza: reparar a {0} cuesta {1} cr.", lacking[0].DisplayName, Progression.RepairCost(lacking[0])), 4f);
                return;
            }
            int spent = 0, n = 0;
            var fixedOnes = new List<BeastData>();
            if (free != null) { UseFreeRepair(p); FixBeast(free); fixedOnes.Add(free); n++; }
            foreach (BeastData b in pay)
            {
                // The cost is read before the repair, which brings it to zero.
                int c = Progression.RepairCost(b);
                p.credits -= c;
                spent += c;
                FixBeast(b);
                fixedOnes.Add(b);
                n++;
            }
            Guilds.Track(this, Guilds.Task.Repair, n);
            Sfx.Play2D(Sfx.Coin, 0.8f);
            Toast(L.F("{0} bestia(s) reparada(s) por {1} cr.", n, spent)
                  + (free != null ? " " + L.F("{0}, gratis.", free.DisplayName) : "")
                  + (lacking.Count > 0 ? " " + L.F("No alcanzó para {0}.", lacking.Count) : ""), 5f);
            BeastData active = p.ActiveBeast;
            BackToPad(active != null && fixedOnes.Contains(active) ? active : null);
            Save();
        }

        /// <summary>La Tienda Shadow ya cobró (CloudSave): solo queda reparar, sin créditos.</summary>
        public void RepairPaidWithShadow(List<BeastData> list, int charged)
        {
            PlayerProfile p = Profile;
            if (p == null || list == null) return;
            int n = 0;
            BeastData first = null;
            foreach (BeastData b in list)
            {
                if (b == null || !p.beasts.Contains(b)) continue;
                FixBeast(b);
                if (first == null) first = b;
                n++;
            }
            if (n == 0) return;
            Guilds.Track(this, Guilds.Task.Repair, n);
            Sfx.Play2D(Sfx.Coin, 0.8f);
            Toast(L.F("{0} bestia(s) reparada(s) con {1} Shadow.", n, charged), 5f);
            BeastData active = p.ActiveBeast;
            BackToPad(active != null && list.Contains(active) ? active : first);
            Save();
        }

        public void RepairWithKit(BeastData d)
        {
            PlayerProfile p = Profile;
            if (p == null || d == null || !p.beasts.Contains(d)) return;
            if (p.repairKits <= 0) { Toast(L.T("No te quedan kits de reparación."), 3f); return; }
            if (Expeditions.IsAway(p, d)) { Toast(L.F("{0} está de expedición.", d.DisplayName), 3f); return; }
            if (Progression.RepairCost(d) <= 0) { Toast(L.F("{0} no necesita reparación.", d.DisplayName), 3f); return; }
            p.repairKits--;
            FixBeast(d);
            Guilds.Track(this, Guilds.Task.Repair);
            Sfx.Play2D(Sfx.Coin, 0.8f);
            Toast(L.F("{0} reparada con un kit (te quedan {1}).", d.DisplayName, p.repairKits), 4f);
            BackToPad(d);
            Save();
        }

        /// <summary>
        /// Sin salida: nada desplegado, todas las bestias que están en el pueblo inutilizadas, sin
        /// reparación gratis ni kits, y ni la reparación más barata alcanza.
        /// </summary>
        public bool NeedsEmergencyRescue()
        {
            PlayerProfile p = Profile;
            if (p == null || p.beasts.Count == 0 || Deployed != null || p.repairKits > 0 || !p.firstRepairUsed) return false;
            int cheapest = int.MaxValue;
            foreach (BeastData b in p.beasts)
            {
                if (Expeditions.IsAway(p, b)) continue;
                if (b.hpFraction > 0.001f) return false;
                cheapest = Mathf.Min(cheapest, Progression.RepairCost(b));
            }
            return cheapest != int.MaxValue && cheapest > p.credits;
        }

        /// <summary>Rescate gratis: repara a la activa (o a la primera que pueda) y la saca a la plataforma.</summary>
        public void EmergencyRescue()
        {
            PlayerProfile p = Profile;
            if (p == null || !NeedsEmergencyRescue()) return;
            BeastData d = p.ActiveBeast;
            if (d == null || Expeditions.IsAway(p, d))
            {
                d = null;
                foreach (BeastData b in p.beasts) if (!Expeditions.IsAway(p, b)) { d = b; break; }
            }
            if (d == null) return;
            FixBeast(d);
            Sfx.Play2D(Sfx.Coin, 0.8f);
            Toast(L.F("Rescate de emergencia: el taller repara a {0} gratis. Guarda créditos para las reparaciones.", d.DisplayName), 6f);
            BackToPad(d);
            Save();
        }

        // ============================ Bestias ============================

        public void Breed(BeastData a, BeastData b)
        {
            PlayerProfile p = Profile;
            if (p == null || a == null || b == null || a == b || !p.beasts.Contains(a) || !p.beasts.Contains(b)) return;
            if (p.eggs == null) p.eggs = new List<EggState>();
            if (p.eggs.Count >= Breeding.Slots) { Toast(L.F("La incubadora está llena ({0} huevos).", Breeding.Slots), 4f); return; }
            if (!Breeding.CanBreed(p, a, out string why) || !Breeding.CanBreed(p, b, out why))
            {
                BeastData who = Breeding.CanBreed(p, a, out string _) ? b : a;
                Toast(L.F("{0} no puede criar: {1}.", who.DisplayName, why), 4f);
                return;
            }
            if (!PayOrSay(L.T("Criar"), Breeding.Credits, 0, Breeding.Fragments)) return;
            p.eggs.Add(new EggState
            {
                speciesA = a.speciesId, speciesB = b.speciesId,
                traitA = a.trait, traitB = b.trait,
                potA = a.potential, potB = b.potential,
                startTicks = GameClock.UtcNow.Ticks,
                parentNames = a.DisplayName + " × " + b.DisplayName
            });
            // Los padres no se pierden, pero descansan.
            long rest = GameClock.UtcNow.AddHours(Breeding.CooldownHours).Ticks;
            a.breedReadyTicks = rest;
            b.breedReadyTicks = rest;
            Sfx.Play2D(Sfx.Coin, 0.8f);
            Toast(L.F("¡Huevo en la incubadora! Eclosiona en {0} min.", Mathf.RoundToInt((float)Breeding.HatchTime.TotalMinutes)), 5f);
            Save();
        }

        public void HatchEgg(EggState e)
        {
            PlayerProfile p = Profile;
            if (p == null || e == null || p.eggs == null || !p.eggs.Contains(e)) return;
            if (!Breeding.Ready(e)) { Toast(L.F("Aún no: {0}.", Breeding.RemainingText(e)), 3f); return; }
            int cap = Town.BeastCap(p);
            if (p.beasts.Count >= cap) { Toast(L.F("El garaje está lleno ({0}/{1}): haz sitio antes de eclosionar.", p.beasts.Count, cap), 5f); return; }
            BeastData d = Breeding.Hatch(e);
            p.beasts.Add(d);
            p.eggs.Remove(e);
            p.hatched++;
            Sfx.Play2D(Sfx.LevelUp, 0.9f);
            Toast(L.F("¡Nació {0}! Potencial {1} ({2}{3}%).", d.DisplayName, BeastData.PotentialName(d.potential),
                d.potential >= 0f ? "+" : "", Mathf.RoundToInt(d.potential * 100f)), 6f);
            Save();
        }

        /// <summary>
        /// Fusión: el donante (misma especie) desaparece; la bestia gana su FusionGain de potencial
        /// (hasta el máximo), el 40% de su XP total y +5 de sincronía.
        /// </summary>
        public void Fuse(BeastData d, BeastData donor)
        {
            PlayerProfile p = Profile;
            if (p == null || d == null || donor == null || !p.beasts.Contains(d) || !p.beasts.Contains(donor)) return;
            if (!Progression.CanFuse(d, donor, out string why)) { Toast(why, 4f); return; }
            if (Deployed != null && Deployed.data == donor) { Toast(L.F("{0} está desplegada: guárdala antes de fusionarla.", donor.DisplayName), 4f); return; }
            if (p.activeBeastUid == donor.uid) { Toast(L.F("{0} es tu bestia activa.", donor.DisplayName), 4f); return; }
            if (Expeditions.IsAway(p, donor)) { Toast(L.F("{0} está de expedición.", donor.DisplayName), 4f); return; }
            if (!PayOrSay(L.T("Fusionar"), Progression.FusionCost(d), 0, 0)) return;

            float before = d.potential;
            d.potential = Mathf.Min(Progression.PotentialMax, d.potential + Progression.FusionGain(donor));
            int levels = Progression.AddXp(d, Progression.FusionXp(donor));
            d.sync = Mathf.Min(Progression.OverdriveSync, d.sync + 5f);
            d.fusions++;

            if (p.IsCompanion(donor.uid)) RemoveCompanion(donor);
            p.beasts.Remove(donor);
            if (p.displayBeastUid == donor.uid) p.displayBeastUid = "";
            if (p.awakenUid == donor.uid) p.awakenUid = "";
            RefreshOnField(d);
            Sfx.Play2D(Sfx.LevelUp, 0.9f);
            Toast(L.F("{0} absorbió a {1}: potencial +{2}%", d.DisplayName, donor.DisplayName, Mathf.RoundToInt((d.potential - before) * 100f))
                  + (levels > 0 ? L.F(", +{0} nivel(es)", levels) : "") + ".", 5f);
            Save();
        }

        public void LearnTalent(BeastData d, TalentDef t)
        {
            if (Profile == null || d == null || t == null) return;
            if (!Talents.Learn(d, t))
            {
                Talents.CanLearn(d, t, out string why);
                Toast(why, 3f);
                return;
            }
            OnTalentsChanged(d);
            Toast(L.F("{0}: {1} {2}/{3}.", d.DisplayName, t.name, Talents.Rank(d, t.id), t.maxRank), 3f);
            Save();
        }

        public void ResetTalents(BeastData d)
        {
            PlayerProfile p = Profile;
            if (p == null || d == null) return;
            int spent = Talents.Spent(d);
            if (spent <= 0) { Toast(L.F("{0} no tiene puntos invertidos.", d.DisplayName), 3f); return; }
            if (!PayOrSay(L.T("Reiniciar talentos"), Talents.ResetCost(d), 0, 0)) return;
            d.talents.Clear();
            OnTalentsChanged(d);
            Toast(L.F("Talentos de {0} reiniciados: {1} puntos para repartir.", d.DisplayName, Talents.Available(d)), 4f);
            Save();
        }

        public void UpgradePurity(BeastData d)
        {
            PlayerProfile p = Profile;
            if (p == null || d == null) return;
            if (d.purity >= Progression.MaxPurity) { Toast(L.F("El núcleo de {0} ya es puro del todo.", d.DisplayName), 3f); return; }
            int cf = Progression.PurityCostFragments(d.purity), cc = Progression.PurityCostCredits(d.purity);
            int cm = Progression.PurityCostMat(d.purity), mi = Progression.PurityMatIndex(d.purity);
            // Los saltos altos piden además material de región.
            if (cm > 0 && RegionMats.Get(p, mi) < cm)
            {
                Toast(L.F("Purificar pide {0} {1} (tienes {2}). Sale en {3}.", cm, RegionMats.Name(mi), RegionMats.Get(p, mi), RegionMats.Where[mi]), 5f);
                return;
            }
            if (!PayOrSay(L.T("Purificar el núcleo"), cc, 0, cf)) return;
            if (cm > 0) RegionMats.Spend(p, mi, cm);
            d.purity++;
            RefreshOnField(d);
            Sfx.Play2D(Sfx.LevelUp, 0.9f);
            Toast(L.F("Núcleo de {0} purificado: pureza {1}, nivel máximo {2}.", d.DisplayName, d.purity, Progression.MaxLevel(d)), 5f);
            Save();
        }

        /// <summary>Deja lista la prueba del Despertar: se paga al entrar a la Torre del Eco con ella desplegada.</summary>
        public void PrepareAwakening(BeastData d, int route)
        {
            PlayerProfile p = Profile;
            if (p == null || d == null || !p.beasts.Contains(d)) return;
            route = EvoRoutes.Enabled ? Mathf.Clamp(route, 0, 2) : 0;
            string why;
            bool ok = d.evolved ? EvoRoutes.CanReroute(d, p, route, out why) : Progression.CanEvolve(d, p, out why);
            if (!ok) { Toast(why, 5f); return; }
            p.awakenUid = d.uid;
            p.awakenRoute = route;
            Toast(L.F("Prueba lista: {0} ({1}). Despliégala y entra a la Torre del Eco.", d.DisplayName, EvoRoutes.Names[route]), 6f);
            Save();
        }

        /// <summary>La prueba se ganó: despierta por su ruta; los núcleos se cobran ahora (el intento ya se pagó).</summary>
        public void FinishAwakening(BeastData d, int route, bool reroute)
        {
            PlayerProfile p = Profile;
            if (p == null || d == null) return;
            route = EvoRoutes.Enabled ? Mathf.Clamp(route, 0, 2) : 0;
            if (!reroute)
            {
                d.evolved = true;
                p.resonantCores = Mathf.Max(0, p.resonantCores - 1);
                p.ancientCores = Mathf.Max(0, p.ancientCores - Progression.AwakenAncientCores);
            }
            d.evoRoute = route;
            p.awakenUid = "";
            RefreshOnField(d);
            if (Deployed != null && Deployed.data == d) BeastAwakening.Play(Deployed);
            Sfx.Play2D(Sfx.LevelUp, 1f);
            Say(L.F("¡{0} despertó por la ruta {1}! {2}", d.DisplayName, EvoRoutes.Names[route], EvoRoutes.Desc[route]), 9f, true);
            Save();
        }

        /// <summary>La prueba se perdió: la sincronía baja a AwakenFailSync y el vínculo pierde AwakenFailBond mazmorras.</summary>
        public void FailAwakening(BeastData d, string why)
        {
            PlayerProfile p = Profile;
            if (p == null) return;
            p.awakenUid = "";
            if (d != null)
            {
                d.sync = Mathf.Min(d.sync, Progression.AwakenFailSync);
                d.bondDungeons = Mathf.Max(0, d.bondDungeons - Progression.AwakenFailBond);
                RefreshOnField(d);
                Say(L.F("La prueba del Despertar terminó: {0}. {1} baja a {2}% de sincronía y pierde {3} mazmorras del vínculo.",
                    why, d.DisplayName, Mathf.RoundToInt(Progression.AwakenFailSync), Progression.AwakenFailBond), 9f);
            }
            Save();
        }

        // ============================ Pueblo y expediciones ============================

        public void UpgradeDrone()
        {
            PlayerProfile p = Profile;
            if (p == null) return;
            int lv = Mathf.Clamp(p.droneLevel, 0, DroneSystem.MaxLevel);
            if (lv >= DroneSystem.MaxLevel) { Toast(L.T("El dron ya está al máximo."), 3f); return; }
            int c = DroneSystem.UpCredits[lv], f = DroneSystem.UpFragments[lv], m = DroneSystem.UpMats[lv];
            for (int b = 0; b < BiomeMats.Count; b++)
                if (BiomeMats.Get(p, b) < m) { Toast(L.F("El dron pide {0} de cada material de bioma (te falta {1}).", m, BiomeMats.Names[b]), 4f); return; }
            if (!PayOrSay(lv == 0 ? L.T("El dron") : L.T("Mejorar el dron"), c, 0, f)) return;
            BiomeMats.Ensure(p);
            for (int b = 0; b < BiomeMats.Count; b++) p.mats[b] -= m;
            p.droneLevel = lv + 1;
            Sfx.Play2D(Sfx.LevelUp, 0.9f);
            Toast(lv == 0 ? L.T("¡Tienes dron de apoyo! Cambia su modo con B.") : L.F("Dron mejorado a nivel {0}.", p.droneLevel), 5f);
            Save();
        }

        public void UpgradeTown(Town.Up up)
        {
            PlayerProfile p = Profile;
            if (p == null) return;
            Town.Ensure(p);
            int lv = Town.Level(p, up);
            int i = (int)up;
            if (lv >= Town.MaxLevel) { Toast(L.F("{0} ya está al máximo.", Town.Names[i]), 3f); return; }
            if (!PayOrSay(Town.Names[i], Town.CostCredits(up, lv), Town.CostScrap(lv), Town.CostFragments(lv))) return;
            p.town[i] = lv + 1;
            Sfx.Play2D(Sfx.LevelUp, 0.9f);
            Toast(L.F("{0}: nivel {1}. {2}", Town.Names[i], lv + 1, Town.Effects[i]), 5f);
            Save();
        }

        public void StartExpedition(BeastData d, int kind)
        {
            PlayerProfile p = Profile;
            if (p == null || d == null || !p.beasts.Contains(d) || kind < 0 || kind >= Expeditions.Names.Length) return;
            if (p.expeditions == null) p.expeditions = new List<ExpeditionState>();
            int slots = Town.ExpeditionSlots(p);
            if (p.expeditions.Count >= slots) { Toast(L.F("No hay lugares libres ({0}/{1}). Mejora el Puesto de expediciones.", p.expeditions.Count, slots), 4f); return; }
            if (Expeditions.IsAway(p, d)) { Toast(L.F("{0} ya está de expedición.", d.DisplayName), 3f); return; }
            if (p.activeBeastUid == d.uid) { Toast(L.T("La activa no puede irse: elige otra."), 4f); return; }
            if (Deployed != null && Deployed.data == d) { Toast(L.F("{0} está desplegada: guárdala antes.", d.DisplayName), 4f); return; }
            if (d.onRanch) { Toast(L.F("{0} está en el rancho.", d.DisplayName), 4f); return; }
            if (d.hpFraction < 0.5f) { Toast(L.F("{0} tiene {1}% de vida: repárala al menos al 50%.", d.DisplayName, Mathf.RoundToInt(d.hpFraction * 100f)), 4f); return; }
            // Una compañera que se va deja su lugar en la party.
            if (p.IsCompanion(d.uid)) RemoveCompanion(d);
            p.expeditions.Add(new ExpeditionState { beastUid = d.uid, kind = kind, startTicks = GameClock.UtcNow.Ticks });
            Toast(L.F("{0} sale a «{1}». Vuelve en {2}.", d.DisplayName, Expeditions.Names[kind], Expeditions.DurationText(kind)), 5f);
            Save();
        }

        /// <summary>
        /// Recoge lo que trae (Expeditions.Roll). Si fracasó vuelve con poco y con la mitad de la
        /// vida que llevaba.
        /// </summary>
        public void ClaimExpedition(ExpeditionState ex)
        {
            PlayerProfile p = Profile;
            if (p == null || ex == null || p.expeditions == null || !p.expeditions.Contains(ex)) return;
            if (!Expeditions.IsDone(ex)) { Toast(L.F("Aún no vuelve: {0}.", Expeditions.RemainingText(ex)), 3f); return; }
            BeastData d = p.GetBeast(ex.beastUid);
            p.expeditions.Remove(ex);
            if (d == null) { Save(); return; }

            ExpeditionResult r = Expeditions.Roll(d, ex.kind);
            p.credits += r.credits;
            p.scrap += r.scrap;
            p.fragments += r.fragments;
            p.ancientCores += r.ancientCores;
            int levels = Progression.AddXp(d, r.xp);
            if (r.item != null) p.forged.Add(r.item);
            if (!r.success) d.hpFraction = Mathf.Max(0.05f, d.hpFraction * 0.5f);
            p.expeditionsDone++;
            Guilds.Track(this, Guilds.Task.Expedition);

            r.text = (r.success ? L.F("{0} volvió de «{1}»:", d.DisplayName, Expeditions.Names[ex.kind])
                                : L.F("La expedición falló: {0} volvió dañada de «{1}»:", d.DisplayName, Expeditions.Names[ex.kind]))
                + L.F(" +{0} cr, +{1} chatarra", r.credits, r.scrap)
                + (r.fragments > 0 ? L.F(", +{0} fragmentos", r.fragments) : "")
                + (r.ancientCores > 0 ? L.T(", ¡un Núcleo Antiguo!") : "")
                + (r.item != null ? L.F(", {0} ({1})", r.item.name, Forge.RarityName(r.item.Rarity)) : "")
                + L.F(", +{0} XP", Mathf.RoundToInt(r.xp))
                + (levels > 0 ? L.F(" (¡Nv {0}!)", d.level) : "") + ".";
            Sfx.Play2D(r.success ? Sfx.Coin : Sfx.Click, 0.8f);
            Toast(r.text, 7f);
            // «Escolta»: también trae material de bioma.
            if (Commander.Has(p, "ex_escolta")) AddBiomeMat(Random.Range(0, BiomeMats.Count), 1 + ex.kind, L.T("escolta"));
            Save();
        }

        // ============================ Apariencia ============================

        public void SetPaint(BeastData d, int paint)
        {
            PlayerProfile p = Profile;
            if (p == null || d == null || paint < 0 || paint >= Paints.Names.Length) return;
            if (!Paints.Unlocked(p, paint)) { Toast(L.T("Desbloquea pinturas con logros (Registro → Logros)."), 4f); return; }
            d.paint = paint;
            RebuildOnField(d);
            Toast(L.F("{0}: pintura {1}.", d.DisplayName, Paints.Names[paint]), 3f);
            Save();
        }

        /// <summary>Pone la calcomanía; si es de las que se venden y no la tienes, la compra primero.</summary>
        public void SetDecal(BeastData d, int decal)
        {
            PlayerProfile p = Profile;
            if (p == null || d == null || decal < 0 || decal >= Decals.Names.Length) return;
            if (!Decals.Owned(p, decal))
            {
                if (!Decals.Buyable(decal)) { Toast(L.F("La calcomanía {0} no se vende: se gana jugando.", Decals.Names[decal]), 4f); return; }
                if (!PayOrSay(L.F("La calcomanía {0}", Decals.Names[decal]), Decals.Price[decal], 0, 0)) return;
                Decals.Buy(p, decal);
                Sfx.Play2D(Sfx.Coin, 0.8f);
            }
            d.decal = decal;
            RebuildOnField(d);
            Toast(L.F("{0}: calcomanía {1}.", d.DisplayName, Decals.Names[decal]), 3f);
            Save();
        }

        /// <summary>Traje (helmet=false) o casco del piloto; si se vende y no lo tienes, lo compra primero.</summary>
        public void SetOutfit(bool helmet, int i)
        {
            PlayerProfile p = Profile;
            string[] names = helmet ? Outfits.HelmetNames : Outfits.SuitNames;
            int[] prices = helmet ? Outfits.HelmetPrice : Outfits.SuitPrice;
            if (p == null || i < 0 || i >= names.Length) return;
            bool owned = helmet ? Outfits.HelmetOwned(p, i) : Outfits.SuitOwned(p, i);
            if (!owned)
            {
                if (prices[i] < 0) { Toast(L.F("{0} no se vende en el hangar.", names[i]), 4f); return; }
                if (!PayOrSay(names[i], prices[i], 0, 0)) return;
                if (helmet) p.helmetsOwned |= 1 << i; else p.suitsOwned |= 1 << i;
                Sfx.Play2D(Sfx.Coin, 0.8f);
            }
            if (helmet) p.pilotHelmet = i; else p.pilotSuit = i;
            if (Pilot != null) Pilot.ApplyOutfit();
            Toast(helmet ? L.F("Casco: {0}.", names[i]) : L.F("Traje: {0}.", names[i]), 3f);
            Save();
        }

        public void SetTitle(string title)
        {
            PlayerProfile p = Profile;
            if (p == null) return;
            title = title ?? "";
            if (title != "" && !Achievements.Titles(p).Contains(title)) { Toast(L.T("Aún no tienes ese título."), 3f); return; }
            p.title = title;
            Toast(title == "" ? L.T("Ya no muestras título.") : L.F("Ahora muestras el título «{0}».", title), 3f);
            Save();
        }
    }
}
