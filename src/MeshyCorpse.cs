using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// Cadáver Meshy: tras caer, se hunde despacio y desaparece.
    /// Destruye también la malla propia.
    /// </summary>
    public class MeshyCorpse : MonoBehaviour
    {
        public Mesh own;
        float t;
        Vector3 start;

        private void OnDestroy()
        {
            // A mesh created at runtime is not freed along with its GameObject.
            if (own != null) Destroy(own);
        }

        private void Start() { start = transform.position; }

        private void Update()
        {
            // Sinks from 2.2 s until removal at 4 s, about 2.2 units at height scale 1.
            t += Time.deltaTime;
            // se hunde un poco tras caer en plancha, luego desaparece
            if (t > 2.2f)
                transform.position = start + Vector3.down * (t - 2.2f) * 1.2f
                                     * Mathf.Max(0.3f, transform.lossyScale.y);
            if (t > 4f) Destroy(gameObject);
        }
    }
}
