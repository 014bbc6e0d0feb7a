/*
 * Films scripted camera takes of a single deployed beast and logs measurements for each one.
 * Desplegar pilots the beast with a fixed appearance and clears nearby wild beasts. Medir derives
 * the framing values from the bones, and these are stored in fields that later framing calls read.
 * The coroutines then alternate between setup with rec false and marked takes with rec true, and
 * append measurement lines to sections. The first nested class keeps a target alive and stunned
 * while the beast fires at it, then finishes it off or destroys it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    public partial class VideoTour : MonoBehaviour
    {
        private sealed partial class gz
        {
            internal void Rematar()
            {
                // Damage of twice maxHp always exceeds the remaining health, so the kill does not
                // depend on armour or current hp. Any MeshyCorpse found afterwards becomes the aim
                // point.
                if (wg != null && wg.IsAlive)
                    wg.TakeDamage(wg.stats.maxHp * 2f, wg.transform.position + Vector3.up * 2f, bcl.bcg.auf.gm.Deployed);
                MeshyCorpse corpse = UnityEngine.Object.FindAnyObjectByType<MeshyCorpse>();
                if (corpse != null)
                    bcl.bcg.auf.AimAt(corpse.transform.position + Vector3.up * 1.5f, 0.12f, 14f);
            }

            internal void SoltarBlanco()
            {
                // stunT is set to 30 on the new target, while Disparar only raises it to at least
                // 1.
                target = bcl.bcg.auf.SpawnWild("astado", 20, bcl.bcg.auf.AheadSide(24f, 3f), false);
                target.stunT = 30f;
            }

            internal void Disparar()
            {
                // With no target, nothing happens, not even Fire.
                if (tg == null) return;
                // Se le recupera la vida antes de cada disparo para que el blanco aguante la toma.
                if (tg.hp < tg.stats.maxHp * 0.3f) tg.hp = tg.stats.maxHp * 0.8f;
                // Mathf.Max keeps a longer stun that is already running and only guarantees that
                // at least 1 remains.
                tg.stunT = Mathf.Max(tg.stunT, 1f);
                bcl.bcg.auf.AimAt(tg.transform.position + Vector3.up * tg.AimHeight, 0.2f, 8f);
                BotInput.Fire = true;
                // Every 50 frames one key press is queued, alternating between two keys. Frame 100
                // gives Dash, frame 150 gives Jump and frame 200 gives Dash again.
                if (bcl.bcg.auf.frame % 50 == 0) bcl.bcg.auf.press.Add(bcl.bcg.auf.frame % 100 == 0 ? GKey.Dash : GKey.Jump);
            }

            internal void Limpiar()
            {
                // Only the target's GameObject is destroyed, and the tg reference is left as it
                // is.
                if (tg != null) UnityEngine.Object.Destroy(tg.gameObject);
            }
        }

        private sealed partial class ha
        {
            /// <summary>
            /// Copied into armorId by every Desplegar. PintadaPorSiMisma and PintadaOmega never set
            /// it, so they reuse whatever value the last caller left.
            /// </summary>
            public string armadura;
            /// <summary>
            /// Where Desplegar pilots the beast and where the "regresa" step moves it back to.
            /// </summary>
            public Vector3 spot;
            /// <summary>
            /// largo and ancho are half-sizes from the bone box with margins added, and alto is the
            /// full height above the ground. Medir writes all three and doubles largo and ancho
            /// only in its report.
            /// </summary>
            public float largo;
            public float ancho;
            public float alto;
            /// <summary>
            /// Framing centre that Medir sets at mid-height above the ground.
            /// </summary>
            public Vector3 c;
            /// <summary>
            /// Base camera distance that every take scales.
            /// </summary>
            public float lejos;
            /// <summary>
            /// Transform that Encuadrar and EncuadrarDeLado move and point. Its pose is visible on
            /// its own only while the game camera is disabled.
            /// </summary>
            public Transform fc;
            public gb tour;

            /// <summary>Despliega la bestia con su aspecto fijado y quita las salvajes que queden cerca.</summary>
            internal bool Desplegar(string id, bool omega, int ruta)
            {
                // ok is set only at the end of the body, so a body that stops early leaves the
                // result false.
                bool ok = false;
                tour.auf.Safe("bastion " + id, () =>
                {
                    if (SkySystem.Instance != null) SkySystem.Instance.hour = 9.5f;
                    // Clearing the second weapon, paint and decal makes every deploy start from
                    // the same look, whatever the synced data held.
                    BeastData data = tour.auf.Synced(id, Fps);
                    data.armorId = armadura;
                    data.weapon2Id = "";
                    data.paint = 0;
                    data.decal = 0;
                    data.evolved = omega;
                    data.evoRoute = ruta;
                    tour.auf.gm.Cam.enabled = true;
                    BotInput.HasAim = false;
                    tour.auf.Pilot(data, spot, 0f);
                    // This removes every BeastController within 160 units of the deployed beast
                    // whose team is not the default value.
                    foreach (BeastController e in UnityEngine.Object.FindObjectsByType<BeastController>(FindObjectsSortMode.None))
                        if (e != null && e.team != default && Vector3.Distance(e.transform.position, tour.auf.gm.Deployed.transform.position) < 160f)
                            UnityEngine.Object.Destroy(e.gameObject);
                    ok = tour.auf.gm.Deployed != null;
                });
                return ok;
            }

            /// <summary>Mide la bestia por sus huesos y deja el encuadre (largo, ancho, alto, centro, distancia).</summary>
            internal void Medir(string id)
            {
                BeastController bc = tour.auf.gm.Deployed;
                if (bc == null) return;
                bool huesos = false;
                Bounds caja = new Bounds(bc.transform.position, Vector3.zero);
                foreach (SkinnedMeshRenderer re in bc.GetComponentsInChildren<SkinnedMeshRenderer>())
                    if (re.enabled && !re.forceRenderingOff)
                        foreach (Transform b in re.bones)
                            if (b != null)
                            {
                                // The box starts at the first valid bone, not at the root, so a
                                // root far from the mesh does not stretch the bounds.
                                if (!huesos) { caja = new Bounds(b.position, Vector3.zero); huesos = true; }
                                else caja.Encapsulate(b.position);
                            }
                // Fallback when no enabled renderer has bones: a box of 2R × H × 3R set half a
                // height above the root. R=1 and H=2 give a 2×2×3 box centred 1 unit up.
                if (!huesos)
                    caja = new Bounds(bc.transform.position + Vector3.up * bc.Height * 0.5f, new Vector3(bc.Radius * 2f, bc.Height, bc.Radius * 3f));
                float suelo = tour.auf.gm.GroundHeight(bc.transform.position);
                // Worked example: extents.z 2 gives largo 2.3, extents.x 1 gives ancho 1.3, and a
                // top 4 above the ground gives alto 5. lejos is then max(2.3·2.1=4.83, 5·1.5=7.5)
                // = 7.5.
                largo = caja.extents.z * 1.15f;
                ancho = caja.extents.x * 1.3f;
                alto = (caja.max.y - suelo) * 1.25f;
                c = new Vector3(caja.center.x, suelo + alto * 0.5f, caja.center.z);
                lejos = Mathf.Max(Mathf.Max(largo, ancho) * 2.1f, alto * 1.5f);
                // Reported as 0 when there is no rig or no model.
                float escalaModelo = bc.rig != null && bc.rig.model != null ? bc.rig.model.lossyScale.y : 0f;
                tour.auf.sections.Add($"medida\t{id}\tlargo {largo * 2f:F1} ancho {ancho * 2f:F1} alto {alto:F1} · juego: radio {bc.Radius:F1} alto {bc.Height:F1} · raíz sobre el piso {bc.transform.position.y - suelo:F3}{tour.axt(bc)} tamaño {bc.transform.lossyScale.y:F2}/{escalaModelo:F2} · mallas={huesos} · piezas 3D={bc.GetComponentsInChildren<SkinnedMeshRenderer>().Length}");
            }

            /// <summary>Coloca la cámara libre alrededor de la bestia, relativo a hacia dónde mira.</summary>
            internal void Encuadrar(float deg, float dist, float elev, Vector3 look)
            {
                BeastController bc = tour.auf.gm.Deployed;
                if (bc == null) return;
                BotInput.HasAim = true;
                // With an aim point 300 units ahead along the current facing and zero movement,
                // the beast stays put and keeps its heading while the camera moves around it.
                BotInput.Aim = c + bc.transform.forward * 300f;
                BotInput.Move = Vector2.zero;
                tour.axs(null);
                float rad = elev * Mathf.Deg2Rad;
                // The angle deg is relative to the beast's yaw, so deg 0 puts the camera straight
                // ahead of it. elev tilts the camera up: dist 10 at 12° gives about 9.78
                // horizontal and 2.08 vertical.
                Vector3 dir = Quaternion.Euler(0f, bc.transform.eulerAngles.y + deg, 0f) * Vector3.forward;
                Vector3 pos = look + dir * (dist * Mathf.Cos(rad)) + Vector3.up * (dist * Mathf.Sin(rad));
                // Keeps the camera at least 0.35 above the ground under it, so low elevations do
                // not sink it into terrain.
                pos.y = Mathf.Max(pos.y, tour.auf.gm.GroundHeight(pos) + 0.35f);
                fc.position = pos;
                fc.LookAt(look);
            }

            /// <summary>Coloca la cámara libre en un rumbo fijo del mundo, siguiendo a la bestia mientras anda.</summary>
            internal void EncuadrarDeLado(float degMundo, float dist, float elev)
            {
                BeastController bc = tour.auf.gm.Deployed;
                if (bc == null) return;
                tour.axs(null);
                tour.auf.gm.Cam.enabled = false;
                // Recomputed from the current position on every call, so a camera re-placed while
                // the beast walks keeps following it. The heading degMundo is fixed in world
                // space.
                Vector3 centro = bc.transform.position + Vector3.up * (alto * 0.45f);
                BotInput.HasAim = true;
                BotInput.Aim = centro + bc.transform.forward * 300f;
                float rad = elev * Mathf.Deg2Rad;
                Vector3 dir = Quaternion.Euler(0f, degMundo, 0f) * Vector3.forward;
                Vector3 pos = centro + dir * (dist * Mathf.Cos(rad)) + Vector3.up * (dist * Mathf.Sin(rad));
                pos.y = Mathf.Max(pos.y, tour.auf.gm.GroundHeight(pos) + 0.35f);
                fc.position = pos;
                fc.LookAt(centro);
            }

            internal IEnumerator PintadaPorSiMisma(string id)
            {
                hj blancos = new hj();
                blancos.bdt = this;
                tour.auf.rec = false;
                // Nothing is filmed if the deploy fails.
                if (!Desplegar(id, false, 0)) yield break;
                yield return tour.auf.Wait(1.5f);
                Medir(id);
                string at = $"bastion|{wy(id)}|";
                // frente is captured once after the settle wait and offsets the close-up look
                // points even if the beast turns later.
                Vector3 frente = tour.auf.gm.Deployed.transform.forward;
                tour.auf.gm.Cam.enabled = false;
                // Uses the same -35, lejos, 12 and c values as the first bda call, and the 0.3 s
                // wait lets the view settle while rec is still false.
                Encuadrar(-35f, lejos, 12f, c);
                yield return tour.auf.Wait(0.3f);

                tour.auf.rec = true;
                yield return bda(at + "Vuelta completa", 10f, -35f, 325f, lejos, 12f, c);
                yield return bda(at + "Desde arriba: pieza del lomo", 5f, 215f, 35f, lejos * 1.0f, 48f, c);
                yield return bda(at + "De cerca: casco y pecho", 6f, -75f, 75f, lejos * 0.6f, 10f, c + frente * (largo * 0.7f) + Vector3.up * (alto * 0.08f));
                yield return bda(at + "De cerca: costado y patas", 5f, 55f, 125f, lejos * 0.68f, 6f, c + Vector3.down * (alto * 0.12f));
                yield return bda(at + "De cerca: pieza del lomo", 5f, 120f, 240f, lejos * 0.66f, 32f, c + Vector3.up * (alto * 0.3f));

                tour.auf.rec = false;
                EncuadrarDeLado(90f, lejos * 1.1f, 8f);
                // The walk starts while rec is false, so the 1.2 s wait gets the beast moving
                // before the take.
                BotInput.Move = new Vector2(0.35f, 0f);
                yield return tour.auf.Wait(1.2f);
                tour.auf.rec = true;
                tour.auf.Mark(at + "Caminando, de lado");
                // The lambda re-applies framing and movement each time Shot invokes it, which
                // keeps the camera locked to the moving beast.
                yield return tour.auf.Shot("", "", 4.5f, () =>
                {
                    EncuadrarDeLado(90f, lejos * 1.1f, 8f);
                    BotInput.Move = new Vector2(0.35f, 0f);
                });
                tour.auf.Mark(at + "Corriendo, de frente y lado");
                yield return tour.auf.Shot("", "", 4.5f, () =>
                {
                    EncuadrarDeLado(90f, lejos * 1.2f, 10f);
                    BotInput.Move = new Vector2(0.8f, -0.6f);
                    BotInput.Held.Add(GKey.Sprint);
                });
                // HasAim is turned off and the game camera handed back before the gameplay-view
                // takes.
                tour.auf.rec = false;
                BotInput.HasAim = false;
                tour.auf.gm.Cam.enabled = true;
                tour.auf.Safe("regresa", () =>
                {
                    tour.auf.MoveTo(spot, 0f);
                    // The distance is clamped between 8 and 18. lejos 7.5 gives 9, and lejos 20
                    // gives 24, which is clamped to 18.
                    tour.auf.gm.Cam.DesiredDistance = Mathf.Clamp(lejos * 1.2f, 8f, 18f);
                    tour.auf.gm.Cam.pitch = 14f;
                });
                yield return tour.auf.Wait(0.8f);

                // La misma carrera que ve el jugador, con la cámara del juego.
                tour.auf.rec = true;
                tour.auf.Mark(at + "Corriendo, como se ve al jugar");
                yield return tour.auf.Shot("", "", 4.0f, () =>
                {
                    tour.axs(null);
                    BotInput.Move = new Vector2(0f, 1f);
                    BotInput.Held.Add(GKey.Sprint);
                    // LerpAngle moves the camera yaw 4% per call toward the beast's heading plus
                    // 70°, taking the short way across 0/360.
                    tour.auf.gm.Cam.yaw = Mathf.LerpAngle(tour.auf.gm.Cam.yaw, tour.auf.gm.Deployed.transform.eulerAngles.y + 70f, 0.04f);
                });

                tour.auf.rec = false;
                // blanco is cleared first, so tg ends up null, not holding an earlier value, if
                // the Safe body does not assign it.
                blancos.blanco = null;
                tour.auf.Safe("blanco", blancos.bdu);
                blancos.tg = blancos.blanco;
                yield return tour.auf.Wait(0.4f);

                tour.auf.rec = true;
                tour.auf.Mark(at + "Disparando, como se ve al jugar");
                yield return tour.auf.Shot("", "", 4.5f, blancos.bdv);
                tour.auf.rec = false;
                tour.auf.Safe("limpiar", blancos.bdw);
            }

            /// <summary>Vuelta, de cerca y caminando con una armadura puesta en la pieza del lomo.</summary>
            internal IEnumerator PintadaConArmadura(string id, string arm)
            {
                tour.auf.rec = false;
                armadura = arm;
                if (!Desplegar(id, false, 0)) yield break;
                yield return tour.auf.Wait(1.5f);
                Medir($"{id} {arm}");
                ArmorDef ad = Catalog.GetArmor(arm);
                // "std" or an id the catalog does not know produces the "sin armadura" label, and
                // any other id shows the armor's name.
                string at = $"bastion|{wy(id)}" + (arm == "std" || ad == null ? " · sin armadura" : $" · armadura {ad.name}") + "|";
                Vector3 frente = tour.auf.gm.Deployed.transform.forward;
                tour.auf.gm.Cam.enabled = false;
                Encuadrar(-35f, lejos, 12f, c);
                yield return tour.auf.Wait(0.3f);

                tour.auf.rec = true;
                // "std" gets only a short 5 s turn and ends there, without close-ups or walking.
                if (arm == "std")
                {
                    yield return bda(at + "Así es hoy · vuelta completa", 5f, -35f, 325f, lejos, 12f, c);
                    tour.auf.rec = false;
                    yield break;
                }
                yield return bda(at + "Vuelta completa", 7.5f, -35f, 325f, lejos, 12f, c);
                yield return bda(at + "De cerca: cabeza y pecho", 3.5f, -70f, 60f, lejos * 0.6f, 10f, c + frente * (largo * 0.7f) + Vector3.up * (alto * 0.08f));
                yield return bda(at + "De cerca: costado y lomo", 3.5f, 60f, 150f, lejos * 0.68f, 22f, c);
                tour.auf.rec = false;
                EncuadrarDeLado(90f, lejos * 1.1f, 8f);
                BotInput.Move = new Vector2(0.35f, 0f);
                yield return tour.auf.Wait(1.2f);
                tour.auf.rec = true;
                tour.auf.Mark(at + "Caminando, de lado");
                yield return tour.auf.Shot("", "", 3.5f, () =>
                {
                    EncuadrarDeLado(90f, lejos * 1.1f, 8f);
                    BotInput.Move = new Vector2(0.35f, 0f);
                });
                tour.auf.Mark(at + "Corriendo, de frente y lado");
                yield return tour.auf.Shot("", "", 2f, () =>
                {
                    EncuadrarDeLado(90f, lejos * 1.2f, 10f);
                    BotInput.Move = new Vector2(0.8f, -0.6f);
                    BotInput.Held.Add(GKey.Sprint);
                });
                tour.auf.rec = false;
            }

            /// <summary>Una vuelta completa de la bestia, en su forma normal o en la Ω de la ruta dada.</summary>
            internal IEnumerator PintadaOmega(string id, bool omega, int ruta, string texto)
            {
                tour.auf.rec = false;
                if (!Desplegar(id, omega, ruta)) yield break;
                yield return tour.auf.Wait(1.5f);
                Medir(id + (omega ? $" omega{ruta}" : ""));
                tour.auf.gm.Cam.enabled = false;
                // Frames slightly closer and higher than the other sequences (0.9·lejos at 14°),
                // using the same values as the single take that follows.
                Encuadrar(-35f, lejos * 0.9f, 14f, c);
                yield return tour.auf.Wait(0.3f);

                tour.auf.rec = true;
                yield return bda($"bastion|{wy(id)}{(omega ? " Ω" : "")}|{texto}", 6f, -35f, 325f, lejos * 0.9f, 14f, c);
                tour.auf.rec = false;
            }

            /// <summary>
            /// Pasos de una bestia: quieta, caminando y corriendo, anotando la altura del hueso de pata
            /// más bajo en cada toma. Una armadura "o" seguida de un dígito pide la forma Ω de esa ruta.
            /// </summary>
            internal IEnumerator PintadaPasos(string id, string arm)
            {
                hl pasos = new hl();
                pasos.bdx = this;
                // Only exactly "o" plus one digit counts. "o2" deploys route 2 with armadura "std"
                // and the label "de Bastión". "o7" deploys route 7, but the label index is clamped
                // to 2. "o" alone or "o12" is treated as an armor id.
                bool omega = arm.Length == 2 && arm[0] == 'o' && char.IsDigit(arm[1]);
                tour.auf.rec = false;
                armadura = omega ? "std" : arm;
                if (!Desplegar(id, omega, omega ? arm[1] - '0' : 0)) yield break;
                yield return tour.auf.Wait(1.5f);
                Medir($"{id} {arm}");
                ArmorDef ad = omega ? null : Catalog.GetArmor(arm);
                string[] formas = { "clásica", "de Asalto", "de Bastión" };
                // ad is null for omega, so the label depends only on the route digit.
                string at = $"bastion|{wy(id)}" + (omega ? $" · forma Ω {formas[Mathf.Clamp(arm[1] - '0', 0, 2)]}" : arm == "std" || ad == null ? " · sin armadura" : $" · armadura {ad.name}") + "|";
                tour.auf.gm.Cam.enabled = false;
                Encuadrar(-35f, lejos, 5f, c);
                yield return tour.auf.Wait(0.3f);

                // lo and hi start at opposite extremes, so the first recorded height replaces
                // both. They are reset before each take so that every logged range covers that
                // take only.
                pasos.lo = float.MaxValue;
                pasos.hi = float.MinValue;
                pasos.clips = new Dictionary<string, int>();
                pasos.vel = 0f;
                pasos.sube0 = float.MaxValue;
                pasos.sube1 = float.MinValue;
                pasos.enAire = 0;
                pasos.cuenta = 0;
                tour.auf.rec = true;
                tour.auf.Mark(at + "Quieta · vuelta completa");
                hm quieta = new hm();
                quieta.bec = pasos;
                quieta.f0 = tour.auf.frame;
                // RoundToInt(150f) is simply 150.
                quieta.nf = Mathf.RoundToInt(150f);
                yield return tour.auf.Shot("", "", 5f, quieta.bed);
                tour.auf.sections.Add($"pasos\t{id} {arm}\tquieta: hueso de pata más bajo de {pasos.lo:F2} a {pasos.hi:F2}{pasos.bdz()}");

                tour.auf.rec = false;
                EncuadrarDeLado(90f, lejos * 1.1f, 4f);
                // Move 0.18 is lower than the 0.35 used in the other walking takes.
                BotInput.Move = new Vector2(0.18f, 0f);
                yield return tour.auf.Wait(1.2f);
                pasos.lo = float.MaxValue;
                pasos.hi = float.MinValue;
                pasos.bdz();
                tour.auf.rec = true;
                tour.auf.Mark(at + "Caminando, de lado");
                yield return tour.auf.Shot("", "", 4f, pasos.bea);
                tour.auf.sections.Add($"pasos\t{id} {arm}\tcaminando: hueso de pata más bajo de {pasos.lo:F2} a {pasos.hi:F2}{pasos.bdz()}");

                pasos.lo = float.MaxValue;
                pasos.hi = float.MinValue;
                tour.auf.Mark(at + "Corriendo, de lado");
                yield return tour.auf.Shot("", "", 2f, pasos.beb);
                tour.auf.sections.Add($"pasos\t{id} {arm}\tcorriendo: hueso de pata más bajo de {pasos.lo:F2} a {pasos.hi:F2}{pasos.bdz()}");
                tour.auf.rec = false;
            }
        }
    }
}
