using UnityEngine;

namespace MecaBestias
{
    /// <summary>Pantalla de carga: tapa todo con un aviso mientras exista. GameBootstrap la pone al
    /// arrancar y la quita cuando el mundo está hecho.</summary>
    public class LoadingScreen : MonoBehaviour
    {
        void OnGUI()
        {
            UIKit.Begin();
            // Above every other screen, so nothing half built shows through.
            GUI.depth = -100;
            float W = UIKit.W, H = UIKit.H;
            UIKit.Fill(new Rect(0f, 0f, W, H), Color.black);
            GUI.Label(new Rect(0f, H * 0.5f - 60f, W, 80f), "MECABESTIAS", UIKit.Variant(UIKit.Title, TextAnchor.MiddleCenter, 56));
            GUI.Label(new Rect(0f, H * 0.5f + 30f, W, 40f), UIKit.Col(L.T("Cargando el mundo…"), UIKit.Muted), UIKit.Center);
        }
    }
}
