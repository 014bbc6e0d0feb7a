/*
 * Packs a beast into a short text code and back, then runs an AI-controlled duel against the
 * decoded beast. Encode writes eleven integers as two base-34 digits each, adds a two-digit
 * checksum and splits the result into groups of four after "MB-". Decode reverses this and checks
 * length, symbols, checksum, version and species before it rebuilds a BeastData. The Arena panel
 * calls ShowMyCode to copy a code, AskFoeCode to decode the clipboard into pendingFoe, and
 * StartDuel to spawn that foe near town. OnFoeDied (a win) and Update (a loss or a timeout) end a
 * duel through the static foe, pillar and nextDuelAt fields.
 */
using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// DUELOS POR CÓDIGO: la bestia activa del jugador se comprime en un código corto (MB-AB83-...).
    /// El código lleva la especie, el nivel, la evolución, la pintura y las piezas equipadas (solo el código de las piezas):
    /// a partir de él se crea una bestia de duelo manejada por la IA en un campo de combate cerca del pueblo,
    /// que se enfrenta a la bestia desplegada del jugador (sin captura).
    /// </summary>
    public class DuelSystem : MonoBehaviour
    {
        // ---------- código corto ----------
        const string Digits = "0123456789ABCDEFGHJKLMNPQRSTUVWXYZ"; // 34 símbolos, sin I ni O (no se confunden)
        /// <summary>
        /// Written as the first encoded value; Decode rejects any code whose first value differs.
        /// </summary>
        const int Version = 1;
        /// <summary>
        /// LastCode holds the last copied code, which IsOwnCode compares against and the panel
        /// shows; LastError carries Decode's failure reason to the UI.
        /// </summary>
        public static string LastCode = "", LastError = "";
        /// <summary>
        /// Message that the panel shows in red; AskFoeCode and StartDuel's cooldown check set it.
        /// </summary>
        static string notice = "";

        /// <summary>
        /// The decoded beast waiting for StartDuel, which clears it after spawning.
        /// </summary>
        static BeastData pendingFoe;
        /// <summary>
        /// The spawned rival; it stays non-null for the whole duel and is cleared on a win, a loss
        /// or a timeout.
        /// </summary>
        static BeastController foe;
        /// <summary>
        /// Time.time deadline that Update compares against.
        /// </summary>
        static float foeUntil;
        /// <summary>
        /// Light column marking the duel field; each path that ends a duel destroys it.
        /// </summary>
        static GameObject pillar;

        /// <summary>
        /// Clamps to 0..1155 (34·34−1) so any value fits in two digits; for example, 100 gives
        /// 100/34=2 and 100%34=32, which is "2Y". Negative values become "00".
        /// </summary>
        static string Two(int v) { v = Mathf.Clamp(v, 0, Digits.Length * Digits.Length - 1); return "" + Digits[v / Digits.Length] + Digits[v % Digits.Length]; }
        static int FromTwo(string s, int i)
        {
            // Returns -1 if either character is not one of the 34 digits, which lets Decode reject
            // mistyped codes; "2Y" reads back as 2·34+32=100.
            int a = Digits.IndexOf(s[i]), b = Digits.IndexOf(s[i + 1]);
            return (a >= 0 && b >= 0) ? a * Digits.Length + b : -1;
        }
        /// <summary>Índice en el catálogo (-1 = ninguna). Las piezas forjadas (f:...) se cambian por la mejor pieza del catálogo del mismo hueco (y tipo de arma) hasta su nivel.</summary>
        static int PartIndex(string id, PartSlot slot, int level)
        {
            var d = Catalog.GetPart(id);
            // An unknown id gives -1, which Encode shifts to 0, meaning no part.
            if (d == null) return -1;
            // A forged part picks the catalog part of the same slot (and the same weaponType for
            // weapons) with level ≤ the beast's level and the best tier·10+level score; tier 2
            // level 3 (23) beats tier 1 level 9 (19). It returns -1 if nothing qualifies.
            if (id.StartsWith("f:"))
            {
                int best = -1; float bs = -1;
                for (int i = 0; i < Catalog.Parts.Count; i++)
                {
                    var p = Catalog.Parts[i];
                    if (p.slot != slot || p.level > level) continue;
                    if (slot == PartSlot.Weapon && p.weaponType != d.weaponType) continue;
                    float sc = p.tier * 10 + p.level;
                    if (sc > bs) { bs = sc; best = i; }
                }
                return best;
            }
            return Catalog.Parts.FindIndex(p => p.id == id);
        }
        static int ArmorIndex(string id)
        {
            // A forged armor is matched by its VisualId; an id without a catalog match falls back
            // to index 0.
            var a = Catalog.GetArmor(id);
            string look = (id != null && id.StartsWith("f:")) ? a.VisualId : a.id;
            int idx = Catalog.Armors.FindIndex(x => x.id == look);
            return idx >= 0 ? idx : 0;
        }

        /// <summary>MB-XXXX-...: cada valor en dos cifras de base 34, en grupos de 4; al final, dos cifras de comprobación (suma encadenada ×31 módulo 1150, desde 7).</summary>
        public static string Encode(BeastData d)
        {
            // Decode reads these by position, so the order must not change. Part indexes are
            // shifted by +1 so that 0 means empty, and the evolved flag sits in bit 0 with
            // evoRoute in the higher bits.
            var v = new System.Collections.Generic.List<int>
            {
                Version,
                Catalog.Species.FindIndex(s => s.id == d.speciesId),
                d.level,
                (d.evolved ? 1 : 0) + d.evoRoute * 2,
                d.paint,
                PartIndex(d.weaponId, PartSlot.Weapon, d.level) + 1,
                PartIndex(d.weapon2Id, PartSlot.Weapon, d.level) + 1,
                ArmorIndex(d.armorId),
                PartIndex(d.engineId, PartSlot.Engine, d.level) + 1,
                PartIndex(d.plateId, PartSlot.Plate, d.level) + 1,
                PartIndex(d.generatorId, PartSlot.Generator, d.level) + 1
            };
            // The checksum starts at 7 and each value applies sum=(sum·31+v)%1150; version 1 first
            // gives (7·31+1)%1150=218. The result is below 1150, so it fits in two digits.
            string body = ""; int sum = 7;
            for (int i = 0; i < v.Count; i++) { body += Two(v[i]); sum = (sum * 31 + Mathf.Max(0, v[i])) % 1150; }
            body += Two(sum);
            var groups = new System.Collections.Generic.List<string>();
            // 22 value characters plus 2 checksum characters make 24, so a code has six groups of
            // four.
            for (int i = 0; i < body.Length; i += 4) groups.Add(body.Substring(i, Mathf.Min(4, body.Length - i)));
            return "MB-" + string.Join("-", groups);
        }

        public static BeastData Decode(string code)
        {
            LastError = "";
            if (string.IsNullOrEmpty(code)) { LastError = L.T("El código está vacío."); return null; }
            string s = code.ToUpperInvariant().Replace("MB-", "").Replace("-", "").Replace(" ", "").Replace("O", "0").Replace("I", "1");
            // 24 characters: eleven two-digit values plus the checksum.
            if (s.Length != 24) { LastError = L.T("El código no tiene el largo correcto (¿se cortó al copiarlo?)."); return null; }
            int[] v = new int[11];
            int sum = 7;
            for (int i = 0; i < 11; i++)
            {
                v[i] = FromTwo(s, i * 2);
                if (v[i] < 0) { LastError = L.T("El código tiene letras que no corresponden."); return null; }
                // The same chain as Encode; decoded values are never negative, so no Max is needed
                // here.
                sum = (sum * 31 + v[i]) % 1150;
            }
            int chk = FromTwo(s, 22);
            if (chk != sum) { LastError = L.T("El código tiene un error (revisa que esté completo y bien escrito)."); return null; }
            if (v[0] != Version) { LastError = L.T("Ese código es de otra versión del juego."); return null; }
            if (v[1] < 0 || v[1] >= Catalog.Species.Count) { LastError = L.T("Ese código trae una bestia que este juego no conoce."); return null; }
            var sp = Catalog.Species[v[1]];
            // Undoes the +1 shift of part indexes; 0 or an index past the catalog gives an empty
            // id.
            string P(int idx) => (idx > 0 && idx - 1 < Catalog.Parts.Count) ? Catalog.Parts[idx - 1].id : "";
            // Level is clamped to 1..40 and purity is fixed; evolved and evoRoute are split back
            // out of v[3], and an armor index out of range falls back to "std".
            var d = new BeastData
            {
                uid = "duelo", speciesId = sp.id, nickname = sp.name + L.T(" de duelo"),
                level = Mathf.Clamp(v[2], 1, 40), purity = 11,
                evolved = (v[3] & 1) == 1, evoRoute = v[3] / 2, paint = v[4],
                weaponId = P(v[5]), weapon2Id = P(v[6]),
                armorId = (v[7] < Catalog.Armors.Count) ? Catalog.Armors[v[7]].id : "std",
                engineId = P(v[8]), plateId = P(v[9]), generatorId = P(v[10])
            };
            // A decoded beast with no primary weapon always gets the basic pulse weapon.
            if (string.IsNullOrEmpty(d.weaponId)) d.weaponId = "w_pulse_1";
            return d;
        }

        /// <summary>
        /// Uses the same normalisation as Decode, so codes compare equal regardless of dashes, case
        /// or O/I.
        /// </summary>
        static string Norm(string code) => string.IsNullOrEmpty(code) ? "" : code.ToUpperInvariant().Replace("MB-", "").Replace("-", "").Replace(" ", "").Replace("O", "0").Replace("I", "1");
        /// <summary>
        /// Matches the last copied code or re-encodes every owned beast; an exception from Encode
        /// skips that beast instead of aborting the check.
        /// </summary>
        static bool IsOwnCode(GameManager gm, string code)
        {
            string n = Norm(code);
            if (n == "") return false;
            if (n == Norm(LastCode)) return true; // el del último «Copiar»
            if (gm == null || gm.Profile == null || gm.Profile.beasts == null) return false;
            foreach (var b in gm.Profile.beasts)
            {
                if (b == null) continue;
                try { if (Norm(Encode(b)) == n) return true; } catch (System.Exception) { }
            }
            return false;
        }

        // ---------- uso desde la UI (Arena) ----------
        public static void ShowMyCode(GameManager gm)
        {
            var b = gm.Profile.ActiveBeast;
            if (b == null) { gm.Toast(L.T("Elige una bestia activa primero."), 4f); return; }
            LastCode = Encode(b);
            // Also places the code on the system clipboard, which is where AskFoeCode reads from.
            GUIUtility.systemCopyBuffer = LastCode;
            gm.Toast(L.T("Código copiado: ") + LastCode, 6f);
        }
        public static void AskFoeCode(GameManager gm)
        {
            string clip = GUIUtility.systemCopyBuffer;
            // A failed decode leaves pendingFoe null and shows LastError.
            pendingFoe = Decode(clip);
            notice = "";
            if (pendingFoe == null)
            {
                notice = L.T("Código no válido: ") + LastError;
                gm.Toast(notice, 6f);
                return;
            }
            // Checked only after a successful decode, so malformed codes report their format error
            // first.
            if (IsOwnCode(gm, clip)) // el del último «Copiar» o el de una bestia propia
            {
                pendingFoe = null;
                notice = L.T("Ese código es de una de tus propias bestias. El duelo es contra la bestia de un amigo: pídele su código.");
                gm.Toast(notice, 6f);
                return;
            }
            gm.Toast(L.T("Código listo: ") + pendingFoe.nickname + " " + L.T("Nv ") + pendingFoe.level + L.T(". Pulsa «Pelear el duelo»."), 5f);
        }
        public static BeastData PendingFoe => pendingFoe;
        public static bool DuelActive => foe != null && foe.IsAlive;

        const float DUEL_LIMIT = 300f; // 5 minutos de plazo para ganar
        public const float DuelCooldown = 60f; // espera entre duelos
        static float nextDuelAt = 0f; // Time.time a partir del cual se permite desafiar de nuevo
        /// <summary>
        /// Runs at startup before the first scene loads, so cooldown and notice never carry over
        /// from an earlier play session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetCooldown() { nextDuelAt = 0f; notice = ""; } // cada partida empieza sin espera

        /// <summary>
        /// Checks, in order, for a pending foe, a deployed beast, no running duel, and an elapsed
        /// cooldown; the cooldown restarts at the challenge itself.
        /// </summary>
        public static void StartDuel(GameManager gm)
        {
            if (pendingFoe == null) return;
            if (gm.Deployed == null) { gm.Toast(L.T("Despliega una bestia para pelear el duelo."), 4f); return; }
            if (DuelActive) { gm.Toast(L.T("Ya tienes un duelo en curso."), 4f); return; }
            if (Time.time < nextDuelAt) { notice = L.T("Espera ") + Mathf.CeilToInt(nextDuelAt - Time.time) + L.T(" s para el siguiente duelo."); gm.Toast(notice, 4f); return; }
            notice = ""; nextDuelAt = Time.time + DuelCooldown;

            // Campo de duelo: un anillo alrededor del pueblo, empezando por el norte, fuera del pueblo y del agua
            Vector3 spot = gm.World.townCenter + new Vector3(0, 0, 120);
            // Tries 16 headings 22.5° apart; i/8 is integer division, so the first eight sit 120
            // units out and the rest 160. The first spot outside town (margin 30) and more than 1
            // above water wins, and if none passes, the last candidate is used.
            for (int i = 0; i < 16; i++)
            {
                float a = i * (360f / 16) * Mathf.Deg2Rad, rr = 120f + (i / 8) * 40f;
                spot = gm.World.townCenter + new Vector3(Mathf.Sin(a) * rr, 0, Mathf.Cos(a) * rr);
                if (!gm.IsInTown(spot, 30f) && gm.GroundHeight(spot) > gm.World.waterLevel + 1f) break;
            }
            // Lifts the spot 1 above the ground; face points away from town, so
            // LookRotation(-face) turns the foe toward town.
            spot.y = gm.GroundHeight(spot) + 1f;
            Vector3 toTown = gm.World.townCenter - spot; toTown.y = 0;
            Vector3 face = -toTown.normalized;

            // Columna de luz: el rival se ve de lejos
            if (gm.HangarOpen) gm.CloseHangar();
            // Removes any earlier pillar so that only one marks the field.
            if (pillar != null) Destroy(pillar);
            pillar = Shapes.Make(PrimitiveType.Cylinder, null, spot + Vector3.up * 30f, new Vector3(1.2f, 30f, 1.2f), Glows.Energy(new Color(1f, 0.25f, 0.2f), 2.2f, 0.6f, 0.6f));
            pillar.name = "CampoDeDuelo";

            // La bestia rival, con la pintura del código
            BeastController.nextSpawnIsRival = true;
            BeastController.nextRivalPaint = pendingFoe.paint;
            var b = BeastController.Spawn(pendingFoe, Team.Wild, spot, Quaternion.LookRotation(-face), false);
            b.noTame = true; // duelos: nada de captura, es un combate de exhibición
            b.gameObject.name = "Duelo_" + pendingFoe.speciesId;
            var ai = b.gameObject.AddComponent<WildBeastAI>();
            ai.Init(spot, false);
            ai.MakeRival();
            // The Died handler books the win; AdoptExtra hands the beast to the spawner.
            b.Died += OnFoeDied;
            gm.Spawner.AdoptExtra(b);
            foe = b;
            foeUntil = Time.time + DUEL_LIMIT;

            Effects.Ring(spot, 10f, new Color(1f, 0.3f, 0.3f), 24);
            Sfx.Play2D(Sfx.Special, 0.7f);
            gm.Toast(L.T("¡Duelo! ") + pendingFoe.nickname + " " + L.T("Nv ") + pendingFoe.level + L.T(" te espera en el campo de duelo, al norte del pueblo (columna de luz roja). Tienes 5 minutos."), 8f);
            // Cleared so that another duel needs the code pasted again.
            pendingFoe = null;
        }

        static void OnFoeDied(BeastController b, object src)
        {
            var gm = GameManager.Instance; if (gm == null) return;
            gm.Profile.duelWins++;
            Ranks.Add(gm, Ranks.Activity.Duel, 2); // Rangos: cada duelo ganado suma
            int lvl = b.data.level;
            // Rewards grow with the foe's level; level 10 gives 700 and 40.
            gm.GrantReward(400 + 30 * lvl, 20 + 2 * lvl, 2, L.T("¡Ganaste el duelo contra ") + b.data.nickname + L.T("! Duelos ganados: ") + gm.Profile.duelWins + ".");
            foe = null; nextDuelAt = Time.time + DuelCooldown;
            if (pillar != null) Destroy(pillar);
        }

        void Update()
        {
            // After a win, OnFoeDied has already cleared foe, so nothing more runs here.
            if (foe == null) return;
            var gm = GameManager.Instance;
            // Losing or recalling the deployed beast counts as a loss; running out the clock is a
            // draw. Both destroy the foe and restart the cooldown.
            bool over = gm == null || gm.Deployed == null || !gm.Deployed.IsAlive;
            bool timeout = Time.time > foeUntil;
            if (over || timeout)
            {
                if (gm != null) gm.Toast(over ? L.T("Perdiste el duelo. ¡Revancha cuando quieras!") : L.T("Se acabó el tiempo del duelo: empate."), 5f);
                if (foe != null) Destroy(foe.gameObject);
                foe = null; nextDuelAt = Time.time + DuelCooldown;
                if (pillar != null) Destroy(pillar);
            }
        }

        // ---------- panel de la Arena ----------
        public static void DrawPanel(GameManager gm, System.Action<System.Action> run)
        {
            GUILayout.Label(L.T("<b>DUELOS POR CÓDIGO</b>"), UIKit.Title);
            GUILayout.Label(L.T("Comparte el código de tu bestia activa con un amigo: en su juego pelea contra una copia manejada por la IA. ")
                + L.T("Las piezas forjadas viajan como la pieza de tienda equivalente. Duelos ganados: ") + UIKit.Col("<b>" + gm.Profile.duelWins + "</b>", UIKit.Accent), UIKit.Label);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(L.T("Copiar el código de mi bestia"), UIKit.Button, GUILayout.Height(40))) run(() => ShowMyCode(gm));
            if (GUILayout.Button(L.T("Pegar el código de un amigo"), UIKit.Button, GUILayout.Height(40))) run(() => AskFoeCode(gm));
            float wait = nextDuelAt - Time.time;
            // The fight button is enabled only with a pending foe, no running duel and the
            // cooldown elapsed; GUI.enabled is restored right after, so later controls stay
            // active.
            GUI.enabled = pendingFoe != null && !DuelActive && wait <= 0f;
            if (GUILayout.Button(pendingFoe != null ? L.T("<b>Pelear: ") + pendingFoe.nickname + " " + L.T("Nv ") + pendingFoe.level + "</b>" : L.T("Pelear el duelo"), UIKit.Button, GUILayout.Height(40))) run(() => StartDuel(gm));
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            if (wait > 0 && !DuelActive) GUILayout.Label(UIKit.Col(L.T("Siguiente duelo en ") + Mathf.CeilToInt(wait) + " s.", Color.gray), UIKit.Small);
            if (notice != "") GUILayout.Label(UIKit.Col(notice, new Color(1f, 0.5f, 0.4f)), UIKit.Small);
            if (LastCode != "") GUILayout.Label(UIKit.Col(L.T("Tu último código: ") + LastCode, Color.gray), UIKit.Small);
        }
    }
}
