/*
 * Scripted takes for a recorded tour of the game, each nested helper holding the state of one
 * scene and exposing steps or callbacks that the tour hands to auf.Shot, auf.Safe and similar
 * calls. Timed moves measure progress as frames elapsed since a stored f0, so f0 must be set at
 * the start of each take. All helpers drive the game through shared state: the static BotInput
 * flags, SkySystem's hour, the enabled flag of gm.Cam and gm.Deployed. Several helpers read only
 * what earlier steps stored, such as dd from Prepare or ld from Load, so their steps must run in
 * the order the tour schedules them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace MecaBestias
{
    public partial class VideoTour : MonoBehaviour
    {
        private sealed partial class ha
        {
            /// <summary>
            /// Turns the view from deg0 to deg1 over secs seconds, with the frame count taken at 30
            /// per second.
            /// </summary>
            internal IEnumerator Sweep(string marca, float secs, Vector3 look, float deg0, float deg1, float dist, float elev)
            {
                ((Behaviour)bcv.auf.gm.Cam).enabled = false;
                // The start angle is applied before Mark and before f0 is read, so the first
                // recorded frame already shows deg0.
                bcy(deg0, dist, elev, look);
                bcv.auf.Mark(marca);
                int f0 = bcv.auf.frame;
                // Max(1, …) keeps the divisor above zero when secs rounds to no frames; for
                // example, secs 2.5 gives 75 frames.
                int n = Mathf.Max(1, Mathf.RoundToInt(secs * 30f));
                // Mathf.Lerp clamps its fraction to 0..1, so any frame after the n-th holds deg1
                // rather than overshooting.
                yield return bcv.auf.Shot("", "", secs, () => bcy(Mathf.Lerp(deg0, deg1, (float)(bcv.auf.frame - f0) / (float)n), dist, elev, look));
            }
        }

        /// <summary>
        /// Pilots one beast against a spawned pack and marks each counterattack moment; Setup, then
        /// Tick per frame, then End.
        /// </summary>
        private sealed class PackFight
        {
            public List<BeastController> foes;
            public int f0;
            /// <summary>
            /// Foes seen under Cortocircuito on the previous Tick, so a mark fires only on the
            /// frame the status begins. The set must be created before Tick.
            /// </summary>
            public HashSet<BeastController> stunned;
            public gb tour;

            internal void Setup()
            {
                BeastData coloso = tour.auf.Synced("coloso", Fps);
                tour.auf.Pilot(coloso, tour.meadow + new Vector3(-50f, 0f, 60f), 0f);
                foes = tour.auf.SpawnPack("colmillo", 14, 3, 13f);
                tour.auf.gm.Cam.DesiredDistance = 13f;
            }

            /// <summary>
            /// Aims at the nearest beast, never fires, and pulses the block input on a fixed
            /// rhythm.
            /// </summary>
            internal void Tick()
            {
                BeastController near = tour.auf.Nearest(60f, null);
                if (near != null)
                {
                    tour.auf.AimAt(near.transform.position + Vector3.up * near.AimHeight, 0.15f, 10f);
                }
                BotInput.Fire = false;
                // The block is held for 8 of every 14 frames, and only once more than 45 frames
                // have passed. For example, at 50 frames the beat is 8, so there is no block; at
                // 56 the beat is 0, so the block is held.
                int beat = (tour.auf.frame - f0) % 14;
                BotInput.Block = tour.auf.frame - f0 > 45 && beat < 8;
                foreach (BeastController foe in foes)
                {
                    // Destroyed Unity objects compare equal to null, so foes killed mid-take are
                    // skipped.
                    if (foe == null) continue;
                    bool stun = foe.HasStatus(MechStatus.Cortocircuito);
                    if (stun && !stunned.Contains(foe))
                    {
                        tour.auf.Mark("  contraataque");
                    }
                    // Removing the foe when its status clears lets a later stun of the same foe be
                    // marked again.
                    if (stun) stunned.Add(foe);
                    else stunned.Remove(foe);
                }
            }

            internal void End()
            {
                tour.auf.Kill(foes);
            }
        }

        /// <summary>
        /// Deploys one roster beast with a bare loadout in a cleared area; ok reports whether a
        /// beast ended up deployed.
        /// </summary>
        private sealed class RosterPlacement
        {
            public string id;
            public bool omega;
            public int ruta;
            public bool ok;
            public ha shot;

            internal void Place()
            {
                // A fixed morning hour keeps the lighting the same across every roster shot.
                if (SkySystem.Instance != null) SkySystem.Instance.hour = 9.5f;
                BeastData data = shot.bcv.auf.Synced(id, Fps);
                data.armorId = shot.armadura;
                // The second weapon, paint and decal are cleared so every beast is shown in the
                // same plain state, differing only in armor and evolution.
                data.weapon2Id = "";
                data.paint = 0;
                data.decal = 0;
                data.evolved = omega;
                data.evoRoute = ruta;
                ((Behaviour)shot.bcv.auf.gm.Cam).enabled = true;
                BotInput.HasAim = false;
                shot.bcv.auf.Pilot(data, shot.spot, 0f);
                // Every non-player beast within 160 units of the new pilot is destroyed so none
                // enters the frame.
                foreach (BeastController b in Object.FindObjectsByType<BeastController>(FindObjectsSortMode.None))
                {
                    if (b != null && b.team != Team.Player && Vector3.Distance(b.transform.position, shot.bcv.auf.gm.Deployed.transform.position) < 160f)
                    {
                        Object.Destroy(b.gameObject);
                    }
                }
                ok = shot.bcv.auf.gm.Deployed != null;
            }
        }

        /// <summary>
        /// Keeps one target alive, stunned and under fire for a firing take. blanco is spawned
        /// here, while tg is assigned outside this class.
        /// </summary>
        private sealed class TargetPractice
        {
            public BeastController blanco;
            public BeastController tg;
            public ha shot;

            internal void SpawnDummy()
            {
                blanco = shot.bcv.auf.SpawnWild("astado", 20, shot.bcv.auf.AheadSide(24f, 3f), false);
                // A 30-second stun leaves the dummy standing still while it is filmed.
                blanco.stunT = 30f;
            }

            internal void KeepTarget()
            {
                if (tg == null) return;
                shot.bcv.axs(tg);
                // Whenever hp falls below 30% of max, it is reset to 80%, so the target never
                // dies. With maxHp 1000, hp 290 becomes 800.
                if (tg.hp < tg.stats.maxHp * 0.3f)
                {
                    tg.hp = tg.stats.maxHp * 0.8f;
                }
                // The stun timer is topped up to at least 1 on every call, so it never runs out
                // during the take.
                tg.stunT = Mathf.Max(tg.stunT, 1f);
                shot.bcv.auf.AimAt(tg.transform.position + Vector3.up * tg.AimHeight, 0.2f, 8f);
                BotInput.Fire = true;
            }

            internal void Remove()
            {
                if (tg != null)
                {
                    Object.Destroy(tg.gameObject);
                }
            }
        }

        /// <summary>
        /// Accumulates movement statistics across samples, and Report turns them into one text
        /// line, then resets them. lo, hi, sube0 and sube1 need their start values set by the
        /// creator before the first Sample.
        /// </summary>
        private sealed class MoveProbe
        {
            public float lo;
            public float hi;
            public Dictionary<string, int> clips;
            public float sube0;
            public float sube1;
            public int enAire;
            public float vel;
            public int cuenta;
            public ha shot;

            /// <summary>
            /// Records the min and max of axv for the pilot, per-clip counts, the min and max of
            /// GroundNow, frames off the ground, peak absolute speed and the sample count. Each
            /// part is skipped when the pilot or its component is missing.
            /// </summary>
            internal void Sample()
            {
                float h = shot.bcv.axv(shot.bcv.auf.gm.Deployed);
                lo = Mathf.Min(lo, h);
                hi = Mathf.Max(hi, h);
                MeshyBeastAnim anim = shot.bcv.auf.gm.Deployed != null ? shot.bcv.auf.gm.Deployed.GetComponentInChildren<MeshyBeastAnim>() : null;
                if (anim != null)
                {
                    // A clip with no name is counted under "?".
                    string clip = anim.Current ?? "?";
                    // TryGetValue leaves n at 0 for a new clip, so the first sighting stores 1.
                    clips.TryGetValue(clip, out int n);
                    clips[clip] = n + 1;
                    sube0 = Mathf.Min(sube0, anim.GroundNow);
                    sube1 = Mathf.Max(sube1, anim.GroundNow);
                }
                CharacterController cc = shot.bcv.auf.gm.Deployed != null ? shot.bcv.auf.gm.Deployed.GetComponent<CharacterController>() : null;
                if (cc != null && !cc.isGrounded)
                {
                    enAire++;
                }
                if (shot.bcv.auf.gm.Deployed != null)
                {
                    vel = Mathf.Max(vel, Mathf.Abs(shot.bcv.auf.gm.Deployed.Speed));
                }
                cuenta++;
            }

            /// <summary>
            /// The result reads like " · animaciones: ?×3 · en el aire 1 de 3 …". Resetting sube0
            /// to float.MaxValue and sube1 to float.MinValue lets the next Min/Max take the first
            /// new sample. lo and hi are not reset.
            /// </summary>
            internal string Report()
            {
                string s = " · animaciones:";
                foreach (KeyValuePair<string, int> kv in clips)
                {
                    s = s + " " + kv.Key + "×" + kv.Value.ToString();
                }
                s = s + " · en el aire " + enAire.ToString() + " de " + cuenta.ToString() + " · velocidad " + vel.ToString("F1") + " · subida " + sube0.ToString("F2") + " a " + sube1.ToString("F2");
                clips.Clear();
                enAire = 0;
                cuenta = 0;
                vel = 0f;
                sube0 = float.MaxValue;
                sube1 = float.MinValue;
                return s;
            }

            /// <summary>
            /// A slow sideways walk, filmed by bcz with the distance scaled from lejos, and sampled
            /// each call.
            /// </summary>
            internal void SlowWalk()
            {
                shot.bcz(90f, shot.lejos * 1.1f, 4f);
                BotInput.Move = new Vector2(0.18f, 0f);
                Sample();
            }

            internal void Sprint()
            {
                shot.bcz(90f, shot.lejos * 1.2f, 5f);
                // Diagonal input with Sprint held; the key is added to Held on every call.
                BotInput.Move = new Vector2(0.8f, -0.6f);
                BotInput.Held.Add(GKey.Sprint);
                Sample();
            }
        }

        /// <summary>
        /// Circles the probe's subject through a full 360 degrees, from -35 to 325, over nf frames
        /// while sampling movement. nf must be above zero.
        /// </summary>
        private sealed class ProbeOrbit
        {
            public int f0;
            public int nf;
            public MoveProbe probe;

            internal void Orbit()
            {
                probe.shot.bcy(Mathf.Lerp(-35f, 325f, (float)(probe.shot.bcv.auf.frame - f0) / (float)nf), probe.shot.lejos, 5f, probe.shot.c);
                probe.Sample();
            }
        }

        /// <summary>
        /// Stages an evolution trial: Prepare, EnterTower, FightBoss per frame, Finish, Return,
        /// with Frame used for camera moves around the pilot.
        /// </summary>
        private sealed class AwakeningScene
        {
            public Transform camD;
            public BeastData dd;
            public string quien;
            public int ruta;
            public gb tour;

            /// <summary>
            /// Places camD on an orbit around the pilot at mid-height, with deg measured from the
            /// pilot's own heading. The horizontal distance is dist·cos(elev) and the height is
            /// dist·sin(elev); for example, dist 10 at 10 degrees gives about 9.85 across and 1.74
            /// up.
            /// </summary>
            internal void Frame(float deg, float dist, float elev)
            {
                BeastController me = tour.auf.gm.Deployed;
                // Without a deployed pilot there is nothing to frame, so the camera is left
                // untouched.
                if (me == null) return;
                ((Behaviour)tour.auf.gm.Cam).enabled = false;
                tour.auf.gm.Toasts.Clear();
                BotInput.Move = Vector2.zero;
                Vector3 look = me.transform.position + Vector3.up * (me.Height * 0.5f);
                float er = elev * Mathf.Deg2Rad;
                Vector3 dir = Quaternion.Euler(0f, me.transform.eulerAngles.y + deg, 0f) * Vector3.forward;
                Vector3 pos = look + dir * (dist * Mathf.Cos(er)) + Vector3.up * (dist * Mathf.Sin(er));
                camD.position = pos;
                camD.LookAt(look);
                // The sweep for stray beasts runs on every 10th rendered frame only, since
                // FindObjectsByType scans the whole scene.
                if (Time.frameCount % 10 == 0)
                {
                    foreach (BeastController b in Object.FindObjectsByType<BeastController>(FindObjectsSortMode.None))
                    {
                        if (b != null && b.team != Team.Player && Vector3.Distance(b.transform.position, me.transform.position) < 150f)
                        {
                            Object.Destroy(b.gameObject);
                        }
                    }
                }
            }

            /// <summary>
            /// Sets the beast's purity, sync and bond counts, and the tour's rank, cores, credits
            /// and fragments, then pilots it at the meadow. dd must exist before EnterTower or
            /// Return.
            /// </summary>
            internal void Prepare()
            {
                if (SkySystem.Instance != null) SkySystem.Instance.hour = 9.5f;
                dd = tour.auf.Synced(quien, 40);
                dd.purity = 11;
                dd.sync = 100f;
                dd.bondDungeons = 10;
                dd.bondCrypts = 1;
                dd.evolved = false;
                dd.evoRoute = 0;
                // Max keeps a rank already above 4 unchanged.
                tour.p.rank = Mathf.Max(tour.p.rank, 4);
                tour.p.resonantCores = 1;
                tour.p.ancientCores = 3;
                tour.p.credits = 500000;
                tour.p.fragments = 500;
                tour.auf.Pilot(dd, tour.meadow, 0f);
            }

            internal void EnterTower()
            {
                ((Behaviour)tour.auf.gm.Cam).enabled = true;
                // PrepareAwakening receives the route chosen in ruta before the tower is entered.
                tour.auf.gm.PrepareAwakening(dd, ruta);
                tour.auf.gm.Tower.Enter();
                tour.auf.gm.Cam.DesiredDistance = 13f;
                tour.auf.gm.Cam.pitch = 14f;
            }

            /// <summary>
            /// On routes other than 2, the boss is healed back to 55% of max hp once it drops below
            /// 30%. With maxHp 2000, hp 590 becomes 1100.
            /// </summary>
            internal void FightBoss()
            {
                BeastController boss = tour.axw();
                if (boss != null && ruta != 2 && boss.hp < boss.stats.maxHp * 0.3f)
                {
                    boss.hp = boss.stats.maxHp * 0.55f;
                }
                tour.auf.Fight(boss, 14f);
            }

            internal void Finish()
            {
                if (ruta == 2)
                {
                    // Route 2 ends by writing the private trialT field through reflection. If the
                    // field name no longer exists, GetField returns null and SetValue throws.
                    typeof(TowerSystem).GetField("trialT", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(tour.auf.gm.Tower, 91f);
                    return;
                }
                foreach (BeastController b in Object.FindObjectsByType<BeastController>(FindObjectsSortMode.None))
                {
                    if (b != null && b.IsAlive && b.team != Team.Player)
                    {
                        // 1e8 damage exceeds any normal hp, so every living non-player beast dies
                        // with the pilot credited.
                        b.TakeDamage(1e+08f, b.transform.position, tour.auf.gm.Deployed);
                    }
                }
            }

            internal void Return()
            {
                ((Behaviour)tour.auf.gm.Cam).enabled = true;
                tour.auf.Pilot(dd, tour.meadow, 0f);
            }
        }

        /// <summary>
        /// Shared by the two turn helpers so both orbit the same scene at the same distance.
        /// </summary>
        private sealed class AwakeningFrame
        {
            public float lejosD;
            public AwakeningScene scene;
        }

        private sealed class AwakeningHalfTurn
        {
            public int f0;
            public AwakeningFrame frame;

            internal void Turn()
            {
                // Turns 180 degrees, from -35 to 145, over 120 frames at 10 degrees of elevation;
                // Lerp holds 145 after that.
                frame.scene.Frame(Mathf.Lerp(-35f, 145f, (frame.scene.tour.auf.frame - f0) / 120f), frame.lejosD, 10f);
            }
        }

        private sealed class AwakeningFullTurn
        {
            public int f0;
            public AwakeningFrame frame;

            internal void Turn()
            {
                // Turns a full 360 degrees over 180 frames, one and a half times the half-turn's
                // pace per degree.
                frame.scene.Frame(Mathf.Lerp(-35f, 325f, (frame.scene.tour.auf.frame - f0) / 180f), frame.lejosD, 10f);
            }
        }

        private sealed partial class ht
        {
            public BeastData ld;
            public string quienL;
            public Transform fl;
            public gb tour;

            /// <summary>
            /// Stores ld for Rivals and BackToTown, and sets the sky to HoraVideo's hour.
            /// </summary>
            internal void Load()
            {
                ld = tour.auf.Synced(quienL, Fps);
                if (SkySystem.Instance != null) SkySystem.Instance.hour = HoraVideo();
            }

            /// <summary>
            /// Same orbit formula as AwakeningScene.Frame, but deg is a world heading and the
            /// target is any point.
            /// </summary>
            internal void Fly(Vector3 look, float deg, float dist, float elev)
            {
                ((Behaviour)tour.auf.gm.Cam).enabled = false;
                float er = elev * Mathf.Deg2Rad;
                Vector3 b = Quaternion.Euler(0f, deg, 0f) * Vector3.forward;
                fl.position = look + b * (dist * Mathf.Cos(er)) + Vector3.up * (dist * Mathf.Sin(er));
                fl.LookAt(look);
            }

            /// <summary>
            /// A chase view that sits behind me and 4 units to its right, looking at target's
            /// mid-height.
            /// </summary>
            internal void Flock(BeastController me, BeastController target)
            {
                ((Behaviour)tour.auf.gm.Cam).enabled = false;
                Vector3 want = target.transform.position - me.transform.position;
                want.y = 0f;
                // Flattening can leave a near-zero vector when the two stand stacked, within 0.1
                // units; the pilot's forward is then used instead of normalizing zero.
                want = want.sqrMagnitude > 0.01f ? want.normalized : me.transform.forward;
                // Cross(up, forward) gives the right-hand side in Unity's axes.
                Vector3 side = Vector3.Cross(Vector3.up, want);
                Vector3 goal = me.transform.position - want * (me.Radius * 4f + 8f) + side * 4f;
                // The goal is kept 2.2 units above the higher of ground and water level, so the
                // view never dips below either.
                goal.y = Mathf.Max(tour.auf.gm.GroundHeight(goal), tour.auf.gm.World.waterLevel) + 2.2f;
                // Moving 15% of the remaining gap per call smooths the chase instead of snapping
                // to the goal.
                fl.position = Vector3.Lerp(fl.position, goal, 0.15f);
                fl.LookAt(target.transform.position + Vector3.up * (target.Height * 0.5f));
            }

            /// <summary>
            /// Records a race start, fast-forwards unrecorded, records the finish, then logs the
            /// result. Section rows are tab-separated as place, event and detail.
            /// </summary>
            internal IEnumerator Race()
            {
                var race = new ih();
                race.bgh = this;
                // With no race system or no start for track 0, a "sin pista" row is logged and the
                // take ends.
                if (tour.auf.gm.Races == null || !tour.auf.gm.Races.StartPos(0, out race.rp))
                {
                    tour.auf.sections.Add("lugar\tcarrera\tsin pista");
                    yield break;
                }
                tour.auf.Safe("carrera", race.bgi);
                yield return tour.auf.Wait(1f);
                tour.auf.Safe("salida", () => tour.auf.gm.Races.StartNearest());
                race.nextF = typeof(RaceSystem).GetField("next", BindingFlags.Instance | BindingFlags.NonPublic);
                tour.auf.rec = true;
                tour.auf.Mark("lugar|carrera|salida");
                yield return tour.auf.Shot("", "", 9f, tour.ayd);
                tour.auf.rec = false;
                // The unrecorded stretch stops once bgj reaches 8, when the race ends, or after
                // 9000 frames, so a stuck race cannot hang the tour.
                for (int i = 0; tour.auf.gm.Races.Active && race.bgj() < 8 && i < 9000; i++)
                {
                    tour.ayd();
                    yield return null;
                }
                tour.auf.sections.Add("lugar\tcarrera\tsaltado hasta el aro " + race.bgj().ToString() + " · tiempo " + tour.auf.gm.Races.Elapsed.ToString("F1"));
                tour.auf.rec = true;
                tour.auf.Mark("lugar|carrera|final");
                int f0 = tour.auf.frame;
                // The finish is recorded for at most 600 frames.
                while (tour.auf.gm.Races.Active && tour.auf.frame - f0 < 600)
                {
                    tour.ayd();
                    yield return null;
                }
                tour.auf.ClearInput();
                RaceRecord record = RaceSystem.Record(tour.auf.gm.Profile, 0);
                tour.auf.sections.Add("lugar\tcarrera\tterminó=" + (!tour.auf.gm.Races.Active).ToString() + " · mejor " + record.best.ToString("F1") + " s · medalla " + RaceSystem.MedalName(record.medal));
                tour.auf.Mark("lugar|carrera|meta");
                yield return tour.auf.Shot("", "", 3f, tour.aye);
                tour.auf.rec = false;
                tour.auf.Safe("fin carrera", () =>
                {
                    // A race still running is cancelled through the private Cancel method so it
                    // cannot carry into the next take.
                    if (tour.auf.gm.Races.Active)
                    {
                        typeof(RaceSystem).GetMethod("Cancel", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(tour.auf.gm.Races, new object[] { tour.auf.gm, "" });
                    }
                });
            }

            /// <summary>
            /// Finds a lake and waits for the boss, then records five timed takes: entry,
            /// emergence, side fight, fight from behind and fall. Each later step relies on lago
            /// fields set by the earlier Safe calls.
            /// </summary>
            internal IEnumerator Leviathan()
            {
                var lago = new ik();
                lago.bgp = this;
                lago.lake = Vector3.zero;
                lago.found = false;
                tour.auf.Safe("lago", lago.bgq);
                // found is read after Safe, so bgq is what must set it.
                if (!lago.found)
                {
                    tour.auf.sections.Add("lugar\tleviatan\tsin lago");
                    yield break;
                }
                lago.nada = null;
                tour.auf.Safe("nado", lago.bgr);
                // Waits up to 600 frames for a living boss.
                for (int i = 0; i < 600 && (tour.auf.gm.Leviathan.Boss == null || !tour.auf.gm.Leviathan.Boss.IsAlive); i++)
                {
                    yield return null;
                }
                lago.jefe = tour.auf.gm.Leviathan.Boss;
                if (lago.jefe == null)
                {
                    tour.auf.sections.Add("lugar\tleviatan\tno salió");
                    yield break;
                }
                tour.auf.sections.Add("lugar\tleviatan\talto " + lago.jefe.Height.ToString("F1") + " · en " + lago.jefe.transform.position.ToString("F0"));
                lago.me = tour.auf.gm.Deployed;
                tour.auf.Safe("leviatan cerca", lago.bgt);
                yield return tour.auf.Wait(0.3f);
                // yL, the pilot's heading turned 90 degrees, is fixed once so later takes share
                // one side angle.
                lago.yL = lago.me.transform.eulerAngles.y + 90f;
                tour.auf.rec = true;
                tour.auf.Mark("lugar|leviatan|lago");
                var entra = new il();
                entra.bgx = lago;
                entra.f0 = tour.auf.frame;
                yield return tour.auf.Shot("", "", 4f, entra.bgy);
                tour.auf.Mark("lugar|leviatan|sale");
                var sale = new im();
                sale.bgz = lago;
                sale.f0 = tour.auf.frame;
                yield return tour.auf.Shot("", "", 4f, sale.bha);
                tour.auf.Mark("lugar|leviatan|pelea de lado");
                yield return tour.auf.Shot("", "", 6f, lago.bgu);
                tour.auf.Mark("lugar|leviatan|pelea desde atrás");
                yield return tour.auf.Shot("", "", 5f, lago.bgv);
                tour.auf.Mark("lugar|leviatan|cae");
                tour.auf.Safe("leviatan cae", lago.bgw);
                // If the boss is already gone, the pilot's position stands in as the point for the
                // fall take.
                lago.mL = lago.jefe != null ? wz(lago.me, lago.jefe) : lago.me.transform.position;
                var cae = new io();
                cae.bhb = lago;
                cae.f0 = tour.auf.frame;
                yield return tour.auf.Shot("", "", 4f, cae.bhc);
                tour.auf.rec = false;
            }

            /// <summary>
            /// Re-pilots ld at the meadow before forcing the next rival encounter.
            /// </summary>
            internal void Rivals()
            {
                tour.auf.Pilot(ld, tour.meadow, 0f);
                tour.auf.gm.Rivals.ForceSoon();
            }

            internal void BackToTown()
            {
                ((Behaviour)tour.auf.gm.Cam).enabled = true;
                // The game camera is restored before piloting ld 30 units north of the town
                // center.
                tour.auf.Pilot(ld, tour.auf.gm.World.townCenter + new Vector3(0f, 0f, 30f), 0f);
            }
        }
    }
}
