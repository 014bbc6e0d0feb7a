using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>Apaga el render de detalles diminutos (flores, piedrecillas, rendijas…) cuando
    ///    el jugador está lejos: no se ve nada, pero se ahorran miles de dibujos por fotograma.
    ///    Cada objeto se registra UNA vez con un alcance según su categoría y tamaño y queda en lista.
    ///    La comprobación es repartida: pocos por fotograma con coste constante, y solo
    ///    cambia (y avisa al motor) cuando entra o sale de su radio. Desactivar el
    ///    render no cambia las físicas: lo que se estuviera moviendo sigue igual.</summary>
    public class DetailCuller : MonoBehaviour
    {
        public const int Small = 0, Medium = 1;
        static readonly float[] Range = { 220f, 380f };
        const int PerFrame = 250;
        static DetailCuller instance;

        readonly List<Vector3> pos = new List<Vector3>();
        readonly List<float> range2 = new List<float>();
        readonly List<Renderer[]> renderers = new List<Renderer[]>();
        readonly List<bool> shown = new List<bool>();
        int cursor;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { instance = null; }

        /// <summary>Registra un objeto para apagar su render de lejos. No se registra al jugador,
        ///    a los rivales ni a las gangas o tesoros — deben verse de lejos para poder buscarlos.</summary>
        public static void Register(GameObject go, float radius, int cat)
        {
            if (!Application.isPlaying || go == null) return;
            if (instance == null) instance = new GameObject("DetallesLejanos").AddComponent<DetailCuller>();
            var rs = go.GetComponentsInChildren<Renderer>();
            if (rs.Length == 0) return;
            // cat must be Small or Medium; any other value throws on the Range lookup.
            float d = Range[cat] + radius;
            // The position is read once here, so an object that moves later is still judged from
            // where it was registered.
            instance.pos.Add(go.transform.position);
            instance.range2.Add(d * d);
            instance.renderers.Add(rs);
            // Renderers count as visible on registration, and the sweep hides them once it reaches
            // them out of range.
            instance.shown.Add(true);
        }

        void Update()
        {
            var cam = Camera.main;
            int n = pos.Count;
            if (cam == null || n == 0) return;
            Vector3 p = cam.transform.position;
            // Each frame checks at most PerFrame entries and never the same one twice. With 1000
            // registered, a full sweep takes four frames.
            for (int k = 0; k < PerFrame && k < n; k++)
            {
                if (cursor >= n) cursor = 0;
                int i = cursor++;
                // Squared distances avoid a square root. With Small and radius 5 the limit is 225,
                // stored as 50625.
                bool want = (pos[i] - p).sqrMagnitude <= range2[i];
                if (want == shown[i]) continue;
                shown[i] = want;
                var rs = renderers[i];
                // Destroyed renderers compare equal to null and are skipped, while the entry stays
                // in the lists.
                for (int j = 0; j < rs.Length; j++)
                    if (rs[j] != null) rs[j].enabled = want;
            }
        }

        /// <summary>Para la prueba de rendimiento: cuántos objetos hay registrados y
        ///    cuántos se han apagado por estar lejos.</summary>
        public static string Report()
        {
            if (instance == null) return "sin detalles registrados";
            int hidden = 0;
            foreach (bool s in instance.shown) if (!s) hidden++;
            return "detalles registrados=" + instance.pos.Count + " escondidos por distancia=" + hidden;
        }

        void OnDestroy() { if (instance == this) instance = null; }
    }
}
