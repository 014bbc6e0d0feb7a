/*
 * Holds three biome materials, the ore veins that drop them, and egg breeding. Material counts
 * live in the profile's mats array, indexed 0 to 2, and match the parallel name, color and
 * infusion arrays. Each vein registers itself in a static list. It takes damage only from
 * player-team beasts or the pilot, and when it breaks it hides, pays out materials and comes back
 * after a timer; an optional key keeps that timer in the profile's cooldowns across sessions.
 * Breeding checks whether a beast can breed, times eggs against GameClock UTC ticks, and rolls the
 * offspring from the two parents stored in an EggState.
 */
using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// Materiales propios de cada bioma, que se sacan de vetas. La forja con material cuesta
    /// 4+2·rareza de material + 200+20·nivel créditos.
    /// </summary>
    public static class BiomeMats
    {
        public const int Count = 3;
        public const int MaxStack = 2;

        /// <summary>
        /// All five arrays are parallel and indexed by material id, which is also the value
        /// ForBiome returns and the mat field of a vein.
        /// </summary>
        public static readonly string[] Names = { L.T("Cristal ámbar"), L.T("Núcleo de magma"), L.T("Hielo eterno") };
        public static readonly string[] Short = { L.T("Ámbar"), L.T("Magma"), L.T("Hielo") };
        public static readonly Color[] Colors = { new Color(1f, 0.75f, 0.25f), new Color(1f, 0.38f, 0.1f), new Color(0.5f, 0.85f, 1f) };
        public static readonly string[] InfusionNames = { L.T("Infusión de Ámbar"), L.T("Infusión de Magma"), L.T("Infusión de Escarcha") };
        public static readonly string[] InfusionDesc = { L.T("+10% vida máxima y +4 defensa"), L.T("+10% potencia de fuego e inmunidad a la lava"), L.T("+15% energía y regeneración, +8% cadencia") };

        public static void Ensure(PlayerProfile p)
        {
            // A null or short array is replaced by one of length Count that keeps the existing
            // counts. A longer array is left untouched.
            if (p.mats == null || p.mats.Length < Count)
            {
                var n = new int[Count];
                if (p.mats != null) for (int i = 0; i < p.mats.Length && i < Count; i++) n[i] = p.mats[i];
                p.mats = n;
            }
        }

        /// <summary>
        /// Returns 0 instead of failing when the profile or array is missing or the index is past
        /// the end.
        /// </summary>
        public static int Get(PlayerProfile p, int i) => p == null || p.mats == null || i >= p.mats.Length ? 0 : p.mats[i];

        /// <summary>Material propio de cada bioma (-1 si no tiene).</summary>
        public static int ForBiome(Biome b)
        {
            // Callers must treat -1 as "no material" before using it as an array index.
            switch (b) { case Biome.Tundra: return 2; case Biome.Volcan: return 1; case Biome.Desierto: return 0; default: return -1; }
        }

        /// <summary>
        /// For example, a weapon of rarity 2 and level 10 costs 8 material and 400 credits.
        /// </summary>
        public static int MatCost(ForgedWeapon w) => 4 + 2 * w.rarity;
        public static int CreditCost(ForgedWeapon w) => 200 + 20 * w.level;

        public static string Inline(PlayerProfile p)
        {
            string s = "";
            // Builds one rich-text line with every material's short name, in its color, followed
            // by its count in bold.
            for (int i = 0; i < Count; i++) s += UIKit.Col(Short[i] + " ", Colors[i]) + "<b>" + Get(p, i) + "</b>   ";
            return s;
        }
    }

    /// <summary>Veta mineral del mapa: solo la dañan el jugador y sus bestias; al romperse da
    /// material y vuelve a salir a los 300 s.</summary>
    public class OreNode : MonoBehaviour, IDamageable
    {
        public int mat;
        float hp = MaxHp;
        public const float MaxHp = 140f;
        public const float RespawnSeconds = 300f;
        /// <summary>
        /// Init adds a vein to this list and OnDestroy removes it, so the list holds only veins
        /// that are initialized and still alive.
        /// </summary>
        public static readonly System.Collections.Generic.List<OreNode> All = new System.Collections.Generic.List<OreNode>();

        float respawnAt;
        bool broken;
        GameObject visual;
        Collider col;
        string cdKey;                    // enfriamiento persistente: sobrevive al cierre del juego
        /// <summary>
        /// The field starts at -1 so that Update syncs as soon as Cooldowns.Epoch holds any other
        /// value.
        /// </summary>
        int cdEpoch = -1;

        /// <summary>Vacía la lista estática de vetas.</summary>
        static void ResetStatics() => All.Clear();

        public void Init(int material, GameObject vis, Collider c, string key = null)
        {
            // An empty key counts as no key, and then the vein keeps only its in-memory respawn
            // timer.
            mat = material; visual = vis; col = c; cdKey = string.IsNullOrEmpty(key) ? null : key;
            All.Add(this);
        }

        void OnDestroy() => All.Remove(this);

        public Team Team => Team.Wild;
        public bool IsAlive => !broken;
        public float AimHeight => 1.4f;
        public string CdKey => cdKey;

        public void TakeDamage(float amount, Vector3 point, object source)
        {
            if (broken) return;
            var bc = source as BeastController;
            // Damage from wild or enemy sources returns early, so only player-team beasts and the
            // pilot can break veins.
            bool fromPlayer = (bc != null && bc.team == Team.Player) || source is PilotController;
            if (!fromPlayer) return;
            var gm0 = GameManager.Instance;
            // The hit is scaled by the commander multiplier when a GameManager exists. With 140 hp
            // and 35 damage at a multiplier of 1, the fourth hit breaks the vein.
            hp -= amount * (gm0 != null ? Commander.VeinDamageMult(gm0.Profile) : 1f);
            Effects.Spark(point, BiomeMats.Colors[mat], 0.7f, 0.15f);
            if (hp <= 0f) Break();
        }

        void SetBroken(bool on, float until)
        {
            broken = on;
            respawnAt = until;
            // Leaving the broken state is the only place hp goes back to full; hiding the visual
            // and disabling the collider makes a broken vein untouchable.
            if (!on) hp = MaxHp;
            if (visual != null) visual.SetActive(!on);
            if (col != null) col.enabled = !on;
        }

        void Break()
        {
            SetBroken(true, Time.time + RespawnSeconds);
            Effects.Spark(transform.position + Vector3.up * 1.2f, BiomeMats.Colors[mat], 3f, 0.4f);
            Sfx.PlayAt(Sfx.Explosion, transform.position, 0.5f, 0.2f);
            var gm = GameManager.Instance;
            if (gm != null)
            {
                // The persistent cooldown is written alongside the local timer, so a restart or
                // resync keeps the vein broken for the rest of the time.
                if (cdKey != null) Cooldowns.Set(gm.Profile, cdKey, RespawnSeconds); // persistente: no revive al cerrar
                // The integer Random.Range gives a base of 2 or 3, which VeinAmount then adjusts.
                // Any note it returns is added to the source label.
                gm.AddBiomeMat(mat, Commander.VeinAmount(gm.Profile, Random.Range(2, 4), out string note), note != null ? L.T("veta, ") + note : L.T("veta"));
                Guilds.Track(gm, Guilds.Task.Vein);
            }
        }

        void Update()
        {
            // A change of epoch makes a keyed vein read its remaining cooldown again from the
            // profile.
            if (cdKey != null && cdEpoch != Cooldowns.Epoch) SyncCooldown();
            if (broken && Time.time >= respawnAt) SetBroken(false, 0f);
        }

        void SyncCooldown()
        {
            var gm = GameManager.Instance;
            // The method returns without updating cdEpoch in the title screen or without a
            // profile, so the sync is tried again on the next frame.
            if (gm == null || gm.Profile == null || gm.InTitle) return;
            cdEpoch = Cooldowns.Epoch;
            float r = Cooldowns.Remaining(gm.Profile, cdKey);
            // A remaining time above zero breaks the vein until now plus that time. Otherwise a
            // broken vein is restored at once.
            if (r > 0f) SetBroken(true, Time.time + r);
            else if (broken) SetBroken(false, 0f);
        }
    }

    [System.Serializable]
    public class EggState
    {
        public string speciesA;
        public string speciesB;
        public int traitA;
        public int traitB;
        public float potA;
        public float potB;
        /// <summary>
        /// UTC ticks of when the egg was laid; Remaining adds HatchTime to this value.
        /// </summary>
        public long startTicks;
        public string parentNames;
    }

    /// <summary>
    /// Cría: dos huevos a la vez, con eclosión en tiempo real: el tiempo corre aunque se
    /// cierre el juego. La cría toma especie y rasgo de uno de los padres al azar (con un 15%
    /// de rasgo aleatorio) y un potencial del intervalo de ambos padres. Nivel mínimo 8.
    /// </summary>
    public static class Breeding
    {
        public const int MinLevel = 8;
        public const int Slots = 2;
        public const int Credits = 1500;
        public const int Fragments = 5;
        public const float HatchMinutes = 60f;
        public const float CooldownHours = 4f;

        /// <summary>
        /// The base of 60 minutes is scaled by the commander multiplier, so a multiplier of 0.5
        /// gives 30 minutes.
        /// </summary>
        public static System.TimeSpan HatchTime => System.TimeSpan.FromMinutes(HatchMinutes * (GameManager.Instance != null ? Commander.HatchMult(GameManager.Instance.Profile) : 1f));

        public static bool OnCooldown(BeastData d) => d.breedReadyTicks > GameClock.UtcNow.Ticks;

        public static string CooldownText(BeastData d)
        {
            var t = System.TimeSpan.FromTicks(d.breedReadyTicks - GameClock.UtcNow.Ticks);
            if (t <= System.TimeSpan.Zero) return "";
            // Two hours and 5 minutes prints "2 h 5 min", and anything under a minute prints "0
            // min".
            return t.TotalHours >= 1 ? ((int)t.TotalHours) + " h " + t.Minutes + " min" : t.Minutes + " min";
        }

        public static bool CanBreed(PlayerProfile p, BeastData d, out string reason)
        {
            // Checks run in the order level, rest, expedition, and the reason comes from the first
            // one that fails.
            if (d.level < MinLevel) { reason = L.T("Nv ") + MinLevel + "+"; return false; }
            if (OnCooldown(d)) { reason = L.T("descansa ") + CooldownText(d); return false; }
            if (Expeditions.IsAway(p, d)) { reason = L.T("de expedición"); return false; }
            reason = "";
            return true;
        }

        public static System.TimeSpan Remaining(EggState e)
        {
            // HatchTime is read on every call, so a change to the multiplier shifts the remaining
            // time of eggs already laid.
            var left = new System.DateTime(e.startTicks, System.DateTimeKind.Utc) + HatchTime - GameClock.UtcNow;
            return left > System.TimeSpan.Zero ? left : System.TimeSpan.Zero;
        }

        public static bool Ready(EggState e) => Remaining(e) <= System.TimeSpan.Zero;

        /// <summary>
        /// With 60 minutes total and 15 left, progress is 1 − 15/60 = 0.75.
        /// </summary>
        public static float Progress(EggState e) => Mathf.Clamp01((float)(1 - Remaining(e).TotalSeconds / HatchTime.TotalSeconds));

        public static string RemainingText(EggState e)
        {
            var left = Remaining(e);
            if (left <= System.TimeSpan.Zero) return L.T("¡Listo para eclosionar!");
            return left.TotalMinutes >= 1 ? ((int)left.TotalMinutes) + " min " + left.Seconds + " s" : left.Seconds + " s";
        }

        /// <summary>Potencial que puede sacar una cría de un cruce: de la media de los padres
        /// -0.02 a +0.06, limitado a ±0.15.</summary>
        public static void PotentialRange(float a, float b, out float min, out float max)
        {
            // Parents at 0.10 and 0.14 give a midpoint of 0.12, a minimum of 0.10, and a maximum
            // of 0.18 that is clamped to 0.15.
            float mid = (a + b) * 0.5f;
            min = Mathf.Clamp(mid - 0.02f, -0.15f, 0.15f);
            max = Mathf.Clamp(mid + 0.06f, -0.15f, 0.15f);
        }

        public static BeastData Hatch(EggState e)
        {
            var gm = GameManager.Instance;
            var p = gm != null ? gm.Profile : null;
            // Herencia: conserva siempre el rasgo de un progenitor y sube la probabilidad de cría rara
            bool herencia = Commander.Has(p, "do_herencia");
            string sp = Random.value < 0.5f ? e.speciesA : e.speciesB;
            // Species and trait are picked independently, so the offspring can get its species
            // from one parent and its trait from the other.
            int trait = Random.value < 0.5f ? e.traitA : e.traitB;
            // The integer Random.Range returns 1 to 3, so a random trait is never 0.
            if (!herencia && Random.value < 0.15f) trait = Random.Range(1, 4);
            PotentialRange(e.potA, e.potB, out var mn, out var max);
            float pot = Random.Range(mn, max) + Commander.OffspringPotential(p);
            bool raro = Random.value < (herencia ? 0.20f : 0.10f);
            if (raro) pot += 0.05f;
            // The potential is rounded to hundredths and then clamped; for example, 0.123 becomes
            // 0.12, and 0.21 becomes 0.15.
            pot = Mathf.Clamp(Mathf.Round(pot * 100) / 100f, -0.15f, 0.15f);
            var def = Catalog.GetSpecies(sp);
            bool shiny = Commander.Has(p, "do_mezcla") && Random.value < 0.05f; // mezcla: 5% de cría brillante
            int hatchLv = Commander.Has(p, "do_nivel5") ? 5 : 1;                // la cría nace ya en Nv5
            // The offspring starts tamed with full health and 20 sync, under a fresh 32-digit hex
            // GUID; its nickname marks a rare roll with "*" and a shiny one with "★".
            return new BeastData
            {
                uid = System.Guid.NewGuid().ToString("N"),
                speciesId = sp,
                level = hatchLv,
                purity = 1,
                trait = trait,
                potential = pot,
                tamed = true,
                sync = 20f,
                hpFraction = 1f,
                shiny = shiny,
                nickname = def.name + L.T(" cría") + (raro ? " *" : "") + (shiny ? " ★" : ""),
            };
        }
    }
}
