/*
 * A persistent object is created after the first scene load. Once a second it scans live beasts
 * for bosses within range whose level is at least Gap above the deployed beast's level. Each such
 * boss gets one toast, and the text is kept in LastWarning. The warned set remembers each boss
 * that was warned and drops entries once their objects are destroyed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    // Cuando un jefe que te supera en Gap niveles o más se acerca, avisa UNA
    // vez por jefe. Solo informa, no castiga.
    public class BossWarning : MonoBehaviour
    {
        public const float Range = 140f;
        public const int Gap = 4;

        static BossWarning instance;
        float nextCheck;

        // Último aviso emitido.
        public static string LastWarning { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Stops a second component from being created if the method runs again.
            if (instance != null) return;
            GameObject go = new GameObject("AvisoDeJefes");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<BossWarning>();
        }

        static void ResetStatics() { instance = null; LastWarning = null; }

        // Pura: jefes con Gap niveles o más por encima del tuyo son los que
        // matan a un recién llegado.
        public static bool IsDangerous(int bossLevel, int myLevel) =>
            bossLevel >= myLevel + Gap;

        readonly HashSet<BeastController> warned = new HashSet<BeastController>();

        void Update()
        {
            // Uses unscaled time, so the once-a-second check keeps running when timeScale changes.
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 1f;
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.InTitle || gm.Deployed == null || gm.Deployed.data == null) return;
            int myLevel = gm.Deployed.data.level;
            Vector3 player = gm.PlayerPosition;
            // Novice players get warned only when a boss is much closer: 45 instead of 140.
            float range = gm.Novice ? 45f : Range;
            BeastController[] all = FindObjectsByType<BeastController>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            foreach (BeastController b in all)
            {
                if (!b.IsBoss || !b.IsAlive || b.data == null || warned.Contains(b)) continue;
                // Compares squared distances, so no square root is needed.
                if ((b.transform.position - player).sqrMagnitude > range * range) continue;
                // With my level 6, a level 10 boss is dangerous (10 >= 6 + 4) and a level 9 boss
                // is not.
                if (!IsDangerous(b.data.level, myLevel)) continue;
                // A boss is marked only after it passes the range and level tests. One that is far
                // away now can still be warned about later.
                warned.Add(b);
                // Titan takes priority over legendary, legendary over guardian, and anything else
                // is a plain boss.
                string kind = b.titan ? L.T("Titán") : b.legendary ? L.T("Legendaria") : b.guardianIndex >= 0 ? L.T("Guardián") : L.T("Jefe");
                LastWarning = "⚠ " + kind + " " + b.data.DisplayName + " " + L.T("Nv ") + b.data.level + L.T(": muy peligroso para tu nivel (Nv ") + myLevel + L.T("). Si pierdes, reparar cuesta. Mejor aléjate y vuelve más fuerte.");
                gm.Toast(LastWarning, 7f);
                if (Application.isBatchMode) Debug.Log("[AvisoJefe] " + LastWarning);
            }
            // Unity's equality makes destroyed controllers compare equal to null, so this drops
            // bosses that no longer exist.
            warned.RemoveWhere(b => b == null);
        }
    }
}
