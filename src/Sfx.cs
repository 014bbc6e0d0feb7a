using System;
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// Efectos de sonido sintetizados a partir de un generador llamado por muestra. Nada comprado
    /// ni con licencia; todo sale de ondas, ruido y envolventes.
    /// Llámese Warm() antes del combate para que el primer disparo no encuentre el disco.
    /// </summary>
    public static class Sfx
    {
        /// <summary>
        /// A fixed seed makes the synthesized noise identical on every run. Playback calls draw
        /// pitch jitter from the same generator, so they also advance this sequence.
        /// </summary>
        private static System.Random rng = new System.Random(7);

        /// <summary>Se ejecuta al cargar la escena; si no, los clips quedan muertos al volver a entrar.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Statics can survive between play sessions when domain reload is off. Clearing ready
            // forces Init to rebuild the clips, and clearing the collections drops sources left
            // over from the previous session.
            ready = false;
            ui = null;
            pool.Clear();
            active.Clear();
        }

        public static float Volume = 0.8f;

        const int Rate = 44100;
        public static AudioClip ShotPulse, ShotLaser, ShotMissile, ShotRail;
        public static AudioClip Explosion, Hit;
        public static AudioClip Coin, LevelUp, Mission;
        public static AudioClip Click, Special;
        public static AudioClip StepA, StepB, Servo;
        // Combate cuerpo a cuerpo.
        public static AudioClip ClawMetal, Clang, Crunch, Swish;

        static bool ready;

        // Frecuencias de resonancia de un bloque metálico golpeado (es lo que da el "tañido").
        static readonly float[] ClangF = { 410f, 667f, 1013f, 1587f, 2390f };
        /// <summary>
        /// ClangA and ClangD are read by the same index as ClangF, and the loop runs to
        /// ClangF.Length, so all three arrays must keep the same length.
        /// </summary>
        static readonly float[] ClangA = { 0.17f, 0.13f, 0.1f, 0.07f, 0.05f };
        /// <summary>
        /// These are decay rates per second. The 5 on the lowest partial leaves about e^-3.5 ≈ 0.03
        /// of its level at the clip's 0.7 s end.
        /// </summary>
        static readonly float[] ClangD = { 5f, 6.5f, 8f, 11f, 14f };

        /// <summary>
        /// Make calls this once per sample, in order, with t from 0. Generators that keep filter or
        /// phase state depend on that order.
        /// </summary>
        delegate float Gen(float t, float dur);  // valor de la muestra en el segundo "t"

        static void Init()
        {
            if (ready) return;
            // The flag is set before any clip is built, so a re-entrant call from Make cannot
            // start a second build.
            ready = true;

            // Disparos.
            // Se hicieron menos agudos y con más cuerpo: antes chillaban por encima de la
            // música y se confundían con cualquier otra cosa.
            // Tono de icono, no de explosión: suena contundente pero no asusta.
            ShotPulse = Make("pulso", 0.16f, (t, d) =>
                Env(t, d, 0.004f, 18f) *
                (Square(Sweep(t, 620f, 140f, d)) * 0.5f + Noise() * 0.35f));

            ShotLaser = Make("laser", 0.11f, (t, d) =>
                Env(t, d, 0.002f, 22f) *
                Sine(Sweep(t, 1900f, 700f, d)) * 0.6f);

            ShotMissile = Make("misil", 0.42f, (t, d) =>
                Env(t, d, 0.03f, 5f) *                       // sube despacio y decae
                (LowNoise(0.25f) * 0.8f + Sine(Sweep(t, 180f, 90f, d)) * 0.3f));

            // The first 0.18 s is a charge tone rising linearly in level. After that, time is
            // shifted so the discharge envelope and its sweep start from zero.
            ShotRail = Make("riel", 0.5f, (t, d) =>
                t < 0.18f
                    ? Sine(Sweep(t, 300f, 2400f, 0.18f)) * 0.25f * (t / 0.18f)   // carga
                    : Env(t - 0.18f, d - 0.18f, 0.001f, 9f) *
                      (Noise() * 0.6f + Square(Sweep(t - 0.18f, 220f, 60f, d - 0.18f)) * 0.4f));

            // Impactos.
            // Más bajo y más corto: un estallido retumbaba por toda la pantalla.
            Explosion = Make("explosion", 1.1f, (t, d) =>
                Env(t, d, 0.005f, 3.2f) *
                (LowNoise(0.08f) * 1.1f + Sine(Sweep(t, 70f, 30f, d)) * 0.5f));

            Hit = Make("impacto", 0.06f, (t, d) =>
                Env(t, d, 0.001f, 60f) * Noise() * 0.5f);

            // Interfaz (antes eran seno con decaimiento lento: parecían campanas).
            Special = Make("especial", 0.6f, (t, d) =>          // despliegue, retroceso
                Env(t, d, 0.02f, 4f) *
                (Sine(Sweep(t, 200f, 900f, d)) * 0.4f + LowNoise(0.3f) * 0.4f));

            Click = Make("click", 0.05f, (t, d) =>              // aceptar, girar, lanzar
                Env(t, d, 0.001f, 70f) * Sine(1200f * t) * 0.4f);

            // For example, two notes of 0.09 s give nn = 3969 samples plus an 11025-sample tail,
            // so 18963 samples, about 0.43 s.
            Coin = Notes("moneda", new[] { 988f, 1319f }, 0.09f, 0.35f);
            LevelUp = Notes("nivel", new[] { 523f, 659f, 784f, 1047f }, 0.1f, 0.5f);
            Mission = Notes("mision", new[] { 392f, 523f, 659f, 784f, 659f, 1047f }, 0.11f, 0.5f);

            // Pasos servo-mecánicos: un golpe grave de servo (80-40 Hz) + resonancia metálica corta.
            // Se alternan A y B al azar para que no suenen metronómicos.
            StepA = Make("paso_a", 0.32f, (t, d) =>
                Env(t, d, 0.002f, 16f) *
                (Sine(Sweep(t, 85f, 38f, 0.12f)) * 0.55f + LowNoise(0.12f) * 0.3f) +
                Env(t, d, 0.001f, 70f) * (Sine(1730f * t) * 0.1f + Sine(2610f * t) * 0.06f));
            StepB = Make("paso_b", 0.30f, (t, d) =>
                Env(t, d, 0.002f, 18f) *
                (Sine(Sweep(t, 72f, 34f, 0.11f)) * 0.55f + LowNoise(0.15f) * 0.33f) +
                Env(t, d, 0.001f, 80f) * (Sine(1480f * t) * 0.08f + Sine(2950f * t) * 0.05f));
            // A half-sine over the whole duration is zero at both ends, so this clip needs no
            // separate fade-in or fade-out.
            Servo = Make("servo", 0.22f, (t, d) =>
                Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / d)) *
                (Square(Sweep(t, 140f, 260f, d)) * 0.06f + Sine(Sweep(t, 280f, 520f, d)) * 0.08f));

            MakeMelee();
        }

        /// <summary>
        /// Sonidos sintetizados del combate cuerpo a cuerpo: garra, choque metálico, mordida y aire.
        /// </summary>
        static void MakeMelee()
        {
            // Garra: un golpe por toque. Raspada metálica resonante (misma fórmula que el choque)
            // y un golpe seco de chapa justo delante.
            float cHp = 0f;
            // cHp is a one-pole low-pass captured by the lambda, so white - cHp is high-passed
            // noise. Its state carries from one sample to the next.
            ClawMetal = Make("garra_metal", 0.46f, (t, d) =>
            {
                float white = Noise();
                cHp += (white - cHp) * 0.35f;
                float noiseC = white - cHp;
                float scrape = 0f;
                for (int g = 0; g < 3; g++)                  // tres raspadas en serie
                {
                    // The three scrapes start 50 ms apart, and a scrape contributes nothing before
                    // its start.
                    float u = t - g * 0.05f;
                    if (u < 0f) continue;
                    float gAmp = Mathf.Min(1f, u / 0.003f) * Mathf.Exp(-u * 26f);
                    float gFall = 1f - 0.18f * Mathf.Clamp01(u / 0.12f);
                    float gb = 2300f + g * 260f;
                    float trem = 0.7f + 0.3f * Mathf.Sin(2f * Mathf.PI * 55f * u);
                    scrape += gAmp * (noiseC * 0.5f + trem *
                        (Mathf.Sin(2f * Mathf.PI * gb * gFall * u) * 0.22f +
                         Mathf.Sin(2f * Mathf.PI * gb * 1.37f * gFall * u) * 0.14f +
                         Mathf.Sin(2f * Mathf.PI * gb * 1.91f * gFall * u) * 0.08f));
                }
                float resCl = Mathf.Exp(-t * 8f) *
                    (Mathf.Sin(2f * Mathf.PI * 1420f * t) * 0.07f +
                     Mathf.Sin(2f * Mathf.PI * 2290f * t) * 0.05f +
                     Mathf.Sin(2f * Mathf.PI * 3710f * t) * 0.035f);
                float thud = Mathf.Min(1f, t / 0.002f) * Mathf.Exp(-t * 30f) *
                            Sine(Sweep(t, 150f, 55f, 0.1f)) * 0.4f;
                // Linear fade over the last 20 ms so the clip ends without a click.
                return (scrape + resCl + thud) * Mathf.Clamp01((d - t) / 0.02f);
            });

            // Choque metálico: golpe grave, chasquido y las resonancias del bloque.
            Clang = Make("golpe_metal", 0.7f, (t, d) =>
            {
                float body = Mathf.Min(1f, t / 0.002f) * Mathf.Exp(-t * 16f) *
                             Sine(Sweep(t, 120f, 45f, 0.14f)) * 0.6f;
                float tick = Mathf.Exp(-t * 90f) * Noise() * 0.45f;
                float ring = 0f;
                for (int i = 0; i < ClangF.Length; i++)
                    ring += Mathf.Sin(2f * Mathf.PI * ClangF[i] * t) * ClangA[i] * Mathf.Exp(-t * ClangD[i]);
                // A 1 ms fade-in and a 30 ms fade-out keep both edges of the clip silent.
                return (body + tick + ring) * Mathf.Min(1f, t / 0.001f) * Mathf.Clamp01((d - t) / 0.03f);
            });

            // Crugido de mandíbula metálica (titanoboa, arado): cierre rápido, dos pulsos
            // separados unos 70 ms y una cola con resonancias... no como el choque ancho.
            Crunch = Make("mordida_metal", 0.4f, (t, d) =>
            {
                float snap = 0f;
                for (int p = 0; p < 2; p++)
                {
                    // The two jaw pulses start 70 ms apart.
                    float u = t - p * 0.07f;
                    if (u < 0f) continue;
                    snap += Mathf.Min(1f, u / 0.002f) * Mathf.Exp(-u * 35f) *
                            Mathf.Sin(2f * Mathf.PI * 95f * u) * 0.4f;
                }
                // Fricción modulada: entrecortada.
                float gate = Mathf.Sin(2f * Mathf.PI * 170f * t) > 0.3f ? 1f : 0.25f;
                float rasp = Noise() * gate * Mathf.Exp(-t * 14f) * 0.42f;
                float resx = Mathf.Exp(-t * 16f) *
                    (Mathf.Sin(2f * Mathf.PI * 980f * t) * 0.1f +
                     Mathf.Sin(2f * Mathf.PI * 1650f * t) * 0.07f +
                     Mathf.Sin(2f * Mathf.PI * 2700f * t) * 0.05f);
                return (snap + rasp + resx) * Mathf.Min(1f, t / 0.001f) *
                       Mathf.Clamp01((d - t) / 0.02f);
            });

            // Aire de arma grande o rápida: la punta las corta y se oye una cuchilla.
            // Filtro paso banda resonante.
            float s1 = 0f, s2 = 0f;
            // Two one-pole low-passes in series. s1 - s2 keeps the band between them, and f moves
            // the band up to 0.35 at mid-clip and back down.
            Swish = Make("aire", 0.24f, (t, d) =>
            {
                float u = Mathf.Clamp01(t / d);
                float env = Mathf.Sin(Mathf.PI * u);
                // Squaring the half-sine softens both the onset and the tail.
                env *= env;
                float f = Mathf.Lerp(0.05f, 0.35f, Mathf.Sin(Mathf.PI * u));
                s1 += (Noise() - s1) * f;
                s2 += (s1 - s2) * f * 0.6f;
                return (s1 - s2) * env * 1.6f;
            });
        }

        /// <summary>
        /// Un golpe cuerpo a cuerpo en su punto de impacto. tipo: 0 garra, 2 mordida, cualquier otro golpe metálico.
        /// size: tamaño del arma (las más cortas se oyen más rápidas y más pequeñas).
        /// charged: ataque cargado, suena más. tono: pitch del materia (opaca, defendida).
        /// </summary>
        public static void Melee(int tipo, Vector3 pos, float size, bool charged, float tono = 1f)
        {
            Init();
            AudioSource src = GetSource();
            src.transform.position = pos;
            src.clip = tipo == 2 ? Crunch : tipo == 0 ? ClawMetal : Clang;
            src.volume = (charged ? 0.95f : 0.7f) * Volume;
            // Larger weapons play lower. Size 1 gives 1.15, size 4 gives 0.575 clamped to 0.7, and
            // any size at or under 0.3 gives 2.1 clamped to 1.35. Max keeps Sqrt off zero and
            // negatives.
            float pit = Mathf.Clamp(1.15f / Mathf.Sqrt(Mathf.Max(0.3f, size)), 0.7f, 1.35f);
            src.pitch = pit * tono * (charged ? 0.88f : 1f) *
                        (1f + ((float)(rng.NextDouble()) * 2f - 1f) * 0.06f);
            src.Play();

            // Un ataque cargado mete también un canto de martillo tras el golpe.
            if (charged && tipo != 1) PlayAt(Clang, pos, 0.45f, 0.05f);
        }

        /// <summary>Aire de un arma grande o rápida (la punta corta el aire).</summary>
        public static void Whoosh(Vector3 pos, float size, bool charged)
        {
            Init();
            AudioSource src = GetSource();
            src.transform.position = pos;
            src.clip = Swish;
            src.volume = (charged ? 0.55f : 0.38f) * Volume;
            float pit = Mathf.Clamp(1.1f / Mathf.Sqrt(Mathf.Max(0.3f, size)), 0.7f, 1.3f);
            src.pitch = pit * (charged ? 0.8f : 1f) *
                        (1f + ((float)(rng.NextDouble()) * 2f - 1f) * 0.08f);
            src.Play();
        }

        public static void Step(Vector3 pos, float size)
        {
            Init();
            AudioSource src = GetSource();
            src.transform.position = pos;
            src.clip = rng.NextDouble() < 0.5 ? StepA : StepB;
            // Volume grows with size. Size 2 gives 0.22 + 0.24 = 0.46, clamped to 0.2–0.7.
            src.volume = Mathf.Clamp(0.22f + size * 0.12f, 0.2f, 0.7f) * Volume;
            float pit = Mathf.Clamp(1.2f / Mathf.Sqrt(Mathf.Max(0.3f, size)), 0.6f, 1.4f);
            src.pitch = pit * (1f + ((float)(rng.NextDouble()) * 2f - 1f) * 0.06f);
            src.Play();

            // An 18% chance per step.
            if (rng.NextDouble() < 0.18)   // a veces un microservo, nunca siempre
                PlayAt(Servo, pos, 0.5f, 0.15f);
        }

        // Sin espacializar (botones del título, avisos de la interfaz).
        static AudioSource ui;

        public static void Play2D(AudioClip clip, float volume = 1f)
        {
            Init();
            // Init runs even when the clip is null, so clips get built on first use either way.
            if (clip == null) return;
            // A single lazily created 2D source. PlayOneShot lets overlapping UI sounds share it.
            if (ui == null)
            {
                var go = new GameObject("Sfx_UI");
                UnityEngine.Object.DontDestroyOnLoad(go);
                ui = go.AddComponent<AudioSource>();
                ui.spatialBlend = 0f;
                ui.playOnAwake = false;
            }
            ui.PlayOneShot(clip, volume * Volume);
        }

        /// <summary>Reproduce un clip en un punto del mundo, variando el pitch ligeramente.</summary>
        public static void PlayAt(AudioClip clip, Vector3 pos, float volume = 1f, float pitchJitter = 0.08f)
        {
            Init();
            if (clip == null) return;
            AudioSource src = GetSource();
            src.transform.position = pos;
            src.clip = clip;
            src.volume = volume * Volume;
            // With pitchJitter 0.08, pitch falls between 0.92 and 1.08.
            src.pitch = 1f + ((float)(rng.NextDouble()) * 2f - 1f) * pitchJitter;
            src.Play();
        }

        static float lastShotTime = -1f;

        /// <summary>
        /// Disparo. El láser sale silbando en ráfaga; se limita a la mitad para que no
        /// monte una sola nota continua.
        /// </summary>
        public static void Shot(WeaponType t, Vector3 pos, bool player)
        {
            Init();
            // Laser shots are held to one per 50 ms. The timestamp is updated for every weapon
            // type, so a laser shot within 50 ms of any shot is also dropped.
            if (t == WeaponType.Laser && Time.time - lastShotTime < 0.05f) return;
            lastShotTime = Time.time;
            AudioClip c = t == WeaponType.Rail ? ShotRail
                        : t == WeaponType.Missile ? ShotMissile
                        : t == WeaponType.Laser ? ShotLaser : ShotPulse;
            PlayAt(c, pos, player ? 0.55f : 0.35f, 0.08f);
        }

        // ---------------- motor ----------------

        static readonly Queue<AudioSource> pool = new Queue<AudioSource>();
        static readonly List<AudioSource> active = new List<AudioSource>();

        /// <summary>
        /// The returned source counts as active only while it plays. The caller must call Play
        /// before the next GetSource, or the source is reclaimed as finished.
        /// </summary>
        static AudioSource GetSource()
        {
            // Lo que ya sonó vuelve al pool.
            for (int i = active.Count - 1; i >= 0; i--)
            {
                AudioSource s = active[i];
                // A source whose GameObject was destroyed compares equal to null and is dropped
                // from tracking.
                if (s == null) { active.RemoveAt(i); continue; }
                if (!s.isPlaying)
                {
                    active.RemoveAt(i);
                    pool.Enqueue(s);
                }
            }

            AudioSource src = null;
            while (pool.Count > 0 && src == null) src = pool.Dequeue();
            if (src == null)
            {
                var go = new GameObject("Sfx");
                UnityEngine.Object.DontDestroyOnLoad(go);
                src = go.AddComponent<AudioSource>();
                src.playOnAwake = false;
                // The source is mostly 3D with some 2D mix. Linear rolloff keeps full volume
                // within 10 units and reaches silence at 220.
                src.spatialBlend = 0.75f;
                src.rolloffMode = AudioRolloffMode.Linear;
                src.minDistance = 10f;
                src.maxDistance = 220f;
                // With Doppler off, moving robots do not bend the pitch.
                src.dopplerLevel = 0f;
            }
            active.Add(src);
            return src;
        }

        /// <summary>Solo genera los clips; se llama al arrancar el combate.</summary>
        public static void Warm()
        {
            Init();
        }

        static AudioClip Make(string name, float dur, Gen g)
        {
            // At 44100 Hz, 0.16 s gives 7056 samples.
            int n = Mathf.CeilToInt(dur * Rate);
            float[] data = new float[n];
            // Filter and phase state restart for each clip. The random generator does not restart,
            // so the order of Make calls decides each clip's noise.
            lowState = 0f;
            phaseAcc = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                data[i] = Mathf.Clamp(g(t, dur), -1f, 1f);
            }
            // A mono clip with samples held in memory, not streamed.
            var clip = AudioClip.Create("MB_" + name, n, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>Varias notas seguidas y superpuestas que se desvanecen (fanfarrias cortas).</summary>
        static AudioClip Notes(string name, float[] freqs, float noteLen, float vol)
        {
            int nn = Mathf.CeilToInt(noteLen * Rate);
            int tail = Mathf.CeilToInt(0.25f * Rate);
            int total = nn * freqs.Length + tail;
            float[] data = new float[total];
            for (int k = 0; k < freqs.Length; k++)
            {
                float f = freqs[k];
                // Each note rings 1.5 note lengths and overlaps the next one. The last note also
                // gets the 0.25 s tail.
                int len = nn + (k == freqs.Length - 1 ? tail : nn / 2);
                // The index check keeps writes inside data.
                for (int i = 0; i < len && k * nn + i < total; i++)
                {
                    float t = i / (float)Rate;
                    // A 5 ms attack, then exp(-7t). After 0.1 s the level is about 0.5.
                    float ampBase = Mathf.Min(1f, t / 0.005f) * Mathf.Exp(-t * 7f);
                    float tone = Mathf.Sin(2f * Mathf.PI * f * t) * 0.7f +
                                 Mathf.Sin(2f * Mathf.PI * f * 2f * t) * 0.2f;   // armónico suave
                    data[k * nn + i] += tone * ampBase * vol;
                }
            }
            for (int i = 0; i < total; i++) data[i] = Mathf.Clamp(data[i], -1f, 1f);

            var clip = AudioClip.Create("MB_" + name, total, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>Envolvente generica: ataque -> decaimiento exponencial -> fade-out final.</summary>
        static float Env(float t, float dur, float attack, float decay)
        {
            if (t < 0f) return 0f;
            // Max keeps an attack of 0 from dividing by zero.
            float ampIn = Mathf.Min(1f, t / Mathf.Max(0.0001f, attack));
            float fadeOut = Mathf.Clamp01((dur - t) / 0.02f);   // sin clic al final
            return ampIn * Mathf.Exp(-t * decay) * fadeOut;
        }

        static float phaseAcc;   // fase continua para barridos (sin pops)

        /// <summary>Frecuencia que cambia: acumula fase en vez de calcular seno(2*pi*f*t).</summary>
        static float Sweep(float t, float f0, float f1, float dur)
        {
            float u = Mathf.Clamp01(t / Mathf.Max(0.0001f, dur));
            // u² makes the sweep change slowly at first. At half the duration, the frequency has
            // moved only 25% of the way.
            float f = Mathf.Lerp(f0, f1, u * u);          // caída rápida del sweep
            // Phase is kept in cycles, and Sine and Square multiply or fold it. Every call adds
            // f/Rate to the one shared accumulator.
            phaseAcc += f / Rate;
            return phaseAcc;
        }

        static float Sine(float ph) => Mathf.Sin(2f * Mathf.PI * ph);
        /// <summary>
        /// The output is +1 for the first half of each cycle and -1 for the second half.
        /// </summary>
        static float Square(float ph) => (ph - Mathf.Floor(ph)) < 0.5f ? 1f : -1f;
        static float Noise() => (float)(rng.NextDouble() * 2.0 - 1.0);

        static float lowState;
        /// <summary>
        /// A one-pole low-pass on white noise, where a smaller k gives darker noise. The 2.2 gain
        /// restores level lost in filtering. Every caller shares lowState.
        /// </summary>
        static float LowNoise(float k) { lowState += (Noise() - lowState) * k; return lowState * 2.2f; }
    }
}
