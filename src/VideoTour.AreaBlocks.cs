/*
 * Coroutines that film labelled camera segments in one area: a portal, a rival, a titan fight, or
 * a generic lap around the player's deployed beast. Each one poses the camera while nothing is
 * recorded, then sets rec true, names each segment with Mark, and drives every segment frame by
 * frame through a Shot lambda before setting rec false again. Failures write a tab-separated row
 * to sections and end the lap early. Fights are staged by keeping health and stun values pinned
 * while they play, then forcing the enemy to fall at the end.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Rendering.Universal;
using System.Collections.Generic;

namespace MecaBestias
{
    [DefaultExecutionOrder(-1000)]
    public partial class VideoTour : MonoBehaviour
    {
        // bloques por área
        IEnumerator LapLugar()
        {
            // el portal: posición real + dirección de salida
            Transform pt = null;
            // Scans every Transform in the scene and keeps the first one named "PortalCeleste".
            foreach (var t in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
                if (t.name == "PortalCeleste") { pt = t; break; }
            // With no portal or no deployed beast, a "not there" row is logged and the lap ends
            // before anything is recorded.
            if (pt == null || gm.Deployed == null) { sections.Add("lugar\tportal\tno está"); yield break; }

            // Horizontal direction from the portal to the town centre; y is zeroed so the framing
            // ignores height differences.
            Vector3 toTown = gm.World.townCenter - pt.position; toTown.y = 0;
            // Falls back to Vector3.back when the portal is within 1 unit of the town centre
            // (sqrMagnitude ≤ 1), so a near-zero vector is never normalized.
            toTown = toTown.sqrMagnitude > 1f ? toTown.normalized : Vector3.back;
            // The yaw faces back along -toTown. For example, toTown (0,0,1) gives atan2(0,-1),
            // which is 180°.
            float yaw = Mathf.Atan2(-toTown.x, -toTown.z) * Mathf.Rad2Deg; // mirar hacia el portal
            Safe("portal", () => MoveTo(pt.position + toTown * 30f, yaw));
            yield return Wait(1f);
            Vector3 pc = pt.position + Vector3.up * 3.5f;
            // Uses the same framing as the orbit's first frame, so the recorded cut starts without
            // a jump.
            Aim(pc, yaw + 200f, 20f, 12f);
            yield return Wait(0.3f);
            rec = true;   // corte: frente al portal
            Mark("lugar|portal|vuelta");
            {
                int f0 = frame;
                // The yaw grows by 24° every 30 frames counted from f0, so after 150 frames it has
                // turned 120°.
                yield return Shot("", "", 5f, () => { FoeBar(null); BotInput.Move = Vector2.zero; Aim(pc, yaw + 200f + (frame - f0) * 24f / 30f, 20f, 12f); });
            }
            rec = false;
            // The follow camera takes over while rec is false, so the switch between cameras never
            // appears in the recording.
            gm.Cam.enabled = true; gm.Cam.yaw = yaw; gm.Cam.pitch = 12f; gm.Cam.DesiredDistance = 14f;
            yield return Wait(0.5f);
            rec = true;
            Mark("lugar|portal|entra");
            yield return Shot("", "", 4f, () => { FoeBar(null); Cruise(yaw, false, 12f); });
            rec = false;
        }

        IEnumerator LapRival()
        {
            if (gm.Rivals == null) yield break;
            Safe("rival", () => gm.Rivals.SpawnNext());
            // Waits up to 300 frames for the spawned rival to show up in Current.
            for (int u2 = 0; u2 < 300 && gm.Rivals.Current == null; u2++) yield return null;
            BeastController r = gm.Rivals.Current;
            if (r == null || gm.Deployed == null) { sections.Add("lugar\trival\tno salió"); yield break; }
            BeastController me = gm.Deployed;
            // Places the rival 28 units ahead of the player's beast and 2 units up, turned 180° to
            // face it.
            Safe("rival enfrente", () => { r.StartStalking(); r.TeleportTo(me.transform.position + me.transform.forward * 28f + Vector3.up * 2f, Quaternion.Euler(0, me.transform.eulerAngles.y + 180f, 0)); });
            var rd = gm.Rivals.CurrentDef;
            // Logs the rival definition's fields, or "?" when there is no definition.
            sections.Add("lugar\trival\t" + (rd != null ? rd.name + " «" + rd.nick + "» · " + rd.species + " · dice: " + rd.intro + " · al perder: " + rd.beaten : "?"));
            yield return Wait(0.5f);
            float yR = me.transform.eulerAngles.y + 90f;
            rec = true;
            Mark("lugar|rival|llega");
            // Each frame the rival is pushed forward at half its speed stat, so it walks in.
            yield return Shot("", "", 4f, () => { if (r.rb) r.rb.linearVelocity = r.transform.forward * r.stats.speed * 0.5f; AimHudRival(r); });
            Mark("lugar|rival|pelea de lado");
            // The rival's stunT is never allowed below 0.6 during the fight, which keeps it
            // stunned.
            yield return Shot("", "", 7f, () => { if (r.stunT < 0.6f) r.stunT = 0.6f; Pilot(ld, r.transform.position, 0f); Aim(r.transform.position, yR, 16f, 6f); });
            Mark("lugar|rival|pelea desde atrás");
            // The camera subject flips between the rival and the player's beast whenever
            // sin(0.3·t) changes sign, about every 10.5 s. Its position eases 10% of the way
            // toward the target each frame.
            yield return Shot("", "", 5f, () => { if (r.stunT < 0.6f) r.stunT = 0.6f; BeastController d = Mathf.Sin(Time.time * 0.3f) >= 0 ? r : me; fl.position = Vector3.Lerp(fl.position, d.transform.position - d.transform.forward * (d.Height + 6f) + Vector3.up * 2.5f, 0.1f); fl.LookAt(r.transform.position + Vector3.up * (r.Height * 0.6f)); });
            Mark("lugar|rival|cae");
            // Finishes the rival with an oversized damage value credited to the player's beast.
            Safe("rival cae", () => r.TakeDamage(1e8f, r.transform.position, me));
            // The framing point is captured once, before the fall plays out.
            Vector3 mR = r != null ? Between(me, r) : me.transform.position;
            {
                int f0 = frame;
                yield return Shot("", "", 4f, () => { if (me != null) me.hp = me.stats.maxHp; Aim(mR, yR + (frame - f0) * 8f / 30f, 16f, 8f); });
            }
            rec = false;
        }

        // el jefe de mundo aparece frente a la mía, pelean y cae
        IEnumerator LapTitan()
        {
            BeastController jefe = null;
            BeastController me = null;
            // All titan setup happens inside one Safe call; any failure leaves jefe null and is
            // caught by the check below.
            Safe("titan", () =>
            {
                Pilot(ld, meadow, 0f);
                // Clears non-player beasts within 220 units so only the titan fights.
                foreach (BeastController b in Object.FindObjectsByType<BeastController>(FindObjectsSortMode.None))
                    if (b != null && b.team != Team.Player && Vector3.Distance(b.transform.position, gm.Deployed.transform.position) < 220f) Object.Destroy(b.gameObject);
                // Static flags that the spawn call below reads.
                BeastController.nextSpawnIsTitan = true;
                BeastController.nextRivalPaint = 8;
                Transform ch = gm.Deployed.transform;
                jefe = gm.Spawner.SpawnExtra(ch.position + ch.forward * 26f + Vector3.up * 2f, Fps, "coloso", true, 1, false);
                if (jefe != null)
                {
                    // Six seconds of stun hold the titan still while the camera gets into place.
                    jefe.noTame = true; jefe.gameObject.name = "JefeMundo_Video"; jefe.stunT = 6f;
                    jefe.transform.rotation = Quaternion.LookRotation(-gm.Deployed.transform.forward);
                }
            });
            if (jefe == null || gm.Deployed == null) { sections.Add("lugar\ttitan\tno salió"); yield break; }
            sections.Add("lugar\ttitan\talto " + jefe.Height.ToString("F1") + " radio " + jefe.Radius.ToString("F1") + " · la mía alto " + gm.Deployed.Height.ToString("F1"));
            yield return Wait(1.5f);

            me = gm.Deployed;
            Vector3 lookJ = jefe.transform.position + Vector3.up * (jefe.Height * 0.55f);
            Vector3 detras = Detras();
            // The follow camera is switched off so that fl can be placed by hand.
            gm.Cam.enabled = false;
            fl.position = detras;
            fl.LookAt(lookJ);
            yield return Wait(0.3f);
            rec = true;
            Mark("lugar|titan|de abajo");
            {
                int f0 = frame;
                yield return Shot("", "", 4f, () =>
                {
                    FoeBar(jefe); Revive();
                    if (jefe != null) jefe.stunT = Mathf.Max(jefe.stunT, 0.5f);
                    fl.position = detras;
                    // The look point slides from 55% of the titan's height up to its top over 120
                    // frames, then holds.
                    fl.LookAt(Vector3.Lerp(lookJ, jefe != null ? jefe.transform.position + Vector3.up * jefe.Height : lookJ, Mathf.Clamp01((frame - f0) / 120f)));
                });
            }
            // The side distance grows with the titan's size. For example, a height of 20 gives
            // 20·1.5+14 = 44.
            float yLado = me.transform.eulerAngles.y + 90f, dLado = jefe.Height * 1.5f + 14f;
            {
                int f0 = frame;
                Mark("lugar|titan|los dos");
                yield return Shot("", "", 5f, () =>
                {
                    FoeBar(jefe); Revive();
                    if (jefe != null) jefe.stunT = Mathf.Max(jefe.stunT, 0.5f);
                    Aim(Medio(), yLado + (frame - f0) * 6f / 30f, dLado, 6f);
                });
            }
            Mark("lugar|titan|pelea de lado");
            yield return Shot("", "", 8f, () => { FoeBar(jefe); Revive(); DentroPelea(); Aim(Medio(), yLado, dLado, 6f); });
            Mark("lugar|titan|pelea desde atrás");
            yield return Shot("", "", 6f, () =>
            {
                FoeBar(jefe); Revive(); DentroPelea();
                fl.position = Vector3.Lerp(fl.position, Detras(), 0.1f);
                if (jefe != null) fl.LookAt(jefe.transform.position + Vector3.up * (jefe.Height * 0.6f));
            });
            Mark("lugar|titan|cae");
            // hp is set to 1 first, so the damage call is enough to make the titan fall.
            Safe("titan cae", () => { if (jefe != null) { jefe.hp = 1f; jefe.TakeDamage(1e8f, jefe.transform.position, me); } });
            Vector3 mCae = Medio();
            {
                int f0 = frame;
                yield return Shot("", "", 5f, () =>
                {
                    if (me != null) me.hp = me.stats.maxHp;
                    // Clears bot input so the player's beast stops attacking during the fall shot.
                    BotInput.Move = Vector2.zero; BotInput.Fire = false; BotInput.HasAim = false;
                    Aim(mCae, yLado + (frame - f0) * 10f / 30f, dLado, 8f);
                });
            }
            rec = false;

            // los dos siguen en pie: la mía a tope, el jefe no baja de un tercio
            void Revive()
            {
                if (me != null) me.hp = me.stats.maxHp;
                // Example: with maxHp 1000, an hp of 300 is below 350, so it is raised to 600.
                if (jefe != null && jefe.hp < jefe.stats.maxHp * 0.35f) jefe.hp = jefe.stats.maxHp * 0.6f;
            }
            Vector3 Detras()
            {
                // A point 9 units behind the player's beast and 4 to its right, lifted to 0.8
                // above the ground there.
                Vector3 p = me.transform.position - me.transform.forward * 9f + me.transform.right * 4f;
                p.y = gm.GroundHeight(p) + 0.8f;
                return p;
            }
            Vector3 Medio()
            {
                // Midpoint of the two beasts, raised 40% of the titan's height. With no titan it
                // uses the beast's own position and a 3.2 rise (0.4·8).
                return (me.transform.position + (jefe != null ? jefe.transform.position : me.transform.position)) * 0.5f + Vector3.up * ((jefe != null ? jefe.Height : 8f) * 0.4f);
            }
            void DentroPelea()
            {
                BotInput.Move = Vector2.zero;
                if (jefe == null) { BotInput.Fire = false; return; }
                BotInput.HasAim = true;
                BotInput.Aim = jefe.transform.position + Vector3.up * jefe.AimHeight;
                BotInput.Fire = true;
                // Presses the special key on frames where Time.frameCount is a multiple of 150.
                if (Time.frameCount % 150 == 0) press.Add(GKey.Special);
            }
        }

        // una vuelta al lugar: alrededor de la mía, luego desde alto y luego caminando
        IEnumerator LapUna(string nombre)
        {
            BeastController me = gm.Deployed;
            if (me == null) yield break;
            Vector3 c0 = me.transform.position + Vector3.up * (me.Height * 0.5f);
            float y0 = me.transform.eulerAngles.y;
            // The orbit distance is five radii of the beast, but never less than 12.
            float lejosL = Mathf.Max(12f, me.Radius * 5f);
            BotInput.Move = Vector2.zero;
            Aim(c0, y0 + 145f, lejosL, 14f);
            yield return Wait(0.4f);
            rec = true;
            Mark("lugar|" + nombre + "|vuelta");
            {
                int f0 = frame;
                // Turns 60° every 30 frames, a much faster orbit than the portal lap.
                yield return Shot("", "", 6f, () => { FoeBar(null); BotInput.Move = Vector2.zero; Aim(c0, y0 + 145f + (frame - f0) * 60f / 30f, lejosL, 14f); });
            }
            Mark("lugar|" + nombre + "|alta");
            {
                int f0 = frame;
                // The high shot uses 2.6 times the distance and a 42° pitch, starting 35° past
                // where the orbit began.
                yield return Shot("", "", 4f, () => { FoeBar(null); Aim(c0, y0 + 180f + (frame - f0) * 12f / 30f, lejosL * 2.6f, 42f); });
            }
            rec = false;
            // The follow camera's distance is limited to 10–18, even when lejosL is larger.
            gm.Cam.enabled = true; gm.Cam.yaw = y0; gm.Cam.pitch = 14f; gm.Cam.DesiredDistance = Mathf.Clamp(lejosL, 10f, 18f);
            yield return Wait(0.5f);
            rec = true;
            Mark("lugar|" + nombre + "|camina");
            yield return Shot("", "", 5f, () => { FoeBar(null); Cruise(y0, false, 14f); });
            rec = false;
        }
    }
}
