/*
 * Runs a night-only hunting loop. Update watches SkySystem.IsNight for dusk and dawn edges. At
 * dusk it arms a random countdown that spawns one legendary nocturnal alpha near the player, and
 * at dawn it removes that alpha; during the day it periodically clears distant wild beasts of the
 * nocturnal species. Night kills earn lunar essence through the static OnKill hook, the alpha's
 * Died event pays a bigger reward, and the static Buy spends essence on offers. The alpha field is
 * the state that spawning, death, dawn and TryGetMarker share.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MecaBestias
{
    /// <summary>
    /// Reacción a la hora del día (exprimir que lo sea):
    /// de noche salen mutaciones sombrías a cazar (más poder y loot) y, sólo cuando es de noche,
    /// puede aparecer un Alfa Nocturno (la cima de la noche). El jugador las busca —y se las
    /// paga— con Esencia lunar, moneda que sólo da la noche: no se farmea de día.
    /// </summary>
    public class NightHunt : MonoBehaviour
    {
        /// <summary>
        /// OfferNames, OfferCost and the switch in Buy share indexes 0 to 2, so a new offer needs
        /// an entry in all three.
        /// </summary>
        public static readonly string[] OfferNames =
        {
            L.T("2 fragmentos"),
            L.T("Pieza Épica de tu nivel"),
            L.T("Reliquia al azar (o pieza Legendaria)")
        };
        public static readonly int[] OfferCost = { 8, 20, 45 };

        /// <summary>
        /// Both the night-hunt feature and the day/night feature must be on.
        /// </summary>
        public static bool Enabled => Content.On(Content.Feature.CaceriaNocturna) &&
                                      Content.On(Content.Feature.DiaNoche);

        /// <summary>
        /// Previous frame's night state; comparing it with the current state detects dusk and dawn.
        /// </summary>
        bool wasNight;
        /// <summary>
        /// Daytime sweep countdown; it keeps falling at night, so the first daytime frame sweeps at
        /// once.
        /// </summary>
        float tick;
        /// <summary>
        /// Seconds until the alpha spawns; -1 means disarmed, and it only counts down while
        /// positive.
        /// </summary>
        float alphaTimer = -1f;
        BeastController alpha;

        /// <summary>
        /// Reports a position only while the alpha exists and is alive.
        /// </summary>
        public bool TryGetMarker(out Vector3 pos)
        {
            pos = Vector3.zero;
            if (alpha == null || !alpha.IsAlive) return false;
            pos = alpha.transform.position;
            return true;
        }

        void Update()
        {
            var gm = GameManager.Instance;
            // This early return also skips updating wasNight, so a transition during the title
            // screen is caught on the next active frame.
            if (gm == null || gm.World == null || gm.Profile == null || gm.InTitle || !Enabled) return;
            bool night = SkySystem.IsNight;
            if (night && !wasNight)
            {
                alphaTimer = UnityEngine.Random.Range(30f, 60f);
                gm.Say(L.T("Cae la noche: las Umbras salen a cazar y cada derribo nocturno da Esencia lunar. Dicen que un Alfa Nocturno ronda por aquí..."), 8f);
            }
            if (!night && wasNight) Dawn(gm);
            wasNight = night;
            // Inside an arena or with nothing deployed the countdown pauses rather than resets.
            // Once it reaches zero it stays disarmed, so at most one alpha spawns per night unless
            // the retry below rearms it.
            if (night && alphaTimer > 0f && !gm.InArena && gm.Deployed != null)
            {
                alphaTimer -= Time.deltaTime;
                if (alphaTimer <= 0f) SpawnAlpha(gm);
            }
            // De día no rondan las mutaciones nocturnas: se van por luz propia.
            tick -= Time.deltaTime;
            if (!night && tick <= 0f && gm.Spawner != null)
            {
                tick = 3f;
                SpeciesDef nd = Catalog.Nocturnal();
                if (nd == null) return;
                Vector3 ppos = gm.PlayerPosition;
                foreach (var wb in gm.Spawner.All())
                {
                    // Skips non-wild beasts, other species and legendary ones.
                    if (wb == null || wb.team != Team.Wild || wb.data.speciesId != nd.id || wb.legendary) continue;
                    // Only beasts at least 70 units from the player are removed.
                    if (Vector3.Distance(wb.transform.position, ppos) < 70f) continue;
                    var ai = wb.GetComponent<WildBeastAI>();
                    if (ai != null && ai.nativeOfInstance) continue; // las nativas de la instancia no se esfuman
                    Effects.Spark(wb.transform.position + Vector3.up * 2f, new Color(0.6f, 0.3f, 1f), 3f, 0.5f);
                    Destroy(wb.gameObject);
                }
            }
        }

        void SpawnAlpha(GameManager gm)
        {
            SpeciesDef nd = Catalog.Nocturnal();
            if (nd == null || alpha != null) return;
            // Example: threat level 12 gives 15, and with no active beast the base 8 gives 11; the
            // result is clamped between the species' minLevel and 30.
            int lv = Mathf.Clamp((gm.Profile.ActiveBeast != null ? GameManager.Instance.ThreatLevel : 8) + 3,
                                 nd.minLevel, 30);
            // Up to ten random points 160 to 220 units away, kept inside ±500. Points within 80 of
            // a town or with ground below water level plus 0.5 are rejected.
            for (int tries = 0; tries < 10; tries++)
            {
                float ang = UnityEngine.Random.value * Mathf.PI * 2f;
                Vector3 pos = gm.PlayerPosition + new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) *
                              UnityEngine.Random.Range(160f, 220f);
                pos.x = Mathf.Clamp(pos.x, -500f, 500f);
                pos.z = Mathf.Clamp(pos.z, -500f, 500f);
                if (gm.IsInTown(pos, 80f)) continue;
                float g = gm.GroundHeight(pos);
                if (g < gm.World.waterLevel + 0.5f) continue;
                pos.y = g + 1f;
                // The static flag is set immediately before SpawnExtra, with nothing in between.
                BeastController.nextSpawnIsLegendary = true;
                alpha = gm.Spawner.SpawnExtra(pos, lv, nd.id, elite: false,
                    trait: UnityEngine.Random.Range(1, 4), arena: false);
                alpha.gameObject.name = "AlfaNocturno";
                alpha.noTame = true;
                alpha.Enrage(1.15f);
                alpha.Died += OnAlphaDied;
                gm.Toast(L.T("¡Un ALFA NOCTURNO apareció! Búscalo con la brújula (violeta)."), 5f);
                Sfx.Play2D(Sfx.Special, 1f);
                return;
            }
            // If all ten points fail, it tries again after 20 seconds while night lasts.
            alphaTimer = 20f; // sin hueco ahora; reintenta en breve
        }

        void OnAlphaDied(BeastController b, object src)
        {
            var gm = GameManager.Instance;
            if (gm == null) return;
            var p = gm.Profile;
            p.nightAlphas++;
            p.lunarEssence += 10;
            // When Drop returns null, the message shows Forge.Consuelo's text instead.
            var item = Forge.Drop(b.data.level, 0.1f, 0f, 98f, 2f, 0f); // drop aparte, raro
            if (item != null) p.forged.Add(item);
            string drop = item != null ? item.name + " (" + Forge.RarityName(item.Rarity) + ")"
                                       : Forge.Consuelo(gm, b.data.level, 1.5f);
            League.AddPoints(gm, 120, L.T("alfa nocturno"));
            gm.Say(L.T("¡Cayó el Alfa Nocturno! +10 Esencia lunar y ") + drop + ".", 8f, legendary: true);
            alpha = null;
            gm.Save();
        }

        void Dawn(GameManager gm)
        {
            // Disarms any pending countdown so no alpha spawns in daylight; the next dusk rearms
            // it.
            alphaTimer = -1f;
            if (alpha != null && alpha.IsAlive)
            {
                Effects.Spark(alpha.transform.position + Vector3.up * 2f, new Color(0.6f, 0.3f, 1f), 5f, 0.6f);
                Destroy(alpha.gameObject);
                gm.Toast(L.T("Amaneció: el Alfa Nocturno se fundió con las sombras."), 4f);
            }
            alpha = null;
        }

        public static void OnKill(GameManager gm, BeastController wild, ref string msg)
        {
            // No essence during the day, inside an arena, or for a null beast.
            if (!Enabled || !SkySystem.IsNight || gm.InArena || wild == null) return;
            SpeciesDef nd = Catalog.Nocturnal();
            // Example: an elite of the nocturnal species gives 1+2+1 = 4; any other non-elite kill
            // gives 1.
            int essence = 1;
            if (nd != null && wild.data.speciesId == nd.id) essence += 2;
            if (wild.elite) essence += 1;
            gm.Profile.lunarEssence += essence;
            msg += "  +" + essence + L.T(" esencia lunar");
        }

        public static void Buy(GameManager gm, int offer)
        {
            var p = gm.Profile;
            // An invalid index or too little essence returns without spending anything.
            if (offer < 0 || offer >= OfferCost.Length || p.lunarEssence < OfferCost[offer]) return;
            p.lunarEssence -= OfferCost[offer];
            var b = p.ActiveBeast;
            // With no active beast, rewards are rolled at level 10.
            int lv = b != null ? b.level : 10;
            switch (offer)
            {
                case 0:
                    p.fragments += 2;
                    gm.Toast(L.T("+2 fragmentos."), 3f);
                    break;
                case 1:
                    var ep = Forge.RandomItem(lv, Rarity.Epica);
                    p.forged.Add(ep);
                    gm.Toast(L.T("Recibiste ") + ep.name + L.T(" (Épica)."), 4f);
                    break;
                default:
                    // Si la reliquia sale repetida, se avisa; sin reliquia, pieza Legendaria.
                    string relicMsg = Content.On(Content.Feature.Reliquias) ? Relics.Grant(gm) : "";
                    if (relicMsg.StartsWith(L.T("reliquia repetida ("))) gm.Toast(relicMsg, 4f);
                    if (string.IsNullOrEmpty(relicMsg))
                    {
                        var lg = Forge.RandomItem(lv, Rarity.Legendaria);
                        p.forged.Add(lg);
                        gm.Toast(L.T("Recibiste ") + lg.name + L.T(" (Legendaria)."), 4f);
                    }
                    break;
            }
            // The coin sound and save run after every successful purchase.
            Sfx.Play2D(Sfx.Coin, 1f);
            gm.Save();
        }
    }
}
