using System.Collections;
using UnityEngine;

namespace MecaBestias
{
    public partial class VideoTour : MonoBehaviour
    {
        /// <summary>
        /// Segunda tanda (-mbvideo-tanda2). Sus piezas no entran en esta compilación: avisa y cierra,
        /// como hace Run al terminar.
        /// </summary>
        IEnumerator Run2()
        {
            Debug.LogWarning("[VideoTour] la segunda tanda no está en esta compilación");
            yield return null;
            Application.Quit();
        }
    }
}
