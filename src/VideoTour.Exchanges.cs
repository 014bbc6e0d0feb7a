/*
 * Nested helper classes of VideoTour that each hold the state of one scripted shot and expose
 * Paso, Colocar, Encuadre or similar methods to steer scripted input (BotInput and the press
 * list), camera placement and timed events. Timings are frame differences from an f0 field, so f0
 * must be set to the frame at which the shot starts, and most events fire on an exact frame match,
 * so a call that returns early on that frame skips the event. The fight shots share the object
 * reached through escena.biw.biq, the press shots share one Prensa, and the town shots share one
 * Recorrido for camera placement, cleanup and piloting.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace MecaBestias {
public partial class VideoTour : MonoBehaviour {
    /// <summary>
    /// Scripted exchange of blows: frames since f0 are cut into 24-frame beats, golpe picks the
    /// entry of turno for the beat, and an entry of 0 makes the s.bA side the attacker. For example
    /// t = 77 gives golpe 3 and sub 5.
    /// </summary>
    sealed class Intercambio {
        public int f0;
        public int[] turno;
        public jb escena;
        internal void Paso() {
            var s = escena.biw.biq;
            s.bib();
            // When s.bhs() is false nothing else runs on this call, including any event due on
            // this exact frame.
            if (!s.bhs()) {
                return;
            }
            int t = s.bhp.auf.frame - f0;
            // Mathf.Min keeps the last entry of turno in use once the script runs past its end; an
            // empty turno would index -1.
            int golpe = Mathf.Min(t / 24, turno.Length - 1);
            int sub = t % 24;
            Vector3 rumbo = xb(s.bA, s.bE);
            bool atacaA = turno[golpe] == 0;
            // A charge is only driven in the first 8 frames of a beat and only while s.bhq() is
            // more than 1.3 above s.bht().
            bool embiste = sub < 8 && s.bhq() > s.bht() + 1.3f;
            s.bhp.azc(rumbo, atacaA & embiste ? 1f : 0f, false);
            s.bia(-rumbo, !atacaA & embiste ? 1f : 0f, false);
            xe(s.bA, rumbo);
            xe(s.bE, -rumbo);
            // Every third beat is strong: golpe 2, 5, 8 and so on.
            bool fuerte = golpe % 3 == 2;
            if (sub == 7 && golpe == 3) {
                s.bhp.auf.press.Add(GKey.Ability2);
            }
            if (sub == 7 && golpe == 8) {
                s.bhp.auf.press.Add(GKey.Special);
            }
            // Beats 3 and 8 press an ability on sub 7 instead of making the bhz call on sub 8.
            bool especial = golpe == 3 || golpe == 8;
            if (sub == 8 && !especial) {
                s.bhz(atacaA ? s.bA : s.bE, fuerte);
            }
            // The impact frame depends on the beat: sub 8 for the ability beats, 15 for strong
            // beats, 13 otherwise. For golpe 5 the hit lands at sub 15 with a factor of 14 and a
            // shake of 0.35; golpe 8 is both special and strong, so it lands at sub 8 with a
            // factor of 14.
            if (sub == (especial ? 8 : fuerte ? 15 : 13)) {
                s.bhy(atacaA ? s.bE : s.bA, (atacaA ? rumbo : -rumbo) * (fuerte ? 14f : 8f));
                s.sacude = fuerte ? 0.35f : 0.18f;
                // ecoVida only drops when the s.bA side is the attacker.
                if (atacaA) {
                    s.ecoVida -= fuerte ? 0.07f : 0.04f;
                }
            }
            // The fourth argument grows with t, e.g. t = 100 gives -1.
            s.bhv(1f, 17.5f, 3.2f, -14f + t * 0.13f, 0.3f);
        }
    }
    /// <summary>
    /// Shared by PestanaHangar; townSubF may be null and every user checks it before writing.
    /// </summary>
    sealed class HangarCtx {
        public FieldInfo townSubF;
        public gb tour;
    }
    /// <summary>
    /// subio is set once s.bA rises more than 1.3 above s.centro.y; cayo is set on the first call
    /// after that where it is back below, so the landing effect fires at most once per instance.
    /// </summary>
    sealed class Salto {
        public int f0;
        public bool subio;
        public bool cayo;
        public jb escena;
        internal void Paso() {
            var s = escena.biw.biq;
            s.bib();
            if (!s.bhs()) {
                return;
            }
            int t = s.bhp.auf.frame - f0;
            Vector3 rumbo = xb(s.bA, s.bE);
            xe(s.bE, -rumbo);
            s.bia(rumbo, 0f, false);
            bool arriba = s.bA.transform.position.y > s.centro.y + 1.3f;
            if (arriba) {
                subio = true;
            }
            // & binds tighter than &&, so this reads (!cayo && subio) && !arriba.
            if (!cayo & subio && !arriba) {
                cayo = true;
                s.bhy(s.bE, rumbo * 18f);
                s.sacude = 0.5f;
                s.ecoVida -= 0.14f;
            }
            bool lejos = s.bhq() > s.bht() + 0.5f;
            // s.bA stands still for the first 10 frames, after landing, or while within 0.5 of
            // s.bht(); otherwise it is driven with the true flag.
            if (t < 10 | cayo || !lejos) {
                s.bhp.azc(rumbo, 0f, false);
                xe(s.bA, rumbo);
            } else {
                s.bhp.azc(rumbo, 1f, true);
            }
            // Ability3 is pressed only if bhs() is true on exactly t = 15.
            if (t == 15) {
                s.bhp.auf.press.Add(GKey.Ability3);
            }
            s.bhw(22f, 18f, 8f, 0.25f);
        }
    }
    /// <summary>
    /// pego must start negative, since a negative pego means the counter-hit has not happened yet.
    /// The defender fires from t 7 to 69, the global block runs from t 13 to 75, and from t 76 the
    /// defender charges.
    /// </summary>
    sealed class Remate {
        public int f0;
        public int pego;
        public jb escena;
        internal void Paso() {
            var s = escena.biw.biq;
            s.bib();
            if (!s.bhs()) {
                return;
            }
            int t = s.bhp.auf.frame - f0;
            Vector3 rumbo = xb(s.bA, s.bE);
            xe(s.bA, rumbo);
            s.bhp.azc(rumbo, 0f, false);
            s.bE.input.fire = t > 6 && t < 70;
            BotInput.Block = t > 12 && t < 76;
            bool carga = t >= 76 && pego < 0;
            s.bia(-rumbo, carga ? 1f : 0f, carga);
            if (!carga) {
                xe(s.bE, -rumbo);
            }
            // Once the charge gets within s.bht() + 1, the hit frame is recorded, which also ends
            // the charge because pego is no longer negative.
            if (carga && s.bhq() < s.bht() + 1f) {
                pego = s.bhp.auf.frame;
                s.bE.transform.rotation = Quaternion.LookRotation(-rumbo);
                // Teleporting to the current position applies the new rotation set on the line
                // above.
                s.bE.TeleportTo(s.bE.transform.position, s.bE.transform.rotation);
                s.bhz(s.bE, true);
                s.sacude = 0.55f;
            }
            // The knockback on s.bA lands exactly 9 frames after the hit.
            if (pego >= 0 && s.bhp.auf.frame - pego == 9) {
                s.bhy(s.bA, -rumbo * 15f);
            }
            s.bhv(-1f, 20f, 3.4f, 6f, 0.3f);
        }
    }
    /// <summary>
    /// Overdrive is pressed at t 24 and its knockback lands at t 27. From t 27 to 89 ecoVida drops
    /// by 0.006 per call, never below 0.15; starting from 1 it ends near 0.62.
    /// </summary>
    sealed class Sobrecarga {
        public int f0;
        public jb escena;
        internal void Paso() {
            var s = escena.biw.biq;
            s.bib();
            if (!s.bhs()) {
                return;
            }
            int t = s.bhp.auf.frame - f0;
            Vector3 rumbo = xb(s.bA, s.bE);
            xe(s.bA, rumbo);
            xe(s.bE, -rumbo);
            s.bhp.azc(rumbo, 0f, false);
            s.bia(rumbo, 0f, false);
            if (t == 24) {
                s.bhp.auf.press.Add(GKey.Overdrive);
            }
            if (t == 27) {
                s.bhy(s.bE, rumbo * 8f);
                s.sacude = 0.5f;
            }
            if (t > 26 && t < 90) {
                s.ecoVida = Mathf.Max(0.15f, s.ecoVida - 0.006f);
            }
            BotInput.Fire = t > 70;
            // Until t 58 the camera uses bhx and returns; from t 58 it uses bhv. The last argument
            // is 1 on the first frame of each camera and 0.3 afterwards.
            if (t < 58) {
                s.bhx(s.bA, s.bE, s.bA.Radius * 2f + 6f, 3f, s.bA.Height * 0.5f, t == 0 ? 1f : 0.3f);
                return;
            }
            s.bhv(1f, 19f, 3.2f, -6f, t == 58 ? 1f : 0.3f);
        }
    }
    /// <summary>
    /// golpeF must start negative. While it is negative the attacker waits 10 frames and then
    /// advances, refreshing rumboF and lugarEco on each call, until it is within s.bht() + 1 or 55
    /// frames have passed. That frame is then stored in golpeF, and later calls use the frozen
    /// direction and target point without calling bib or bhs.
    /// </summary>
    sealed class GolpeFinal {
        public int golpeF;
        public Vector3 rumboF;
        public Vector3 lugarEco;
        public int f0;
        public jb escena;
        internal void Paso() {
            var s = escena.biw.biq;
            if (golpeF < 0) {
                s.bib();
                if (!s.bhs()) {
                    return;
                }
                Vector3 rumbo = xb(s.bA, s.bE);
                rumboF = rumbo;
                lugarEco = xc(s.bE);
                if (s.bhp.auf.frame - f0 < 10) {
                    s.bhp.azc(rumbo, 0f, false);
                    xe(s.bA, rumbo);
                } else {
                    s.bhp.azc(rumbo, 1f, true);
                }
                xe(s.bE, -rumbo);
                s.bia(rumbo, 0f, false);
                s.bhv(1f, 20f, 3.2f, 8f, 0.3f);
                if (s.bhq() < s.bht() + 1f || s.bhp.auf.frame - f0 > 55) {
                    golpeF = s.bhp.auf.frame;
                    s.bA.transform.rotation = Quaternion.LookRotation(rumbo);
                    s.bA.TeleportTo(s.bA.transform.position, s.bA.transform.rotation);
                    s.bhz(s.bA, true);
                }
                return;
            }
            // For 7 frames after the hit the target is held alive, with fInmune at 0.5 and hp at
            // 8% of maxHp. On frame 7 fInmune is cleared and 1e9 damage is dealt at lugarEco with
            // s.bA as the source.
            if (s.bhp.auf.frame - golpeF == 7 && s.bE != null && s.bE.IsAlive) {
                s.sacude = 0.9f;
                s.fInmune.SetValue(s.bE, 0f);
                s.bE.TakeDamage(1e9f, lugarEco, s.bA);
            } else if (s.bhp.auf.frame - golpeF < 7 && s.bE != null && s.bE.IsAlive) {
                s.fInmune.SetValue(s.bE, 0.5f);
                s.bE.hp = s.bE.stats.maxHp * 0.08f;
            }
            // Each call refills s.bA energy and aims the bot input at the stored target point.
            if (s.bA != null) {
                s.bA.energy = s.bA.stats.maxEnergy;
                BotInput.HasAim = true;
                BotInput.Aim = lugarEco;
            }
            s.bhp.azc(rumboF, 0f, false);
            xe(s.bA, rumboF);
            int t = s.bhp.auf.frame - golpeF;
            // The side offset is perpendicular to rumboF and turns 8° plus 0.35° per frame; the
            // camera distance eases from 20 to 16 over 80 frames, so t = 40 gives 18.
            Vector3 lado = Quaternion.Euler(0f, 8f + t * 0.35f, 0f) * Vector3.Cross(Vector3.up, rumboF);
            Vector3 medio = (s.bA.transform.position + lugarEco) * 0.5f;
            // The camera sits 3.2 above s.centro.y over the midpoint between s.bA and lugarEco and
            // looks at a point 1.8 above centro.
            s.bhu(new Vector3(medio.x, s.centro.y + 3.2f, medio.z) + lado * Mathf.Lerp(20f, 16f, Mathf.Clamp01(t / 80f)), new Vector3(medio.x, s.centro.y + 1.8f, medio.z), 0.3f);
        }
    }
    /// <summary>
    /// After a 45-frame hold at -30°, the angle sweeps a full 360° over 195 frames and then stays
    /// at 330°; frame - f0 = 142 gives about 149°.
    /// </summary>
    sealed class Orbita {
        public int f0;
        public float lejosO;
        public ix vista;
        internal void Paso() {
            vista.biq.bid(Mathf.Lerp(-30f, 330f, Mathf.Clamp01((vista.biq.bhp.auf.frame - f0 - 45) / 195f)), lejosO, 10f);
        }
    }
    /// <summary>
    /// Shared state for the press shots. camP orbits P at yawP + deg and looks at P raised by mira.
    /// yPrensa0 and dyPrensa0 keep the previous height and step of press cual between calls.
    /// </summary>
    sealed class Prensa {
        public Transform camP;
        public int cual;
        public float yPrensa0;
        public float dyPrensa0;
        public float tiembla;
        public Vector3 P;
        public float yawP;
        public Vector3 dirP;
        public int viaje;
        public gb tour;
        public Action despues;
        internal void Encuadre(float deg, float dist, float alto, float mira, bool quieta = true) {
            tour.auf.gm.Cam.enabled = false;
            tour.azg();
            // CruzarPrensa passes false so that its running input is not cleared.
            if (quieta) {
                BotInput.Move = Vector2.zero;
            }
            float y = tour.auf.gm.Dungeon.VideoPressY(cual);
            float dy = y - yPrensa0;
            // A fall faster than 0.4 per call that then stops starts a shake of 0.45 when
            // VideoPressPinned is set and 0.22 otherwise. The shake decays by 0.045 per call, so
            // 0.45 lasts 10 calls.
            if (dyPrensa0 < -0.4f && dy > -0.05f) {
                tiembla = tour.auf.gm.Dungeon.VideoPressPinned ? 0.45f : 0.22f;
            }
            yPrensa0 = y;
            dyPrensa0 = dy;
            Vector3 p = P + Quaternion.Euler(0f, yawP + deg, 0f) * new Vector3(0f, 0f, -dist) + Vector3.up * alto;
            if (tiembla > 0f) {
                p += UnityEngine.Random.insideUnitSphere * tiembla;
                tiembla = Mathf.Max(0f, tiembla - 0.045f);
            }
            camP.position = p;
            camP.LookAt(P + Vector3.up * mira);
        }
        /// <summary>
        /// Puts Deployed 13 units behind P along dirP and 2 up, facing yawP; Soltar uses 12 units
        /// and hands control back to Cam.
        /// </summary>
        internal void Colocar() {
            tour.auf.gm.Deployed.TeleportTo(P - dirP * 13f + Vector3.up * 2f, Quaternion.Euler(0f, yawP, 0f));
        }
        internal void Soltar() {
            tour.auf.gm.Cam.enabled = true;
            tour.auf.gm.Deployed.TeleportTo(P - dirP * 12f + Vector3.up * 2f, Quaternion.Euler(0f, yawP, 0f));
            tour.auf.gm.Cam.yaw = yawP;
            tour.auf.gm.Cam.pitch = 7f;
            tour.auf.gm.Cam.DesiredDistance = 9f;
        }
    }
    sealed class PrensaLejos {
        public int f0;
        public Prensa prensa;
        internal void Paso() {
            // Starts at 40° and turns 0.4° per frame at distance 24; PrensaCerca starts at 70° and
            // turns about 0.27° per frame at distance 12.
            prensa.Encuadre(40f + (prensa.tour.auf.frame - f0) * 12f / 30f, 24f, 9f, 3f, true);
        }
    }
    sealed class PrensaCerca {
        public int f0;
        public Prensa prensa;
        internal void Paso() {
            prensa.Encuadre(70f + (prensa.tour.auf.frame - f0) * 8f / 30f, 12f, 2.6f, 3.2f, true);
        }
    }
    /// <summary>
    /// arriba, sale, llego and atrapada must start negative. Mode 0 measures the frames from
    /// leaving to reaching P and stores them in prensa.viaje, so a mode 0 run must come before any
    /// other mode that reads viaje.
    /// </summary>
    sealed class CruzarPrensa {
        public bool deLado;
        public int arriba;
        public int f0;
        public float yAntes;
        public int modo;
        public int sale;
        public int llego;
        public int atrapada;
        public Prensa prensa;
        internal void Paso() {
            var tour = prensa.tour;
            var cam = tour.auf.gm.Cam;
            tour.azg();
            if (deLado) {
                prensa.Encuadre(90f, 15f, 2.4f, 2.2f, false);
                cam.yaw = prensa.yawP;
            } else {
                cam.yaw = Mathf.LerpAngle(cam.yaw, prensa.yawP, 0.1f);
                cam.pitch = Mathf.Lerp(cam.pitch, 7f, 0.1f);
            }
            float y = tour.auf.gm.Dungeon.VideoPressY(prensa.cual);
            // Records the first upward crossing of height 5.9 after the first 20 frames.
            if (arriba < 0 && tour.auf.frame - f0 > 20 && y >= 5.9f && yAntes < 5.9f) {
                arriba = tour.auf.frame;
            }
            yAntes = y;
            float avance = Vector3.Dot(tour.auf.gm.Deployed.transform.position - prensa.P, prensa.dirP);
            if (modo == 0) {
                // In mode 0 the run starts one frame after the press reaches the top.
                if (sale < 0 && arriba >= 0 && tour.auf.frame - arriba >= 1) {
                    sale = tour.auf.frame;
                }
                if (sale >= 0 && llego < 0 && avance >= 0f) {
                    llego = tour.auf.frame;
                    prensa.viaje = llego - sale;
                }
            } else if (sale < 0 && tour.auf.frame - f0 > 20 && y >= 5.9f) {
                // Other modes convert seconds to frames at 30 per second and start when the press
                // comes down just after the expected arrival. For example, viaje 30 accepts bajada
                // values above 22 and up to 28.
                float bajada = tour.auf.gm.Dungeon.VideoPressSecsToDown(prensa.cual) * 30f;
                if (bajada <= prensa.viaje - 2 && bajada > prensa.viaje - 8) {
                    sale = tour.auf.frame;
                }
            }
            if (atrapada < 0 && tour.auf.gm.Dungeon.VideoPressPinned) {
                atrapada = tour.auf.frame;
            }
            // Mode 0 runs for 42 frames. Other modes run for up to 150 frames but stop once more
            // than 1.5 past P, unless the press has pinned.
            bool corre = sale >= 0 && tour.auf.frame - sale < (modo == 0 ? 42 : 150) && (modo == 0 || atrapada >= 0 || !(avance > 1.5f));
            if (corre) {
                // Side-on shots steer along dirP; otherwise the camera yaw is eased toward yawP,
                // so plain forward input follows dirP.
                BotInput.Move = deLado ? tour.auf.MoveToward(prensa.dirP, 1f) : new Vector2(0f, 1f);
                BotInput.Held.Add(GKey.Sprint);
                return;
            }
            BotInput.Move = Vector2.zero;
            BotInput.Held.Remove(GKey.Sprint);
        }
    }
    sealed class VistaPrensa {
        public float yawV;
        public float degV;
        public float distV;
        public float altoV;
        public Prensa prensa;
        internal void Colocar() {
            // Places Deployed 0.6 above P facing yawV; Encuadre frames it with a fixed look height
            // of 2.2.
            prensa.tour.auf.gm.Deployed.TeleportTo(prensa.P + Vector3.up * 0.6f, Quaternion.Euler(0f, yawV, 0f));
        }
        internal void Encuadre() {
            prensa.Encuadre(degV, distV, altoV, 2.2f, true);
        }
    }
    sealed class PestanaHangar {
        public int k;
        public HangarCtx ctx;
        /// <summary>
        /// k below 14 selects tab k and sets the sub field to 0; k of 14 or more selects tab 8 and
        /// sets the sub field to k - 13, so k = 15 gives 2. The field is written on the first
        /// HangarUI found.
        /// </summary>
        internal void Aplicar() {
            if (k < 14) {
                ctx.tour.auf.SetTab(k);
                if (ctx.townSubF != null) {
                    ctx.townSubF.SetValue(UnityEngine.Object.FindAnyObjectByType<HangarUI>(), 0);
                }
            } else {
                ctx.tour.auf.SetTab(8);
                if (ctx.townSubF != null) {
                    ctx.townSubF.SetValue(UnityEngine.Object.FindAnyObjectByType<HangarUI>(), k - 13);
                }
            }
        }
    }
    /// <summary>
    /// Shared state for the town shots.
    /// </summary>
    sealed class Recorrido {
        public string escH;
        public BeastData colmillo;
        public Transform fH;
        public Vector3 tcH;
        public Vector3 hangarH;
        public float yawRuina;
        public Vector3 alPueblo;
        public Vector3 junto;
        public Vector3 r0H;
        public gb tour;
        internal bool Si(string n) {
            // An empty escH selects every name; otherwise names must match an entry exactly, so
            // "a, b" does not select "b".
            return escH == "" || System.Array.IndexOf(escH.Split(','), n) >= 0;
        }
        internal void Preparar() {
            colmillo = tour.auf.Synced("colmillo", 12);
            colmillo.nickname = "Colmillo";
            if (SkySystem.Instance != null) {
                SkySystem.Instance.hour = 9.5f;
            }
        }
        internal void Camara(Vector3 look, float deg, float dist, float elev) {
            tour.auf.gm.Cam.enabled = false;
            float ee = elev * Mathf.Deg2Rad;
            Vector3 di = Quaternion.Euler(0f, deg, 0f) * Vector3.forward;
            // Places the camera by yaw and elevation around look: dist 10 at 30° gives 8.66 across
            // and 5 up. It is kept at least 1.2 above the ground at that spot.
            Vector3 p = look + di * (dist * Mathf.Cos(ee)) + Vector3.up * (dist * Mathf.Sin(ee));
            p.y = Mathf.Max(p.y, tour.auf.gm.GroundHeight(p) + 1.2f);
            fH.position = p;
            fH.LookAt(look);
        }
        internal void Limpiar() {
            var gm = tour.auf.gm;
            gm.Toasts.Clear();
            // Toasts are cleared on every call, but the cleanup runs only on every 10th Unity
            // frame.
            if (Time.frameCount % 10 != 0) {
                return;
            }
            Vector3 aqui = gm.Deployed != null ? gm.Deployed.transform.position : gm.Pilot != null ? gm.Pilot.transform.position : tcH;
            foreach (BeastController q in UnityEngine.Object.FindObjectsByType<BeastController>(FindObjectsSortMode.None)) {
                // Destroys every non-player beast with a non-zero guardianIndex within 150 of
                // Deployed, or of Pilot if there is no Deployed, or of tcH if there is neither.
                if (q != null && q.team != BeastController.Team.Player && q.guardianIndex != 0 && Vector3.Distance(q.transform.position, aqui) < 150f) {
                    UnityEngine.Object.Destroy(q.gameObject);
                }
            }
        }
        internal void PilotarEntrada() {
            tour.auf.Pilot(colmillo, tcH + new Vector3(34f, 0f, -36f), 0f);
        }
        internal void IrAlHangar() {
            tour.azi(hangarH + new Vector3(2f, 0f, 9f), 180f);
        }
        internal void PilotarCentro() {
            tour.auf.Pilot(colmillo, tcH + new Vector3(10f, 0f, -4f), 200f);
        }
        internal void PilotarJunto() {
            tour.auf.Pilot(colmillo, junto, yawRuina);
        }
        internal void PilotarJuntoOtraVez() {
            tour.auf.Pilot(colmillo, junto, yawRuina);
        }
    }
    sealed class Entrada {
        public Vector3 entrada;
        public float yawE;
        public Recorrido recorrido;
        /// <summary>
        /// Places the walker at the entrance and restores the follow camera behind yawE.
        /// </summary>
        internal void Colocar() {
            recorrido.tour.azi(entrada, yawE);
            var cam = recorrido.tour.auf.gm.Cam;
            cam.enabled = true;
            cam.yaw = yawE;
            cam.pitch = 8f;
            cam.DesiredDistance = 6f;
        }
        internal void Avanzar() {
            recorrido.Limpiar();
            BotInput.Move = new Vector2(0f, 0.45f);
            // Walks forward at 0.45 while the camera yaw eases 5% per call toward yawE.
            recorrido.tour.auf.gm.Cam.yaw = Mathf.LerpAngle(recorrido.tour.auf.gm.Cam.yaw, yawE, 0.05f);
        }
        internal void Recolocar() {
            recorrido.tour.azi(entrada, yawE);
        }
        internal void Seguir() {
            recorrido.Limpiar();
            // Needs a non-null Pilot; the camera sits 12° off yawE, 4.5 from a point 1.5 above the
            // pilot.
            Vector3 cabeza = recorrido.tour.auf.gm.Pilot.transform.position + Vector3.up * 1.5f;
            recorrido.Camara(cabeza, yawE + 12f, 4.5f, 4f);
            BotInput.Move = recorrido.tour.auf.MoveToward(xg(yawE), 0.45f);
        }
    }
    sealed class VistaHangar {
        public int f0;
        public Recorrido recorrido;
        internal void Paso() {
            recorrido.Limpiar();
            BotInput.Move = Vector2.zero;
            // Orbits 4 above the hangar at distance 30, starting at 20° and turning 5° per 30
            // frames.
            recorrido.Camara(recorrido.hangarH + Vector3.up * 4f, 20f - (recorrido.tour.auf.frame - f0) * 5f / 30f, 30f, 12f);
        }
    }
    sealed class Montura {
        public BeastController me;
        public Vector3 frenteC;
        public float yawK;
        public Vector3 cm;
        public float y0;
        public Recorrido recorrido;
        internal void Colocar() {
            recorrido.tour.azi(frenteC, yawK);
        }
        internal void Recolocar() {
            recorrido.tour.azi(frenteC, yawK);
        }
    }
    sealed class MonturaGiro {
        public int f0;
        public Montura montura;
        internal void Paso() {
            montura.recorrido.Limpiar();
            BotInput.Move = Vector2.zero;
            // The distance is at least 8, or 4.5 times the beast radius when that is larger.
            montura.recorrido.Camara(montura.cm, montura.y0 + 40f + (montura.recorrido.tour.auf.frame - f0) * 12f / 30f, Mathf.Max(8f, montura.me.Radius * 4.5f), 7f);
        }
    }
    sealed class MonturaSubir {
        public int f0;
        public Montura montura;
        internal void Paso() {
            var recorrido = montura.recorrido;
            recorrido.Limpiar();
            recorrido.Camara(montura.cm, montura.y0 + 75f, Mathf.Max(9f, montura.me.Radius * 5f), 6f);
            int t = recorrido.tour.auf.frame - f0;
            // Walks toward yawK for 48 frames, then stops; at t 54 Mount is pressed unless
            // piloting has already started.
            BotInput.Move = t < 48f ? recorrido.tour.auf.MoveToward(xg(montura.yawK), 0.4f) : Vector2.zero;
            if (t == 54 && !recorrido.tour.auf.gm.Piloting) {
                recorrido.tour.auf.press.Add(GKey.Mount);
            }
        }
    }
    sealed class Delta {
        public Vector3 iniD;
        public float yawD;
        public Recorrido recorrido;
        internal void Colocar() {
            recorrido.tour.auf.Pilot(recorrido.colmillo, iniD, yawD);
        }
        internal void Paso() {
            recorrido.Limpiar();
            BeastController me = recorrido.tour.auf.gm.Deployed;
            // Nothing is framed or driven while there is no deployed beast.
            if (me == null) {
                return;
            }
            recorrido.Camara(me.transform.position + Vector3.up * (me.Height * 0.5f), yawD + 115f, 15f, 9f);
            BotInput.Move = recorrido.tour.auf.MoveToward(xg(yawD), 0.75f);
        }
    }
    sealed class Muro {
        public Vector3 muro;
        public Recorrido recorrido;
        internal void Colocar() {
            recorrido.tour.auf.Pilot(recorrido.colmillo, muro, recorrido.yawRuina);
        }
    }
    sealed class MuroVista {
        public Vector3 c3;
        public int f0;
        public Muro muro;
        internal void Paso() {
            var recorrido = muro.recorrido;
            recorrido.Limpiar();
            BotInput.Move = Vector2.zero;
            // Pulls back from 12 at 1.5 per 30 frames, from a point 30 units against alPueblo.
            recorrido.Camara(c3 - recorrido.alPueblo * 30f, recorrido.yawRuina + 180f, 12f + (recorrido.tour.auf.frame - f0) * 1.5f / 30f, 6f);
        }
    }
    sealed class Ruina {
        public BeastController me4;
        public int f0;
        public Recorrido recorrido;
        internal void Paso() {
            recorrido.Limpiar();
            BotInput.Move = Vector2.zero;
            if (me4 != null) {
                xi(xh(), me4.transform.position);
            }
            // Wide orbit at distance 52 and 18° elevation, turning 6° per 30 frames.
            recorrido.Camara(recorrido.r0H + Vector3.up * 5f, recorrido.yawRuina + 150f + (recorrido.tour.auf.frame - f0) * 6f / 30f, 52f, 18f);
        }
    }
    sealed class Tienda {
        public HangarUI hp;
        public Action<string, object> setP;
        public gb tour;
        internal void SetPrivado(string n, object v) {
            // Writes a non-public instance field of hp by name and does nothing when the field is
            // not found or hp is null.
            FieldInfo campo = typeof(HangarUI).GetField(n, BindingFlags.Instance | BindingFlags.NonPublic);
            if (campo != null && hp != null) {
                campo.SetValue(hp, v);
            }
        }
        internal void Abrir() {
            tour.auf.gm.OpenHangar();
            tour.auf.SetTab(12);
            // setP must be assigned before Abrir, since invoking a null delegate throws.
            setP("shopOpened", true);
            setP("shopCat", Shop.Cat.Pase);
        }
    }
    sealed partial class kj {
        public BeastController me5;
        public BeastController g5;
        public Recorrido recorrido;
        internal void Paso() {
            recorrido.Limpiar();
            BotInput.Move = Vector2.zero;
            BeastController otro = xh();
            if (otro == null) {
                return;
            }
            xi(otro, me5.transform.position);
            // The camera looks halfway between a point near the top of me5 and the middle of the
            // other beast, pulled back half their separation plus 9.
            Vector3 cabeza = me5.transform.position + Vector3.up * (me5.Height * 0.9f);
            recorrido.Camara(Vector3.Lerp(cabeza, otro.transform.position + Vector3.up * otro.Height * 0.5f, 0.5f), recorrido.yawRuina + 180f + 12f, Vector3.Distance(cabeza, otro.transform.position) * 0.5f + 9f, 7f);
        }
        internal void Soltar() {
            // Re-enables the WildBeastAI on g5 when it has one, then restores the follow camera at
            // distance 16 and pitch 14.
            WildBeastAI ia = g5.GetComponent<WildBeastAI>();
            if (ia != null) {
                ia.enabled = true;
            }
            var cam = recorrido.tour.auf.gm.Cam;
            cam.enabled = true;
            cam.DesiredDistance = 16f;
            cam.pitch = 14f;
        }
    }
}
}
