/*
 * Keeps the player's local save mirrored to a remote account and coordinates everything that must
 * reach the server along with it. A single persistent component, created by Boot after the first
 * scene loads, restores the stored session in Start and runs StartupSync once the game profile
 * exists. After that, Update schedules offline retries, title-screen rechecks, ticket refills and
 * throttled uploads. An upload first sends pending loot reports, then pending resource-change
 * packets, and only then the save itself with the last known revision; a 409 turns into a choice
 * dialog. Static session state, the dirty and conflict flags and per-account PlayerPrefs keys tie
 * these paths together, and OnGUI draws the status box and whichever modal is open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace MecaBestias
{
    // Guarda tu partida en la nube con tu cuenta JalraTro Studios: la misma cuenta de la página,
    // la misma donde tienes Shadow. Si esta compu se daña o cambias de máquina, entras con tu cuenta
    // y bajas la partida.
    //
    // Diseño defensivo:
    //   - El guardado local SIEMPRE va primero. Si no hay conexión o el servidor da problemas, el
    //     juego se comporta exactamente igual que antes: nunca bloquea, nunca borra nada.
    //   - Si la partida de la nube y la de esta compu son distintas, NO la pisa en silencio: te pregunta.
    //   - Con sesión abierta, la partida de ESTA compu manda y se sube sola (con un margen).
    //   - Cerrar sesión nunca borra nada de la nube.
    public class CloudSave : MonoBehaviour
    {
        /// <summary>
        /// The single instance created by Boot. It stays null in batch mode or when saving is
        /// disabled, so static entry points check it before starting coroutines on it.
        /// </summary>
        public static CloudSave I { get; private set; }

        // ---- Estado visible -------------------------------------------------------
        public enum State { Off, NoAccount, Busy, Synced, Offline, Ask, Error }
        /// <summary>
        /// Written together with Message through SetStatus; the title status box and the retry
        /// button read it.
        /// </summary>
        public static State Status { get; private set; } = State.Off;
        public static string Message { get; private set; } = "";
        public static string Email { get; private set; } = "";
        /// <summary>
        /// True with a device token or a stored refresh token even before any access token exists.
        /// OnSite is constant false, so the third clause never contributes.
        /// </summary>
        public static bool LoggedIn => !string.IsNullOrEmpty(gameToken) || !string.IsNullOrEmpty(refreshToken) || OnSite && !string.IsNullOrEmpty(accessToken);

        /// <summary>
        /// When this is false, Boot creates no component, and Record and TakeTicket return at once.
        /// </summary>
        public static bool Enabled => !Application.isBatchMode && !GameManager.NoSave;

        public static bool Restarting { get; private set; }
        /// <summary>
        /// Once Start has run with no stored session, this turns false even before StartupSync
        /// finishes: started is true and LoggedIn is false, so the parenthesis is false.
        /// </summary>
        public static bool StartupPending => Enabled && !startupDone && (!started || LoggedIn || OnSite);
        /// <summary>
        /// True only while the email and password form is drawn.
        /// </summary>
        public static bool TextEntryOpen => I != null && I.showLogin;
        /// <summary>
        /// Other UI checks this to ignore input while any dialog here is shown. The choice dialog
        /// appears only in the title; during play askCloud simply waits.
        /// </summary>
        public static bool ModalOpen => I != null && (I.showLogin || I.askCloud != null && GameManager.Instance != null && GameManager.Instance.InTitle || I.askFirstUpload || I.linkCode != null || I.rpList != null);
        /// <summary>
        /// Sent with every upload, event batch and link request, and compared against the cloud
        /// save's platform in Origin.
        /// </summary>
        public static string Platform => "windows";
        /// <summary>
        /// Constant false, so the branches that read a site session, redirect to the account page
        /// or show the "already signed in" button do not run.
        /// </summary>
        private static bool OnSite => false;

        // Toda llamada privilegiada lleva por delante la sesión: el token de compu, o el JWT
        // de la cuenta si no hay.
        private static bool HasAuth => !string.IsNullOrEmpty(gameToken) || !string.IsNullOrEmpty(accessToken);
        /// <summary>
        /// A device token wins and uses the MBT scheme; otherwise the account access token is sent
        /// as Bearer.
        /// </summary>
        private static string AuthHeader => string.IsNullOrEmpty(gameToken) ? "Bearer " + accessToken : "MBT " + gameToken;

        public const string Api = "https://mutantes.studio.example";
        public const string AccountUrl = "https://studio.example/cuenta";
        /// <summary>
        /// Minimum number of seconds between automatic uploads that Update starts while dirty.
        /// Forced uploads from Sync and the dialogs ignore it.
        /// </summary>
        private const float UploadEvery = 45f;

        // Llave de juguete. Es un freno para el robo casual de la sesión, no una defensa contra quien
        // toca la memoria del juego. El id de máquina entra a la llave, así que lo que sí se evita es
        // leerla, copiarla y llevarla a otra máquina.
        private const string TokenPrefix = "x1:";
        /// <summary>
        /// Appended to the device identifier before hashing in TokenKeyBytes. Changing it changes
        /// the key, so tokens saved earlier no longer decode to the same text.
        /// </summary>
        private const string TokenSalt = "YOUR_TOKEN_SALT";
        /// <summary>
        /// Cached for the life of the process once TokenKeyBytes computes it.
        /// </summary>
        private static byte[] tokenKeyBytes;

        private const string GameTokenKey = "mb_cloud_gt";
        private const string RefreshTokenKey = "mb_cloud_rt";
        /// <summary>
        /// Set when the local save was damaged or went missing after a known sync. While it is set,
        /// automatic uploads stop and Sync asks the player instead of trusting matching revisions;
        /// Remember clears it.
        /// </summary>
        private const string DistrustKey = "mb_cloud_desconfia";

        // ---- Sesión ---------------------------------------------------------------
        private static string supaUrl, supaKey, accessToken, refreshToken, userId, gameToken;
        /// <summary>
        /// Expiry of accessToken in Unix seconds. EnsureToken refreshes 60 seconds before it, and
        /// the quit upload gives up 10 seconds before it.
        /// </summary>
        private static double accessExpires;

        /// <summary>
        /// MarkDirty sets dirty, and Upload or Remember clear it. conflict is set by a 409 on
        /// upload and blocks Update and the quit upload until a Sync or a choice clears it.
        /// </summary>
        private static bool dirty, conflict;
        /// <summary>
        /// Unscaled time before which Update will not start another automatic upload.
        /// </summary>
        private static float nextUpload;
        /// <summary>
        /// cloudNewer blocks every upload and the quit path once the cloud save has a newer format.
        /// firstDeclined is set when the player refuses the first upload and is cleared at the
        /// start of each Sync.
        /// </summary>
        private static bool cloudNewer, startupDone, started, firstDeclined;
        /// <summary>
        /// Unscaled times for the next offline retry (every 60 seconds), title recheck (every 20
        /// seconds) and ticket refill (every 30 seconds).
        /// </summary>
        private static float nextRetry, nextTitleCheck, nextRefill;
        /// <summary>
        /// showLogin from the previous GUI pass, used to drop keyboard focus on the pass after the
        /// form closes.
        /// </summary>
        private bool wasLogin;
        private bool showLogin;
        private bool loginBusy;
        /// <summary>
        /// Cloud save waiting for the player's choice. While it is non-null, Update and the quit
        /// upload do nothing.
        /// </summary>
        private CloudResp askCloud;
        private string askLocalInfo, askCloudInfo;
        private bool askFirstUpload;
        /// <summary>
        /// A non-null linkCode both shows the link dialog and identifies the running StartLink
        /// loop. linkSecret stays null until the server has issued a code.
        /// </summary>
        private string linkCode, linkSecret;
        private string fEmail = "", fPass = "", loginMsg = "", linkMsg = "";
        /// <summary>
        /// Stored without a scheme so it can be shown to the player. DrawLink prepends the scheme
        /// when opening it.
        /// </summary>
        private const string LinkPage = "mecabestias.studio.example/vincular";

        /// <summary>
        /// Read from PlayerPrefs on each access, so a flag set in StartupSync is seen by every
        /// later check.
        /// </summary>
        private static bool Distrust => PlayerPrefs.GetInt(DistrustKey, 0) == 1;

        // ---- Registro de cambios --------------------------------------------------
        // Los cambios de créditos, chatarra, fragmentos, núcleos, piezas y niveles se juntan en
        // paquetes de hasta un minuto y se mandan al servidor antes de subir la partida.
        [Serializable]
        private sealed class Evento
        {
            /// <summary>
            /// desde and hasta are UTC round-trip timestamps for when the packet opened and closed.
            /// ctx joins each game context seen, with '+'.
            /// </summary>
            public string desde, hasta, ctx;
            /// <summary>
            /// Packet length in whole seconds, clamped to 1..86400 by ClosePacket.
            /// </summary>
            public int seg;
            /// <summary>
            /// Each Mas/Menos pair keeps gains and losses apart, so a gain of 50 followed by a loss
            /// of 50 records both instead of netting to zero. Summed beast levels only record
            /// gains.
            /// </summary>
            public int crMas, crMenos, chMas, chMenos, frMas, frMenos, nuMas, nuMenos, pzMas, pzMenos, nvMas;
        }
        /// <summary>
        /// The queue persisted under PendKey, which is also the request body. EventsRequest fills
        /// version and plataforma just before sending.
        /// </summary>
        [Serializable] private sealed class EventoLote { public string version, plataforma; public List<Evento> eventos = new List<Evento>(); }
        /// <summary>
        /// Totals at the last Record. When ok is false there is no baseline yet, and the next
        /// Record only takes one.
        /// </summary>
        private struct Snap { public bool ok; public long cr, ch, fr, nu, pz, nv; }
        private static Snap snap;
        /// <summary>
        /// The open packet, or null when none is accumulating.
        /// </summary>
        private static Evento cur;
        /// <summary>
        /// Unscaled time at which cur opened, used for the 60-second cutoff and for seg.
        /// </summary>
        private static float curStart;
        /// <summary>
        /// Unlike the ticket and loot keys, this key has no account suffix.
        /// </summary>
        private const string PendKey = "mb_cloud_pend";

        [Serializable] private class ConfigResp { public string supabaseUrl, supabaseKey; }
        [Serializable] private class TokenUser { public string id, email; }
        [Serializable]
        private class TokenResp
        {
            /// <summary>
            /// expires_at is an absolute Unix time and is preferred. expires_in, in seconds, is
            /// used only when expires_at is zero.
            /// </summary>
            public string access_token, refresh_token;
            public int expires_in;
            public double expires_at;
            public TokenUser user;
        }

        [Serializable]
        private class CloudResp
        {
            /// <summary>
            /// save holds the serialized profile JSON, and an empty value means the account has no
            /// save. rev is the server revision that Sync compares with KnownRev.
            /// </summary>
            public string save;
            public int rev;
            public string version, build, plataforma, updatedAt;
            public bool completa;
            // Uids que el servidor tiene por verificados.
            public List<string> verificadas;
        }

        /// <summary>
        /// rev is the new server revision, which Remember stores so the next PUT carries it.
        /// </summary>
        [Serializable] private class PutResp { public bool ok; public int rev; }

        /// <summary>
        /// shadow is the account balance. compras lists owned items and is applied through
        /// Shop.SetOwned.
        /// </summary>
        [Serializable] private class EstadoResp { public bool completa; public int shadow; public string[] compras; }
        [Serializable] private class CompraResp { public bool ok; public int shadow; public bool completa; public string item; public string[] compras; }
        [Serializable] private class ErrorResp { public string error; }
        [Serializable] private class ReparoResp { public bool ok; public int cobrado, shadow; }

        [Serializable]
        private class LinkResp { public string code, secret; public int expiresIn; }
        [Serializable]
        private class LinkWait { public string status, token, account; }

        /// <summary>
        /// PutRequest always sets registro to true.
        /// </summary>
        [Serializable] private class PutBody { public int rev; public string save, version, build, plataforma; public bool registro; }

        [Serializable] private class TicketList { public List<Ticket> boletos = new List<Ticket>(); }
        /// <summary>
        /// Public because TakeTicket hands it to game code. serial is echoed back in the Uso report
        /// for the drop it was spent on.
        /// </summary>
        [Serializable] public class Ticket { public string serial; public double u; public int seed; }
        /// <summary>
        /// One loot or ascension report. serial, modo, rareza and nivel together identify it when
        /// sent entries are removed.
        /// </summary>
        [Serializable] private class Uso { public string serial, modo, ctx; public int min, pity, rareza, nivel, slot, bono, lim, extra; }
        [Serializable] private class UsoLote { public List<Uso> usos = new List<Uso>(); }
        [Serializable] private class VerList { public List<string> v = new List<string>(); }
        /// <summary>
        /// seriales lists serials the server now accepts; they are merged into the verified set.
        /// </summary>
        [Serializable] private class BotinResp { public int verificadas, mal; public List<string> seriales; }

        /// <summary>
        /// A non-null rpList means the repair dialog is open. rpCosts holds the credit cost of each
        /// beast, in the same order as rpList.
        /// </summary>
        private List<BeastData> rpList;
        private List<int> rpCosts;
        private int rpPrice;
        /// <summary>
        /// -1 while loading, -2 when the request failed, otherwise the balance.
        /// </summary>
        private int rpBalance;
        private bool rpBusy;
        /// <summary>
        /// When set, RepairAll runs after a successful Shadow payment.
        /// </summary>
        private bool rpThenCredits;
        private string rpMsg = "";

        public const string ShopUrl = "https://studio.example/cuenta#tienda";
        public const string BuyShadowPage = "https://mecabestias.studio.example/comprar?shadow=";

        // La única tienda de Shadow es la del navegador (BuyShadow).
        public static bool ShadowWindowOpen;
        /// <summary>
        /// Guards against a purchase and a shop refresh overlapping.
        /// </summary>
        public static bool ShopBusy;
        /// <summary>
        /// -1 while loading and -2 when the last fetch failed; FetchShop writes it.
        /// </summary>
        public static int ShopBalance = -1;
        public static string ShopMsg = "";
        public static string ShadowMsg = "";

        /// <summary>
        /// In-memory copy of the verified uids, valid only while verifiedFor equals userId.
        /// </summary>
        private static HashSet<string> verified;
        private static string verifiedFor;
        /// <summary>
        /// Read by Update to start RefillTickets. It is set again after a successful upload and
        /// when the stash drops below 8.
        /// </summary>
        private bool wantTickets;

        // ---- Vincular con código --------------------------------------------------
        private IEnumerator StartLink()
        {
            // The login form is closed because the link dialog replaces it. The placeholder code
            // makes DrawLink appear at once, with its open-page button disabled because linkSecret
            // is still null.
            showLogin = false;
            linkCode = "······";
            linkMsg = L.T("Pidiendo un código…");
            linkSecret = null;
            LinkResp n = null;
            using (UnityWebRequest req = new UnityWebRequest(Api + "/api/mbv/nuevo", "POST"))
            {
                req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes("{\"plataforma\":" + Quote(Platform) + "}"));
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                req.timeout = 15;
                yield return req.SendWebRequest();
                // Only a 200 is parsed. Any other status, or a failed request, leaves n null and
                // ends with the no-connection message.
                if (req.responseCode == 200) n = Parse<LinkResp>(req.downloadHandler.text);
            }
            if (n == null || string.IsNullOrEmpty(n.code))
            {
                linkMsg = L.T("No hay conexión con el servidor. Inténtalo en un rato.");
                yield break;
            }
            string code = n.code;
            linkCode = code;
            linkSecret = n.secret;
            linkMsg = L.T("Esperando a que lo escribas en la página…");
            // Polls for at least 60 seconds even when the server gives a shorter life. With
            // expiresIn 300 the window is about five minutes; with 0 it is still 60 seconds.
            float until = Time.unscaledTime + Mathf.Max(60, n.expiresIn);
            // Cancel or a fresh StartLink changes linkCode, which ends this loop without touching
            // the newer run's fields.
            while (linkCode == code && Time.unscaledTime < until)
            {
                yield return new WaitForSecondsRealtime(3f);
                // Checked again after the wait, since the dialog may have been cancelled during
                // those three seconds.
                if (linkCode != code) yield break;
                using (UnityWebRequest req = new UnityWebRequest(Api + "/api/mbv/esperar", "POST"))
                {
                    req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes("{\"code\":" + Quote(code) + ",\"secret\":" + Quote(n.secret) + "}"));
                    req.downloadHandler = new DownloadHandlerBuffer();
                    req.SetRequestHeader("Content-Type", "application/json");
                    req.timeout = 15;
                    yield return req.SendWebRequest();
                    // Non-200 replies and "pendiente" try again on the next tick, while "vencido"
                    // leaves the loop early.
                    if (req.responseCode != 200) continue;
                    LinkWait a = Parse<LinkWait>(req.downloadHandler.text);
                    if (a == null || a.status == "pendiente") continue;
                    if (a.status == "vencido") break;
                    if (a.status == "listo" && !string.IsNullOrEmpty(a.token))
                    {
                        // A device token replaces any email session. Refresh and access tokens and
                        // the stored email are dropped so that AuthHeader switches to the MBT
                        // scheme.
                        gameToken = a.token;
                        userId = a.account;
                        Email = "";
                        refreshToken = null;
                        accessToken = null;
                        SaveToken(GameTokenKey, gameToken);
                        // Stored in plain text because Key() suffixes every per-account pref with
                        // it, and Start reads it back on the next launch.
                        PlayerPrefs.SetString("mb_cloud_uid", userId ?? "");
                        PlayerPrefs.DeleteKey(RefreshTokenKey);
                        PlayerPrefs.DeleteKey("mb_cloud_email");
                        PlayerPrefs.Save();
                        linkCode = null;
                        linkSecret = null;
                        linkMsg = "";
                        // If the repair dialog is waiting, its balance is reloaded under the new
                        // session.
                        if (rpList != null) StartCoroutine(FetchBalance());
                        // Loading config here keeps Update from treating the missing server
                        // address as offline and starting RetrySync.
                        yield return EnsureConfig();
                        yield return Sync(true);
                        yield break;
                    }
                }
            }
            // Only reports expiry if this run's code is still showing. A cancelled or replaced
            // dialog is left alone.
            if (linkCode == code) linkMsg = L.T("El código venció. Pide uno nuevo.");
        }

        private static string Pretty(string code)
        {
            // Six characters are split as three, a dash and three, so "123456" becomes "123-456".
            // Null or any other length is returned unchanged.
            if (code == null || code.Length != 6) return code;
            return code.Substring(0, 3) + "-" + code.Substring(3);
        }

        private void DrawLink()
        {
            Rect box = Modal(820f, 520f);
            float x = box.x + 50f;
            float y = box.y + 36f;
            float w = box.width - 100f;
            GUIStyle center = new GUIStyle(UIKit.Label) { alignment = TextAnchor.MiddleCenter, wordWrap = true };
            GUI.Label(new Rect(x, y, w, 50f), L.T("<b>Conectar con tu cuenta</b>"), new GUIStyle(UIKit.Title) { alignment = TextAnchor.MiddleCenter });
            y += 62f;
            GUI.Label(new Rect(x, y, w, 60f), L.T("En tu celular o tu compu entra a\n<b>") + UIKit.Col(LinkPage, UIKit.Accent) + L.T("</b>\ny escribe este código:"), center);
            y += 96f;
            GUI.Label(new Rect(x, y, w, 90f), "<b>" + Pretty(linkCode) + "</b>", new GUIStyle(UIKit.Hero) { alignment = TextAnchor.MiddleCenter, fontSize = 76 });
            y += 100f;
            GUI.Label(new Rect(x, y, w, 30f), UIKit.Col(linkMsg, Color.gray), new GUIStyle(UIKit.Small) { alignment = TextAnchor.MiddleCenter });
            y += 50f;
            // The page button stays disabled until the server has issued a real code.
            bool ready = linkSecret != null;
            GUI.enabled = ready;
            if (GUI.Button(new Rect(x, y, 300f, 54f), L.T("Abrir la página aquí"), UIKit.Button))
                Application.OpenURL("https://" + LinkPage + "?c=" + linkCode + "&lang=" + L.Code);
            GUI.enabled = true;
            // "Otro código" is offered while no code has arrived (request pending or failed) or
            // once the current message equals the expiry message.
            if (!ready || linkMsg == L.T("El código venció. Pide uno nuevo."))
            {
                if (GUI.Button(new Rect(x + 316f, y, 220f, 54f), L.T("Otro código"), UIKit.Button))
                    StartCoroutine(StartLink());
            }
            if (GUI.Button(new Rect(x + w - 180f, y, 180f, 54f), L.T("Cancelar"), UIKit.Button))
            {
                // Clearing linkCode closes the dialog and also stops the StartLink polling loop at
                // its next check.
                linkCode = null;
                linkSecret = null;
                linkMsg = "";
            }
            y += 70f;
            GUI.Label(new Rect(x, y, w, 30f), UIKit.Col(L.T("Sirve con cualquier cuenta JalraTro, también la de Google. No escribas contraseñas aquí."), Color.gray), new GUIStyle(UIKit.Small) { alignment = TextAnchor.MiddleCenter });
        }

        // ---- Arranque -------------------------------------------------------------
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Statics keep their values across play sessions when the domain is not reloaded, so
            // the session, flags, timers and caches are cleared before any scene loads.
            I = null;
            Status = State.Off;
            Message = "";
            Email = "";
            gameToken = null;
            userId = null;
            refreshToken = null;
            accessToken = null;
            supaKey = null;
            supaUrl = null;
            accessExpires = 0;
            dirty = conflict = false;
            nextUpload = 0f;
            nextRetry = 0f;
            nextTitleCheck = 0f;
            nextRefill = 0f;
            snap = default(Snap);
            cur = null;
            verified = null;
            verifiedFor = null;
            cloudNewer = false;
            firstDeclined = false;
            startupDone = false;
            started = false;
            Restarting = false;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (!Enabled || I != null) return;
            GameObject go = new GameObject("CloudSave");
            DontDestroyOnLoad(go);
            I = go.AddComponent<CloudSave>();
        }

        private void Start()
        {
            // LoadToken returns the decoded token, or an empty string when nothing usable is
            // stored.
            refreshToken = LoadToken(RefreshTokenKey);
            gameToken = LoadToken(GameTokenKey);
            Email = PlayerPrefs.GetString("mb_cloud_email", "");
            userId = PlayerPrefs.GetString("mb_cloud_uid", "");
            started = true;
            // Shown as NoAccount until StartupSync decides. wantTickets makes the first eligible
            // Update try a refill.
            Status = State.NoAccount;
            wantTickets = true;
            StartCoroutine(StartupSync());
        }

        public static void MarkDirty()
        {
            // Marks the save for the next throttled upload and folds the change into the open
            // event packet at once.
            dirty = true;
            Record();
        }

        // ---- Eventos --------------------------------------------------------------
        private static Snap Take(PlayerProfile p)
        {
            // pz counts forged pieces and nv sums all beast levels, so raising one beast from
            // level 4 to 6 adds 2 to nv.
            Snap s = new Snap { ok = true, cr = p.credits, ch = p.scrap, fr = p.fragments, nu = p.ancientCores, pz = p.forged != null ? p.forged.Count : 0 };
            if (p.beasts != null)
                foreach (BeastData b in p.beasts) s.nv += b.level;
            return s;
        }

        public static void ResetBaseline()
        {
            GameManager gm = GameManager.Instance;
            // Takes a new baseline without recording anything. With no game or profile it resets
            // to an empty snapshot, and the next Record only takes a baseline.
            snap = gm == null || gm.Profile == null ? default(Snap) : Take(gm.Profile);
        }

        private static string Ctx(GameManager gm)
        {
            // The first match wins. Region index 0 reports "canon" and index 2 reports "region3".
            if (gm.InTitle) return "titulo";
            if (gm.InDungeon) return "mazmorra";
            if (gm.InTower) return "torre";
            if (gm.InSky) return "cielo";
            if (gm.InRegion) return gm.Region.Index != 0 ? "region" + (gm.Region.Index + 1) : "canon";
            if (gm.InArena) return "arena";
            return "mundo";
        }

        private static void Split(long d, ref int mas, ref int menos)
        {
            // A positive delta adds to mas and a negative one adds its size to menos; both stop at
            // int.MaxValue. For example, d = -50 with menos at 10 leaves menos at 60.
            if (d > 0) mas = (int)Math.Min(int.MaxValue, mas + d);
            else if (d < 0) menos = (int)Math.Min(int.MaxValue, menos - d);
        }

        private static void Record()
        {
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.Profile == null || !Enabled) return;
            // While logged out, or before any baseline exists, changes only move the baseline, so
            // they are never reported later as deltas.
            if (!LoggedIn || !snap.ok)
            {
                ResetBaseline();
                return;
            }
            Snap now = Take(gm.Profile);
            Snap prev = snap;
            // The snapshot advances before the comparison, so each change is counted once even
            // when Record is called again soon after.
            snap = now;
            if (now.cr == prev.cr && now.ch == prev.ch && now.fr == prev.fr && now.nu == prev.nu && now.pz == prev.pz && now.nv == prev.nv) return;
            string ctx = Ctx(gm);
            if (cur == null)
            {
                cur = new Evento { desde = DateTime.UtcNow.ToString("o"), ctx = ctx };
                curStart = Time.unscaledTime;
            }
            else if (!cur.ctx.Contains(ctx) && cur.ctx.Length < 30)
            {
                cur.ctx = cur.ctx + "+" + ctx;
            }
            Split(now.cr - prev.cr, ref cur.crMas, ref cur.crMenos);
            Split(now.ch - prev.ch, ref cur.chMas, ref cur.chMenos);
            Split(now.fr - prev.fr, ref cur.frMas, ref cur.frMenos);
            Split(now.nu - prev.nu, ref cur.nuMas, ref cur.nuMenos);
            Split(now.pz - prev.pz, ref cur.pzMas, ref cur.pzMenos);
            // Only level increases are recorded, and each call adds at most 10000.
            if (now.nv > prev.nv) cur.nvMas += (int)Math.Min(10000L, now.nv - prev.nv);
            // The 60-second cutoff is checked only when a change arrives. A quiet packet stays
            // open until SendEvents or the quit path closes it.
            if (Time.unscaledTime - curStart > 60f) ClosePacket();
        }

        private static EventoLote LoadPending()
        {
            EventoLote l = null;
            // An empty or unreadable stored value yields an empty batch instead of an error.
            try { l = JsonUtility.FromJson<EventoLote>(PlayerPrefs.GetString(PendKey, "")); } catch { }
            return l ?? new EventoLote();
        }

        private static void ClosePacket()
        {
            if (cur == null) return;
            cur.hasta = DateTime.UtcNow.ToString("o");
            // The duration is rounded and clamped, so a packet closed 0.4 seconds after opening
            // records 1 second.
            cur.seg = Mathf.Clamp(Mathf.RoundToInt(Time.unscaledTime - curStart), 1, 86400);
            EventoLote l = LoadPending();
            l.eventos.Add(cur);
            // Only the newest 600 packets are kept; the oldest are dropped first.
            if (l.eventos.Count > 600) l.eventos.RemoveRange(0, l.eventos.Count - 600);
            PlayerPrefs.SetString(PendKey, JsonUtility.ToJson(l));
            PlayerPrefs.Save();
            cur = null;
        }

        /// <summary>
        /// The caller owns the returned request and must dispose of it.
        /// </summary>
        private static UnityWebRequest EventsRequest(EventoLote l)
        {
            l.version = GameVersion.Text;
            l.plataforma = Platform;
            UnityWebRequest req = new UnityWebRequest(Api + "/api/mb/eventos", "POST")
            {
                uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonUtility.ToJson(l))),
                downloadHandler = new DownloadHandlerBuffer()
            };
            req.SetRequestHeader("Authorization", AuthHeader);
            req.SetRequestHeader("Content-Type", "application/json");
            req.timeout = 20;
            return req;
        }

        private IEnumerator SendEvents(Action<bool> done)
        {
            // The open packet is closed first so that it goes out in this pass.
            ClosePacket();
            EventoLote pend = LoadPending();
            while (pend.eventos.Count > 0)
            {
                // Sends at most 300 packets per request, taken from the head of the queue.
                EventoLote lote = new EventoLote { eventos = pend.eventos.GetRange(0, Math.Min(300, pend.eventos.Count)) };
                using (UnityWebRequest req = EventsRequest(lote))
                {
                    yield return req.SendWebRequest();
                    if (req.responseCode == 401)
                    {
                        // A rejected session stops the whole upload, and the queue stays as it
                        // was.
                        SessionRejected();
                        done(false);
                        yield break;
                    }
                    // A permanently refused batch is dropped so it cannot block every later
                    // upload, while other failures keep it queued.
                    if (Discardable(req.responseCode))
                    {
                        Debug.LogWarning("Registro rechazado (" + req.responseCode + "), se descarta: " + req.downloadHandler.text);
                    }
                    else if (req.responseCode != 200)
                    {
                        done(false);
                        yield break;
                    }
                }
                // The queue is reloaded because Record may have closed new packets during the
                // request. Only the packets that were sent are removed, matched by start, end and
                // duration.
                EventoLote left = LoadPending();
                int removed = 0;
                foreach (Evento s in lote.eventos)
                {
                    int i = left.eventos.FindIndex(x => x.desde == s.desde && x.hasta == s.hasta && x.seg == s.seg);
                    if (i >= 0)
                    {
                        left.eventos.RemoveAt(i);
                        removed++;
                    }
                }
                PlayerPrefs.SetString(PendKey, JsonUtility.ToJson(left));
                PlayerPrefs.Save();
                pend = left;
                // If none of the sent packets can be found, the loop stops instead of resending
                // the same batch forever.
                if (removed == 0)
                {
                    done(false);
                    yield break;
                }
            }
            // Reports success only once the queue is empty.
            done(true);
        }

        private static bool Discardable(long code)
        {
            // A 4xx means the batch will never be accepted, except 401, 403, 408 and 429, which
            // may succeed later. So 400 is dropped, and 429 is kept and retried.
            return code >= 400 && code < 500 && code != 401 && code != 403 && code != 408 && code != 429;
        }

        private IEnumerator StartupSync()
        {
            // Waits a frame, then until the game has a profile, so the baseline and the local save
            // are available.
            yield return null;
            while (GameManager.Instance == null || GameManager.Instance.Profile == null) yield return null;
            ResetBaseline();
            SaveFile.Result res = GameManager.LoadResult;
            // A damaged local save, or a missing one while this account already has a known
            // revision and hash here, marks the local save as untrusted.
            if (res == SaveFile.Result.Danada || res == SaveFile.Result.NoHay && KnownRev >= 0 && !string.IsNullOrEmpty(PlayerPrefs.GetString(Key("hash"), "")))
            {
                PlayerPrefs.SetInt(DistrustKey, 1);
                PlayerPrefs.Save();
            }
            yield return EnsureConfig();
            // A null server address after EnsureConfig means the server could not be reached.
            if (supaUrl == null)
            {
                SetStatus(State.Offline, L.T("Sin conexión: tu partida se guarda en esta compu."));
                startupDone = true;
                yield break;
            }
            if (OnSite) ReadSiteSession();
            if (!LoggedIn)
            {
                SetStatus(State.NoAccount, "");
                startupDone = true;
                yield break;
            }
            // Sync runs with startup set, so an untouched local save can be replaced silently on
            // the title screen. The shop state is loaded after startupDone.
            yield return Sync(true);
            startupDone = true;
            yield return FetchShop();
        }

        // ---- Tienda ---------------------------------------------------------------
        public static void RefreshShop()
        {
            // Does nothing while a purchase or refresh is running, or without a session.
            if (I != null && LoggedIn && !ShopBusy) I.StartCoroutine(I.FetchShop());
        }

        private IEnumerator FetchShop()
        {
            // -1 shows loading; a failed request leaves it at -2.
            ShopBalance = -1;
            EstadoResp e = null;
            yield return CallApi("GET", "/api/mb/estado", null, (code, text) =>
            {
                if (code == 200) e = Parse<EstadoResp>(text);
            });
            ShopBalance = e != null ? e.shadow : -2;
            GameManager gm = GameManager.Instance;
            if (e != null && e.compras != null && gm != null && gm.Profile != null)
            {
                bool wasFounder = Shop.Founder(gm.Profile);
                Shop.SetOwned(gm.Profile, e.compras);
                // The founder reward runs only on the transition to founder. It sets the title
                // only when none is set and shows a toast only outside the title screen.
                if (!wasFounder && Shop.Founder(gm.Profile))
                {
                    if (string.IsNullOrEmpty(gm.Profile.title)) gm.Profile.title = L.T("Piloto Fundador");
                    if (!gm.InTitle)
                        gm.Toast(L.T("¡Paquete Fundador! Título «") + L.T("Piloto Fundador") + L.T("» y 20 Shadow de regalo en tu cuenta."), 7f);
                }
                SeasonPass.Sync(gm, false);
            }
        }

        public static void Buy(string item, BeastData beast)
        {
            if (I == null || ShopBusy) return;
            if (!LoggedIn)
            {
                ShopMsg = L.T("Conecta tu cuenta JalraTro para usar la tienda.");
                return;
            }
            I.StartCoroutine(I.BuyItem(item, beast));
        }

        /// <summary>
        /// Runs one purchase. On a 200 the owned list and balance are applied; a 402 reports too
        /// few Shadow; no status or a 5xx is reported as unconfirmed, and in those two cases the
        /// balance is reloaded. Other codes show the server's error text.
        /// </summary>
        private IEnumerator BuyItem(string item, BeastData beast)
        {
            ShopBusy = true;
            ShopMsg = L.T("Comprando…");
            Shop.Item it = Shop.Get(item);
            // code stays 0 if CallApi finds no usable token and never calls back. That case is
            // reported as an unconfirmed purchase.
            long code = 0;
            string text = null;
            yield return CallApi("POST", "/api/mb/comprar", "{\"item\":\"" + item + "\"}", (c, t) =>
            {
                code = c;
                text = t;
            });
            ShopBusy = false;
            GameManager gm = GameManager.Instance;
            if (code == 200)
            {
                CompraResp r = Parse<CompraResp>(text);
                if (r != null)
                {
                    ShopBalance = r.shadow;
                    if (gm != null && gm.Profile != null) Shop.SetOwned(gm.Profile, r.compras);
                }
                bool pase = item.StartsWith("pase_");
                // A token item is applied through Shop.ApplyFicha, which supplies the message. A
                // season pass syncs its rewards, and anything else gets a generic success line.
                ShopMsg = it != null && it.ficha && gm != null ? Shop.ApplyFicha(gm, item, beast)
                    : pase ? L.T("¡Listo! Ya tienes el pase de temporada: te llega lo de los niveles que ya alcanzaste.")
                    : L.T("¡Listo! ") + (it != null ? L.T(it.name) : item) + L.T(" ya es tuyo.");
                if (pase && gm != null) SeasonPass.Sync(gm, false);
                Sfx.Play2D(Sfx.LevelUp, 0.7f);
                // The game is saved locally after the purchase is applied.
                if (gm != null) gm.Save();
            }
            else if (code == 402)
            {
                ShopMsg = L.T("No te alcanzan las Shadow.");
                StartCoroutine(FetchShop());
            }
            else if (code == 0 || code >= 500)
            {
                ShopMsg = L.T("No pude confirmar la operación. Revisa tu saldo antes de reintentar.");
                StartCoroutine(FetchShop());
            }
            else
            {
                ErrorResp e = Parse<ErrorResp>(text);
                ShopMsg = e != null && !string.IsNullOrEmpty(e.error) ? L.T(e.error) : L.T("No se pudo comprar. No se cobró nada.");
            }
        }

        // ---- Ciclo ----------------------------------------------------------------
        private void Update()
        {
            GameManager gm = GameManager.Instance;
            // Nothing runs while logged out, in conflict or while a choice is pending. Each branch
            // below starts at most one coroutine and returns.
            if (gm == null || !LoggedIn || conflict || askCloud != null || askFirstUpload) return;
            if (Status == State.Busy) return;
            // Retries at most once a minute while offline or while the server address is unknown.
            if (Status == State.Offline || supaUrl == null)
            {
                if (Time.unscaledTime >= nextRetry)
                {
                    nextRetry = Time.unscaledTime + 60f;
                    StartCoroutine(RetrySync());
                    return;
                }
            }
            // On the title screen a clean, synced save is rechecked every 20 seconds, so a save
            // made on another machine is noticed.
            if (gm.InTitle && Status == State.Synced && !dirty && !firstDeclined && Time.unscaledTime >= nextTitleCheck)
            {
                nextTitleCheck = Time.unscaledTime + 20f;
                StartCoroutine(Sync(true));
                return;
            }
            if (wantTickets && Time.unscaledTime >= nextRefill)
            {
                nextRefill = Time.unscaledTime + 30f;
                StartCoroutine(RefillTickets());
            }
            // Uploads at most once every UploadEvery seconds while there are unsent changes.
            if (dirty && Time.unscaledTime >= nextUpload)
            {
                nextUpload = Time.unscaledTime + UploadEvery;
                StartCoroutine(Upload(false));
            }
        }

        private void OnApplicationQuit()
        {
            // The game is saved locally on quit whenever the guard passes, even if nothing is
            // uploaded afterwards.
            if (!LoggedIn || conflict || askCloud != null || GameManager.Instance == null) return;
            GameManager.Instance.SaveOnQuit();
            if (GameManager.SaveBlocked || cloudNewer || Distrust || firstDeclined) return;
            // The quit path needs unsent changes and usable auth. With only an access token, it
            // must be more than 10 seconds from expiry, because no refresh is attempted here.
            if (!dirty || !HasAuth || string.IsNullOrEmpty(gameToken) && NowUnix() > accessExpires - 10) return;
            string json = LocalJson();
            // Skipped when the JSON still matches the hash stored at the last sync.
            if (Hash(json) == PlayerPrefs.GetString(Key("hash"), "")) return;
            // Loot reports go first, and a failed send skips the rest so the save never arrives
            // ahead of them.
            if (!SendUsosNow()) return;
            ClosePacket();
            EventoLote pend = LoadPending();
            if (pend.eventos.Count > 0)
            {
                // More than 300 pending packets would not fit in one request, so the save is not
                // sent on quit.
                if (pend.eventos.Count > 300) return;
                UnityWebRequest ev = EventsRequest(pend);
                UnityWebRequestAsyncOperation evOp = ev.SendWebRequest();
                float evUntil = Time.realtimeSinceStartup + 3f;
                while (!evOp.isDone && Time.realtimeSinceStartup < evUntil) System.Threading.Thread.Sleep(20);
                bool evOk = evOp.isDone && ev.responseCode == 200;
                ev.Dispose();
                if (!evOk) return;
                // The whole queue went in one request, so the whole key is deleted on success.
                PlayerPrefs.DeleteKey(PendKey);
                PlayerPrefs.Save();
            }
            UnityWebRequest req = PutRequest(json, KnownRev);
            UnityWebRequestAsyncOperation op = req.SendWebRequest();
            float until = Time.realtimeSinceStartup + 4f;
            while (!op.isDone && Time.realtimeSinceStartup < until) System.Threading.Thread.Sleep(20);
            if (op.isDone && req.responseCode == 200)
            {
                PutResp r = Parse<PutResp>(req.downloadHandler.text);
                // The revision and hash are stored only when the response parses; otherwise the
                // next launch compares against the old ones.
                if (r != null) Remember(r.rev, json);
            }
            req.Dispose();
        }

        private IEnumerator RetrySync()
        {
            yield return EnsureConfig();
            if (supaUrl == null) yield break;
            // Passes startup as true only on the title screen, so a silent adoption can only
            // happen there.
            yield return Sync(GameManager.Instance != null && GameManager.Instance.InTitle);
        }

        // ---- Sincronizar ----------------------------------------------------------
        private IEnumerator Sync(bool startup)
        {
            // Clearing the declined flag lets this Sync ask about the first upload again.
            firstDeclined = false;
            SetStatus(State.Busy, L.T("Revisando tu partida en la nube…"));
            CloudResp cloud = null;
            yield return CallApi("GET", "/api/mb/save", null, (code, text) =>
            {
                if (code == 200) cloud = Parse<CloudResp>(text);
            });
            // A failed fetch leaves the local save untouched.
            if (cloud == null)
            {
                // Busy is overwritten only if still set. CallApi may already have set a more specific
                // status, such as no account or an expired session.
                if (Status == State.Busy) SetStatus(State.Offline, L.T("No se pudo revisar la nube; se reintenta solo."));
                yield break;
            }
            // The verified set is replaced with the server's full list whenever it is present.
            SetVerified(cloud.verificadas);
            GameManager gm = GameManager.Instance;
            cloudNewer = false;
            // A local save that could not be read, or came from a newer version, stops both
            // directions.
            if (GameManager.SaveBlocked)
            {
                SetStatus(State.Error, GameManager.SaveIsNewer
                    ? L.T("La partida de esta compu es de una versión más nueva del juego: no se sube ni se baja nada. Actualiza el juego.")
                    : L.T("No pude leer la partida de esta compu: no se sube ni se baja nada. Cierra el juego y vuelve a abrirlo."));
                yield break;
            }
            string json = LocalJson();
            // A local save counts only if it has at least one beast.
            bool hasLocal = gm.Profile.beasts != null && gm.Profile.beasts.Count > 0;
            int known = KnownRev;
            // changed compares the current JSON with the hash stored at the last successful sync.
            bool changed = Hash(json) != PlayerPrefs.GetString(Key("hash"), "");
            bool distrust = Distrust;
            // The account has no save. With no local beasts, only the revision is stored. If this
            // machine never synced (-1), the player is asked. Otherwise the local save is
            // uploaded.
            if (string.IsNullOrEmpty(cloud.save))
            {
                if (!hasLocal)
                {
                    Remember(cloud.rev, null);
                    SetStatus(State.Synced, L.T("Conectado. Tu cuenta aún no tiene partida guardada."));
                    yield break;
                }
                if (known < 0)
                {
                    askFirstUpload = true;
                    askLocalInfo = Describe(gm.Profile);
                    SetStatus(State.Ask, "");
                    yield break;
                }
                yield return Upload(true);
                yield break;
            }
            PlayerProfile remote = Parse<PlayerProfile>(cloud.save);
            // A cloud save in a newer format blocks syncing until the game is updated.
            if (remote != null && remote.version > GameVersion.SaveFormat)
            {
                cloudNewer = true;
                SetStatus(State.Error, L.T("La partida de tu cuenta es de una versión más nueva del juego. Actualiza el juego: desde esta versión no se sube ni se baja nada."));
                yield break;
            }
            bool hasRemote = remote != null && remote.beasts != null && remote.beasts.Count > 0;
            // Same revision, a trusted local save, and not the case of an empty local save against
            // a cloud save with beasts. For example, known 7, cloud 7 and a changed local save
            // upload; an unchanged one just reports synced.
            if (cloud.rev == known && !distrust && (hasLocal || !hasRemote))
            {
                if (changed) yield return Upload(true);
                else SetStatus(State.Synced, L.T("Tu partida está al día en la nube."));
                yield break;
            }
            // The cloud save is adopted without asking only on the title screen at startup, and
            // only when there are no local beasts or the local save is trusted and unchanged since
            // a known sync. For example, known 7, cloud 9 and an unchanged local save adopt
            // revision 9.
            if ((!hasLocal || known >= 0 && !changed && !distrust) && startup && gm.InTitle)
            {
                Adopt(cloud);
                yield break;
            }
            // Every other case shows the choice dialog. conflict is cleared because the dialog now
            // decides.
            askCloud = cloud;
            askCloudInfo = (remote != null ? Describe(remote) : L.T("partida guardada")) + Origin(cloud);
            askLocalInfo = hasLocal ? Describe(gm.Profile) : L.T("sin partida");
            conflict = false;
            SetStatus(State.Ask, "");
        }

        private IEnumerator Upload(bool force)
        {
            GameManager gm = GameManager.Instance;
            // Non-forced uploads come from Update. They respect the refusal of the first upload
            // and, below, distrust and an unchanged hash.
            if (gm == null || GameManager.SaveBlocked || cloudNewer || !force && firstDeclined) yield break;
            if (!force && Distrust)
            {
                if (Status != State.Ask && Status != State.Busy)
                    SetStatus(State.Ask, L.T("La partida de esta compu se dañó o se perdió: no se sube sola. Cierra el juego y vuelve a abrirlo para elegir cuál dejar."));
                yield break;
            }
            // Outside the title screen the game is saved locally first.
            if (!gm.InTitle) gm.Save();
            string json = LocalJson();
            if (!force && Hash(json) == PlayerPrefs.GetString(Key("hash"), ""))
            {
                dirty = false;
                yield break;
            }
            // dirty is cleared before the network steps, so changes made during the upload set it
            // again and go out next cycle.
            dirty = false;
            SetStatus(State.Busy, L.T("Subiendo tu partida…"));
            // The known revision is read before any wait; an unknown revision (-1) is sent as 0.
            int rev = Math.Max(0, KnownRev);
            yield return EnsureToken();
            if (!HasAuth)
            {
                dirty = true;
                if (Status == State.Busy)
                    SetStatus(LoggedIn ? State.Offline : State.NoAccount, LoggedIn ? L.T("Sin conexión: se sube cuando vuelva el internet.") : L.T("Inicia sesión para guardar en la nube."));
                yield break;
            }
            bool sent = false;
            // Loot reports, then event packets, must both be fully accepted before the save is
            // sent.
            yield return SendUsos(ok => sent = ok);
            if (sent) yield return SendEvents(ok => sent = ok);
            if (!sent)
            {
                dirty = true;
                if (Status == State.Busy) SetStatus(State.Offline, L.T("Sin conexión: se sube cuando vuelva el internet."));
                yield break;
            }
            using (UnityWebRequest req = PutRequest(json, rev))
            {
                yield return req.SendWebRequest();
                NoteServerTime(req);
                if (req.responseCode == 200)
                {
                    PutResp r = Parse<PutResp>(req.downloadHandler.text);
                    if (r != null) Remember(r.rev, json);
                    SetStatus(State.Synced, L.T("Guardado en la nube · ") + DateTime.Now.ToString("HH:mm"));
                    // After a successful upload the ticket stash is topped up on the next eligible
                    // Update.
                    wantTickets = true;
                }
                else if (req.responseCode == 409)
                {
                    // A 409 means another machine saved a newer revision. On the title screen,
                    // with a readable body, Sync runs again to show the choice. During play, the
                    // message is shown and uploads stay paused by conflict.
                    conflict = true;
                    CloudResp c = Parse<CloudResp>(req.downloadHandler.text);
                    SetStatus(State.Ask, L.T("Tu partida se guardó desde otra compu. Cierra el juego y vuelve a abrirlo para elegir cuál dejar."));
                    if (gm.InTitle && c != null)
                    {
                        conflict = false;
                        yield return Sync(false);
                    }
                    else
                    {
                        gm.Toast(Message, 7f);
                    }
                }
                else if (req.responseCode == 401)
                {
                    dirty = true;
                    SessionRejected();
                }
                else
                {
                    dirty = true;
                    SetStatus(State.Offline, L.T("Sin conexión: se sube cuando vuelva el internet."));
                }
            }
        }

        private void Adopt(CloudResp cloud)
        {
            GameManager gm = GameManager.Instance;
            // Only the title screen can swap saves; anywhere else the player is told to restart.
            if (gm == null || !gm.InTitle)
            {
                SetStatus(State.Ask, L.T("Cierra el juego y vuelve a abrirlo para cambiar de partida."));
                return;
            }
            PlayerProfile p = Parse<PlayerProfile>(cloud.save);
            if (p == null)
            {
                SetStatus(State.Error, L.T("La partida de la nube está dañada; se queda la de esta compu."));
                return;
            }
            if (p.version > GameVersion.SaveFormat)
            {
                cloudNewer = true;
                SetStatus(State.Error, L.T("La partida de tu cuenta es de una versión más nueva del juego. Actualiza el juego."));
                return;
            }
            // Nothing is remembered if the import fails, so the local save and its revision stay
            // as they were.
            if (!gm.ImportJson(cloud.save))
            {
                SetStatus(State.Error, L.T("No pude escribir en esta compu la partida de tu cuenta; se queda la de aquí."));
                return;
            }
            // LocalJson() is hashed after the import, not cloud.save, so the stored hash matches
            // what later comparisons compute.
            Remember(cloud.rev, LocalJson());
            SetStatus(State.Synced, L.T("Partida bajada de tu cuenta. Reiniciando…"));
            Restarting = true;
            StartCoroutine(Restart());
        }

        private IEnumerator Restart()
        {
            // Waits 1.2 seconds of real time so the message can be seen, then starts a new copy of
            // the executable and quits. If the launch fails, the game stays open with a
            // manual-restart message.
            yield return new WaitForSecondsRealtime(1.2f);
            try
            {
                System.Diagnostics.Process.Start(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            }
            catch (Exception e)
            {
                Debug.LogWarning(e.Message);
                Message = L.T("Partida bajada. Cierra y vuelve a abrir el juego.");
                yield break;
            }
            Application.Quit();
        }

        // ---- Sesión y red ---------------------------------------------------------
        private IEnumerator EnsureConfig()
        {
            // Fetched once per session; on failure supaUrl stays null, which callers treat as
            // offline. Trailing slashes are trimmed so paths join cleanly.
            if (supaUrl != null) yield break;
            using (UnityWebRequest req = UnityWebRequest.Get(Api + "/api/config"))
            {
                req.timeout = 12;
                yield return req.SendWebRequest();
                NoteServerTime(req);
                if (req.responseCode != 200) yield break;
                ConfigResp c = Parse<ConfigResp>(req.downloadHandler.text);
                if (c != null && !string.IsNullOrEmpty(c.supabaseUrl))
                {
                    supaUrl = c.supabaseUrl.TrimEnd('/');
                    supaKey = c.supabaseKey;
                }
            }
        }

        private static void ReadSiteSession()
        {
        }

        private IEnumerator EnsureToken()
        {
            // A device token needs no refresh. An access token valid for at least 60 more seconds
            // is reused. With no refresh token, the access token is dropped. Otherwise it is
            // refreshed.
            if (!string.IsNullOrEmpty(gameToken)) yield break;
            if (OnSite) ReadSiteSession();
            if (!string.IsNullOrEmpty(accessToken) && NowUnix() < accessExpires - 60) yield break;
            if (string.IsNullOrEmpty(refreshToken))
            {
                accessToken = null;
                yield break;
            }
            yield return EnsureConfig();
            if (supaUrl == null) yield break;
            yield return Auth("refresh_token", "{\"refresh_token\":" + Quote(refreshToken) + "}", null);
        }

        private IEnumerator Auth(string grant, string json, Action<string> onError)
        {
            // grant selects the flow: "password" from Login, "refresh_token" from EnsureToken.
            using (UnityWebRequest req = new UnityWebRequest(supaUrl + "/auth/v1/token?grant_type=" + grant, "POST"))
            {
                req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                req.SetRequestHeader("apikey", supaKey);
                req.timeout = 15;
                yield return req.SendWebRequest();
                TokenResp t = Parse<TokenResp>(req.downloadHandler.text);
                if (req.responseCode == 200 && t != null && !string.IsNullOrEmpty(t.access_token))
                {
                    accessToken = t.access_token;
                    refreshToken = t.refresh_token;
                    // Falls back to now plus expires_in when no absolute expiry comes back, so
                    // expires_in 3600 means one hour from now.
                    accessExpires = t.expires_at > 0 ? t.expires_at : NowUnix() + t.expires_in;
                    if (t.user != null)
                    {
                        userId = t.user.id;
                        if (!string.IsNullOrEmpty(t.user.email)) Email = t.user.email;
                    }
                    if (!OnSite)
                    {
                        SaveToken(RefreshTokenKey, refreshToken);
                        PlayerPrefs.SetString("mb_cloud_email", Email);
                        PlayerPrefs.SetString("mb_cloud_uid", userId ?? "");
                        PlayerPrefs.Save();
                    }
                }
                else if (req.responseCode == 400 || req.responseCode == 401)
                {
                    if (grant == "refresh_token")
                    {
                        ForgetSession();
                        SetStatus(State.NoAccount, L.T("Tu sesión venció. Vuelve a iniciar sesión."));
                    }
                    onError?.Invoke(grant == "password" ? L.T("Correo o contraseña incorrectos.") : L.T("Tu sesión venció."));
                }
                else
                {
                    onError?.Invoke(L.T("No hay conexión con el servidor. Inténtalo en un rato."));
                }
            }
        }

        private IEnumerator Login(string email, string pass)
        {
            loginBusy = true;
            loginMsg = L.T("Entrando…");
            yield return EnsureConfig();
            if (supaUrl == null)
            {
                loginBusy = false;
                loginMsg = L.T("No hay conexión con el servidor. Inténtalo en un rato.");
                yield break;
            }
            string err = null;
            yield return Auth("password", "{\"email\":" + Quote(email.Trim()) + ",\"password\":" + Quote(pass) + "}", e => err = e);
            // The typed password is cleared after every attempt, whether it succeeded or not.
            fPass = "";
            loginBusy = false;
            // Success is judged by whether an access token is now present.
            if (string.IsNullOrEmpty(accessToken))
            {
                loginMsg = err ?? L.T("No se pudo entrar.");
                yield break;
            }
            loginMsg = "";
            showLogin = false;
            if (rpList != null) StartCoroutine(FetchBalance());
            yield return Sync(true);
        }

        private void Logout()
        {
            if (!string.IsNullOrEmpty(gameToken))
            {
                // Only device tokens are revoked on the server. The request is not awaited and
                // disposes of itself when it completes.
                UnityWebRequest req = new UnityWebRequest(Api + "/api/mb/salir", "POST");
                req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes("{}"));
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Authorization", AuthHeader);
                req.SetRequestHeader("Content-Type", "application/json");
                req.SendWebRequest().completed += _ => req.Dispose();
            }
            // The local session is forgotten at once. Cloud data and the local save stay as they
            // are.
            ForgetSession();
            SetStatus(State.NoAccount, L.T("Cerraste sesión. Tu partida sigue guardada en esta compu."));
        }

        private static void SessionRejected()
        {
            // A rejected device token ends the whole session. A rejected access token drops only
            // that token and keeps the refresh token for the next EnsureToken.
            if (!string.IsNullOrEmpty(gameToken))
            {
                ForgetSession();
                SetStatus(State.NoAccount, L.T("Esta compu se desconectó de tu cuenta. Vuelve a conectarla."));
                return;
            }
            accessToken = null;
            SetStatus(State.Error, L.T("Tu sesión venció. Vuelve a iniciar sesión."));
        }

        private static void ForgetSession()
        {
            // Clears tokens and stored identity, but not the per-account revision, hash, tickets
            // or loot kept under Key().
            gameToken = null;
            refreshToken = null;
            accessToken = null;
            accessExpires = 0;
            PlayerPrefs.DeleteKey(GameTokenKey);
            PlayerPrefs.DeleteKey(RefreshTokenKey);
            PlayerPrefs.DeleteKey("mb_cloud_email");
            PlayerPrefs.DeleteKey("mb_cloud_uid");
            PlayerPrefs.Save();
            Email = "";
        }

        private static byte[] TokenKeyBytes()
        {
            if (tokenKeyBytes != null) return tokenKeyBytes;
            string id = "";
            try { id = SystemInfo.deviceUniqueIdentifier; } catch { id = ""; }
            // An unreadable or unsupported device identifier falls back to an empty id, so the key
            // then depends only on the salt.
            if (string.IsNullOrEmpty(id) || id == "n/a" || id == SystemInfo.unsupportedIdentifier) id = "";
            using (SHA1 sha = SHA1.Create())
                tokenKeyBytes = sha.ComputeHash(Encoding.UTF8.GetBytes(id + TokenSalt));
            return tokenKeyBytes;
        }

        private static string Protect(string plain)
        {
            byte[] data = Encoding.UTF8.GetBytes(plain);
            byte[] key = TokenKeyBytes();
            // XORs with the 20-byte SHA-1 key repeated, then base64-encodes and prefixes the
            // result so LoadToken can tell it apart.
            for (int i = 0; i < data.Length; i++) data[i] ^= key[i % key.Length];
            return TokenPrefix + Convert.ToBase64String(data);
        }

        private static string Unprotect(string stored)
        {
            try
            {
                byte[] data = Convert.FromBase64String(stored.Substring(TokenPrefix.Length));
                byte[] key = TokenKeyBytes();
                for (int i = 0; i < data.Length; i++) data[i] ^= key[i % key.Length];
                // Any decoded byte outside printable ASCII (32..126), or bad base64, gives an
                // empty string, which callers treat as no session.
                for (int i = 0; i < data.Length; i++)
                    if (data[i] < 32 || data[i] > 126) return "";
                return Encoding.UTF8.GetString(data);
            }
            catch
            {
                return "";
            }
        }

        private static string LoadToken(string prefKey)
        {
            try
            {
                string stored = PlayerPrefs.GetString(prefKey, "");
                if (string.IsNullOrEmpty(stored)) return "";
                if (stored.StartsWith(TokenPrefix, StringComparison.Ordinal)) return Unprotect(stored);
                // A value without the prefix is stored back in protected form and returned as it
                // was.
                SaveToken(prefKey, stored);
                PlayerPrefs.Save();
                return stored;
            }
            catch (Exception e)
            {
                Debug.LogWarning("No se pudo leer la sesión guardada: " + e.Message);
                return "";
            }
        }

        private static void SaveToken(string prefKey, string token)
        {
            // An empty token deletes the key. Callers call PlayerPrefs.Save themselves.
            if (string.IsNullOrEmpty(token))
            {
                PlayerPrefs.DeleteKey(prefKey);
                return;
            }
            try
            {
                PlayerPrefs.SetString(prefKey, Protect(token));
            }
            catch (Exception e)
            {
                Debug.LogWarning("No se pudo guardar la sesión: " + e.Message);
            }
        }

        private static void NoteServerTime(UnityWebRequest req)
        {
            try
            {
                // Only responses that actually arrived are used; a status of 0 or a missing Date
                // header changes nothing.
                if (req == null || req.responseCode <= 0) return;
                string date = req.GetResponseHeader("Date");
                if (string.IsNullOrEmpty(date)) return;
                CultureInfo inv = CultureInfo.InvariantCulture;
                DateTimeStyles styles = DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal;
                DateTime t;
                // Parses the RFC 1123 form first, then a looser invariant parse, with both read as
                // UTC.
                if (!DateTime.TryParseExact(date.Trim(), "r", inv, styles, out t) && !DateTime.TryParse(date, inv, styles, out t)) return;
                string age = req.GetResponseHeader("Age");
                int secs;
                // A positive Age under one year is added, so a Date of 12:00:00 with Age 30 gives
                // 12:00:30.
                if (!string.IsNullOrEmpty(age) && int.TryParse(age.Trim(), NumberStyles.Integer, inv, out secs) && secs > 0 && secs < 31536000)
                    t = t.AddSeconds(secs);
                GameClock.SetServerTime(t);
            }
            catch
            {
            }
        }

        private IEnumerator CallApi(string method, string path, string json, Action<long, string> done)
        {
            // With no usable auth, status becomes NoAccount and done is never called, so callers
            // start with defaults such as code 0.
            yield return EnsureToken();
            if (!HasAuth)
            {
                if (Status != State.NoAccount) SetStatus(State.NoAccount, L.T("Inicia sesión para guardar en la nube."));
                yield break;
            }
            using (UnityWebRequest req = new UnityWebRequest(Api + path, method))
            {
                if (json != null) req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Authorization", AuthHeader);
                req.SetRequestHeader("Content-Type", "application/json");
                req.timeout = 20;
                yield return req.SendWebRequest();
                NoteServerTime(req);
                // Status is updated before done runs, so callbacks and later checks of Status
                // already see offline or the rejected session.
                if (req.result == UnityWebRequest.Result.ConnectionError || req.responseCode == 0)
                    SetStatus(State.Offline, L.T("Sin conexión: tu partida se guarda en esta compu y se sube al volver."));
                else if (req.responseCode == 401)
                    SessionRejected();
                else if (req.responseCode >= 500)
                    SetStatus(State.Offline, L.T("El servidor no responde; se reintenta solo."));
                done(req.responseCode, req.downloadHandler.text);
            }
        }

        private static UnityWebRequest PutRequest(string json, int rev)
        {
            // rev is clamped at 0, and build reports the demo or the full game.
            PutBody body = new PutBody
            {
                rev = Math.Max(0, rev),
                save = json,
                version = GameVersion.Text,
                build = Content.IsDemo ? "demo" : "completa",
                plataforma = Platform,
                registro = true
            };
            UnityWebRequest req = new UnityWebRequest(Api + "/api/mb/save", "PUT")
            {
                uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonUtility.ToJson(body))),
                downloadHandler = new DownloadHandlerBuffer()
            };
            req.SetRequestHeader("Authorization", AuthHeader);
            req.SetRequestHeader("Content-Type", "application/json");
            req.timeout = 25;
            return req;
        }

        /// <summary>
        /// Per-account pref key: Key("rev") for user id "abc" is "mb_cloud_rev_abc". With an empty
        /// user id the suffix is empty.
        /// </summary>
        private static string Key(string k) => "mb_cloud_" + k + "_" + userId;

        /// <summary>
        /// -1 means this account has never synced on this machine.
        /// </summary>
        private static int KnownRev => PlayerPrefs.GetInt(Key("rev"), -1);

        private static void Remember(int rev, string json)
        {
            // Records a successful sync: the revision, the hash of the JSON (empty when json is
            // null) and trust in the local save.
            PlayerPrefs.SetInt(Key("rev"), rev);
            PlayerPrefs.SetString(Key("hash"), json == null ? "" : Hash(json));
            PlayerPrefs.DeleteKey(DistrustKey);
            PlayerPrefs.Save();
            dirty = false;
            conflict = false;
        }

        private static string LocalJson() => JsonUtility.ToJson(GameManager.Instance.Profile);

        private static string Hash(string s)
        {
            // Base64 SHA-1 of the UTF-8 JSON, used only to compare for equality.
            using (SHA1 sha = SHA1.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(s)));
        }

        private static double NowUnix() => (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;

        private static string Quote(string s)
        {
            StringBuilder sb = new StringBuilder("\"");
            string v = s ?? "";
            for (int i = 0; i < v.Length; i++)
            {
                char ch = v[i];
                if (ch == '"' || ch == '\\') sb.Append('\\').Append(ch);
                else if (ch < ' ') sb.Append("\\u").Append(((int)ch).ToString("x4"));
                else sb.Append(ch);
            }
            return sb.Append('"').ToString();
        }

        private static T Parse<T>(string s) where T : class
        {
            // Returns null for empty text or when parsing throws, so callers only check for null.
            if (string.IsNullOrEmpty(s)) return null;
            try { return JsonUtility.FromJson<T>(s); } catch { return null; }
        }

        private static void SetStatus(State s, string msg)
        {
            Status = s;
            Message = msg ?? "";
        }

        private static string Describe(PlayerProfile p)
        {
            if (p == null || p.beasts == null) return L.T("sin partida");
            int max = 0;
            foreach (BeastData b in p.beasts) max = Mathf.Max(max, b.level);
            // Gives beast count, highest level and credits, for example "3 bestias · nivel máx. 12
            // · 500 créditos".
            return p.beasts.Count + (p.beasts.Count == 1 ? L.T(" bestia") : L.T(" bestias")) + L.T(" · nivel máx. ") + max + " · " + p.credits + L.T(" créditos");
        }

        private static string Origin(CloudResp c)
        {
            // Known platform codes get display names; any other code is shown as it stands.
            string from = c.plataforma == "windows" ? L.T("Windows") : c.plataforma == "itch" ? "itch.io" : c.plataforma == "web" ? L.T("la página") : c.plataforma;
            string when = "";
            DateTime d;
            // The timestamp is shown in local time as day/month hour:minute. An unparseable time
            // or an empty platform drops its part.
            if (DateTime.TryParse(c.updatedAt, null, DateTimeStyles.RoundtripKind, out d)) when = d.ToLocalTime().ToString("dd/MM HH:mm");
            return (string.IsNullOrEmpty(when) ? "" : L.T("\nGuardada el ") + when) + (string.IsNullOrEmpty(from) ? "" : L.T(" desde ") + from);
        }

        private string StatusLine()
        {
            // An explicit message wins; with none, only the synced state gets a default line.
            if (!string.IsNullOrEmpty(Message)) return Message;
            if (Status != State.Synced) return "";
            return L.T("Tu partida está al día en la nube.");
        }

        public static string MaskedEmail
        {
            get
            {
                if (string.IsNullOrEmpty(Email)) return L.T("tu cuenta");
                int at = Email.IndexOf('@');
                // Masks the part before '@', keeping its first two characters and everything from
                // '@' on. When '@' sits at index 2 or lower, or is missing, the address is
                // returned unmasked.
                if (at <= 2) return Email;
                return Email.Substring(0, 2) + "•••" + Email.Substring(at);
            }
        }

        // ---- Interfaz -------------------------------------------------------------
        private void OnGUI()
        {
            GameManager gm = GameManager.Instance;
            if (gm == null) return;
            // When the login form closes, keyboard focus is released so the text field stops
            // taking keys.
            if (wasLogin && !showLogin) GUIUtility.keyboardControl = 0;
            wasLogin = showLogin;
            bool box = gm.InTitle && !OptionsUI.IsOpen;
            bool modal = ModalOpen;
            if (!box && !modal) return;
            UIKit.Begin();
            GUI.depth = -50;
            if (box) DrawStatusBox();
            if (!modal) return;
            // At most one modal is drawn, in this priority: link, login, first upload, choice
            // (title only), repair.
            if (linkCode != null) DrawLink();
            else if (showLogin) DrawLogin();
            else if (askFirstUpload) DrawFirstUpload(gm);
            else if (askCloud != null && gm.InTitle) DrawChoice(gm);
            else if (rpList != null) DrawRepair(gm);
            // An invisible full-screen button drawn last takes clicks so they do not reach the
            // game behind the modal.
            GUI.Button(new Rect(0f, 0f, UIKit.W, UIKit.H), GUIContent.none, GUIStyle.none);
        }

        public static void BuyShadow(int falta)
        {
            GameManager gm = GameManager.Instance;
            // The game is saved locally before the browser opens. A negative amount is sent as 0.
            if (gm != null) gm.Save();
            falta = Mathf.Max(0, falta);
            Application.OpenURL(BuyShadowPage + falta);
            ShadowMsg = L.T("Se abrió la compra de Shadow en tu navegador. Cuando termines, vuelve y toca «Actualizar».");
        }

        public static void AskRepair(List<BeastData> list, bool thenRepairRestWithCredits = false)
        {
            if (I == null || list == null || list.Count == 0) return;
            // The list is copied so later changes by the caller do not alter the dialog.
            I.rpList = new List<BeastData>(list);
            I.rpCosts = new List<int>();
            I.rpPrice = 0;
            foreach (BeastData b in list)
            {
                // Each beast costs at least 1 credit, and the Shadow price is summed per beast.
                // For costs 120 and 80, the price is ShadowRepairPrice(120) +
                // ShadowRepairPrice(80).
                int cost = Mathf.Max(1, Progression.RepairCost(b));
                I.rpCosts.Add(cost);
                I.rpPrice += Progression.ShadowRepairPrice(cost);
            }
            I.rpThenCredits = thenRepairRestWithCredits;
            I.rpMsg = "";
            I.rpBusy = false;
            I.rpBalance = -1;
            if (LoggedIn) I.StartCoroutine(I.FetchBalance());
        }

        private IEnumerator FetchBalance()
        {
            rpBalance = -1;
            // Stays -2 unless a 200 arrives, including when CallApi finds no session and never
            // calls back.
            int bal = -2;
            yield return CallApi("GET", "/api/mb/estado", null, (code, text) =>
            {
                if (code == 200)
                {
                    EstadoResp e = Parse<EstadoResp>(text);
                    if (e != null) bal = e.shadow;
                }
            });
            rpBalance = bal;
        }

        private IEnumerator PayRepair()
        {
            rpBusy = true;
            rpMsg = L.T("Pagando…");
            GameManager gm = GameManager.Instance;
            // The list, costs and flag are taken before the request, so the payment and its
            // application use the same set even if the dialog changes while it waits.
            List<BeastData> list = rpList;
            List<int> costs = rpCosts;
            bool thenCredits = rpThenCredits;
            // Sends only the credit costs, for example {"costos":[120,80]}.
            string body = "{\"costos\":[" + string.Join(",", costs) + "]}";
            long code = 0;
            string text = null;
            yield return CallApi("POST", "/api/mb/reparar", body, (c, t) =>
            {
                code = c;
                text = t;
            });
            rpBusy = false;
            if (code == 200)
            {
                ReparoResp r = Parse<ReparoResp>(text);
                rpList = null;
                // The repair is applied with the amount the server reports as charged, or rpPrice
                // when the reply cannot be parsed. The dialog closes first.
                gm.RepairPaidWithShadow(list, r != null ? r.cobrado : rpPrice);
                if (thenCredits) gm.RepairAll();
            }
            else if (code == 402)
            {
                rpMsg = L.T("No te alcanzan las Shadow.");
                StartCoroutine(FetchBalance());
            }
            else if (code == 0 || code >= 500)
            {
                // With no status code or a 5xx, the charge may or may not have happened, so the
                // player is asked to check and the balance is reloaded. CallApi never calls back when
                // there is no usable token, which leaves code at 0 and lands here.
                rpMsg = L.T("No pude confirmar la operación. Revisa tu saldo antes de reintentar.");
                StartCoroutine(FetchBalance());
            }
            else
            {
                ErrorResp e = Parse<ErrorResp>(text);
                rpMsg = e != null && !string.IsNullOrEmpty(e.error) ? L.T(e.error) : L.T("No se pudo pagar. No se cobró nada.");
            }
        }

        private void OpenAccountLogin()
        {
            if (OnSite)
            {
                Application.OpenURL(AccountUrl + "?volver=" + UnityWebRequest.EscapeURL("https://mecabestias.studio.example/"));
            }
            else
            {
                showLogin = true;
                loginMsg = "";
                // Pre-fills the form with the remembered email.
                fEmail = Email;
            }
        }

        private void DrawRepair(GameManager gm)
        {
            Rect box = Modal(860f, 470f);
            float x = box.x + 50f;
            float y = box.y + 36f;
            float w = box.width - 100f;
            GUIStyle wrap = new GUIStyle(UIKit.Label) { wordWrap = true };
            Color shadowCol = new Color(0.75f, 0.6f, 1f);
            string who = rpList.Count == 1 ? rpList[0].DisplayName : rpList.Count + L.T(" bestias");
            GUI.Label(new Rect(x, y, w, 50f), L.T("<b>Reparar con Shadow</b>"), UIKit.Title);
            y += 60f;
            GUI.Label(new Rect(x, y, w, 60f), L.T("No te alcanzan los créditos para reparar a ") + UIKit.Col(who, UIKit.Accent) + L.T(".\nPuedes repararla") + (rpList.Count == 1 ? "" : "s") + L.T(" con ") + UIKit.Col("<b>" + rpPrice + L.T(" Shadow</b>"), shadowCol) + L.T(" de tu cuenta JalraTro."), wrap);
            y += 82f;
            if (!LoggedIn)
            {
                GUI.Label(new Rect(x, y, w, 60f), UIKit.Col(L.T("Las Shadow son de tu cuenta JalraTro: conéctala para usarlas (sirve con Google o con correo)."), Color.gray), wrap);
                y += 80f;
                if (GUI.Button(new Rect(x, y, 340f, 56f), L.T("<b>Conectar mi cuenta</b>"), UIKit.Button)) OpenAccountLogin();
                if (OnSite && GUI.Button(new Rect(x + 356f, y, 260f, 56f), L.T("Ya inicié sesión"), UIKit.Button))
                {
                    ReadSiteSession();
                    if (LoggedIn) StartCoroutine(FetchBalance());
                }
            }
            else if (rpBalance == -1)
            {
                GUI.Label(new Rect(x, y, w, 30f), UIKit.Col(L.T("Revisando tus Shadow…"), Color.gray), UIKit.Small);
            }
            else if (rpBalance == -2)
            {
                GUI.Label(new Rect(x, y, w, 30f), UIKit.Col(L.T("No se pudo revisar tu saldo (sin conexión)."), new Color(1f, 0.55f, 0.45f)), UIKit.Small);
                y += 50f;
                if (GUI.Button(new Rect(x, y, 260f, 56f), L.T("Reintentar"), UIKit.Button)) StartCoroutine(FetchBalance());
            }
            else
            {
                UIKit.Icon(new Rect(x, y, 30f, 30f), ArtLibrary.Get("icono_shadow"));
                GUI.Label(new Rect(x + 38f, y, w - 38f, 30f), L.T("Tienes ") + UIKit.Col("<b>" + rpBalance + L.T(" Shadow</b>"), shadowCol), UIKit.Label);
                y += 50f;
                // The pay button appears only when the balance covers the price. Otherwise the
                // shortfall is shown: price 15 with balance 9 shows 6 and passes 6 to BuyShadow.
                if (rpBalance >= rpPrice)
                {
                    GUI.enabled = !rpBusy;
                    if (GUI.Button(new Rect(x, y, 380f, 56f), L.T("<b>Pagar ") + rpPrice + L.T(" Shadow y reparar</b>"), UIKit.Button))
                        StartCoroutine(PayRepair());
                    GUI.enabled = true;
                }
                else
                {
                    GUI.Label(new Rect(x, y, w, 56f), UIKit.Col(L.T("Te faltan ") + (rpPrice - rpBalance) + L.T(" Shadow. Se compran con tarjeta, OXXO, Google Pay o Apple Pay en la ventana de JalraTro Studios (la misma de todos nuestros juegos)."), new Color(1f, 0.8f, 0.4f)), new GUIStyle(UIKit.Small) { wordWrap = true });
                    y += 64f;
                    GUI.enabled = !ShadowWindowOpen;
                    if (GUI.Button(new Rect(x, y, 300f, 56f), L.T("<b>Comprar Shadow</b>"), UIKit.Button))
                    {
                        BuyShadow(rpPrice - rpBalance);
                        rpMsg = ShadowMsg;
                    }
                    GUI.enabled = true;
                    if (GUI.Button(new Rect(x + 316f, y, 260f, 56f), L.T("Ya las compré"), UIKit.Button)) StartCoroutine(FetchBalance());
                }
            }
            if (GUI.Button(new Rect(box.xMax - 230f, box.yMax - 80f, 180f, 50f), L.T("Cancelar"), UIKit.Button))
            {
                rpList = null;
                rpMsg = "";
            }
            if (!string.IsNullOrEmpty(rpMsg))
                GUI.Label(new Rect(x, box.yMax - 76f, w - 200f, 40f), UIKit.Col(rpMsg, Color.white), new GUIStyle(UIKit.Small) { wordWrap = true });
        }

        private void DrawStatusBox()
        {
            float sw = UIKit.W;
            Rect box = new Rect(sw - 560f, 30f, 530f, 120f);
            GUI.Box(box, GUIContent.none, UIKit.Panel);
            float x = box.x + 20f;
            float y = box.y + 14f;
            float w = box.width - 40f;
            // Box buttons are disabled while any modal is open.
            GUI.enabled = !ModalOpen;
            if (LoggedIn)
            {
                GUI.Label(new Rect(x, y, w, 30f), L.T("<b>Cuenta JalraTro</b>  ") + UIKit.Col(string.IsNullOrEmpty(Email) ? L.T("conectada") : MaskedEmail, UIKit.Accent), UIKit.Label);
                GUI.Label(new Rect(x, y + 32f, w, 30f), UIKit.Col(StatusLine(), new Color(0.82f, 0.85f, 0.92f)), UIKit.Small);
                if (!OnSite && GUI.Button(new Rect(x + w - 190f, y + 64f, 190f, 34f), L.T("Cerrar sesión"), UIKit.Button)) Logout();
                // Retry is offered only while offline, and it runs a startup-style Sync.
                if (Status == State.Offline && GUI.Button(new Rect(x, y + 64f, 190f, 34f), L.T("Reintentar"), UIKit.Button)) StartCoroutine(Sync(true));
            }
            else
            {
                GUI.Label(new Rect(x, y, w, 30f), L.T("<b>Guarda tu partida en la nube</b>"), UIKit.Label);
                GUI.Label(new Rect(x, y + 32f, w, 30f), UIKit.Col(string.IsNullOrEmpty(Message) ? L.T("Con tu cuenta JalraTro la sigues en cualquier compu.") : Message, Color.gray), UIKit.Small);
                if (GUI.Button(new Rect(x, y + 64f, 240f, 34f), L.T("Iniciar sesión"), UIKit.Button)) OpenAccountLogin();
            }
            GUI.enabled = true;
        }

        private Rect Modal(float w, float h)
        {
            float sw = UIKit.W;
            float sh = UIKit.H;
            // Dims the whole screen and returns a centered panel of the requested size.
            UIKit.Fill(new Rect(0f, 0f, sw, sh), new Color(0f, 0f, 0f, 0.75f));
            Rect r = new Rect((sw - w) / 2f, (sh - h) / 2f, w, h);
            GUI.Box(r, GUIContent.none, UIKit.Panel);
            return r;
        }

        private void DrawLogin()
        {
            Rect box = Modal(760f, 640f);
            float x = box.x + 50f;
            float y = box.y + 36f;
            float w = box.width - 100f;
            GUI.Label(new Rect(x, y, w, 50f), L.T("<b>Iniciar sesión</b>"), UIKit.Title);
            y += 60f;
            GUI.Label(new Rect(x, y, w, 50f), UIKit.Col(L.T("Usa tu cuenta JalraTro (la misma de la página y de todos nuestros juegos)."), Color.gray), new GUIStyle(UIKit.Small) { wordWrap = true });
            y += 44f;
            GUI.enabled = !loginBusy;
            if (GUI.Button(new Rect(x, y, w, 56f), L.T("<b>Conectar con un código</b>  ") + UIKit.Col(L.T("(recomendado · sirve con Google)"), UIKit.Accent), UIKit.Button))
                StartCoroutine(StartLink());
            GUI.enabled = true;
            y += 70f;
            GUI.Label(new Rect(x, y, w, 30f), UIKit.Col(L.T("O entra con tu correo y contraseña (la contraseña no se guarda en esta compu):"), Color.gray), UIKit.Small);
            y += 40f;
            GUIStyle field = new GUIStyle(GUI.skin.textField) { fontSize = UIKit.Label.fontSize, padding = new RectOffset(12, 12, 8, 8) };
            GUI.Label(new Rect(x, y, w, 28f), L.T("Correo"), UIKit.Small);
            y += 28f;
            GUI.SetNextControlName("mb_email");
            fEmail = GUI.TextField(new Rect(x, y, w, 46f), fEmail ?? "", 120, field);
            y += 58f;
            GUI.Label(new Rect(x, y, w, 28f), L.T("Contraseña"), UIKit.Small);
            y += 28f;
            fPass = GUI.PasswordField(new Rect(x, y, w, 46f), fPass ?? "", '•', 120, field);
            y += 62f;
            // Enter submits. The bitwise | keeps the button drawn even on the frame Enter is
            // pressed.
            bool enter = Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter);
            GUI.enabled = !loginBusy;
            // Requires an '@' in the email and a non-empty password, and ignores input while a
            // login is running.
            if ((GUI.Button(new Rect(x, y, 240f, 50f), L.T("<b>Entrar</b>"), UIKit.Button) | enter) && !loginBusy && fEmail.Contains("@") && fPass.Length > 0)
                StartCoroutine(Login(fEmail, fPass));
            if (GUI.Button(new Rect(x + 256f, y, 220f, 50f), L.T("Crear cuenta"), UIKit.Button))
                Application.OpenURL(AccountUrl);
            if (GUI.Button(new Rect(x + w - 150f, y, 150f, 50f), L.T("Cancelar"), UIKit.Button))
            {
                showLogin = false;
                fPass = "";
            }
            GUI.enabled = true;
            y += 62f;
            if (!string.IsNullOrEmpty(loginMsg))
            {
                GUI.Label(new Rect(x, y, w, 30f), UIKit.Col(loginMsg, loginBusy ? Color.white : new Color(1f, 0.55f, 0.45f)), UIKit.Small);
                return;
            }
            GUI.Label(new Rect(x, y, w, 30f), UIKit.Col(L.T("¿Entras con Google o la olvidaste? En la página usa \"Olvidé mi contraseña\" con tu correo."), Color.gray), UIKit.Small);
        }

        private void DrawFirstUpload(GameManager gm)
        {
            Rect box = Modal(820f, 360f);
            float x = box.x + 50f;
            float y = box.y + 36f;
            float w = box.width - 100f;
            GUI.Label(new Rect(x, y, w, 50f), L.T("<b>¿Subir esta partida a tu cuenta?</b>"), UIKit.Title);
            y += 64f;
            GUI.Label(new Rect(x, y, w, 70f), L.T("Tu cuenta todavía no tiene partida de MecaBestias.\nEn esta compu: ") + UIKit.Col(askLocalInfo, UIKit.Accent), new GUIStyle(UIKit.Label) { wordWrap = true });
            y += 100f;
            if (GUI.Button(new Rect(x, y, 320f, 56f), L.T("<b>Sí, subirla</b>"), UIKit.Button))
            {
                askFirstUpload = false;
                // Forced, so it skips the throttle and the hash check.
                StartCoroutine(Upload(true));
            }
            if (GUI.Button(new Rect(x + 340f, y, 320f, 56f), L.T("Todavía no"), UIKit.Button))
            {
                askFirstUpload = false;
                // Declining forgets the known revision, so the next Sync sees -1 and asks again
                // instead of uploading.
                firstDeclined = true;
                SetStatus(State.Synced, L.T("Tu partida no se subió. Puedes subirla al volver a entrar."));
                ForgetRevOnly();
            }
        }

        private void DrawChoice(GameManager gm)
        {
            Rect box = Modal(980f, 470f);
            float x = box.x + 50f;
            float y = box.y + 36f;
            float w = box.width - 100f;
            GUI.Label(new Rect(x, y, w, 50f), L.T("<b>Tienes dos partidas distintas</b>"), UIKit.Title);
            y += 60f;
            GUI.Label(new Rect(x, y, w, 30f), UIKit.Col(L.T("Elige cuál quieres seguir jugando. La otra se reemplaza."), Color.gray), UIKit.Small);
            y += 44f;
            float half = (w - 30f) / 2f;
            GUIStyle wrap = new GUIStyle(UIKit.Label) { wordWrap = true };
            GUI.Box(new Rect(x, y, half, 170f), GUIContent.none, UIKit.Panel);
            GUI.Label(new Rect(x + 16f, y + 12f, half - 32f, 150f), L.T("<b>En tu cuenta</b>\n") + askCloudInfo, wrap);
            GUI.Box(new Rect(x + half + 30f, y, half, 170f), GUIContent.none, UIKit.Panel);
            GUI.Label(new Rect(x + half + 46f, y + 12f, half - 32f, 150f), L.T("<b>En esta compu</b>\n") + askLocalInfo, wrap);
            y += 190f;
            // Choosing the cloud save adopts it, which only succeeds on the title screen.
            if (GUI.Button(new Rect(x, y, half, 56f), L.T("<b>Usar la de mi cuenta</b>"), UIKit.Button))
            {
                CloudResp c = askCloud;
                askCloud = null;
                Adopt(c);
            }
            if (GUI.Button(new Rect(x + half + 30f, y, half, 56f), L.T("<b>Usar la de esta compu</b>"), UIKit.Button))
            {
                CloudResp c = askCloud;
                askCloud = null;
                // Choosing the local save stores the cloud revision as known, so the forced PUT
                // carries the current revision and replaces the cloud save.
                PlayerPrefs.SetInt(Key("rev"), c.rev);
                PlayerPrefs.Save();
                StartCoroutine(Upload(true));
            }
        }

        private static void ForgetRevOnly()
        {
            PlayerPrefs.DeleteKey(Key("rev"));
            PlayerPrefs.Save();
        }

        // ---- Verificadas y boletos ------------------------------------------------
        private static HashSet<string> Verified()
        {
            // Cached per account: a different user id reloads the set from that account's key.
            if (verified != null && verifiedFor == userId) return verified;
            verified = new HashSet<string>();
            verifiedFor = userId;
            try
            {
                VerList l = JsonUtility.FromJson<VerList>(PlayerPrefs.GetString(Key("ver"), ""));
                if (l != null) verified.UnionWith(l.v);
            }
            catch { }
            return verified;
        }

        private static void SaveVerified()
        {
            PlayerPrefs.SetString(Key("ver"), JsonUtility.ToJson(new VerList { v = new List<string>(Verified()) }));
            PlayerPrefs.Save();
        }

        public static bool IsVerified(string uid)
        {
            // Needs a session, a known user id and a non-empty uid in the set.
            return LoggedIn && !string.IsNullOrEmpty(userId) && !string.IsNullOrEmpty(uid) && Verified().Contains(uid);
        }

        private static void SetVerified(List<string> all)
        {
            // A missing list or unknown user leaves the set as it is; otherwise it is replaced
            // completely by the server's list.
            if (all == null || string.IsNullOrEmpty(userId)) return;
            HashSet<string> set = Verified();
            set.Clear();
            set.UnionWith(all);
            SaveVerified();
        }

        private static string StashKey => Key("boletos");
        private static string UsosKey => Key("usos");

        private static TicketList LoadStash()
        {
            TicketList l = null;
            try { l = JsonUtility.FromJson<TicketList>(PlayerPrefs.GetString(StashKey, "")); } catch { }
            return l ?? new TicketList();
        }

        private static void SaveStash(TicketList l)
        {
            PlayerPrefs.SetString(StashKey, JsonUtility.ToJson(l));
            PlayerPrefs.Save();
        }

        private static UsoLote LoadUsos()
        {
            UsoLote l = null;
            try { l = JsonUtility.FromJson<UsoLote>(PlayerPrefs.GetString(UsosKey, "")); } catch { }
            return l ?? new UsoLote();
        }

        private static void SaveUsos(UsoLote l)
        {
            PlayerPrefs.SetString(UsosKey, JsonUtility.ToJson(l));
            PlayerPrefs.Save();
        }

        public static Ticket TakeTicket()
        {
            // Hands out tickets first in, first out. The removal is saved at once so a ticket is
            // not handed out twice.
            if (!Enabled || !LoggedIn || string.IsNullOrEmpty(userId)) return null;
            TicketList l = LoadStash();
            if (l.boletos.Count == 0) return null;
            Ticket t = l.boletos[0];
            l.boletos.RemoveAt(0);
            SaveStash(l);
            // Below 8 tickets left, a refill is requested.
            if (l.boletos.Count < 8 && I != null) I.wantTickets = true;
            return t;
        }

        public static void ReportLoot(Ticket t, string modo, int min, int pity, int bono, int lim, int extra, ForgedWeapon w)
        {
            // Queued persistently under the account's key and sent before the next save upload.
            // rareza is -1 when no weapon dropped.
            if (t == null) return;
            GameManager gm = GameManager.Instance;
            UsoLote l = LoadUsos();
            l.usos.Add(new Uso
            {
                serial = t.serial,
                modo = modo,
                min = min,
                pity = pity,
                bono = bono,
                lim = lim,
                extra = extra,
                ctx = gm != null ? Ctx(gm) : "",
                rareza = w != null ? w.rarity : -1,
                nivel = w != null ? w.level : 0,
                slot = w != null ? w.slot : 0
            });
            SaveUsos(l);
        }

        public static void ReportAscend(ForgedWeapon w)
        {
            // Only weapons already verified by the server are reported.
            if (w == null || !IsVerified(w.uid)) return;
            GameManager gm = GameManager.Instance;
            UsoLote l = LoadUsos();
            l.usos.Add(new Uso { serial = w.uid, modo = "ascenso", rareza = w.rarity, nivel = w.level, slot = w.slot, lim = 40, ctx = gm != null ? Ctx(gm) : "" });
            SaveUsos(l);
        }

        private IEnumerator RefillTickets()
        {
            // The flag is cleared first, so a failed refill waits until something requests tickets
            // again.
            wantTickets = false;
            if (!HasAuth || string.IsNullOrEmpty(userId)) yield break;
            // Nothing is fetched while 10 or more tickets remain. The request asks for 20.
            if (LoadStash().boletos.Count >= 10) yield break;
            using (UnityWebRequest req = new UnityWebRequest(Api + "/api/mb/boletos", "POST"))
            {
                req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes("{\"quiero\":20}"));
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Authorization", AuthHeader);
                req.SetRequestHeader("Content-Type", "application/json");
                req.timeout = 20;
                yield return req.SendWebRequest();
                if (req.responseCode != 200) yield break;
                TicketList l = Parse<TicketList>(req.downloadHandler.text);
                if (l == null) yield break;
                HashSet<string> used = new HashSet<string>();
                foreach (Uso u in LoadUsos().usos) used.Add(u.serial);
                // Serials already reported as used are dropped, and the stash is replaced by the
                // server's list.
                l.boletos.RemoveAll(t => used.Contains(t.serial));
                SaveStash(l);
            }
        }

        private IEnumerator SendUsos(Action<bool> done)
        {
            UsoLote pend = LoadUsos();
            while (pend.usos.Count > 0)
            {
                // Sends at most 150 reports per request, taken from the head of the queue.
                UsoLote lote = new UsoLote { usos = pend.usos.GetRange(0, Math.Min(150, pend.usos.Count)) };
                using (UnityWebRequest req = new UnityWebRequest(Api + "/api/mb/botin", "POST"))
                {
                    req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonUtility.ToJson(lote)));
                    req.downloadHandler = new DownloadHandlerBuffer();
                    req.SetRequestHeader("Authorization", AuthHeader);
                    req.SetRequestHeader("Content-Type", "application/json");
                    req.timeout = 20;
                    yield return req.SendWebRequest();
                    if (req.responseCode == 401)
                    {
                        SessionRejected();
                        done(false);
                        yield break;
                    }
                    if (Discardable(req.responseCode))
                    {
                        Debug.LogWarning("Botín rechazado (" + req.responseCode + "), se descarta: " + req.downloadHandler.text);
                    }
                    else
                    {
                        if (req.responseCode != 200)
                        {
                            done(false);
                            yield break;
                        }
                        BotinResp r = Parse<BotinResp>(req.downloadHandler.text);
                        if (r != null && r.seriales != null && r.seriales.Count > 0)
                        {
                            // Serials the server accepts are added to the verified set and saved.
                            Verified().UnionWith(r.seriales);
                            SaveVerified();
                        }
                    }
                }
                int removed;
                pend = RemoveSentUsos(lote.usos, out removed);
                // If none of the sent reports can be found again, the loop stops instead of
                // resending them.
                if (removed == 0)
                {
                    done(false);
                    yield break;
                }
            }
            done(true);
        }

        private static UsoLote RemoveSentUsos(List<Uso> sent, out int removed)
        {
            removed = 0;
            UsoLote l = LoadUsos();
            foreach (Uso s in sent)
            {
                // Each sent report removes one stored entry with the same serial, mode, rarity and
                // level.
                int i = l.usos.FindIndex(u => u.serial == s.serial && u.modo == s.modo && u.rareza == s.rareza && u.nivel == s.nivel);
                if (i >= 0)
                {
                    l.usos.RemoveAt(i);
                    removed++;
                }
            }
            SaveUsos(l);
            return l;
        }

        private static bool SendUsosNow()
        {
            // Quit-time version: one blocking request of up to three seconds. An empty queue
            // counts as sent, and more than 150 reports are not attempted.
            UsoLote l = LoadUsos();
            if (l.usos.Count == 0) return true;
            if (l.usos.Count > 150) return false;
            UnityWebRequest req = new UnityWebRequest(Api + "/api/mb/botin", "POST");
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonUtility.ToJson(l)));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Authorization", AuthHeader);
            req.SetRequestHeader("Content-Type", "application/json");
            UnityWebRequestAsyncOperation op = req.SendWebRequest();
            float until = Time.realtimeSinceStartup + 3f;
            while (!op.isDone && Time.realtimeSinceStartup < until) System.Threading.Thread.Sleep(20);
            bool ok = op.isDone && req.responseCode == 200;
            req.Dispose();
            if (ok)
            {
                // On success the whole loot queue is deleted, since all of it went in this single
                // request.
                PlayerPrefs.DeleteKey(UsosKey);
                PlayerPrefs.Save();
            }
            return ok;
        }
    }
}
