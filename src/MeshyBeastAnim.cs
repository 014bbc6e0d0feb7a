using MeshyBeasts;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// Lanza el clip de animación correspondiente al estado actual de la bestia.
    /// Va en el hijo que tiene el Animation.
    /// El CrossFade lo hace el propio componente Animation de Unity.
    /// </summary>
    public class MeshyBeastAnim : MonoBehaviour
    {
        private Animation anim;
        private BeastController beast;
        private CharacterController cc;

        private string idle, walk, run, jump, dead, current;
        private float length;
        private float airT;

        // --- Pies plantados en el suelo ---
        // Cada clip tiene su propio nivel de suelo. Aquí se aplica como
        // corrección vertical en tiempo real, mezclada según cuánto pese
        // cada clip en la mezcla y según el instante de cada clip.
        private float limpDrop, limpNow;        // cuánto baja el modelo al cojear y cuánto cojea ahora
        private MeshyBeasts.GroundData ground;  // nivel del suelo por clip
        private float groundNow;                // valor instantáneo (post mezcla)
        private bool groundSet;
        [System.NonSerialized] public Transform floorSpace;
        [System.NonSerialized] public float floorY;
        private Vector3 basePos;                // posición local propia, sin corrección
        public string IdleClip => idle;
        public string Current => current;
        public float GroundNow => groundNow;
        public string WalkClip => walk;
        public string RunClip => run;
        public string DeadClip => dead;
        public Vector3 BasePos => basePos;

        /// <summary>Cambia los clips de reposo y de locomoción.</summary>
        public void UseClips(string quieto, string camina, string corre)
        {
            if (anim == null) return;
            if (quieto != null && anim[quieto] != null) idle = quieto;
            if (camina != null && anim[camina] != null) walk = camina;
            if (corre != null && anim[corre] != null) run = corre;
            // Clearing current makes Play switch even when the name matches the previous clip.
            current = null;
            Play(idle, 0f, 1f);
            if (idle != null && anim[idle] != null) anim[idle].normalizedTime = Random.value;
        }

        /// <summary>Asigna los niveles de suelo por clip y recoloca el modelo
        /// al instante según el clip de reposo.</summary>
        public void SetGround(MeshyBeasts.GroundData g)
        {
            ground = g;
            current = null;                       // que re-elija el clip de esta bestia
            Play(idle, 0f, 1f);
            if (idle != null && anim[idle] != null) anim[idle].normalizedTime = Random.value;
            groundNow = GroundAt(idle, 0f);
            groundSet = true;
            transform.localPosition = basePos + Vector3.up * groundNow;
        }

        // Muestrea la curva del clip en t normalizado, en bucle o con tope.
        private static float Eval(float[] c, float t, bool ciclo)
        {
            if (c == null || c.Length == 0) return 0f;
            int n = c.Length;
            int i;
            if (ciclo)
            {
                // The looping sample wraps the last key into the first: with 4 keys, t = 0.9
                // becomes 3.6 and blends c[3] into c[0] by 0.6.
                t = Mathf.Repeat(t, 1f) * n;
                i = Mathf.FloorToInt(t) % n;
                return Mathf.Lerp(c[i], c[(i + 1) % n], t - Mathf.Floor(t));
            }
            // The one-shot sample clamps to the last key: with 4 keys, t = 0.5 becomes 1.5 and
            // blends c[1] and c[2] halfway, and t = 1 holds c[3].
            t = Mathf.Clamp01(t) * (n - 1);
            i = Mathf.Min(n - 1, Mathf.FloorToInt(t));
            return Mathf.Lerp(c[i], c[Mathf.Min(n - 1, i + 1)], t - i);
        }

        public float GroundAt(string clip, float t)
        {
            if (ground == null || clip == null) return 0f;
            if (clip == walk && ground.walk != null) return Eval(ground.walk, t, true);
            if (clip == run && ground.run != null) return Eval(ground.run, t, true);
            if (clip == run || clip == jump) return ground.jump;
            if (clip == dead && ground.dead != null) return Eval(ground.dead, t, false);
            // Any clip other than idle reads the idle curve at its first key.
            return Eval(ground.idle, clip == idle ? t : 0f, true);
        }

        // Suaviza el resultado: el peso del clip cambia discreto cada frame y sobre un
        // cuerpo grande eso se ve saltar entre idle y caminar.
        const float SMOOTH = 30f;
        void Apoya(float dt)
        {
            if (ground != null)
            {
                float y = 0f, ws = 0f;
                void Suma(string clip)
                {
                    if (clip == null) return;
                    var s = anim[clip];
                    if (s == null || !s.enabled || s.weight < 0.001f) return;
                    y += s.weight * GroundAt(clip, s.normalizedTime);
                    ws += s.weight;
                }
                Suma(idle);
                // When there is only one clip set, idle falls back to walk, and summing it twice
                // would double its weight.
                if (walk != idle) Suma(walk);
                Suma(run);
                Suma(jump);
                Suma(dead);
                // If no tracked clip carries weight, groundNow keeps its last value instead of
                // dropping to zero.
                if (ws > 0.001f)
                {
                    float obj = y / ws;
                    // Frame-rate independent smoothing: at 60 fps each frame closes 1 - e^-0.5,
                    // about 39 % of the gap. While groundSet is false the first sample snaps
                    // straight to the target.
                    groundNow = groundSet ? Mathf.Lerp(groundNow, obj, 1f - Mathf.Exp(-dt * SMOOTH))
                                          : obj;
                    groundSet = true;
                }
            }
            transform.localPosition = basePos + Vector3.up * groundNow
                                              + Vector3.down * limpDrop * limpNow;
        }

        /// <summary>
        /// localHeight = altura LOCAL (sin la escala del modelo): así los pies
        /// quedan bien con tamaños muy distintos.
        /// </summary>
        public void Init(Animation a, float worldLength, float localHeight = 0f)
        {
            anim = a;
            // The 0.5 floor keeps canter and gallop above zero, so the speed ratios in Update
            // never divide by zero.
            length = Mathf.Max(0.5f, worldLength);
            basePos = transform.localPosition;
            // A model 10 local units tall sinks 0.7 units when fully limping.
            limpDrop = localHeight * 0.07f;   // cuánto baja el modelo al cojear
            foreach (AnimationState s in anim)
            {
                string n = s.name.ToLowerInvariant();
                // The first clip found for each keyword wins, and a name containing both "idle"
                // and "walk" counts only as idle.
                if (n.Contains("idle")) idle = idle ?? s.name;
                else if (n.Contains("walk")) walk = walk ?? s.name;
                else if (n.Contains("run")) run = run ?? s.name;
                else if (n.Contains("jump")) jump = jump ?? s.name;
                else if (n.Contains("dead") || n.Contains("death")) dead = dead ?? s.name;
            }
            idle = idle ?? walk;   // si solo hay un set, vale para todo
            anim.playAutomatically = false;
            anim.cullingType = AnimationCullingType.BasedOnRenderers;
            Play(idle, 0f, 1f);
            // Desincroniza el arranque: si todas entran en fase, la manada anda
            // y para al mismo segundo, que se nota artificial.
            if (idle != null && anim[idle] != null) anim[idle].normalizedTime = Random.value;
        }

        private void Start()
        {
            beast = GetComponentInParent<BeastController>();
            cc = beast != null ? beast.GetComponent<CharacterController>() : null;
        }

        private void Play(string clip, float fade, float speed)
        {
            if (clip == null || anim == null) return;
            AnimationState s = anim[clip];
            if (s == null) return;
            s.speed = speed;
            // Speed is updated on every call, but a clip that is already playing is not restarted,
            // so Update can call this every frame without resetting the crossfade.
            if (current == clip) return;
            current = clip;
            // Con fade 0 corta seco; si no, mezcla con CrossFade.
            if (fade <= 0f) anim.Play(clip);
            else anim.CrossFade(clip, fade);
        }

        private void Update()
        {
            if (anim == null) return;
            if (beast == null)   // vista previa / bestiario sin controlador
            {
                Play(idle, 0.25f, 1f);
                Apoya(Time.deltaTime);
                return;
            }

            if (!beast.IsAlive) { Play(dead ?? idle, 0.15f, 1f); Apoya(Time.deltaTime); return; }

            // Without a CharacterController the beast always counts as grounded and the jump clip
            // never plays.
            bool grounded = cc == null || cc.isGrounded;
            // Airborne time resets on landing, so only falls longer than 0.25 s switch to the jump
            // clip.
            airT = grounded ? 0f : airT + Time.deltaTime;

            float sp = Mathf.Abs(beast.Speed);
            bool limping = beast.LegsBroken;
            // Limp weight eases in or out over half a second.
            limpNow = Mathf.MoveTowards(limpNow, beast.LegsBroken ? 1f : 0f, Time.deltaTime * 2f);
            Apoya(Time.deltaTime);
            float limpSpeed = limping ? 0.7f : 1f;

            // El salto es momento, no estado: manda sobre el suelo.
            if (airT > 0.25f && jump != null) { Play(jump, 0.2f, 1f); return; }

            float canter = length * 0.8f;   // paso
            float gallop = length * 2.4f;  // carrera
            if (sp < 0.4f) { Play(idle, 0.3f, limpSpeed); return; }              // quieto
            // With length 2, canter is 1.6 and gallop 4.8, so walking holds below speed 2.56. A
            // limping beast never runs.
            if (sp < canter * 1.6f || run == null || limping) { Play(walk, 0.25f, Mathf.Clamp(sp / canter, 0.6f, 1.8f) * limpSpeed); return; }
            Play(run, 0.25f, Mathf.Clamp(sp / gallop, 0.7f, 1.7f));
        }
    }

    /// <summary>
    /// Animación de DESPERTAR de la bestia. Va en el modelo de la bestia y es
    /// temporal: encoge, vuelve a su tamaño con un pop y emite anillos
    /// de su color.
    /// </summary>
    public class BeastAwakening : MonoBehaviour
    {
        float t;
        Vector3 baseScale;
        Color glow;
        float size;
        bool ring2;

        /// <summary>Lanza el efecto sobre el modelo de la bestia.</summary>
        public static void Play(BeastController b)
        {
            if (b == null || b.rig == null || b.rig.model == null) return;
            var aw = b.rig.model.gameObject.AddComponent<BeastAwakening>();
            aw.baseScale = b.rig.model.localScale;
            aw.glow = b.rig.glow;
            aw.size = b.Size;
            var c = b.transform.position + Vector3.up * b.Height * 0.5f;
            Effects.Spark(c, Color.white, 4f * b.Size, 0.5f);
            Effects.Spark(c, aw.glow, 3f * b.Size, 0.6f);
            Effects.Ring(b.transform.position, 6f * b.Size, aw.glow, 24);
        }

        private void Update()
        {
            t += Time.deltaTime;
            // 0..0.25 encoge | 0.25..0.6 crece con pop | luego rebota hasta asentarse
            float s;
            // The segments meet at 0.55 and 1.15, so the scale never jumps. By 1.6 s the bounce
            // term is about 0.0025, so the snap back to baseScale is invisible.
            if (t < 0.25f) s = Mathf.Lerp(1f, 0.55f, t / 0.25f);
            else if (t < 0.6f) s = Mathf.Lerp(0.55f, 1.15f, (t - 0.25f) / 0.35f);
            else s = 1f + 0.15f * Mathf.Exp(-(t - 0.6f) * 6f) * Mathf.Cos((t - 0.6f) * 18f);
            transform.localScale = baseScale * s;

            if (!ring2 && t > 0.6f)
            {
                ring2 = true;
                Effects.Ring(transform.position, 14f * size, glow, 30);
                Effects.Spark(transform.position + Vector3.up * 2f * size, glow, 3f * size, 0.5f);
            }
            if (t > 1.6f)
            {
                transform.localScale = baseScale;
                // Removes only this component and leaves the model in place.
                Destroy(this);
            }
        }
    }
}
