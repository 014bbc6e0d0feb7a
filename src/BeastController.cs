/*
 * Runs one mech beast as a Unity component: movement and gravity through its CharacterController,
 * weapon fire, three player ability slots, archetype combos, melee, dodge and block, breakable
 * parts, and status effects with their particle visuals. Each frame Update counts down its timers
 * and calls TickStatus, TickAbilities, TickDefense, TickMelee, TickTerrain and TickCombo in that
 * order. It then computes speed, jumping and water, moves the controller, animates, fires, handles
 * abilities and clears the one-shot input flags. Incoming damage enters through TakeDamage, which
 * runs DefendDodgeBlock, then DefendAbilities, then part, profile, shield and defense scaling,
 * part breaking and death. Static fields such as Taunter, ComboReadyAt, Pops and the nextSpawnIs
 * flags are shared by all beasts, and the next Setup consumes the spawn flags. Instances come from
 * Spawn, because Update does nothing until Setup has filled cc, stats and rig.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// Setup fetches this controller with GetComponent, and Update returns at once while cc is
    /// null, so the component has to be present; Spawn adds it before this script.
    /// </summary>
    [RequireComponent(typeof(CharacterController))]
    public class BeastController : MonoBehaviour, IDamageable
    {
        // --- Estado de habilidades ---
        readonly float[] slotCd = new float[3];
        /// <summary>
        /// Seconds left on the movement buff; Update multiplies target speed by speedBuffMult only
        /// while this is positive.
        /// </summary>
        float speedBuffT;
        /// <summary>
        /// GiveSpeed overwrites this multiplier even when the new one is smaller, while the timer
        /// keeps the longer of the old and new durations.
        /// </summary>
        float speedBuffMult = 1f;
        /// <summary>
        /// Seconds of invisibility; Hidden is true while this is positive, and abilities, combos,
        /// ultimates and the phantom dodge talent set or extend it.
        /// </summary>
        float invisT;
        /// <summary>
        /// While reflectT is positive, DefendAbilities sends reflectAmt times the already reduced
        /// incoming damage back to an enemy beast source.
        /// </summary>
        float reflectT, reflectAmt;
        /// <summary>
        /// While partBoostT is positive, this beast's hits multiply the target's part damage by 1 +
        /// partBoostAmt inside the target's TakeDamage; for example 0.5 makes part damage 1.5 times
        /// as large.
        /// </summary>
        float partBoostT, partBoostAmt;
        /// <summary>
        /// Any positive value makes DefendAbilities return 0, so TakeDamage stops before parts, hp
        /// or death are touched.
        /// </summary>
        float invulnT;
        /// <summary>
        /// While positive, every enemy beast that damages this one gets Sobrecalentado for 3 s at
        /// 20 damage per second.
        /// </summary>
        float thornsT;
        /// <summary>
        /// While frostSkinT is positive, incoming damage is scaled by 1 - frostSkinAmt and enemy
        /// beast attackers get Congelado for 3 s.
        /// </summary>
        float frostSkinT, frostSkinAmt;
        /// <summary>
        /// Public so that other beasts' Mark ability and combos can set it; DefendAbilities applies
        /// the bonus only when the damage source is on the player side.
        /// </summary>
        public float markT;
        /// <summary>
        /// Added fraction: 0.25 turns a 100 damage player hit into 125 before the later defenses
        /// run.
        /// </summary>
        public float markAmt;
        /// <summary>
        /// One-shot critical flag; the first of Hit or WeaponAbilityMult to see it multiplies by
        /// critMult, clears the flag and puts critMult back to 2.
        /// </summary>
        bool critNext;
        /// <summary>
        /// Raised to 3 by the Doble acecho combo; reset to 2 whenever a pending crit is spent.
        /// </summary>
        float critMult = 2f;
        /// <summary>
        /// True from the Burrow ability until burrowT runs out in TickAbilities, which then shows
        /// the renderers again and fires a nova with burrowDef.
        /// </summary>
        bool burrowed;
        /// <summary>
        /// Set around the reflected TakeDamage call and checked on both beasts, so two reflecting
        /// beasts cannot keep bouncing the same hit back and forth.
        /// </summary>
        bool reflecting;
        /// <summary>
        /// Set around damage-over-time calls into TakeDamage so that DefendDodgeBlock and the
        /// retaliation parts of DefendAbilities are skipped, and so that the hurt sound and the
        /// PlayerHurt listeners can tell periodic damage apart.
        /// </summary>
        bool dotTick;
        float burrowT;
        AbilityDef burrowDef;
        /// <summary>
        /// Dashes still to start for MultiDash; TickAbilities launches the next one once the
        /// current dash has ended and multiDashNext has passed.
        /// </summary>
        int multiDashLeft;
        float multiDashNext;
        /// <summary>
        /// Scales the dash contact damage in Update; TickAbilities puts it back to 1 once no dash
        /// is running or queued.
        /// </summary>
        float dashPower = 1f;
        /// <summary>
        /// Status the current dash puts on each enemy it touches, with duration and damage per
        /// second from the next field; Ninguno means the dash only does contact damage.
        /// </summary>
        MechStatus dashStatus = MechStatus.Ninguno;
        float dashStatusDur, dashStatusDps;
        /// <summary>
        /// When true, each enemy that takes the dash status is also knocked down for 1.5 s; Execute
        /// sets it when the Dash def's value is at least 1.
        /// </summary>
        bool dashKnock;
        /// <summary>
        /// Enemies that already got the dash status, so each one receives it once; Execute clears
        /// the set when a Dash starts.
        /// </summary>
        readonly HashSet<BeastController> dashStatusHits = new HashSet<BeastController>();
        /// <summary>
        /// Extra velocity added to the controller move each frame; TickAbilities pulls it toward
        /// zero at 45 m/s per second, and melee lunges and Knockback overwrite it.
        /// </summary>
        Vector3 knockVel;
        /// <summary>
        /// trailT is the remaining time of the fire trail and trailNext the time the next ground
        /// patch may be dropped, 0.35 s apart.
        /// </summary>
        float trailT, trailNext;
        AbilityDef trailDef;
        float trailDmg;
        /// <summary>
        /// Last decoy made by Decoy, DecoyDash or Swap; Swap trades places with it while it is
        /// still alive.
        /// </summary>
        Decoy myDecoy;
        /// <summary>
        /// Timed ground zones owned by this beast; TickAbilities damages enemies inside every 0.5 s
        /// and destroys each zone's visual when it expires.
        /// </summary>
        readonly List<GroundFx> groundFx = new List<GroundFx>();
        /// <summary>
        /// Delayed explosions owned by this beast; each goes off when Time.time reaches its at
        /// value.
        /// </summary>
        readonly List<Bomb> bombs = new List<Bomb>();
        /// <summary>
        /// Shared result buffer for EnemiesIn; overlaps past 64 colliders in one query are dropped.
        /// </summary>
        static readonly Collider[] abOverlap = new Collider[64];
        /// <summary>
        /// Static, so only one beast holds the taunt at a time; a newer Taunt replaces the older
        /// one, and OnDestroyAbilities clears it if this beast held it.
        /// </summary>
        public static BeastController Taunter;
        public static float TauntUntil;

        // --- Combos y terreno ---
        public static float ComboReadyAt;
        /// <summary>
        /// Countdown to the next home-terrain check; TickTerrain re-evaluates once per second.
        /// </summary>
        float terrainCheckT;
        /// <summary>
        /// Seconds left on the Garras elementales aura; while positive, each beast this one damages
        /// gets elemAura for 3 s through the victim's DefendAbilities.
        /// </summary>
        float elemAuraT;
        MechStatus elemAura = MechStatus.Ninguno;
        /// <summary>
        /// Coraza elemental guard: while guardT is positive, incoming damage is cut by guardAmt and
        /// enemy attackers get guardStatus for 3 s.
        /// </summary>
        float guardT, guardAmt;
        MechStatus guardStatus = MechStatus.Ninguno;
        /// <summary>
        /// Display names in the same order as the Archetype enum values 0 to 4, so an Archetype
        /// cast to int indexes this array.
        /// </summary>
        public static readonly string[] ArchetypeNames = { L.T("Cazadora"), L.T("Manada"), L.T("Tanque"), L.T("Elemental"), L.T("Cielo y bosque") };

        // --- Núcleo ---
        const float Gravity = -28f;
        public BeastData data;
        public SpeciesDef species;
        /// <summary>
        /// Rebuilt by ComputeStats in Setup and RefreshStats; excluded from serialization.
        /// </summary>
        [System.NonSerialized] public BeastStats stats;
        [System.NonSerialized] public BeastRig rig;
        public Team team;
        public bool elite;
        public bool titan;
        /// <summary>
        /// Staged before a spawn; Setup copies it into titan and resets it, so only the next
        /// spawned beast is affected. The rival and legendary flags and nextRivalPaint work the
        /// same way.
        /// </summary>
        public static bool nextSpawnIsTitan;
        public bool rival;
        public static bool nextSpawnIsRival;
        public bool legendary;
        public static bool nextSpawnIsLegendary;
        public static int nextRivalPaint;
        /// <summary>
        /// -1 means not a guardian; any value 0 or above makes the beast a boss and not tameable.
        /// </summary>
        public int guardianIndex = -1;
        /// <summary>
        /// Seconds of stun; Update clears all input every frame while it is positive.
        /// </summary>
        public float stunT;
        /// <summary>
        /// While positive, target movement speed is halved.
        /// </summary>
        public float slowT;
        /// <summary>
        /// Multiplies movement target speed and fire rate; Enrage sets it.
        /// </summary>
        public float rage = 1f;
        /// <summary>
        /// Fraction of max hp under which a tameable beast counts as Weakened.
        /// </summary>
        public const float WeakThreshold = 0.2f;
        public float tamePotential = float.NaN;
        public bool noTame;
        public bool zoneAlpha;
        /// <summary>
        /// Consecutive player hits counted for the ta_persist talent, at most 10; persistLast is
        /// the time of the last one.
        /// </summary>
        int persistHits;
        float persistLast;
        /// <summary>
        /// Decides whether toasts and camera shakes are aimed at this beast.
        /// </summary>
        public bool IsPiloted;
        public float hp;
        public float energy;
        /// <summary>
        /// Multiplies outgoing weapon and ability damage.
        /// </summary>
        public float cmdDamageMult = 1f;
        /// <summary>
        /// Multiplies incoming damage as the last scaling step in TakeDamage.
        /// </summary>
        public float cmdDamageTaken = 1f;
        /// <summary>
        /// Written by the controlling side; at the end of each frame Update clears jump, special,
        /// overdrive, ability2, ability3 and dash so they act as one-shot presses, while move,
        /// fire, boost, block and melee are left as written.
        /// </summary>
        public readonly BeastInput input = new BeastInput();
        CharacterController cc;
        float speedNow;
        /// <summary>
        /// Vertical velocity; set to -3 while grounded so the controller keeps contact with the
        /// ground.
        /// </summary>
        float vVel;
        /// <summary>
        /// Gait phase in radians; it advances by speed over stride times pi per second and drives
        /// leg swing, body bob and footstep timing.
        /// </summary>
        float phase;
        float fireCd;
        float specialCd;
        float overdriveT;
        float overdriveCd;
        float shieldT;
        float dashT;
        /// <summary>
        /// Seconds since leaving the ground; gates flaps, Leap landings and the cefiro terrain
        /// check.
        /// </summary>
        float airTime;
        /// <summary>
        /// Set by Leap and the Salto special; the first landing after more than 0.25 s in the air
        /// clears it and calls LeapImpact.
        /// </summary>
        bool leaping;
        bool boostingNow;
        int muzzleIdx;
        Transform shieldRoot;
        /// <summary>
        /// Targets already hit by the current dash, passed to CombatUtil.AreaDamage each frame so
        /// contact damage lands once per target per dash.
        /// </summary>
        readonly HashSet<IDamageable> dashHits = new HashSet<IDamageable>();
        /// <summary>
        /// Time of the last damage that reached hp; self-repair waits 5 s after it.
        /// </summary>
        float lastHurtTime = -99f;
        /// <summary>
        /// Limits the hurt clang to one every 0.3 s.
        /// </summary>
        float hurtSfxT = -9f;

        // --- Partes rompibles ---
        public const float WeakSpotMult = 1.5f;
        /// <summary>
        /// Target speed multiplier once the legs are broken; broken legs also block jumping and
        /// flapping.
        /// </summary>
        public const float LegsBrokenSpeed = 0.55f;
        /// <summary>
        /// The weapon part breaks once accumulated player damage to it reaches this fraction of max
        /// hp, for example 0.2 × 3000 = 600; LegsPartHp works the same for the legs.
        /// </summary>
        public const float WeaponPartHp = 0.2f;
        public const float LegsPartHp = 0.25f;
        /// <summary>
        /// Accumulated damage dealt to the weapon and leg parts, after part multipliers.
        /// </summary>
        float weaponDmg;
        float legDmg;
        /// <summary>
        /// Sphere colliders added to the head and turret of wild beasts so ClassifyHit can test hit
        /// points against them.
        /// </summary>
        SphereCollider headCol;
        SphereCollider turretCol;

        // --- Talentos ---
        float furyT;
        /// <summary>
        /// Time after which the last-stand shield can trigger again, 60 s after the previous one.
        /// </summary>
        float lastStandReady;
        /// <summary>
        /// Time of the most recent shot by any player-team beast, shared by all beasts;
        /// LastPilotShot uses unscaled time and counts only the deployed beast while piloting.
        /// </summary>
        public static float LastPlayerShot = -99f;
        public static float LastPilotShot = -99f;
        /// <summary>
        /// Invoked from TakeDamage for player-team beasts with the beast, the final amount, the
        /// source, the hit point and whether the hit was periodic.
        /// </summary>
        public static System.Action<BeastController, float, object, Vector3, bool> PlayerHurt;
        /// <summary>
        /// Novice mode: damage from weak level-1 world wild beasts to the player is scaled by 0.25,
        /// and player damage to them by 1.6.
        /// </summary>
        public const float NoviceWildDamageMult = 0.25f;
        public const float NoviceWildFrailMult = 1.6f;

        // --- Esquiva y bloqueo ---
        public const float DodgeEnergy = 25f;
        /// <summary>
        /// Seconds, scaled by stats.cooldownMult; started by the first dodge taken while no
        /// cooldown is running.
        /// </summary>
        public const float DodgeCooldown = 1.5f;
        /// <summary>
        /// Length of a dodge in seconds; incoming non-periodic damage is fully negated during it.
        /// </summary>
        public const float DodgeTime = 0.2f;
        /// <summary>
        /// Dodge velocity in m/s added to the controller move, about 60 × 0.2 = 12 m per dodge.
        /// </summary>
        public const float DodgeSpeed = 60f;
        /// <summary>
        /// Fraction of damage removed while blocking outside the parry window; 100 becomes 30.
        /// </summary>
        public const float BlockReduce = 0.7f;
        /// <summary>
        /// Energy drained per second while blocking; blocking stops once energy drops to 1 or less.
        /// </summary>
        public const float BlockDrain = 12f;
        /// <summary>
        /// Seconds after the block starts during which a hit counts as a parry; ParryWindowNow adds
        /// the talent value.
        /// </summary>
        public const float ParryWindow = 0.25f;
        /// <summary>
        /// dodgeT is the remaining dodge time and dodgeCd the cooldown until charges refill.
        /// </summary>
        float dodgeT;
        float dodgeCd;
        /// <summary>
        /// Set by the first hit absorbed by a dodge, so the perfect-dodge rewards fire once per
        /// dodge.
        /// </summary>
        bool dodgePerfectUsed;
        /// <summary>
        /// Added to every controller move while set; zeroed when the dodge ends.
        /// </summary>
        Vector3 dodgeVel;
        /// <summary>
        /// Time the current block began; -99 closes the parry window, and a successful parry sets
        /// it so only one parry happens per block.
        /// </summary>
        float blockStart = -99f;
        /// <summary>
        /// Dodges left before the cooldown refill; 2 with the du_doble talent.
        /// </summary>
        int dodgeCharges = 1;

        // --- Cuerpo a cuerpo ---
        public const float MeleeChargeTime = 0.8f;
        /// <summary>
        /// Extra seconds after the last swing in which the next light swing continues the combo
        /// instead of restarting at step 0.
        /// </summary>
        public const float MeleeComboWindow = 0.7f;
        /// <summary>
        /// Combo step 0, 1 or 2; step 2 hits harder and knocks back, and a charged hit resets to 0.
        /// </summary>
        int meleeStep;
        /// <summary>
        /// Seconds the melee button has been held; meleePrevHeld keeps last frame's held state for
        /// edge detection.
        /// </summary>
        float meleeHoldT;
        bool meleePrevHeld;
        /// <summary>
        /// True only while a charged melee calls Hit, so the target's TakeDamage boosts part damage
        /// by 1.5.
        /// </summary>
        bool chargedHitNow;
        /// <summary>
        /// Animation lead of the queued swing; it widens the combo window in MeleeHit and is zeroed
        /// after the hit lands.
        /// </summary>
        float meleeLead;
        bool meleePendCharged;
        /// <summary>
        /// True while MeleeHit runs from the queue, which skips the light-swing gap check, the
        /// second lunge and the whoosh sound.
        /// </summary>
        bool meleeFromQueue;
        float meleeLast = -99f;
        /// <summary>
        /// Countdown to the queued hit; -1 means nothing is queued.
        /// </summary>
        float meleePendT = -1f;
        /// <summary>
        /// Scales the melee lunge speed before MeleeLunge limits it.
        /// </summary>
        [System.NonSerialized] public float meleeLungeMult = 1f;
        /// <summary>
        /// While dmgBuffT is positive, BuffDmgMult returns dmgBuffMult.
        /// </summary>
        float dmgBuffT;
        float dmgBuffMult = 1f;
        /// <summary>
        /// Set to 8 s by the navaja ultimate: triples cooldown recovery and shortens melee gaps.
        /// </summary>
        float frenzyT;
        /// <summary>
        /// While positive, Ignited is true and each beast this one damages gets Sobrecalentado
        /// through the victim's DefendAbilities.
        /// </summary>
        float igniteT;
        /// <summary>
        /// Repair zone of the astado ultimate: healZoneT is its remaining time, healZoneTick the
        /// countdown to the next 1 s heal pulse, and healZonePos and healZoneR the area.
        /// </summary>
        float healZoneT;
        float healZoneTick;
        Vector3 healZonePos;
        float healZoneR;
        /// <summary>
        /// Moving tornadoes owned by this beast, advanced and applied in TickMelee.
        /// </summary>
        readonly List<Tornado> tornadoes = new List<Tornado>();

        // --- Estados ---
        const int StatusCount = 6;
        /// <summary>
        /// Remaining seconds per status; stDps holds the damage per second and is zeroed when the
        /// timer runs out.
        /// </summary>
        readonly float[] stT = new float[StatusCount];
        readonly float[] stDps = new float[StatusCount];
        /// <summary>
        /// Most recent source of any applied status; all periodic damage is credited to it.
        /// </summary>
        object stSource;
        /// <summary>
        /// Congelado applications within 4 s of each other; enough of them trigger a full freeze,
        /// and frostStackT is the time left before the count resets.
        /// </summary>
        int frostStacks;
        float frostStackT;
        /// <summary>
        /// freezeT is the full-freeze time with no movement; downT is the knockdown time, which
        /// raises damage taken by 20%.
        /// </summary>
        float freezeT;
        float downT;
        /// <summary>
        /// While positive, Cortocircuito, Derribado and new full freezes are refused.
        /// </summary>
        float ccImmuneT;
        float stTick;
        /// <summary>
        /// Cooldown between thermal shocks, 3 s.
        /// </summary>
        float thermalCd;
        /// <summary>
        /// Floating status labels shared by all beasts; AddPop keeps at most 24 and drops expired
        /// ones.
        /// </summary>
        public static readonly List<StatusPop> Pops = new List<StatusPop>();
        public const float PopLife = 1.6f;
        static readonly Color OilColor = new Color(0.06f, 0.05f, 0.04f);
        static readonly Color SmokeDark = new Color(0.18f, 0.17f, 0.17f);
        static readonly Color AcidColor = new Color(0.35f, 0.95f, 0.25f);
        static readonly Color EmberColor = new Color(1f, 0.45f, 0.1f);
        static readonly Color IceColor = new Color(0.65f, 0.9f, 1f);
        static readonly Color ZapColor = new Color(0.45f, 0.7f, 1f);
        static readonly Color SteamColor = new Color(0.92f, 0.95f, 1f);
        /// <summary>
        /// Per-effect countdowns for status particles, so each effect spawns at its own fixed
        /// interval.
        /// </summary>
        float fxOil, fxPuddle, fxAcid, fxEmber, fxSmoke, fxIce, fxZap;
        /// <summary>
        /// Ice shell shown while fully frozen; created once per freeze and destroyed when the
        /// freeze ends.
        /// </summary>
        GameObject frozenShell;

        /// <summary>
        /// Runs before the first scene loads, so taunt state from a previous play session does not
        /// carry over.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetAbilityStatics()
        {
            Taunter = null;
            TauntUntil = 0f;
        }

        // True while Sigilo or burrowed.
        public bool Hidden => invisT > 0f || burrowed;

        /// <summary>
        /// Max distance for a combo partner and for the colmillo pack terrain check.
        /// </summary>
        public const float ComboRange = 30f;
        /// <summary>
        /// Seconds between combos, shared by every beast through the static ComboReadyAt.
        /// </summary>
        public const float ComboCooldown = 90f;
        /// <summary>
        /// Home-terrain damage multiplier; TerrainCdRate makes slot cooldowns tick about 1.18 times
        /// as fast on home terrain.
        /// </summary>
        public const float TerrainDmg = 1.1f;
        public const float TerrainCdRate = 1.1764705f;

        /// <summary>
        /// Out-of-range slots read as 0, and slightly negative leftovers from the countdown are
        /// clamped to 0.
        /// </summary>
        public float SlotCooldown(int s) => s >= 0 && s < 3 ? Mathf.Max(0f, slotCd[s]) : 0f;
        /// <summary>
        /// Common multiplier for ability and melee damage. Example: firepower 1.2 in overdrive
        /// gives 1.2 × 2 = 2.4, then times specialMult, fury, command, corrosion (0.85 while
        /// corroded), damage buff and home terrain (1.1).
        /// </summary>
        float AbilityMult(bool od) => stats.firepower * (od ? 2f : 1f) * stats.specialMult * FuryMult * cmdDamageMult * StatusOutMult * BuffDmgMult * TerrainMult;
        /// <summary>
        /// Returns null when data or species is missing or the slot index is outside the slot list.
        /// </summary>
        public AbilityDef SlotAbility(int s)
        {
            if (data == null || species == null) return null;
            var slots = Abilities.SlotsOf(data);
            return s >= 0 && s < slots.Count ? Abilities.Get(species, slots[s]) : null;
        }
        public bool SlotUnlocked(int s)
        {
            var slots = Abilities.SlotsOf(data);
            return s >= 0 && s < slots.Count && Abilities.Unlocked(data, slots[s]);
        }
        /// <summary>
        /// Returns null when the slot can be used, otherwise the first reason found in this order:
        /// no ability, locked, cooling down, not enough energy.
        /// </summary>
        public string SlotBlocked(int s)
        {
            var def = SlotAbility(s);
            if (def == null) return L.T("Sin habilidad.");
            if (!SlotUnlocked(s)) return def.name + L.T(" bloqueada: ") + Abilities.UnlockText(Abilities.SlotsOf(data)[s]) + ".";
            if (slotCd[s] > 0f) return def.name + L.T(" recargando: ") + slotCd[s].ToString("F1") + " s";
            if (energy < def.energy) return L.T("Energía insuficiente (") + Mathf.RoundToInt(def.energy) + ").";
            return null;
        }

        // --- Esp / Ulti / Der / Iz ---
        void HandlePlayerAbilities(bool od)
        {
            // Slot 0 is the special button; slots 1 and 2 are the extra ability buttons.
            bool[] pressed = { input.special, input.ability2, input.ability3 };
            for (int s = 0; s < 3; s++)
            {
                if (!pressed[s] || SlotBlocked(s) != null) continue;
                var def = SlotAbility(s);
                // Energy and cooldown are spent only when Execute succeeds; abilities that find no
                // target return false and cost nothing.
                if (Execute(def, od))
                {
                    energy -= def.energy;
                    slotCd[s] = def.cooldown * stats.cooldownMult;
                    // Legacy abilities also set specialCd, so SpecialCooldown mirrors the slot.
                    if (def.kind == AbilityKind.Legacy) specialCd = slotCd[s];
                    Sfx.PlayAt(Sfx.Special, transform.position, 0.8f, 0.08f);
                }
            }
        }

        // --- Estado y efectos sostenidos ---
        void TickAbilities(float dt)
        {
            // Cooldown speed: 2 in overdrive with the ta_frenesi talent, times 3 during frenzy,
            // times TerrainCdRate on home terrain; with all three that is 2 × 3 × 1.176 ≈ 7.06
            // seconds of cooldown per second.
            float frenzyMult = overdriveT > 0f && team == Team.Player && GameManager.Instance != null && Commander.Has(GameManager.Instance.Profile, "ta_frenesi") ? 2f : 1f;
            if (frenzyT > 0f) frenzyMult *= 3f;
            if (HomeTerrain) frenzyMult *= TerrainCdRate;
            // Only positive cooldowns count down, so values stop just below 0.
            for (int s = 0; s < 3; s++) if (slotCd[s] > 0f) slotCd[s] -= dt * frenzyMult;
            if (speedBuffT > 0f) speedBuffT -= dt;
            if (invisT > 0f) invisT -= dt;
            if (reflectT > 0f) reflectT -= dt;
            if (partBoostT > 0f) partBoostT -= dt;
            if (invulnT > 0f) invulnT -= dt;
            if (thornsT > 0f) thornsT -= dt;
            if (frostSkinT > 0f) frostSkinT -= dt;
            if (markT > 0f) markT -= dt;
            knockVel = Vector3.MoveTowards(knockVel, Vector3.zero, 45f * dt);

            // Dashes sostenidos
            bool od = overdriveT > 0f;
            // MultiDash chains three 0.18 s dashes, each started at least 0.32 s after the
            // previous start and only once the current dash has ended; dashHits is cleared so each
            // dash can hit the same targets again.
            if (multiDashLeft > 0 && dashT <= 0f && Time.time >= multiDashNext)
            {
                multiDashLeft--; multiDashNext = Time.time + 0.32f;
                dashT = 0.18f; dashHits.Clear();
            }
            // Applies the dash status in a sphere just ahead of the beast; dashStatusHits limits
            // it to once per target for the whole dash sequence.
            if (dashT > 0f && dashStatus != MechStatus.Ninguno)
                foreach (var e in EnemiesIn(transform.position + transform.forward * Radius, Radius + 2f))
                    if (dashStatusHits.Add(e))
                    {
                        e.ApplyStatus(dashStatus, dashStatusDur, this, dashStatusDps);
                        if (dashKnock) e.ApplyStatus(MechStatus.Derribado, 1.5f, this, 0f);
                    }
            // Resets the dash settings only when no dash is running or queued, so every dash of a
            // MultiDash keeps its power.
            if (dashT <= 0f && multiDashLeft == 0)
            {
                dashPower = 1f; dashStatus = MechStatus.Ninguno; dashKnock = false;
            }

            // Enterrado
            if (burrowed)
            {
                burrowT -= dt;
                // When the burrow ends the beast reappears and, if a def was stored, fires a nova
                // using that def's radius, power and status.
                if (burrowT <= 0f) { burrowed = false; SetVisible(true); if (burrowDef != null) DoNova(burrowDef, od); }
            }
            // Estela de fuego
            if (trailT > 0f)
            {
                trailT -= dt;
                // Execute sets trailNext to 0, so the first patch drops on the next tick, then one
                // every 0.35 s for the trail's duration.
                if (Time.time >= trailNext && trailDef != null)
                {
                    trailNext = Time.time + 0.35f;
                    // Each trail patch has a 3.5 m radius and lasts 2.5 s.
                    AddGround(transform.position, 3.5f, 2.5f, trailDef.status, trailDef.statusDur, trailDmg, false, new Color(1f, 0.45f, 0.1f));
                }
            }
            // Zonas y trampas en el suelo
            for (int i = groundFx.Count - 1; i >= 0; i--)
            {
                var g = groundFx[i];
                if (Time.time >= g.until)
                {
                    if (g.vis != null) Object.Destroy(g.vis);
                    groundFx.RemoveAt(i);
                    continue;
                }
                // Zones act every 0.5 s; a new zone acts on its first tick because next starts at
                // 0.
                if (Time.time < g.next) continue;
                g.next = Time.time + 0.5f;
                foreach (var en in EnemiesIn(g.pos, g.radius))
                {
                    // Zones marked once affect each enemy only one time; done remembers who was
                    // hit.
                    if (g.once && !g.done.Add(en)) continue;
                    // Each tick deals half the zone's dps, so the rate per second equals dps; the
                    // target's dotTick flag is set during the call so dodge, block and retaliation
                    // are skipped.
                    if (g.dps > 0f)
                    { en.dotTick = true; en.TakeDamage(g.dps * 0.5f, en.transform.position + Vector3.up, this); en.dotTick = false; }
                    en.ApplyStatus(g.status, g.statusDur, this, g.dps);
                }
            }
            // Minas y bombas
            for (int i = bombs.Count - 1; i >= 0; i--)
            {
                var b = bombs[i];
                // Bombs wait until their detonation time; each then explodes once and is removed
                // before damage is dealt.
                if (Time.time < b.at) continue;
                bombs.RemoveAt(i);
                if (b.vis != null) Object.Destroy(b.vis);
                // Explosion size follows the owner's Size, not the bomb radius.
                Effects.Explosion(b.pos, Size, new Color(1f, 0.5f, 0.15f), new Color(1f, 0.85f, 0.3f));
                foreach (var en in EnemiesIn(b.pos, b.radius))
                {
                    en.TakeDamage(b.dmg, en.transform.position + Vector3.up, this);
                    // Status damage per second is 10% of the blast damage; a 95 blast gives 9.5
                    // dps.
                    en.ApplyStatus(b.status, b.statusDur, this, b.dmg * 0.1f);
                }
            }
        }

        void OnDestroyAbilities()
        {
            // Zone and bomb visuals are separate scene objects, so they are destroyed here when
            // this beast goes away.
            foreach (var g in groundFx) if (g.vis != null) Object.Destroy(g.vis);
            foreach (var b in bombs) if (b.vis != null) Object.Destroy(b.vis);
            if (Taunter == this) Taunter = null;
            OnDestroyMelee();
        }

        // --- Auxiliares de objetivos ---
        public List<BeastController> EnemiesIn(Vector3 c, float r)
        {
            // Layer mask ~4 excludes layer 2, which the status puffs and shards use, and trigger
            // colliders are ignored.
            var list = new List<BeastController>();
            int n = Physics.OverlapSphereNonAlloc(c, r, abOverlap, ~4, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var b = abOverlap[i] != null ? abOverlap[i].GetComponentInParent<BeastController>() : null;
                // One beast can own several colliders (body plus part spheres), so Contains keeps
                // each beast once; dead, same-team and self results are dropped.
                if (b != null && b != this && b.team != team && b.IsAlive && !list.Contains(b)) list.Add(b);
            }
            return list;
        }
        public BeastController NearestEnemy(Vector3 from, float r)
        {
            // Compares squared distances; returns null when nothing is in range.
            BeastController best = null; float bd = float.MaxValue;
            foreach (var b in EnemiesIn(from, r))
            {
                float d = (b.transform.position - from).sqrMagnitude;
                if (d < bd) { bd = d; best = b; }
            }
            return best;
        }
        Vector3 AimDir()
        {
            // Uses the aim point when there is one, else facing; flattened to the ground plane,
            // and facing again if the aim lies within 0.1 m horizontally.
            Vector3 d = input.hasAim ? (input.aim - transform.position) : transform.forward;
            d.y = 0f; return d.sqrMagnitude > 0.01f ? d.normalized : transform.forward;
        }
        BeastController AimedEnemy(float r)
        {
            Vector3 aim = AimDir();
            // Scores enemies within 45° of the aim by distance plus half the angle in degrees,
            // lowest winning. Example: 20 m at 10° scores 25 and 10 m at 40° scores 30, so the
            // farther but better aimed enemy is picked.
            BeastController best = null; float bs = float.MaxValue;
            foreach (var b in EnemiesIn(transform.position, r))
            {
                Vector3 d = b.transform.position - transform.position; d.y = 0f;
                float ang = Vector3.Angle(aim, d);
                if (ang > 45f) continue;
                float s = d.magnitude + ang * 0.5f;      // se elige por ángulo y distancia
                if (s < bs) { bs = s; best = b; }
            }
            // With nobody in the cone, falls back to the nearest enemy within 60% of the radius in
            // any direction; may return null.
            return best ?? NearestEnemy(transform.position, r * 0.6f);
        }
        // La propia bestia, la desplegada y las compañeras vivas dentro del radio.
        List<BeastController> Allies(float r)
        {
            // The list starts with this beast; non-player beasts, and player beasts without a
            // GameManager, get only themselves.
            var list = new List<BeastController> { this };
            var gm = GameManager.Instance;
            if (gm == null || team != Team.Player) return list;
            // The deployed beast and each living companion are added if closer than r, measured as
            // full 3D distance.
            if (gm.Deployed != null && gm.Deployed != this && gm.Deployed.IsAlive
                && (gm.Deployed.transform.position - transform.position).magnitude < r)
                list.Add(gm.Deployed);
            foreach (var c in gm.Companions)
                if (c != null && c != this && c.IsAlive && (c.transform.position - transform.position).magnitude < r)
                    list.Add(c);
            return list;
        }
        void Hit(BeastController e, float dmg, AbilityDef def)
        {
            // Strong defs break ice through IceBreak, then a pending crit is spent, before the
            // damage is dealt.
            float mult = 1f;
            if (def.strong) mult *= e.IceBreak();
            if (critNext) { mult *= critMult; critNext = false; critMult = 2f; }
            e.TakeDamage(dmg * mult, e.transform.position + Vector3.up * e.Height * 0.5f, this);
            if (def.status != MechStatus.Ninguno)
                e.ApplyStatus(def.status, def.statusDur, this, dmg * 0.15f);
            // Player-team hits notify the GameManager once per target hit.
            if (team == Team.Player && GameManager.Instance != null) GameManager.Instance.NotifyPlayerHit(1f);
        }
        /// <summary>
        /// Bosses ignore knockback; for others the new velocity replaces any current one.
        /// </summary>
        public void Knockback(Vector3 v) { if (!IsBoss) knockVel = v; }
        /// <summary>
        /// Extends but never shortens the shield; ShowShield builds the shield visual on first use.
        /// </summary>
        public void GiveShield(float t) { shieldT = Mathf.Max(shieldT, t); ShowShield(true); }
        public void GiveInvulnerable(float t) { invulnT = Mathf.Max(invulnT, t); }
        public bool Invulnerable => invulnT > 0f;
        public void GiveSpeed(float mult, float t) { speedBuffMult = mult; speedBuffT = Mathf.Max(speedBuffT, t); }
        void SetVisible(bool on)
        {
            foreach (var r in GetComponentsInChildren<Renderer>()) r.enabled = on;
        }

        void AddGround(Vector3 pos, float r, float seconds, MechStatus st, float stDur, float dps, bool once, Color c)
        {
            // Flat cylinder of diameter 2r, lifted 0.08 m above the ground.
            var vis = Shapes.Make(PrimitiveType.Cylinder, null, pos + Vector3.up * 0.08f, new Vector3(r * 2f, 0.05f, r * 2f), Mats.Glow(c, 1.4f));
            groundFx.Add(new GroundFx { pos = pos, radius = r, until = Time.time + seconds, status = st, statusDur = stDur, dps = dps, once = once, vis = vis });
        }

        void DoNova(AbilityDef def, bool od)
        {
            // Nova reach includes the caster's body radius; radius 12 with body radius 2 hits
            // within 14 m.
            float r = def.radius + Radius;
            float dmg = 95f * def.power * AbilityMult(od);
            Effects.Ring(transform.position + Vector3.up, r, def.status != MechStatus.Ninguno ? Abilities.StatusColors[(int)def.status] : rig.glow, 28);
            foreach (var e in EnemiesIn(transform.position, r))
            {
                // Strong novas call Hit with a status-less, non-strong def, so no ice break
                // happens there; the target is then slowed for value seconds and knocked down if
                // it was frozen before the hit.
                if (def.kind == AbilityKind.Nova && def.strong)
                {
                    bool frozen = e.HasStatus(MechStatus.Congelado) || e.FullyFrozen;
                    Hit(e, dmg, new AbilityDef { status = MechStatus.Ninguno });
                    e.slowT = Mathf.Max(e.slowT, def.value);
                    if (frozen) e.ApplyStatus(MechStatus.Derribado, 1.5f, this, 0f);
                }
                else Hit(e, dmg, def);
            }
        }

        bool Execute(AbilityDef def, bool od)
        {
            // Runs one ability by kind and returns whether it took effect; false means no energy
            // or cooldown is charged. Base damage is 95 × power × AbilityMult, so power 1.5 with
            // multiplier 1.2 gives 171.
            float mult = AbilityMult(od);
            float dmg = 95f * def.power * mult;
            Vector3 fwd = transform.forward;
            var gm = GameManager.Instance;
            switch (def.kind)
            {
                case AbilityKind.Legacy:
                    // Legacy runs the species special, then adds the def's status in a 5 × Size
                    // area in front.
                    DoSpecial(od);
                    if (def.status != MechStatus.Ninguno)
                        foreach (var e in EnemiesIn(transform.position + fwd * Radius * 1.8f + Vector3.up * Height * 0.3f, 5f * Size))
                            e.ApplyStatus(def.status, def.statusDur, this, 95f * mult * 0.15f);
                    return true;
                case AbilityKind.Front:
                {
                    // Front knockdowns hit 1.5 times as hard when the user is in water.
                    if (def.status == MechStatus.Derribado && InWater) dmg *= 1.5f;
                    Vector3 c = transform.position + fwd * Radius * 1.8f + Vector3.up * Height * 0.3f;
                    // The area grows with Size only above 1.25, where Size × 0.8 exceeds 1.
                    float r = def.radius * Mathf.Max(1f, Size * 0.8f);
                    Effects.Ring(c, r, def.status != MechStatus.Ninguno ? Abilities.StatusColors[(int)def.status] : rig.glow, 22);
                    Effects.Spark(c, rig.glow, 3f * Size, 0.25f);
                    foreach (var e in EnemiesIn(c, r))
                    {
                        Hit(e, dmg, def);
                        if (def.value > 0f) e.slowT = Mathf.Max(e.slowT, def.value);
                    }
                    return true;
                }
                case AbilityKind.Cone:
                {
                    Vector3 aim = AimDir();
                    float r = def.radius + Radius;
                    for (int i = 1; i <= 6; i++)
                        Effects.Spark(transform.position + Vector3.up * Height * 0.5f + aim * r * i / 6f,
                            def.status != MechStatus.Ninguno ? Abilities.StatusColors[(int)def.status] : rig.glow, 1.4f + i * 0.4f, 0.3f);
                    // Only enemies within half the def's angle plus 10° are hit; value 60 gives a
                    // 40° half-angle, 80° across.
                    foreach (var e in EnemiesIn(transform.position, r))
                    {
                        Vector3 d = e.transform.position - transform.position; d.y = 0f;
                        if (Vector3.Angle(aim, d) <= def.value * 0.5f + 10f) Hit(e, dmg, def);
                    }
                    return true;
                }
                case AbilityKind.Nova:
                    DoNova(def, od);
                    return true;
                case AbilityKind.Dash:
                    // Update and TickAbilities run the contact damage, speed and status while
                    // dashT is positive.
                    dashT = def.duration;
                    dashHits.Clear();
                    dashStatusHits.Clear();
                    dashPower = def.power;
                    dashStatus = def.status;
                    dashStatusDur = def.statusDur;
                    dashStatusDps = dmg * 0.15f;
                    // A value of 1 or more makes the dash also knock down each enemy that gets the
                    // dash status.
                    dashKnock = def.value >= 1f;
                    Effects.Ring(transform.position, 5f * Size, rig.glow, 18);
                    return true;
                case AbilityKind.MultiDash:
                    // Only sets up the sequence; TickAbilities starts the first dash on its next
                    // tick because multiDashNext is now.
                    multiDashLeft = 3;
                    multiDashNext = Time.time;
                    dashPower = def.power;
                    return true;
                case AbilityKind.Leap:
                    // Jumps 1.7 times higher with at least 1.6 times base speed; landing after
                    // 0.25 s airborne triggers LeapImpact.
                    vVel = stats.jump * 1.7f;
                    speedNow = Mathf.Max(speedNow, stats.speed * 1.6f);
                    leaping = true;
                    return true;
                case AbilityKind.Pull:
                {
                    // Range includes the user's body radius; with no target it returns false so
                    // nothing is charged, and only a piloted player beast gets the toast.
                    var target = AimedEnemy(def.radius + Radius);
                    if (target == null)
                    {
                        if (gm != null && team == Team.Player && IsPiloted) gm.Toast(L.T("No hay a quién atrapar cerca."), 2f);
                        return false;
                    }
                    // Non-boss targets are placed just in front of this beast, facing it; bosses
                    // stay in place but still take the hit.
                    if (!target.IsBoss)
                        target.TeleportTo(transform.position + fwd * (Radius + target.Radius + 1.5f) + Vector3.up, Quaternion.LookRotation(-fwd));
                    Effects.Ring(target.transform.position + Vector3.up, 4f * target.Size, rig.glow, 16);
                    Hit(target, dmg, def);
                    return true;
                }
                case AbilityKind.Push:
                {
                    Vector3 aim = AimDir();
                    float r = def.radius + Radius;
                    Effects.Ring(transform.position + aim * r * 0.5f, r * 0.5f, new Color(0.6f, 0.9f, 1f), 24);
                    foreach (var e in EnemiesIn(transform.position, r))
                    {
                        Vector3 d = e.transform.position - transform.position; d.y = 0f;
                        if (Vector3.Angle(aim, d) > 45f) continue;
                        Hit(e, dmg, def);
                        e.Knockback(d.normalized * 26f);
                        e.slowT = Mathf.Max(e.slowT, 2f);
                    }
                    return true;
                }
                case AbilityKind.Blink:
                {
                    var target = AimedEnemy(def.radius + Radius);
                    if (target == null)
                    {
                        if (gm != null && team == Team.Player && IsPiloted) gm.Toast(L.T("No hay enemigo cerca para el Paso de sombra."), 2f);
                        return false;
                    }
                    // Lands behind the target, 2 m past both body radii and 1 m above the target's
                    // feet, then turns to face it.
                    Vector3 side = target.transform.position - target.transform.forward * (target.Radius + Radius + 2f);
                    side.y = target.transform.position.y + 1f;
                    Effects.Ring(transform.position + Vector3.up, 4f * Size, new Color(0.5f, 0.3f, 0.8f), 14);
                    Vector3 back = target.transform.position - side; back.y = 0f;
                    TeleportTo(side, back.sqrMagnitude > 0.01f ? Quaternion.LookRotation(back) : transform.rotation);
                    Hit(target, dmg, def);
                    return true;
                }
                case AbilityKind.Mark:
                {
                    // Mark range uses def.radius alone, without the body radius.
                    var target = AimedEnemy(def.radius);
                    if (target == null)
                    {
                        if (gm != null && team == Team.Player && IsPiloted) gm.Toast(L.T("No hay a quién marcar."), 2f);
                        return false;
                    }
                    // Overwrites any mark already on the target, even a stronger one.
                    target.markT = def.duration;
                    target.markAmt = def.value;
                    Effects.Ring(target.transform.position + Vector3.up * target.Height, 3f * target.Size, new Color(1f, 0.4f, 0.8f), 14);
                    return true;
                }
                case AbilityKind.PartySpeed:
                    foreach (var w in Allies(def.radius))
                    {
                        // The speed multiplier is 1 + value, so 0.3 gives 1.3 times speed for
                        // duration.
                        w.GiveSpeed(1f + def.value, def.duration);
                        Effects.Ring(w.transform.position + Vector3.up, 3f * w.Size, new Color(0.5f, 1f, 0.6f), 12);
                    }
                    return true;
                case AbilityKind.Speed:
                    GiveSpeed(1f + def.value, def.duration);
                    Effects.Ring(transform.position, 4f * Size, rig.glow, 14);
                    return true;
                case AbilityKind.Invisible:
                    // Sets rather than extends invisibility; a positive value also arms a crit on
                    // the next hit at the current critMult.
                    invisT = def.duration;
                    critNext = def.value > 0f;
                    Effects.Ring(transform.position + Vector3.up, 5f * Size, new Color(0.4f, 0.4f, 0.55f), 20);
                    return true;
                case AbilityKind.Reflect:
                    reflectT = def.duration;
                    reflectAmt = def.value;
                    // Reflect also grants a 1 s shield, which cuts incoming damage to 30% in
                    // TakeDamage.
                    GiveShield(1f);
                    return true;
                case AbilityKind.PartBoost:
                    partBoostT = def.duration;
                    partBoostAmt = def.value;
                    Effects.Ring(transform.position + Vector3.up, 3f * Size, new Color(1f, 0.8f, 0.3f), 12);
                    return true;
                case AbilityKind.Burrow:
                    // Hidden, invulnerable and invisible for duration; TickAbilities ends it with
                    // a nova built from this def.
                    burrowed = true;
                    burrowT = def.duration;
                    burrowDef = def;
                    invulnT = def.duration;
                    SetVisible(false);
                    Effects.Ring(transform.position, 6f * Size, new Color(0.85f, 0.7f, 0.4f), 22);
                    return true;
                case AbilityKind.HighFly:
                    // Only flyers can use it; others return false and pay nothing.
                    if (!species.flyer) return false;
                    vVel = stats.jump * 2.6f;
                    invulnT = def.duration;
                    return true;
                case AbilityKind.Submerge:
                    // Uses InWater from the previous frame; success hides the beast and heals
                    // value as a fraction of max hp.
                    if (!InWater)
                    {
                        if (gm != null && team == Team.Player && IsPiloted) gm.Toast(L.T("Sumergirse solo funciona en el agua."), 2f);
                        return false;
                    }
                    invisT = def.duration;
                    Heal(def.value);
                    return true;
                case AbilityKind.Taunt:
                    Taunter = this;
                    TauntUntil = Time.time + def.duration;
                    Effects.Ring(transform.position + Vector3.up, def.radius * 0.4f, new Color(1f, 0.35f, 0.25f), 30);
                    return true;
                case AbilityKind.ThornsHeat:
                    thornsT = def.duration;
                    Effects.Ring(transform.position + Vector3.up, 4f * Size, new Color(1f, 0.45f, 0.1f), 18);
                    return true;
                case AbilityKind.FrostSkin:
                    frostSkinT = def.duration;
                    frostSkinAmt = def.value;
                    Effects.Ring(transform.position + Vector3.up, 4f * Size, new Color(0.6f, 0.9f, 1f), 18);
                    return true;
                case AbilityKind.Summon:
                    // Two decoys, one on each side, Radius + 4 m from the center.
                    for (int i = 0; i < 2; i++)
                        Decoy.Make(this, transform.position + transform.right * (i == 0 ? -1f : 1f) * (Radius + 4f), transform.rotation, def.duration, true, dmg, 0.6f);
                    return true;
                case AbilityKind.Decoy:
                    myDecoy = Decoy.Make(this, transform.position + transform.right * (Radius * 2f + 3f), transform.rotation, def.duration, false, 0f, 1f);
                    return true;
                case AbilityKind.DecoyDash:
                {
                    myDecoy = Decoy.Make(this, transform.position, transform.rotation, def.duration, false, 0f, 1f);
                    // Leaves a decoy in place and teleports 16 m opposite the aim direction, 1 m
                    // up.
                    Vector3 dest = transform.position - AimDir() * 16f;
                    dest.y = transform.position.y + 1f;
                    TeleportTo(dest, transform.rotation);
                    return true;
                }
                case AbilityKind.Swap:
                {
                    Vector3 here = transform.position;
                    Quaternion rot = transform.rotation;
                    // With a living decoy the two swap places; otherwise a decoy is left behind
                    // and the beast teleports def.radius along the aim.
                    if (myDecoy != null && myDecoy.IsAlive)
                    {
                        Vector3 there = myDecoy.transform.position;
                        myDecoy.transform.position = here;
                        TeleportTo(there + Vector3.up, rot);
                    }
                    else
                    {
                        myDecoy = Decoy.Make(this, here, rot, def.duration, false, 0f, 1f);
                        TeleportTo(here + AimDir() * def.radius + Vector3.up, rot);
                    }
                    Effects.Ring(transform.position + Vector3.up, 4f * Size, new Color(0.4f, 0.9f, 1f), 14);
                    return true;
                }
                case AbilityKind.Trail:
                    trailT = def.duration;
                    trailDef = def;
                    // Trail dps is dmg times power again; with power 0.5 and multiplier 1, dmg is
                    // 47.5 and the trail deals 23.75 per second.
                    trailDmg = dmg * def.power;
                    trailNext = 0f;
                    return true;
                case AbilityKind.Zone:
                {
                    // Corrosion zones are centered on the user; others go ahead along the aim at
                    // def.radius + Radius, at the user's height.
                    Vector3 at = def.status == MechStatus.Corrosion ? transform.position : transform.position + AimDir() * (def.radius + Radius);
                    at.y = transform.position.y;
                    Color col = def.status == MechStatus.Corrosion ? new Color(0.45f, 1f, 0.35f)
                        : def.status == MechStatus.Sobrecalentado ? new Color(1f, 0.4f, 0.1f)
                        : new Color(0.45f, 0.65f, 1f);
                    // Zone dps is dmg × power, and a value of 1 or more makes it a once-per-enemy
                    // zone.
                    AddGround(at, def.radius, def.duration, def.status, def.statusDur, dmg * def.power, def.value >= 1f, col);
                    return true;
                }
                case AbilityKind.Bomb:
                {
                    // The bomb is dropped behind the beast and goes off 1.5 s later; its radius
                    // includes the owner's body radius.
                    var vis = Shapes.Make(PrimitiveType.Sphere, null, transform.position - transform.forward * Radius + Vector3.up, Vector3.one * 1.4f, Mats.Glow(new Color(1f, 0.45f, 0.1f), 3f));
                    bombs.Add(new Bomb { pos = vis.transform.position, at = Time.time + 1.5f, radius = def.radius + Radius, dmg = dmg, status = def.status, statusDur = def.statusDur, vis = vis });
                    return true;
                }
                case AbilityKind.Heal:
                    Heal(def.value);
                    Effects.Ring(transform.position + Vector3.up, 4f * Size, new Color(0.5f, 1f, 0.6f), 18);
                    return true;
                case AbilityKind.PartyHeal:
                    foreach (var w in Allies(def.radius))
                    {
                        w.Heal(def.value);
                        Effects.Ring(w.transform.position + Vector3.up, 3f * w.Size, new Color(0.5f, 1f, 0.6f), 14);
                    }
                    return true;
                case AbilityKind.PartyShield:
                    foreach (var w in Allies(def.radius)) w.GiveShield(def.duration);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Test helper: runs species abilities 0 to 4 with a 0.6 s tick after each, and reports how
        /// many ran without throwing and which ones threw.
        /// </summary>
        public string DebugUseAll()
        {
            string fails = "";
            int ok = 0;
            for (int i = 0; i < 5; i++)
            {
                var def = Abilities.Get(species, i);
                try
                {
                    Execute(def, false);
                    TickAbilities(0.6f);
                    ok++;
                }
                catch (System.Exception ex)
                {
                    fails += " " + def.name + ":" + ex.GetType().Name;
                }
            }
            return ok + "/5" + (fails != "" ? L.T(" FALLAN") + fails : "");
        }

        // --- Daño: invulnerable, marcas, auras, bloqueo ---
        float DefendAbilities(float amount, object source)
        {
            // Order: invulnerability, status damage taken (1.2 while knocked down), then the mark
            // bonus; periodic ticks return after these, so they never trigger retaliation or guard
            // reductions.
            if (invulnT > 0f) return 0f;
            amount *= StatusTakenMult;
            if (markT > 0f && IsPlayerSource(source)) amount *= 1f + markAmt;
            if (dotTick) return amount;
            var src = source as BeastController;
            // An ignited or aura-bearing enemy attacker adds its status to this beast at 10% of
            // the damage per second; 200 damage gives 20 dps.
            if (src != null && src.Ignited && src.team != team)
                ApplyStatus(MechStatus.Sobrecalentado, 3f, src, amount * 0.1f);
            if (src != null && src.elemAuraT > 0f && src.elemAura != MechStatus.Ninguno && src.team != team)
                ApplyStatus(src.elemAura, 3f, src, amount * 0.1f);
            // Combos:
            if (guardT > 0f)
            {
                // The guard cuts damage, for example 0.30 turns 100 into 70, and enemy beast
                // attackers get the guard status for 3 s at 15 dps.
                amount *= 1f - guardAmt;
                if (src != null && src.team != team && guardStatus != MechStatus.Ninguno)
                    src.ApplyStatus(guardStatus, 3f, this, 15f);
            }
            if (frostSkinT > 0f)
            {
                // Frost skin multiplies with the guard, so 0.3 guard and 0.2 frost skin leave 100
                // × 0.7 × 0.8 = 56.
                amount *= 1f - frostSkinAmt;
                if (src != null && src.team != team)
                    src.ApplyStatus(MechStatus.Congelado, 3f, this, 0f);
            }
            if (thornsT > 0f && src != null && src.team != team)
                src.ApplyStatus(MechStatus.Sobrecalentado, 3f, this, 20f);
            // Reflects a share of the already reduced amount back to an enemy beast attacker; the
            // reflecting flags stop two reflectors from bouncing the hit back and forth.
            if (reflectT > 0f && src != null && src.team != team && !reflecting && !src.reflecting)
            {
                reflecting = true; src.TakeDamage(amount * reflectAmt, src.transform.position + Vector3.up * src.Height * 0.5f, this); reflecting = false;
            }
            return amount;
        }

        /// <summary>
        /// Weapon-shot version of the ability multipliers without firepower or overdrive, which
        /// AimAndFire applies itself; it spends a pending crit on the shot.
        /// </summary>
        float WeaponAbilityMult()
        {
            float m = StatusOutMult * BuffDmgMult * TerrainMult;
            if (critNext) { m *= critMult; critNext = false; critMult = 2f; }
            return m;
        }

        // ==================================================================
        // COMBOS (pares de arquetipo)
        // ==================================================================
        static void ResetComboStatics() => ComboReadyAt = 0f;
        /// <summary>
        /// Maps species ids to archetypes; any id not listed, including cefiro and astado, falls to
        /// Cielo.
        /// </summary>
        public static Archetype ArchetypeOf(string id)
        {
            switch (id)
            {
                case "garra": case "umbra": case "navaja": return Archetype.Cazadora;
                case "marea": case "colmillo": case "espejismo": return Archetype.Manada;
                case "igneo": case "coloso": case "tempano": return Archetype.Tanque;
                case "escarcha": case "brasero": case "aguijon": return Archetype.Elemental;
                default: return Archetype.Cielo;
            }
        }
        /// <summary>
        /// Only three species carry an element; all others give Ninguno.
        /// </summary>
        public static MechStatus ElementOf(string id)
            => id == "brasero" ? MechStatus.Sobrecalentado : id == "escarcha" ? MechStatus.Congelado : id == "aguijon" ? MechStatus.Corrosion : MechStatus.Ninguno;
        /// <summary>
        /// Readable home-terrain condition for each species, following the same cases as
        /// CheckTerrain.
        /// </summary>
        public static string TerrainName(string id) => id switch
        {
            "colmillo" => L.T("con al menos una compañera cerca"),
            "garra" => L.T("de día"), "umbra" => L.T("de noche"),
            "navaja" => L.T("en la Pradera o junto a ruinas"),
            "astado" => L.T("en la Pradera"),
            "coloso" => L.T("en llano (Pradera o Desierto)"),
            "aguijon" => L.T("en el Desierto"),
            "espejismo" => L.T("con calor (Desierto o zona volcánica)"),
            "igneo" or "brasero" => L.T("en la zona volcánica"),
            "escarcha" or "tempano" => L.T("en la Tundra"),
            "cefiro" => L.T("en las alturas (terreno alto o volando)"),
            "marea" => L.T("en el agua o en la orilla"),
            _ => "—"
        };
        /// <summary>
        /// Refreshed once per second by TickTerrain; only player-team beasts can have it.
        /// </summary>
        public bool HomeTerrain { get; private set; }
        void TickTerrain(float dt)
        {
            // Non-player beasts and beasts without a species are reset every frame and never
            // checked.
            if (team != Team.Player || species == null) { HomeTerrain = false; return; }
            terrainCheckT -= dt; if (terrainCheckT > 0f) return;
            terrainCheckT = 1f;
            bool was = HomeTerrain;
            HomeTerrain = CheckTerrain();
            // The toast fires only on the transition into home terrain, and only for the piloted
            // beast.
            if (HomeTerrain && !was && IsPiloted && GameManager.Instance != null)
                GameManager.Instance.Toast(data.DisplayName + L.T(" está en su terreno: +10% de daño y recargas más rápidas."), 3f);
        }
        /// <summary>
        /// Day, night and pack checks run before the arena test, so they still count in an arena;
        /// the biome-based ones return false there.
        /// </summary>
        bool CheckTerrain()
        {
            var gm = GameManager.Instance;
            if (gm == null || gm.World == null) return false;
            switch (species.id)
            {
                case "garra": return !SkySystem.IsNight;
                case "umbra": return SkySystem.IsNight;
                case "colmillo":
                    var mates = new List<BeastController>(gm.Companions);
                    if (gm.Deployed != null) mates.Add(gm.Deployed);
                    // Counts the deployed beast and the companions other than this one within
                    // ComboRange; the copied list leaves gm.Companions unchanged.
                    foreach (var m in mates)
                        if (m != null && m != this && m.IsAlive && (m.transform.position - transform.position).magnitude < ComboRange) return true;
                    return false;
            }
            if (gm.InArena) return false;
            var biome = WorldGenerator.BiomeAt(transform.position, out _);
            switch (species.id)
            {
                case "navaja":
                    if (biome == Biome.Pradera) return true;
                    // Ruins within 60 m count even outside the Pradera biome.
                    foreach (var r in gm.World.ruins) if ((r - transform.position).magnitude < 60f) return true;
                    return false;
                case "astado": return biome == Biome.Pradera;
                case "coloso": return biome == Biome.Pradera || biome == Biome.Desierto;
                case "aguijon": return biome == Biome.Desierto;
                case "espejismo": return biome == Biome.Desierto || biome == Biome.Volcan;
                case "brasero": case "igneo": return biome == Biome.Volcan;
                case "tempano": case "escarcha": return biome == Biome.Tundra;
                // Cefiro counts as high when more than 35 m above water level or airborne for more
                // than 0.6 s.
                case "cefiro": return transform.position.y > gm.World.waterLevel + 35f || airTime > 0.6f;
                // Marea counts in water or within 3 m above water level.
                case "marea": return InWater || transform.position.y < gm.World.waterLevel + 3f;
                default: return false;
            }
        }
        float TerrainMult => HomeTerrain ? TerrainDmg : 1f;
        /// <summary>
        /// Checks for a deployed beast, the shared combo cooldown and 100% sync in that order, then
        /// picks the living companion within 30 m with the highest sync at or above the overdrive
        /// threshold. On failure it returns null and why says which check failed.
        /// </summary>
        public static BeastController ComboPartner(GameManager gm, out string why)
        {
            why = null;
            BeastController deployed = gm != null ? gm.Deployed : null;
            if (deployed == null) { why = L.T("No tienes bestia desplegada."); return null; }
            if (Time.time < ComboReadyAt) { why = L.T("Combinado recargando: ") + Mathf.CeilToInt(ComboReadyAt - Time.time) + " s"; return null; }
            if (deployed.data.sync < Progression.OverdriveSync) { why = L.T("Tu bestia necesita sincronía 100%."); return null; }
            BeastController best = null; bool any = false;
            foreach (var comp in gm.Companions)
            {
                if (comp == null || !comp.IsAlive || (comp.transform.position - deployed.transform.position).magnitude > ComboRange) continue;
                any = true;
                if (comp.data.sync >= Progression.OverdriveSync && (best == null || comp.data.sync > best.data.sync)) best = comp;
            }
            // any tells apart no companion in range from companions in range without enough sync.
            if (best == null) why = any ? L.T("Tu compañera necesita sincronía 100%.") : L.T("Necesitas una compañera a menos de 30 m.");
            return best;
        }
        // --- Combinados (combos) ---
        static int PairKey(Archetype a, Archetype b)
        {
            // Order-independent key for an archetype pair: smaller × 5 + larger. Tanque (2) with
            // Cielo (4) gives 14; Cielo with Cielo gives 24, the only pair left to the default arm
            // of the switches below.
            int x = (int)a, y = (int)b;
            return x <= y ? x * 5 + y : y * 5 + x;
        }
        public static string ComboName(Archetype a, Archetype b) => PairKey(a, b) switch
        {
            0 => L.T("Doble acecho"),
            1 => L.T("Cacería en manada"),
            2 => L.T("Yunque y martillo"),
            3 => L.T("Garras elementales"),
            4 => L.T("Picado letal"),
            6 => L.T("Aullido doble"),
            7 => L.T("Estampida de manada"),
            8 => L.T("Jauría elemental"),
            9 => L.T("Rastreo aéreo"),
            12 => L.T("Muralla doble"),
            13 => L.T("Coraza elemental"),
            14 => L.T("Terremoto y viento"),
            18 => L.T("Choque de elementos"),
            19 => L.T("Tormenta elemental"),
            _ => L.T("Ojo del cielo"),
        };
        public static string ComboDesc(Archetype a, Archetype b) => PairKey(a, b) switch
        {
            0 => L.T("las dos invisibles 3 s y su siguiente golpe hace el triple"),
            1 => L.T("marca a los enemigos cercanos (+25% de daño) y +30% de velocidad"),
            2 => L.T("la tanque Derriba en área y la cazadora cae sobre el más fuerte con un golpe triple"),
            3 => L.T("10 s en que todo el daño de las dos aplica el estado de la elemental"),
            4 => L.T("ataque en línea recta de 30 m con mucho daño"),
            6 => L.T("4 lobos holográficos 10 s"),
            7 => L.T("las dos cargan juntas derribando todo"),
            8 => L.T("onda que aplica Fuga y el estado de la elemental"),
            9 => L.T("marca todo en 60 m y la party hace +25% de daño 10 s"),
            12 => L.T("escudo a toda la party 8 s y una onda de Cortocircuito"),
            13 => L.T("10 s: −30% de daño a la party y quien la golpee recibe el estado de la elemental"),
            14 => L.T("empuja lejos a todos y los Derriba"),
            18 => L.T("gran explosión que aplica los estados de las dos"),
            19 => L.T("un tornado 8 s con el estado de la elemental"),
            _ => L.T("las dos 6 s sin recibir daño y +40% de daño"),
        };
        /// <summary>
        /// Runs the combo for two beasts; it does not recheck the ComboPartner conditions but
        /// starts the shared cooldown itself. Strength m is the larger of the two overdrive ability
        /// multipliers, and allies are those within 60 m of a.
        /// </summary>
        public static bool DoCombo(GameManager gm, BeastController a, BeastController b)
        {
            if (a == null || b == null) return false;
            var ga = ArchetypeOf(a.species.id); var gb = ArchetypeOf(b.species.id);
            // la de menor arquetipo hace la carga; la otra, la base
            var A = (int)ga <= (int)gb ? a : b;
            // A is the beast with the lower archetype value, or a when equal; B is the other.
            var B = A == a ? b : a;
            var gA = ArchetypeOf(A.species.id); var gB = ArchetypeOf(B.species.id);
            var allies = a.Allies(60f);
            float m = Mathf.Max(a.AbilityMult(true), b.AbilityMult(true));
            Vector3 pos = a.transform.position;
            var elA = ElementOf(A.species.id); var elB = ElementOf(B.species.id);
            // Uses B's element when it has one, else A's.
            var elem = elB != MechStatus.Ninguno ? elB : elA;   // el estado de la elemental manda
            switch (PairKey(gA, gB))
            {
                case 0:     // Cazadora + Cazadora → Doble acecho
                    // Both beasts go invisible for at least 3 s, and their next hit crits at ×3
                    // instead of ×2.
                    foreach (var w in new[] { a, b }) { w.invisT = Mathf.Max(w.invisT, 3f); w.critNext = true; w.critMult = 3f; }
                    break;
                case 1:     // Cazadora + Manada → Cacería en manada
                    // Marks enemies within 40 m of a for 10 s at +25% player damage, and both
                    // beasts get 1.3 speed for 10 s.
                    foreach (var e in a.EnemiesIn(pos, 40f)) { e.markT = 10f; e.markAmt = 0.25f; }
                    foreach (var w in new[] { a, b }) w.GiveSpeed(1.3f, 10f);
                    break;
                case 2:     // Cazadora + Tanque → Yunque y martillo
                {
                    // B is the tank here because Cazadora has the lowest value; its nova knocks
                    // down within 12 m plus its body radius.
                    B.DoNova(new AbilityDef { kind = AbilityKind.Nova, power = 1f, radius = 12f, status = MechStatus.Derribado, statusDur = 1.5f }, true);
                    BeastController best = null;
                    // Among enemies within 35 m of the hunter, the one with the highest max hp is
                    // chosen.
                    foreach (var e in A.EnemiesIn(A.transform.position, 35f))
                        if (best == null || e.stats.maxHp > best.stats.maxHp) best = e;
                    if (best != null)
                    {
                        Vector3 side = best.transform.position - best.transform.forward * (best.Radius + A.Radius + 2f);
                        side.y = best.transform.position.y + 1f;
                        Vector3 back = best.transform.position - side; back.y = 0f;
                        A.TeleportTo(side, back.sqrMagnitude > 0.01f ? Quaternion.LookRotation(back) : A.transform.rotation);
                        // Triple damage, 95 × 3 × m, with an empty def, so no status and no ice
                        // break.
                        A.Hit(best, 95f * 3f * m, new AbilityDef());
                    }
                    break;
                }
                case 3:     // Cazadora + Elemental → Garras elementales
                    foreach (var w in new[] { a, b }) { w.elemAuraT = 10f; w.elemAura = elem; }
                    break;
                case 4:     // Cazadora + Cielo → Picado letal
                {
                    Vector3 aim = a.AimDir();
                    Vector3 dash = a.transform.position;
                    float trail = 30f;
                    // Pierce along a's aim: 30 m long and 4 m plus the target radius wide,
                    // starting at a; the 18 m query sphere around the segment midpoint covers both
                    // ends.
                    for (int i = 1; i <= 8; i++) Effects.Spark(dash + Vector3.up * 2f + aim * trail * i / 8f, new Color(1f, 0.85f, 0.4f), 2.5f, 0.3f);
                    foreach (var e in a.EnemiesIn(dash + aim * (trail * 0.5f), 18f))
                    {
                        Vector3 d = e.transform.position - dash; d.y = 0f;
                        float along = Vector3.Dot(d, aim);
                        // Skips enemies behind a or beyond the 30 m segment, measured along the
                        // aim.
                        if (along < 0f || along > trail) continue;
                        // Perpendicular distance from the aim line.
                        if ((d - aim * along).magnitude > 4f + e.Radius) continue;
                        a.Hit(e, 95f * 3f * m, new AbilityDef());
                    }
                    break;
                }
                case 6:     // Manada + Manada → Aullido doble
                    for (int i = 0; i < 4; i++)
                    {
                        // Four decoys at 90° steps around a, a.Radius + 5 m out, for 10 s.
                        float ang = i * Mathf.PI * 0.5f;
                        Vector3 off = new Vector3(Mathf.Sin(ang), 0, Mathf.Cos(ang)) * (a.Radius + 5f);
                        Decoy.Make(a, pos + off, a.transform.rotation, 10f, true, 95f * 0.4f * m, 0.6f);
                    }
                    break;
                case 7:     // Manada + Tanque → Estampida
                    foreach (var w in new[] { a, b })
                        w.Execute(new AbilityDef { kind = AbilityKind.Dash, power = 1.3f, duration = 0.9f, status = MechStatus.Derribado, statusDur = 1.5f }, true);
                    break;
                case 8:     // Manada + Elemental → Jauría elemental
                    // Fuga nova from a with radius 16; the element is then applied separately in
                    // the same area for 5 s.
                    a.DoNova(new AbilityDef { kind = AbilityKind.Nova, power = 1.2f, radius = 16f, status = MechStatus.Fuga, statusDur = 6f }, true);
                    if (elem != MechStatus.Ninguno) foreach (var e in a.EnemiesIn(pos, 16f + a.Radius)) e.ApplyStatus(elem, 5f, a, 95f * 0.15f * m);
                    break;
                case 9:     // Manada + Cielo → Rastreo aéreo
                    foreach (var e in a.EnemiesIn(pos, 60f)) { e.markT = 10f; e.markAmt = 0.25f; }
                    // Damage buff for allies of a within 60 m; GiveDamageBuff overwrites any
                    // current multiplier.
                    foreach (var w in allies) w.GiveDamageBuff(1.25f, 10f);
                    break;
                case 12:    // Tanque + Tanque → Muralla doble
                    // An 8 s shield for every ally, then a short Cortocircuito nova.
                    foreach (var w in allies) w.GiveShield(8f);
                    a.DoNova(new AbilityDef { kind = AbilityKind.Nova, power = 0.6f, radius = 14f, status = MechStatus.Cortocircuito, statusDur = 1f }, true);
                    break;
                case 13:    // Tanque + Elemental → Coraza elemental
                    // Allies take 30% less damage for 10 s and pass the element to attackers; with
                    // no element only the reduction applies.
                    foreach (var w in allies) { w.guardT = 10f; w.guardAmt = 0.30f; w.guardStatus = elem; }
                    break;
                case 14:    // Tanque + Cielo → Terremoto y viento
                    foreach (var e in a.EnemiesIn(pos, 22f))
                    {
                        Vector3 d = e.transform.position - pos; d.y = 0f;
                        // Pushes outward from a at 28 m/s; enemies standing on a's position are
                        // pushed along a's facing.
                        e.Knockback((d.sqrMagnitude > 0.01f ? d.normalized : a.transform.forward) * 28f);
                        a.Hit(e, 95f * 0.8f * m, new AbilityDef { status = MechStatus.Derribado, statusDur = 1.5f });
                    }
                    Effects.Ring(pos + Vector3.up, 22f, new Color(0.8f, 0.7f, 0.5f), 36);
                    break;
                case 18:    // Elemental + Elemental → Choque de elementos
                    // The nova carries A's element; B's element is added to the same area
                    // afterward when present.
                    a.DoNova(new AbilityDef { kind = AbilityKind.Nova, power = 2f, radius = 18f, status = elA, statusDur = 5f }, true);
                    if (elB != MechStatus.Ninguno) foreach (var e in a.EnemiesIn(pos, 18f + a.Radius)) e.ApplyStatus(elB, 5f, a, 95f * 0.15f * m);
                    {
                        Color cX = elA != MechStatus.Ninguno ? Abilities.StatusColors[(int)elA] : new Color(1f, 0.6f, 0.2f);
                        Color cB = elB != MechStatus.Ninguno ? Abilities.StatusColors[(int)elB] : new Color(0.7f, 0.9f, 1f);
                        Effects.Explosion(pos + Vector3.up * 2f, 2.5f, cX, cB);
                        Effects.Ring(pos + Vector3.up * 0.5f, 18f, cX, 30);
                        Effects.Ring(pos + Vector3.up * 1f, 13f, cB, 24);
                        ThirdPersonCamera.Shake(0.5f, 0.5f);
                    }
                    break;
                case 19:    // Elemental + Cielo → Tormenta elemental
                {
                    Color elC = elem != MechStatus.Ninguno ? Abilities.StatusColors[(int)elem] : new Color(0.75f, 0.9f, 1f);
                    // The tornado starts 10 m ahead of a and drifts along a's aim at 4 m/s for 8
                    // s; a owns it and ticks it.
                    var tv = Shapes.Make(PrimitiveType.Cylinder, null, pos + a.transform.forward * 10f + Vector3.up * 6f, new Vector3(6, 6, 6), Mats.Glow(elC, 1.4f));
                    a.tornadoes.Add(new Tornado { pos = pos + a.transform.forward * 10f, vel = a.AimDir() * 4f, until = Time.time + 8f, dmg = 95f * 0.3f * m, vis = tv, status = elem });
                    break;
                }
                default:    // Cielo + Cielo → Ojo del cielo
                    // Both beasts become invulnerable for at least 6 s with a 1.4 damage buff.
                    foreach (var w in new[] { a, b }) { w.invulnT = Mathf.Max(w.invulnT, 6f); w.GiveDamageBuff(1.4f, 6f); }
                    break;
            }
            // Shared cooldown for all beasts; ComboPartner refuses until it passes.
            ComboReadyAt = Time.time + ComboCooldown;
            Effects.Ring(a.transform.position + Vector3.up, 6f * a.Size, new Color(1f, 0.85f, 0.3f), 24);
            Effects.Ring(b.transform.position + Vector3.up, 6f * b.Size, new Color(1f, 0.85f, 0.3f), 24);
            Sfx.Play2D(Sfx.Special, 1f);
            if (gm != null) gm.Toast(L.T("¡") + ComboName(ga, gb).ToUpper() + "! " + a.data.DisplayName + L.T(" y ") + b.data.DisplayName, 4f);
            return true;
        }

        /// <summary>
        /// Counts down the aura and guard granted by combos.
        /// </summary>
        void TickCombo(float dt)
        {
            if (elemAuraT > 0f) elemAuraT -= dt;
            if (guardT > 0f) guardT -= dt;
        }

        /// <summary>
        /// Speed factor in water for non-swimmers: from the commander profile for player beasts,
        /// else 0.6.
        /// </summary>
        float WaterMult => team == Team.Player && GameManager.Instance != null
            ? Commander.WaterSlow(GameManager.Instance.Profile) : 0.6f;
        /// <summary>
        /// Only lengthens an overdrive that is already running.
        /// </summary>
        public void ExtendOverdrive(float s) { if (overdriveT > 0f) overdriveT += s; }
        public void StartOverdrive(float s)
        { if (!IsAlive) return; overdriveT = Mathf.Max(overdriveT, s); SetGlow(true); }
        /// <summary>
        /// Adds a fraction of max energy, capped at max; 0.25 on a 100 max adds 25.
        /// </summary>
        public void AddEnergy(float fraction) { energy = Mathf.Min(stats.maxEnergy, energy + stats.maxEnergy * fraction); }
        public void ResetOverdriveCooldown() { overdriveCd = 0f; }

        // ==================================================================
        // NÚCLEO
        // ==================================================================
        public bool IsBoss => team == Team.Wild && (titan || legendary || elite || guardianIndex >= 0);
        /// <summary>
        /// Wild, not a guardian, not flagged noTame, and either not elite or a zone alpha the
        /// profile can tame.
        /// </summary>
        public bool Tameable => team == Team.Wild && guardianIndex < 0 && !noTame
            && (!elite || (zoneAlpha && GameManager.Instance != null && Commander.CanTameAlpha(GameManager.Instance.Profile)));
        /// <summary>
        /// Tameable and below 20% of max hp.
        /// </summary>
        public bool Weakened => Tameable && IsAlive && hp < stats.maxHp * WeakThreshold;
        public float LastHurtTime => lastHurtTime;
        public float Height { get; private set; }
        public bool Gliding { get; private set; }
        public bool InWater { get; private set; }
        public float Radius { get; private set; }
        public float Size { get; private set; }
        public object LastAttacker { get; set; }
        public event System.Action<BeastController, object> Died;
        public Team Team => team;
        public bool IsAlive => hp > 0f;
        public float AimHeight => Height * 0.55f;
        public float Speed => speedNow;
        public bool Boosting => boostingNow;
        public float SpecialCooldown => Mathf.Max(0f, specialCd);
        public float OverdriveTime => Mathf.Max(0f, overdriveT);
        public float OverdriveCooldown => Mathf.Max(0f, overdriveCd);
        public bool ShieldActive => shieldT > 0f;
        /// <summary>
        /// Non-wild beasts need slot 0 unlocked; wild beasts get the special only when elite.
        /// </summary>
        public bool SpecialUnlocked => team != Team.Wild ? SlotUnlocked(0) : elite;
        Transform IDamageable.transform => transform;

        /// <summary>
        /// Unity calls this on destruction, including the Destroy at death in TakeDamage, and it
        /// removes the scene objects this beast owns.
        /// </summary>
        void OnDestroy() { OnDestroyAbilities(); }

        /// <summary>
        /// Only player-team beasts at the overdrive sync threshold.
        /// </summary>
        public bool OverdriveUnlocked => team == Team.Player && data.sync >= Progression.OverdriveSync;

        /// <summary>
        /// Creates the GameObject, adds the CharacterController first and then this component, and
        /// runs Setup before returning.
        /// </summary>
        public static BeastController Spawn(BeastData data, Team team, Vector3 pos, Quaternion rot, bool elite = false)
        {
            var go = new GameObject((team == Team.Wild ? "Salvaje_" : "Bestia_") + data.speciesId);
            go.transform.SetPositionAndRotation(pos, rot);
            go.AddComponent<CharacterController>();
            var bc = go.AddComponent<BeastController>();
            bc.Setup(data, team, elite);
            return bc;
        }

        void Setup(BeastData d, Team t, bool isElite)
        {
            data = d; team = t; elite = isElite;
            // Each staged spawn flag is copied and reset, so it applies to exactly one Setup.
            titan = nextSpawnIsTitan; nextSpawnIsTitan = false;
            rival = nextSpawnIsRival; nextSpawnIsRival = false;
            legendary = nextSpawnIsLegendary; nextSpawnIsLegendary = false;
            int rivalPaint = nextRivalPaint; nextRivalPaint = 0;
            species = Catalog.GetSpecies(d.speciesId);
            stats = ComputeStats();
            // First match wins: titan 2.6, elite 1.3, legendary 1.35.
            float scale = titan ? 2.6f : elite ? 1.3f : legendary ? 1.35f : 1f;
            Size = stats.size * scale;
            var weapon = Catalog.GetPart(d.weaponId) ?? Catalog.GetPart("w_pulse_1");
            var weapon2 = string.IsNullOrEmpty(d.weapon2Id) ? null : Catalog.GetPart(d.weapon2Id);
            // Rivals and legendaries use the staged paint, player beasts their saved paint, other
            // wild beasts none.
            int paint = rival || legendary ? rivalPaint : team == Team.Player ? d.paint : 0;
            // Indexes outside 1 to Colors.Length - 1 mean no paint; these builder settings are
            // staged in statics just before Build.
            BeastBuilder.nextPaint = paint <= 0 || paint >= Paints.Colors.Length ? (Color?)null : Paints.Colors[paint];
            BeastBuilder.nextEvoRoute = EvoRoutes.RouteOf(d);
            BeastBuilder.nextShiny = d.shiny && !titan && !rival && !legendary;
            BeastBuilder.nextDecal = team == Team.Player ? d.decal : 0;
            BeastBuilder.nextModel = d.modelId;
            // Plain wild beasts, not rival or legendary, are built with the wild flag.
            rig = BeastBuilder.Build(species, Catalog.GetArmor(d.armorId), weapon, team == Team.Wild && !rival && !legendary, elite, d.evolved, transform, Size, weapon2);
            if (rival) AddRider();
            Height = rig.topHeight * Size;
            // Radius is the larger of 60% body width and 30% body length, times Size, capped at
            // 45% of height. Example: width 2, length 5, Size 1 and height 3 give max(1.2, 1.5) =
            // 1.5, capped to 1.35.
            Radius = Mathf.Min(Mathf.Max(species.bodyWidth * 0.6f, species.bodyLen * 0.3f) * Size, Height * 0.45f);
            cc = GetComponent<CharacterController>();
            cc.height = Height;
            cc.radius = Radius;
            cc.center = new Vector3(0f, Height * 0.5f, 0f);
            cc.slopeLimit = 50f;
            // Step height is 45% of the scaled leg length, at most 30% of height.
            cc.stepOffset = Mathf.Min(species.legLen * Size * 0.45f, Height * 0.3f);
            cc.skinWidth = 0.06f * Size;
            // Zero so even tiny moves still update the controller.
            cc.minMoveDistance = 0f;
            // Player beasts resume at their saved hp fraction, at least 1%; others start full.
            hp = stats.maxHp * (team == Team.Player ? Mathf.Clamp(d.hpFraction, 0.01f, 1f) : 1f);
            energy = stats.maxEnergy;
            SetupParts();
            // Wild beasts get a BeastLod unless one is already attached.
            if (team == Team.Wild && GetComponent<BeastLod>() == null)
                gameObject.AddComponent<BeastLod>().Init(Size, null);
            if (d.shiny) Shiny.Attach(this);
        }

        BeastStats ComputeStats()
        {
            // Modifiers stack on the base stats in this order, relics only for player beasts and
            // titan last; an elite titan multiplies max hp by 3 × 4 = 12 and adds 20 defense.
            var s = BeastStats.Compute(data);
            if (elite) { s.maxHp *= 3f; s.firepower *= 1.4f; s.defense += 10f; }
            if (legendary) { s.maxHp *= 5f; s.firepower *= 1.3f; s.defense += 8f; }
            if (rival) { s.maxHp *= 2f; s.firepower *= 1.15f; s.defense += 6f; }
            if (team == Team.Player) Relics.Apply(ref s);
            if (titan) { s.maxHp *= 4f; s.firepower *= 1.3f; s.defense += 10f; }
            return s;
        }

        public void RefreshStats(float healFraction = 0f)
        {
            // Keeps the hp fraction across the recompute and adds healFraction. Example: 300 of
            // 600 is 0.5; a new max of 800 with 0.1 healing gives 0.6 × 800 = 480.
            float frac = stats.maxHp > 0f ? hp / stats.maxHp : 1f;
            stats = ComputeStats();
            hp = Mathf.Min(stats.maxHp, stats.maxHp * Mathf.Clamp01(frac + healFraction));
            energy = Mathf.Min(energy, stats.maxEnergy);
            // Player beasts save the fraction back to data.
            if (team == Team.Player) data.hpFraction = hp / stats.maxHp;
        }

        public void Heal(float fraction)
        {
            // Player beasts are not healed while the no-repair exam rule is on.
            if (team == Team.Player && DungeonSystem.ExamNoRepair) return;
            // The fraction is of max hp and is halved under Fuga: 0.2 on a 1000 max heals 200, or
            // 100 while leaking.
            fraction *= StatusHealMult;
            hp = Mathf.Min(stats.maxHp, hp + stats.maxHp * fraction);
            if (team == Team.Player) data.hpFraction = hp / stats.maxHp;
        }

        public void TeleportTo(Vector3 pos, Quaternion rot)
        {
            // The controller is disabled for the move because an enabled CharacterController can
            // overwrite a direct transform change; speeds are zeroed so old momentum does not
            // carry over.
            cc.enabled = false;
            transform.SetPositionAndRotation(pos, rot);
            cc.enabled = true;
            speedNow = 0f;
            vVel = 0f;
        }

        void Update()
        {
            // Nothing runs for a dead beast or before Setup has fetched the controller.
            if (!IsAlive || cc == null) return;
            float dt = Time.deltaTime;
            fireCd -= dt;
            overdriveCd -= dt;
            // The legacy special cooldown ticks twice as fast in overdrive with ta_frenesi, like
            // the slots in TickAbilities.
            specialCd -= dt * (overdriveT > 0f && team == Team.Player && GameManager.Instance != null && Commander.Has(GameManager.Instance.Profile, "ta_frenesi") ? 2f : 1f);
            if (overdriveT > 0f)
            {
                overdriveT -= dt;
                // When overdrive ends the glow turns off and, for player beasts, the GameManager
                // is notified.
                if (overdriveT <= 0f)
                {
                    SetGlow(false);
                    if (team == Team.Player && GameManager.Instance != null) GameManager.Instance.OnOverdriveEnded(this);
                }
            }
            if (shieldT > 0f) { shieldT -= dt; UpdateShield(dt); }
            bool od = overdriveT > 0f;
            if (furyT > 0f) furyT -= dt;
            if (slowT > 0f) slowT -= dt;
            // Input is cleared on each stunned frame after the controller wrote it, so nothing
            // below acts on it.
            if (stunT > 0f) { stunT -= dt; input.Clear(); }
            // Timers and effects tick before movement, so a dash started by TickAbilities this
            // frame moves at dash speed immediately.
            UpdateTalentEffects(dt);
            TickStatus(dt);
            TickAbilities(dt);
            TickDefense(dt);
            TickMelee(dt);
            TickTerrain(dt);
            TickCombo(dt);

            Vector3 move = input.move; move.y = 0f;
            float throttle = Mathf.Clamp01(move.magnitude);
            // Boost needs energy above 1 and some stick input; it costs 22 per second ×
            // boostCostMult outside overdrive, while in overdrive it is free and regen is tripled.
            boostingNow = input.boost && energy > 1f && throttle > 0.1f;
            if (boostingNow && !od) energy -= 22f * stats.boostCostMult * dt;
            else energy += stats.regen * (od ? 3f : 1f) * SkySystem.RegenMult * dt;
            energy = Mathf.Clamp(energy, 0f, stats.maxEnergy);

            bool grounded = cc.isGrounded;
            if (dashT > 0f)
            {
                dashT -= dt;
                // Dash speed is 2.8 times base speed, at least 45 m/s; turning is skipped while
                // dashing.
                speedNow = Mathf.Max(stats.speed * 2.8f, 45f);
                // Contact damage sphere just ahead of the beast each frame; dashHits lets each
                // target take it once.
                CombatUtil.AreaDamage(transform.position + transform.forward * Radius + Vector3.up * Height * 0.4f, Radius + 1.5f,
                    60f * stats.firepower * (od ? 2f : 1f) * dashPower * StatusOutMult, team, this, dashHits, false, DamageType.Neutral);
                // Speed drops back to base speed when the dash ends.
                if (dashT <= 0f) speedNow = stats.speed;
            }
            else
            {
                if (throttle > 0.05f)
                {
                    var look = Quaternion.LookRotation(move.normalized, Vector3.up);
                    // Turning is 40% as fast in the air.
                    transform.rotation = Quaternion.RotateTowards(transform.rotation, look, stats.turn * dt * (grounded ? 1f : 0.4f));
                }
                // Less speed when facing away from the stick: dot 1 gives 1, dot 0 gives 0.25, dot
                // -1 gives 0.
                float facing = throttle > 0.05f ? Mathf.Clamp01(Vector3.Dot(transform.forward, move.normalized) * 0.75f + 0.25f) : 0f;
                // All movement factors multiply: boost 1.6, overdrive 1.4, broken legs 0.55, rage,
                // sky, slow 0.5, status, buff, block 0.5, and water (1.35 for swimmers, WaterMult
                // for others).
                float target = stats.speed * throttle * facing * (boostingNow ? 1.6f : 1f) * (od ? 1.4f : 1f) * (LegsBroken ? LegsBrokenSpeed : 1f)
                    * rage * SkySystem.SpeedMult * (slowT > 0f ? 0.5f : 1f) * StatusMoveMult * (speedBuffT > 0f ? speedBuffMult : 1f)
                    * (Blocking ? 0.5f : 1f) * (InWater ? (species.swimmer ? 1.35f : WaterMult) : 1f);
                // Slowing down is faster than speeding up: 2.5 against 1.4 times base speed per
                // second.
                float accel = target > speedNow ? stats.speed * 1.4f : stats.speed * 2.5f;
                // Air control is 20% except while leaping, gliding or swimming.
                if (!grounded && !leaping && !Gliding && (!InWater || !species.swimmer)) accel *= 0.2f;
                speedNow = Mathf.MoveTowards(speedNow, target, accel * dt);
            }

            if (grounded)
            {
                // Landing from a Leap after more than 0.25 s airborne triggers LeapImpact.
                if (leaping && airTime > 0.25f) { leaping = false; LeapImpact(); }
                if (vVel < 0f) vVel = -3f;
                airTime = 0f;
                // Jumps are blocked while dashing and with broken legs.
                if (input.jump && dashT <= 0f && !LegsBroken) vVel = stats.jump;
            }
            else
            {
                airTime += dt;
                if (species.flyer && !LegsBroken)
                {
                    // Flyers can flap after 0.15 s airborne for 12 energy, adding 0.75 of jump
                    // speed on top of any upward speed.
                    if (input.jump && airTime > 0.15f && energy >= 12f)
                    {
                        vVel = Mathf.Max(vVel, 0f) + stats.jump * 0.75f;
                        energy -= 12f;
                        Gliding = false;
                    }
                    // Holding jump while falling glides; the fall is then capped at 3.5 m/s.
                    Gliding = input.jumpHeld && vVel < 0f;
                }
            }
            vVel += Gravity * dt;
            if (Gliding && !grounded) vVel = Mathf.Max(vVel, -3.5f);

            // InWater is recomputed each frame and stays false in arenas or without a world.
            InWater = false;
            var gm = GameManager.Instance;
            if (gm != null && gm.World != null && !gm.InArena)
            {
                float water = gm.World.waterLevel;
                // Swimmers float when the point at 35% of their height is under the water level,
                // pulled up at 3 m/s per meter of depth; non-swimmers count as in water from half
                // height.
                if (species.swimmer && transform.position.y + Height * 0.35f < water)
                {
                    InWater = true;
                    vVel = Mathf.MoveTowards(vVel, (water - (transform.position.y + Height * 0.35f)) * 3f, 40f * dt);
                    if (input.jump) vVel = stats.jump * 0.8f;
                }
                else if (!species.swimmer && transform.position.y + Height * 0.5f < water)
                    InWater = true;
            }
            if (grounded) Gliding = false;

            // One controller move per frame sums forward speed, vertical velocity, knockback and
            // dodge.
            cc.Move((transform.forward * speedNow + Vector3.up * vVel + knockVel + dodgeVel) * dt);
            Vector3 flat = cc.velocity; flat.y = 0f;
            // When blocked to under half the intended speed, speedNow moves 30% toward the actual
            // speed so it does not keep pushing into walls; dashes are exempt.
            if (speedNow > 2f && flat.magnitude < speedNow * 0.5f && dashT <= 0f)
                speedNow = Mathf.Lerp(speedNow, flat.magnitude, 0.3f);

            var cam = Camera.main;
            // Animation runs only within 130 m of the main camera (16900 = 130²), or always when
            // there is no main camera.
            if (cam == null || (cam.transform.position - transform.position).sqrMagnitude < 16900f)
                Animate(dt, cc.isGrounded);
            AimAndFire(dt, od);
            HandleAbilities(od);

            // Piloted player beasts gain sync while moving, capped at 100.
            if (team == Team.Player && IsPiloted && speedNow > 2f)
                data.sync = Mathf.Min(100f, data.sync + dt * 0.05f * stats.syncMult);
            // One-shot inputs are consumed here, after every system has read them.
            input.jump = input.special = input.overdrive = input.ability2 = input.ability3 = input.dash = false;

            // Beasts that fall below -60 m are put back 2 m above the ground at their horizontal
            // position.
            if (transform.position.y < -60f && GameManager.Instance != null)
            {
                Vector3 p = transform.position;
                p.y = GameManager.Instance.GroundHeight(p) + 2f;
                TeleportTo(p, transform.rotation);
            }
        }

        void Animate(float dt, bool grounded)
        {
            // Stride length, at least 0.6 m, sets how fast phase advances for a given speed.
            float stride = Mathf.Max(0.6f, rig.legLength * Size * 1.5f);
            float spd = Mathf.Abs(speedNow);
            float prevPhase = phase;
            phase += spd / stride * Mathf.PI * dt;
            // Footsteps play only on the ground, not while dashing, above 0.8 m/s and within 70 m
            // of the camera.
            if (grounded && dashT <= 0f && spd > 0.8f && Camera.main != null
                && (Camera.main.transform.position - transform.position).sqrMagnitude < 4900f)
            {
                foreach (var leg in rig.legs)
                {
                    float before = prevPhase + leg.phaseOffset - Mathf.PI * 0.5f;
                    float after = phase + leg.phaseOffset - Mathf.PI * 0.5f;
                    // A step sounds when a leg's shifted phase crosses a multiple of 2π; break
                    // keeps it to one sound per frame.
                    if (Mathf.Floor(before / (Mathf.PI * 2f)) != Mathf.Floor(after / (Mathf.PI * 2f)))
                    {
                        Sfx.Step(leg.hip.position - Vector3.up * rig.legLength * Size, Size);
                        break;
                    }
                }
            }
            // gait is 0 standing and 1 at base speed; it scales the leg swing up to 32°, the bob
            // and the head nod.
            float gait = Mathf.Clamp01(spd / Mathf.Max(1f, stats.speed));
            float swing = Mathf.Lerp(0f, 32f, gait);
            foreach (var leg in rig.legs)
            {
                float hipAng, kneeAng;
                // Airborne or dashing legs hold a tucked pose, front and back legs swung opposite
                // ways.
                if (!grounded || dashT > 0f)
                {
                    hipAng = leg.hipRest + (leg.front ? -25f : 25f);
                    kneeAng = leg.kneeRest + 35f;
                }
                else
                {
                    float sn = Mathf.Sin(phase + leg.phaseOffset);
                    float cs = Mathf.Cos(phase + leg.phaseOffset);
                    hipAng = leg.hipRest + sn * swing;
                    // The knee bends only in the half of the cycle where the cosine is negative.
                    kneeAng = leg.kneeRest + Mathf.Max(0f, -cs) * swing * 1.4f;
                }
                leg.hip.localRotation = Quaternion.Slerp(leg.hip.localRotation, Quaternion.Euler(hipAng, 0f, 0f), dt * 18f);
                leg.knee.localRotation = Quaternion.Slerp(leg.knee.localRotation, Quaternion.Euler(kneeAng, 0f, 0f), dt * 18f);
            }
            float bob = Mathf.Abs(Mathf.Sin(phase)) * 0.08f * gait + Mathf.Sin(Time.time * 2f) * 0.02f;
            rig.body.localPosition = rig.bodyRest + Vector3.up * bob;
            rig.head.localRotation = rig.headRest * Quaternion.Euler(Mathf.Sin(phase * 2f) * 3f * gait + Mathf.Sin(Time.time * 1.3f) * 2f, 0f, 0f);
            // Wing 0 is the left side; wings flap in the air unless gliding and fold to 55° on the
            // ground.
            for (int i = 0; i < rig.wings.Count; i++)
            {
                float side = i == 0 ? -1f : 1f;
                float flap = !grounded ? (Gliding ? 0f : Mathf.Sin(Time.time * 14f) * 35f) : 0f;
                float fold = grounded ? 55f : 0f;
                rig.wings[i].localRotation = Quaternion.Slerp(rig.wings[i].localRotation, Quaternion.Euler(0f, side * -fold * 0.5f, side * (flap + fold)), dt * 12f);
            }
            for (int i = 0; i < rig.tail.Count; i++)
            {
                // Each tail segment lags the one before and sways more; the motion shrinks with
                // speed.
                float yaw = Mathf.Sin(Time.time * 2.2f - i * 0.7f) * (6f + i * 3f) * (1f - gait * 0.5f);
                float pitch = Mathf.Sin(Time.time * 1.6f + i * 0.6f) * 3f;
                rig.tail[i].localRotation = rig.tailRest[i] * Quaternion.Euler(pitch, yaw, 0f);
            }
            Quaternion tilt = Quaternion.identity;
            // Tilts the model toward the ground normal, capped at 25°, easing into it.
            if (grounded && Physics.Raycast(transform.position + Vector3.up * Height * 0.5f, Vector3.down, out RaycastHit hit, Height * 1.5f, ~4, QueryTriggerInteraction.Ignore))
            {
                Quaternion toNormal = Quaternion.FromToRotation(Vector3.up, hit.normal);
                tilt = Quaternion.Inverse(transform.rotation) * toNormal * transform.rotation;
                if (Quaternion.Angle(Quaternion.identity, tilt) > 25f)
                    tilt = Quaternion.Slerp(Quaternion.identity, tilt, 25f / Quaternion.Angle(Quaternion.identity, tilt));
            }
            rig.model.localRotation = Quaternion.Slerp(rig.model.localRotation, tilt, dt * 6f);
        }

        void AimTurret(Transform yaw, Transform pitchT, Vector3 aim, float dt)
        {
            // Skipped when a turret transform is missing, such as the second turret on
            // single-weapon beasts.
            if (yaw == null || pitchT == null) return;
            Vector3 up = yaw.parent.up;
            Vector3 flat = Vector3.ProjectOnPlane(aim - yaw.position, up);
            if (flat.sqrMagnitude > 0.01f)
                yaw.rotation = Quaternion.Slerp(yaw.rotation, Quaternion.LookRotation(flat, up), dt * 12f);
            Vector3 local = yaw.InverseTransformDirection(aim - pitchT.position);
            // Pitch is measured in the yaw frame and clamped to 40° up and 20° down.
            float pitch = -Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg;
            pitch = Mathf.Clamp(pitch, -40f, 20f);
            pitchT.localRotation = Quaternion.Slerp(pitchT.localRotation, Quaternion.Euler(pitch, 0f, 0f), dt * 12f);
        }

        public bool HasSecondWeapon => rig != null && rig.muzzles2.Count > 0;
        /// <summary>
        /// Slot 1 is used only when a second weapon exists and data selects it.
        /// </summary>
        public int ActiveWeapon => HasSecondWeapon && data.activeWeapon == 1 ? 1 : 0;

        public bool SwitchWeapon(int idx)
        {
            // Returns false when the weapon is already active or the second one is missing;
            // otherwise it saves the choice, recomputes stats and adds a 0.35 s firing delay.
            if (idx == ActiveWeapon) return false;
            if (idx == 1 && !HasSecondWeapon) return false;
            data.activeWeapon = idx;
            RefreshStats(0f);
            fireCd = 0.35f;
            Sfx.PlayAt(Sfx.Click, transform.position, 0.8f, 0f);
            return true;
        }

        void AimAndFire(float dt, bool od)
        {
            // Without an aim point the guns aim 60 m ahead at half height.
            Vector3 aim = input.hasAim ? input.aim : transform.position + transform.forward * 60f + Vector3.up * Height * 0.5f;
            AimTurret(rig.turretYaw, rig.turretPitch, aim, dt);
            AimTurret(rig.turretYaw2, rig.turretPitch2, aim, dt);
            var muzzles = ActiveWeapon == 1 ? rig.muzzles2 : rig.muzzles;
            // No shot without fire input, while reloading, without muzzles (breaking the weapon
            // clears them) or while blocking.
            if (!input.fire || fireCd > 0f || muzzles.Count == 0 || Blocking) return;
            if (team == Team.Player && DungeonSystem.ExamNoFire && GameManager.Instance != null && GameManager.Instance.Deployed == this) return;
            var weapon = stats.weapon;
            // Shots are free in overdrive.
            float cost = od ? 0f : weapon.energyCost * stats.shotCostMult;
            if (energy < cost) return;
            energy -= cost;
            // The delay is one over the shot rate: fireRate 4 with multipliers 1 gives 0.25 s, and
            // the 0.1 rate floor caps the delay at 10 s.
            fireCd = 1f / Mathf.Max(0.1f, weapon.fireRate * stats.fireRateMult * rage);
            // Cycles through the muzzles in turn.
            var muzzle = muzzles[muzzleIdx % muzzles.Count];
            muzzleIdx++;
            Vector3 dir = (aim - muzzle.position).normalized;
            // Firepower, overdrive ×2, fury, command and WeaponAbilityMult, which may spend a
            // pending crit.
            float dmg = weapon.damage * stats.firepower * (od ? 2f : 1f) * FuryMult * cmdDamageMult * WeaponAbilityMult();
            // A separate random crit from stats, also ×2.
            if (stats.critChance > 0f && Random.value < stats.critChance) dmg *= 2f;
            // Missiles home on the living enemy closest to the aim point within 22 m.
            Transform homing = weapon.weaponType == WeaponType.Missile ? FindHomingTarget(aim) : null;
            Projectile.Fire(muzzle.position, dir, weapon, dmg, team, this, homing, Mathf.Lerp(1f, Size, 0.5f));
            Sfx.Shot(weapon.weaponType, muzzle.position, team == Team.Player);
            if (team == Team.Player)
            {
                LastPlayerShot = Time.time;
                var gm = GameManager.Instance;
                // Pilot-shot time uses unscaled time, unlike LastPlayerShot.
                if (gm != null && gm.Piloting && gm.Deployed == this) LastPilotShot = Time.unscaledTime;
            }
            Effects.Spark(muzzle.position, team == Team.Player ? CombatUtil.WeaponColor(weapon.weaponType) : rig.glow, 0.45f * Size, 0.07f);
        }

        Transform FindHomingTarget(Vector3 aim)
        {
            // Allocates a fresh array on each call; layer 2 and triggers are skipped.
            var hits = Physics.OverlapSphere(aim, 22f, ~4, QueryTriggerInteraction.Ignore);
            Transform best = null;
            float bd = float.MaxValue;
            foreach (var h in hits)
            {
                var d = h.GetComponentInParent<IDamageable>();
                if (d != null && d.Team != team && d.IsAlive)
                {
                    float dist = (d.transform.position - aim).sqrMagnitude;
                    if (dist < bd) { bd = dist; best = d.transform; }
                }
            }
            return best;
        }

        void HandleAbilities(bool od)
        {
            // Player beasts use the slot system; others fire the species special for 30 energy
            // with an 8 s cooldown when SpecialUnlocked.
            if (team == Team.Player) HandlePlayerAbilities(od);
            else if (input.special && SpecialUnlocked && specialCd <= 0f && energy >= 30f)
            {
                energy -= 30f;
                specialCd = 8f * stats.cooldownMult;
                DoSpecial(od);
            }
            // Overdrive lasts 10 s plus the profile bonus, has a 45 s cooldown, refills energy and
            // then runs the species ultimate.
            if (input.overdrive && OverdriveUnlocked && overdriveCd <= 0f)
            {
                var gm = GameManager.Instance;
                overdriveT = 10f + (gm != null ? Commander.OverdriveExtra(gm.Profile) : 0f);
                overdriveCd = 45f * stats.cooldownMult * (gm != null ? Commander.OverdriveCdMult(gm.Profile) : 1f);
                if (gm != null) gm.OnOverdriveStarted(this);
                energy = stats.maxEnergy;
                SetGlow(true);
                Effects.Ring(transform.position, 10f * Size, rig.glow, 24);
                // The Sobrecarga toast appears only for species whose ultimate falls to the
                // default name.
                if (GameManager.Instance != null && species != null && UltimateName(species.id) == L.T("Sobrecarga"))
                    GameManager.Instance.Toast(L.T("¡SOBRECARGA! Daño x2 y velocidad x1.4 durante 10 s"), 4f);
                DoUltimate();
            }
        }

        void DoSpecial(bool od)
        {
            // The same product as AbilityMult, written out in full.
            float mult = stats.firepower * (od ? 2f : 1f) * stats.specialMult * FuryMult * cmdDamageMult * StatusOutMult * BuffDmgMult * TerrainMult;
            Sfx.PlayAt(Sfx.Special, transform.position, 0.8f, 0.08f);
            switch (species.special)
            {
                case SpecialType.Embestida:
                    // A 0.45 s dash at the current dashPower.
                    dashT = 0.45f;
                    dashHits.Clear();
                    Effects.Ring(transform.position, 5f * Size, rig.glow, 18);
                    return;
                case SpecialType.Garra:
                    Vector3 c = transform.position + transform.forward * Radius * 1.8f + Vector3.up * Height * 0.3f;
                    // Hits a 5 × Size sphere in front for 95 × mult.
                    CombatUtil.AreaDamage(c, 5f * Size, 95f * mult, team, this, null, false, DamageType.Neutral);
                    Effects.Ring(c, 5f * Size, rig.glow, 22);
                    Effects.Spark(c, rig.glow, 3f * Size, 0.25f);
                    return;
                case SpecialType.Muralla:
                    // Sets a 6 s shield, replacing any longer one.
                    shieldT = 6f;
                    ShowShield(true);
                    return;
                case SpecialType.Salto:
                    vVel = stats.jump * 1.7f;
                    speedNow = Mathf.Max(speedNow, stats.speed * 1.6f);
                    leaping = true;
                    return;
                default:
                    return;
            }
        }

        void LeapImpact()
        {
            // Landing damage is 85 × firepower, overdrive, special, fury and command in a 7 × Size
            // sphere; status, buff and terrain factors are not part of it.
            float mult = stats.firepower * (overdriveT > 0f ? 2f : 1f) * stats.specialMult * FuryMult * cmdDamageMult;
            CombatUtil.AreaDamage(transform.position + Vector3.up, 7f * Size, 85f * mult, team, this, null, false, DamageType.Neutral);
            Effects.Ring(transform.position, 8f * Size, rig.glow, 24);
        }

        void ShowShield(bool on)
        {
            // Built once on first use; later calls only toggle it.
            if (shieldRoot == null)
            {
                shieldRoot = Shapes.Pivot("Escudo", transform, new Vector3(0f, Height * 0.5f, 0f));
                var mat = Mats.Glow(new Color(0.4f, 0.8f, 1f), 3f);
                float r = Radius * 1.6f + 1f;
                for (int i = 0; i < 12; i++)
                {
                    float ang = i * 30f * Mathf.Deg2Rad;
                    // Twelve posts every 30° on a ring 1.6 × Radius + 1 m out.
                    Shapes.Make(PrimitiveType.Cube, shieldRoot, new Vector3(Mathf.Sin(ang) * r, 0f, Mathf.Cos(ang) * r), new Vector3(0.12f, Height * 0.9f, 0.12f), mat);
                }
            }
            shieldRoot.gameObject.SetActive(on);
        }

        void UpdateShield(float dt)
        {
            if (shieldRoot == null) return;
            shieldRoot.Rotate(0f, 120f * dt, 0f, Space.Self);
            // Hides the shield once its time runs out; Update calls this only while shieldT was
            // positive.
            if (shieldT <= 0f) ShowShield(false);
        }

        void AddRider()
        {
            // Adds a seated rider model to rival beasts.
            if (rig == null || rig.body == null) return;
            var seat = Shapes.Pivot("Piloto", rig.body, new Vector3(0f, species.bodyThick * 0.62f, -species.bodyLen * 0.36f));
            var suit = Mats.Solid(new Color(0.15f, 0.15f, 0.18f), 0.3f, 0.5f);
            var panel = Mats.Solid(new Color(0.32f, 0.32f, 0.35f), 0.3f, 0.45f);
            var red = Mats.Solid(new Color(0.8f, 0.15f, 0.12f), 0.3f, 0.5f);
            var dark = Mats.Solid(new Color(0.08f, 0.08f, 0.09f), 0.4f, 0.4f);
            var hair = Mats.Solid(new Color(0.12f, 0.1f, 0.1f), 0.15f, 0.3f);
            var skin = Mats.Solid(new Color(0.85f, 0.7f, 0.55f), 0.15f, 0.3f);
            var visor = Mats.Glow(new Color(1f, 0.3f, 0.2f), 2.5f);
            // Maps each enum value to one of the rider materials above; unlisted values get the
            // glowing visor.
            System.Func<MP, Material> matFor = m => m switch
            {
                MP.Bone => skin,
                MP.Metal => hair,
                MP.Dark => dark,
                MP.Accent => red,
                MP.Sec => panel,
                MP.Prim => suit,
                _ => visor
            };
            var torso = Shapes.Pivot("Torso", seat, new Vector3(0f, -0.8f, 0f));
            KitMesh.Attach(torso, "piloto_cuerpo_hd", matFor, PilotController.DrawBodyDetailed);
            var person = MeshyPeople.Attach(torso, "rival", 1.78f, null, null, false);
            if (person != null)
            {
                person.localPosition += new Vector3(0f, -0.15f, 0f);
                person.gameObject.AddComponent<MeshyRiderLegs>();
                var anim = person.GetComponent<MeshyPersonAnim>();
                // The person's MeshyPersonAnim is disabled when present, with MeshyRiderLegs added
                // instead.
                if (anim != null) anim.enabled = false;
            }
            MeshyBeasts.Follow(seat, rig.body, rig, null);
        }

        public void Enrage(float mult)
        {
            // Replaces rage rather than stacking it.
            rage = mult;
            SetGlow(true);
            Effects.Ring(transform.position, 14f * Size, new Color(1f, 0.2f, 0.1f), 30);
        }

        void SetGlow(bool bright)
        {
            // Swaps the shared material on every glow renderer.
            var mat = bright ? rig.glowMatBright : rig.glowMat;
            foreach (var r in rig.glowRenderers) if (r != null) r.sharedMaterial = mat;
        }

        // --- Partes rompibles ---
        public bool LegsBroken { get; private set; }
        /// <summary>
        /// Each broken part adds 1 to BrokenParts, which the profile's broken-part bonus in
        /// TakeDamage checks.
        /// </summary>
        public bool WeaponBroken { get; private set; }
        public int BrokenParts => (LegsBroken ? 1 : 0) + (WeaponBroken ? 1 : 0);
        /// <summary>
        /// Progress from 0 to 1 toward breaking; the max hp floor of 1 avoids dividing by 0.
        /// </summary>
        public float WeaponPartProgress => Mathf.Clamp01(weaponDmg / Mathf.Max(1f, stats.maxHp * WeaponPartHp));
        public float LegsPartProgress => Mathf.Clamp01(legDmg / Mathf.Max(1f, stats.maxHp * LegsPartHp));

        void SetupParts()
        {
            // Only wild beasts get breakable parts.
            if (team != Team.Wild || rig == null) return;
            headCol = AddPartCollider(rig.head, 1.15f);
            if (rig.turretYaw != null) turretCol = AddPartCollider(rig.turretYaw, 1.1f);
        }

        SphereCollider AddPartCollider(Transform part, float grow)
        {
            // Returns null when the part is missing or has no renderers.
            if (part == null) return null;
            var renderers = part.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0) return null;
            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);
            var col = part.gameObject.AddComponent<SphereCollider>();
            // Largest absolute world scale of the part, at least 0.0001, converts the world-space
            // bounds into the collider's local radius.
            float scale = Mathf.Max(0.0001f, Mathf.Max(Mathf.Abs(part.lossyScale.x), Mathf.Max(Mathf.Abs(part.lossyScale.y), Mathf.Abs(part.lossyScale.z))));
            col.center = part.InverseTransformPoint(bounds.center);
            // The radius covers the largest half-extent of all the part's renderers, enlarged by
            // grow.
            col.radius = Mathf.Max(bounds.extents.x, Mathf.Max(bounds.extents.y, bounds.extents.z)) * grow / scale;
            // The part sphere does not collide with the beast's own controller.
            if (cc != null) Physics.IgnoreCollision(cc, col);
            return col;
        }

        static bool InSphere(SphereCollider c, Vector3 p, float extra)
        {
            // Disabled or inactive spheres never match.
            if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) return false;
            Vector3 center = c.transform.TransformPoint(c.center);
            // Tests in world space, enlarging the radius by extra.
            float scale = Mathf.Max(Mathf.Abs(c.transform.lossyScale.x), Mathf.Max(Mathf.Abs(c.transform.lossyScale.y), Mathf.Abs(c.transform.lossyScale.z)));
            float r = c.radius * scale * extra;
            return (p - center).sqrMagnitude <= r * r;
        }

        public BeastPart ClassifyHit(Vector3 p)
        {
            // Head first, then an unbroken weapon, then anything below 85% of the scaled leg
            // length counts as legs; TakeDamage later keeps only head hits for bosses.
            if (team != Team.Wild || rig == null) return BeastPart.Ninguna;
            if (InSphere(headCol, p, 1.15f)) return BeastPart.Cabeza;
            if (!WeaponBroken && InSphere(turretCol, p, 1.2f)) return BeastPart.Arma;
            if (p.y - transform.position.y < rig.legLength * Size * 0.85f) return BeastPart.Patas;
            return BeastPart.Ninguna;
        }

        static bool IsPlayerSource(object source)
        {
            // A beast counts when it is on the player team and a pilot always counts; anything
            // else, including null, does not.
            var b = source as BeastController;
            if (b != null) return b.team == Team.Player;
            return source is PilotController;
        }

        void BreakWeapon()
        {
            // Breaks once; hides both turrets and clears every muzzle, so AimAndFire stops firing.
            if (WeaponBroken) return;
            WeaponBroken = true;
            foreach (var t in new[] { rig.turretYaw, rig.turretYaw2 })
            {
                if (t == null) continue;
                Effects.Spark(t.position, new Color(1f, 0.6f, 0.2f), 2.2f * Size, 0.4f);
                t.gameObject.SetActive(false);
            }
            rig.muzzles.Clear();
            rig.muzzles2.Clear();
            var lod = GetComponent<BeastLod>();
            if (lod != null) lod.MarkDirty();
            Sfx.PlayAt(Sfx.Explosion, transform.position, 0.7f, 0.2f);
        }

        void BreakLegs()
        {
            // Breaks once; knees shrink by a quarter and rest 25° more bent.
            if (LegsBroken) return;
            LegsBroken = true;
            foreach (var leg in rig.legs)
            {
                if (leg.knee == null) continue;
                Effects.Spark(leg.knee.position, new Color(1f, 0.6f, 0.2f), 1.2f * Size, 0.3f);
                leg.knee.localScale *= 0.75f;
                leg.kneeRest += 25f;
            }
            var lod = GetComponent<BeastLod>();
            if (lod != null) lod.MarkDirty();
            Sfx.PlayAt(Sfx.Explosion, transform.position, 0.6f, 0.2f);
        }

        // --- Talentos ---
        float FuryMult => furyT > 0f ? 1f + stats.fury : 1f;
        public bool FuryActive => furyT > 0f;

        public void TriggerFury()
        {
            // Only beasts with a fury stat can trigger it; it lasts 6 s.
            if (stats.fury <= 0f) return;
            furyT = 6f;
            Effects.Ring(transform.position, 6f * Size, new Color(1f, 0.3f, 0.2f), 16);
        }

        public void Restore(float fraction)
        {
            // Raises hp to the given fraction of max only if lower, and ends any stun.
            hp = Mathf.Min(stats.maxHp, Mathf.Max(hp, stats.maxHp * fraction));
            stunT = 0f;
        }

        void UpdateTalentEffects(float dt)
        {
            // Self-repair heals selfRepair × max hp per second once 5 s have passed without
            // damage.
            if (stats.selfRepair > 0f && hp < stats.maxHp && Time.time - lastHurtTime > 5f)
            {
                hp = Mathf.Min(stats.maxHp, hp + stats.maxHp * stats.selfRepair * dt);
                if (team == Team.Player) data.hpFraction = hp / stats.maxHp;
            }
            // Below 25% hp with no shield active, a 4 s shield at most once every 60 s.
            if (stats.lastStand && hp < stats.maxHp * 0.25f && Time.time >= lastStandReady && shieldT <= 0f)
            {
                lastStandReady = Time.time + 60f;
                shieldT = 4f;
                ShowShield(true);
                if (team == Team.Player && GameManager.Instance != null)
                    GameManager.Instance.Toast(L.T("¡Última línea! Escudo de emergencia activado."), 4f);
            }
        }

        public static bool NoviceWeakWild(BeastController b)
        {
            // True only for plain wild beasts at level 1 or lower whose WildBeastAI is marked as a
            // world mob.
            if (b == null || b.team != Team.Wild || b.data == null || b.data.level > 1 || b.elite || b.IsBoss) return false;
            var ai = b.GetComponent<WildBeastAI>();
            return ai != null && ai.WorldMob;
        }

        public void TakeDamage(float amount, Vector3 point, object source)
        {
            // Ignores hits on a dead beast; a defense step that brings the amount to 0 or less
            // ends the hit with no further effect.
            if (!IsAlive) return;
            amount = DefendDodgeBlock(amount, source);
            if (amount <= 0f) return;
            amount = DefendAbilities(amount, source);
            if (amount <= 0f) return;

            var part = BeastPart.Ninguna;
            // Only player hits on wild beasts use parts, bestiary and commander bonuses; head hits
            // do 1.5 times damage.
            if (team == Team.Wild && IsPlayerSource(source))
            {
                part = ClassifyHit(point);
                if (part == BeastPart.Cabeza) amount *= WeakSpotMult;
                amount *= 1f + Bestiary.DamageBonus(data.speciesId);
                var prof = GameManager.Instance != null ? GameManager.Instance.Profile : null;
                if (prof != null && prof.spec != 0)
                {
                    if (part == BeastPart.Cabeza) amount *= Commander.HeadDamageMult(prof);
                    if (IsBoss) amount *= 1f + Commander.BossDamageAdd(prof) + (stunT > 0f ? Commander.Value(prof, "ta_ventana") : 0f);
                    if (BrokenParts > 0) amount *= 1f + Commander.BrokenDamageAdd(prof);
                    if (Commander.Has(prof, "ta_persist"))
                    {
                        // A hit within 2 s of the previous one raises the count by 1 up to 10, and
                        // a longer gap resets it to 0; each count adds 1%, so the fifth quick hit
                        // does 4% more.
                        persistHits = Time.time - persistLast < 2f ? Mathf.Min(10, persistHits + 1) : 0;
                        persistLast = Time.time;
                        amount *= 1f + 0.01f * persistHits;
                    }
                }
            }
            // During the half-damage exam, hits on wild beasts from the deployed beast are halved.
            if (team == Team.Wild && DungeonSystem.ExamHalfDamage && GameManager.Instance != null && source == (object)GameManager.Instance.Deployed)
                amount *= 0.5f;
            var gm = GameManager.Instance;
            // Novice games make weak wild beasts hit the player softer and take more damage from
            // the player.
            if (gm != null && gm.Novice)
            {
                if (team == Team.Player)
                {
                    var attacker = source as BeastController;
                    if (attacker != null && NoviceWeakWild(attacker)) amount *= NoviceWildDamageMult;
                }
                else if (NoviceWeakWild(this) && IsPlayerSource(source)) amount *= NoviceWildFrailMult;
            }
            // An active shield leaves 30% of the damage.
            if (shieldT > 0f) amount *= 0.3f;
            // Defense curve 100 / (100 + defense): 50 defense takes 0.667 of the damage; titans
            // use 65% of their defense.
            float defense = titan ? stats.defense * 0.65f : stats.defense;
            int recipe = Recipes.Of(source);
            // Sources for which Recipes.Of returns 3 halve the defense first.
            if (recipe == 3) defense *= 0.5f;
            amount *= 100f / (100f + defense);
            // Flat reduction capped at 80%.
            amount *= 1f - Mathf.Clamp(stats.dmgReduction, 0f, 0.8f);
            amount *= cmdDamageTaken;

            bool broke = false;
            // Bosses can only take head hits as parts, so their weapon and legs never break.
            if (IsBoss && part != BeastPart.Cabeza) part = BeastPart.Ninguna;
            var partProf = part != BeastPart.Ninguna && GameManager.Instance != null ? GameManager.Instance.Profile : null;
            // Part damage multiplier from the profile, times 1.2 when this beast is
            // Sobrecalentado, the attacker's part boost, and 1.5 for charged melee.
            float partMult = partProf != null ? Commander.PartDamageMult(partProf) : 1f;
            partMult *= StatusPartMult;
            var src = source as BeastController;
            if (src != null && src.partBoostT > 0f) partMult *= 1f + src.partBoostAmt;
            if (src != null && src.chargedHitNow) partMult *= 1.5f;
            if (part == BeastPart.Arma && !WeaponBroken)
            {
                weaponDmg += amount * partMult;
                // A part breaks when its accumulated damage reaches its threshold, but only if
                // this hit leaves hp above 0.
                if (weaponDmg >= stats.maxHp * WeaponPartHp && hp - amount > 0f)
                {
                    BreakWeapon();
                    broke = true;
                    // Profile talents stun after a break: 1 s for the weapon, 2 s for the legs.
                    if (Commander.Has(partProf, "ta_desarme")) stunT = Mathf.Max(stunT, 1f);
                }
            }
            else if (part == BeastPart.Patas && !LegsBroken)
            {
                legDmg += amount * partMult;
                if (legDmg >= stats.maxHp * LegsPartHp && hp - amount > 0f)
                {
                    BreakLegs();
                    broke = true;
                    if (Commander.Has(partProf, "ta_derribo")) stunT = Mathf.Max(stunT, 2f);
                }
            }
            if (part != BeastPart.Ninguna && GameManager.Instance != null) GameManager.Instance.NotifyPartHit(this, part, broke);

            lastHurtTime = Time.time;
            // Sources for which Recipes.Of returns 1 heal by 6% of the final damage: 500 damage
            // heals 30 hp, passed to Heal as 30 / max hp.
            if (recipe == 1)
            {
                var leech = source as BeastController;
                if (leech != null && leech.IsAlive) leech.Heal(amount * 0.06f / Mathf.Max(1f, leech.stats.maxHp));
            }
            // Weakened is compared before and after, so the 2.5 s stun fires once, on crossing the
            // threshold.
            bool wasWeak = Weakened;
            hp -= amount;
            // Player hp passes through FieldRepair, and through NoviceShield when it reaches 0,
            // before the death check.
            if (team == Team.Player && GameManager.Instance != null) hp = GameManager.Instance.FieldRepair(this, hp);
            if (team == Team.Player && hp <= 0f && GameManager.Instance != null) hp = GameManager.Instance.NoviceShield(this, hp);
            LastAttacker = source;
            if (!wasWeak && hp > 0f && Weakened)
            {
                stunT = 2.5f;
                Effects.Ring(transform.position, 5f * Size, new Color(1f, 0.85f, 0.2f), 14);
            }
            if (team == Team.Player) data.hpFraction = Mathf.Max(0f, hp / stats.maxHp);
            // Listeners get the final amount after all scaling.
            if (team == Team.Player) PlayerHurt?.Invoke(this, amount, source, point, dotTick);
            if (team == Team.Player && GameManager.Instance != null && this == GameManager.Instance.Deployed)
            {
                var foe = source as BeastController;
                if (foe != null && foe.team != Team.Player && foe.IsAlive) GameHUD.NoteHurt(foe);
                // The clang is limited to one every 0.3 s and skipped for periodic damage.
                if (!dotTick && Time.time - hurtSfxT > 0.3f)
                {
                    hurtSfxT = Time.time;
                    Sfx.PlayAt(Sfx.Clang, point, 0.5f, 0.08f);
                }
            }
            if (hp <= 0f)
            {
                hp = 0f;
                if (team == Team.Player) data.hpFraction = 0f;
                Effects.Explosion(transform.position + Vector3.up * Height * 0.5f, Size, rig.primary, rig.secondary);
                Sfx.PlayAt(Sfx.Explosion, transform.position, 1f, 0.15f);
                // Died fires before the corpse is left and the object destroyed.
                Died?.Invoke(this, source);
                MeshyBeasts.LeaveCorpse(rig);
                Destroy(gameObject);
            }
        }

        // --- Esquiva y bloqueo ---
        public bool Blocking { get; private set; }
        public float DodgeCooldownLeft => Mathf.Max(0f, dodgeCd);
        public bool Dodging => dodgeT > 0f;
        /// <summary>
        /// Profile for player beasts only; null otherwise.
        /// </summary>
        PlayerProfile Pc => team == Team.Player && GameManager.Instance != null ? GameManager.Instance.Profile : null;

        void TickDefense(float dt)
        {
            if (dodgeCd > 0f)
            {
                dodgeCd -= dt;
                // Charges refill when the cooldown ends.
                if (dodgeCd <= 0f) dodgeCharges = Commander.Has(Pc, "du_doble") ? 2 : 1;
            }
            if (dodgeT > 0f)
            {
                dodgeT -= dt;
                if (dodgeT <= 0f) dodgeVel = Vector3.zero;
            }
            // Dodges are for player beasts only, not during another dodge or a stun.
            if (input.dash && team == Team.Player && dodgeT <= 0f && stunT <= 0f)
            {
                if (dodgeCd <= 0f) dodgeCharges = Commander.Has(Pc, "du_doble") ? 2 : 1;
                // The cost cut is clamped to 60%; a cut of 0.4 gives 25 × 0.6 = 15 energy.
                float cost = DodgeEnergy * (1f - Mathf.Clamp(Commander.DashCostCut(Pc), 0f, 0.6f));
                if (dodgeCharges > 0 && energy >= cost)
                {
                    Vector3 dir = input.move; dir.y = 0f;
                    // Direction is the stick, else the aim, else facing.
                    if (dir.sqrMagnitude < 0.01f) dir = input.hasAim ? input.aim - transform.position : transform.forward;
                    dir.y = 0f;
                    dir = dir.sqrMagnitude > 0.01f ? dir.normalized : transform.forward;
                    energy -= cost;
                    dodgeCharges--;
                    // The cooldown starts only from the first dodge; using a second charge within
                    // it does not restart it.
                    if (dodgeCd <= 0f) dodgeCd = DodgeCooldown * stats.cooldownMult;
                    dodgeT = DodgeTime;
                    dodgePerfectUsed = false;
                    dodgeVel = dir * DodgeSpeed;
                    Blocking = false;
                    Effects.Ring(transform.position + Vector3.up * 0.5f, 3f * Size, rig.glow, 12);
                }
            }
            // Blocking needs the player team, no dodge, no stun and energy above 1.
            bool block = input.block && team == Team.Player && dodgeT <= 0f && stunT <= 0f && energy > 1f;
            // The block start is stamped on the first blocking frame to open the parry window.
            if (block && !Blocking) blockStart = Time.time;
            Blocking = block;
            if (Blocking) energy = Mathf.Max(0f, energy - BlockDrain * dt);
            // The shield visual shows while blocking or shielded; once built it is updated every
            // frame.
            if (Blocking || shieldRoot != null) ShowShield(Blocking || shieldT > 0f);
        }

        public string DebugDefenseRun(BeastController foe)
        {
            // Test helper that dodges, parries, blocks and takes an open hit against foe,
            // reporting whether each defense behaved; it changes this beast's hp, energy and
            // state.
            energy = stats.maxEnergy;
            input.dash = true;
            input.move = Vector3.forward;
            TickDefense(0.01f);
            input.dash = false;
            float before = hp;
            TakeDamage(50f, transform.position + Vector3.up, foe);
            bool dodged = dodgeT > 0f && Mathf.Approximately(hp, before);
            dodgeT = 0f;
            dodgeVel = Vector3.zero;
            input.block = true;
            TickDefense(0.01f);
            float foeBefore = foe.hp;
            before = hp;
            TakeDamage(100f, transform.position + Vector3.up, foe);
            bool parried = Blocking && Mathf.Approximately(hp, before) && (foe.hp < foeBefore || foe.HasStatus(MechStatus.Cortocircuito));
            before = hp;
            TakeDamage(100f, transform.position + Vector3.up, foe);
            float blocked = before - hp;
            input.block = false;
            TickDefense(0.01f);
            before = hp;
            TakeDamage(100f, transform.position + Vector3.up, foe);
            float open = before - hp;
            return "esquiva=" + dodged + " bloqueo justo=" + parried + " bloqueado=" + blocked.ToString("F1") + " sin bloquear=" + open.ToString("F1")
                + " ok=" + (dodged && parried && blocked > 0f && blocked < open * 0.5f);
        }

        /// <summary>
        /// Base 0.25 s plus the du_bloqueo value.
        /// </summary>
        float ParryWindowNow => ParryWindow + Commander.Value(Pc, "du_bloqueo");

        float DefendDodgeBlock(float amount, object source)
        {
            // Only player beasts dodge or block, and periodic damage passes straight through.
            if (team != Team.Player || dotTick) return amount;
            var src = source as BeastController;
            if (dodgeT > 0f)
            {
                // A dodge negates every hit for its duration; only the first one shows the perfect
                // dodge and grants the talent rewards.
                if (!dodgePerfectUsed)
                {
                    dodgePerfectUsed = true;
                    var gm = GameManager.Instance;
                    if (gm != null && IsPiloted) gm.Toast(L.T("¡Esquiva perfecta!"), 1.5f);
                    if (Commander.Has(Pc, "du_contra")) critNext = true;
                    if (Commander.Has(Pc, "du_fantasma")) invisT = Mathf.Max(invisT, 1f);
                    Effects.Ring(transform.position + Vector3.up, 4f * Size, new Color(0.6f, 0.9f, 1f), 14);
                }
                return 0f;
            }
            if (Blocking)
            {
                // A hit from an enemy beast within the parry window is fully negated, stuns the
                // attacker 1 s and deals 95 × AbilityMult back; blockStart is reset so later hits
                // in the same block are only reduced.
                if (Time.time - blockStart <= ParryWindowNow && src != null && src.team != team)
                {
                    src.ApplyStatus(MechStatus.Cortocircuito, 1f, this, 0f);
                    float counter = 95f * AbilityMult(overdriveT > 0f);
                    src.TakeDamage(counter, src.transform.position + Vector3.up * src.Height * 0.5f, this);
                    blockStart = -99f;
                    var gm = GameManager.Instance;
                    if (gm != null && IsPiloted) gm.Toast(L.T("¡Contraataque!"), 1.5f);
                    Effects.Ring(transform.position + Vector3.up * Height * 0.5f, 5f * Size, new Color(0.4f, 0.8f, 1f), 20);
                    Sfx.PlayAt(Sfx.Special, transform.position, 0.6f, 0.08f);
                    return 0f;
                }
                // Outside the window, or for non-beast sources, blocking keeps 30% of the damage.
                return amount * (1f - BlockReduce);
            }
            return amount;
        }

        // --- Cuerpo a cuerpo ---
        public float MeleeCharge => meleePrevHeld ? Mathf.Clamp01(meleeHoldT / MeleeChargeTime) : 0f;
        /// <summary>
        /// Buff multiplier while dmgBuffT is positive, else 1.
        /// </summary>
        float BuffDmgMult => dmgBuffT > 0f ? dmgBuffMult : 1f;
        public bool Ignited => igniteT > 0f;

        public void GiveDamageBuff(float mult, float t)
        {
            // Overwrites the multiplier even if weaker; the timer keeps the longer value.
            dmgBuffMult = mult;
            dmgBuffT = Mathf.Max(dmgBuffT, t);
        }

        public static string MeleeName(string speciesId)
        {
            switch (speciesId)
            {
                case "colmillo": case "marea": case "espejismo": return L.T("Mordida");
                case "igneo": case "coloso": case "astado": case "tempano": return L.T("Cornada");
                case "aguijon": case "brasero": return L.T("Coletazo");
                case "cefiro": return L.T("Picotazo");
                default: return L.T("Zarpazo");
            }
        }

        void TickMelee(float dt)
        {
            if (dmgBuffT > 0f) dmgBuffT -= dt;
            if (frenzyT > 0f) frenzyT -= dt;
            if (igniteT > 0f) igniteT -= dt;
            // The queued hit lands when its lead runs out unless stunned; meleeLead is cleared
            // either way.
            if (meleePendT >= 0f)
            {
                meleePendT -= dt;
                if (meleePendT <= 0f)
                {
                    meleePendT = -1f;
                    if (stunT <= 0f)
                    {
                        meleeFromQueue = true;
                        MeleeHit(meleePendCharged);
                        meleeFromQueue = false;
                    }
                    meleeLead = 0f;
                }
            }
            // Melee is for player beasts only and waits while stunned, blocking or dodging.
            bool held = input.melee && team == Team.Player && stunT <= 0f && !Blocking && dodgeT <= 0f;
            // A press queues a light swing at once; a release after at least 0.8 s of holding
            // queues a charged one as well.
            if (held && !meleePrevHeld) { meleeHoldT = 0f; QueueMelee(false); }
            if (held)
            {
                meleeHoldT += dt;
                // The charge pose shows after 0.3 s of holding.
                if (meleeHoldT > 0.3f) BeastMeleeAnim.Charge(this, MeleeCharge);
            }
            if (!held && meleePrevHeld && meleeHoldT >= MeleeChargeTime) QueueMelee(true);
            meleePrevHeld = held;

            // Zona de reparación
            if (healZoneT > 0f)
            {
                healZoneT -= dt;
                healZoneTick -= dt;
                if (healZoneTick <= 0f)
                {
                    healZoneTick = 1f;
                    // Heals allies inside the zone by 4% of max hp each second; Allies(999)
                    // gathers everyone, then distance to the zone center filters.
                    foreach (var w in Allies(999f))
                        if ((w.transform.position - healZonePos).magnitude < healZoneR) w.Heal(0.04f);
                }
            }
            // Tornados
            for (int i = tornadoes.Count - 1; i >= 0; i--)
            {
                var t = tornadoes[i];
                if (Time.time >= t.until)
                {
                    if (t.vis != null) Object.Destroy(t.vis);
                    tornadoes.RemoveAt(i);
                    continue;
                }
                // Tornadoes drift at their velocity every frame, while damage ticks every 0.3 s.
                t.pos += t.vel * dt;
                if (t.vis != null)
                {
                    t.vis.transform.position = t.pos + Vector3.up * 6f;
                    t.vis.transform.Rotate(0f, 400f * dt, 0f);
                }
                if (Time.time < t.next) continue;
                t.next = Time.time + 0.3f;
                foreach (var e in EnemiesIn(t.pos, 10f))
                {
                    Vector3 pull = t.pos - e.transform.position; pull.y = 0f;
                    // Pulls enemies toward the center at 14 m/s and deals the tornado damage;
                    // status dps is 30% of it.
                    e.Knockback(pull.normalized * 14f);
                    e.TakeDamage(t.dmg, e.transform.position + Vector3.up * e.Height * 0.5f, this);
                    if (t.status != MechStatus.Ninguno) e.ApplyStatus(t.status, 3f, this, t.dmg * 0.3f);
                }
            }
        }

        void QueueMelee(bool charged)
        {
            // Only one swing can be queued at a time.
            if (meleePendT >= 0f) return;
            bool anim = BeastMeleeAnim.Of(this) != null;
            // Lead is the animation delay before the hit: 0 without an animator, 0.05 s in frenzy,
            // else the charged or normal delay.
            float lead = !anim ? 0f : frenzyT > 0f ? 0.05f : charged ? BeastMeleeAnim.HitDelayCharged : BeastMeleeAnim.HitDelay;
            float gap = frenzyT > 0f ? 0.12f : 0.3f;
            // Light swings that would land within 0.3 s (0.12 s in frenzy) of the last hit are
            // dropped.
            if (!charged && Time.time + lead - meleeLast < gap) return;
            // Without an animator the hit lands immediately.
            if (!anim) { MeleeHit(charged); return; }
            // The step restarts at 0 when the landing time is past the combo window plus lead,
            // outside frenzy.
            int step = !charged && Time.time + lead - meleeLast > MeleeComboWindow + lead && frenzyT <= 0f ? 0 : meleeStep;
            // If the animator refuses the attack, nothing is queued.
            if (BeastMeleeAnim.Attack(this, step, charged) <= 0f) return;
            meleePendT = lead;
            meleePendCharged = charged;
            meleeLead = lead;
            // The lunge starts with the animation, before the hit lands.
            knockVel = transform.forward * MeleeLunge(charged);
        }

        float MeleeLunge(bool charged)
        {
            // Base lunge speed is 16 m/s, 26 charged, times meleeLungeMult.
            float lunge = (charged ? 26f : 16f) * meleeLungeMult;
            if (BeastMeleeAnim.Of(this) == null) return lunge;
            Vector3 fwd = transform.forward;
            float reach = BeastMeleeAnim.HitReach(this);
            float gap = 99f;
            foreach (var e in EnemiesIn(transform.position, reach + 16f))
            {
                Vector3 d = e.transform.position - transform.position; d.y = 0f;
                float dist = d.magnitude;
                // Only enemies within 60° of facing limit the lunge.
                if (dist < 0.01f || Vector3.Dot(d / dist, fwd) < 0.5f) continue;
                // Target depth blends its radius and its front reach by how squarely it faces the
                // attacker; tail moves cap it at 1.3 × radius.
                float front = Mathf.Lerp(e.Radius, BeastMeleeAnim.FrontReach(e), Mathf.Clamp01(Vector3.Dot(e.transform.forward, -d / dist)));
                if (BeastMeleeAnim.TailMove(this)) front = Mathf.Min(front, e.Radius * 1.3f);
                gap = Mathf.Min(gap, dist - reach - front);
            }
            if (gap > 90f) return lunge;
            // knockVel decays at 45 m/s², covering v² / 90 m, so sqrt(90 × (gap - 0.2)) stops 0.2
            // m short. A 5.2 m gap allows 21.2, so a 16 lunge stays 16; a 1.2 m gap allows about
            // 9.5.
            return Mathf.Min(lunge, Mathf.Sqrt(90f * Mathf.Max(0f, gap - 0.2f)));
        }

        void MeleeHit(bool charged)
        {
            float gap = frenzyT > 0f ? 0.12f : 0.3f;
            // Direct light calls respect the same gap as QueueMelee; queued and charged hits skip
            // it.
            if (!charged && !meleeFromQueue && Time.time - meleeLast < gap) return;
            // Late light swings restart the combo at step 0, outside frenzy.
            if (!charged && Time.time - meleeLast > MeleeComboWindow + meleeLead && frenzyT <= 0f) meleeStep = 0;
            meleeLast = Time.time;
            bool od = overdriveT > 0f;
            float mult = AbilityMult(od);
            // Power is 1.5 charged, 0.7 on the third step and 0.4 otherwise; damage is 95 × power
            // × AbilityMult.
            float power = charged ? 1.5f : meleeStep == 2 ? 0.7f : 0.4f;
            Vector3 fwd = transform.forward;
            bool anim = BeastMeleeAnim.Of(this) != null;
            // The hit center is at the animation reach, else 1.4 × Radius ahead, at 35% of height.
            Vector3 c = transform.position + fwd * (anim ? BeastMeleeAnim.HitReach(this) : Radius * 1.4f) + Vector3.up * Height * 0.35f;
            float r = Radius + 3f;
            // Queued hits already lunged in QueueMelee.
            if (!meleeFromQueue) knockVel = fwd * MeleeLunge(charged);
            if (!anim)
            {
                Effects.Ring(c, r * (charged ? 1.2f : 0.8f), rig.glow, charged ? 20 : 12);
                Effects.Spark(c, rig.glow, (charged ? 3.5f : 2f) * Size, 0.2f);
            }
            if (!anim) Sfx.PlayAt(Sfx.Special, transform.position, charged ? 0.7f : 0.35f, 0.08f);
            else if (!meleeFromQueue) Sfx.Whoosh(transform.position + Vector3.up * (Height * 0.5f), Size, charged);
            var def = new AbilityDef { strong = charged };
            Vector3 near = transform.position + fwd * (Radius * 1.4f) + Vector3.up * Height * 0.35f;
            // With an animator the query is 10 m wider, and each enemy must then lie within its
            // front reach + 2 m of the center or within r + its radius of the near point.
            foreach (var e in EnemiesIn(c, anim ? r + 10f : r))
            {
                if (anim)
                {
                    Vector3 d = e.transform.position - c; d.y = 0f;
                    float dist = d.magnitude;
                    float front = dist < 0.01f ? e.Radius : Mathf.Lerp(e.Radius, BeastMeleeAnim.FrontReach(e), Mathf.Clamp01(Vector3.Dot(e.transform.forward, -d / dist)));
                    Vector3 dn = e.transform.position - near; dn.y = 0f;
                    if (dist > front + 2f && dn.magnitude > r + e.Radius) continue;
                }
                chargedHitNow = charged;
                Hit(e, 95f * power * mult, def);
                chargedHitNow = false;
                if (!charged && meleeStep == 2) e.Knockback(fwd * 20f);
                // Charged hits stagger non-boss targets that have a melee animator, with a 1 s
                // stun.
                bool stagger = charged && !e.IsBoss && BeastMeleeAnim.Of(e) != null;
                BeastMeleeAnim.React(e, fwd, charged ? 1.7f : meleeStep == 2 ? 1.2f : 0.8f, stagger);
                if (stagger) e.stunT = Mathf.Max(e.stunT, 1f);
                if (anim) BeastMeleeAnim.Impact(this, e, charged);
                if (IsPiloted || e.IsPiloted) ThirdPersonCamera.Shake(charged ? 0.45f : 0.16f, charged ? 0.3f : 0.12f);
            }
            // Light swings step 0, 1, 2, 0; a charged hit resets to 0.
            if (!charged) meleeStep = (meleeStep + 1) % 3;
            else meleeStep = 0;
        }

        // --- Definitivas ---
        public static string UltimateName(string id)
        {
            switch (id)
            {
                case "colmillo": return L.T("Luna de manada");
                case "garra": return L.T("Llamarada solar");
                case "navaja": return L.T("Frenesí");
                case "coloso": return L.T("Fortaleza");
                case "aguijon": return L.T("Tormenta de arena");
                case "igneo": return L.T("Volcán");
                case "escarcha": return L.T("Ventisca");
                case "umbra": return L.T("Eclipse");
                case "cefiro": return L.T("Tornado");
                case "marea": return L.T("Maremoto");
                case "astado": return L.T("Bosque vivo");
                case "espejismo": return L.T("Legión de espejismos");
                case "brasero": return L.T("Ignición");
                case "tempano": return L.T("Edad de hielo");
                default: return L.T("Sobrecarga");
            }
        }

        public static string UltimateDesc(string id)
        {
            switch (id)
            {
                case "colmillo": return L.T("Tu manada +30% de daño y velocidad 10 s.");
                case "garra": return L.T("Cono de fuego que Sobrecalienta y deja en Cortocircuito.");
                case "navaja": return L.T("8 s de golpes cuerpo a cuerpo sin pausa y recargas 3 veces más rápidas.");
                case "coloso": return L.T("4 s sin recibir daño y una onda que Derriba.");
                case "aguijon": return L.T("Área de arena: tu equipo se oculta 4 s y los enemigos se Corroen.");
                case "igneo": return L.T("6 s de lluvia de magma alrededor.");
                case "escarcha": return L.T("6 s de ventisca que Congela.");
                case "umbra": return L.T("Los enemigos te pierden 5 s y quedas invisible.");
                case "cefiro": return L.T("Un tornado que jala y daña a los enemigos 6 s.");
                case "marea": return L.T("Ola gigante que empuja y Derriba.");
                case "astado": return L.T("Zona de 8 s que repara a tu manada y atrapa a los enemigos.");
                case "espejismo": return L.T("4 copias que atacan 8 s.");
                case "brasero": return L.T("10 s en que todo tu daño Sobrecalienta.");
                case "tempano": return L.T("Congela toda la zona.");
                default: return L.T("Daño ×2 y velocidad ×1.4 durante 10 s.");
            }
        }

        void DoUltimate()
        {
            // Only player beasts have ultimates; the toast shows only when piloted.
            if (team != Team.Player || species == null) return;
            // Ultimates use the overdrive multiplier.
            float mult = AbilityMult(true);
            Vector3 fwd = transform.forward;
            Vector3 pos = transform.position;
            var gm = GameManager.Instance;
            if (gm != null && IsPiloted) gm.Toast(L.T("¡") + UltimateName(species.id).ToUpper() + "!", 3f);
            switch (species.id)
            {
                case "colmillo":
                    foreach (var w in Allies(40f))
                    {
                        w.GiveDamageBuff(1.3f, 10f);
                        w.GiveSpeed(1.3f, 10f);
                        Effects.Ring(w.transform.position + Vector3.up, 4f * w.Size, new Color(0.8f, 0.85f, 1f), 16);
                    }
                    break;
                case "garra":
                    // A 22 m cone of 60° through Execute, then Cortocircuito on enemies within 40°
                    // of the aim.
                    Execute(new AbilityDef { kind = AbilityKind.Cone, power = 1.6f, radius = 22f, value = 60f, status = MechStatus.Sobrecalentado, statusDur = 6f }, true);
                    foreach (var e in EnemiesIn(pos, 22f + Radius))
                    {
                        Vector3 d = e.transform.position - pos; d.y = 0f;
                        if (Vector3.Angle(AimDir(), d) < 40f) e.ApplyStatus(MechStatus.Cortocircuito, 1f, this, 0f);
                    }
                    break;
                case "navaja":
                    frenzyT = 8f;
                    break;
                case "coloso":
                    invulnT = 4f;
                    GiveShield(4f);
                    // 4 s invulnerable and shielded, plus a knockdown nova.
                    DoNova(new AbilityDef { kind = AbilityKind.Nova, power = 1.2f, radius = 14f, status = MechStatus.Derribado, statusDur = 1.5f }, true);
                    break;
                case "aguijon":
                    foreach (var w in Allies(25f)) w.invisT = Mathf.Max(w.invisT, 4f);
                    // Allies within 25 m hidden for 4 s and a 20 m Corrosion zone for 8 s.
                    AddGround(pos, 20f, 8f, MechStatus.Corrosion, 4f, 95f * 0.3f * mult, false, new Color(0.85f, 0.7f, 0.4f));
                    break;
                case "igneo":
                    // Twelve bombs at random spots within 16 m, exploding one every 0.5 s from 0.5
                    // s to 6 s.
                    for (int i = 0; i < 12; i++)
                    {
                        Vector2 off = Random.insideUnitCircle * 16f;
                        Vector3 at = pos + new Vector3(off.x, 0.5f, off.y);
                        var vis = Shapes.Make(PrimitiveType.Sphere, null, at + Vector3.up * 14f, Vector3.one * 1.6f, Mats.Glow(new Color(1f, 0.4f, 0.1f), 3f));
                        bombs.Add(new Bomb { pos = at, at = Time.time + 0.5f + i * 0.5f, radius = 5f, dmg = 95f * 0.6f * mult, status = MechStatus.Sobrecalentado, statusDur = 4f, vis = vis });
                    }
                    break;
                case "escarcha":
                    AddGround(pos, 18f, 6f, MechStatus.Congelado, 3f, 95f * 0.15f * mult, false, new Color(0.7f, 0.9f, 1f));
                    break;
                case "umbra":
                    invisT = Mathf.Max(invisT, 5f);
                    foreach (var w in Allies(20f)) w.invisT = Mathf.Max(w.invisT, 3f);
                    Effects.Ring(pos + Vector3.up, 20f, new Color(0.25f, 0.15f, 0.4f), 30);
                    break;
                case "cefiro":
                {
                    var vis = Shapes.Make(PrimitiveType.Cylinder, null, pos + fwd * 10f + Vector3.up * 6f, new Vector3(5f, 6f, 5f), Mats.Glow(new Color(0.75f, 0.9f, 1f), 1.2f));
                    tornadoes.Add(new Tornado { pos = pos + fwd * 10f, vel = AimDir() * 4f, until = Time.time + 6f, dmg = 95f * 0.25f * mult, vis = vis });
                    break;
                }
                case "marea":
                    // A wide push through Execute, then knockdown on enemies within 50° of the
                    // aim.
                    Execute(new AbilityDef { kind = AbilityKind.Push, power = 1.4f, radius = 28f }, true);
                    foreach (var e in EnemiesIn(pos, 28f + Radius))
                    {
                        Vector3 d = e.transform.position - pos; d.y = 0f;
                        if (Vector3.Angle(AimDir(), d) < 50f) e.ApplyStatus(MechStatus.Derribado, 1.5f, this, 0f);
                    }
                    break;
                case "astado":
                    // An 8 s heal zone run by TickMelee, plus a damage-free, once-per-enemy
                    // Cortocircuito zone over the same area.
                    healZonePos = pos;
                    healZoneR = 16f;
                    healZoneT = 8f;
                    healZoneTick = 0f;
                    AddGround(pos, 16f, 8f, MechStatus.Cortocircuito, 2f, 0f, true, new Color(0.45f, 1f, 0.5f));
                    break;
                case "espejismo":
                    for (int i = 0; i < 4; i++)
                    {
                        float ang = i * Mathf.PI * 0.5f;
                        // Four decoys around the beast for 8 s.
                        Decoy.Make(this, pos + new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * (Radius + 5f), transform.rotation, 8f, true, 95f * 0.4f * mult, 0.8f);
                    }
                    break;
                case "brasero":
                    igniteT = 10f;
                    break;
                case "tempano":
                    // Fully freezes every enemy within 22 m except those immune to crowd control.
                    foreach (var e in EnemiesIn(pos, 22f)) e.FreezeNow(2f, this);
                    Effects.Ring(pos + Vector3.up, 22f, new Color(0.7f, 0.9f, 1f), 36);
                    break;
            }
        }

        public string DebugMeleeRun(BeastController foe)
        {
            string log = "";
            try
            {
                float before = foe.hp;
                for (int i = 0; i < 3; i++)
                {
                    // meleeLast is reset so each light call passes the gap check and steps through
                    // the combo.
                    meleeLast = -99f;
                    MeleeHit(false);
                }
                MeleeHit(true);
                log += "golpes=" + (foe == null || foe.hp < before);
                DoUltimate();
                TickMelee(0.5f);
                TickAbilities(0.5f);
                log += " definitivo=" + UltimateName(species.id);
            }
            catch (System.Exception ex)
            {
                log += " FALLA " + ex.GetType().Name + ": " + ex.Message;
            }
            return log;
        }

        void OnDestroyMelee()
        {
            // Destroys tornado visuals so they do not outlive their owner.
            foreach (var t in tornadoes) if (t.vis != null) Object.Destroy(t.vis);
        }

        // ==================================================================
        // ESTADOS
        // ==================================================================
        public bool HasStatus(MechStatus s) => s != MechStatus.Ninguno && stT[(int)s] > 0f;
        /// <summary>
        /// Full freeze means no movement.
        /// </summary>
        public bool FullyFrozen => freezeT > 0f;
        /// <summary>
        /// Congelado alone slows to 60%; a full freeze stops movement.
        /// </summary>
        float StatusMoveMult => FullyFrozen ? 0f : HasStatus(MechStatus.Congelado) ? 0.6f : 1f;
        /// <summary>
        /// Corrosion cuts outgoing damage to 85%.
        /// </summary>
        float StatusOutMult => HasStatus(MechStatus.Corrosion) ? 0.85f : 1f;
        /// <summary>
        /// Knockdown raises incoming damage by 20%; Sobrecalentado raises part damage by 20%, and
        /// Fuga halves healing.
        /// </summary>
        float StatusTakenMult => downT > 0f ? 1.2f : 1f;
        float StatusPartMult => HasStatus(MechStatus.Sobrecalentado) ? 1.2f : 1f;
        float StatusHealMult => HasStatus(MechStatus.Fuga) ? 0.5f : 1f;

        public void ApplyStatus(MechStatus s, float dur, object source, float dps = 0f)
        {
            // Ignores dead targets, Ninguno and non-positive durations.
            if (!IsAlive || s == MechStatus.Ninguno || dur <= 0f) return;
            bool hardCc = s == MechStatus.Cortocircuito || s == MechStatus.Derribado;
            // Player beasts and bosses get half duration, and Cortocircuito and Derribado are
            // refused during crowd-control immunity.
            if (team == Team.Player || IsBoss) dur *= 0.5f;
            if (hardCc && ccImmuneT > 0f) return;
            int i = (int)s;
            stSource = source;
            var prof = IsPlayerSource(source) && GameManager.Instance != null ? GameManager.Instance.Profile : null;
            // Player-sourced statuses last longer by the profile bonus.
            if (prof != null) dur *= 1f + Commander.StatusDurationAdd(prof);
            float comboMult = prof != null ? 1f + Commander.Value(prof, "du_combos") : 1f;
            bool master = prof != null && Commander.Has(prof, "du_maestro");

            // Choque térmico: frío sobre calor o calor sobre frío
            if ((s == MechStatus.Congelado && HasStatus(MechStatus.Sobrecalentado)) || (s == MechStatus.Sobrecalentado && HasStatus(MechStatus.Congelado)))
            {
                // At most one shock every 3 s: 8% of max hp + 60 damage times the combo bonus, so
                // 1000 max hp gives 140. Without du_maestro both statuses are cleared and the new
                // one is not applied.
                if (thermalCd <= 0f)
                {
                    thermalCd = 3f;
                    ThermalShockFx();
                    if (GameManager.Instance != null && IsPlayerSource(source)) GameManager.Instance.Toast(L.T("¡Choque térmico!"), 2f);
                    TakeDamage((stats.maxHp * 0.08f + 60f) * comboMult, transform.position + Vector3.up * Height * 0.5f, source);
                    if (!master)
                    {
                        ClearStatus(MechStatus.Congelado);
                        ClearStatus(MechStatus.Sobrecalentado);
                        return;
                    }
                }
            }
            // Ruptura: derribar con fuga activa duplica la fuga
            if (s == MechStatus.Derribado && HasStatus(MechStatus.Fuga))
            {
                // Knocking down a leaking target doubles the Fuga dps (times the combo bonus) and
                // keeps Fuga for at least 6 s.
                int f = (int)MechStatus.Fuga;
                stDps[f] *= 2f * comboMult;
                stT[f] = Mathf.Max(stT[f], 6f);
                if (GameManager.Instance != null && IsPlayerSource(source)) GameManager.Instance.Toast(L.T("¡Ruptura! La fuga se duplica."), 2f);
            }
            // Duration and dps keep the larger of old and new; the label pops only when the status
            // was not already active.
            bool fresh = stT[i] <= 0f;
            stT[i] = Mathf.Max(stT[i], dur);
            if (dps > 0f) stDps[i] = Mathf.Max(stDps[i], dps);
            if (fresh) AddPop(this, Abilities.StatusNames[i].ToUpperInvariant(), s == MechStatus.Fuga ? new Color(0.8f, 0.65f, 0.45f) : Abilities.StatusColors[i]);
            switch (s)
            {
                case MechStatus.Congelado:
                    // Each Congelado within 4 s of the last adds a stack; 3 stacks (2 with
                    // du_pegajoso) fully freeze for 1.5 s, 0.75 s for player beasts and bosses,
                    // with immunity for the freeze plus 6 s.
                    frostStacks = frostStackT > 0f ? frostStacks + 1 : 1;
                    frostStackT = 4f;
                    if (frostStacks >= (prof != null && Commander.Has(prof, "du_pegajoso") ? 2 : 3) && ccImmuneT <= 0f)
                    {
                        frostStacks = 0;
                        freezeT = team == Team.Player || IsBoss ? 0.75f : 1.5f;
                        stunT = Mathf.Max(stunT, freezeT);
                        ccImmuneT = freezeT + 6f;
                        Effects.Ring(transform.position + Vector3.up, 5f * Size, Abilities.StatusColors[i], 18);
                    }
                    break;
                case MechStatus.Cortocircuito:
                    // Cortocircuito and Derribado stun for the duration and start crowd-control
                    // immunity for duration + 6 s.
                    stunT = Mathf.Max(stunT, dur);
                    ccImmuneT = dur + 6f;
                    break;
                case MechStatus.Derribado:
                    downT = Mathf.Max(downT, dur);
                    stunT = Mathf.Max(stunT, dur);
                    ccImmuneT = dur + 6f;
                    break;
            }
        }

        public void FreezeNow(float dur, object source)
        {
            // Immediate full freeze unless immune; Congelado lasts 2 s longer, so the slow
            // outlasts the freeze.
            if (!IsAlive || ccImmuneT > 0f) return;
            if (team == Team.Player || IsBoss) dur *= 0.5f;
            int i = (int)MechStatus.Congelado;
            stT[i] = Mathf.Max(stT[i], dur + 2f);
            stSource = source;
            freezeT = Mathf.Max(freezeT, dur);
            stunT = Mathf.Max(stunT, dur);
            ccImmuneT = dur + 6f;
            Effects.Ring(transform.position + Vector3.up, 5f * Size, Abilities.StatusColors[i], 18);
        }

        public void ClearStatus(MechStatus s)
        {
            if (s == MechStatus.Ninguno) return;
            stT[(int)s] = 0f;
            stDps[(int)s] = 0f;
            // Clearing Congelado also ends any full freeze and its stacks.
            if (s == MechStatus.Congelado) { freezeT = 0f; frostStacks = 0; }
        }

        public float IceBreak()
        {
            // Returns 1 when not frozen; otherwise ends the freeze and stun and returns 1.5 times
            // the du_combos bonus.
            if (!HasStatus(MechStatus.Congelado) && !FullyFrozen) return 1f;
            ClearStatus(MechStatus.Congelado);
            stunT = 0f;
            Effects.Spark(transform.position + Vector3.up * Height * 0.5f, Abilities.StatusColors[(int)MechStatus.Congelado], 4f * Size, 0.3f);
            if (GameManager.Instance != null) GameManager.Instance.Toast(L.T("¡Rompehielo!"), 2f);
            var prof = GameManager.Instance != null ? GameManager.Instance.Profile : null;
            return 1.5f * (prof != null ? 1f + Commander.Value(prof, "du_combos") : 1f);
        }

        void TickStatus(float dt)
        {
            if (ccImmuneT > 0f) ccImmuneT -= dt;
            if (thermalCd > 0f) thermalCd -= dt;
            if (frostStackT > 0f)
            {
                frostStackT -= dt;
                if (frostStackT <= 0f) frostStacks = 0;
            }
            if (freezeT > 0f) freezeT -= dt;
            if (downT > 0f) downT -= dt;
            // Each status timer counts down, and its dps is dropped when the timer ends.
            for (int i = 0; i < StatusCount; i++)
            {
                if (stT[i] <= 0f) continue;
                stT[i] -= dt;
                if (stT[i] <= 0f) stDps[i] = 0f;
            }
            // Every 0.5 s half of the summed dps is dealt, credited to the last status source; 20
            // and 10 dps give 15 per tick, 30 per second.
            stTick -= dt;
            if (stTick <= 0f)
            {
                stTick = 0.5f;
                float dmg = 0f;
                // Fuga, Corrosión y Sobrecalentado hacen daño periódico
                for (int i = 0; i < 3; i++) if (stT[i] > 0f) dmg += stDps[i] * 0.5f;
                if (dmg > 0f && IsAlive)
                {
                    dotTick = true;
                    TakeDamage(dmg, transform.position + Vector3.up * Height * 0.5f, stSource);
                    dotTick = false;
                }
            }
            TickStatusVisuals(dt);
        }

        public string StatusText()
        {
            string s = "";
            for (int i = 0; i < StatusCount; i++)
            {
                if (stT[i] > 0f || (i == (int)MechStatus.Congelado && FullyFrozen))
                {
                    // That dark table color is shown in a lighter tone.
                    Color col = Abilities.StatusColors[i] == new Color(0.25f, 0.2f, 0.15f) ? new Color(0.75f, 0.6f, 0.4f) : Abilities.StatusColors[i];
                    s += (s == "" ? "" : " ") + UIKit.Col(Abilities.StatusNames[i], col);
                }
            }
            if (markT > 0f) s += (s == "" ? "" : " ") + UIKit.Col(L.T("Marcado"), new Color(1f, 0.4f, 0.8f));
            return s;
        }

        /// <summary>
        /// Clears the shared pop list before the first scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetPops() { Pops.Clear(); }

        static void AddPop(BeastController b, string text, Color c, bool big = false)
        {
            if (b == null) return;
            // Drops entries of destroyed beasts, expired ones and the same text on the same beast,
            // then caps the list at 24 by removing the oldest.
            Pops.RemoveAll(p => p.b == null || Time.time - p.t0 > PopLife || (p.b == b && p.text == text));
            Pops.Add(new StatusPop { b = b, text = text, c = c, t0 = Time.time, big = big });
            if (Pops.Count > 24) Pops.RemoveAt(0);
        }

        Vector3 BodyPoint(float hMin = 0.35f, float hMax = 0.95f)
        {
            // Random point inside the body, between hMin and hMax of the height.
            Vector3 off = Random.insideUnitSphere * Radius * 0.7f;
            off.y = 0f;
            return transform.position + off + Vector3.up * Height * Random.Range(hMin, hMax);
        }

        bool GroundBelow(out Vector3 p)
        {
            p = transform.position;
            var hits = Physics.RaycastAll(transform.position + Vector3.up * 2f, Vector3.down, Height + 30f, ~4, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            bool found = false;
            foreach (var h in hits)
            {
                // Ignores this beast's and other beasts' colliders and keeps the closest remaining
                // hit.
                if (h.collider.transform.IsChildOf(transform)) continue;
                if (h.collider.GetComponentInParent<BeastController>() != null) continue;
                if (h.distance < best) { best = h.distance; p = h.point; found = true; }
            }
            return found;
        }

        static GameObject Puff(Vector3 pos, Color c, float size, Vector3 vel, float life, bool glow)
        {
            var go = Shapes.Make(PrimitiveType.Sphere, null, pos, Vector3.one * size, glow ? Mats.Glow(c, 3f) : Mats.Solid(c, 0f, 0.1f));
            // Layer 2 keeps puffs out of EnemiesIn and other queries masked with ~4, and the
            // collider is removed.
            go.layer = 2;
            var col = go.GetComponent<Collider>();
            if (col != null) Object.Destroy(col);
            go.AddComponent<Fader>().Init(life, vel, 0f);
            return go;
        }

        static GameObject Shard(Vector3 pos, Color c, Vector3 scale, Quaternion rot, float life, float delay)
        {
            var go = Shapes.Make(PrimitiveType.Cube, null, pos, scale, Mats.Glow(c, 1.6f), rot);
            go.layer = 2;
            var col = go.GetComponent<Collider>();
            if (col != null) Object.Destroy(col);
            go.AddComponent<Fader>().Init(life, Vector3.zero, delay);
            return go;
        }

        void TickStatusVisuals(float dt)
        {
            // Particle size grows with Size, at least 0.6.
            float k = Mathf.Max(0.6f, Size);
            // Fuga: goteo de aceite y charcos
            if (stT[(int)MechStatus.Fuga] > 0f)
            {
                // Oil drips every 0.07 s, and a puddle lands on the ground below every 0.9 s.
                if ((fxOil -= dt) <= 0f)
                {
                    fxOil = 0.07f;
                    Puff(BodyPoint(0.3f, 0.7f), OilColor, Random.Range(0.4f, 0.6f) * k, Vector3.down * 7f, 0.5f, false);
                }
                if ((fxPuddle -= dt) <= 0f)
                {
                    fxPuddle = 0.9f;
                    if (GroundBelow(out Vector3 ground))
                    {
                        var puddle = Shapes.Make(PrimitiveType.Cylinder, null, ground + Vector3.up * 0.06f + VecExt.Flat(Random.insideUnitSphere) * Radius * 0.5f,
                            new Vector3(Radius * 1.5f, 0.03f, Radius * 1.2f), Mats.Solid(OilColor, 0.6f, 0.9f));
                        puddle.layer = 2;
                        puddle.AddComponent<Fader>().Init(0.8f, Vector3.zero, 2.2f);
                    }
                }
            }
            // Corrosión
            if (stT[(int)MechStatus.Corrosion] > 0f && (fxAcid -= dt) <= 0f)
            {
                fxAcid = 0.08f;
                Puff(BodyPoint(0.35f, 0.95f), AcidColor, Random.Range(0.8f, 1.3f) * k, Vector3.up * 2.6f + Random.insideUnitSphere * 0.6f, 0.9f, true);
            }
            // Sobrecalentado
            if (stT[(int)MechStatus.Sobrecalentado] > 0f)
            {
                if ((fxEmber -= dt) <= 0f)
                {
                    fxEmber = 0.05f;
                    Puff(BodyPoint(0.4f, 1f), EmberColor, Random.Range(0.4f, 0.7f) * k, Vector3.up * 5f + Random.insideUnitSphere, 0.6f, true);
                }
                if ((fxSmoke -= dt) <= 0f)
                {
                    fxSmoke = 0.2f;
                    Puff(BodyPoint(0.8f, 1.1f), SmokeDark, Random.Range(1.1f, 1.6f) * k, Vector3.up * 3f, 1.1f, false);
                }
            }
            // Congelado
            if (stT[(int)MechStatus.Congelado] > 0f && (fxIce -= dt) <= 0f)
            {
                fxIce = 0.07f;
                Shard(BodyPoint(0.2f, 1f), IceColor, new Vector3(0.4f, 1.3f, 0.4f) * k, Random.rotation, 0.4f, 0.5f);
            }
            // Nine ice shards ring the body while fully frozen; the shell is made once.
            if (FullyFrozen && frozenShell == null)
            {
                frozenShell = new GameObject("Hielo");
                frozenShell.transform.SetParent(transform, false);
                var mat = Mats.Glow(IceColor, 1.3f);
                for (int i = 0; i < 9; i++)
                {
                    float ang = i * Mathf.PI * 2f / 9f;
                    Vector3 at = new Vector3(Mathf.Sin(ang) * Radius * 0.85f, Height * Random.Range(0.25f, 0.55f), Mathf.Cos(ang) * Radius * 0.85f);
                    Vector3 scale = new Vector3(0.6f, Height * Random.Range(0.7f, 1.1f), 0.6f) * Mathf.Max(0.8f, Size * 0.6f);
                    Quaternion rot = Quaternion.Euler(Random.Range(-25f, 25f), Random.Range(0f, 90f), Random.Range(-25f, 25f));
                    var shard = Shapes.Make(PrimitiveType.Cube, frozenShell.transform, at, scale, mat, rot);
                    shard.layer = 2;
                    var col = shard.GetComponent<Collider>();
                    if (col != null) Object.Destroy(col);
                }
            }
            // On thaw, eight ice puffs burst out and the shell is removed.
            if (!FullyFrozen && frozenShell != null)
            {
                for (int i = 0; i < 8; i++)
                    Puff(BodyPoint(0.35f, 0.95f), IceColor, 0.4f * k, Random.insideUnitSphere * 6f, 0.35f, true);
                Object.Destroy(frozenShell);
                frozenShell = null;
            }
            // Cortocircuito
            if (stT[(int)MechStatus.Cortocircuito] > 0f && (fxZap -= dt) <= 0f)
            {
                // Sparks every 0.06 s while Cortocircuito lasts.
                fxZap = 0.06f;
                Shard(BodyPoint(0.3f, 1.05f), ZapColor, new Vector3(0.12f, 0.12f, 1.4f) * k, Random.rotation, 0.1f, 0f);
            }
        }

        void ThermalShockFx()
        {
            Vector3 c = transform.position + Vector3.up * Height * 0.5f;
            float k = Mathf.Max(1f, Size);
            Effects.Explosion(c, 1.6f * k, new Color(1f, 0.4f, 0.1f), IceColor);
            Puff(c, new Color(1f, 0.55f, 0.15f), 5f * k, Vector3.zero, 0.5f, true);
            for (int i = 0; i < 14; i++)
            {
                Vector3 dir = Random.insideUnitSphere;
                dir.y = Mathf.Abs(dir.y) * 0.8f + 0.3f;
                Puff(c + dir * Radius * 0.5f, SteamColor, Random.Range(1.2f, 2f) * k, dir * 7f, 1.2f, false);
            }
            Effects.Ring(transform.position + Vector3.up * 0.5f, 9f * k, new Color(1f, 0.85f, 0.6f), 24);
            Effects.Ring(transform.position + Vector3.up * 0.8f, 6f * k, IceColor, 18);
            var gm = GameManager.Instance;
            // The camera shakes only when the deployed beast is within 60 m (3600 = 60²).
            if (gm != null && gm.Deployed != null && (gm.Deployed.transform.position - c).sqrMagnitude < 3600f)
                ThirdPersonCamera.Shake(0.45f, 0.4f);
            AddPop(this, L.T("¡CHOQUE TÉRMICO!"), new Color(1f, 0.75f, 0.35f), true);
        }

        // ==================================================================
        // TIPOS
        // ==================================================================
        class GroundFx
        {
            public Vector3 pos;
            public float radius;
            /// <summary>
            /// Expiry time; TickAbilities then destroys vis and removes the zone.
            /// </summary>
            public float until;
            public float dps;
            public float statusDur;
            /// <summary>
            /// Next tick time; 0 makes the first tick immediate.
            /// </summary>
            public float next;
            public MechStatus status;
            public bool once;
            public GameObject vis;
            /// <summary>
            /// Enemies already affected by a once zone.
            /// </summary>
            public readonly HashSet<BeastController> done = new HashSet<BeastController>();
        }

        class Bomb
        {
            public Vector3 pos;
            /// <summary>
            /// Detonation time.
            /// </summary>
            public float at;
            public float radius;
            public float dmg;
            public float statusDur;
            public MechStatus status;
            public GameObject vis;
        }

        class Tornado
        {
            public Vector3 pos;
            /// <summary>
            /// Drift velocity per second.
            /// </summary>
            public Vector3 vel;
            public float until;
            /// <summary>
            /// Next damage tick, every 0.3 s.
            /// </summary>
            public float next;
            public float dmg;
            public GameObject vis;
            public MechStatus status = MechStatus.Ninguno;
        }

        public enum Archetype
        {
            /// <summary>
            /// PairKey does arithmetic on these values, so they must stay 0 to 4 in this order.
            /// </summary>
            Cazadora = 0,
            Manada = 1,
            Tanque = 2,
            Elemental = 3,
            Cielo = 4,
        }

        public struct StatusPop
        {
            public BeastController b;
            public string text;
            public Color c;
            /// <summary>
            /// Creation time; AddPop drops pops older than PopLife.
            /// </summary>
            public float t0;
            public bool big;
        }
    }
}
