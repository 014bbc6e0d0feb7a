/*
 * Tracks the player's standing with three camp factions and drives the camp panel. Per-camp
 * progress lives in CampState objects kept in the profile and fetched or lazily created through
 * State. RepLevel turns reputation points into a rank that gates the trade discount, the paint
 * unlock and the weapon reward. Update watches the player's position every frame to find a nearby
 * merchant and, twice a second, to mark camps discovered, while OnKill advances kill contracts
 * when given a defeated beast. OnGUI draws the panel for OpenIndex but only queues button actions
 * in pending, which LateUpdate runs after the GUI pass.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// Los tres campamentos: puestos en los bordes del mapa (uno en cada bioma),
    /// cada uno de una facción con su mercader. Todos son zona segura (sin combate:
    /// ni jugador ni bestias pueden hacer daño dentro). Con los contratos se sube
    /// de rango y cada uno da algo único:
    /// comercio, pintura de la facción y un arma legendaria de regalo.
    /// </summary>
    [Serializable] public class CampState
    {
        /// <summary>
        /// Camp number in the world lists and in the faction arrays; State matches entries by this
        /// value, not by list position.
        /// </summary>
        public int index;
        public bool discovered;
        /// <summary>
        /// Raw reputation points; RepLevel turns them into a rank by counting the RepLevels
        /// thresholds reached.
        /// </summary>
        public int rep;
        /// <summary>
        /// -1 means there is no contract yet; EnsureContract replaces it with a random kind.
        /// </summary>
        public int contractKind = -1;            // 0 derrotar · 1 entregar materiales · 2 derrotar especie salvaje
        public int contractCount;
        /// <summary>
        /// Only OnKill raises this, and only for kinds 0 and 2; material contracts leave it at zero
        /// and check the stock instead.
        /// </summary>
        public int contractProgress;
        public bool paintUnlocked;
        public bool weaponClaimed;
    }

    public class CampSystem : MonoBehaviour
    {
        /// <summary>
        /// These arrays are indexed by camp number 0–2, so they must keep the same order as the
        /// world's camp list.
        /// </summary>
        public static readonly string[] Factions = { L.T("Clan Ámbar"), L.T("Forjadores de Brasa"), L.T("Guardia Boreal") };
        public static readonly string[] CampNames = { L.T("Campamento del Clan Ámbar"), L.T("Forja de Brasa"), L.T("Puesto Boreal") };
        public static readonly string[] Merchants = { L.T("Sabia Zahra"), L.T("Maestro Vulkan"), L.T("Capitana Ylva") };
        public static readonly Color[] Colors = { new Color(1f, .75f, .25f), new Color(1f, .38f, .1f), new Color(.5f, .85f, 1f) };
        /// <summary>
        /// Points needed for ranks 1–3; a rep of 350 passes 100 and 300, giving rank 2.
        /// </summary>
        public static readonly int[] RepLevels = { 100, 300, 600 };
        /// <summary>
        /// Has one more entry than RepLevels because rank 0 also needs a name.
        /// </summary>
        public static readonly string[] RepNames = { L.T("Desconocido"), L.T("Conocido"), L.T("Aliado"), L.T("Héroe") };
        static readonly int[] PaintFor = { 9, 10, 11 };  // Cícadas, Magma, Escarchado
        public const float SafeRadius = 32f;             // zona segura: sin combate
        public const float TalkRadius = 6f;
        public const float TravelCost = 100f;
        public const int SellPrice = 40;
        public const int BuyPrice = 160;
        public const int TradeRatio = 3;                 // 3 materiales de otro bioma → 1 propio

        // Coste del viaje rápido: el Comandante rebajado.
        public static int TravelCostFor(PlayerProfile p) => Mathf.RoundToInt(TravelCost * Commander.TravelMult(p));

        public int OpenIndex { get; private set; } = -1;   // campamento visitado (-1 nada)
        public int NearIndex { get; private set; } = -1;   // campamento cuyo mercader tienes cerca

        /// <summary>
        /// Countdown to the next discovery check; resetting it to 0.5 s makes the camp scan run
        /// twice a second rather than every frame.
        /// </summary>
        float checkT;
        Vector2 scroll;
        /// <summary>
        /// Holds at most one queued action; a later click before LateUpdate overwrites an earlier
        /// one.
        /// </summary>
        System.Action pending;          // acción del panel (se aplica fuera del layout)

        public bool IsOpen => OpenIndex >= 0;

        /// <summary>
        /// Returns the profile's entry for camp i, creating the list and the entry on first use, so
        /// callers always get a live object whose changes persist with the profile.
        /// </summary>
        public static CampState State(PlayerProfile p, int i)
        {
            if (p.camps == null) p.camps = new List<CampState>();
            foreach (var c in p.camps) if (c.index == i) return c;
            var s = new CampState { index = i };
            p.camps.Add(s);
            return s;
        }

        /// <summary>
        /// Counts the thresholds reached, so the result is 0–3; rep 650 passes all three and gives
        /// 3.
        /// </summary>
        public static int RepLevel(CampState c)
        {
            int l = 0;
            foreach (int t in RepLevels) if (c.rep >= t) l++;
            return l;
        }

        /// <summary>
        /// Only the buy price uses this; the sell price and trade ratio are fixed. At rank 1 or
        /// above, buying costs 160 × 0.9 = 144.
        /// </summary>
        public static float Discount(CampState c) => RepLevel(c) >= 1 ? 0.9f : 1f;

        /// <summary>¿El punto está en la zona segura de algún campamento?</summary>
        public static bool InSafeZone(WorldInfo w, Vector3 p, float margin = 0f)
        {
            if (w == null) return false;
            // Uses horizontal distance only and compares squared values to avoid a square root;
            // with margin 4 the radius is 36 and the test is dx² + dz² < 1296.
            for (int i = 0; i < w.camps.Count; i++)
            {
                // Campamento sitiado: sin zona segura.
                if (i == CampDefense.AttackedCamp) continue;
                var c = w.camps[i];
                float dx = p.x - c.x, dz = p.z - c.z;
                float r = SafeRadius + margin;
                if (dx * dx + dz * dz < r * r) return true;
            }
            return false;
        }

        void Update()
        {
            var gm = GameManager.Instance;
            // No checks run on the title screen or before the world and profile exist.
            if (gm == null || gm.World == null || gm.Profile == null || gm.InTitle) return;
            var p = gm.PlayerPosition;

            // ¿Cerca de algún mercader? (más amplio si pilota)
            NearIndex = -1;
            // Piloting widens the reach by the deployed machine's radius plus 2, so a radius of 3
            // gives 3 + 6 + 2 = 11. NearIndex is reset just before this, every frame.
            float talk = (gm.Piloting && gm.Deployed != null) ? gm.Deployed.Radius + TalkRadius + 2f : TalkRadius;
            for (int i = 0; i < gm.World.camps.Count; i++)
            {
                // campMerchants is read with the camp count, so it needs one entry per camp; if
                // several merchants are in range, the highest index wins.
                var m = gm.World.campMerchants[i];
                var d = (p - m); d.y = 0f;
                if (d.magnitude < talk) NearIndex = i;
            }

            checkT -= Time.deltaTime;
            if (checkT > 0f) return;
            checkT = .5f;
            for (int i = 0; i < gm.World.camps.Count; i++)
            {
                var d = p - gm.World.camps[i]; d.y = 0f;
                // Discovery uses the safe radius, so entering the zone is enough; the
                // attacked-camp exclusion in InSafeZone does not apply here.
                if (d.magnitude > SafeRadius) continue;
                var c = State(gm.Profile, i);
                // Runs once per camp: it sets discovered, rolls the first contract, announces the
                // camp and saves.
                if (!c.discovered)
                {
                    c.discovered = true;
                    EnsureContract(c);
                    gm.Toast(L.T("Descubriste: ") + CampNames[i] + " (" + Factions[i] + L.T("). Zona segura, comercio, contratos y viaje rápido."), 7f);
                    Sfx.Play2D(Sfx.Mission, 1f);
                    gm.Save();
                }
            }
        }

        /// <summary>
        /// Opening rolls a contract if none exists, frees the cursor for the panel and clears the
        /// deployed machine's input.
        /// </summary>
        public void Open(GameManager gm, int i)
        {
            OpenIndex = i;
            EnsureContract(State(gm.Profile, i));
            gm.SetCursorLocked(false);
            if (gm.Deployed != null) gm.Deployed.input.Clear();
        }

        /// <summary>
        /// Closing relocks the cursor and saves, which persists the trades made in the panel.
        /// </summary>
        public void Close(GameManager gm)
        {
            OpenIndex = -1;
            gm.SetCursorLocked(true);
            gm.Save();
        }

        static void EnsureContract(CampState c)
        {
            // An existing contract is kept, so repeated calls are harmless; a new roll happens
            // only after TurnIn sets the kind back to -1.
            if (c.contractKind >= 0) return;
            c.contractKind = UnityEngine.Random.Range(0, 3);
            // Kind 0 needs 8 kills, kind 1 needs 6 materials and kind 2 needs 3 kills.
            c.contractCount = c.contractKind == 0 ? 8 : (c.contractKind == 1 ? 6 : 3);
            c.contractProgress = 0;
        }

        public static string ContractText(int i, CampState c)
        {
            switch (c.contractKind)
            {
                // Biome numbers are the camp index + 1, so camp 0 maps to biome 1; BiomeSpecies
                // below follows the same rule.
                case 0: return L.T("Derrota ") + c.contractCount + L.T(" bestias en ") + WorldGenerator.BiomeNames[i + 1];
                case 1: return L.T("Entrega ") + c.contractCount + " " + BiomeMats.Names[i];
                default:
                    // Falls back to a generic word when the biome has no species.
                    var sp = Catalog.BiomeSpecies(i + 1);
                    return L.T("Derrota ") + c.contractCount + " " + (sp != null ? sp.name : L.T("bestias")) + L.T(" salvajes");
            }
        }

        /// <summary>
        /// The base amount rises by 150 per rank, so rank 2 gives 600 + 300 = 900 before Econ.Cr.
        /// </summary>
        public static int ContractCredits(CampState c) => Econ.Cr(600 + 150 * RepLevel(c));

        /// <summary>Avance de contratos: cada bestia derrotada en su bioma propio cuenta.</summary>
        public static void OnKill(GameManager gm, BeastController wild)
        {
            if (gm.Profile.camps == null) return;
            // BiomeAt minus one gives the camp index of the biome where the beast fell; a result
            // below zero is a biome with no camp.
            float s; int b = (int)WorldGenerator.BiomeAt(wild.transform.position, out s) - 1;
            if (b < 0) return;
            var c = State(gm.Profile, b);
            // Contracts of undiscovered camps do not advance.
            if (!c.discovered) return;
            // Kind 0 counts any beast in that biome and kind 2 only wild-only species native to
            // it; material contracts never count kills.
            bool counts = c.contractKind == 0 || (c.contractKind == 2 && wild.species.wildOnly && wild.species.biome == b + 1);
            // Progress stops at the target, so the completion toast fires only once.
            if (!counts || c.contractProgress >= c.contractCount) return;
            c.contractProgress++;
            if (c.contractProgress >= c.contractCount) gm.Toast(L.T("Contrato de ") + Factions[b] + L.T(" cumplido: vuelve al campamento a cobrarlo."), 5f);
        }

        // --- En el campamento -------------------------------------------------------

        void TurnIn(GameManager gm, int i)
        {
            var p = gm.Profile;
            var c = State(p, i);
            // Material contracts are paid from the stock at turn-in; the other kinds need full
            // progress and return silently otherwise.
            if (c.contractKind == 1)
            {
                BiomeMats.Ensure(p);
                if (p.mats[i] < c.contractCount)
                {
                    gm.Toast(L.T("Te faltan ") + (c.contractCount - p.mats[i]) + L.T(" de ") + BiomeMats.Names[i] + ".", 4f);
                    return;
                }
                p.mats[i] -= c.contractCount;
            }
            else if (c.contractProgress < c.contractCount) return;

            // Rank and payout are read before the +60, so the payout uses the old rank: at rep 80
            // the credits are at rank 0, and the new total of 140 reaches rank 1.
            int prevRep = RepLevel(c);
            int cr = ContractCredits(c);
            c.rep += 60;
            p.credits += cr;
            p.fragments += 1;
            // Clearing the kind lets EnsureContract roll a fresh contract with its progress reset.
            c.contractKind = -1;
            EnsureContract(c);
            Sfx.Play2D(Sfx.Mission, 1f);

            string msg = Merchants[i] + L.T(": ¡Buen trabajo! +") + cr + L.T(" cr, +1 fragmento, +60 reputación con ") + Factions[i] + ".";
            int newRep = RepLevel(c);
            // Each turn-in adds 60, which is less than any gap between thresholds (100, 200, 300),
            // so at most one rank is gained at a time.
            if (newRep > prevRep)
            {
                msg += L.T(" ¡Ahora eres ") + RepNames[newRep] + "!";
                if (newRep == 1) msg += L.T(" (−10% en el comercio)");
                // The paint unlock is stored as a flag when rank 2 is reached; PaintFromFaction
                // reads only this flag.
                if (newRep == 2) { c.paintUnlocked = true; msg += L.T(" (pintura de la facción desbloqueada)"); }
                if (newRep == 3) msg += L.T(" (puedes reclamar el arma de la facción)");
            }
            gm.Toast(msg, 8f);
            gm.Save();
        }

        void ClaimWeapon(GameManager gm, int i)
        {
            var p = gm.Profile;
            var c = State(p, i);
            // Requires rank 3 and allows one claim per camp.
            if (RepLevel(c) < 3 || c.weaponClaimed) return;
            c.weaponClaimed = true;
            // Tipo afín a la temática de la facción (sólo si el comandante activo llega a su nivel;
            // si no, cae a Pulso — siempre usable), ya legendaria y con la infusión de su bioma.
            var beast = p.ActiveBeast;
            // Indexed by camp: laser, missile and rail for camps 0, 1 and 2.
            WeaponType[] types = { WeaponType.Laser, WeaponType.Missile, WeaponType.Rail };
            // Without an active beast, the weapon is made at level 10.
            int lvl = beast != null ? beast.level : 10;
            var t = types[i];
            if (lvl < Forge.TypeMinLevel(t)) t = WeaponType.Pulse;
            var w = Forge.Create(PartSlot.Weapon, t, Rarity.Legendaria, lvl);
            // The infusion id is the camp index + 1, matching the biome numbering.
            w.infusion = i + 1;
            w.name = (i == 0 ? L.T("Aguijón del Clan") : (i == 1 ? L.T("Martillo de Brasa") : L.T("Lanza Boreal"))) + " (" + Forge.TypeName(t) + ")";
            p.forged.Add(w);
            Sfx.Play2D(Sfx.LevelUp, 1f);
            gm.Say(Merchants[i] + L.T(" me entregó ") + w.name + L.T(": Legendaria y ya infundida. ¡Un honor de ") + Factions[i] + "!", 8f, true);
            gm.Save();
        }

        public static void Travel(GameManager gm, int dest)
        {
            var p = gm.Profile;
            // Travel is not allowed from the arena; a negative dest means the town pad, which
            // needs no discovery.
            if (gm.InArena) return;
            if (dest >= 0 && !State(p, dest).discovered) return;
            // The cost comes from the commander multiplier; a multiplier of 0.75 gives round(75) =
            // 75 credits.
            if (p.credits < TravelCostFor(p)) { gm.Toast(L.T("No te alcanza para el viaje (") + TravelCostFor(p) + L.T(" cr)."), 4f); return; }
            int pay = TravelCostFor(p);
            p.credits -= pay;
            // The arrival point is offset from the pad (18 on z) or from the camp centre (10 on x
            // and z), then lifted 1 above the ground.
            Vector3 dst = dest < 0 ? gm.World.padPos + new Vector3(0f, 0f, 18f) : gm.World.camps[dest] + new Vector3(10f, 0f, 10f);
            dst.y = gm.GroundHeight(dst) + 1f;
            // An open hangar is closed, and an open camp panel is closed through Close, which also
            // relocks the cursor and saves.
            if (gm.HangarOpen) gm.CloseHangar();
            var camps = gm.Camps;
            if (camps != null && camps.IsOpen) camps.Close(gm);
            // Pilotando viajas montado.
            if (gm.Piloting && gm.Deployed != null)
                gm.Deployed.TeleportTo(dst, gm.Deployed.transform.rotation);
            else if (gm.Pilot != null)
                gm.Pilot.Teleport(dst, Quaternion.identity);
            // The companion is moved after the player so it lands near the new position.
            gm.PlaceCompanionNearPlayer();
            Effects.Ring(dst, 8f, new Color(.4f, .9f, 1f), 24);
            Sfx.Play2D(Sfx.Special, .6f);
            gm.Toast(L.T("Viaje rápido: ") + (dest < 0 ? L.T("Pueblo") : CampNames[dest]) + " (−" + pay + L.T(" cr)."), 4f);
            gm.Save();
        }

        void LateUpdate()
        {
            // Runs the queued panel action after OnGUI's passes, clearing it first so it runs
            // once; changing the profile during OnGUI could make the layout and repaint passes
            // build different controls.
            if (pending != null) { var f = pending; pending = null; f(); }
        }

        // --- UI ---------------------------------------------------------------------

        void OnGUI()
        {
            if (VideoTour.CleanHud) return;
            var gm = GameManager.Instance;
            if (gm == null || !IsOpen || gm.Profile == null) return;
            UIKit.Begin();
            GUI.depth = 1;
            int i = OpenIndex;
            var p = gm.Profile;
            var c = State(p, i);

            float w = UIKit.W;
            // The panel is 980×820, centred horizontally at y 110; the scroll view gets its height
            // minus 220, which leaves room for the header and the close button.
            var full = new Rect((w - 980f) / 2f, 110, 980, 820);
            UIKit.Fill(new Rect(0, 0, w, UIKit.H), new Color(0, 0, 0, 0.5f));
            GUI.Box(full, GUIContent.none, UIKit.Panel);
            var inner = new Rect(full.x + 24f, full.y + 16f, full.width - 48f, full.height - 32f);
            GUILayout.BeginArea(inner);
            int rep = RepLevel(c);
            GUILayout.Label("<b>" + UIKit.Col(CampNames[i], Colors[i]) + "</b>", UIKit.Title);
            // The next threshold is shown only below rank 3, because RepLevels[rep] would be out
            // of range at rank 3.
            GUILayout.Label(Merchants[i] + " · " + Factions[i] + L.T("   Reputación: ") + UIKit.Col(RepNames[rep] + " (" + c.rep + ")", Colors[i])
                + (rep < RepLevels.Length ? UIKit.Col(L.T("   siguiente rango a ") + RepLevels[rep], Color.gray) : ""), UIKit.Label);
            UIKit.Bar(GUILayoutUtility.GetRect(100f, 14f, GUILayout.ExpandWidth(true)),
                rep >= RepLevels.Length ? 1f : (float)c.rep / RepLevels[rep], Colors[i]);
            GUILayout.Label(UIKit.Col(L.T("Conocido: −10% en el comercio · Aliado: pintura de la facción · Héroe: arma Legendaria infundida de regalo."), Color.gray), UIKit.Small);
            GUILayout.Space(6f);

            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(full.height - 220f));
            // --- Contrato
            GUILayout.BeginVertical(UIKit.Panel);
            GUILayout.Label(L.T("<b>CONTRATO</b>  ") + ContractText(i, c) + "   " + UIKit.Col(c.contractKind == 1 ? L.T("(tienes ") + BiomeMats.Get(p, i) + ")" : c.contractProgress + "/" + c.contractCount, UIKit.Cyan), UIKit.Label);
            GUILayout.Label(UIKit.Col(L.T("Premio: ") + ContractCredits(c) + L.T(" cr, 1 fragmento y 60 de reputación."), Color.gray), UIKit.Small);
            // Uses the same test as TurnIn, but only to grey out the button; TurnIn checks again.
            bool canTurn = c.contractKind == 1 ? BiomeMats.Get(p, i) >= c.contractCount : c.contractProgress >= c.contractCount;
            GUI.enabled = canTurn;
            if (GUILayout.Button(L.T("Entregar contrato"), UIKit.Button, GUILayout.Height(40f))) pending = () => TurnIn(gm, i);
            GUI.enabled = true;
            GUILayout.EndVertical();

            // --- Comercio
            float disc = Discount(c);
            int buy = Mathf.RoundToInt(BuyPrice * disc);
            GUILayout.BeginVertical(UIKit.Panel);
            GUILayout.Label(L.T("<b>COMERCIO</b>  ") + BiomeMats.Inline(p), UIKit.Label);
            GUILayout.BeginHorizontal();
            GUI.enabled = p.credits >= buy;
            if (GUILayout.Button(L.T("Comprar 1 ") + BiomeMats.Short[i] + " (" + buy + L.T(" cr)"), UIKit.Button, GUILayout.Height(38f)))
                pending = () => { if (p.credits >= buy) { p.credits -= buy; p.mats[i]++; Sfx.Play2D(Sfx.Coin); } };
            GUI.enabled = BiomeMats.Get(p, i) > 0;
            if (GUILayout.Button(L.T("Vender 1 ") + BiomeMats.Short[i] + " (+" + SellPrice + L.T(" cr)"), UIKit.Button, GUILayout.Height(38f)))
                pending = () => { if (p.mats[i] > 0) { p.mats[i]--; p.credits += SellPrice; Sfx.Play2D(Sfx.Coin); } };
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // Skips this camp's own material, so each other biome gets its own trade button.
            for (int m = 0; m < BiomeMats.Count; m++)   // cambio intercambiable: 3 de otro bioma → 1 de éste
            {
                if (m == i) continue;
                // A C# for loop shares one variable across all iterations, so it is copied before
                // the closure captures it; without the copy, every button would use the final
                // value.
                int mm = m;
                GUI.enabled = BiomeMats.Get(p, m) >= TradeRatio;
                if (GUILayout.Button(L.T("Cambiar ") + TradeRatio + " " + BiomeMats.Short[m] + " → 1 " + BiomeMats.Short[i], UIKit.Button, GUILayout.Height(38f)))
                    pending = () => { if (p.mats[mm] >= TradeRatio) { p.mats[mm] -= TradeRatio; p.mats[i]++; Sfx.Play2D(Sfx.Coin); } };
                GUI.enabled = true;
            }
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();

            // --- Arma de la facción
            if (rep >= 3 && !c.weaponClaimed)
            {
                GUILayout.BeginVertical(UIKit.Panel);
                GUILayout.Label(L.T("<b>ARMA DE LA FACCIÓN</b>  ") + UIKit.Col(L.T("Legendaria, de tu nivel y con ") + BiomeMats.InfusionNames[i] + ".", Color.gray), UIKit.Label);
                if (GUILayout.Button(L.T("Reclamar"), UIKit.Button, GUILayout.Height(40f))) pending = () => ClaimWeapon(gm, i);
                GUILayout.EndVertical();
            }

            // --- Viaje rápido
            GUILayout.BeginVertical(UIKit.Panel);
            GUILayout.Label(L.T("<b>VIAJE RÁPIDO</b>  ") + UIKit.Col("(" + TravelCostFor(p) + L.T(" cr)"), Color.gray), UIKit.Label);
            GUILayout.BeginHorizontal();
            // One enabled flag covers the town button and every camp button, because they all cost
            // the same.
            GUI.enabled = p.credits >= TravelCostFor(p);
            if (GUILayout.Button(L.T("Pueblo"), UIKit.Button, GUILayout.Height(38f))) pending = () => Travel(gm, -1);
            for (int dst = 0; dst < gm.World.camps.Count; dst++)
            {
                // Lists only discovered camps other than the current one; d below is copied for
                // the same closure reason as mm.
                if (dst == i || !State(p, dst).discovered) continue;
                int d = dst;
                if (GUILayout.Button(CampNames[dst], UIKit.Button, GUILayout.Height(38f))) pending = () => Travel(gm, d);
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            GUILayout.EndScrollView();

            // Closing is queued like the other panel actions.
            if (GUILayout.Button(L.T("Cerrar  [E / Esc]"), UIKit.Button, GUILayout.Height(44f)))
                pending = () => Close(gm);
            GUILayout.EndArea();
        }

        /// <summary>¿Alguna pintura está desbloqueada con tu reputación? (campamento Aliado o superior)</summary>
        public static bool PaintFromFaction(PlayerProfile p, int paint)
        {
            // The bounds check keeps out-of-range indices away from PaintFor; the method returns
            // true if any unlocked camp maps to this paint.
            if (p == null || p.camps == null) return false;
            foreach (var c in p.camps)
                if (c.paintUnlocked && c.index >= 0 && c.index < PaintFor.Length && PaintFor[c.index] == paint) return true;
            return false;
        }
    }
}
