/*
 * Gives a beast flagged as shiny a ring of four glowing sparks that spins and pulses above it. The
 * first time a wild shiny comes within 140 units of the player, it counts as seen, shows a message
 * and plays a sound, once per beast.
 */
using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// Bestia "variocolor": ~1/150. Se anuncia si está cerca (no necesitas
    /// verla) y lleva un halo de estrellas doradas encima. Es el premio por
    /// explorar y volver a probar.
    /// </summary>
    public class Shiny : MonoBehaviour
    {
        public const float Chance = 1f / 150f;
        BeastController b;
        Transform ring;
        bool announced;

        public static void Attach(BeastController bc)
        {
            // Only beasts whose data has the shiny flag get the component, and the GetComponent
            // check stops a repeat call from adding a second one.
            if (bc == null || bc.data == null || !bc.data.shiny) return;
            if (bc.GetComponent<Shiny>() == null)
                bc.gameObject.AddComponent<Shiny>().b = bc;
        }

        private void Start()
        {
            // If the component was added some other way than Attach, the beast is looked up on the
            // same object.
            if (b == null) b = GetComponent<BeastController>();
            ring = new GameObject("Chispas").transform;
            ring.SetParent(transform, false);
            ring.localPosition = new Vector3(0f, b.Height * 0.6f, 0f);
            var m = Mats.Glow(new Color(1f, 0.92f, 0.55f), 4f);
            for (int i = 0; i < 4; i++)
            {
                // The sparks sit at 90° steps on a circle 1.2 beyond the beast's radius, and odd
                // indices are raised 0.8, so their heights alternate.
                float a = i * 90f * Mathf.Deg2Rad;
                float R = b.Radius + 1.2f;
                var chispa = Shapes.Make(PrimitiveType.Sphere, ring,
                    new Vector3(Mathf.Sin(a) * R, (i % 2) * 0.8f, Mathf.Cos(a) * R),
                    Vector3.one * 0.35f, m);
                // Removing the colliders keeps the sparks out of physics queries and collisions.
                var chCol = chispa.GetComponent<Collider>();
                if (chCol != null) Destroy(chCol);
            }
        }

        private void Update()
        {
            if (ring != null)
            {
                ring.Rotate(0f, 120f * Time.deltaTime, 0f);
                // The ring's scale swings between 0.85 and 1.15.
                float scale = 1f + Mathf.Sin(Time.time * 6f) * 0.15f;
                ring.localScale = Vector3.one * scale;
            }
            if (announced || b == null || b.team != Team.Wild) return;
            var gm = GameManager.Instance;
            if (gm == null || gm.Profile == null) return;
            // This compares squared distances, so 140² stands in for 140 units.
            if ((transform.position - gm.PlayerPosition).sqrMagnitude < 140f * 140f)
            {
                announced = true;
                // Cuenta como vista.
                gm.Profile.shinySeen++;
                gm.Toast(L.T("¡Una bestia VARIOCOLOR cerca! ") + b.species.name + " " + L.T("Nv ") + b.data.level +
                    L.T(" (punto dorado en el minimapa). Dómala antes de que se vaya."), 7f);
                Sfx.Play2D(Sfx.Special, 0.7f);
            }
        }
    }
}
