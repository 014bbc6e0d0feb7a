/*
 * Scripted helpers the video tour drives shot by shot. The ik partial places, frames and finishes
 * the scene's boss, and Rival does the same for a rival set 45 ahead of the player's beast.
 * OleadaArena zeroes the arena countdown and empties the arena through reflection, Duelo stages a
 * choreographed fight with a hand-placed camera, and ToqueSello walks up to a dungeon seal and
 * touches it. Methods taking f0 measure elapsed frames as the current frame minus f0, so they
 * expect a call on every frame of a shot. Rival, OleadaArena, Duelo and ToqueSello dereference
 * their public fields without checks, so those fields must be filled before the first call.
 */
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace MecaBestias
{
    public partial class VideoTour : MonoBehaviour
    {
        // ---------------------------------------------------------------
        // Jefe de la escena: se planta delante, se encuadra y se remata.
        // ---------------------------------------------------------------
        private sealed partial class ik
        {
            /// <summary>
            /// Puts the boss 24 ahead of me, facing back toward me, at the boss's own current
            /// height, and sets stunT to 3; does nothing if either beast is missing.
            /// </summary>
            internal void PlantarJefe()
            {
                if (jefe != null && me != null)
                {
                    Vector3 pos = me.transform.position + me.transform.forward * 24f;
                    pos.y = jefe.transform.position.y;
                    jefe.TeleportTo(pos, Quaternion.LookRotation(-me.transform.forward));
                    jefe.stunT = 3f;
                }
            }

            /// <summary>
            /// With a boss present, the third argument to bgp.bet is 0.8 times the gap plus 1.2
            /// times the boss height plus 8; a gap of 24 and a height of 10 give 19.2 + 12 + 8 =
            /// 39.2.
            /// </summary>
            internal void EncuadrarJefe()
            {
                bgs();
                bgp.beq.ayb(jefe);
                if (jefe != null)
                    bgp.bet(wz(me, jefe), yL,
                            Vector3.Distance(me.transform.position, jefe.transform.position) * 0.8f + jefe.Height * 1.2f + 8f, 7f);
            }

            /// <summary>
            /// Same preparation as EncuadrarJefe, but hands both beasts to bgp.bex instead of
            /// computing the framing here.
            /// </summary>
            internal void SeguirJefe()
            {
                bgs();
                bgp.beq.ayb(jefe);
                bgp.bex(me, jefe);
            }

            internal void RematarJefe()
            {
                if (jefe != null)
                {
                    // Setting hp to 1 first means the 1e8 hit lands on a bar that is already
                    // almost empty; me goes in as the last argument of TakeDamage.
                    jefe.hp = 1f;
                    jefe.TakeDamage(1e8f, jefe.transform.position, me);
                }
            }

            // Plano abierto que gira despacio alrededor de los dos.
            internal void TomaAlejada(int f0)
            {
                bgs();
                if (jefe != null)
                {
                    // Raises stunT to at least 0.5 every frame, never lowering a larger value such
                    // as the 3 set by PlantarJefe.
                    jefe.stunT = Mathf.Max(jefe.stunT, 0.5f);
                    // The second argument starts at yL - 40 and grows by 10 for every 30 frames
                    // since f0, so 90 frames in it is yL - 10.
                    bgp.bet(wz(me, jefe), yL - 40f + (bgp.beq.auf.frame - f0) * 10f / 30f, 46f, 16f);
                }
            }

            // Plano sobre el jefe, a media altura.
            internal void TomaJefe(int f0)
            {
                bgs();
                if (jefe != null)
                {
                    jefe.stunT = Mathf.Max(jefe.stunT, 0.5f);
                    // Passes the point at half the boss height; the second argument starts at yL +
                    // 150 and rises 8 per 30 frames, and a boss 10 tall gives a third argument of
                    // 1.3 * 10 + 8 = 21.
                    bgp.bet(jefe.transform.position + Vector3.up * (jefe.Height * 0.5f),
                            yL + 150f + (bgp.beq.auf.frame - f0) * 8f / 30f, jefe.Height * 1.3f + 8f, 8f);
                }
            }

            /// <summary>
            /// Refills me to max hp on each call and releases fire and aim on BotInput; the second
            /// argument to bgp.bet rises 10 per 30 frames from yL.
            /// </summary>
            internal void TomaCierre(int f0)
            {
                if (me != null) me.hp = me.stats.maxHp;
                BotInput.Fire = false;
                BotInput.HasAim = false;
                bgp.bet(mL, yL + (bgp.beq.auf.frame - f0) * 10f / 30f, 30f, 9f);
            }
        }

        // ---------------------------------------------------------------
        // Rival que aparece a 45 m delante de la bestia del jugador.
        // ---------------------------------------------------------------
        private sealed class Rival
        {
            public BeastController me;
            /// <summary>
            /// Plantar uses the rival directly, while Curar, Rematar and the camera branches test
            /// it for null first.
            /// </summary>
            public BeastController r;
            public float yR;
            public Vector3 mR;
            /// <summary>
            /// Plantar, Acercar, Encuadrar, Seguir and TomaCierre reach the game, the frame counter
            /// and the camera calls through sec.
            /// </summary>
            public ht sec;

            /// <summary>
            /// Places the rival 45 ahead of me, facing back toward me, at the ground height of that
            /// spot plus 1, so it lands on the terrain rather than at either beast's height.
            /// </summary>
            internal void Plantar()
            {
                Vector3 pos = me.transform.position + me.transform.forward * 45f;
                pos.y = sec.beq.auf.gm.GroundHeight(pos) + 1f;
                r.TeleportTo(pos, Quaternion.LookRotation(-me.transform.forward));
            }

            // La bestia propia no cae y el rival no baja del 30 %.
            internal void Curar()
            {
                if (me != null) me.hp = me.stats.maxHp;
                // Below 30 % the rival is put back to 55 %, not to full: with a max of 200, an hp
                // of 50 (under 60) becomes 110, while 60 or more is left alone.
                if (r != null && r.hp < r.stats.maxHp * 0.3f) r.hp = r.stats.maxHp * 0.55f;
            }

            internal void Acercar()
            {
                sec.beq.aya(r);
                Curar();
                if (r != null) sec.bex(me, r);
                // Clears BotInput.Move last, after bex has run for this frame.
                BotInput.Move = Vector2.zero;
            }

            /// <summary>
            /// Passes r to aya and ayb and heals; the third argument is 0.9 times the gap plus 14,
            /// so at the 45 set by Plantar it is 54.5.
            /// </summary>
            internal void Encuadrar()
            {
                sec.beq.aya(r);
                Curar();
                sec.beq.ayb(r);
                if (r != null)
                    sec.bet(wz(me, r), yR, Vector3.Distance(me.transform.position, r.transform.position) * 0.9f + 14f, 7f);
            }

            /// <summary>
            /// Like Encuadrar, but leaves the framing to sec.bex instead of a computed distance.
            /// </summary>
            internal void Seguir()
            {
                sec.beq.aya(r);
                Curar();
                sec.beq.ayb(r);
                if (r != null) sec.bex(me, r);
            }

            /// <summary>
            /// Same finish as RematarJefe: hp to 1, then a 1e8 hit with me as the last argument.
            /// </summary>
            internal void Rematar()
            {
                if (r != null)
                {
                    r.hp = 1f;
                    r.TakeDamage(1e8f, r.transform.position, me);
                }
            }

            internal void TomaCierre(int f0)
            {
                if (me != null) me.hp = me.stats.maxHp;
                BotInput.Fire = false;
                BotInput.HasAim = false;
                // Third and fourth arguments are 24 and 8 here, and the second rises 10 per 30
                // frames from yR.
                sec.bet(mR, yR + (sec.beq.auf.frame - f0) * 10f / 30f, 24f, 8f);
            }
        }

        // ---------------------------------------------------------------
        // Oleadas de la arena: cuenta atrás a cero y arena vacía.
        // ---------------------------------------------------------------
        private sealed class OleadaArena
        {
            /// <summary>
            /// Written with 0f by ParaCuenta and Vaciar, so the field it names must hold a float.
            /// </summary>
            public FieldInfo fCount;
            /// <summary>
            /// Vaciar acts on this field only when its value is an IList.
            /// </summary>
            public FieldInfo fEnem;
            /// <summary>
            /// Receives the boxed int 4 from Vaciar, so the field must be an int.
            /// </summary>
            public FieldInfo fWave;
            /// <summary>
            /// Vaciar looks up the private instance field waveRunning on this type, so it has to
            /// match the arena's runtime type.
            /// </summary>
            public System.Type aT;
            public ht sec;

            internal void ParaCuenta()
            {
                fCount.SetValue(sec.beq.auf.gm.Arena, 0f);
            }

            /// <summary>
            /// Destroys every BeastController in the enemy list, clears the list, sets the wave
            /// field to 4, clears waveRunning and zeroes the count.
            /// </summary>
            internal void Vaciar()
            {
                var arena = sec.beq.auf.gm.Arena;
                if (fEnem.GetValue(arena) is IList lista)
                {
                    // The c != null test uses Unity's overloaded equality, so entries whose
                    // objects were already destroyed are skipped.
                    foreach (object e in lista)
                        if (e is BeastController c && c != null) Destroy(c.gameObject);
                    // Clearing after the loop rather than inside it keeps the foreach from running
                    // over a modified list.
                    lista.Clear();
                }
                fWave.SetValue(arena, 4);
                // GetField returns null when waveRunning is absent, and SetValue on that null
                // would throw.
                aT.GetField("waveRunning", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(arena, false);
                fCount.SetValue(arena, 0f);
            }
        }

        // ---------------------------------------------------------------
        // Duelo entre la bestia del jugador (bA) y el Eco (bE) con cámara libre.
        // ---------------------------------------------------------------
        private sealed class Duelo
        {
            public BeastController bE;
            public BeastController bA;
            /// <summary>
            /// Filled by Inspeccionar; Camara clamps to it, and Colocar places both beasts relative
            /// to it.
            /// </summary>
            public Vector3 centro;
            /// <summary>
            /// False until Camara has taken a position; Colocar resets it so the next take snaps
            /// instead of blending from an old spot.
            /// </summary>
            public bool cIni;
            public Vector3 cPos;
            public Vector3 cMira;
            /// <summary>
            /// Shake radius; Camara lowers it by 0.05 per call, so a shake of 0.7 dies out after 14
            /// calls.
            /// </summary>
            public float sacude;
            public Transform camF;
            public FieldInfo fEmpuje;
            public MethodInfo mGolpe;
            public FieldInfo fInmune;
            /// <summary>
            /// Fraction of max hp the Eco is held at: Mantener floors it at 0.08, and TomaGolpes
            /// sets it to no less than 0.2 after each bA hit.
            /// </summary>
            public float ecoVida;
            public BeastData datoA;
            public string quienD;
            public int rutaD;
            public gb ctx;

            internal float Distancia()
            {
                // Both beasts must be set, since neither is checked before its transform is read.
                return xa(bE.transform.position - bA.transform.position).magnitude;
            }

            internal Vector3 Medio()
            {
                return (xc(bA) + xc(bE)) * 0.5f;
            }

            /// <summary>
            /// Null is tested before IsAlive, so a destroyed or unset beast counts as dead.
            /// </summary>
            internal bool Vivos()
            {
                return bA != null && bA.IsAlive && bE != null && bE.IsAlive;
            }

            internal float Contacto()
            {
                // PlayLeccion and TomaGolpes compare Distancia against this value plus a margin of
                // 1.5 and 1.6.
                return xd(bA) + xd(bE) + 0.6f;
            }

            // Cámara fija dentro del recinto, con sacudida que se apaga sola.
            internal void Camara(Vector3 pos, Vector3 mira, float suave = 1f)
            {
                // Disables gm.Cam and clears gm.Toasts on every call, not just once, so they stay
                // off for the whole shot.
                ctx.auf.gm.Cam.enabled = false;
                ctx.auf.gm.Toasts.Clear();
                // Keeps the camera within 27 of the centre on x and z and between 0.7 and 14 above
                // it: a requested x of centro.x + 40 ends at centro.x + 27.
                pos.x = Mathf.Clamp(pos.x, centro.x - 27f, centro.x + 27f);
                pos.z = Mathf.Clamp(pos.z, centro.z - 27f, centro.z + 27f);
                pos.y = Mathf.Clamp(pos.y, centro.y + 0.7f, centro.y + 14f);
                // A first call, or a suave of 1 or more, snaps to the target; smaller values
                // blend, so 0.3 covers 30 % of the remaining way on each call.
                if (!cIni || suave >= 1f)
                {
                    cPos = pos;
                    cMira = mira;
                    cIni = true;
                }
                else
                {
                    cPos = Vector3.Lerp(cPos, pos, suave);
                    cMira = Vector3.Lerp(cMira, mira, suave);
                }
                Vector3 p = cPos;
                // Shake is added to the copy p, so cPos stays smooth and the next blend starts
                // from the unshaken spot.
                if (sacude > 0f)
                {
                    p += Random.insideUnitSphere * sacude;
                    sacude = Mathf.Max(0f, sacude - 0.05f);
                }
                camF.position = p;
                camF.LookAt(cMira);
            }

            /// <summary>
            /// The sideways offset is the cross of up and xb(bA, bE), scaled by lado (its sign
            /// picks the side) and turned by giro about the vertical; the look point is the
            /// midpoint at 0.45 of the taller beast's height.
            /// </summary>
            internal void CamLado(float lado, float dist, float alto, float giro = 0f, float suave = 1f)
            {
                Vector3 dir = xb(bA, bE);
                Vector3 medio = Medio();
                Vector3 off = Quaternion.Euler(0f, giro, 0f) * (Vector3.Cross(Vector3.up, dir) * lado);
                Camara(new Vector3(medio.x, centro.y + alto, medio.z) + off * dist,
                       new Vector3(medio.x, centro.y + Mathf.Max(bA.Height, bE.Height) * 0.45f, medio.z), suave);
            }

            /// <summary>
            /// Starts opposite the direction xb gives, turned by grados about the vertical, and
            /// looks at the midpoint itself.
            /// </summary>
            internal void CamGiro(float grados, float dist, float alto, float suave = 1f)
            {
                Vector3 dir = xb(bA, bE);
                Vector3 medio = Medio();
                Vector3 off = Quaternion.Euler(0f, grados, 0f) * -dir;
                Camara(new Vector3(medio.x, centro.y + alto, medio.z) + off * dist, medio, suave);
            }

            /// <summary>
            /// Puts the camera at q's position pushed dist along xb(q, otro), lado to the side and
            /// alto up, looking at q's xc point raised by a tenth of its height.
            /// </summary>
            internal void CamHombro(BeastController q, BeastController otro, float dist, float lado, float alto, float suave = 1f)
            {
                Vector3 dir = xb(q, otro);
                Vector3 lat = Vector3.Cross(Vector3.up, dir);
                Camara(q.transform.position + dir * dist + lat * lado + Vector3.up * alto,
                       xc(q) + Vector3.up * (q.Height * 0.1f), suave);
            }

            internal void Empuje(BeastController q, Vector3 v)
            {
                fEmpuje.SetValue(q, v);
            }

            internal void Golpe(BeastController q, bool fuerte)
            {
                // Routes the invocation through ctx.auf.Safe under the label "duelo golpe", with
                // fuerte as the single argument.
                ctx.auf.Safe("duelo golpe", () => mGolpe.Invoke(q, new object[] { fuerte }));
            }

            internal void MueveEco(Vector3 rumbo, float mag, bool corre = false)
            {
                bE.input.move = rumbo * mag;
                bE.input.boost = corre;
            }

            // Cada cuadro: energía llena, vida de la propia por encima del 60 % y el Eco
            // sostenido en su vida de guion, mirándose los dos.
            internal void Mantener()
            {
                if (bA != null)
                {
                    bA.energy = bA.stats.maxEnergy;
                    // Refills to 90 %, not to full, once below 60 %: with a max of 1000, an hp of
                    // 550 becomes 900.
                    if (bA.hp < bA.stats.maxHp * 0.6f) bA.hp = bA.stats.maxHp * 0.9f;
                    if (bE != null)
                    {
                        BotInput.HasAim = true;
                        BotInput.Aim = xc(bE);
                    }
                }
                if (bE != null && bE.IsAlive)
                {
                    fInmune.SetValue(bE, 0.5f);
                    bE.energy = bE.stats.maxEnergy;
                    // Eco hp is forced on every call, so only changes to ecoVida show on its bar:
                    // a max of 800 and ecoVida 0.5 give 400, and any ecoVida under 0.08 gives 64.
                    bE.hp = bE.stats.maxHp * Mathf.Max(0.08f, ecoVida);
                    bE.stunT = 0f;
                    bE.input.hasAim = true;
                    bE.input.aim = xc(bA);
                }
            }

            /// <summary>
            /// Places bA half of sep before and bE half beyond centro plus corre on z, 1.2 up and
            /// facing each other; sep 40 gives z offsets of -20 and +20.
            /// </summary>
            internal void Colocar(float sep, float corre = 0f)
            {
                if (!Vivos()) return;
                bA.TeleportTo(centro + new Vector3(0f, 1.2f, corre - sep * 0.5f), Quaternion.identity);
                bE.TeleportTo(centro + new Vector3(0f, 1.2f, corre + sep * 0.5f), Quaternion.Euler(0f, 180f, 0f));
                // Clears pushes, Eco input and bot input, including Sprint in Held, so nothing
                // from the previous take carries over.
                Empuje(bA, Vector3.zero);
                Empuje(bE, Vector3.zero);
                MueveEco(Vector3.zero, 0f);
                bE.input.fire = false;
                BotInput.Move = Vector2.zero;
                BotInput.Fire = false;
                BotInput.Block = false;
                BotInput.Held.Remove(GKey.Sprint);
                cIni = false;
            }

            // Órbita alrededor de la bestia desplegada; limpia cada 10 cuadros lo ajeno cercano.
            internal void Orbita(float deg, float dist, float elev)
            {
                BeastController b = ctx.auf.gm.Deployed;
                if (b == null) return;
                ctx.auf.gm.Cam.enabled = false;
                ctx.auf.gm.Toasts.Clear();
                BotInput.Move = Vector2.zero;
                Vector3 foco = b.transform.position + Vector3.up * (b.Height * 0.5f);
                float e = elev * Mathf.Deg2Rad;
                // deg is measured from the beast's own yaw, and elev splits dist into cos and sin
                // parts: dist 20 at 10 degrees gives about 19.7 out and 3.5 up.
                Vector3 dir = Quaternion.Euler(0f, b.transform.eulerAngles.y + deg, 0f) * Vector3.forward;
                camF.position = foco + dir * (dist * Mathf.Cos(e)) + Vector3.up * (dist * Mathf.Sin(e));
                camF.LookAt(foco);
                // Every tenth frame it destroys each BeastController within 150 of the deployed
                // beast whose team differs from the default value.
                if (Time.frameCount % 10 == 0)
                {
                    foreach (var g in FindObjectsByType<BeastController>(FindObjectsSortMode.None))
                        if (g != null && g.team != default && Vector3.Distance(g.transform.position, b.transform.position) < 150f)
                            Destroy(g.gameObject);
                }
            }

            /// <summary>
            /// With recording off it places the beasts 40 apart and waits 0.5, then turns recording
            /// on, marks the take and runs a 4.2 Shot whose callback executes each frame; it ends
            /// by logging the clash frame relative to f0, or -1.
            /// </summary>
            internal IEnumerator PlayLeccion(int camara)
            {
                ctx.auf.rec = false;
                Colocar(40f, 0f);
                yield return ctx.auf.Wait(0.5f);
                // If either beast died during the wait, it stops with recording still off.
                if (!Vivos()) yield break;
                ctx.auf.rec = true;
                ctx.auf.Mark(camara == 0 ? "duelo: carga y choque (de lado)" : "duelo: carga y choque (alta)");
                // choque stays -1 until contact, then holds the frame of the hit, which switches
                // the callback to its aftermath branch.
                int f0 = ctx.auf.frame, choque = -1;
                yield return ctx.auf.Shot("", "", 4.2f, () =>
                {
                    Mantener();
                    if (!Vivos()) return;
                    Vector3 dir = xb(bA, bE);
                    if (choque < 0)
                    {
                        // For the first 16 frames both beasts stand and face each other; after
                        // that both charge, bA through azc with a last argument of true and the
                        // Eco with boost.
                        if (ctx.auf.frame - f0 < 16)
                        {
                            ctx.azc(dir, 0f, false);
                            MueveEco(dir, 0f);
                            xe(bA, dir);
                            xe(bE, -dir);
                        }
                        else
                        {
                            ctx.azc(dir, 1f, true);
                            MueveEco(-dir, 1f, true);
                        }
                        // The margin of 1.5 makes the clash fire just before the bodies reach
                        // Contacto.
                        if (Distancia() < Contacto() + 1.5f)
                        {
                            choque = ctx.auf.frame;
                            // Both beasts are turned along dir and teleported in place before bA's
                            // strong blow and the Eco's light one, then pushed 4 apart with a
                            // shake of 0.7, and ecoVida drops by 0.1.
                            bA.transform.rotation = Quaternion.LookRotation(dir);
                            bE.transform.rotation = Quaternion.LookRotation(-dir);
                            bA.TeleportTo(bA.transform.position, bA.transform.rotation);
                            bE.TeleportTo(bE.transform.position, bE.transform.rotation);
                            Golpe(bA, true);
                            Golpe(bE, false);
                            Empuje(bA, dir * 4f);
                            Empuje(bE, -dir * 4f);
                            Sfx.PlayAt(Sfx.Explosion, Medio(), 1f, 0.1f);
                            sacude = 0.7f;
                            ecoVida -= 0.1f;
                        }
                    }
                    else
                    {
                        ctx.azc(dir, 0f, false);
                        MueveEco(dir, 0f);
                        // A second shake of 0.5 comes seven frames after the hit, and a push of 22
                        // at nine frames throws the two apart.
                        if (ctx.auf.frame - choque == 7) sacude = 0.5f;
                        if (ctx.auf.frame - choque == 9)
                        {
                            Empuje(bA, -dir * 22f);
                            Empuje(bE, dir * 22f);
                        }
                        xe(bA, dir);
                        xe(bE, -dir);
                    }
                    // camara 0 is a fixed view 21 to the side of the centre; any other value uses
                    // a view from (-7, 11, -22) relative to it.
                    if (camara == 0)
                    {
                        Camara(centro + new Vector3(21f, 3f, 0f), centro + Vector3.up * (bE.Height * 0.45f), 1f);
                        return;
                    }
                    Camara(centro + new Vector3(-7f, 11f, -22f), centro + Vector3.up * 1.5f, 1f);
                });
                ctx.azb("choque en el cuadro " + (choque < 0 ? -1 : choque - f0));
            }

            /// <summary>
            /// Sets the sky hour, builds datoA from quienD via Synced with 40, overwrites its
            /// progress fields, sets the player's cores, credits and fragments, and pilots datoA in
            /// ctx.meadow.
            /// </summary>
            internal void GradoIntro()
            {
                if (SkySystem.Instance != null) SkySystem.Instance.hour = 9.5f;
                datoA = ctx.auf.Synced(quienD, 40);
                datoA.purity = 11; datoA.sync = 100f; datoA.bondDungeons = 10; datoA.bondCrypts = 1;
                datoA.evolved = false; datoA.evoRoute = 0;
                // Max keeps a rank that is already above 4.
                ctx.p.rank = Mathf.Max(ctx.p.rank, 4);
                ctx.p.resonantCores = 1; ctx.p.ancientCores = 3;
                ctx.p.credits = 500000; ctx.p.fragments = 500;
                ctx.auf.Pilot(datoA, ctx.meadow, 0f);
            }

            /// <summary>
            /// datoA must come from GradoIntro first; the game camera is turned back on before
            /// PrepareAwakening and Tower.Enter.
            /// </summary>
            internal void ArrancarIniciacion()
            {
                ctx.auf.gm.Cam.enabled = true;
                ctx.auf.gm.PrepareAwakening(datoA, rutaD);
                ctx.auf.gm.Tower.Enter();
            }

            // Apaga la IA del Eco y la torre, toma el centro de la sala y registra las ranuras.
            internal void Inspeccionar()
            {
                var ia = bE.GetComponent<WildBeastAI>();
                if (ia != null) ia.enabled = false;
                ctx.auf.gm.Tower.enabled = false;
                // Reads TowerSystem's private origin field by reflection; the unboxing cast
                // requires a Vector3.
                centro = (Vector3)typeof(TowerSystem).GetField("origin", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ctx.auf.gm.Tower);
                for (int i = 0; i < 3; i++)
                {
                    AbilityDef ab = bA.SlotAbility(i);
                    // Logs each slot's ability name, or "-" when there is none, and the
                    // SlotBlocked text, or "lista" when that is null.
                    ctx.azb("ranura " + i + ": " + (ab != null ? ab.name : "-") + " · " + (bA.SlotBlocked(i) ?? "lista"));
                }
                ctx.azb("radio " + bA.Radius.ToString("F1") + " alto " + bA.Height.ToString("F1")
                        + " · Eco radio " + bE.Radius.ToString("F1") + " alto " + bE.Height.ToString("F1"));
            }

            internal void TomaOrbita(int f0, float lejosG)
            {
                // Sweeps the angle from -35 to 145 over 120 frames at 10 degrees of elevation:
                // frame 60 gives 55, and since Lerp clamps, the angle stays at 145 after frame
                // 120.
                Orbita(Mathf.Lerp(-35f, 145f, (ctx.auf.frame - f0) / 120f), lejosG, 10f);
            }

            // Intercambio de golpes con guion: quién pega, si carga y en qué cuadro.
            internal void TomaGolpes(int f0, int camAhora, int[] quienG, bool[] cargado, int[] cuando, float ladoG)
            {
                Mantener();
                if (!Vivos()) return;
                int t = ctx.auf.frame - f0;
                Vector3 dir = xb(bA, bE);
                bool libre = true;
                // Each scripted hit blocks free approach from 32 frames before cuando[i] until 16
                // after, or 45 for a charged hit, whose charge value runs from 0 at 28 frames
                // before and reaches 1 six frames before.
                for (int i = 0; i < cuando.Length; i++)
                {
                    BeastController q = quienG[i] == 0 ? bA : bE;
                    int impacto = cargado[i] ? 7 : 5;
                    if (t >= cuando[i] - 32 && t <= cuando[i] + (cargado[i] ? 45 : 16)) libre = false;
                    if (cargado[i] && t >= cuando[i] - 28 && t < cuando[i])
                        BeastMeleeAnim.Charge(q, (t - (cuando[i] - 28)) / 22f);
                    if (t == cuando[i]) Golpe(q, cargado[i]);
                    // The impact comes 7 frames after a charged swing and 5 after a light one: a
                    // charged hit at 60 lands at 67, and only bA's hits lower ecoVida.
                    if (t == cuando[i] + impacto)
                    {
                        sacude = cargado[i] ? 0.45f : 0.14f;
                        if (quienG[i] == 0) ecoVida = Mathf.Max(0.2f, ecoVida - 0.05f);
                    }
                }
                // Approach runs only with no hit window open and a gap above Contacto plus 1.6; bA
                // then moves at 0.45 and the Eco at 0.3.
                bool acerca = libre && Distancia() > Contacto() + 1.6f;
                ctx.azc(dir, acerca ? 0.45f : 0f, false);
                MueveEco(-dir, acerca ? 0.3f : 0f);
                // bA is turned toward the Eco only while its stunT is not positive.
                if (bA.stunT <= 0f) xe(bA, dir);
                xe(bE, -dir);
                // camAhora 0 gives the side view, 1 a shot from beside bA, and any other value
                // CamGiro, all blending at 0.3.
                if (camAhora == 0)
                {
                    CamLado(1f, ladoG, 2.8f, 0f, 0.3f);
                    return;
                }
                if (camAhora == 1)
                {
                    Vector3 lat = Vector3.Cross(Vector3.up, dir);
                    Camara(bA.transform.position + dir * 1.5f + lat * 9.5f + Vector3.up * 2.4f, xc(bA) + dir * 3.5f, 0.3f);
                    return;
                }
                CamGiro(28f, 13.5f, 5.5f, 0.3f);
            }

            /// <summary>
            /// Holds both beasts via Mantener and turns each toward the other; the Toma methods
            /// below call it before placing the camera.
            /// </summary>
            void Encarar()
            {
                Mantener();
                xe(bA, xb(bA, bE));
                xe(bE, xb(bE, bA));
            }

            internal void TomaLado(int f0, float kFF)
            {
                Encarar();
                float k = (ctx.auf.frame - f0) / 90f;
                // Over 90 frames the distance eases from 21 to 19, scaled by kFF, and the swing
                // goes from -8 to 8 degrees, with the camera snapping each frame.
                CamLado(1f, Mathf.Lerp(21f, 19f, k) * kFF, 3f, Mathf.Lerp(-8f, 8f, k), 1f);
            }

            internal void TomaGiro(int f0, float kFF)
            {
                Encarar();
                float k = (ctx.auf.frame - f0) / 78f;
                // Over 78 frames the angle goes from 14 to 20 at a height of 10, using the same
                // distance scale as TomaLado.
                CamGiro(Mathf.Lerp(14f, 20f, k), Mathf.Lerp(21f, 19f, k) * kFF, 10f, 1f);
            }

            internal void TomaHombroPropia(int f0)
            {
                Encarar();
                float k = (ctx.auf.frame - f0) / 60f;
                // Over 60 frames the gap beyond xd shrinks from 4.5 to 3.2; TomaHombroEco does the
                // same from 6.5 to 5.2, 4 to the side.
                CamHombro(bA, bE, xd(bA) + Mathf.Lerp(4.5f, 3.2f, k), 2.4f, bA.Height * 0.45f, 1f);
            }

            internal void TomaHombroEco(int f0)
            {
                Encarar();
                float k = (ctx.auf.frame - f0) / 60f;
                CamHombro(bE, bA, xd(bE) + Mathf.Lerp(6.5f, 5.2f, k), 4f, bE.Height * 0.42f, 1f);
            }
        }

        // ---------------------------------------------------------------
        // Paseo hasta un sello de la mazmorra y toque al cabo de un segundo.
        // ---------------------------------------------------------------
        private sealed class ToqueSello
        {
            public Vector3 seal;
            public int f0;
            public int kk;
            public gb ctx;

            /// <summary>
            /// Puts the deployed beast 11 from the seal on the side toward VideoChamber and 2 up,
            /// facing the seal, and gives gm.Cam the same yaw with a pitch of 10.
            /// </summary>
            internal void Situar()
            {
                Vector3 dir = ctx.auf.gm.Dungeon.VideoChamber - seal;
                dir.y = 0f;
                // When the chamber is within 1 of the seal horizontally, Vector3.forward replaces
                // a direction too short to normalize.
                Vector3 pos = seal + (dir.sqrMagnitude > 1f ? dir.normalized : Vector3.forward) * 11f + Vector3.up * 2f;
                float yaw = Quaternion.LookRotation(seal - pos).eulerAngles.y;
                ctx.auf.gm.Deployed.TeleportTo(pos, Quaternion.Euler(0f, yaw, 0f));
                ctx.auf.gm.Cam.yaw = yaw;
                ctx.auf.gm.Cam.pitch = 10f;
            }

            /// <summary>
            /// Aims at 3 above the seal on every call, walks forward at 0.35 for the first 25
            /// frames and then stands.
            /// </summary>
            internal void Tocar()
            {
                ctx.auf.AimAt(seal + Vector3.up * 3f, 0.1f, 2f);
                BotInput.Move = new Vector2(0f, ctx.auf.frame - f0 < 25 ? 0.35f : 0f);
                // The equality makes the touch of seal kk fire once, and only if Tocar runs on
                // exactly frame f0 + Fps.
                if (ctx.auf.frame == f0 + Fps)
                    ctx.auf.gm.Dungeon.VideoTouchSeal(ctx.auf.gm, kk);
            }
        }
    }
}
