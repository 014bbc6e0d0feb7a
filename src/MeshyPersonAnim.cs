/*
 * Chooses clips on a legacy Animation component each frame, based on how fast the object moves
 * horizontally and, for greeters, how near the player is. Init sorts the clips by name into idle,
 * walk, run, wave and talk slots, and Update picks among those slots through Play. MeasureTurns
 * poses each clip, estimates from the skinned mesh how far it yaws the figure, and records the
 * result in giro. LateUpdate eases the local rotation by the opposite of the current clip's
 * recorded yaw. Update does nothing until Init sets anim.
 */
using UnityEngine;
using System.Collections.Generic;

namespace MecaBestias
{
    public class MeshyPersonAnim : MonoBehaviour
    {
        Animation anim;
        string idle, walk, run, wave, talk, current;
        bool greet;
        /// <summary>
        /// Maps a clip name to its measured yaw in degrees; yaws within 20 degrees of the rest
        /// facing are stored as 0.
        /// </summary>
        readonly Dictionary<string, float> giro = new Dictionary<string, float>();
        Vector3 lastPos;
        float speed, waveUntil, nextWave;
        /// <summary>
        /// Local rotation captured in Init; every turn correction is applied on top of it.
        /// </summary>
        Quaternion baseRot;

        public void Init(Animation a, bool greets)
        {
            anim = a; greet = greets;
            baseRot = transform.localRotation;
            foreach (AnimationState s in anim)
            {
                string n = s.name.ToLowerInvariant();
                // The first clip whose lowercase name holds a keyword fills that slot. A name
                // holding several keywords goes to the first one in this order, so "idle_walk"
                // counts as idle.
                if (n.Contains("idle")) idle = idle ?? s.name;
                else if (n.Contains("walk")) walk = walk ?? s.name;
                else if (n.Contains("run")) run = run ?? s.name;
                else if (n.Contains("wave")) wave = wave ?? s.name;
                else if (n.Contains("talk")) talk = talk ?? s.name;
            }
            // Without a wave clip, talk stands in, so greeters still react.
            wave = wave ?? talk;
            // These case-sensitive matches override the keyword pick; the Idle_11 loop runs last,
            // so it wins when both exist.
            foreach (AnimationState s in anim) if (s.name.Contains("Idle_02")) { idle = s.name; break; }
            foreach (AnimationState s in anim) if (s.name.Contains("Idle_11")) { idle = s.name; break; }
            // Wave loops too, so the 2.2 s window in Update ends it rather than the clip's own
            // end.
            foreach (AnimationState s in anim) s.wrapMode = WrapMode.Loop;
            anim.playAutomatically = false;
            anim.cullingType = AnimationCullingType.BasedOnRenderers;
            Play(idle, 0f, 1f);
            // A random start phase keeps several figures from idling in step.
            if (idle != null) anim[idle].normalizedTime = Random.value;
            lastPos = transform.position;
        }

        /// <summary>
        /// Depth-first search that includes t itself and returns the first match.
        /// </summary>
        static Transform FindT(Transform t, string n)
        {
            if (t.name == n) return t;
            foreach (Transform c in t) { Transform f = FindT(c, n); if (f != null) return f; }
            return null;
        }

        // mide cuanto gira cada clip la orientacion de la cabeza respecto a la pose inicial
        void MeasureTurns()
        {
            var sk = GetComponentInChildren<SkinnedMeshRenderer>();
            Transform head = FindT(transform, "Head");
            Transform front = FindT(transform, "headfront");
            // Vertices are read on the CPU, so the mesh must be readable; otherwise giro stays
            // empty and no correction applies.
            if (sk == null || sk.sharedMesh == null || !sk.sharedMesh.isReadable || head == null || front == null) return;
            Mesh mesh = sk.sharedMesh;
            Vector3[] verts = mesh.vertices;
            BoneWeight[] w = mesh.boneWeights;
            Matrix4x4[] bind = mesh.bindposes;
            Transform[] bones = sk.bones;

            // de que lado queda el rostro (frente) de la cabeza
            System.Func<float> Yaw = () =>
            {
                Matrix4x4 worldToLocal = transform.worldToLocalMatrix;
                Matrix4x4[] skin = new Matrix4x4[bones.Length];
                for (int i = 0; i < bones.Length; i++)
                    skin[i] = bones[i] != null ? worldToLocal * bones[i].localToWorldMatrix * bind[i] : Matrix4x4.zero;
                // puntos aligerados para el PCA: 1 de cada 4 vertices
                var pts = new List<Vector3>(verts.Length / 4 + 1);
                float ymin = float.MaxValue, ymax = float.MinValue;
                for (int i = 0; i < verts.Length; i += 4)
                {
                    BoneWeight b = w[i];
                    Vector3 v = verts[i];
                    Vector3 p = skin[b.boneIndex0].MultiplyPoint3x4(v) * b.weight0 +
                                skin[b.boneIndex1].MultiplyPoint3x4(v) * b.weight1 +
                                skin[b.boneIndex2].MultiplyPoint3x4(v) * b.weight2 +
                                skin[b.boneIndex3].MultiplyPoint3x4(v) * b.weight3;
                    pts.Add(p);
                    ymin = Mathf.Min(ymin, p.y); ymax = Mathf.Max(ymax, p.y);
                }
                // toma de datos: franja entre el 55% y el 80% de la altura
                float cyA = ymin + (ymax - ymin) * 0.55f, cyB = ymin + (ymax - ymin) * 0.80f;
                float cxm = 0f, czm = 0f; int cnt = 0;
                foreach (Vector3 p in pts) if (p.y > cyA && p.y < cyB) { cxm += p.x; czm += p.z; cnt++; }
                // Fewer than 10 points in the band yield 0.
                if (cnt < 10) return 0f;
                cxm /= cnt; czm /= cnt;
                // angulo de la nube de puntos en el plano horizontal (PCA 2D)
                float sxx = 0f, szz = 0f, sxz = 0f;
                foreach (Vector3 p in pts)
                    if (p.y > cyA && p.y < cyB)
                    {
                        float dx = p.x - cxm, dz = p.z - czm;
                        sxx += dx * dx; szz += dz * dz; sxz += dx * dz;
                    }
                // Gives the angle of the band's long horizontal axis; crossing with up turns it
                // into the front/back axis. Example: points spread along x (sxz 0, sxx > szz) give
                // ang 0 and fore (0,0,1).
                float ang = 0.5f * Mathf.Atan2(2f * sxz, sxx - szz);
                Vector3 fore = Vector3.Cross(new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)), Vector3.up);
                // el rostro lo usa headfront como referencia: desempate de signo
                Vector3 toFront = transform.InverseTransformDirection(front.position - head.position);
                toFront.y = 0f;
                // The axis has no sign; the Head-to-headfront offset picks the half the face is
                // on.
                if (Vector3.Dot(fore, toFront) < 0f) fore = -fore;
                return Mathf.Atan2(fore.x, fore.z) * Mathf.Rad2Deg;
            };
            float cero = Yaw();
            var clips = new List<AnimationState>();
            foreach (AnimationState s in anim) clips.Add(s);
            foreach (AnimationState c in clips)
            {
                float sx = 0f, sz = 0f;
                for (int i = 0; i < 4; i++)
                {
                    // Plays each clip alone at full weight at 0, 25, 50 and 75% of its length;
                    // Sample applies that pose.
                    foreach (AnimationState o in clips) { o.enabled = o == c; o.weight = o.enabled ? 1f : 0f; o.normalizedTime = i / 4f; }
                    anim.Sample();
                    float d = Mathf.DeltaAngle(cero, Yaw()) * Mathf.Deg2Rad;
                    // Sums sines and cosines so that angles near ±180 don't cancel: 170 and -170
                    // average to 180, not 0.
                    sx += Mathf.Sin(d); sz += Mathf.Cos(d);
                }
                float grados = Mathf.Atan2(sx, sz) * Mathf.Rad2Deg;
                // An average of 35 is kept; 15 becomes 0.
                giro[c.name] = Mathf.Abs(grados) > 20f ? grados : 0f;
            }
            foreach (AnimationState c in clips) { c.enabled = false; c.weight = 0f; }
        }

        void Play(string clip, float fade, float spd)
        {
            if (clip == null || anim == null || anim[clip] == null) return;
            // Speed is updated even when the clip is already playing, so playback rate tracks
            // movement every frame.
            anim[clip].speed = spd;
            // Asking for the current clip again never restarts it.
            if (current == clip) return;
            current = clip;
            if (fade <= 0f) anim.Play(clip); else anim.CrossFade(clip, fade);
        }

        public string TurnsText()
        {
            string s = "";
            foreach (var kv in giro) s += kv.Key + "=" + Mathf.RoundToInt(kv.Value) + " ";
            return s;
        }

        /// <summary>
        /// Keys are lowercased but part is not. The first match in enumeration order sets the
        /// rotation at once, and LateUpdate then eases back toward the current clip's target.
        /// </summary>
        public void SnapTurn(string part)   // forzar de inmediato (QA)
        {
            foreach (var kv in giro)
                if (kv.Key.ToLowerInvariant().Contains(part))
                { transform.localRotation = baseRot * Quaternion.Euler(0f, -kv.Value, 0f); return; }
        }
        void LateUpdate()
        {
            float g = current != null && giro.TryGetValue(current, out float v) ? v : 0f;
            // Factor 8·dt: at 60 fps about 0.13 of the remaining angle per frame.
            transform.localRotation = Quaternion.Slerp(transform.localRotation, baseRot * Quaternion.Euler(0f, -g, 0f), Mathf.Clamp01(Time.deltaTime * 8f));
        }

        void Update()
        {
            if (anim == null) return;
            // The floor prevents division by zero when a frame has no elapsed time.
            float dt = Mathf.Max(0.0001f, Time.deltaTime);
            Vector3 d = transform.position - lastPos; d.y = 0f;
            lastPos = transform.position;
            // Exponential smoothing of horizontal speed in units per second.
            speed = Mathf.Lerp(speed, d.magnitude / dt, Mathf.Clamp01(dt * 10f));

            // Example: speed 9 plays run at 1.5 (9/6 clamped); speed 3.2 falls through to walk at
            // 1.6 (3.2/1.6 = 2, clamped).
            if (speed > 4.5f && run != null) { Play(run, 0.15f, Mathf.Clamp(speed / 6f, 0.8f, 1.5f)); return; }
            if (speed > 0.3f && walk != null) { Play(walk, 0.2f, Mathf.Clamp(speed / 1.6f, 0.7f, 1.6f)); return; }

            if (greet && wave != null)
            {
                GameManager gm = GameManager.Instance;
                if (gm != null && Time.time > nextWave)
                    if ((gm.PlayerPosition - transform.position).sqrMagnitude < 49f) // 7 m
                    { waveUntil = Time.time + 2.2f; nextWave = Time.time + 12f; }
                // Movement returns earlier, so walking or running overrides an active wave.
                if (Time.time < waveUntil) { Play(wave, 0.25f, 1f); return; }
            }
            Play(idle, 0.3f, 1f);
        }
    }
}
