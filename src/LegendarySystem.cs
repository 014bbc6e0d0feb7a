/*
 * Spawns at most one mythical wild beast at a time from a fixed table of four definitions and
 * tracks its end by despawn, death or taming. Update polls on a timer: when none is alive and the
 * active beast is level 8 or higher while piloting, it walks the table and spawns the first
 * untamed, off-cooldown entry whose biome, night and storm conditions hold at the player and that
 * passes a random roll. Spawn places the beast, records it as seen and saves. The fields current
 * and currentDef are shared with OnDied, which drops loot and starts a 30-minute cooldown, and
 * with OnTamed, which records the capture; all three clear current.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    /// Bestias míticas: como mucho UNA viva en el mundo. Aparece en su bioma cuando
    /// se cumplen sus condiciones (noche o tormenta) mientras pilotas, y solo se
    /// puede domar una vez. No aparecen en la Arena.
    public class LegendarySystem : MonoBehaviour
    {
        /// <summary>
        /// Order matters, because Update spawns the first entry that passes every check. Each biome
        /// appears once, so at most one entry can match the player's position. Each paint value is
        /// used both for the wild beast and for the tamed copy.
        /// </summary>
        public static readonly List<LegendaryDef> All = new List<LegendaryDef>
        {
            new LegendaryDef { id = "lumen",    name = L.T("Lumen"),    species = "colmillo", biome = Biome.Pradera,  night = true,
                paint = 3,  hint = L.T("Pradera Central, de noche.") },
            new LegendaryDef { id = "siroco",   name = L.T("Siroco"),   species = "aguijon",  biome = Biome.Desierto, storm = SkySystem.Storm.Arena,
                paint = 9,  hint = L.T("Desierto de Ámbar, durante una tormenta de arena.") },
            new LegendaryDef { id = "krakatoa", name = L.T("Krakatoa"), species = "igneo",    biome = Biome.Volcan,   storm = SkySystem.Storm.Ceniza,
                paint = 10, hint = L.T("Tierras Volcánicas, bajo la lluvia de ceniza.") },
            new LegendaryDef { id = "aurora",   name = L.T("Aurora"),   species = "escarcha", biome = Biome.Tundra,   night = true,
                paint = 11, hint = L.T("Tundra Gris, de noche.") },
        };

        /// <summary>
        /// Set by Spawn and cleared on despawn, death or taming; while it is non-null, Update makes
        /// no new spawn rolls.
        /// </summary>
        private BeastController current;
        /// <summary>
        /// Never cleared, so CurrentDef checks Current before returning it.
        /// </summary>
        private LegendaryDef currentDef;
        /// <summary>
        /// Seconds until the next roll. It counts down only outside the title screen and the Arena,
        /// and only while no legendary exists.
        /// </summary>
        private float checkT = 30f;
        /// <summary>
        /// Maps a legendary id to the Time.time before which it cannot spawn again. It lives only
        /// in memory and is not written to the profile.
        /// </summary>
        private readonly Dictionary<string, float> cooldown = new Dictionary<string, float>();

        /// <summary>
        /// Returns null for a dead beast even while the field still holds its reference.
        /// </summary>
        public BeastController Current => current != null && current.IsAlive ? current : null;
        public LegendaryDef CurrentDef => Current != null ? currentDef : null;

        /// <summary>
        /// A null list on the profile counts as empty, both here and in Seen.
        /// </summary>
        public static bool Tamed(PlayerProfile p, string id) => p.legendaries != null && p.legendaries.Contains(id);
        public static bool Seen(PlayerProfile p, string id) => p.legendariesSeen != null && p.legendariesSeen.Contains(id);

        /// <summary>
        /// All three checks must pass. A storm of Ninguna means no storm is required. For example,
        /// Siroco needs the Desierto biome and an Arena storm at the player's spot, at any hour.
        /// </summary>
        private static bool ConditionsMet(LegendaryDef d, Vector3 pos)
        {
            if (WorldGenerator.BiomeAt(pos, out _) != d.biome) return false;
            if (d.night && !SkySystem.IsNight) return false;
            if (d.storm != SkySystem.Storm.Ninguna && SkySystem.StormHere != d.storm) return false;
            return true;
        }

        // ---------------- comprobación global ----------------

        private void Update()
        {
            var gm = GameManager.Instance;
            if (gm == null || gm.Profile == null || gm.World == null || gm.Spawner == null) return;
            if (gm.InTitle || gm.InArena) return;

            // ¿Ya hay una viva? La quitamos si el jugador está muy lejos de ella
            // y ya no cumple las condiciones.
            if (current != null)
            {
                // Both tests must fail the beast before it is removed: it stays while its
                // conditions still hold at its own position, or while the player is within 120
                // units.
                if (!ConditionsMet(currentDef, current.transform.position)
                    && Vector3.Distance(current.transform.position, gm.PlayerPosition) > 120f)
                {
                    gm.Toast(currentDef.name + L.T(" desapareció en la distancia..."), 5f);
                    Destroy(current.gameObject);
                    current = null;
                }
                // Returning here even when nothing is removed keeps the one-alive rule.
                return;
            }

            checkT -= Time.deltaTime;
            if (checkT > 0f) return;
            bool rastro = Commander.Has(gm.Profile, "do_rastro");
            // The interval resets before the level and piloting checks, so a failed check still
            // waits a full 30 s (with do_rastro) or 45 s.
            checkT = rastro ? 30f : 45f;

            var activa = gm.Profile.ActiveBeast;
            // Spawns require piloting with an active beast of at least level 8.
            if (activa == null || activa.level < 8 || !gm.Piloting) return;

            foreach (var d in All)
            {
                if (Tamed(gm.Profile, d.id)) continue;
                if (cooldown.TryGetValue(d.id, out float cd) && Time.time < cd) continue;
                if (!ConditionsMet(d, gm.PlayerPosition)) continue;
                // Gives a 55% chance with do_rastro and 35% without. A failed roll continues to
                // the later entries, though none of them can share this biome.
                if (Random.value > (rastro ? 0.55f : 0.35f)) continue;
                Spawn(gm, d);
                return;
            }
        }

        /// Prueba: hace aparecer YA la legendaria pendiente del bioma en que estás.
        public void DebugSpawn()
        {
            var gm = GameManager.Instance;
            // Skips the level, piloting, conditions, cooldown and random checks. It still refuses
            // while a legendary exists or inside the Arena.
            if (gm == null || current != null || gm.InArena) return;
            var at = WorldGenerator.BiomeAt(gm.PlayerPosition, out _);
            foreach (var d in All)
                if (d.biome == at && !Tamed(gm.Profile, d.id)) { Spawn(gm, d); return; }
            gm.Toast(L.T("[Prueba] No hay legendaria pendiente en este bioma."), 3f);
        }

        // ---------------- aparicion y fin ----------------

        private void Spawn(GameManager gm, LegendaryDef d)
        {
            Vector3 pos = Vector3.zero;
            bool okSpot = false;
            // Makes up to 12 tries at a random point 90 to 150 units from the player. A point is
            // rejected if it lies within 40 units of a town or if its ground is less than 1 unit
            // above water. Clamping to the ±500 square can bring the point closer than 90 units.
            for (int k = 0; k < 12 && !okSpot; k++)
            {
                float ang = Random.value * Mathf.PI * 2f;
                pos = gm.PlayerPosition + new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * Random.Range(90f, 150f);
                pos.x = Mathf.Clamp(pos.x, -500f, 500f);
                pos.z = Mathf.Clamp(pos.z, -500f, 500f);
                if (gm.IsInTown(pos, 40f)) continue;
                float g = gm.GroundHeight(pos);
                if (g < gm.World.waterLevel + 1f) continue;
                pos.y = g + 1f;
                okSpot = true;
            }
            // If all tries fail, nothing spawns. Update has already reset its timer, so the next
            // try waits a full interval.
            if (!okSpot) return;

            // Level is ThreatLevel + 2, clamped to 10..30. For example, threat 25 gives 27, threat
            // 3 gives 10 and threat 29 gives 30. With no active beast the base is 10, which gives
            // 12.
            int lv = Mathf.Clamp((gm.Profile.ActiveBeast != null ? GameManager.Instance.ThreatLevel : 10) + 2, 10, 30);
            var data = WildSpawner.MakeWildData(lv, d.species);
            // The uid is fixed per legendary, so every spawn of the same one shares it.
            data.uid = "legendaria_" + d.id;           // uid propio
            data.nickname = d.name;
            // The integer overload excludes the maximum, so the trait is 1, 2 or 3.
            data.trait = Random.Range(1, 4);
            // These static fields are set right before BeastController.Spawn, so that call is the
            // next spawn they refer to.
            BeastController.nextSpawnIsLegendary = true;
            BeastController.nextRivalPaint = d.paint; // cada legendaria se ve distinta
            var b = BeastController.Spawn(data, Team.Wild, pos, Quaternion.Euler(0f, Random.value * 360f, 0f), false);
            b.gameObject.name = "Legendaria_" + d.id;
            var ai = b.gameObject.AddComponent<WildBeastAI>();
            ai.Init(pos, false);
            b.Died += gm.OnWildKilled;
            // This handler is added after gm.OnWildKilled, so it runs second.
            b.Died += OnDied;
            gm.Spawner.AdoptExtra(b);
            current = b;
            currentDef = d;

            // The beast is recorded as seen as soon as it spawns, even if the player never reaches
            // it, and the profile is saved below.
            if (gm.Profile.legendariesSeen == null) gm.Profile.legendariesSeen = new List<string>();
            if (!gm.Profile.legendariesSeen.Contains(d.id)) gm.Profile.legendariesSeen.Add(d.id);
            gm.Say(L.T("¡Algo brilla a lo lejos! Es ") + d.name + L.T(", una bestia LEGENDARIA (") + Catalog.GetSpecies(d.species).name
                + " " + L.T("Nv ") + lv + L.T("). Si la debilito y la domo, será mía para siempre."), 9f, true);
            Sfx.Play2D(Sfx.Special);
            gm.Save();
        }

        private void OnDied(BeastController b, object src)
        {
            var gm = GameManager.Instance;
            if (gm == null || currentDef == null) return;
            // The drop may be null; in that case the message names a Forge.Consuelo result
            // instead.
            var drop = Forge.Drop(b.data.level, 0.08f, 0f, 75f, 23f, 2f);
            if (drop != null) gm.Profile.forged.Add(drop);
            string loot = drop != null ? L.T("dejó ") + drop.name + " (" + Forge.RarityName(drop.Rarity) + ")" : L.T("dejó ") + Forge.Consuelo(gm, b.data.level, 2f);
            gm.Say(currentDef.name + L.T(" cayó y se desvaneció... ") + loot + L.T(". Volverá algún día."), 8f, true);
            // Starts an 1800 s (30-minute) cooldown for this id, measured in Time.time.
            cooldown[currentDef.id] = Time.time + 1800f;
            current = null;
            gm.Save();
        }

        public void OnTamed(GameManager gm, BeastController wild, BeastData d)
        {
            // Uses currentDef, so the tamed beast is assumed to be the current legendary. The
            // tamed list makes Update skip this id from then on, so no cooldown is needed.
            if (!wild.legendary || currentDef == null) return;
            if (gm.Profile.legendaries == null) gm.Profile.legendaries = new List<string>();
            gm.Profile.legendaries.Add(currentDef.id);
            d.potential = 0.15f;
            d.nickname = currentDef.name;
            d.paint = currentDef.paint;                    // su pintura única
            // Keeps the tamed level at least one below the wild level; for example, wild 27 and
            // tamed 20 give 26. Purity is then recomputed from that final level.
            d.level = Mathf.Max(d.level, wild.data.level - 1);
            d.purity = Progression.PurityFor(d.level);
            gm.Say(L.T("¡") + currentDef.name + L.T(" es mía! Una bestia legendaria con potencial Perfecto. No hay otra igual."), 9f, true);
            current = null;
        }

        /// Punto de búsqueda (lo usa la brújula del mapa).
        public bool TryGetMarker(out Vector3 pos)
        {
            pos = Vector3.zero;
            // Returns false with a zero position when no legendary is alive.
            if (Current == null) return false;
            pos = current.transform.position;
            return true;
        }
    }
}
