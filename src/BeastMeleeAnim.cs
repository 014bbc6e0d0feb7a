/*
 * Drives procedural melee poses on a beast's own bones: a static API (Attack, Charge, React,
 * Impact) only writes timers and state on a component that Of attaches on first use and sets up
 * once. Each LateUpdate first undoes the rotations and root offset it applied the frame before,
 * takes the current pose as base, and sums degree contributions from crouch, the attack phase,
 * roar, hit reaction and fall. It then turns the bones around world axes, records what it applied,
 * and spawns short-lived glowing cubes as trails behind the striking tip. Setup finds the bones by
 * name and hierarchy, or uses the rig's own transforms when the skinned mesh hangs off bones
 * outside its root. A static cache keyed by shared mesh keeps the measured snout and tail overhang
 * as fractions of height.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// Animacion procedural del combate cuerpo a cuerpo sobre los huesos reales de
    /// cada bicho (hips/spine/neck/head, dedos de las patas, cola). Una malla
    /// skineada a huesos que cuelgan fuera de ella se detecta al montar y se anima
    /// por los transforms de su rig. Cada golpe mezcla poses clave por fase
    /// (anticipo, golpe, recuperacion) con todo el cuerpo coordinado.
    /// </summary>
    [DefaultExecutionOrder(-40)]
    public partial class BeastMeleeAnim : MonoBehaviour
    {
        /// <summary>
        /// Wind-up length of a normal blow; Attack stores it in wind, so the strike window opens
        /// 0.16 s after the call.
        /// </summary>
        public const float HitDelay = 0.16f;
        public const float HitDelayCharged = 0.22f;
        /// <summary>
        /// Length of the knockdown animation; fallT runs from 0 to this value and Down stays true
        /// the whole time.
        /// </summary>
        public const float FallTime = 1.25f;

        // Tipos de golpe: impulso y trayectoria salen del tipo de ataque.
        const int ClawDown = 0, ClawCross = 1, Bite = 2, ClawBoth = 3;
        /// <summary>
        /// Kind codes index the Combo rows and pick the pose branch in LateUpdate, the trail tip in
        /// HitPoint and the sound and marks in Impact.
        /// </summary>
        const int Horn = 4, HeadSide = 5, HornBig = 6;
        const int TailR = 7, Peck = 8, WingSlap = 9, PeckBig = 10;
        const int BiteSide = 11, BiteBig = 12, TailBig = 13, TailL = 14;
        const int PinchL = 15, PinchR = 16, Sting = 17, StingBig = 18;

        /// <summary>
        /// Owner set by Setup; when it becomes null, LateUpdate destroys this component.
        /// </summary>
        BeastController beast;
        Style style;
        /// <summary>
        /// Tail bones from base to tip; the sting tables and the weighted tail bend assume this
        /// order.
        /// </summary>
        readonly List<Bone> tail = new List<Bone>();
        /// <summary>
        /// Every Bone wrapper created through B, each transform at most once, so restore and record
        /// run once per transform.
        /// </summary>
        readonly List<Bone> all = new List<Bone>();
        /// <summary>
        /// Front leg upper and lower bones; after Setup index 0 is the beast's left leg and index 1
        /// its right.
        /// </summary>
        readonly Bone[] upper = new Bone[2], lower = new Bone[2];
        /// <summary>
        /// First bone below the pelvis of each rear leg, turned against the hip pitch each frame.
        /// </summary>
        readonly List<Bone> rearUp = new List<Bone>();
        /// <summary>
        /// Front toe transforms, used as the hit point and trail source of claw blows.
        /// </summary>
        readonly Transform[] toe = new Transform[2];
        /// <summary>
        /// Last tip position of each trail emitter: 0 and 1 for limbs or pincers, 2 for head, tail
        /// or sting.
        /// </summary>
        readonly Vector3[] trailPrev = new Vector3[3];
        readonly bool[] trailHas = new bool[3];
        /// <summary>
        /// whole is the root that spin, fall roll and recoil move; it is also in all, so its
        /// rotation is restored with the other bones.
        /// </summary>
        Bone spine, neck, jaw, hips, whole;
        Transform head, tailTip;
        /// <summary>
        /// Root local position before and after this frame's offset; the base is only restored if
        /// the root still sits where it was left.
        /// </summary>
        Vector3 wholeBasePos, wholeApplied;
        bool wholeHas;
        /// <summary>
        /// ok is true only when Setup finished; Of returns null otherwise, and LateUpdate does
        /// nothing.
        /// </summary>
        bool ok, hasLegs;
        /// <summary>
        /// Lets LateUpdate and Update skip the restore pass when nothing was moved.
        /// </summary>
        bool dirty; //el ultimo frame movimos huesos
        /// <summary>
        /// Distance from the head bone to the front of the mesh along forward, in world units.
        /// </summary>
        float snout; //del hueso de la cabeza al frente de la malla
        /// <summary>
        /// How far the mesh reaches behind the beast's origin, from the mesh measurement; 0 when it
        /// could not be measured.
        /// </summary>
        float tailReach;

        /// <summary>
        /// Set by SetupCosido; only then does Update undo the pose early in the frame.
        /// </summary>
        bool cosido; //malla skineada a huesos que no cuelgan de ella

        /// <summary>
        /// Row is the Style value, column is lastStep (0 to 2 for the combo, 3 for the charged
        /// blow); for example Sting style at step 1 plays PinchR.
        /// </summary>
        static readonly int[][] Combo = {
            new[]{ ClawDown, ClawCross, Bite, ClawBoth },
            new[]{ Bite, BiteSide, Bite, BiteBig },
            new[]{ Horn, HeadSide, Horn, HornBig },
            new[]{ TailR, TailL, Bite, TailBig },
            new[]{ Peck, Peck, WingSlap, PeckBig },
            new[]{ PinchL, PinchR, Sting, StingBig } };
        /// <summary>
        /// Extra per-segment tail angles written by the sting branch and zeroed in the same frame
        /// after they are applied.
        /// </summary>
        readonly float[] tailSeg = new float[8];
        /// <summary>
        /// Pincer bones and their tips, only filled by SetupCosido; elsewhere they stay null and
        /// are skipped.
        /// </summary>
        readonly Bone[] pinza = new Bone[2];
        readonly Transform[] pinzaTip = new Transform[2];

        // secuencia del ataque en curso
        int kind = -1; //-1 libre; si no, el tipo de golpe en curso
        /// <summary>
        /// 0 to 2 for combo steps, 3 for charged; finishing step 2 while standing starts the roar.
        /// </summary>
        int lastStep = -1;
        /// <summary>
        /// t is time since Attack; wind, strike and recover are the three phase lengths set there.
        /// </summary>
        float t, wind, strike, recover;
        /// <summary>
        /// While positive, LateUpdate zeroes dt, so every timer holds still and the pose is
        /// reapplied unchanged.
        /// </summary>
        float freeze = 0; //congelacion de impacto mientras dura
        /// <summary>
        /// Crouch weight 0..1 set by Charge; crouchSeen starts far in the past so any leftover
        /// value decays at once.
        /// </summary>
        float crouch;
        float crouchSeen = -9f;

        /// <summary>
        /// A timer of -1 means the effect is idle; React, Attack and LateUpdate set them to 0 to
        /// start and back to -1 to stop.
        /// </summary>
        float reactT = -1f, reactK, reactSide;
        Vector3 reactDir;
        float fallT = -1f, fallSide;
        float roarT = -1f;

        /// <summary>
        /// Created on the first trail segment of this component and reused afterwards.
        /// </summary>
        Material trailMat;

        /// <summary>
        /// One shared scratch mesh for BakeMesh, hidden and kept across scene loads through its
        /// hide flags.
        /// </summary>
        static Mesh bakeTmp;
        /// <summary>
        /// Per shared mesh: x is the front overhang past the head and y the rear reach, both
        /// divided by beast height, so scaled copies reuse the entry.
        /// </summary>
        static readonly Dictionary<Mesh, Vector2> snoutByMesh = new Dictionary<Mesh, Vector2>();
        static readonly List<Vector3> bakeVerts = new List<Vector3>();

        // Tipo natural de cada especie.
        static Style StyleOf(string id)
        {
            // An unknown or empty id falls to Claw, the first Combo row.
            switch (id)
            {
                case "colmillo": case "marea": case "espejismo": return Style.Bite;
                case "igneo": case "coloso": case "astado": case "tempano": return Style.Horn;
                case "brasero": return Style.Tail;
                case "aguijon": return Style.Sting;
                case "cefiro": return Style.Peck;
                default: return Style.Claw;
            }
        }

        public bool Busy => kind >= 0;
        public bool Down => fallT >= 0f;
        /// <summary>
        /// WingSlap counts as a claw, so it uses the toe tips for its hit point and leaves claw
        /// marks.
        /// </summary>
        static bool IsClaw(int k) => k == ClawDown || k == ClawCross || k == ClawBoth || k == WingSlap;
        static bool IsTail(int k) => k == TailR || k == TailL || k == TailBig;
        static bool IsBite(int k) => k == Bite || k == BiteSide || k == BiteBig;
        static bool IsPinch(int k) => k == PinchL || k == PinchR;
        static bool IsSting(int k) => k == Sting || k == StingBig;

        /// <summary>
        /// Adds the component and runs Setup only when none exists yet; a failed setup keeps the
        /// component but every call returns null.
        /// </summary>
        public static BeastMeleeAnim Of(BeastController b)
        {
            if (b == null || b.rig == null || b.rig.meshy == null) return null;
            var a = b.GetComponent<BeastMeleeAnim>();
            if (a == null) { a = b.gameObject.AddComponent<BeastMeleeAnim>(); a.Setup(b); }
            return a.ok ? a : null;
        }

        // Angulos por segmento de cola (de la base a la punta) en anticipo y golpe del aguijon.
        static readonly float[] StingPre = { -20, -5, 0, 4, 8 };
        static readonly float[] StingHit = { 52, 6, -6, -15, -32 };
        static readonly float[] StingPreBig = { -28, -8, 0, 6, 12 };
        static readonly float[] StingHitBig = { 60, 10, -6, -18, -36 };

        // Alcance del golpe en curso: el aguijon pega algo por delante del
        // cuerpo, la cola llega hasta donde la malla muestra su punta.
        public static float HitReach(BeastController b)
        {
            // Sting reaches max(1.4 radius, 0.62 front); with radius 1 and front 2.5 that is 1.55.
            // Tail blows use max(0.92 tail reach, 0.75 front); anything else returns the front
            // reach.
            var a = Of(b);
            float front = FrontReach(b);
            if (a != null && IsSting(a.kind))
                return Mathf.Max(b.Radius * 1.4f, front * 0.62f);
            if (a == null || !IsTail(a.kind) || a.tailReach <= 0f) return front;
            return Mathf.Max(a.tailReach * 0.92f, front * 0.75f);
        }

        // Alcance del hocico real: la cabeza proyectada al frente mas el trozo
        // de malla que asoma por delante de ella.
        public static float FrontReach(BeastController b)
        {
            // Head offset along forward plus snout, never below 1.4 radius; head 1.2 ahead with
            // snout 0.5 gives 1.7. A null beast gives 1.
            var a = Of(b);
            if (a == null || a.head == null)
                return b != null ? b.Radius * 1.4f : 1f;
            return Mathf.Max(b.Radius * 1.4f, Vector3.Dot(a.head.position - b.transform.position, b.transform.forward) + a.snout);
        }

        // Lo que la malla llega por detras del cuerpo (la cola).
        public static float TailReach(BeastController b)
        {
            var a = Of(b);
            return a == null ? 0f : a.tailReach;
        }

        public static bool TailMove(BeastController b)
        {
            // True during tail sweeps and stings, the kinds whose hit point is the tail tip.
            var a = Of(b);
            return a != null && (IsTail(a.kind) || IsSting(a.kind));
        }

        // El que acumula energia se encoge mientras carga.
        public static void Charge(BeastController b, float k)
        {
            // Needs calling every frame: once 0.1 s pass without a call, LateUpdate lowers crouch
            // by 6 per second, so a full crouch is gone in about 0.17 s.
            var a = Of(b);
            if (a == null) return;
            a.crouch = Mathf.Clamp01(k);
            a.crouchSeen = Time.time;
        }

        // Arranca el golpe del paso del combo (0, 1, 2) o el cargado, con el tipo
        // natural de la especie. Devuelve lo que dura entero; 0 si no puede.
        public static float Attack(BeastController b, int step, bool charged)
        {
            // Refused while falling; otherwise it restarts any blow in progress. step 4 plays step
            // 1. A normal blow lasts 0.16+0.1+0.28 = 0.54 s, a charged one 0.22+0.14+0.4 = 0.76 s,
            // and any roar is cancelled.
            var a = Of(b);
            if (a == null || a.fallT >= 0f) return 0f;
            a.lastStep = charged ? 3 : step % 3;
            a.kind = Combo[(int)a.style][a.lastStep];
            a.t = 0f;
            a.wind = charged ? HitDelayCharged : HitDelay;
            a.strike = charged ? 0.14f : 0.1f;
            a.recover = charged ? 0.4f : 0.28f;
            a.roarT = -1f;
            return a.wind + a.strike + a.recover;
        }

        // Donde pega el golpe en curso: la punta que golpea (cola, pinza, garra) o el hocico.
        public Vector3 HitPoint
        {
            get
            {
                // Tail and sting use tailTip, pincers their own tip, claws toe 0 (ClawCross toe 1)
                // when legs were found; anything else, including no blow, falls back to the head
                // pushed forward by snout.
                Transform tip = IsTail(kind) || IsSting(kind) ? tailTip
                    : IsPinch(kind) ? pinzaTip[kind == PinchL ? 0 : 1]
                    : IsClaw(kind) && hasLegs ? toe[kind == ClawCross ? 1 : 0] : null;
                if (tip != null) return tip.position;
                return head.position + beast.transform.forward * snout;
            }
        }

        // Reaccion al impacto: se encoge, retrocede y se gira hacia el lado del
        // golpe; con derribo cae y corta el ataque en curso.
        public static void React(BeastController b, Vector3 dir, float strength, bool knockdown = false)
        {
            // The push direction is flattened; a near-zero one becomes -forward. Its sideways part
            // picks the side: straight along right gives +1, and under 0.25 the side is random.
            var a = Of(b);
            if (a == null) return;
            dir.y = 0;
            dir = dir.sqrMagnitude > 0.001f ? dir.normalized : -b.transform.forward;
            float s = Vector3.Dot(dir, b.transform.right);
            a.reactSide = Mathf.Abs(s) < 0.25f ? (UnityEngine.Random.value < 0.5f ? -1f : 1f) : Mathf.Sign(s);
            a.reactDir = dir;
            a.reactT = 0;
            // Strength is clamped to 0.3..2 for the pose, but the raw value chooses the freeze:
            // above 1.5 it holds 0.09 s, else 0.055 s, never shortening a longer freeze.
            a.reactK = Mathf.Clamp(strength, 0.3f, 2f);
            // El impacto detiene al que lo recibe un instante.
            a.freeze = Mathf.Max(a.freeze, strength > 1.5f ? 0.09f : 0.055f);

            // A knockdown while already down is ignored; otherwise the fall takes the reaction
            // side and cancels the blow and the roar.
            if (knockdown && a.fallT < 0)
            {
                a.fallT = 0;
                a.fallSide = a.reactSide;
                a.kind = -1;
                a.roarT = -1;
            }
        }

        // En el impacto: sonido, destello, chispas y esquirlas en el punto de
        // golpe, y marcas de zarpazo o latigazo pegadas al que recibe.
        public static void Impact(BeastController b, BeastController victim, bool charged)
        {
            // Without an animator the point is 1.4 radius ahead and 0.35 height up, and the
            // pattern counts as ClawDown.
            var a = Of(b);
            Vector3 at = a != null ? a.HitPoint : b.transform.position + b.transform.forward * b.Radius * 1.4f + Vector3.up * b.Height * 0.35f;
            int pattern = a != null ? a.kind : ClawDown;
            if (a != null) a.freeze = Mathf.Max(a.freeze, charged ? 0.09f : 0.055f);

            // Sonido por golpe
            int typeId = IsClaw(pattern) || IsPinch(pattern) ? 0 : IsBite(pattern) ? 2 : 1;
            // Last argument to Sfx.Melee: 1.45 for pecks, 1.25 for stings, 1.15 for pincers, else
            // 1.
            float dm;
            switch (pattern)
            {
                case Peck: case PeckBig: dm = 1.45f; break;
                default: dm = IsSting(pattern) ? 1.25f : IsPinch(pattern) ? 1.15f : 1f; break;
            }
            Sfx.Melee(typeId, at, b.Size, charged, dm);

            // Charged blows scale every effect by 1.5.
            float s = b.Size * (charged ? 1.5f : 1f);
            Effects.Spark(at, Color.white, 0.34f * s, 0.07f);
            Effects.Spark(at, b.rig.glow, 0.28f * s, 0.14f);
            var sparkMat = Mats.Glow(new Color(1f, 0.8f, 0.4f), 5f);
            // 12 or 7 thin cubes flung forward and upward at 6 to 13 times Size; Fader gets the
            // velocity to move them.
            int n = charged ? 12 : 7;
            for (int k = 0; k < n; k++)
            {
                Vector3 d = UnityEngine.Random.onUnitSphere + b.transform.forward * 0.8f + Vector3.up * 0.5f;
                Vector3 v = d.normalized * UnityEngine.Random.Range(6f, 13f) * b.Size;
                var fx = Shapes.Make(PrimitiveType.Cube, null, at, new Vector3(0.1f, 0.1f, 0.45f) * s, sparkMat,
                    Quaternion.LookRotation(v));
                // Layer 2 is the built-in Ignore Raycast layer, so the effect cubes stay out of
                // raycasts.
                fx.layer = 2;
                fx.AddComponent<Fader>().Init(UnityEngine.Random.Range(0.18f, 0.32f), v, 0f);
            }

            // 4 or 7 chips with a Rigidbody and an upward, forward-biased impulse.
            var chips = Mats.Glow(new Color(1f, 0.55f, 0.15f), 4f);
            int ch = charged ? 7 : 4;
            for (int k = 0; k < ch; k++)
            {
                var c = Shapes.Make(PrimitiveType.Cube, null, at + UnityEngine.Random.insideUnitSphere * 0.3f * s,
                    Vector3.one * UnityEngine.Random.Range(0.1f, 0.2f) * s, chips, UnityEngine.Random.rotation, true);
                c.layer = 2;
                var rb = c.AddComponent<Rigidbody>();
                rb.mass = 0.2f;
                rb.AddForce((UnityEngine.Random.onUnitSphere + Vector3.up * 0.9f + b.transform.forward * 0.4f) * UnityEngine.Random.Range(3f, 6.5f) * b.Size, ForceMode.Impulse);
                c.AddComponent<Fader>().Init(0.5f, Vector3.zero, UnityEngine.Random.Range(0.6f, 1.1f));
            }

            // Marcas del zarpazo o del latigazo sobre el que recibe, salvo si ya esta cayendo.
            var victA = victim != null ? Of(victim) : null;
            bool clawGlow = IsClaw(pattern) || IsPinch(pattern), tailWhip = IsTail(pattern);
            if (victim != null && a != null && (clawGlow || tailWhip)
                && (victA == null || victA.fallT < 0))
            {
                // Marks scale with the smaller of the two beasts.
                s = Mathf.Min(b.Size, victim.Size);
                // Marks are parented to the victim's spine, else hips, else its root, so they move
                // with the body.
                Transform vH = victA != null && victA.spine != null ? victA.spine.t
                    : victA != null && victA.hips != null ? victA.hips.t : victim.transform;
                Vector3 rt = b.transform.right, fw = b.transform.forward;

                // ClawCross, tail and pincer marks run sideways along -right; other claws run
                // downward with a slight forward tilt.
                bool zlash = pattern == ClawCross || tailWhip || IsPinch(pattern);
                Vector3 aim = (zlash ? -rt + Vector3.down * 0.25f : Vector3.down + fw * 0.2f).normalized;
                Vector3 tang = zlash ? Vector3.up : rt;
                var m = Mats.Glow(new Color(1f, 0.33f, 0.05f), 3f);
                bool clawBoth = pattern == ClawBoth || pattern == WingSlap;
                // Tail gives one row; claws give rows -1, 0, 1 spaced 0.3 along tang, doubled left
                // and right by 0.9 for ClawBoth and WingSlap, so 6 marks.
                for (int rows = tailWhip ? 0 : -1; rows <= (tailWhip ? 0 : 1); rows++)
                    for (int pair = 0; pair < (clawBoth ? 2 : 1); pair++)
                    {
                        Vector3 p0 = at + fw * (0.25f * s) + tang * (rows * 0.3f * s)
                            + (clawBoth ? rt * ((pair == 0 ? -0.9f : 0.9f) * s) : Vector3.zero);
                        float w0 = (tailWhip ? 0.2f : 0.09f) * s;
                        var mk = Shapes.Make(PrimitiveType.Cube, null, p0, new Vector3(w0, w0, (charged ? 1.7f : 1.3f) * s),
                            m, Quaternion.LookRotation(aim, fw));
                        mk.layer = 2;
                        // World pose is kept while parenting, so the mark stays where it spawned.
                        mk.transform.SetParent(vH, true);
                        mk.AddComponent<Fader>().Init(0.9f, Vector3.zero, 0.45f);
                    }
            }
        }

        // ------------------------------------------------------------------

        Bone B(Transform x)
        {
            if (x == null) return null;
            foreach (var c in all)
                if (c.t == x) return c;
            var a = new Bone { t = x };
            all.Add(a);
            return a;
        }

        // Ancestro comun de dos huesos, sin pasar de top.
        static Transform Lca(Transform a, Transform b, Transform top)
        {
            if (a == null || b == null) return null;
            for (Transform c = a; c != null; c = c.parent)
            {
                if (b == c || b.IsChildOf(c)) return c;
                if (c == top) break;
            }
            return null;
        }

        // Cadena de huesos desde debajo de stop hasta leaf, en orden.
        static List<Transform> Chain(Transform leaf, Transform stop)
        {
            var a = new List<Transform>();
            for (Transform b = leaf; b != null && b != stop; b = b.parent)
                a.Add(b);
            a.Reverse();
            return a;
        }

        void Setup(BeastController b)
        {
            beast = b;
            style = StyleOf(b.species != null ? b.species.id : "");
            Transform root = b.rig.meshy;
            var smr = root.GetComponent<SkinnedMeshRenderer>();
            // When the first skinned bone sits outside the mesh root, the bones under the root do
            // not move the mesh, so the rig transforms are used instead.
            if (smr != null && smr.bones != null && smr.bones.Length != 0 && smr.bones[0] != null && !smr.bones[0].IsChildOf(root))
            {
                SetupCosido(b, smr);
                return;
            }

            // Includes the root itself and inactive children.
            Transform[] bones = root.GetComponentsInChildren<Transform>(true);
            // Compares the lowercased bone name to an already lowercase argument.
            Transform Exact(string name)
            {
                foreach (var x in bones)
                    if (x.name.ToLowerInvariant() == name) return x;
                return null;
            }
            // Names are tried in the given order, each against all bones by substring, so an
            // earlier name wins over a better later match.
            Transform Has(params string[] names)
            {
                foreach (string nm in names)
                    foreach (var x in bones)
                        if (x.name.ToLowerInvariant().Contains(nm)) return x;
                return null;
            }

            // The head is required; whole is wrapped before the check.
            head = Exact("head") ?? Has("head");
            whole = B(root);
            if (head == null) { ok = false; return; }

            Transform[] rearToe = {
                Has("reartoe.l", "rearfoot.l", "rearhorselink.l"),
                Has("reartoe.r", "rearfoot.r", "rearhorselink.r") };
            toe[0] = Has("fronttoe.l", "frontfoot.l", "fronthorselink.l");
            toe[1] = Has("fronttoe.r", "frontfoot.r", "fronthorselink.r");

            // The pelvis is where head and a rear leg meet, with name fallbacks; the chest is
            // where head and left front leg meet.
            Transform pelvis = Lca(head, rearToe[0] ?? rearToe[1], root) ?? Exact("hips") ?? Has("hips", "pelvis", "root");
            Transform chest = toe[0] != null ? Lca(head, toe[0], root) : null;
            if (pelvis == null) { ok = false; return; }
            // A chest above the pelvis or on another branch falls back to the pelvis.
            if (chest == null || (chest != pelvis && !chest.IsChildOf(pelvis))) chest = pelvis;

            hips = B(pelvis);
            // If the chest is in the chain, spine is the first bone below the pelvis; if the chest
            // is index 2, the neck is index 3. With the chest at the pelvis, spine stays null and
            // the neck is the first bone below the pelvis.
            List<Transform> spineChain = Chain(head, pelvis);
            int ci = spineChain.IndexOf(chest);
            if (ci >= 0) spine = B(spineChain[0]);
            int ni = Mathf.Min(ci + 1, spineChain.Count - 1);
            neck = B(spineChain[ni]);
            // Exact match only; without a jaw B returns null and jaw turns are skipped.
            jaw = B(Exact("jaw"));

            // Patas delanteras: brazo y antebrazo desde el pecho (saltando la clavicula).
            hasLegs = toe[0] != null && toe[1] != null;
            for (int n = 0; n < 2 && hasLegs; n++)
            {
                List<Transform> leg = Chain(toe[n], chest);
                if (leg.Count < 2) { hasLegs = false; break; }
                // A leading clavicle is skipped only when at least three bones remain.
                int first = leg[0].name.ToLowerInvariant().Contains("clavicle") && leg.Count >= 3 ? 1 : 0;
                upper[n] = B(leg[first]);
                lower[n] = B(leg[first + 1]);
            }
            // El indice 0 queda a la izquierda del bicho.
            if (hasLegs && Vector3.Dot(upper[0].t.position - upper[1].t.position, b.transform.right) > 0f)
            {
                var u = upper[0]; upper[0] = upper[1]; upper[1] = u;
                var l = lower[0]; lower[0] = lower[1]; lower[1] = l;
                var tt = toe[0]; toe[0] = toe[1]; toe[1] = tt;
            }

            // Las patas traseras contrarrestan el cabeceo de la cadera.
            foreach (var rt in rearToe)
            {
                if (rt == null) continue;
                List<Transform> leg = Chain(rt, pelvis);
                if (leg.Count == 0) continue;
                Bone rb = B(leg[0]);
                if (!rearUp.Contains(rb) && rb != spine && rb != hips) rearUp.Add(rb);
            }

            // Cola: el primer hueso "tail" cuyo padre no lo es, y sus hijos "tail".
            Transform tailRoot = null;
            foreach (var x in bones)
            {
                if (!x.name.ToLowerInvariant().Contains("tail")) continue;
                if (x.parent == null || !x.parent.name.ToLowerInvariant().Contains("tail"))
                {
                    tailRoot = x;
                    break;
                }
            }
            Transform next;
            // Follows the first child named "tail" at each level; tailTip ends on the last.
            // Without a tail the list stays empty.
            for (Transform cur = tailRoot; cur != null; cur = next)
            {
                tail.Add(B(cur));
                tailTip = cur;
                next = null;
                foreach (Transform c in cur)
                    if (c.name.ToLowerInvariant().Contains("tail")) { next = c; break; }
            }

            float headFront = Vector3.Dot(head.position - b.transform.position, b.transform.forward);
            float front = headFront;
            float mesh = MeshSnout(root.GetComponentsInChildren<SkinnedMeshRenderer>(true), b, headFront, out tailReach);
            // Without a readable mesh, the furthest-forward child of the head sets the snout:
            // capped at 0.8 height plus 0.2 height, so height 2 with a child 0.5 ahead gives 0.9.
            if (mesh >= 0f) snout = mesh;
            else
            {
                // Sin malla legible: el hueso mas adelantado de la cabeza.
                foreach (var x in head.GetComponentsInChildren<Transform>(true))
                    front = Mathf.Max(front, Vector3.Dot(x.position - b.transform.position, b.transform.forward));
                snout = Mathf.Min(front - headFront, b.Height * 0.8f) + b.Height * 0.2f;
            }
            ok = true;
        }

        // Malla cosida: se animan los transforms del rig (cuerpo, cabeza, cola,
        // pinzas) en lugar de un esqueleto que no la mueve.
        void SetupCosido(BeastController b, SkinnedMeshRenderer smr)
        {
            BeastRig rig = b.rig;
            cosido = true;
            // Head, body and model are required; the head doubles as neck and the body as hips,
            // and spine stays null.
            if (rig.head == null || rig.body == null || rig.model == null) { ok = false; return; }
            head = rig.head;
            hips = B(rig.body);
            neck = B(rig.head);
            whole = B(rig.model);
            foreach (Transform x in rig.tail)
                if (x != null) tail.Add(B(x));
            if (rig.tail.Count > 0)
            {
                // The tip is the last tail transform, or its child named Aguijon when present.
                Transform last = rig.tail[rig.tail.Count - 1];
                tailTip = last;
                foreach (Transform c in last)
                    if (c.name == "Aguijon") { tailTip = c; break; }
            }
            // At most two pincers; a missing tip entry leaves that tip null.
            for (int k = 0; k < 2 && k < rig.pincers.Count; k++)
            {
                pinza[k] = B(rig.pincers[k]);
                pinzaTip[k] = k < rig.pincerTips.Count ? rig.pincerTips[k] : null;
            }
            hasLegs = false;
            float headFront = Vector3.Dot(head.position - b.transform.position, b.transform.forward);
            float mesh = MeshSnout(new[] { smr }, b, headFront, out tailReach);
            // With no measurable mesh the snout falls back to 0.6 height.
            snout = mesh >= 0f ? mesh : b.Height * 0.6f;
            ok = true;
        }

        // Con malla cosida, deshace la pose del frame anterior antes de que el
        // resto de scripts lea o mueva esos transforms.
        void Update()
        {
            // Only a transform still holding exactly what LateUpdate wrote is reset; one changed
            // since then by anything else keeps its value.
            if (!cosido || !dirty) return;
            if (whole != null && whole.t != null && wholeHas && whole.t.localPosition == wholeApplied)
                whole.t.localPosition = wholeBasePos;
            foreach (var b in all)
                if (b.t != null && b.has && b.t.localRotation == b.applied)
                    b.t.localRotation = b.baseRot;
        }

        // Mide la malla horneada: cuanto asoma por delante de la cabeza (retorno)
        // y cuanto llega por detras del cuerpo (back). Cacheado por malla en
        // proporcion a la altura; -1 si no se puede medir.
        static float MeshSnout(SkinnedMeshRenderer[] smrs, BeastController b, float headFront, out float back)
        {
            back = 0f;
            if (smrs == null || smrs.Length == 0 || smrs[0].sharedMesh == null || b.Height <= 0.01f) return -1f;
            Mesh key = smrs[0].sharedMesh;
            if (snoutByMesh.TryGetValue(key, out Vector2 cached))
            {
                back = cached.y * b.Height;
                return cached.x * b.Height;
            }
            float front = float.NegativeInfinity, rear = 0f;
            Vector3 origin = b.transform.position, fwd = b.transform.forward;
            try
            {
                foreach (var smr in smrs)
                {
                    // Unreadable or null renderers are skipped; when none is usable, front stays
                    // infinite and -1 is returned without caching.
                    if (smr == null || smr.sharedMesh == null || !smr.sharedMesh.isReadable) continue;
                    if (bakeTmp == null) bakeTmp = new Mesh { hideFlags = HideFlags.HideAndDontSave };
                    smr.BakeMesh(bakeTmp, true);
                    bakeTmp.GetVertices(bakeVerts);
                    Matrix4x4 toWorld = smr.transform.localToWorldMatrix;
                    for (int v = 0; v < bakeVerts.Count; v++)
                    {
                        float d = Vector3.Dot(toWorld.MultiplyPoint3x4(bakeVerts[v]) - origin, fwd);
                        if (d > front) front = d;
                        if (-d > rear) rear = -d;
                    }
                }
            }
            catch (Exception)
            {
                return -1f;
            }
            bakeVerts.Clear();
            if (float.IsInfinity(front)) return -1f;
            // The front ratio is clamped to 0..1.6 and the rear to 0..4 of height.
            var r = new Vector2(Mathf.Clamp((front - headFront) / b.Height, 0f, 1.6f), Mathf.Clamp(rear / b.Height, 0f, 4f));
            snoutByMesh[key] = r;
            back = r.y * b.Height;
            return r.x * b.Height;
        }

        /// <summary>
        /// Quadratic ease with input clamped to 0..1; 0.5 gives 0.75.
        /// </summary>
        static float EaseOut(float x)
        {
            x = Mathf.Clamp01(x);
            return 1f - (1f - x) * (1f - x);
        }

        /// <summary>
        /// 0.5 gives 0.25.
        /// </summary>
        static float EaseIn(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x;
        }

        /// <summary>
        /// Smoothstep; 0.25 gives 0.156 and 0.5 gives 0.5.
        /// </summary>
        static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        /// <summary>
        /// baseRot is the local rotation taken at the start of the frame, applied the one written
        /// after the turns, has whether applied is valid.
        /// </summary>
        class Bone
        {
            public Transform t;
            public Quaternion baseRot, applied;
            public bool has;
        }

        /// <summary>
        /// Values index Combo rows, so their order must match it.
        /// </summary>
        enum Style
        {
            Claw = 0,
            Bite = 1,
            Horn = 2,
            Tail = 3,
            Peck = 4,
            Sting = 5,
        }

        /// <summary>
        /// Pre-multiplies a world-space rotation, so the axis is in world space and calls on the
        /// same bone stack in order; under 0.01 degrees nothing changes.
        /// </summary>
        static void Turn(Bone b, float deg, Vector3 axis)
        {
            if (b == null || b.t == null || Mathf.Abs(deg) < 0.01f) return;
            b.t.rotation = Quaternion.AngleAxis(deg, axis) * b.t.rotation;
        }

        // Deshace lo que aplicamos el frame anterior (si nadie lo piso) y toma la
        // pose actual como base.
        void BeginAll(bool clear)
        {
            if (whole != null && whole.t != null)
            {
                if (wholeHas && whole.t.localPosition == wholeApplied)
                    whole.t.localPosition = wholeBasePos;
                wholeBasePos = whole.t.localPosition;
                if (clear) wholeHas = false;
            }
            foreach (var b in all)
            {
                if (b.t == null) continue;
                if (b.has && b.t.localRotation == b.applied)
                    b.t.localRotation = b.baseRot;
                b.baseRot = b.t.localRotation;
                if (clear) b.has = false;
            }
        }

        /// <summary>
        /// Running after Update, it rebuilds the pose on top of what was set this frame, then adds
        /// this frame's angles.
        /// </summary>
        void LateUpdate()
        {
            if (!ok || beast == null || beast.rig == null || beast.rig.meshy == null)
            {
                if (beast == null) Destroy(this);
                return;
            }
            float dt = Time.deltaTime;
            // Charge refreshes crouchSeen; after 0.1 s without it the crouch sinks at 6 per
            // second.
            if (Time.time - crouchSeen >= 0.1f)
                crouch = Mathf.MoveTowards(crouch, 0f, dt * 6f);
            // Fully idle: one last BeginAll(true) undoes the previous frame and forgets it, then
            // later idle frames return at once.
            if (kind < 0 && reactT < 0 && fallT < 0 && roarT < 0 && crouch <= 0)
            {
                if (dirty) { dirty = false; BeginAll(true); }
                return;
            }
            dirty = true;
            BeginAll(false);

            // This frame's dt is spent on the freeze, so no timer advances.
            if (freeze > 0) { freeze -= dt; dt = 0; }

            Vector3 right = beast.transform.right, fwd = beast.transform.forward;
            Vector3 up = Vector3.up;
            float H = beast.Height;
            // Angle accumulators in degrees; crouch, blow, roar, reaction and fall all add to the
            // same ones.
            float pitch = 0, yaw = 0, roll = 0, jawO = 0, tailA = 0, tailX = 0, nod = 0, headYaw = 0, spin = 0;
            float[] armF = new float[2], armY = new float[2], armOut = new float[2],
                    foreF = new float[2], pinLift = new float[2], pinClose = new float[2];
            float tailV = 0;
            // Which trail emitters are live this frame: 0 and 1 limbs or pincers, 2 head or tail.
            bool[] zone = new bool[3];
            Vector3 recoil = Vector3.zero;
            float fallRoll = 0;

            // Carga: hunde el cuerpo, recoge patas y cola; es el aviso del golpe cargado.
            if (crouch > 0)
            {
                float c = Smooth(crouch);
                pitch += 9 * c;
                jawO += 6 * c;
                tailA += 18 * c;
                armF[0] += 12 * c; armF[1] += 12 * c;
                if (style == Style.Horn) nod += 16 * c; // cuernos bajos: va a cornear
                if (style == Style.Sting) { tailV -= 30 * c; pinLift[0] += 20 * c; pinLift[1] += 20 * c; pinClose[0] += 14 * c; pinClose[1] += 14 * c; } // cola arriba: va a picar
                recoil += Vector3.down * (0.08f * H * c);
            }
            if (kind >= 0)
            {
                t += dt;
                // a rises during wind, s during strike, r during recovery. At t 0.08 of a normal
                // blow a is 0.75; at t 0.21 a is 1 and s is 0.25.
                float a = t < wind ? EaseOut(t / wind) : 1f;
                float s = t < wind ? 0f : EaseIn((t - wind) / strike);
                float r = t < wind + strike ? 0f : Smooth((t - wind - strike) / recover);

                // Pose por fase: anticipo (pre) -> golpe (hit) -> vuelta a cero.
                float Ph(float pre, float hit) => Mathf.Lerp(Mathf.Lerp(pre * a, hit, s), 0f, r);
                bool hitting = t >= wind && t < wind + strike;
                // Seconds since the strike ended, driving the damped shakes after bites and
                // stings.
                float am = t < wind + strike ? 0f : t - wind - strike;
                switch (kind)
                {
                    case ClawDown: case ClawBoth:
                        bool both = kind == ClawBoth;
                        float dip = both ? Ph(-46, -9) : Ph(-28, -4);  // el cuerpo se hunde y se recupera
                        float slam = both ? Ph(-118, -22) : Ph(-108, -22);
                        float press = Ph(58, 4);
                        pitch += dip; jawO += Ph(10, 28); tailA += -dip * 0.6f;
                        if (!both) yaw += Ph(-8, 6);
                        for (int limb = 0; limb < 2; limb++)
                        {
                            // ClawDown slams only limb 0 and moves the other by 18%; ClawBoth
                            // slams both.
                            bool down = both || limb == 0;
                            armF[limb] += down ? slam : slam * 0.18f;
                            foreF[limb] += down ? press : press * 0.3f;
                            zone[limb] = hitting && down;
                        }
                        break;
                    case ClawCross:
                        pitch += Ph(-17, -8); tailA += 10 * a * (1 - r);
                        yaw += Ph(24, -20);
                        armF[1] += Ph(-78, -62);
                        armY[1] += Ph(58, -50);
                        foreF[1] += Ph(40, 2);
                        armF[0] += Mathf.Lerp(-10 * a, 0, r);
                        jawO += Ph(8, 22); headYaw += Ph(-10, 8);
                        zone[1] = hitting; break;
                    case Bite: case BiteBig:
                        bool big = kind == BiteBig;
                        // After the strike the head shakes as a decaying sine, slower to fade for
                        // BiteBig.
                        float slap = t < wind + strike ? 0f : Mathf.Exp(-am * (big ? 4f : 6f)) * Mathf.Sin(am * 34f);
                        nod += Mathf.Lerp(Mathf.Lerp((big ? -20f : -24f) * a, big ? 22f : 16f, s), 0f, r);
                        pitch += big ? Ph(-32, 6) : Ph(-11, 5);
                        float open = big ? 46f : 40f;
                        // The jaw opens during wind and snaps shut once s passes 0.625, where
                        // EaseIn(s*1.6) reaches 1 and leaves 3 degrees.
                        jawO += t < wind ? open * a : Mathf.Lerp(open, 3f, EaseIn(s * 1.6f)) * (1 - r) + 10 * Mathf.Abs(slap);
                        float jj = big ? 1.5f : 1f;
                        headYaw += 17 * jj * slap; roll += 5 * jj * slap; yaw += 6 * jj * slap;
                        tailA += 14 * a * (1 - r);
                        zone[2] = hitting;
                        break;
                    case BiteSide:
                        headYaw += Ph(32, -34); yaw += Ph(10, -12); pitch += Ph(-6, 2); roll += Ph(5, -5);
                        jawO += t < wind ? 36f * a : Mathf.Lerp(36f, 3f, EaseIn(s * 1.6f)) * (1 - r);
                        zone[2] = hitting; break;
                    case Horn: case HornBig:
                        bool heavy = kind == HornBig;
                        nod += heavy ? Ph(36, -38) : Ph(30, -30);
                        pitch += heavy ? Ph(10, -32) : Ph(7, -13);
                        // The body drops during wind and rises back as the strike begins.
                        recoil += Vector3.down * ((heavy ? 0.07f : 0.05f) * H * a * (1 - s) * (1 - r));
                        tailA += (heavy ? 24f : 14f) * a * (1 - r);
                        zone[2] = hitting; break;
                    case HeadSide:
                        headYaw += Ph(36, -40); yaw += Ph(15, -17); nod += Ph(12, 6); roll += Ph(6, -6);
                        zone[2] = hitting; break;
                    case TailR: case TailBig: case TailL:
                        // giro completo del cuerpo (doble en el grande) con la cola barriendo
                        float twS = kind == TailL ? -1f : 1f;
                        bool bigT = kind == TailBig;
                        // The spin runs on its own clock: 0.16+0.1+0.14 = 0.4 s for a normal turn;
                        // charged TailBig takes 0.22+0.14+0.3 = 0.66 s for two. Afterwards ph
                        // stays at 1, a whole number of turns, so the model faces as it started.
                        float totT = wind + strike + (bigT ? 0.30f : 0.14f);
                        float ph = Smooth(t / totT);
                        spin = twS * (bigT ? 720f : 360f) * ph;
                        tailA += 12 * Mathf.Sin(ph * Mathf.PI);
                        tailX += -twS * 26 * Mathf.Sin(ph * Mathf.PI);
                        pitch += -5 * Mathf.Sin(ph * Mathf.PI);
                        if (bigT) recoil += Vector3.up * (0.12f * H * Mathf.Sin(ph * Mathf.PI));
                        // The tail trail stays on for the whole spin, not just the strike window.
                        zone[2] = t < totT; break;
                    case Peck: case PeckBig:
                        bool bPeck = kind == PeckBig;
                        nod += bPeck ? Ph(-34, 42) : Ph(-28, 36);
                        pitch += bPeck ? Ph(-18, 14) : Ph(-9, 9);
                        float wg = bPeck ? Ph(80, 20) : Ph(25, 5);
                        armOut[0] += wg; armOut[1] += wg;
                        // PeckBig hops up to 0.3 height over wind and strike.
                        if (bPeck) recoil += Vector3.up * (0.3f * H * Mathf.Sin(Mathf.Clamp01(t / (wind + strike)) * Mathf.PI));
                        zone[2] = hitting; break;
                    case WingSlap:
                        pitch += Ph(-22, -4);
                        float shOut = Ph(75, -10), shF = Ph(-30, -55);
                        for (int k = 0; k < 2; k++)
                        {
                            armOut[k] += shOut; armF[k] += shF; zone[k] = hitting;
                        }
                        nod += Ph(-10, 8);
                        break;
                    case PinchL: case PinchR:
                        // lado 0 is PinchL; the other pincer rises a little while the active one
                        // lifts, then snaps closed.
                        int lado = kind == PinchL ? 0 : 1, otro = 1 - lado;
                        float sgnP = lado == 0 ? 1f : -1f;
                        pinLift[lado] += Ph(26, -8);
                        pinClose[lado] += Ph(38, -30);
                        pinLift[otro] += 10 * a * (1 - r);
                        pinClose[otro] += 6 * a * (1 - r);
                        yaw += Ph(-10 * sgnP, 10 * sgnP);
                        pitch += Ph(-6, 4);
                        tailV += 8 * a * (1 - r);
                        zone[lado] = hitting;
                        break;
                    case Sting: case StingBig:
                        bool bigS = kind == StingBig;
                        float sting = t < wind + strike ? 0f : Mathf.Exp(-am * 7f) * Mathf.Sin(am * 40f);
                        float[] pres = bigS ? StingPreBig : StingPre, hits = bigS ? StingHitBig : StingHit;
                        // Writes per-segment angles into tailSeg; after the strike the last used
                        // segment quivers by up to 10 degrees, decaying quickly.
                        for (int k = 0; k < tail.Count && k < pres.Length; k++)
                            tailSeg[k] += Ph(pres[k], hits[k]);
                        if (tail.Count > 0)
                            tailSeg[Mathf.Min(tail.Count, pres.Length) - 1] += 10f * sting;
                        pitch += bigS ? Ph(-15, 16) : Ph(-8, 12);
                        for (int k = 0; k < 2; k++)
                        {
                            pinLift[k] += bigS ? Ph(22, 8) : Ph(14, 6);
                            pinClose[k] += bigS ? Ph(36, 60) : Ph(30, 55);
                        }
                        nod += Ph(-6, 6);
                        zone[2] = hitting;
                        break;
                }

                // Every kind, tail sweeps included, ends at wind+strike+recover.
                if (t >= wind + strike + recover)
                {
                    // Tras el tercer golpe del combo, si sigue en pie, ruge.
                    if (lastStep == 2 && fallT < 0) roarT = 0;
                    kind = -1;
                }
            }

            if (roarT >= 0f)
            {
                roarT += dt;
                // The roar stops after 0.7 s or as soon as the beast moves faster than 3.
                if (Mathf.Abs(beast.Speed) > 3f || roarT > 0.7f)
                    roarT = -1;
                else
                {
                    float arc = Mathf.Sin(Mathf.Clamp01(roarT / 0.7f) * Mathf.PI);
                    nod += -27 * arc; jawO += 34 * arc; pitch += -7 * arc; tailA += 22 * arc; headYaw += 5 * Mathf.Sin(roarT * 30f) * arc;
                    if (style == Style.Sting) // pinzas arriba temblando y cola alzada
                    {
                        for (int k = 0; k < 2; k++)
                        {
                            pinLift[k] += 30 * arc;
                            pinClose[k] += 26 * arc + 6 * Mathf.Sin(roarT * 30f + k * 3f) * arc;
                        }
                        tailV += -14 * arc;
                    }
                }
            }

            if (reactT >= 0f)
            {
                reactT += dt;
                // w swings 20 rad/s and decays by e^(-7t); fade only decays.
                float w = Mathf.Exp(-reactT * 7f) * Mathf.Cos(reactT * 20f); // sacude, se asienta
                float fade = Mathf.Exp(-reactT * 6f);
                pitch += -10 * reactK * w;
                roll += 15 * reactK * w * reactSide;
                yaw += 17 * reactK * w * reactSide;
                headYaw += 22 * reactK * w * reactSide;
                nod += -17 * reactK * w;
                jawO += 16 * reactK * Mathf.Exp(-reactT * 9f);
                // A positive side moves limb 0, a negative one limb 1.
                int oj = reactSide > 0 ? 0 : 1;
                armF[oj] += -34 * reactK * fade * (1 - Mathf.Exp(-reactT * 30f));
                foreF[oj] += 40 * reactK * fade * (1 - Mathf.Exp(-reactT * 30f));
                // retrocede
                recoil += reactDir * (0.5f * reactK * beast.Size * fade * (1 - Mathf.Exp(-reactT * 40f)));
                if (reactT > 0.75f) reactT = -1;
            }

            if (fallT >= 0f)
            {
                fallT += dt;
                // vuelca de costado, queda tumbado un instante y se levanta
                float tlt = fallT < 0.22f ? EaseIn(fallT / 0.22f) : fallT < 0.72f ? 1f : 1f - Smooth((fallT - 0.72f) / (FallTime - 0.72f));
                // Between 0.22 and 0.5 s a small bump of up to 0.06 height shows the body landing.
                float plant = fallT > 0.22f && fallT < 0.5f ? Mathf.Sin((fallT - 0.22f) / (0.5f - 0.22f) * Mathf.PI) * 0.06f : 0f;
                // Up to 84 degrees of roll toward the side the hit came from; it moves along the
                // last React direction.
                fallRoll = 84f * tlt * fallSide;
                // va para donde le pegaron
                recoil += reactDir * (1.1f * beast.Size * Mathf.Clamp01(fallT / 0.3f) * tlt);
                // al volcar el costado queda a la altura de su radio
                recoil += Vector3.up * (beast.Radius * 0.85f * Mathf.Abs(Mathf.Sin(fallRoll * Mathf.Deg2Rad)) + plant * H);
                // patas al aire pataleando mientras cae
                float kick = Mathf.Sin(fallT * 26f) * 9f * tlt;
                armF[0] += -20 * tlt + kick; armF[1] += -12 * tlt - kick;
                foreF[0] += 30 * tlt; foreF[1] += 22 * tlt;
                nod += -10 * tlt; jawO += 14 * tlt; tailA += 12 * tlt;
                if (fallT >= FallTime) fallT = -1;
            }

            // El modelo entero gira y se desplaza alrededor del centro del bicho.
            if (whole != null && whole.t != null)
            {
                if (Mathf.Abs(spin) > 0.01f)
                    whole.t.RotateAround(beast.transform.position, up, spin);
                if (Mathf.Abs(fallRoll) > 0.01f)
                    whole.t.RotateAround(beast.transform.position, fwd, fallRoll);
                if (recoil.sqrMagnitude > 0) whole.t.position += recoil;
                // Recorded local position, compared on the next frame to decide whether to
                // restore.
                wholeApplied = whole.t.localPosition;
                wholeHas = true;
            }

            // Gira los ejes de base con el cuerpo, para que los giros por hueso
            // sigan al modelo en pleno giro.
            if (Mathf.Abs(spin) > 0.01f)
            {
                Quaternion rc = Quaternion.AngleAxis(spin, up);
                right = rc * right; fwd = rc * fwd;
            }

            // Con columna, la cadera lleva parte del cabeceo y el resto la columna;
            // las patas traseras lo contrarrestan para seguir plantadas.
            float modelPitch = spine != null ? pitch * 0.58f : pitch;

            Turn(hips, roll, fwd);

            Turn(hips, modelPitch, right);
            // Rear legs get the opposite hip pitch so their feet stay roughly in place.
            foreach (Bone b in rearUp) Turn(b, -modelPitch, right);
            if (spine != null)
            {
                Turn(spine, pitch * 0.42f, right);
                Turn(spine, yaw, up);
            }
            else Turn(hips, yaw, up);
            // El cuello compensa parte del cabeceo del cuerpo.
            Turn(neck, -pitch * 0.55f + nod, right);
            Turn(neck, -yaw * 0.7f + headYaw, up);
            Turn(jaw, jawO, right);

            if (tail.Count > 0)
            {
                // tailA bends only the first segment; tailX is split evenly over all of them.
                Turn(tail[0], tailA, right);
                if (Mathf.Abs(tailX) > 0.01f)
                    foreach (Bone b in tail) Turn(b, tailX / tail.Count, up);
                if (Mathf.Abs(tailV) > 0.01f)
                {
                    float sum = 0;
                    // tailV weighs segments toward the base: with 4 segments the shares are 40,
                    // 30, 20 and 10 percent.
                    for (int k = 0; k < tail.Count; k++) sum += tail.Count - k;
                    for (int k = 0; k < tail.Count; k++) Turn(tail[k], tailV * (tail.Count - k) / sum, right);
                }

                // Angulos propios por segmento (aguijon), se consumen cada frame.
                for (int k = 0; k < tail.Count && k < tailSeg.Length; k++)
                {
                    Turn(tail[k], tailSeg[k], right);
                    tailSeg[k] = 0;
                }
            }

            // Las pinzas se alzan sobre right y se cierran en espejo sobre el up del mundo.
            for (int k = 0; k < 2; k++)
                if (pinza[k] != null)
                {
                    Turn(pinza[k], -pinLift[k], right);
                    Turn(pinza[k], (k == 0 ? -1f : 1f) * pinClose[k], up);
                }

            if (hasLegs)
            {
                for (int limb = 0; limb < 2; limb++)
                {
                    Turn(upper[limb], armF[limb], right);
                    Turn(upper[limb], armY[limb], up);
                    Turn(upper[limb], (limb == 0 ? -1f : 1f) * armOut[limb], fwd);
                    Turn(lower[limb], foreF[limb], right);
                }
            }

            // Records the final rotation of every bone, moved or not, for the next restore.
            foreach (Bone b in all)
            {
                if (b.t == null) continue;
                b.applied = b.t.localRotation;
                b.has = true;
            }

            // Estela del golpe: desde la punta de la pata/pinza (0, 1) o de la
            // cabeza, cola o aguijon (2) mientras esa zona esta golpeando.
            for (int ei = 0; ei < 3; ei++)
            {
                bool tailStep = ei == 2 && IsTail(kind);
                bool stingStep = ei == 2 && IsSting(kind);
                Transform tipT = ei < 2
                    ? IsPinch(kind) ? pinzaTip[ei] : hasLegs ? toe[ei] : null
                    : tailStep || stingStep ? tailTip : head;
                // Bites leave no head trail; only the live zone draws.
                bool on = zone[ei] && !(ei == 2 && IsBite(kind));
                // Without a tip that emitter's history is dropped.
                if (tipT == null) { trailHas[ei] = false; continue; }
                // la cabeza marca desde el frente de la malla, no desde el hueso
                Vector3 tip = ei == 2 && !tailStep && !stingStep
                    ? tipT.position + fwd * snout
                    : tipT.position;
                // A segment needs two consecutive live frames and more than 0.02 of movement.
                if (on && trailHas[ei])
                {
                    Vector3 d0 = tip - trailPrev[ei];
                    if (d0.sqrMagnitude > 0.0004f)
                    {
                        if (trailMat == null)
                            trailMat = Mats.Glow(Color.Lerp(beast.rig.glow, Color.white, 0.55f), 5f);
                        float s = beast.Size;
                        if (tailStep)
                        {
                            // El coletazo sigue un arco alrededor del cuerpo: se
                            // interpola en angulo y radio, un tramo cada ~12 grados.
                            Vector3 origin = beast.transform.position;
                            Vector3 from = trailPrev[ei] - origin, to = tip - origin;
                            float yawFrom = Mathf.Atan2(from.x, from.z) * Mathf.Rad2Deg;
                            float yawTo = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
                            float swipe = Mathf.DeltaAngle(yawFrom, yawTo);
                            float rFrom = new Vector2(from.x, from.z).magnitude;
                            float rTo = new Vector2(to.x, to.z).magnitude;
                            // Steps of about 12 degrees, 1 to 14; a 50 degree swipe gives 5 steps
                            // of 10 degrees, interpolating radius and height.
                            int steps = Mathf.Clamp(Mathf.CeilToInt(Mathf.Abs(swipe) / 12f), 1, 14);
                            Vector3 prevPt = trailPrev[ei];
                            for (int k2 = 1; k2 <= steps; k2++)
                            {
                                float f = (float)k2 / steps;
                                float ang = (yawFrom + swipe * f) * Mathf.Deg2Rad;
                                float rad = Mathf.Lerp(rFrom, rTo, f);
                                Vector3 pt = origin + new Vector3(
                                    Mathf.Sin(ang) * rad, Mathf.Lerp(from.y, to.y, f), Mathf.Cos(ang) * rad);
                                Vector3 segD = pt - prevPt;
                                if (segD.sqrMagnitude > 1e-4f)
                                {
                                    var mt = Shapes.Make(PrimitiveType.Cube, null, (pt + prevPt) * 0.5f,
                                        new Vector3(0.1f * s, 0.22f * s, segD.magnitude * 1.05f), trailMat,
                                        Quaternion.LookRotation(segD.normalized, up));
                                    mt.layer = 2;
                                    mt.AddComponent<Fader>().Init(0.3f, Vector3.zero, 0f);
                                }
                                prevPt = pt;
                            }
                        }
                        else
                        {
                            // Las zarpas dejan tres surcos paralelos; el aspa y las
                            // pinzas los abren en vertical. Cabeza y pinzas, uno solo.
                            Vector3 across = kind == ClawCross || IsPinch(kind)
                                ? up : right;
                            int half = ei >= 2 || IsPinch(kind) ? 0 : 1;
                            float width = (ei < 2 ? 0.11f : 0.09f) * s;
                            for (int k5 = -half; k5 <= half; k5++)
                            {
                                var mk = Shapes.Make(PrimitiveType.Cube, null,
                                    (tip + trailPrev[ei]) * 0.5f + across * (k5 * 0.26f * s), new Vector3(width, width, d0.magnitude + (ei < 2 ? 0.5f : 0.2f) * s),
                                    trailMat, Quaternion.LookRotation(d0.normalized, across));
                                mk.layer = 2;
                                mk.AddComponent<Fader>().Init(ei < 2 ? 0.32f : 0.2f, Vector3.zero, 0f);
                            }
                        }
                    }
                }
                // Saves this frame's tip and live state for the next segment.
                trailPrev[ei] = tip;
                trailHas[ei] = on;
            }
        }
    }
}
