/*
 * Implements a monthly 30-level season pass and the capsule panel shown beneath it. League points
 * stored in the profile map to a level, and Sync walks every level between the last one granted
 * and the current one, applying free rewards and, when the season's pass item is owned, paid
 * rewards, recording progress so nothing is granted twice. Cosmetic unlocks are stored as string
 * ids in the profile's passItems list, and the unlock queries map numeric paint, decal, suit and
 * helmet indices back to those ids. Draw runs Sync, renders the track and purchase button, then
 * hands off to Capsules.Draw, whose Open spends one capsule and rolls a weighted prize.
 */
using UnityEngine;
using System.Collections.Generic;

namespace MecaBestias
{
    /// <summary>
    /// Pase de temporada.
    ///
    /// 30 niveles, mismo ritmo que la liga: la temporada dura un mes (un tema) y un nivel son
    /// 500 puntos de liga.
    ///
    /// La ruta gratis se recorre sola. La ruta de pago se compra por temporada, solo con Shadow,
    /// y se reconoce por la compra con el id de la temporada. Los premios se entregan al consultar
    /// los niveles alcanzados, así que comprar a medio mes da también lo de los niveles anteriores.
    /// Solo cosméticos y economía, nunca poder.
    /// </summary>
    public static class SeasonPass
    {
        public const int Levels = 30;
        public const int PointsPerLevel = 500;

        /// <summary>
        /// The pass needs both the league feature and the seasons feature; with either off, Sync
        /// does nothing and Capsules.Add ignores new capsules.
        /// </summary>
        public static bool On => Content.On(Content.Feature.Liga) && Content.On(Content.Feature.Temporadas);

        /// <summary>
        /// The paid route is recognised only by owning this per-season id, so each season needs its
        /// own purchase.
        /// </summary>
        public static string ItemId(int season) { return "pase_" + season; }

        /// <summary>
        /// Themes and ThemeColors are indexed by the same theme number, so they must keep the same
        /// length and order.
        /// </summary>
        public static readonly string[] Themes = { L.T("Tormenta"), L.T("Magma"), L.T("Glaciar"), L.T("Jade"), L.T("Eclipse"), L.T("Oro real") };
        public static readonly Color[] ThemeColors =
        {
            new Color(0.35f, 0.5f, 1f), new Color(1f, 0.35f, 0.08f), new Color(0.7f, 0.92f, 1f),
            new Color(0.2f, 0.85f, 0.55f), new Color(0.6f, 0.25f, 0.85f), new Color(1f, 0.8f, 0.3f),
        };
        /// <summary>
        /// Double modulo keeps the result in 0..5 even for negative seasons: season 7 gives 1,
        /// season -1 gives ((-1 % 6) + 6) % 6 = 5.
        /// </summary>
        public static int Theme(int season) { return ((season % Themes.Length) + Themes.Length) % Themes.Length; }

        public enum Kind { Credits, Fragments, RegionMat, Capsule, Paint, Decal, Suit, Aura, FichaSpec, FichaTalents, FichaCmd }
        public struct Reward { public Kind kind; public int n; public Reward(Kind k, int n) { kind = k; this.n = n; } }

        public const int PriceShadow = 80;

        /// <summary>
        /// Integer division floors, then the result is clamped to 0..30: 1499 points gives level 2,
        /// and 20000 points gives 40, clamped to 30.
        /// </summary>
        public static int Level(PlayerProfile p) { return p == null ? 0 : Mathf.Clamp(p.seasonPoints / PointsPerLevel, 0, Levels); }
        public static bool Paid(PlayerProfile p) { return p != null && Shop.Owns(p, ItemId(p.seasonId)); }

        public const int FirstPaint = 41, FirstDecal = 20, FirstSuit = 10, FirstAura = 5;

        public static bool Has(PlayerProfile p, string id) { return p != null && p.passItems != null && p.passItems.Contains(id); }
        /// <summary>
        /// Adds the id once; a repeat grant of the same cosmetic leaves the list unchanged.
        /// </summary>
        static void Give(PlayerProfile p, string id) { if (p.passItems == null) p.passItems = new List<string>(); if (!p.passItems.Contains(id)) p.passItems.Add(id); }

        /// <summary>Pintura desbloqueada (la 41..46 son del pase y la 47..50 de cápsula, no de la tienda).</summary>
        public static bool PaintUnlocked(PlayerProfile p, int paint)
        {
            // Pass paints occupy 41..46, one per theme, so paint 43 checks "pase_pint_2"; anything
            // outside that range falls through to the capsule paint range.
            int t = paint - FirstPaint;
            if (t >= 0 && t < Themes.Length) return Has(p, "pase_pint_" + t);
            // Capsule paints start at 47, so paint 48 checks "cap_pint_1"; indices past both
            // ranges return false.
            int c = paint - Capsules.FirstPaint;
            return c >= 0 && c < Capsules.PaintCount && Has(p, "cap_pint_" + c);
        }
        public static bool DecalUnlocked(PlayerProfile p, int decal)
        {
            // Decal 20 plus the theme number is the pass decal for that theme; Describe reads its
            // name from the same Decals.Names slot.
            int t = decal - FirstDecal;
            return t >= 0 && t < Themes.Length && Has(p, "pase_calc_" + t);
        }
        public static bool SuitUnlocked(PlayerProfile p, int suit)
        {
            int t = suit - FirstSuit;
            return t >= 0 && t < Themes.Length && Has(p, "pase_traje_" + t);
        }
        /// <summary>Un casco de los de cápsula (el 9..11 son cosméticos, no forja).</summary>
        public static bool HelmetUnlocked(PlayerProfile p, int h)
        {
            // Helmets 9..11 map to "cap_casco_0".."cap_casco_2", ids that only a capsule can add.
            int c = h - Capsules.FirstHelmet;
            return c >= 0 && c < Capsules.HelmetCount && Has(p, "cap_casco_" + c);
        }

        public static List<Reward> Free(int level)
        {
            List<Reward> r = new List<Reward>();
            // The tests run in order, so a multiple of 5 always wins: level 14 gives region
            // materials, level 8 gives fragments (8 % 5 == 3), and level 28 gives region materials
            // because the multiple-of-7 test comes before the remainder-3 test. Level 1 falls
            // through to 350 credits.
            if (level % 5 == 0) r.Add(new Reward(Kind.Capsule, 1));
            else if (level % 7 == 0) r.Add(new Reward(Kind.RegionMat, 10)); // materiales de región: se conceden por la mejor región
            else if (level % 5 == 3) r.Add(new Reward(Kind.Fragments, 3));
            else r.Add(new Reward(Kind.Credits, 300 + 50 * level));
            return r;
        }
        public static List<Reward> PaidRewards(int level)
        {
            // Each level can get several rewards: level 6 gives a specialisation token plus a
            // capsule, and level 30 an aura plus a capsule. The multiples of 3 in 1..30 add up to
            // the 10 capsules advertised in Draw.
            List<Reward> r = new List<Reward>();
            if (level == 1) r.Add(new Reward(Kind.Paint, 1));
            if (level == 10) r.Add(new Reward(Kind.Decal, 1));
            if (level == 20) r.Add(new Reward(Kind.Suit, 1));
            if (level == 30) r.Add(new Reward(Kind.Aura, 1));
            if (level == 6) r.Add(new Reward(Kind.FichaSpec, 1));
            if (level == 16) r.Add(new Reward(Kind.FichaTalents, 1));
            if (level == 26) r.Add(new Reward(Kind.FichaCmd, 1));
            if (level % 3 == 0) r.Add(new Reward(Kind.Capsule, 1));
            return r;
        }

        static int TopRegion(GameManager gm)
        {
            // Returns the highest Index among regions the profile has unlocked, or -1 when there
            // are none or no region list.
            int best = -1;
            if (gm != null && gm.Regions != null) foreach (var r in gm.Regions) if (r != null && r.IsUnlocked(gm.Profile) && r.Index > best) best = r.Index;
            return best;
        }

        public static string Describe(GameManager gm, Reward r, int theme)
        {
            switch (r.kind)
            {
                case Kind.Credits: return r.n + " cr";
                case Kind.Fragments: return r.n + L.T(" fragmentos");
                case Kind.RegionMat:
                {
                    // With no unlocked region the text reads three fragments, matching what Grant
                    // hands out in that case.
                    int t = TopRegion(gm);
                    return t >= 0 ? (r.n + " " + RegionMats.Name(t)) : L.T("3 fragmentos");
                }
                case Kind.Capsule: return r.n == 1 ? L.T("1 cápsula") : (r.n + L.T(" cápsulas"));
                case Kind.Paint: return L.T("pintura ") + Themes[theme];
                case Kind.Decal: return L.T("calcomanía ") + Decals.Names[FirstDecal + theme];
                case Kind.Suit: return L.T("traje ") + Themes[theme];
                case Kind.Aura: return L.T("aura ") + Themes[theme];
                case Kind.FichaSpec: return L.T("ficha de especialización");
                case Kind.FichaTalents: return L.T("ficha de talentos");
                case Kind.FichaCmd: return L.T("ficha de comandante");
                default: return "";
            }
        }

        /// <summary>Aplica un premio y devuelve su descripción.</summary>
        static string Grant(GameManager gm, Reward r, int theme)
        {
            var p = gm.Profile;
            // The text is built before the profile changes, and both Describe and the grant call
            // TopRegion against the same state, so the shown region matches the one credited.
            string txt = Describe(gm, r, theme);
            switch (r.kind)
            {
                case Kind.Credits: p.credits += r.n; break;
                case Kind.Fragments: p.fragments += r.n; break;
                case Kind.RegionMat:
                {
                    int t = TopRegion(gm);
                    if (t >= 0) RegionMats.Add(gm, t, r.n, L.T("pase"));
                    else p.fragments += 3;
                    break;
                }
                case Kind.Capsule: p.capsules += r.n; break;
                case Kind.Paint: Give(p, "pase_pint_" + theme); break;
                case Kind.Decal: Give(p, "pase_calc_" + theme); break;
                case Kind.Suit: Give(p, "pase_traje_" + theme); break;
                case Kind.Aura: Give(p, "pase_aura_" + theme); break;
                case Kind.FichaSpec: p.tokSpec++; break;
                case Kind.FichaTalents: p.tokTalents++; break;
                case Kind.FichaCmd: p.tokCmd++; break;
            }
            return txt;
        }

        /// <summary>
        /// Reconcilia el pase con el nivel actual. El nivel y la ruta gratis son locales; la de
        /// pago se entrega en cuanto la compra de la temporada figura como tuya, también con los
        /// premios de los niveles ya alcanzados.
        /// </summary>
        public static void Sync(GameManager gm, bool quiet = false)
        {
            if (!On || gm == null || gm.Profile == null) return;
            var p = gm.Profile;
            if (p.seasonId <= 0) return;

            // A new season id resets both progress counters, so the previous month's levels are
            // granted again against the new season's rewards.
            if (p.passSeason != p.seasonId)
            {
                p.passSeason = p.seasonId;
                p.passFree = 0;
                p.passPaid = 0;
            }
            int lvl = Level(p);
            int t = Theme(p.seasonId);
            List<string> got = new List<string>();
            // Starting one past the stored counter makes each level's free rewards apply exactly
            // once; at level 0, or when already caught up, the loop body never runs.
            for (int l = p.passFree + 1; l <= lvl; l++)
                foreach (var r in Free(l)) got.Add(Grant(gm, r, t));
            // Max keeps the counter from moving backwards if the computed level is ever lower than
            // what was already granted.
            p.passFree = Mathf.Max(p.passFree, lvl);

            if (Paid(p))
            {
                // passPaid stays at 0 until the purchase is owned, so buying at level 12 grants
                // the paid rewards of levels 1 through 12 in this single pass.
                for (int l = p.passPaid + 1; l <= lvl; l++)
                    foreach (var r in PaidRewards(l)) got.Add(Grant(gm, r, t));
                p.passPaid = Mathf.Max(p.passPaid, lvl);
            }

            // Returning here skips the save, which matters because Draw calls Sync every time it
            // runs.
            if (got.Count == 0) return;
            // quiet or being on the title screen suppresses the toast and sound, but the rewards
            // are still saved.
            if (!quiet && !gm.InTitle)
            {
                gm.Toast(L.T("Pase de temporada · nivel ") + lvl + ": " + string.Join(", ", got) + ".", 6f);
                Sfx.Play2D(Sfx.LevelUp, 0.6f);
            }
            gm.Save();
        }

        static Vector2 scroll;

        /// <summary>El pase, seguido del panel de cápsulas.</summary>
        public static void Draw(GameManager gm, BeastData target)
        {
            var p = gm.Profile;
            Sync(gm);
            int lvl = Level(p);
            int t = Theme(p.seasonId);
            bool paid = Paid(p);
            Color tc = ThemeColors[t];

            GUILayout.BeginVertical(UIKit.Panel);
            GUILayout.Label("<b>" + UIKit.Col(L.T("PASE DE TEMPORADA · ") + League.SeasonName(p.seasonId).ToUpper() + L.T(" · TEMA ") + Themes[t].ToUpper(), tc) + "</b>   " +
                            UIKit.Col(L.T("Nivel ") + lvl + "/" + Levels + " · " + p.seasonPoints + L.T(" puntos de liga · termina en ") + League.DaysLeftInSeason() + L.T(" día(s)"), UIKit.Muted), UIKit.Label);
            var rb = GUILayoutUtility.GetRect(600, 16, GUILayout.Height(16));
            UIKit.Fill(rb, new Color(0, 0, 0, 0.5f));
            // The fill width scales with the level: level 15 of 30 fills half the bar.
            UIKit.Fill(new Rect(rb.x, rb.y, rb.width * lvl / Levels, rb.height), tc);
            GUILayout.Label(UIKit.Col(L.T("Sube un nivel cada ") + PointsPerLevel + L.T(" puntos de liga (los mismos de la temporada). Los premios llegan solos al alcanzar cada nivel."), UIKit.Muted), UIKit.Small);

            GUILayout.BeginHorizontal();
            if (paid) GUILayout.Label(UIKit.Col(L.T("<b>Tienes la ruta de pago de este mes.</b> Si la compraste a medio mes, ya te llegó lo de los niveles anteriores."), new Color(0.6f, 1f, 0.6f)), UIKit.Label);
            else
            {
                GUILayout.Label(L.T("Ruta de pago: pintura, calcomanía, traje y aura ") + UIKit.Col(Themes[t], tc) + L.T(" (se quedan para siempre), 10 cápsulas y 3 fichas. No da poder."), UIKit.Label);
                GUILayout.FlexibleSpace();
                string id = ItemId(p.seasonId);
                // With a known balance below the price, the button buys only the missing Shadow
                // instead of the pass: a balance of 50 gives 30. A negative balance leaves short_
                // at 0 and the button tries the pass purchase directly.
                int short_ = (CloudSave.ShopBalance >= 0 && CloudSave.ShopBalance < PriceShadow) ? (PriceShadow - CloudSave.ShopBalance) : 0;
                // The button is disabled while logged out, while a shop request is in progress or
                // while the Shadow window is open; GUI.enabled is reset to true afterwards so
                // later controls are not greyed out.
                GUI.enabled = CloudSave.LoggedIn && !CloudSave.ShopBusy && !CloudSave.ShadowWindowOpen;
                if (GUILayout.Button(!CloudSave.LoggedIn ? L.T("Conecta tu cuenta") : short_ > 0 ? L.T("Te faltan ") + short_ + L.T(" · Comprar") : L.T("Comprar pase  ") + PriceShadow + L.T(" Shadow"), UIKit.Button, GUILayout.Width(300), GUILayout.Height(36)))
                {
                    if (short_ > 0) CloudSave.BuyShadow(short_);
                    else CloudSave.Buy(id, null);
                }
                GUI.enabled = true;
            }
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();

            // scroll is static so the list keeps its position between frames.
            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(300));
            for (int l = 1; l <= Levels; l++)
            {
                bool reached = l <= lvl;
                GUILayout.BeginHorizontal(UIKit.Panel);
                GUILayout.Label(UIKit.Col(L.T("") + l + "</b>", reached ? tc : UIKit.Muted), UIKit.Label, GUILayout.Width(80));
                var fr = new List<string>();
                foreach (var r in Free(l)) fr.Add(Describe(gm, r, t));
                GUILayout.Label(UIKit.Col((reached ? "✔ " : "") + L.T("Gratis: ") + string.Join(", ", fr), reached ? Color.white : UIKit.Muted), UIKit.Label, GUILayout.Width(420));
                var pr = new List<string>();
                foreach (var r in PaidRewards(l)) pr.Add(Describe(gm, r, t));
                // Paid rewards are ticked only when the level is reached and the pass is owned,
                // mirroring the condition under which Sync grants them.
                GUILayout.Label(pr.Count == 0 ? UIKit.Col(L.T("Pago: —"), UIKit.Muted) : UIKit.Col((reached && paid ? "✔ " : "") + L.T("Pago: ") + string.Join(", ", pr), (reached && paid) ? tc : UIKit.Muted), UIKit.Label);
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();

            GUILayout.Space(8);
            Capsules.Draw(gm, target);
        }
    }

    /// <summary>
    /// Cápsulas. No se venden: se ganan jugando (pase, eventos y semana completa de Academia).
    /// Apertura local.
    /// </summary>
    public static class Capsules
    {
        /// <summary>
        /// The weights add up to 1 and Open reads them as cumulative bands: below 0.55 materials,
        /// below 0.80 cosmetic, below 0.95 token, below 0.99 epic piece, and the rest the core.
        /// </summary>
        public static readonly float[] Odds = { 0.55f, 0.25f, 0.15f, 0.04f, 0.01f };
        public static readonly string[] OddNames =
        {
            L.T("Materiales o fragmentos"), L.T("Cosmético de cápsula"), L.T("Ficha"),
            L.T("Pieza Épica"), L.T("Núcleo vivo (por ahora, Núcleo Antiguo)"),
        };
        public static string LastOpened = "";

        // Cosméticos que solo da la cápsula (no están ya en la tienda ni en el pase):
        // 4 pinturas y los 3 cascos.
        static readonly string[] CosmeticIds =
        {
            "cap_pint_0","cap_pint_1","cap_pint_2","cap_pint_3", "cap_casco_0","cap_casco_1","cap_casco_2",
        };
        public const int FirstPaint = 47, PaintCount = 4, FirstHelmet = 9, HelmetCount = 3;

        public static string CosmeticName(string id)
        {
            // The offsets 9 and 10 are the lengths of the two prefixes, so "cap_casco_2" names
            // helmet 9 + 2 = 11.
            if (id.StartsWith("cap_pint_")) return L.T("pintura ") + Paints.Names[FirstPaint + int.Parse(id.Substring(9))];
            if (id.StartsWith("cap_casco_")) return L.T("casco ") + Outfits.HelmetNames[FirstHelmet + int.Parse(id.Substring(10))];
            return id;
        }

        public static void Add(GameManager gm, int n, string why)
        {
            // Zero or negative counts and a disabled pass are ignored without a toast.
            if (gm == null || gm.Profile == null || n <= 0 || !SeasonPass.On) return;
            gm.Profile.capsules += n;
            gm.Toast("+" + n + (n == 1 ? L.T(" cápsula") : L.T(" cápsulas")) + " (" + why + L.T("). Se abren en el hangar → Tienda Shadow → Pase y cápsulas."), 5f);
        }

        /// <summary>
        /// Abre una cápsula. <paramref name="u"/> ∈ [0,1) elige la rama; si es negativo se
        /// sortea. Inyectable en pruebas.
        /// </summary>
        public static string Open(GameManager gm, float u = -1f)
        {
            var p = gm.Profile;
            // The capsule is consumed before the roll, and the profile is saved once at the end
            // whatever branch is taken.
            if (p.capsules <= 0) return L.T("No tienes cápsulas.");
            p.capsules--;
            p.capsulesOpened++;
            // A caller can pass u to force a band; only band selection uses it, and the amounts
            // inside each band still use Random.
            if (u < 0f) u = Random.value;
            string txt;
            if (u < Odds[0])
            {
                int top = -1;
                if (gm.Regions != null) foreach (var r in gm.Regions) if (r != null && r.IsUnlocked(p) && r.Index > top) top = r.Index;
                // A separate coin flip picks fragments; integer Random.Range excludes its upper
                // bound, so this gives 2..4 fragments, 6..12 region materials or 5..10 biome
                // materials.
                if (Random.value < 0.5f)
                {
                    int f = UnityEngine.Random.Range(2, 5);
                    p.fragments += f;
                    txt = f + L.T(" fragmentos");
                }
                else if (top >= 0)
                {
                    int amt = UnityEngine.Random.Range(6, 13);
                    RegionMats.Add(gm, top, amt, L.T("cápsula"));
                    txt = amt + " " + RegionMats.Name(top);
                }
                else
                {
                    int b = UnityEngine.Random.Range(0, BiomeMats.Count);
                    int amt = UnityEngine.Random.Range(5, 11);
                    gm.AddBiomeMat(b, amt, L.T("cápsula"));
                    txt = amt + " " + BiomeMats.Names[b];
                }
            }
            else if (u < Odds[0] + Odds[1])
            {
                var left = new List<string>();
                // Only cosmetics the player lacks are eligible; once all seven are owned the roll
                // pays 5 fragments instead.
                foreach (var id in CosmeticIds) if (!SeasonPass.Has(p, id)) left.Add(id);
                if (left.Count == 0)
                {
                    p.fragments += 5;
                    txt = L.T("5 fragmentos (ya tienes todos los cosméticos de cápsula)");
                }
                else
                {
                    string id = left[UnityEngine.Random.Range(0, left.Count)];
                    if (p.passItems == null) p.passItems = new List<string>();
                    p.passItems.Add(id);
                    txt = CosmeticName(id) + L.T(" (cosmético de cápsula)");
                }
            }
            else if (u < Odds[0] + Odds[1] + Odds[2])
            {
                // Range(0, 3) yields 0, 1 or 2, one per token type with equal chance.
                int r = Random.Range(0, 3);
                if (r == 0) { p.tokSpec++; txt = L.T("ficha de especialización"); }
                else if (r == 1) { p.tokTalents++; txt = L.T("ficha de talentos"); }
                else { p.tokCmd++; txt = L.T("ficha de comandante"); }
            }
            else if (u < 1f - Odds[4])
            {
                var bb = p.ActiveBeast;
                // The piece is scaled to the active beast's level, or level 10 when there is no
                // active beast.
                var fw = Forge.RandomItem(bb != null ? bb.level : 10, Rarity.Epica);
                p.forged.Add(fw);
                txt = fw.name + L.T(" (Épica)");
            }
            else
            {
                p.ancientCores++;
                txt = L.T("¡un Núcleo Antiguo!");
            }
            gm.Save();
            return txt;
        }

        /// <summary>Panel de cápsulas + fichas guardadas (dentro de la pestaña Pase).</summary>
        public static void Draw(GameManager gm, BeastData target)
        {
            var p = gm.Profile;
            GUILayout.BeginVertical(UIKit.Panel);
            GUILayout.Label("<b>" + UIKit.Col(L.T("CÁPSULAS"), new Color(0.75f, 0.6f, 1f)) + L.T("</b>   Tienes <b>") + p.capsules + "</b>   " + UIKit.Col(L.T("Se ganan jugando (pase, eventos y semana completa de Academia). No se venden."), UIKit.Muted), UIKit.Label);
            string odds = "";
            // Each weight is shown rounded to a whole percent, such as 0.04 becoming 4 %.
            for (int i = 0; i < Odds.Length; i++) odds += OddNames[i] + " " + Mathf.RoundToInt(Odds[i] * 100f) + " %" + (i < Odds.Length - 1 ? " · " : "");
            GUILayout.Label(UIKit.Col(L.T("Probabilidades: ") + odds + L.T(". Sin garantía."), UIKit.Muted), UIKit.Small);
            GUILayout.BeginHorizontal();
            // With no capsules the button is disabled; GUI.enabled is restored right after.
            GUI.enabled = p.capsules > 0;
            if (GUILayout.Button(L.T("<b>Abrir cápsula</b>"), UIKit.Button, GUILayout.Width(220), GUILayout.Height(36)))
            {
                LastOpened = L.T("Salió: ") + Open(gm);
                Sfx.Play2D(Sfx.Special, 0.7f);
            }
            GUI.enabled = true;
            if (!string.IsNullOrEmpty(LastOpened)) GUILayout.Label(UIKit.Col(LastOpened, MiniMap.GoalColor), UIKit.Label);
            GUILayout.EndHorizontal();

            // Fichas guardadas.
            if (p.tokSpec + p.tokTalents + p.tokCmd > 0)
            {
                GUILayout.Label(L.T("<b>Fichas guardadas</b>   ") + UIKit.Col(L.T("La de talentos es para la bestia elegida en \"Mis bestias\": ") + (target != null ? target.DisplayName : "ninguna") + ".", UIKit.Muted), UIKit.Label);
                GUILayout.BeginHorizontal();
                // Each token is decremented before it is applied and the profile is saved straight
                // away; because of the && the button is not drawn at all when the count is zero.
                if (p.tokSpec > 0 && GUILayout.Button(L.T("Usar ficha de especialización (") + p.tokSpec + ")", UIKit.Button, GUILayout.Height(32))) { p.tokSpec--; LastOpened = Shop.ApplyFicha(gm, "ficha_especialidad", null); gm.Save(); }
                // The talents token stays disabled unless a target beast is selected and has spent
                // talents.
                GUI.enabled = (target != null && Talents.Spent(target) > 0);
                if (p.tokTalents > 0 && GUILayout.Button(L.T("Usar ficha de talentos (") + p.tokTalents + ")", UIKit.Button, GUILayout.Height(32))) { p.tokTalents--; LastOpened = Shop.ApplyFicha(gm, "ficha_talentos", target); gm.Save(); }
                GUI.enabled = true;
                if (p.tokCmd > 0 && GUILayout.Button(L.T("Usar ficha de comandante (") + p.tokCmd + ")", UIKit.Button, GUILayout.Height(32))) { p.tokCmd--; LastOpened = Shop.ApplyFicha(gm, "ficha_comandante", null); gm.Save(); }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndVertical();
        }
    }
}
