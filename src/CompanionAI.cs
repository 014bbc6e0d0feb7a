/*
 * Drives a companion beast by writing its BeastInput each frame rather than moving it directly.
 * Update clears the action flags, refreshes the target through PickTarget on a timer according to
 * the profile's companion mode, and drops a target that strays past the leash around the player.
 * It then runs either Fight or Follow, and afterwards a stuck check can make the beast jump. The
 * target, the strafe side and the retarget, burst, melee and stuck timers persist on the component
 * between frames.
 */
using UnityEngine;

namespace MecaBestias
{
    /// <summary>Puesto del mecá-compa: se queda a tu lado (seguir), va por las bestias
    /// cercanas (atacar) o solo reacciona a quien te ataca (defender). Ataca con su
    /// propia IA.</summary>
    [DefaultExecutionOrder(-40)]   // se decide antes que la IA de bestias y la cámara
    public class CompanionAI : MonoBehaviour
    {
        private BeastController beast;
        private BeastController target;
        private float retargetT;
        private float strafeTimer;
        private float burstTimer;
        private float stuckTimer;
        private float meleeT;
        /// <summary>
        /// Either +1 or -1. Fight's strafe timer flips it, and so does the stuck check, so both
        /// change which side the companion circles on.
        /// </summary>
        private float strafeSign = 1f;

        public BeastController Target => target;

        /// <summary>
        /// The default arm covers Seguir and any other value of the enum.
        /// </summary>
        public static string ModeName(CompanionMode m) => m switch
        {
            CompanionMode.Atacar => L.T("Atacar"),
            CompanionMode.Defender => L.T("Defender"),
            _ => L.T("Seguir"),
        };

        /// <summary>Lo que hace cada puesto.</summary>
        public static string ModeDesc(CompanionMode m) => m switch
        {
            CompanionMode.Atacar => L.T("busca y ataca a cualquier bestia cercana"),
            CompanionMode.Defender => L.T("se queda a tu lado y solo ataca a quien te ataque"),
            _ => L.T("te sigue y ataca a las bestias que se acerquen"),
        };

        void Awake() => beast = GetComponent<BeastController>();

        void Update()
        {
            var gm = GameManager.Instance;
            if (beast == null || !beast.IsAlive || gm == null) return;
            var inp = beast.input;
            // Fire, boost, aim and melee are cleared here, so a press that Fight sets lasts only
            // one frame unless it is set again.
            inp.fire = false; inp.boost = false; inp.hasAim = false; inp.melee = false;
            if (gm.InTitle || gm.HangarOpen || gm.DialogOpen)
            {
                inp.move = Vector3.zero; return;
            }
            float dt = Time.deltaTime;
            var pos = transform.position;
            var leader = gm.PlayerPosition;
            float leaderDist = Flat(pos - leader).magnitude;
            var mode = (CompanionMode)gm.Profile.companionMode;
            // Beyond 160 m of flat distance from the player, the companion is placed near them and
            // does nothing else this frame.
            if (leaderDist > 160f) { gm.PlaceCompanionNearPlayer(); return; }

            retargetT -= dt;
            // The search also runs at once when the target is missing or dead. Otherwise it waits
            // 0.6 s scaled by the commander multiplier.
            if (retargetT <= 0f || target == null || !target.IsAlive)
            {
                retargetT = 0.6f * Commander.RetargetMult(gm.Profile);
                target = PickTarget(gm, mode, pos, leader);
            }
            if (target != null && !target.IsAlive) target = null;
            // A target more than leash + 20 from the player is dropped: 130 m in Atacar and 75 m
            // otherwise. Follow then takes over.
            float leash = mode == CompanionMode.Atacar ? 110f : 55f;   // no se aleja de ti
            if (target != null && Flat(target.transform.position - leader).magnitude > leash + 20f)
                target = null;

            if (target != null) Fight(gm, inp, pos, dt);
            else Follow(gm, inp, pos, leader, leaderDist);

            // The companion counts as stuck when it is asked to move but its speed stays under 1.
            // After 1.2 s it jumps and swaps strafe side.
            if (inp.move.sqrMagnitude > 0.1f && beast.Speed < 1f)
            {
                stuckTimer += dt;
                if (stuckTimer > 1.2f) { inp.jump = true; stuckTimer = 0f; strafeSign = -strafeSign; }
            }
            else stuckTimer = 0f;
        }

        /// <summary>
        /// Search radii around the player are 90 m for Atacar, 40 m for Seguir and 55 m for
        /// Defender. Beasts the deployed drone marked recently take priority over the plain
        /// nearest-beast search.
        /// </summary>
        private BeastController PickTarget(GameManager gm, CompanionMode mode,
                                           Vector3 pos, Vector3 leader)
        {
            if (gm.Spawner == null) return null;
            float radius = mode == CompanionMode.Atacar ? 90f
                         : mode == CompanionMode.Seguir ? 40f : 55f;
            // El dron tira el blanco de las bestias: Defender solo reacciona a los
            // ataques, pero una marca del dron la toma aunque no te haya mordido.
            if (gm.Deployed != null && Commander.Has(gm.Profile, "do_enfoque"))
            {
                BeastController marked = null;
                float marDist = float.MaxValue;
                foreach (var bs in gm.Spawner.All())
                {
                    // The drone is compared as a Component reference, so only beasts whose last
                    // attacker is that exact object count as marked.
                    if (bs == null || !bs.IsAlive || bs.LastAttacker != (Component)gm.Deployed) continue;
                    if (Time.time - bs.LastHurtTime > 4f) continue;          // marca vieja
                    if (bs.Weakened && mode != CompanionMode.Atacar) continue;
                    float md = Flat(bs.transform.position - leader).magnitude;
                    // Among marked beasts, the one nearest the player wins, within radius + 20.
                    // For Defender that is 75 m.
                    if (md < radius + 20f && md < marDist) { marDist = md; marked = bs; }
                }
                if (marked != null) return marked;
            }

            BeastController best = null;
            float bestDist = float.MaxValue;
            foreach (var b in gm.Spawner.All())
            {
                if (b == null || !b.IsAlive) continue;
                // Weakened beasts are skipped, except in Atacar when the beast is not stunned.
                if (b.Weakened && !(mode == CompanionMode.Atacar && b.stunT <= 0f)) continue;
                float lDist = Flat(b.transform.position - leader).magnitude;
                float myDist = Flat(b.transform.position - pos).magnitude;
                // Defender takes only wild beasts that are aggro and within 55 m of the player.
                // The other modes accept a beast near either the player or the companion.
                if (mode == CompanionMode.Defender)
                {
                    var wb = b.GetComponent<WildBeastAI>();
                    if (!(wb != null && wb.IsAggro)) continue;
                    if (lDist > radius) continue;
                }
                else if (lDist > radius && myDist > radius) continue;
                // The nearest beast to the companion wins, not the nearest to the player.
                if (myDist < bestDist) { bestDist = myDist; best = b; }
            }
            return best;
        }

        private void Fight(GameManager gm, BeastInput inp, Vector3 pos, float dt)
        {
            // Movement uses flat vectors. The strafe vector is perpendicular to the direction to
            // the target, and its sign picks the side.
            var tp = target.transform.position;
            var toT = Flat(tp - pos);
            float dist = toT.magnitude;
            var dir = dist > 0.01f ? toT / dist : transform.forward;
            var strafe = Vector3.Cross(Vector3.up, dir) * strafeSign;

            strafeTimer -= dt;                                    // cambia de lado de vez en cuando
            if (strafeTimer <= 0f) { strafeTimer = Random.Range(2f, 4f); strafeSign = -strafeSign; }

            // ¿otra de sus armas pega más en este enemigo?
            if (beast.HasSecondWeapon && beast.stats.weapon2 != null)
            {
                var trait = target.data.Trait;
                float cur = Catalog.DamageMultiplier(Catalog.DamageOf(beast.stats.weapon.weaponType), trait);
                float alt = Catalog.DamageMultiplier(Catalog.DamageOf(beast.stats.weapon2.weaponType), trait);
                // It switches only when the other weapon's damage multiplier against the target's
                // trait beats the current one by more than 0.01. This keeps a tie from toggling
                // weapons every frame.
                if (alt > cur + 0.01f) beast.SwitchWeapon(1 - beast.ActiveWeapon);
            }

            // A weapon with range 100 gives keepDist 60. The companion closes in beyond 60 m,
            // backs off while strafing under 21 m, and circles in between.
            float keepDist = Mathf.Clamp(beast.stats.weapon.range * 0.6f, 20f, 80f);
            if (dist > keepDist) inp.move = dir;                              // acorta
            else if (dist < keepDist * 0.35f) inp.move = (-dir * 0.6f + strafe).normalized * 0.85f;
            else inp.move = (strafe * 0.8f + dir * 0.2f).normalized * 0.7f;   // circula
            // With keepDist 60, boost needs the target beyond 120 m and energy above 40% of the
            // maximum.
            inp.boost = dist > keepDist * 2f && beast.energy > beast.stats.maxEnergy * 0.4f;

            // Aim jitter grows with distance: a sphere of radius 1.8 m at 40 m.
            inp.aim = tp + Vector3.up * target.AimHeight + Random.insideUnitSphere * (0.8f + dist * 0.025f);
            inp.hasAim = true;
            // Domarla es un trabajo aparte: la compañera no le dispara.
            bool taming = gm.TameTarget == target;
            burstTimer += dt;
            // Over each 3 s cycle it fires for 2.2 s and pauses for 0.8 s, as long as the target
            // is within weapon range.
            if (burstTimer > 3f) burstTimer = 0f;             // rachas, igual que las bestias
            inp.fire = !taming && dist < beast.stats.weapon.range && burstTimer < 2.2f;

            meleeT -= dt;
            inp.melee = false;
            // Melee triggers when the two radii almost touch, within 6 m, and then waits 0.5 s.
            if (!taming && dist < beast.Radius + target.Radius + 6f && meleeT <= 0f)
            { inp.melee = true; meleeT = 0.5f; }

            if (!taming && dist < 18f && beast.energy > 40f)           // usa su envión
            {
                // Each of the three ability slots has a one-in-three chance. If the rolled slot is
                // blocked, nothing is pressed this frame.
                int pick = Random.Range(0, 3);            // como el jugador: solo con el mecha listo
                if (beast.SlotBlocked(pick) == null)
                {
                    if (pick == 0) inp.special = true;
                    else if (pick == 1) inp.ability2 = true;
                    else inp.ability3 = true;
                }
            }
        }

        private void Follow(GameManager gm, BeastInput inp, Vector3 pos, Vector3 leader, float leaderDist)
        {
            // The formation is laid out relative to the camera's flat forward. It falls back to
            // world forward when there is no camera or the camera looks straight down.
            var fwd = gm.Cam != null ? Flat(gm.Cam.transform.forward).normalized : Vector3.forward;
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            var rgt = Vector3.Cross(Vector3.up, fwd);
            float spacing = 8f + beast.Radius * 2f;
            // A negative index from CompanionIndex is clamped to slot 0.
            int index = Mathf.Max(0, gm.CompanionIndex(beast));
            var slot = leader + GameManager.CompanionSlotOffset(index, fwd, rgt, spacing);
            var toSlot = Flat(slot - pos);
            float d = toSlot.magnitude;
            // Within 4 m of the slot it stands still. Farther out the input ramps up to full at 12
            // m; at 8 m it is 0.67.
            inp.move = d > 4f ? toSlot.normalized * Mathf.Clamp01(d / 12f) : Vector3.zero;
            inp.boost = leaderDist > 45f;
        }

        private static Vector3 Flat(Vector3 v)
        { v.y = 0f; return v; }
    }
}
