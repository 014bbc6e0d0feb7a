using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using System.Linq;

namespace MecaBestias {
    /// <summary>
    /// Recorrido grabable del juego para el video.
    /// </summary>
    public partial class VideoTour : MonoBehaviour {
        /// <summary>Posición del objeto de ese nombre más cercano a "at" (o "at").</summary>
        static Vector3 WorldPos(string name, Vector3 at) {
            Vector3 best = at;
            float bd = float.MaxValue;
            foreach (Transform t in FindObjectsByType<Transform>(FindObjectsSortMode.None)) {
                if (t.name != name) continue;
                float d = (t.position - at).sqrMagnitude;
                if (d < bd) {
                    bd = d;
                    best = t.position;
                }
            }
            return best;
        }

        static string SpeciesName(string id) {
            SpeciesDef sd = Catalog.Species.Find(x => x.id == id);
            // Ids missing from the catalog show as the raw id.
            return sd != null ? sd.name : id;
        }

        /// <summary>Punto entre las dos mecas, algo por encima del suelo.</summary>
        static Vector3 Between(BeastController a, BeastController b) {
            // Heights 2 and 4 put the point 1.8 units above the midpoint.
            return (a.transform.position + b.transform.position) * 0.5f
                + Vector3.up * (Mathf.Max(a.Height, b.Height) * 0.45f);
        }

        static Vector3 HorizontalDir(Vector3 v) {
            // Not normalized: the length stays the horizontal distance.
            v.y = 0f;
            return v;
        }

        /// <summary>Hacia donde mira "<c>de</c>" respecto a "<c>hacia</c>".</summary>
        static Vector3 Facing(BeastController de, BeastController hacia) {
            Vector3 d = HorizontalDir(hacia.transform.position - de.transform.position);
            // Nearly on top of each other, the direction is too short to normalize reliably; keep
            // the current forward.
            if (d.sqrMagnitude <= 1e-3f) return de.transform.forward;
            return d.normalized;
        }

        /// <summary>El pecho, a media altura de la meca.</summary>
        static Vector3 Chest(BeastController q) {
            return q.transform.position + Vector3.up * (q.Height * 0.5f);
        }

        static float Reach(BeastController q) {
            return BeastMeleeAnim.FrontReach(q);
        }

        /// <summary>Gira poco a poco hacia el rumbo dado.</summary>
        static void GiraHacia(BeastController q, Vector3 rumbo) {
            if (q == null || rumbo.sqrMagnitude <= 1e-3f) return;
            // At most 24 degrees per call.
            q.transform.rotation =
                Quaternion.RotateTowards(q.transform.rotation, Quaternion.LookRotation(rumbo), 24f);
        }

        /// <summary>Hora fija del ciclo (0-24): sin ella el claro amanece y anochece solo y el
        /// video se tiñe de naranja o de azul.</summary>
        static void Hora(float h) {
            if (SkySystem.Instance != null) SkySystem.Instance.hour = h;
        }

        /// <summary>Dirección horizontal para un ángulo de giro dado.</summary>
        static Vector3 Rodea(float yaw) {
            return Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
        }

        /// <summary>El primer guardián vivo de la escena.</summary>
        static BeastController Guardian() {
            foreach (BeastController q in
                     FindObjectsByType<BeastController>(FindObjectsSortMode.None)) {
                if (q != null && q.guardianIndex == 0 && q.IsAlive) return q;
            }
            return null;
        }

        /// <summary>El tour domina al guardián del desafío: apaga su cerebro,
        /// vacía su entrada y lo gira hacia el punto dado.</summary>
        static void EnfocaGuardian(BeastController g, Vector3 mira) {
            if (g == null) return;
            WildBeastAI v = g.GetComponent<WildBeastAI>();
            if (v != null) v.enabled = false;
            // Disabling the AI stops new commands, but whatever it already wrote would keep
            // driving the guardian, so the input is emptied too.
            g.input.Clear();
            Vector3 rumbo = mira - g.transform.position;
            rumbo.y = 0f;
            // Squared length above 1 means the guardian turns only when the point is more than one
            // unit away horizontally; closer targets keep the current rotation.
            if (rumbo.sqrMagnitude > 1f) {
                // At most 4 degrees per call, so the turn is slow and spread over many calls.
                g.transform.rotation = Quaternion.RotateTowards(
                    g.transform.rotation, Quaternion.LookRotation(rumbo), 4f);
            }
        }
    }
}
