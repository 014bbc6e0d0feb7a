using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace MecaBestias
{
    public static class Community
    {
        /// <summary>
        /// Ids, Names and Colors line up by index. Ids[i] is the key saved in communityClicked, so
        /// renaming an id hands that network's kit out again to profiles that already claimed it.
        /// </summary>
        public static readonly string[] Ids = { "discord", "telegram", "whatsapp" };
        public static readonly string[] Names = { L.T("Discord"), L.T("Telegram"), "WhatsApp" };
        static readonly Color[] Colors = { new Color(0.45f, 0.5f, 1f), new Color(0.35f, 0.72f, 1f), new Color(0.35f, 0.9f, 0.5f) };

        // Enlaces que se pueden actualizar sin publicar el juego: se leen del servidor y, si falla la red,
        // caen en los de siempre.
        public const string LinksUrl = "https://games.example/comunidad.json";
        static readonly string[] Fallback = { "https://discord.gg/INVITE_CODE", "https://t.me/CHANNEL_NAME",
            "https://chat.whatsapp.com/INVITE_CODE" };
        /// <summary>
        /// Once set, links is only cleared by ResetStatics, so the links file is fetched at most
        /// once per session.
        /// </summary>
        static string[] links;          // null hasta que llega/falla el fetch
        static bool fetching;

        static void ResetStatics() { links = null; fetching = false; }

        /// <summary>Enlace de la red i, según lo último bajado del servidor (o el de respaldo).</summary>
        public static string Link(int i)
        {
            // Until the fetch finishes, the fallback links are used. An index out of range gives
            // an empty string, which callers treat as a switched-off button.
            string[] l = links ?? Fallback;
            return i < 0 || i >= l.Length ? "" : l[i];
        }

        /// <summary>¿Ya se cobró el kit de la red i?</summary>
        public static bool Clicked(PlayerProfile p, int i) =>
            p != null && p.communityClicked != null && p.communityClicked.Contains(Ids[i]);

        /// <summary>
        /// JsonUtility needs this to be serializable and the field names to match the JSON keys. A
        /// missing key stays null, and Clean turns it into an empty link.
        /// </summary>
        [System.Serializable]
        class LinksJson { public string discord; public string telegram; public string whatsapp; }

        /// <summary>Dispara (una vez por sesión) el bajado del JSON de enlaces. Seguro de llamar desde donde sea.</summary>
        public static void EnsureLinks(MonoBehaviour host)
        {
            // In batch mode nothing is fetched, so links stays null and Link keeps serving the
            // fallback. The fetching flag stops a second coroutine from starting while one is
            // pending.
            if (links != null || fetching || host == null || Application.isBatchMode) return;
            fetching = true;
            host.StartCoroutine(Fetch());
        }

        static IEnumerator Fetch()
        {
            using (UnityWebRequest req = UnityWebRequest.Get(LinksUrl))
            {
                req.timeout = 8;
                yield return req.SendWebRequest();
                string[] fresh = null;
                if (req.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        LinksJson j = JsonUtility.FromJson<LinksJson>(req.downloadHandler.text);
                        // The order here must match Ids.
                        if (j != null) fresh = new[] { Clean(j.discord), Clean(j.telegram), Clean(j.whatsapp) };
                    }
                    catch (System.Exception) { fresh = null; }
                }
                // The fallback is used only when every link is empty or the request failed. If at
                // least one link is valid, the empty ones stay switched off instead of falling
                // back one by one.
                bool any = false;
                if (fresh != null) foreach (string f in fresh) if (!string.IsNullOrEmpty(f)) any = true;
                links = any ? fresh : Fallback;            // si viene vacío o mal, manda el respaldo
                fetching = false;
            }
        }

        /// <summary>Solo enlaces https reales; lo que no, vacío (el botón queda apagado).</summary>
        static string Clean(string s) =>
            string.IsNullOrEmpty(s) || !s.StartsWith("https://") ? "" : s.Trim();

        /// <summary>Abre el grupo i y da +1 kit la primera vez.
        /// openUrl=false no abre el navegador.</summary>
        public static bool Press(GameManager gm, int i, bool openUrl = true)
        {
            if (gm == null || gm.Profile == null || i < 0 || i >= Ids.Length) return false;
            string url = Link(i);
            if (string.IsNullOrEmpty(url)) return false;                // enlace vacío (apagado): que no haga nada
            // The group is opened before the claimed check, so a network already paid still opens
            // its group.
            if (openUrl && !Application.isBatchMode) Application.OpenURL(url);

            PlayerProfile p = gm.Profile;
            if (p.communityClicked == null) p.communityClicked = new System.Collections.Generic.List<string>();
            if (p.communityClicked.Contains(Ids[i])) return false;      // ya cobrado: solo abre el grupo, sin reward

            p.communityClicked.Add(Ids[i]);
            p.repairKits++;
            gm.Toast(L.T("¡Gracias por unirte a ") + Names[i] + L.T("! +1 kit de reparación (tienes ") + p.repairKits + L.T("). Úsalo en el hangar → Garaje."), 6f);
            Sfx.Play2D(Sfx.LevelUp, 0.7f);
            // The profile is saved only when a kit was actually granted.
            gm.Save();
            return true;
        }

        /// <summary>Todos los enlaces disponibles ya fueron clickeados (o están apagados)?</summary>
        public static bool AllDone(PlayerProfile p)
        {
            for (int i = 0; i < Ids.Length; i++)
                if (!string.IsNullOrEmpty(Link(i)) && !Clicked(p, i)) return false;     // uno sin clickear = falta
            return true;
        }

        /// <summary>El panel para abrir (y cobrar) los grupos.</summary>
        public static void DrawCard(GameManager gm)
        {
            PlayerProfile p = gm.Profile;
            if (p == null) return;
            EnsureLinks(gm);
            bool done = AllDone(p);
            GUILayout.BeginVertical(UIKit.Panel);
            GUILayout.Label("<b>" + UIKit.Col(L.T("ÚNETE A LA COMUNIDAD"), UIKit.Accent) + "</b>   " +
                            UIKit.Col(done ? L.T("¡Gracias por unirte! Los botones siguen abriendo los grupos.")
                                           : L.T("Misión de una sola vez · cada red da 1 kit de reparación la primera vez"), Color.gray), UIKit.Label);
            GUILayout.Label(UIKit.Col(L.T("Noticias, avances y la comunidad de JalraTro Studios. Un kit repara por completo a una bestia, sin gastar créditos."), Color.gray), UIKit.Small);
            GUILayout.BeginHorizontal();
            for (int i = 0; i < Ids.Length; i++)
            {
                // This hides the button but keeps i, so indices still match Ids, Names and Colors.
                if (string.IsNullOrEmpty(Link(i))) continue;          // enlace apagado: no mostrar el botón
                bool clicked = Clicked(p, i);
                string lab = "<b>" + UIKit.Col(Names[i], Colors[i]) + "</b>" +
                             (clicked ? UIKit.Col("  ✓", new Color(0.5f, 1f, 0.5f)) : UIKit.Col(L.T("  +1 kit"), UIKit.Accent));
                if (GUILayout.Button(lab, UIKit.Button, GUILayout.Height(44), GUILayout.MinWidth(200f))) Press(gm, i);
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            GUILayout.Space(12);
        }
    }
}
