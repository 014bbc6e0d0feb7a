/*
 * Plays the game headless against a live in-process server to check sign-in, linking by code,
 * cloud-save sync and Shadow purchases. Each test starts a Studio, points a new GameRun at it
 * through MB_SERVER, plays a script of text commands, then checks the captures of its "screen"
 * steps, the local perfil.json, PlayerPrefs keys and the server's Store. Scripts are lazy
 * iterators, so a step that reads state (the code on screen, the player's position, the account's
 * revision) runs at that point of the play. The nested using blocks dispose the run before the
 * server, and Store is always read under Store.Lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using MecaBestias.Server;
using Microsoft.AspNetCore.Builder;
using UnityEngine;
using Xunit;
using static MecaBestias.Tests.PlayerSteps;

namespace MecaBestias.Tests
{
    /// <summary>
    /// The account, cloud-save and Shadow-shop jobs, each against its own server stand-in
    /// (stubs/Server) on a free loopback port, which the game reaches through MB_SERVER.
    /// </summary>
    public class CloudTests
    {
        /// <summary>
        /// The one password every Studio account is created with; SignIn and UploadFromElsewhere
        /// both use it, and only WrongPasswordLeavesTheGamePlayingOffline types another.
        /// </summary>
        const string Password = "secreto1";

        /// <summary>A server started for one test, with one new account on it.</summary>
        sealed class Studio : IDisposable
        {
            /// <summary>
            /// Field initializers run before the constructor body, so the server is already up when
            /// the constructor calls CreateAccount.
            /// </summary>
            readonly WebApplication app = StudioServer.Start();
            /// <summary>
            /// Store is reached statically, so accounts from other tests may be in it; the ten
            /// random hex characters keep this test's e-mail, and so Store.ByEmail, its own.
            /// </summary>
            public readonly string Email = "p" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.com";
            public readonly string AccountId;
            public string Address => StudioServer.Address(app);

            public Studio() { AccountId = StudioServer.CreateAccount(Email, Password); }

            /// <summary>The account as the server keeps it.</summary>
            public Account Account { get { lock (Store.Lock) return Store.ByEmail(Email); } }

            /// <summary>
            /// Called alone only by ServerDownLeavesTheGamePlayingOffline, so that the game's
            /// requests to Address fail; Dispose still runs at the end of that test.
            /// </summary>
            public void Stop() { app.StopAsync().GetAwaiter().GetResult(); }

            public void Dispose()
            {
                Stop();
                app.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }

            /// <summary>Another machine signs in to the account and uploads this save.</summary>
            public void UploadFromElsewhere(string save)
            {
                using (var http = new HttpClient { BaseAddress = new Uri(Address) })
                {
                    // The login request must carry this key as its apikey header, so it is read
                    // from /api/config first.
                    string key = JsonDocument.Parse(http.GetStringAsync("/api/config").GetAwaiter().GetResult()).RootElement.GetProperty("supabaseKey").GetString();
                    var login = new HttpRequestMessage(HttpMethod.Post, "/auth/v1/token?grant_type=password") { Content = Json(new { email = Email, password = Password }) };
                    login.Headers.Add("apikey", key);
                    // The access_token from the login answer is what authorizes the PUT below as a
                    // Bearer token.
                    string token = JsonDocument.Parse(http.SendAsync(login).GetAwaiter().GetResult().Content.ReadAsStringAsync().GetAwaiter().GetResult()).RootElement.GetProperty("access_token").GetString();
                    // rev 0 is the revision of a new account, which
                    // WrongPasswordLeavesTheGamePlayingOffline checks; after this upload the
                    // account is at revision 1, which
                    // TwoDifferentSavesAskAndEachAnswerKeepsItsSave relies on.
                    var put = new HttpRequestMessage(HttpMethod.Put, "/api/mb/save") { Content = Json(new { rev = 0, save, version = "1", build = "completa", plataforma = "web" }) };
                    put.Headers.Add("Authorization", "Bearer " + token);
                    // A refused upload fails the test here rather than later, as a missing
                    // two-saves prompt.
                    Assert.Equal(200, (int)http.SendAsync(put).GetAwaiter().GetResult().StatusCode);
                }
            }

            static StringContent Json(object o) => new StringContent(JsonSerializer.Serialize(o), Encoding.UTF8, "application/json");
        }

        /// <summary>A fresh game (Spanish chosen) pointed at the server.</summary>
        static GameRun NewRun(Studio studio)
        {
            var run = new GameRun();
            // Environment variables are process-wide; xUnit runs the tests of one class one after
            // another, so each test's address holds for its whole run. It is set before any Play
            // call.
            Environment.SetEnvironmentVariable("MB_SERVER", studio.Address);
            return run;
        }

        /// <summary>A saved game with one beast, as another session left it.</summary>
        static string SavedGame(int credits, int level, float hp = 1f)
        {
            // Example: SavedGame(0, 8, 0f), as the shop tests use it, gives 0 credits and one
            // astado at level 8 with no health left.
            var p = new PlayerProfile { credits = credits, firstRepairUsed = true };
            // A fresh uid on every call, so two saved games built here never share their beast.
            var b = new BeastData { uid = Guid.NewGuid().ToString("N"), speciesId = "astado", level = level, hpFraction = hp };
            p.beasts.Add(b);
            p.activeBeastUid = b.uid;
            // The same JSON goes into perfil.json through WriteSave and to the server through
            // UploadFromElsewhere, so local and account saves can be compared as text.
            return JsonUtility.ToJson(p);
        }

        /// <summary>
        /// Written before Play, so the game finds it at start as an existing local save.
        /// </summary>
        static void WriteSave(GameRun run, string json) => File.WriteAllText(Path.Combine(run.DataDir, "perfil.json"), json);

        /// <summary>The title's "Iniciar sesión" with e-mail and password.</summary>
        static IEnumerable<string> SignIn(string email, string password)
        {
            yield return "click Iniciar sesión";
            yield return "type " + email;
            // Tab moves the focus from the e-mail field to the password field.
            yield return "key Tab";
            yield return "type " + password;
            yield return "click Entrar";
            yield return "wait 5";
        }

        /// <summary>Asks for a link code, reads it off the screen and approves it on the page as the account.</summary>
        static IEnumerable<string> LinkByCode(Studio studio)
        {
            yield return "click Iniciar sesión";
            yield return "click Conectar con un código";
            yield return "wait 2";
            // Runs only after the "wait 2" above has been played. The "[label] " prefix is dropped
            // and the first line shaped like three letters or digits, a dash and three more is
            // taken; First throws if there is none, which fails the test.
            string code = GUIHost.ScreenLines().Select(l => l.Replace("[label] ", "")).First(l => Regex.IsMatch(l, "^[A-Z0-9]{3}-[A-Z0-9]{3}$"));
            // Approves the code on the server as this account; false, for a code the server
            // doesn't know, fails here.
            Assert.True(StudioServer.Approve(code, studio.Email));
            // The game asks every 3 s.
            yield return "wait 200";
        }

        /// <summary>On foot from the start to the hangar's terminal (steering the camera), then E.</summary>
        static IEnumerable<string> WalkToHangar()
        {
            GameManager gm = GameManager.Instance;
            yield return "hold W";
            for (int i = 0; i < 400; i++)
            {
                // Recomputed on every step, since the player has moved during the previous wait.
                Vector3 d = gm.World.terminalPos - gm.PlayerPosition;
                // The height difference is dropped, so only horizontal distance decides the 2.5
                // stop.
                d.y = 0f;
                if (d.magnitude < 2.5f) break;
                // Atan2(x, z) measures from +Z toward +X; for d = (1, 0, 1) the yaw is 45 degrees,
                // pointing the camera, and so W, straight at the terminal.
                gm.Cam.yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                yield return "wait 2";
            }
            // If 400 steps don't reach the terminal, W is still released and E pressed; the shop's
            // clicks and screens then fail the test's asserts.
            yield return "release W";
            yield return "key E";
            yield return "wait 2";
        }

        /// <summary>Signed in with a saved game (a beast out of action, no credits to repair it), into the hangar's shop.</summary>
        static IEnumerable<string> ToTheShop(Studio studio)
        {
            yield return "wait 60";
            foreach (string c in SignIn(studio.Email, Password)) yield return c;
            // A local save meeting an account with none brings the upload question; answering yes
            // puts the account in sync before the shop is used.
            yield return "click Sí, subirla";
            yield return "wait 3";
            yield return "click Continuar";
            yield return "wait 30";
            foreach (string c in WalkToHangar()) yield return c;
            yield return "click Tienda Shadow";
            yield return "wait 3";
            // This capture is Screen(0) in every test that starts with ToTheShop.
            yield return "screen";
        }

        [Fact]
        public void SignInWithEmailAndPasswordOnTheTitle()
        {
            using (var studio = new Studio())
            using (var run = NewRun(studio))
            {
                // Only the first two characters of the e-mail stay visible before the mask.
                string account = "[label] Cuenta JalraTro  " + studio.Email.Substring(0, 2) + "•••@example.com";
                run.Play(new[] { "wait 60" }.Concat(SignIn(studio.Email, Password)).Concat(new[] { "screen" }));
                var s = run.Screen();
                Assert.Contains(account, s);
                Assert.Contains("[label] Conectado. Tu cuenta aún no tiene partida guardada.", s);
                Assert.Contains("[button] Cerrar sesión", s);
                // mb_cloud_uid holds the signed-in account's id.
                Assert.Equal(studio.AccountId, PlayerPrefs.GetString("mb_cloud_uid", ""));
                // The next start renews the session with the refresh token it kept.
                run.Play("wait 60", "screen");
                Assert.Contains(account, run.Screen());
                Assert.Contains("[label] Conectado. Tu cuenta aún no tiene partida guardada.", run.Screen());
            }
        }

        [Fact]
        public void LinkThisMachineByCode()
        {
            using (var studio = new Studio())
            using (var run = NewRun(studio))
            {
                run.Play(new[] { "wait 60" }.Concat(LinkByCode(studio)).Concat(new[] { "screen" }));
                var s = run.Screen();
                // Linking by code shows the account as connected without the masked e-mail that
                // password sign-in shows.
                Assert.Contains("[label] Cuenta JalraTro  conectada", s);
                Assert.Contains("[label] Conectado. Tu cuenta aún no tiene partida guardada.", s);
                // mb_cloud_gt is the key SignOut expects to be removed.
                Assert.True(PlayerPrefs.HasKey("mb_cloud_gt"));
                Assert.Equal(studio.AccountId, PlayerPrefs.GetString("mb_cloud_uid", ""));
            }
        }

        [Fact]
        public void FirstUploadAfterSignInThenAChangeUploaded()
        {
            using (var studio = new Studio())
            using (var run = NewRun(studio))
            {
                WriteSave(run, SavedGame(0, 3));
                // Filled inside the script just after the first upload, before entering the world,
                // so that upload can be told apart from the later ones.
                int firstRev = -1, firstCredits = -1;
                IEnumerable<string> Script()
                {
                    yield return "wait 60";
                    foreach (string c in SignIn(studio.Email, Password)) yield return c;
                    yield return "screen";
                    yield return "click Sí, subirla";
                    yield return "wait 3";
                    yield return "screen";
                    firstRev = studio.Account.Rev;
                    firstCredits = JsonUtility.FromJson<PlayerProfile>(studio.Account.Save).credits;
                    // Into the world: the first achievement pays 200 credits and the game saves.
                    yield return "click Continuar";
                    yield return "wait 60";
                }
                run.Play(Script());
                // Screen(0) is taken before answering the upload question and Screen(1) after it.
                Assert.Contains("[label] ¿Subir esta partida a tu cuenta?", run.Screen(0));
                Assert.Contains("[label] Tu partida está al día en la nube.", run.Screen(1));
                Assert.Equal(1, firstRev);
                Assert.Equal(0, firstCredits);
                Account a = studio.Account;
                // A revision past 1 shows the save made during play was uploaded again.
                Assert.True(a.Rev > 1);
                Assert.Equal(200, Saved(run).credits);
                // The account's save equals the local perfil.json byte for byte.
                Assert.Equal(File.ReadAllText(Path.Combine(run.DataDir, "perfil.json")), a.Save);
            }
        }

        [Fact]
        public void FirstUploadDeclinedIsNotAskedAgainInTheTitleNorSentDuringPlay()
        {
            using (var studio = new Studio())
            using (var run = NewRun(studio))
            {
                WriteSave(run, SavedGame(0, 3));
                IEnumerable<string> Script()
                {
                    yield return "wait 60";
                    foreach (string c in SignIn(studio.Email, Password)) yield return c;
                    yield return "click Todavía no";
                    // The title rechecks a synced save every 20 s.
                    yield return "wait 1500";
                    yield return "screen";
                    // Into the world: the first achievement's save would be uploaded within a second.
                    yield return "click Continuar";
                    yield return "wait 300";
                }
                run.Play(Script());
                // Screen(0) is taken after the 1500 wait, so the question is checked not to have
                // come back.
                Assert.Contains("[label] Tu partida no se subió. Puedes subirla al volver a entrar.", run.Screen(0));
                Assert.DoesNotContain("[label] ¿Subir esta partida a tu cuenta?", run.Screen(0));
                // 200 credits shows the achievement's save was written locally, while the empty
                // server save shows it was never sent.
                Assert.Equal(200, Saved(run).credits);
                Assert.True(string.IsNullOrEmpty(studio.Account.Save));
            }
        }

        [Fact]
        public void TwoDifferentSavesAskAndEachAnswerKeepsItsSave()
        {
            // Each answer gets its own server and run, since either answer changes both saves.
            foreach (bool useCloud in new[] { true, false })
            {
                using (var studio = new Studio())
                using (var run = NewRun(studio))
                {
                    // Uploaded before Play, so the sign-in finds the account already at revision 1
                    // with a save unlike the local one.
                    studio.UploadFromElsewhere(SavedGame(2222, 7));
                    WriteSave(run, SavedGame(1111, 3));
                    run.Play(new[] { "wait 60" }.Concat(SignIn(studio.Email, Password))
                        .Concat(new[] { "screen", useCloud ? "click Usar la de mi cuenta" : "click Usar la de esta compu", "wait 10", "screen" }));
                    var ask = run.Screen(0);
                    Assert.Contains("[label] Tienes dos partidas distintas", ask);
                    // The save time in this line changes from run to run, so only its start and
                    // end are checked.
                    Assert.Contains(ask, l => l.StartsWith("[label] En tu cuenta / 1 bestia · nivel máx. 7 · 2222 créditos / Guardada el ") && l.EndsWith(" desde la página"));
                    Assert.Contains("[label] En esta compu / 1 bestia · nivel máx. 3 · 1111 créditos", ask);
                    if (useCloud)
                    {
                        // The account's save is written here and the game restarts to load it.
                        Assert.Contains("[label] Cierra y vuelve a abrir el juego para usar la partida importada", run.Screen());
                        Assert.Equal(2222, Saved(run).credits);
                        // Taking the account's save uploads nothing, so the revision stays at 1.
                        Assert.Equal(1, studio.Account.Rev);
                        // Started again, it plays the account's save without asking.
                        run.Play("wait 60", "screen");
                        // Astado Nv 7 is the astado at level 7 from the account's save of 2222
                        // credits.
                        Assert.Contains("[label] Partida guardada: 1 bestia  ·  2222 créditos  ·  activa: Astado Nv 7", run.Screen());
                        Assert.DoesNotContain("[label] Tienes dos partidas distintas", run.Screen());
                        // Nor is it sent back to the account as a new revision.
                        Assert.Equal(1, studio.Account.Rev);
                    }
                    else
                    {
                        Assert.Contains("[label] Tu partida está al día en la nube.", run.Screen());
                        Assert.Equal(1111, Saved(run).credits);
                        // Keeping this machine's save uploads it over the account's as revision 2.
                        Assert.Equal(2, studio.Account.Rev);
                        Assert.Equal(1111, JsonUtility.FromJson<PlayerProfile>(studio.Account.Save).credits);
                    }
                }
            }
        }

        [Fact]
        public void SignOut()
        {
            using (var studio = new Studio())
            using (var run = NewRun(studio))
            {
                run.Play(new[] { "wait 60" }.Concat(LinkByCode(studio)).Concat(new[] { "click Cerrar sesión", "wait 2", "screen" }));
                var s = run.Screen();
                Assert.Contains("[label] Cerraste sesión. Tu partida sigue guardada en esta compu.", s);
                Assert.Contains("[button] Iniciar sesión", s);
                Assert.False(PlayerPrefs.HasKey("mb_cloud_gt"));
                Assert.False(PlayerPrefs.HasKey("mb_cloud_uid"));
                // The server was told: the machine's token no longer opens the account.
                lock (Store.Lock) Assert.DoesNotContain(Store.D.Tokens.Values, t => t.AccountId == studio.AccountId && t.Kind == "game");
            }
        }

        [Fact]
        public void WithoutShadowThePassAndARepairAreRefused()
        {
            using (var studio = new Studio())
            using (var run = NewRun(studio))
            {
                GameRun.SetPhase(6);
                // 0 credits and a beast at 0 health, so the only repair offered is one paid with
                // Shadow.
                WriteSave(run, SavedGame(0, 8, 0f));
                run.Play(ToTheShop(studio).Concat(new[]
                {
                    "click Pase y cápsulas", "wait 2", "click Te faltan 80", "wait 2", "screen",
                    "click Garaje y party", "wait 2", "click Reparar con Shadow", "wait 3", "screen"
                }));
                // Screen(0) is the shop from ToTheShop, Screen(1) follows the pass click, and
                // Screen(2) is the repair screen.
                Assert.Contains("[label] 0 Shadow", run.Screen(0));
                // The pass button sends the player to buy Shadow in the browser instead.
                Assert.Contains("open: https://mecabestias.studio.example/comprar?shadow=80", run.Output);
                Assert.Contains("[label] Se abrió la compra de Shadow en tu navegador. Cuando termines, vuelve y toca «Actualizar».", run.Screen(1));
                var repair = run.Screen(2);
                Assert.Contains("[label] Tienes 0 Shadow", repair);
                // The repair costs 2 Shadow, the sum paid in the test below, so a balance of 0
                // falls 2 short.
                Assert.Contains(repair, l => l.StartsWith("[label] Te faltan 2 Shadow."));
                Assert.DoesNotContain(repair, l => l.Contains("Pagar"));
                PlayerProfile p = Saved(run);
                Assert.DoesNotContain(p.shopOwned, id => id.StartsWith("pase_"));
                Assert.Equal(0f, p.beasts[0].hpFraction);
                // Neither the server's balance nor its purchase list changed.
                Assert.Equal(0, studio.Account.Shadow);
                Assert.Empty(studio.Account.Compras);
            }
        }

        [Fact]
        public void WithAGivenBalanceThePassAndARepairGoThrough()
        {
            using (var studio = new Studio())
            using (var run = NewRun(studio))
            {
                GameRun.SetPhase(6);
                // The balance is granted on the server before Play, so the shop's first screen
                // already shows 100.
                StudioServer.GiveShadow(studio.Email, 100);
                WriteSave(run, SavedGame(0, 8, 0f));
                run.Play(ToTheShop(studio).Concat(new[]
                {
                    "click Pase y cápsulas", "wait 2", "click Comprar pase", "wait 3", "screen",
                    "click Garaje y party", "wait 2", "click Reparar con Shadow", "wait 3", "click Pagar 2 Shadow y reparar", "wait 3", "screen"
                }));
                Assert.Contains("[label] 100 Shadow", run.Screen(0));
                Assert.Contains("[label] ¡Listo! Ya tienes el pase de temporada: te llega lo de los niveles que ya alcanzaste.", run.Screen(1));
                Assert.Contains("[label] Tienes la ruta de pago de este mes. Si la compraste a medio mes, ya te llegó lo de los niveles anteriores.", run.Screen(1));
                PlayerProfile p = Saved(run);
                // The pass id is built from the season stored in the save, matching the id the
                // shop recorded.
                string pass = SeasonPass.ItemId(p.seasonId);
                Assert.Contains(pass, p.shopOwned);
                Assert.Equal(1f, p.beasts[0].hpFraction);
                // 100 given, minus 80 for the pass, minus 2 for the repair, leaves 18.
                Assert.Equal(100 - 80 - 2, studio.Account.Shadow);
                // Only the pass is listed as a purchase; the Shadow repair adds no entry.
                Assert.Equal(new[] { pass }, studio.Account.Compras);
            }
        }

        [Fact]
        public void WrongPasswordLeavesTheGamePlayingOffline()
        {
            using (var studio = new Studio())
            using (var run = NewRun(studio))
            {
                // Cancelar closes the failed sign-in and Nueva partida starts a fresh offline
                // game.
                run.Play(new[] { "wait 60" }.Concat(SignIn(studio.Email, "otraclave")).Concat(new[] { "screen", "click Cancelar", "click Nueva partida", "wait 60", "screen" }));
                Assert.Contains("[label] Correo o contraseña incorrectos.", run.Screen(0));
                // 700 credits is the new game's starting balance, and the same figure is in the
                // saved file.
                Assert.Contains("[label] Créditos 700", run.Screen());
                Assert.Equal(700, Saved(run).credits);
                // A failed sign-in keeps no refresh token in mb_cloud_rt.
                Assert.False(PlayerPrefs.HasKey("mb_cloud_rt"));
                // Revision 0 shows nothing was uploaded.
                Assert.Equal(0, studio.Account.Rev);
            }
        }

        [Fact]
        public void ServerDownLeavesTheGamePlayingOffline()
        {
            using (var studio = new Studio())
            using (var run = NewRun(studio))
            {
                // Stopped before Play, so even the title's first contact with the server fails.
                studio.Stop();
                run.Play(new[] { "wait 60", "screen" }.Concat(SignIn(studio.Email, Password)).Concat(new[] { "screen", "click Cancelar", "click Nueva partida", "wait 60", "screen" }));
                // Screen(0) is the title before any sign-in and Screen(1) the answer to the
                // sign-in attempt.
                Assert.Contains("[label] Sin conexión: tu partida se guarda en esta compu.", run.Screen(0));
                Assert.Contains("[label] No hay conexión con el servidor. Inténtalo en un rato.", run.Screen(1));
                Assert.Contains("[label] Créditos 700", run.Screen());
                Assert.Equal(700, Saved(run).credits);
            }
        }
    }
}
