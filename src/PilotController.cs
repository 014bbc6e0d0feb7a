/*
 * A player-controlled humanoid pilot. Create builds the GameObject and its CharacterController,
 * then BuildVisual generates the body, arm and leg meshes through KitMesh, using colors picked
 * from the player profile. Each frame, Update reads input through GameManager.Instance, eases
 * speed, turns toward the move direction, applies gravity and jumping through the controller,
 * swings the limb pivots with a sine wave, and regenerates health after a delay. Update rotates
 * the four limb pivots that BuildVisual assigns, so the visual must be built before the first
 * Update. TakeDamage and Revive share hp with the regeneration in Update.
 */
using UnityEngine;

namespace MecaBestias
{
    [RequireComponent(typeof(CharacterController))]
    public class PilotController : MonoBehaviour, IDamageable
    {
        /// <summary>
        /// Assigned both by Create and by Awake; Teleport fetches it again if it is still null.
        /// </summary>
        private CharacterController cc;
        /// <summary>
        /// Vertical velocity in units per second: set to -2 when grounded and falling, set to
        /// jumpSpeed on a jump, and lowered by 22 every second in Update.
        /// </summary>
        private float vVel;
        /// <summary>
        /// Horizontal speed actually applied; Update moves it toward the input-derived target at 30
        /// units per second per second.
        /// </summary>
        private float speedNow;
        /// <summary>
        /// Swing angle in radians; it grows by speedNow * 2.2 per second, so the limbs cycle faster
        /// as the pilot moves faster.
        /// </summary>
        private float phase;
        /// <summary>
        /// Shoulder and hip pivots created in BuildVisual; Update rotates them only around their
        /// local X axis.
        /// </summary>
        private Transform armL, armR, legL, legR;
        /// <summary>
        /// Root of all generated meshes; ApplyOutfit destroys it and builds a new one.
        /// </summary>
        private Transform visual;
        /// <summary>
        /// Shared by every instance: when true, BuildVisual uses the low-detail draw paths and
        /// skips MeshyPeople.Attach.
        /// </summary>
        public static bool PhotoBase;
        /// <summary>
        /// Rotation of 90 degrees around X, handed to every Ring that the R helper builds.
        /// </summary>
        private static readonly Quaternion Flat = Quaternion.Euler(90, 0, 0);

        public Team Team => Team.Player;
        /// <summary>
        /// Alive means hp is above zero; TakeDamage clamps hp to 0 on death.
        /// </summary>
        public bool IsAlive => hp > 0;
        public float AimHeight => 1.1f;

        /// <summary>
        /// The capsule has height 1.8 and center y 0.9, so its bottom sits at the transform origin
        /// (0.9 - 0.9 = 0); the pivots in BuildVisual are placed relative to that floor.
        /// </summary>
        public static PilotController Create(Vector3 pos, Quaternion rot)
        {
            var go = new GameObject("Piloto");
            go.transform.SetPositionAndRotation(pos, rot);
            var c = go.AddComponent<CharacterController>();
            c.height = 1.8f; c.radius = 0.35f; c.center = new Vector3(0, 0.9f, 0); c.stepOffset = 0.4f; c.slopeLimit = 50f;
            var p = go.AddComponent<PilotController>();
            p.cc = c;
            p.BuildVisual();
            return p;
        }

        void Awake() { cc = GetComponent<CharacterController>(); }

        // llamado tras aplicar outfit
        public void ApplyOutfit()
        {
            if (visual != null) { visual.gameObject.SetActive(false); Destroy(visual.gameObject); }
            BuildVisual();
        }

        void BuildVisual()
        {
            // Profile indices are clamped to the color tables, so an out-of-range saved value uses
            // the nearest end (suit 7 with 5 suit colors gives index 4). With no GameManager or
            // profile, index 0 is used.
            visual = Shapes.Pivot("Visual", transform, Vector3.zero);
            var prof = GameManager.Instance != null ? GameManager.Instance.Profile : null;
            int suitI = prof != null ? Mathf.Clamp(prof.pilotSuit, 0, Outfits.SuitColors.Length - 1) : 0;
            int helmI = prof != null ? Mathf.Clamp(prof.pilotHelmet, 0, Outfits.VisorColors.Length - 1) : 0;
            Material suit = Mats.Solid(Outfits.SuitColors[suitI], 0.2f, 0.4f);
            Material panel = Mats.Solid(new Color(0.78f, 0.78f, 0.76f), 0.2f, 0.4f);
            Material accent = Mats.Solid(Outfits.AccentColors[helmI], 0.3f, 0.5f);
            Material dark = Mats.Solid(new Color(0.15f, 0.15f, 0.17f), 0.3f, 0.4f);
            Material skin = Mats.Solid(new Color(0.85f, 0.66f, 0.5f), 0.15f, 0.3f);
            Material hair = Mats.Solid(new Color(0.36f, 0.22f, 0.12f), 0.15f, 0.3f);
            Material visor = Mats.Glow(Outfits.VisorColors[helmI], 1.6f);
            // Maps each MP part to a material: Bone gets the skin color and Metal the hair color.
            // Any other value, including MP.Glow, falls to the glowing visor material.
            System.Func<MP, Material> R = m => m switch
            {
                MP.Bone => skin, MP.Metal => hair, MP.Dark => dark, MP.Accent => accent, MP.Sec => panel, MP.Prim => suit, _ => visor
            };
            // The "_hd" suffix gives the two detail levels different mesh names, and the same flag
            // picks which draw path each callback runs.
            bool hd = !PhotoBase;
            string f = hd ? "_hd" : "";
            KitMesh.Attach(visual, "piloto_cuerpo" + f, R, hd ? (System.Action<Kit>)DrawBodyDetailed : DrawBody);
            // Hips sit at y 0.86 and shoulders at 1.43. Limbs are drawn downward from their pivot,
            // so the hd foot bottom at -0.875 lands near 0.86 - 0.875 = -0.015, close to the
            // capsule floor.
            legL = Shapes.Pivot("PiernaIzq", visual, new Vector3(-0.11f, 0.86f, 0));
            legR = Shapes.Pivot("PiernaDer", visual, new Vector3(0.11f, 0.86f, 0));
            armL = Shapes.Pivot("BrazoIzq", visual, new Vector3(-0.26f, 1.43f, 0));
            armR = Shapes.Pivot("BrazoDer", visual, new Vector3(0.26f, 1.43f, 0));
            // The side value s (-1 left, +1 right) mirrors the x offsets of the side-specific
            // plates and joints.
            KitMesh.Attach(legL, "piloto_piernaI" + f, R, k => DrawLeg(k, -1, hd));
            KitMesh.Attach(legR, "piloto_piernaD" + f, R, k => DrawLeg(k, 1, hd));
            KitMesh.Attach(armL, "piloto_brazoI" + f, R, k => DrawArm(k, -1, hd));
            KitMesh.Attach(armR, "piloto_brazoD" + f, R, k => DrawArm(k, 1, hd));
            // Gets the default suit color and the chosen suit color; it runs only at high detail.
            if (!PhotoBase) MeshyPeople.Attach(visual, "piloto", 1.78f, Outfits.SuitColors[0], Outfits.SuitColors[suitI]);
        }

        /// <summary>
        /// Ring centered at (0, y, z) with sizes w and d and the pow argument, all sharing the Flat
        /// rotation; a Loft chains such rings at increasing or decreasing heights.
        /// </summary>
        static Ring R(float y, float w, float d, float z = 0, float pow = 2.4f)
            => new Ring(new Vector3(0, y, z), w, d, pow, Flat);

        /// <summary>
        /// One-argument wrappers fit the Action&lt;Kit&gt; shape that KitMesh.Attach takes, so
        /// BuildVisual can pass them as method groups.
        /// </summary>
        public static void DrawBody(Kit k) => DrawBody(k, false);
        public static void DrawBodyDetailed(Kit k) => DrawBody(k, true);
        static void DrawBody(Kit k, bool hd)
        {
            // High detail replaces the whole low-detail body rather than adding to it.
            if (hd) { DrawBodyHD(k); return; }
            // torso blindado
            k.Loft(MP.Prim, 12, R(0.8f, 0.16f, 0.11f),
                R(0.95f, 0.17f, 0.115f), R(1.15f, 0.18f, 0.12f), R(1.36f, 0.22f, 0.13f), R(1.47f, 0.13f, 0.1f));
            // s takes only -1 and +1, so each part in the loop is placed once per side, mirrored
            // across x.
            for (int s = -1; s <= 1; s += 2)
            {
                k.Plate(MP.Sec, new Vector3(s * 0.15f, 1.17f, 0.06f), new Vector3(s, 0, 0.7f), Vector3.up, 0.05f, 0.17f, 0.012f);
                k.Plate(MP.Sec, new Vector3(s * 0.20f, 1.36f, 0), new Vector3(s, 0.4f, 0), Vector3.forward, 0.08f, 0.1f, 0.015f, 0, 0.2f);
                k.Cyl(MP.Dark, new Vector3(s * 0.10f, 1.46f, 0.08f), new Vector3(s * 0.11f, 0.96f, 0.125f), 0.016f, 0.016f, 5);
                k.Cyl(MP.Dark, new Vector3(s * 0.10f, 1.46f, 0.08f), new Vector3(s * 0.10f, 1.3f, -0.14f), 0.016f, 0.016f, 5);
                k.Plate(MP.Accent, new Vector3(s * 0.11f, 1.3f, 0.135f), Vector3.forward, Vector3.up, 0.025f, 0.03f, 0.012f);
                k.Plate(MP.Accent, new Vector3(s * 0.14f, 0.9f, 0.08f), new Vector3(s * 0.5f, 0, 1f), Vector3.up, 0.045f, 0.045f, 0.03f);
            }
            k.Cyl(MP.Accent, new Vector3(0, 0.95f, 0.125f), new Vector3(0, 1.45f, 0.11f), 0.007f, 0.007f, 4);
            k.Cyl(MP.Dark, new Vector3(-0.19f, 1.2f, 0.115f), new Vector3(0.19f, 1.2f, 0.115f), 0.014f, 0.014f, 5);
            // núcleo del pecho
            k.Loft(MP.Dark, 12, R(0.86f, 0.175f, 0.125f), R(0.93f, 0.175f, 0.125f));
            k.Plate(MP.Accent, new Vector3(0, 0.9f, 0.13f), Vector3.forward, Vector3.up, 0.035f, 0.025f, 0.012f);
            // mochila
            k.Plate(MP.Sec, new Vector3(0, 1.22f, -0.13f), Vector3.back, Vector3.up, 0.13f, 0.2f, 0.07f, bevel: 0.3f);
            k.GlowBar(new Vector3(0, 1.08f, -0.205f), new Vector3(0, 1.36f, -0.205f), Vector3.back, 0.012f, 0.008f);
            // cuello y cabeza robótica
            k.Cyl(MP.Bone, new Vector3(0, 1.45f, 0), new Vector3(0, 1.53f, 0), 0.045f, 0.045f, 8);
            k.Loft(MP.Bone, 12, R(1.5f, 0.07f, 0.08f, 0.01f),
                R(1.58f, 0.1f, 0.105f, 0.01f), R(1.68f, 0.1f, 0.105f), R(1.75f, 0.07f, 0.08f),
                R(1.78f, 0.02f, 0.02f));
            for (int s = -1; s <= 1; s += 2)
                k.Plate(MP.Dark, new Vector3(s * 0.04f, 1.63f, 0.1f), Vector3.forward, Vector3.up, 0.016f, 0.012f, 0.006f);
            // casco
            k.Loft(MP.Metal, 10, R(1.62f, 0.108f, 0.112f, -0.012f),
                R(1.7f, 0.11f, 0.115f, -0.008f), R(1.78f, 0.085f, 0.09f), R(1.82f, 0.03f, 0.03f));
            // Seven claws fan out with ang from -1.26 to 1.26 rad. Each base lies on an ellipse
            // around the head; the middle claw (ang 0) sits at x 0, z 0.07, with direction (0,
            // 0.25, 0.05) normalized.
            for (int i = 0; i < 7; i++)
            {
                float ang = (i - 3) * 0.42f;
                Vector3 dir = new Vector3(Mathf.Sin(ang) * 0.9f, 0.25f, -Mathf.Cos(ang) * 0.5f + 0.55f).normalized;
                k.Claw(MP.Metal, new Vector3(Mathf.Sin(ang) * 0.06f, 1.74f, 0.03f + Mathf.Cos(ang) * 0.04f),
                    dir, Vector3.down, 0.1f, 0.03f, 0.4f);
            }
            k.Loft(MP.Sec, 14, R(1.76f, 0.115f, 0.12f), R(1.8f, 0.105f, 0.11f));
            // MP.Glow reaches the visor material through the default branch of the resolver in
            // BuildVisual.
            k.Plate(MP.Glow, new Vector3(0, 1.8f, 0.09f), new Vector3(0, 0.6f, 1f), Vector3.right, 0.1f, 0.04f, 0.01f);
            for (int s = -1; s <= 1; s += 2)
            {
                k.Cyl(MP.Sec, new Vector3(s * 0.10f, 1.64f, 0), new Vector3(s * 0.13f, 1.64f, 0), 0.05f, 0.048f, 12);
                k.Cyl(MP.Accent, new Vector3(s * 0.13f, 1.64f, 0), new Vector3(s * 0.137f, 1.64f, 0), 0.03f, 0.028f, 10);
            }
        }

        /// <summary>
        /// Short constructor used to keep the long HD call lists readable.
        /// </summary>
        static Vector3 V(float x, float y, float z) { return new Vector3(x, y, z); }

        /// <summary>
        /// Builds the same body regions as the low-detail path with more parts and segments.
        /// Everything is in the visual's local space, with y measured from the capsule floor.
        /// </summary>
        static void DrawBodyHD(Kit k)
        {
            // torso aerodinámico y con perfil
            k.Loft(MP.Prim, 14, R(0.8f, 0.16f, 0.11f), R(0.95f, 0.17f, 0.115f),
                R(1.15f, 0.18f, 0.12f), R(1.30f, 0.21f, 0.13f), R(1.38f, 0.22f, 0.125f), R(1.47f, 0.13f, 0.1f));
            k.Loft(MP.Prim, 12, R(1.43f, 0.088f, 0.078f), R(1.53f, 0.078f, 0.072f)); // cuello estrecho
            k.Cyl(MP.Accent, V(0, 0.95f, 0.125f), V(0, 1.52f, 0.075f), 0.007f, 0.007f, 4);
            for (int s = -1; s <= 1; s += 2)
            {
                k.Plate(MP.Sec, V(s * 0.168f, 1.17f, 0.02f), V(s, 0, 0.25f), Vector3.up, 0.06f, 0.19f, 0.012f, bevel: 0.3f); // hombrera lisa
                k.Plate(MP.Sec, V(s * 0.205f, 1.36f, 0), V(s, 0.5f, 0), Vector3.forward, 0.085f, 0.1f, 0.015f, 0, 0.3f);
                k.Cyl(MP.Dark, V(s * 0.10f, 1.46f, 0.08f), V(s * 0.11f, 0.96f, 0.128f), 0.019f, 0.019f, 6);
                k.Cyl(MP.Dark, V(s * 0.10f, 1.46f, 0.08f), V(s * 0.10f, 1.30f, -0.15f), 0.019f, 0.019f, 6);
                k.Plate(MP.Accent, V(s * 0.115f, 1.45f, 0.01f), V(0, 1f, 0.15f), Vector3.forward, 0.045f, 0.075f, 0.016f, bevel: 0.35f); // barra por hombro
                k.Plate(MP.Sec, V(s * 0.108f, 1.3f, 0.14f), Vector3.forward, Vector3.up, 0.026f, 0.02f, 0.01f);
                k.Plate(MP.Sec, V(s * 0.11f, 1.05f, 0.14f), Vector3.forward, Vector3.up, 0.024f, 0.018f, 0.01f);
                k.Plate(MP.Accent, V(s * 0.12f, 0.89f, 0.11f), V(s * 0.3f, 0, 1f), Vector3.up, 0.04f, 0.045f, 0.03f, bevel: 0.3f);
                k.Plate(MP.Dark, V(s * 0.178f, 0.88f, 0.01f), V(s, 0, 0.1f), Vector3.up, 0.045f, 0.05f, 0.03f, bevel: 0.3f); // guardabarro
                // tanque de aire a la espalda
                k.Cyl(MP.Sec, V(s * 0.065f, 1.06f, -0.2f), V(s * 0.065f, 1.38f, -0.2f), 0.045f, 0.042f, 10);
                k.Cyl(MP.Dark, V(s * 0.065f, 1.00f, -0.2f), V(s * 0.065f, 1.06f, -0.2f), 0.035f, 0.045f, 10);
                k.GlowBar(V(s * 0.065f, 1.12f, -0.246f), V(s * 0.065f, 1.32f, -0.246f), Vector3.back, 0.009f, 0.006f);
                k.Plate(MP.Accent, V(s * 0.105f, 1.37f, 0.128f), V(s * 0.1f, 0.15f, 1f), Vector3.up, 0.024f, 0.06f, 0.014f, bevel: 0.35f);
                k.Cyl(MP.Sec, V(s * 0.108f, 1.24f, 0.125f), V(s * 0.108f, 1.24f, 0.145f), 0.016f, 0.016f, 8);
                k.Plate(MP.Sec, V(s * 0.15f, 1f, 0.06f), V(s, 0, 0.6f), Vector3.up, 0.04f, 0.07f, 0.01f, bevel: 0.3f);
                k.Plate(MP.Dark, V(s * 0.1f, 1.33f, -0.135f), Vector3.back, Vector3.up, 0.02f, 0.11f, 0.01f);
            }
            k.Plate(MP.Dark, V(0.2f, 0.82f, 0.02f), V(1, 0, 0.1f), Vector3.up, 0.035f, 0.08f, 0.035f, bevel: 0.3f);
            k.Plate(MP.Accent, V(0.215f, 0.84f, 0.02f), V(1, 0, 0.1f), Vector3.up, 0.038f, 0.01f, 0.03f, bevel: 0.2f);
            k.Plate(MP.Accent, V(-0.12f, 1.31f, 0.127f), V(-0.2f, 0.1f, 1f), Vector3.up, 0.018f, 0.018f, 0.006f, 0, 0.3f);
            k.Cyl(MP.Dark, V(-0.2f, 1.2f, 0.118f), V(0.2f, 1.2f, 0.118f), 0.016f, 0.016f, 6);
            k.Plate(MP.Accent, V(0, 1.2f, 0.135f), Vector3.forward, Vector3.up, 0.03f, 0.022f, 0.012f, bevel: 0.2f);
            k.Loft(MP.Dark, 12, R(0.86f, 0.178f, 0.127f), R(0.93f, 0.178f, 0.127f));
            k.Plate(MP.Accent, V(0, 0.895f, 0.133f), Vector3.forward, Vector3.up, 0.04f, 0.028f, 0.014f, bevel: 0.2f);
            k.Plate(MP.Sec, V(0, 1.22f, -0.15f), Vector3.back, Vector3.up, 0.1f, 0.17f, 0.05f, bevel: 0.3f);
            k.Cyl(MP.Bone, V(0, 1.45f, 0), V(0, 1.54f, 0), 0.048f, 0.048f, 10);
            k.Loft(MP.Bone, 14, R(1.5f, 0.072f, 0.085f, 0.012f), R(1.56f, 0.098f, 0.108f, 0.012f),
                R(1.62f, 0.108f, 0.114f, 0.006f), R(1.69f, 0.108f, 0.112f), R(1.76f, 0.08f, 0.088f), R(1.8f, 0.025f, 0.025f));
            // ojos luminosos
            for (int s = -1; s <= 1; s += 2)
            {
                // The eye plates share this normal, tilted outward by 0.15 per side, so each eye
                // faces slightly away from the nose.
                Vector3 n = V(s * 0.15f, 0, 1f);
                k.Plate(MP.Sec, V(s * 0.042f, 1.637f, 0.116f), n, Vector3.up, 0.022f, 0.015f, 0.004f, bevel: 0.4f);
                k.Plate(MP.Metal, V(s * 0.04f, 1.635f, 0.1195f), n, Vector3.up, 0.0155f, 0.0155f, 0.003f, 0, 0.3f);
                k.Plate(MP.Dark, V(s * 0.04f, 1.634f, 0.1225f), n, Vector3.up, 0.0075f, 0.008f, 0.002f, 0, 0.3f);
                k.Plate(MP.Sec, V(s * 0.035f, 1.641f, 0.1245f), n, Vector3.up, 0.004f, 0.004f, 0.0015f, 0, 0.3f);
                // prominencias y arqueo de cejas giradas hacia la nariz
                k.Plate(MP.Dark, V(s * 0.042f, 1.651f, 0.119f), n, Vector3.up, 0.025f, 0.0025f, 0.002f);
                k.Plate(MP.Metal, V(s * 0.044f, 1.665f, 0.118f), V(s * 0.1f, 0.25f, 1f), V(s * 0.12f, 1, 0),
                    0.026f, 0.0055f, 0.005f);
            }
            // boca robótica
            k.Claw(MP.Bone, V(0, 1.627f, 0.113f), V(0, -0.45f, 1f), Vector3.down, 0.026f, 0.013f, 0.1f, 5, 2);
            k.Plate(MP.Dark, V(0, 1.586f, 0.112f), V(0, -0.1f, 1f), Vector3.up, 0.014f, 0.0035f, 0.003f);
            for (int s = -1; s <= 1; s += 2)
                k.Plate(MP.Dark, V(s * 0.019f, 1.589f, 0.11f), V(s * 0.2f, -0.1f, 1f), V(-s * 0.5f, 1f, 0),
                    0.008f, 0.0032f, 0.003f);
            k.Loft(MP.Metal, 12, R(1.62f, 0.116f, 0.119f, -0.016f), R(1.7f, 0.119f, 0.123f, -0.011f),
                R(1.79f, 0.092f, 0.097f, -0.006f), R(1.845f, 0.032f, 0.032f));
            // Eleven claws with ang from -1.6 to 1.6 rad. The base drops 0.02 per radian away from
            // the center, and the length is 0.12 + 0.02*cos(1.7*ang): 0.14 in the middle and about
            // 0.102 at the ends, where cos(2.72) is about -0.91.
            for (int i = 0; i < 11; i++)
            {
                float ang = (i - 5) * 0.32f;
                Vector3 at = V(Mathf.Sin(ang) * 0.075f, 1.77f - Mathf.Abs(ang) * 0.02f, -0.01f - Mathf.Cos(ang) * 0.04f);
                k.Claw(MP.Metal, at, V(Mathf.Sin(ang) * 0.85f, 0.45f, -0.55f).normalized, Vector3.down,
                    0.12f + 0.02f * Mathf.Cos(ang * 1.7f), 0.036f, 0.35f);
            }
            // Here ang (-0.06 to 0.06) is used straight as an x offset and a direction tilt, not
            // as an angle fed to sin or cos.
            for (int i = 0; i < 5; i++)
            {
                float ang = (i - 2) * 0.03f;
                k.Claw(MP.Metal, V(ang, 1.745f, 0.085f), V(ang * 3f, -0.55f, 0.8f), Vector3.back, 0.085f, 0.028f, 0.25f);
            }
            for (int s = -1; s <= 1; s += 2)
                k.Claw(MP.Metal, V(s * 0.1f, 1.69f, 0.045f), V(s * 0.15f, -1f, 0.1f), Vector3.zero, 0.07f, 0.022f, 0f, 4, 2);
            k.Loft(MP.Sec, 14, R(1.775f, 0.121f, 0.126f, -0.005f), R(1.805f, 0.112f, 0.118f, -0.005f));
            // barra luminosa suspendida desde la parte superior
            Vector3 arcCenter = V(0, 1.7f, -0.01f);
            float rBig = 0.158f;
            for (int i = 0; i < 6; i++)
            {
                // Each segment spans 74/6, about 12.3 degrees (0.215 rad). Its plate is centered
                // at the mid angle, with nrm pointing away from the arc center and upn tangent to
                // the arc.
                float a0 = Mathf.Lerp(18f, 92f, i / 6f) * Mathf.Deg2Rad;
                float a1 = Mathf.Lerp(18f, 92f, (i + 1) / 6f) * Mathf.Deg2Rad;
                float am = (a0 + a1) * 0.5f;
                Vector3 nrm = V(0, Mathf.Sin(am), Mathf.Cos(am));
                Vector3 upn = V(0, Mathf.Cos(am), -Mathf.Sin(am));
                // Half the segment's arc length plus 0.002: 0.158 * 0.215 * 0.5 + 0.002 is about
                // 0.019.
                float len = rBig * (a1 - a0) * 0.5f + 0.002f;
                k.Plate(MP.Glow, arcCenter + nrm * rBig, nrm, upn, 0.112f, len, 0.006f, bevel: 0.2f);
                // Side rails sit 0.118 to either side and 0.002 inside the glow strip, following
                // the same segments.
                for (int s = -1; s <= 1; s += 2)
                    k.Plate(MP.Sec, arcCenter + nrm * (rBig - 0.002f) + V(s * 0.118f, 0, 0), nrm, upn, 0.012f, len, 0.012f, bevel: 0.2f);
            }
            for (int s = -1; s <= 1; s += 2)
                k.Cyl(MP.Sec, V(s * 0.125f, 1.68f, 0), V(s * 0.125f, 1.75f, 0.085f), 0.011f, 0.011f, 6);
            for (int s = -1; s <= 1; s += 2)
            {
                k.Cyl(MP.Sec, V(s * 0.105f, 1.64f, -0.005f), V(s * 0.142f, 1.64f, -0.005f), 0.06f, 0.056f, 14);
                k.Cyl(MP.Dark, V(s * 0.142f, 1.64f, -0.005f), V(s * 0.148f, 1.64f, -0.005f), 0.05f, 0.046f, 14);
                k.Cyl(MP.Accent, V(s * 0.148f, 1.64f, -0.005f), V(s * 0.154f, 1.64f, -0.005f), 0.034f, 0.03f, 12);
            }
            // antena doblada
            Vector3 prev = V(-0.135f, 1.66f, -0.005f);
            for (int i = 1; i <= 6; i++)
            {
                float ang = (i / 6f) * Mathf.PI;
                Vector3 p1 = V(-Mathf.Cos(ang) * 0.135f, 1.66f + Mathf.Sin(ang) * 0.21f, -0.005f);
                k.Cyl(MP.Dark, prev, p1, 0.011f, 0.011f, 6);
                prev = p1;
            }
            // A thin rod from the left side of the head forward to near the mouth at y 1.58,
            // ending in a short accent cylinder.
            k.Cyl(MP.Dark, V(-0.135f, 1.62f, 0.02f), V(-0.07f, 1.575f, 0.115f), 0.006f, 0.006f, 5);
            k.Cyl(MP.Accent, V(-0.075f, 1.578f, 0.11f), V(-0.06f, 1.572f, 0.125f), 0.012f, 0.012f, 8);
        }

        /// <summary>
        /// Two-argument overload defaults to low detail.
        /// </summary>
        public static void DrawLeg(Kit k, float s) => DrawLeg(k, s, false);

        public static void DrawLeg(Kit k, float s, bool hd)
        {
            // The hd branch returns early; the code after it is the low-detail leg.
            if (hd) // cuadríceps pronunciado adelante
            {
                k.Loft(MP.Prim, 12, R(0.02f, 0.085f, 0.095f), R(-0.2f, 0.08f, 0.09f), R(-0.42f, 0.066f, 0.076f),
                    R(-0.62f, 0.06f, 0.065f), R(-0.72f, 0.056f, 0.06f));
                k.Plate(MP.Sec, V(s * 0.072f, -0.24f, 0.01f), V(s, 0, 0.35f), Vector3.up, 0.045f, 0.19f, 0.012f, bevel: 0.3f);
                k.Plate(MP.Dark, V(s * 0.09f, -0.16f, -0.02f), V(s, 0, -0.1f), Vector3.up, 0.04f, 0.085f, 0.03f, bevel: 0.3f);
                k.Loft(MP.Accent, 10, R(-0.11f, 0.088f, 0.098f), R(-0.13f, 0.088f, 0.098f));
                k.Plate(MP.Dark, V(0, -0.43f, 0.072f), V(0, 0.1f, 1f), Vector3.up, 0.075f, 0.085f, 0.035f, 0, 0.3f);
                k.Plate(MP.Sec, V(0, -0.425f, 0.105f), V(0, 0.1f, 1f), Vector3.up, 0.05f, 0.058f, 0.014f, 0, 0.3f);
                k.Loft(MP.Sec, 12, R(-0.50f, 0.069f, 0.079f, 0.004f), R(-0.60f, 0.064f, 0.070f, 0.004f), R(-0.66f, 0.062f, 0.066f, 0.004f));
                k.Plate(MP.Accent, V(0, -0.5f, 0.078f), V(0, -0.2f, 1f), Vector3.right, 0.05f, 0.008f, 0.012f);
                k.Plate(MP.Sec, V(-s * 0.07f, -0.22f, 0.02f), V(-s, 0, 0.35f), Vector3.up, 0.035f, 0.13f, 0.01f);
                k.Loft(MP.Dark, 10, R(-0.03f, 0.09f, 0.1f), R(-0.06f, 0.09f, 0.1f));
                k.Plate(MP.Sec, V(0, -0.045f, 0.1f), Vector3.forward, Vector3.up, 0.02f, 0.016f, 0.008f);
                // The lower lofts widen in depth and shift forward (z offset up to 0.055) to form
                // the boot at the bottom of the leg.
                k.Loft(MP.Sec, 12, R(-0.64f, 0.078f, 0.088f, 0.01f), R(-0.75f, 0.092f, 0.106f, 0.02f), R(-0.83f, 0.094f, 0.14f, 0.05f));
                k.Loft(MP.Dark, 12, R(-0.83f, 0.098f, 0.146f, 0.05f), R(-0.875f, 0.1f, 0.15f, 0.055f));
                k.Plate(MP.Dark, V(0, -0.8f, 0.17f), V(0, 0.6f, 1f), Vector3.right, 0.07f, 0.035f, 0.02f, bevel: 0.3f);
                k.Cyl(MP.Accent, V(-0.095f, -0.70f, 0.02f), V(0.095f, -0.70f, 0.02f), 0.013f, 0.013f, 6);
                k.Cyl(MP.Accent, V(-0.097f, -0.77f, 0.04f), V(0.097f, -0.77f, 0.04f), 0.012f, 0.012f, 6);
                k.Plate(MP.Accent, V(s * 0.095f, -0.79f, 0.06f), V(s, 0, 0.15f), Vector3.forward, 0.05f, 0.025f, 0.012f, bevel: 0.3f);
                // Unlike the arm joints, this Joint is given an explicit material.
                k.Joint(V(s * 0.085f, -0.73f, 0), V(s, 0, 0), 0.025f, 0.01f, MP.Dark);
                return;
            }
            // muslo con perfil
            k.Loft(MP.Prim, 10, R(0.02f, 0.085f, 0.095f), R(-0.2f, 0.08f, 0.09f), R(-0.42f, 0.065f, 0.075f),
                R(-0.62f, 0.06f, 0.065f), R(-0.72f, 0.055f, 0.06f));
            k.Plate(MP.Sec, new Vector3(s * 0.07f, -0.2f, 0), new Vector3(s, 0, 0.3f), Vector3.up, 0.045f, 0.16f, 0.012f);
            k.Plate(MP.Dark, new Vector3(0, -0.43f, 0.07f), new Vector3(0, 0.1f, 1f), Vector3.up, 0.06f, 0.07f, 0.03f, 0, 0.3f);
            k.Plate(MP.Sec, new Vector3(0, -0.43f, 0.10f), new Vector3(0, 0.1f, 1f), Vector3.up, 0.04f, 0.05f, 0.012f, 0, 0.2f);
            k.Plate(MP.Sec, new Vector3(s * 0.05f, -0.6f, 0.02f), new Vector3(s, 0, 0.4f), Vector3.up, 0.035f, 0.1f, 0.01f);
            k.Loft(MP.Sec, 10, R(-0.66f, 0.075f, 0.085f, 0.01f), R(-0.76f, 0.085f, 0.100f, 0.02f), R(-0.83f, 0.085f, 0.13f, 0.045f));
            k.Loft(MP.Dark, 10, R(-0.83f, 0.088f, 0.135f, 0.045f), R(-0.86f, 0.09f, 0.14f, 0.05f));
            k.Cyl(MP.Accent, new Vector3(-0.088f, -0.74f, 0.02f), new Vector3(0.088f, -0.74f, 0.02f), 0.012f, 0.012f, 5);
        }

        /// <summary>
        /// Two-argument overload defaults to low detail.
        /// </summary>
        public static void DrawArm(Kit k, float s) => DrawArm(k, s, false);

        /// <summary>
        /// Draws the arm downward from the shoulder pivot, with the elbow joint at -0.27; the hd
        /// hand ends at -0.615.
        /// </summary>
        public static void DrawArm(Kit k, float s, bool hd)
        {
            if (hd)
            {
                k.Loft(MP.Prim, 12, R(0.02f, 0.062f, 0.067f), R(-0.27f, 0.052f, 0.057f), R(-0.48f, 0.046f, 0.051f));
                k.Plate(MP.Sec, V(s * 0.052f, -0.13f, 0), V(s, 0, 0.2f), Vector3.up, 0.036f, 0.11f, 0.01f);
                k.Loft(MP.Sec, 10, R(-0.30f, 0.055f, 0.06f), R(-0.40f, 0.052f, 0.057f), R(-0.455f, 0.050f, 0.055f));
                k.Joint(V(s * 0.048f, -0.27f, 0), V(s, 0, 0), 0.032f, 0.013f);
                k.Plate(MP.Accent, V(0, -0.27f, -0.055f), V(0, 0, -1f), Vector3.up, 0.03f, 0.03f, 0.012f, 0, 0.3f);
                k.Loft(MP.Accent, 10, R(-0.455f, 0.053f, 0.058f), R(-0.495f, 0.053f, 0.058f));
                k.Loft(MP.Dark, 10, R(-0.495f, 0.047f, 0.052f), R(-0.56f, 0.052f, 0.042f, 0.01f), R(-0.615f, 0.032f, 0.032f, 0.015f));
                k.Plate(MP.Accent, V(0, -0.55f, 0.05f), V(0, 0, 1f), Vector3.up, 0.036f, 0.018f, 0.01f, bevel: 0.2f);
                return;
            }
            k.Loft(MP.Prim, 10, R(0.02f, 0.06f, 0.065f), R(-0.27f, 0.05f, 0.055f), R(-0.48f, 0.045f, 0.05f));
            k.Plate(MP.Sec, new Vector3(s * 0.05f, -0.15f, 0), new Vector3(s, 0, 0.2f), Vector3.up, 0.035f, 0.11f, 0.01f);
            k.Joint(new Vector3(s * 0.045f, -0.27f, 0), new Vector3(s, 0, 0), 0.03f, 0.012f);
            k.Loft(MP.Accent, 8, R(-0.46f, 0.050f, 0.055f), R(-0.49f, 0.050f, 0.055f));
            k.Loft(MP.Dark, 8, R(-0.49f, 0.045f, 0.050f), R(-0.56f, 0.050f, 0.04f, 0.01f), R(-0.61f, 0.03f, 0.03f, 0.015f));
        }

        /// <summary>
        /// The controller is disabled around the move because an enabled CharacterController can
        /// override direct position changes. vVel is reset so a fall speed does not carry over to
        /// the new spot.
        /// </summary>
        public void Teleport(Vector3 pos, Quaternion rot)
        {
            if (cc == null) cc = GetComponent<CharacterController>();
            cc.enabled = false;
            transform.SetPositionAndRotation(pos, rot);
            cc.enabled = true;
            vVel = 0;
        }

        /// <summary>
        /// When GameManager.Instance or cc is missing, the frame is skipped. When input is
        /// disabled, move stays zero, but speed still decays and gravity still applies.
        /// </summary>
        void Update()
        {
            var gm = GameManager.Instance;
            if (gm == null || cc == null) return;
            float dt = Time.deltaTime;
            Vector3 move = Vector3.zero;
            bool sprint = false, jump = false;
            if (gm.InputEnabled)
            {
                move = gm.CameraRelative(GInput.Move());
                sprint = GInput.HeldKey(GKey.Sprint);
                jump = GInput.Down(GKey.Jump);
            }
            // Stick length scales the speed: full input while sprinting targets 9, and a move
            // vector of length 0.5 while walking targets 2.5.
            float targetSpeed = move.magnitude * (sprint ? runSpeed : walkSpeed);
            // At 30 units per second per second, going from rest to a 9 run takes 0.3 s.
            speedNow = Mathf.MoveTowards(speedNow, targetSpeed, 30f * dt);
            // A squared length of 0.01 means length 0.1; below that the facing is kept. At 720
            // degrees per second, a 180-degree turn takes 0.25 s.
            if (move.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation,
                    Quaternion.LookRotation(move), 720f * dt);
            if (cc.isGrounded)
            {
                // A small constant downward speed keeps the controller pressed to the ground so
                // isGrounded stays true, instead of letting a fall speed build up.
                if (vVel < 0) vVel = -2f;
                // Gravity is applied after the jump is set, so the first frame gives 7 - 22*dt.
                // The apex comes after about 7/22 = 0.32 s, at a height of about 7²/(2*22) = 1.11.
                if (jump) vVel = jumpSpeed;
            }
            vVel += -22f * dt;
            // With no input, the pilot keeps sliding along its facing at the decaying speedNow, so
            // stops ease out.
            Vector3 horiz = move.sqrMagnitude > 0.01f ? move.normalized * speedNow : transform.forward * speedNow;
            cc.Move((horiz + Vector3.up * vVel) * dt);
            phase += speedNow * dt * 2.2f;
            // The amplitude scales with speed relative to runSpeed: 45 degrees at 9 and 25 degrees
            // at a walk of 5. At a walk, phase advances 11 rad/s, about 1.75 cycles per second.
            float swing = Mathf.Sin(phase) * Mathf.Clamp01(speedNow / runSpeed) * 45f;
            // The legs swing opposite each other, and each arm swings opposite its same-side leg
            // at 0.8 of the angle.
            legL.localRotation = Quaternion.Euler(swing, 0, 0);
            legR.localRotation = Quaternion.Euler(-swing, 0, 0);
            armL.localRotation = Quaternion.Euler(-swing * 0.8f, 0, 0);
            armR.localRotation = Quaternion.Euler(swing * 0.8f, 0, 0);
            // Regeneration starts 4 s after the last hit, at 6 hp per second, capped at maxHp:
            // from 50 to 100 takes about 8.3 s.
            if (Time.time - lastHurt > 4f && hp < maxHp) hp = Mathf.Min(maxHp, hp + 6f * dt);
            // Falling below y -60 returns the pilot to one unit above the world's terminal
            // position, facing the identity rotation.
            if (transform.position.y < -60f)
                Teleport(gm.World.terminalPos + Vector3.up, Quaternion.identity);
        }

        /// <summary>
        /// Public tuning values read by Update each frame.
        /// </summary>
        public float walkSpeed = 5f, runSpeed = 9f, jumpSpeed = 7f;
        public float maxHp = 100f, hp = 100f;
        /// <summary>
        /// Starting at -99 makes Time.time - lastHurt exceed 4 right away, so regeneration is
        /// allowed from the start.
        /// </summary>
        private float lastHurt = -99f;

        /// <summary>
        /// Damage is ignored once hp is 0, so OnPilotDied fires once per death until hp rises above
        /// 0 again. Every accepted hit restarts the 4 s regeneration delay and spawns a spark at
        /// the hit point.
        /// </summary>
        public void TakeDamage(float amount, Vector3 point, object source)
        {
            if (!IsAlive) return;
            hp -= amount;
            lastHurt = Time.time;
            Effects.Spark(point, new Color(1f, 0.3f, 0.2f), 0.4f, 0.15f);
            if (hp <= 0)
            {
                hp = 0;
                if (GameManager.Instance != null) GameManager.Instance.OnPilotDied();
            }
        }

        /// <summary>
        /// Restores full health only; it changes neither position nor lastHurt.
        /// </summary>
        public void Revive() { hp = maxHp; }
        /// <summary>
        /// Explicit IDamageable member that returns the component's own transform.
        /// </summary>
        Transform IDamageable.transform => transform;
    }
}
