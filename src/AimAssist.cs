using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>Three modes for choosing the fire target:
    ///  • Manual: shoots where the crosshair points (skill). 100% predictable.
    ///  • Assisted: shoots at the hitscan target; if it isn't an enemy, locks onto the
    ///    nearest one to the centre within 120 m.
    ///  • Lock-on: tap once to lock, tap again to cycle; the target is highlighted in red.
    /// The mode is chosen at runtime and the camera adjusts.</summary>
    public static class AimAssist
    {
        public const int Manual = 0, Assisted = 1, LockOn = 2;
        public const float AssistRange = 120f,       // assistance / lock-on range
                           LockRange     = 80f,      // range to fix a target (LockOn)
                           LockKeep      = 100f;       // drops the lock if it moves too far away
        /// <summary>The hold-X progress bar only appears for this long, not indefinitely.</summary>
        public const float HoldRelease = 0.5f;

        /// <summary>Locked target (the combat camera reads it to orbit over the chest).</summary>
        public static BeastController Locked { get; private set; }
        /// <summary>The crosshair must go red: enemy target under the centre (hitscan beasts)
        /// or the assisted/locked on one (ballistic beasts).</summary>
        public static bool Red { get; private set; }
        /// <summary>In PvP (there's a player in front of the enemy) it's ALWAYS manual: assisted
        /// aim kills after one shot and skipping the cycle is too easy.</summary>
        public static bool PvP { get; private set; }
        /// <summary>Resets the static state: domain reload is disabled and this state survived
        /// rehearsals (null lock, crosshair red) until the first shot.</summary>
        private static void ResetStatics()
        {
            Locked = null; Red = false; PvP = false;
            pressT = -1f; holdDone = false;
            ForceManual = false; owner = null;
        }

        /// <summary>
        /// Out-of-range saved settings fall back to the nearest valid mode.
        /// </summary>
        public static int Mode => Mathf.Clamp(Settings.AimMode, Manual, LockOn);

        public static bool IsPvP(GameManager gm)
        {
            if (ForceManual) return true;
            if (gm == null) return false;
            if (gm.Arena != null && gm.Arena.Active) return true;
            // A rival within 150 m of the deployed beast counts as PvP.
            return gm.Rivals != null && gm.Rivals.Current != null
                   && gm.Deployed != null
                   && (gm.Rivals.Current.transform.position - gm.Deployed.transform.position).sqrMagnitude
                      < 150f * 150f;
        }

        public static Vector3 Chest(BeastController b) => b.transform.position + Vector3.up * b.AimHeight;

        /// <summary>Aim point for the active mode; also updates Locked and Red.</summary>
        public static Vector3 Resolve(GameManager gm, ThirdPersonCamera cam, BeastController me)
        {
            Red = false;
            PvP = IsPvP(gm);
            // A new beast starts without the previous beast's lock.
            if (owner != me) { if (owner != null) Release(); owner = me; }   // own lock per beast
            // one single hitscan cast: crosshair for the camera and aim point in one go
            Vector3 crosshair = cam.GetAimPoint(me.transform, out Collider hit, 400f);
            // PvP overrides the saved mode with Manual.
            int mode = PvP ? Manual : Mode;
            HandleLockKey(gm, cam, me, mode);

            // Validity is checked before the lock is used, so a dead, far or hidden target is
            // never aimed at.
            if (Locked != null && !StillValid(cam, me, mode)) Release();
            if (Locked != null) { Red = true; return Chest(Locked); }

            if (mode != Assisted) return crosshair;
            // assisted: if the crosshair follows an enemy (hitscan beasts) keep it; if not, snaps to the nearest one
            var t = hit ? hit.GetComponentInParent<BeastController>() : null;
            // An enemy already under the crosshair keeps the exact hit point instead of its chest.
            if (t != null && t.team != me.team && t.IsAlive) { Red = true; return crosshair; }
            var near = NearestToCenter(gm, cam, me, AssistRange, AssistRadiusPx());
            if (near != null) { Red = true; return Chest(near); }
            return crosshair;      // no enemy nearby: straight shot
        }

        //\u2500\u2500 Target acquisition \u2500\u2500\u2500\u2500
        static float AssistRadiusPx() => Screen.height * 0.09f;   // ~100px at 1920\u00d71080

        static void HandleLockKey(GameManager gm, ThirdPersonCamera cam, BeastController me, int mode)
        {
            bool down = GInput.Down(GKey.LockOn) || GInput.MiddleDown();
            bool held = GInput.HeldKey(GKey.LockOn) || GInput.MiddleHeld();

            if (down)
            {
                // In PvP with a non-manual setting the press only shows a notice and cancels the
                // press.
                if (PvP && Mode != Manual) { gm.Toast(L.T("En PvP solo mira manual."), 2f); pressT = -1f; return; }
                if (mode != LockOn)
                {                          // the press yields only this notice
                    if (!PvP)
                        gm.Toast(L.T("Para fijar objetivo, elige la mira «Fijar objetivo» en Opciones (Esc)."), 3f);
                    pressT = -1f; return;
                }
                // Unscaled time keeps the hold timing right when the time scale changes.
                pressT = Time.unscaledTime; holdDone = false;
                if (Locked == null)
                {
                    var t = BestInFront(gm, cam, me);
                    if (t != null)
                    {
                        Locked = t; hiddenT = 0f; Sfx.Play2D(Sfx.Click, 0.5f);
                    }
                    else gm.Toast(L.T("No hay enemigos enfrente para fijar."), 1.5f);
                    // Marks this press as spent, so letting go doesn't cycle and holding doesn't
                    // release the lock just taken.
                    holdDone = true;             // first press only locks, doesn't cycle
                }
                return;
            }
            // A negative pressT means no lock press is in progress, so releases after a refused
            // press do nothing.
            if (pressT < 0f) return;
            // While the key is held nothing cycles. The lock is released at most once per hold.
            if (held)
            {
                // hold: releases the lock after HoldRelease s
                if (!holdDone && Locked != null && Time.unscaledTime - pressT >= HoldRelease)
                { Release(); holdDone = true; }
                return;
            }
            // quick tap: if we already had a lock, cycle to the next target
            if (!holdDone && Locked != null)
            {
                var next = NextTarget(gm, cam, me);
                if (next != null) { Locked = next; hiddenT = 0f; }
            }
            pressT = -1f;
        }

        /// <summary>Progress (0-1) of the hold that releases the lock; 0 if there's no lock or it's still a tap.</summary>
        public static float HoldProgress =>
            (pressT >= 0f && !holdDone && Locked != null)
                ? Mathf.Clamp01((Time.unscaledTime - pressT) / HoldRelease) : 0f;

        public static void Release() { Locked = null; hiddenT = 0f; }

        public static void DebugLock(BeastController b) { Locked = b; hiddenT = 0f; }

        static bool StillValid(ThirdPersonCamera cam, BeastController me, int mode)
        {
            var l = Locked;
            // Leaving LockOn mode, or the target dying or being deactivated, drops the lock.
            if (mode != LockOn || l == null || !l.IsAlive || !l.gameObject.activeInHierarchy) return false;
            // LockKeep (100 m) is above LockRange (80 m), so a target locked at 80 m can retreat
            // 20 m before the lock drops.
            if ((l.transform.position - me.transform.position).sqrMagnitude > LockKeep * LockKeep) return false;
            // The target may stay hidden for up to 2 s in a row. Seeing it again resets the count.
            if (Visible(cam, me, l)) hiddenT = 0f;
            else { hiddenT += Time.deltaTime; if (hiddenT > 2f) return false; }
            return true;
        }

        static IEnumerable<BeastController> Enemies(GameManager gm, BeastController me, float range)
        {
            if (gm == null || gm.Spawner == null) yield break;
            var p = me.transform.position;
            foreach (var b in gm.Spawner.All())
            {
                if (b == null || b == me || !b.IsAlive || b.team == me.team) continue;
                if ((b.transform.position - p).sqrMagnitude <= range * range) yield return b;
            }
        }

        /// <summary>Line of sight: without obstacles or terrain in between.</summary>
        static bool Visible(ThirdPersonCamera cam, BeastController me, BeastController b)
        {
            Vector3 from = cam.transform.position, delta = Chest(b) - from;
            // Below 0.1 m the direction can't be normalised safely, so the target counts as
            // visible.
            float d = delta.magnitude; if (d < 0.1f) return true;
            // RaycastAll returns hits in no set order, so every hit is checked. Any collider not
            // belonging to a beast blocks the view; beasts never block each other.
            var hits = Physics.RaycastAll(from, delta / d, d, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            foreach (var h in hits)
            {
                if (h.collider.transform.IsChildOf(me.transform)) continue;
                if (h.collider.transform.IsChildOf(b.transform)) continue;
                if (h.collider.GetComponentInParent<BeastController>() != null) continue;
                return false;
            }
            return true;
        }

        static BeastController NearestToCenter(GameManager gm, ThirdPersonCamera cam, BeastController me, float range, float radiusPx)
        {
            var camera = cam.GetComponent<Camera>();
            if (camera == null) return null;
            Vector2 center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            BeastController best = null; float bestPx = radiusPx;
            foreach (var b in Enemies(gm, me, range))
            {
                var sp = camera.WorldToScreenPoint(Chest(b));
                // A zero or negative z means the chest is behind the camera.
                if (sp.z <= 0f) continue;
                // Pad is the screen width, in pixels, of half the beast's height laid sideways at
                // its chest. Subtracting half of it lets bigger silhouettes win from farther off.
                // At 1080 px high the radius is 97.2 px, so an enemy 110 px off centre with a 40
                // px pad scores 90 and qualifies.
                float pad = Mathf.Abs(camera.WorldToScreenPoint(Chest(b) + cam.transform.right * b.Height * 0.5f).x - sp.x);
                float px = Vector2.Distance(center, sp) - pad * 0.5f;    // silhouette size counts
                if (px < bestPx && Visible(cam, me, b)) { bestPx = px; best = b; }
            }
            return best;
        }

        /// <summary>Horizontal angle (°) of a beast from the front of the camera; positive = right.</summary>
        static float SignedAngle(ThirdPersonCamera cam, BeastController b)
        {
            Vector3 d = Chest(b) - cam.transform.position, f = cam.transform.forward;
            f.y = 0f; d.y = 0f;
            return Vector3.SignedAngle(f, d, Vector3.up);
        }

        /// <summary>Enemy most in front (LockOn): angle plus distance weighting.</summary>
        static BeastController BestInFront(GameManager gm, ThirdPersonCamera cam, BeastController me)
        {
            BeastController best = null; float bestScore = float.MaxValue;
            foreach (var b in Enemies(gm, me, LockRange))
            {
                float ang = Mathf.Abs(SignedAngle(cam, b));
                if (ang > 60f || !Visible(cam, me, b)) continue;
                // Each degree off centre costs 0.8 m. 30 m at 10° scores 38 and beats 20 m at 30°,
                // which scores 44.
                float score = Vector3.Distance(me.transform.position, b.transform.position) + ang * 0.8f;
                if (score < bestScore) { bestScore = score; best = b; }
            }
            return best;
        }

        /// <summary>Next target in LockOn: the closest one to the right of the current one; wraps to the left.</summary>
        static BeastController NextTarget(GameManager gm, ThirdPersonCamera cam, BeastController me)
        {
            // With no lock, -999 puts every candidate to the right.
            float cur = Locked != null ? SignedAngle(cam, Locked) : -999f;
            BeastController right = null, left = null; float rBest = float.MaxValue, lBest = float.MaxValue;
            foreach (var b in Enemies(gm, me, LockRange))
            {
                if (b == Locked) continue;
                float ang = SignedAngle(cam, b);
                if (Mathf.Abs(ang) > 75f || !Visible(cam, me, b)) continue;
                // Right is the smallest angle past the current one. Left is the leftmost of all,
                // used to wrap around. With the lock at 10° and others at -40°, 5° and 30°, the
                // choice is 30°. If only -40° and 5° exist, it is -40°.
                if (ang > cur && ang < rBest) { rBest = ang; right = b; }
                if (ang < lBest) { lBest = ang; left = b; }
            }
            // With no other candidate the current lock comes back. Reassigning it only resets the
            // hidden timer.
            return right ?? left ?? Locked;
        }

        /// <summary>Target yaw/pitch so the camera faces the locked target (called by CombatCamera).
        /// pivot = current orbit point (includes Up and Side); the angles keep that offset,
        /// so there's no jump when acquiring or releasing a lock.</summary>
        public static bool CameraTarget(Vector3 pivot, out float yaw, out float pitch)
        {
            yaw = pitch = 0f;
            if (Locked == null || !Locked.IsAlive) return false;
            Vector3 dir = Chest(Locked) - pivot;
            // Below 0.1 m the angles are ill-defined, so the camera keeps its own.
            if (dir.sqrMagnitude < 0.01f) return false;
            // Yaw is measured from +Z toward +X. Pitch is negated because a positive X rotation
            // looks down in Unity.
            yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            pitch = -Mathf.Atan2(dir.y, new Vector2(dir.x, dir.z).magnitude) * Mathf.Rad2Deg;
            return true;
        }

        public static readonly string[] ModeNames = { L.T("Manual"), L.T("Asistida"), L.T("Fijar objetivo") };

        static float pressT = -1f;
        static float hiddenT;
        static bool holdDone;          // this press already ended (first lock or lock release)
        /// <summary>Forces manual aim in this match (each rehearsal reloads the scene;
        /// IsPvP never goes back to false without this).</summary>
        public static bool ForceManual;
        static BeastController owner;   // beast whose lock is held
    }

    /// <summary>Collision isolation: objects placed on the CameraOnly layer (debug avatar) don't
    /// block the camera — it would fly in front of the player beast.</summary>
    public static class CameraOnly
    {
        public const int Layer = 30, Mask = 1 << Layer;

        /// <summary>
        /// Runs before the first scene loads, so no object collides on this layer even briefly.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Setup()
        {
            // Includes the layer itself, so CameraOnly objects ignore each other too.
            for (int i = 0; i < 32; i++) Physics.IgnoreLayerCollision(Layer, i, true);
        }
    }
}
