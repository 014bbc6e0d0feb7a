using UnityEngine;
using System.Collections;
using System.Threading.Tasks;
using System.Diagnostics;

namespace MecaBestias
{
    /// <summary>
    /// Música procedimental: todo se compone en código, sin un solo archivo de
    /// audio dentro del juego. Cada pista se construye la primera vez que hace
    /// falta, a partir de unas pocas líneas de armonía y unas tablas de onda.
    /// 
    /// Un tema por bioma —cada uno con su propio carácter y su propio tempo— y
    /// una pista de combate de tambores. Nunca hay silencio que rellenar: al
    /// cambiar de bioma o entrar en combate suena otro fondo. Los cambios no
    /// cortan de golpe: se cruzan las dos fuentes de audio. Se elige por bioma
    /// y no por minutos jugados porque así se canta lo que está delante del
    /// jugador.
    /// </summary>
    public class Music : MonoBehaviour
    {
        private const float Base  = 0.2f;
        private const int   Rate  = 22050;

        /// <summary>Volumen general de la música.</summary>
        public static float Volume = 0.6f;

        private static Music instance;
        /// <summary>Pista de combate: entra cuando hay daño o disparos recientes cerca de
        /// bichos salvajes vivos, o cuando hay un colosal salvaje cerca.</summary>
        public const int Combat = 4;
        private readonly AudioClip[] loops = new AudioClip[5];
        /// <summary>
        /// -1 means no track playing, wanted or being built.
        /// </summary>
        private int current = -1, wanted = -1, building = -1;
        private AudioSource a, b;
        /// <summary>
        /// fade = 1 means source a is fully audible and b silent.
        /// </summary>
        private float fade = 1f, fadeTime = 4f, nextCheck;
        /// <summary>
        /// Hasta cuándo seguirá activa la canción de combate.
        /// </summary>
        private float combatUntil;

        /// <summary>
        /// ¿Hay pleito de verdad? Solo cuentan el daño recibido o los disparos
        /// recientes con salvajes vivos cerca, o un colosal salvaje *vivo*.
        /// </summary>
        private static bool InCombat(GameManager gm)
        {
            if (gm.Deployed == null || gm.InTitle) return false;

            float now = Time.time;
            bool hurt = now - gm.Deployed.LastHurtTime < 6f
                     || now - BeastController.LastPlayerShot < 5f;

            Vector3 me = gm.PlayerPosition;
            if (gm.Spawner == null) return false;

            foreach (BeastController b in gm.Spawner.All())
            {
                if (b == null || b.team != Team.Wild || !b.IsAlive) continue;
                // Squared distances are compared with squared radii: 120² = 14400 and 80² = 6400.
                float d2 = (b.transform.position - me).sqrMagnitude;

                // Un titán o legendario vivo se siente aunque esté lejos: la
                // música tiene que decirte que se está cocinando algo gordo.
                if (b.IsBoss && (b.titan || b.legendary) && d2 < 120f * 120f) return true;
                if (hurt && d2 < 80f * 80f) return true;
            }
            return false;
        }

        // Pista del bioma en el que está el jugador.
        private int biomeTrack;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // Guards against a second boot creating another player.
            if (instance != null) return;
            // El headless pasa por aquí igual que el juego, pero oírlo tocar es
            // un empacho de audio que nadie quiere en la terminal de test.
            if (Application.isBatchMode) AudioListener.volume = 0f;
            var o = new GameObject("Musica");
            DontDestroyOnLoad(o);
            instance = o.AddComponent<Music>();
        }

        private void Awake()
        {
            a = MakeSource(); b = MakeSource();
        }

        private AudioSource MakeSource()
        {
            var s = gameObject.AddComponent<AudioSource>();
            // A spatialBlend of 0 keeps the music 2D, so the listener's position does not change
            // its volume.
            s.loop = true; s.playOnAwake = false; s.spatialBlend = 0f; s.volume = 0f;
            return s;
        }

        // ------------------------------------------------------------------
        //  Capataz
        // ------------------------------------------------------------------

        private void Update()
        {
            // Uses unscaled time so the check keeps running while the game is paused.
            if (Time.unscaledTime >= nextCheck)
            {
                nextCheck = Time.unscaledTime + 1f;
                var gm = GameManager.Instance;
                if (gm != null)
                {
                    float prox;
                    Biome b = WorldGenerator.BiomeAt(gm.PlayerPosition, out prox);
                    // Between 0.3 and 0.45 the track stays as it was, so standing near a border
                    // does not flip the music back and forth. The first check, while wanted is
                    // still -1, always takes the biome.
                    if (prox > 0.45f || wanted < 0) biomeTrack = (int)b;
                    else if (prox < 0.3f)            biomeTrack = 0; // templado del centro

                    // En plena pelea el bioma pasa a un segundo plano. Y el
                    // combate se mantiene unos segundos tras el último tajo,
                    // que si no cada roce suena distinto.
                    if (InCombat(gm)) combatUntil = Time.time + 8f;
                }

                // wanted indexes loops. Combat is its last slot, so biome track values must stay
                // below it.
                int w = Time.time < combatUntil ? Combat : biomeTrack;
                fadeTime = (w == Combat) ? 1.5f : 4f;
                wanted = w;

                // Only one build runs at a time. If the wanted track changes during a build, the
                // next check starts the new one after this build ends.
                if (wanted != current && loops[wanted] != null)
                    SwitchTo(wanted);
                else if (wanted != current && building < 0)
                    StartCoroutine(BuildAsync(wanted));
            }

            // El cruce va en tiempo real, así no se detiene aunque el juego
            // esté en pausa.
            fade = Mathf.MoveTowards(fade, 1f, Time.unscaledDeltaTime / fadeTime);

            // With the defaults, the music peaks at 0.2 × 0.6 = 0.12.
            float vol = Base * Volume;
            a.volume = vol * fade;
            b.volume = vol * (1f - fade);
            // Once the cross is done the old source is stopped and its clip released. The next
            // SwitchTo reads isPlaying to decide whether to crossfade.
            if (fade >= 1f && b.isPlaying) { b.Stop(); b.clip = null; }
        }

        // ------------------------------------------------------------------
        //  Composición diferida
        // ------------------------------------------------------------------

        private IEnumerator BuildAsync(int biome)
        {
            building = biome;
            var job = new Composer(biome);

            // En modo batch se compone en el hilo principal, en porciones de
            // unos 3,5 ms entre frames para no congelar nada. En el juego se
            // compone en una tarea aparte y se espera a que termine.
            if (Application.isBatchMode)
            {
                Stopwatch budget = new Stopwatch();
                bool more = true;
                while (more)
                {
                    budget.Restart();
                    // The budget is only checked between calls. One Work call that runs a whole
                    // mixing stage over the buffer can take longer than 3.5 ms.
                    while (more && budget.Elapsed.TotalMilliseconds < 3.5)
                        more = job.Work();
                    if (more) yield return null;
                }
            }
            else
            {
                // The whole composition runs on the thread pool. ToClip calls AudioClip.Create, so
                // it runs later on the main thread, back in the coroutine.
                Task work = Task.Run(() => { while (job.Step()) { } });
                while (!work.IsCompleted) yield return null;
                // On failure the slot in loops stays null and building is cleared, so the next
                // check starts the same build again.
                if (work.IsFaulted)
                {
                    UnityEngine.Debug.LogWarning("[Música] no se pudo componer el tema " + biome + ": " + work.Exception);
                    building = -1;
                    yield break;
                }
            }

            loops[biome] = job.ToClip();
            building = -1;
            // Si mientras se componía cambió de opinión, se queda la nueva; el
            // capataz la verá ya hecha y no se pone a deshacer este trabajo.
            if (wanted == biome) SwitchTo(biome);
        }

        private void SwitchTo(int biome)
        {
            current = biome;
            if (Application.isBatchMode)
                UnityEngine.Debug.Log("[Música] ahora suena: " + (biome == Combat ? "combate" : "bioma " + biome));
            // Se intercambian las fuentes: la nueva entra y la anterior se
            // apaga con el cruce; si no sonaba nada, la nueva entra entera.
            var t = a; a = b; b = t;
            a.clip = loops[biome]; a.time = 0f; a.Play();
            // When the old source is still playing, fade starts at 0: the new source a is silent,
            // the old source b is at full volume, and the two cross toward fade = 1.
            fade = b.isPlaying ? 0f : 1f;
        }

        // ------------------------------------------------------------ composición

        // El compositor vive en su propia clase para poder trabajar fuera del
        // hilo principal o a trozos entre frames.
        private class Composer
        {
            private const int Bars = 24;

            private readonly Style st;
            private readonly int biome;
            private readonly float beat;
            private readonly float[] buf;
            private readonly System.Random rnd;
            private int bar, melPrev;
            private int next;
            private float[][] motif = new float[2][];

            // Las voces de cada compás se guardan como trabajos y se ejecutan
            // después, en orden.
            private readonly System.Collections.Generic.List<System.Action> todo = new System.Collections.Generic.List<System.Action>();

            public Composer(int biome)
            {
                this.biome = biome;
                st = StyleFor(biome);
                beat = 60f / st.bpm;
                // 24 compases: tres partes de ocho.
                buf = new float[Mathf.CeilToInt(Bars * 4f * beat * Rate)];
                // The seed is fixed per style, so a theme always comes out the same. Voice never
                // draws from rnd and Timpani and Drum draw inside Compose, so Step and Work use
                // the sequence in the same order and give the same clip.
                rnd = new System.Random(st.seed);
                melPrev = 4;
            }

            private float F(int degree, int octave)
            {
                int n = st.scale.Length;
                // The floor division and the positive modulo let degrees fall outside one octave.
                // With a 7-note scale, degree -1 becomes degree 6 an octave lower, and degree 9
                // becomes degree 2 an octave higher.
                int o = octave + Mathf.FloorToInt((float)degree / n);
                int d = ((degree % n) + n) % n;
                // Equal temperament, with the scale entry given in semitones above the root. At a
                // root of 146.83, F(0, 1) is 293.66 Hz and F(0, -1) is 73.4 Hz.
                return st.root * Mathf.Pow(2f, (st.scale[d] + 12 * o) / 12f);
            }

            /// <summary>
            /// Una unidad de trabajo en el mismo hilo que la llama: un compás
            /// entero con todas sus voces, o el cierre de la mezcla una vez
            /// terminados. Devuelve false cuando no queda nada.
            /// </summary>
            public bool Step()
            {
                if (bar >= Bars) { Finish(); return false; }
                Compose();
                while (next < todo.Count) todo[next++].Invoke();
                // Resets the queue so the next bar's voices start at index 0.
                todo.Clear(); next = 0;
                return true;
            }

            // -------------------------------------------------------- compás a compás

            /// <summary>
            /// Igual que Step, pero en porciones más pequeñas: cada voz es un
            /// trabajo por separado y cada paso del cierre también, para poder
            /// repartir la composición entre frames.
            /// </summary>
            public bool Work()
            {
                if (next < todo.Count)
                {
                    todo[next++].Invoke();
                    // Once the queue is drained it is cleared, so the next call composes another
                    // bar.
                    if (next >= todo.Count) { todo.Clear(); next = 0; }
                    return true;
                }
                if (bar < Bars) { Compose(); return true; }
                return FinishStep();
            }

            private void Compose()
            {
                int part = bar / 8;
                int inPart = bar % 8;
                int root;

                switch (part)
                {
                    case 0: root = st.progA[inPart]; break;
                    case 1: root = st.progB[inPart]; break;
                    default: root = st.progC[inPart]; break;
                }

                float t0 = bar * 4f * beat;
                float whole = 4f * beat;
                // Triada en posición fundamental.
                int[] tri = new int[] { root, root + 2, root + 4 };
                int bassOct = part == 2 ? 2 : 1;

                // --- Cuerdas tenidas: cada nota del acorde con tres voces ligeramente desafinadas.
                {
                    float vol = part == 2 ? 0.035f : part == 1 ? 0.05f : 0.045f;
                    foreach (int d in tri)
                        Note(t0, whole * 1.02f, F(d, bassOct), vol, 0.45f, 0f, 0.5f, tStrings, 3, 0.004f);

                    // Bajo. Con ostinato, corcheas cortas salvo en la tercera
                    // parte; si no, una nota tenida por compás, que en la
                    // tercera parte entra a partir del tercer compás.
                    if (st.ostinato && part != 2)
                        for (int k = 0; k < 8; k++)
                            Note(t0 + k * beat * 0.5f, beat * 0.4f, F(root, -1), 0.07f, 0.01f, 3f, 0.08f, tStrings, 2, 0f);
                    else if (part != 2 || inPart >= 2)
                        Note(t0, whole, F(root, -1), 0.08f, 0.25f, 0f, 0.6f, tStrings, 2, 0.003f);
                }

                // --- Arpa: corcheas que dibujan la triada y la escala alrededor.
                if (part != 2 || inPart >= 4)
                {
                    int[] pat = { 0, 1, 2, 3, 2, 1, 0, 2 };
                    for (int k = 0; k < 8; k++)
                    {
                        // NextDouble is below 1, so an arp value of 1 never skips a note outside
                        // the second part.
                        if (rnd.NextDouble() > (st.arp * (part == 1 ? 0.6f : 1f))) continue;
                        // Pattern value 3 plays the root an octave higher, which is seven degrees
                        // up in a 7-note scale.
                        int d = pat[k] == 3 ? root + 7 : tri[pat[k]];
                        Note(t0 + k * beat * 0.5f, beat * 0.5f, F(d, 2), 0.04f, 0.003f, 3.2f, 0.4f, tHarp, 1, 0f);
                    }
                }

                // --- Melodía: toda la segunda parte y la mitad final de la
                // tercera; el último compás cierra con una nota larga.
                if (part == 1 || (part == 2 && inPart >= 4))
                    Melody(t0, inPart, tri, (part == 1 ? 1 : 0) + (st.melTable == tBell ? 1 : 0), part == 1 ? 0.10f : 0.06f, part == 2 && inPart == 7);

                // --- Percusión.
                if (st.perc > 0f && (part == 1 || part == 0 && inPart % 4 == 0 || part == 2 && inPart >= 6))
                {
                    // perc 0 means no percussion, values from 2 up mean timpani, and anything
                    // between means drums.
                    if (st.perc >= 2f)
                    {
                        // The tonic two octaves down, for example 130.81 / 4 ≈ 32.7 Hz.
                        Timpani(t0, 0.16f, F(0, -2));
                        // En la segunda parte, un segundo golpe en los
                        // compases impares.
                        if (part == 1 && inPart % 2 == 1)
                            Timpani(t0 + 3f * beat, 0.10f, F(4, -2));
                        // Y en el último compás de cada parte, un redoble de
                        // seis golpes bien juntos.
                        if (inPart == 7)
                            for (int k = 0; k < 6; k++)
                                Timpani(t0 + 2.5f * beat + k * beat / 4f, 0.05f + k * 0.012f, F(0, -2));
                    }
                    else
                        for (int k = 0; k < 4; k++)
                        {
                            // The downbeat is louder and lower than the other beats.
                            Drum(t0 + k * beat, k == 0 ? 0.11f : 0.06f, k == 0 ? 95f : 160f);
                            if (rnd.NextDouble() < 0.4) Drum(t0 + (k + 0.5f) * beat, 0.04f, 190f);
                        }
                }

                bar++;
            }

            // La melodía deja respirar: un motivo rítmico por compás, que se
            // repite en la segunda mitad de cada frase de cuatro, y las notas
            // avanzan por grados cortos desde la anterior.
            private void Melody(float t0, int inPart, int[] chord, int octave, float vol, bool lastBar)
            {
                float[][] motifs =
                {
                    new float[]{2,2}, new float[]{1.5f,0.5f,2}, new float[]{1,1,2},
                    new float[]{3,1}, new float[]{1,1,1,1},     new float[]{2,1,1},
                };
                float[] rhy;
                // Bars 0 and 1 of each group of four pick a new rhythm and store it in slots 0 and
                // 1. Bars 2 and 3 repeat those rhythms.
                if (lastBar) rhy = new float[] { 4 };
                else if (inPart % 4 >= 2 && motif[inPart % 2] != null)
                    rhy = motif[inPart % 2];
                else { rhy = motifs[rnd.Next(motifs.Length)]; motif[inPart % 2] = rhy; }

                float t = t0;
                for (int n = 0; n < rhy.Length; n++)
                {
                    int note;
                    // The first note of each bar, and every note of the last bar, snaps to the
                    // chord tone nearest the previous note. Octave shifts of 7 degrees assume a
                    // 7-note scale.
                    if (n == 0 || lastBar)
                    {
                        note = chord[0];
                        int best = 99;
                        foreach (int c in chord)
                            for (int o = -7; o <= 7; o += 7)
                            {
                                int cand = c + o, dist = Mathf.Abs(cand - melPrev);
                                if (dist < best && cand >= 0 && cand <= 11) { best = dist; note = cand; }
                            }
                    }
                    else
                    {
                        // Next(-2, 3) gives -2 to 2. A zero becomes ±1, so a note moves unless the
                        // clamp at 0 or 11 holds it.
                        int step = rnd.Next(-2, 3);
                        if (step == 0) step = rnd.NextDouble() < 0.5 ? 1 : -1;
                        note = Mathf.Clamp(melPrev + step, 0, 11);
                    }
                    melPrev = note;

                    float d = rhy[n] * beat;
                    // La campana va sola y sin vibrato; el resto, dos voces con
                    // el vibrato del estilo.
                    if (st.melTable == tBell)
                        Note(t, d, F(note, octave), vol * 0.8f, 0.004f, 1.6f, 0.9f, tBell, 1, 0f);
                    else
                        Note(t, d * 0.97f, F(note, octave), vol, st.melTable == tFlute ? 0.06f : 0.10f, 0.15f, 0.25f, st.melTable, 2, st.melVib);
                    t += d;
                }
            }

            // ----------------------------------------------------- trabajo aplazado

            /// <summary>
            /// Anota la nota sin sintetizarla: cada voz queda como un trabajo
            /// suelto que escribe en el buffer compartido.
            /// </summary>
            private void Note(float start, float dur, float f, float vol, float attack, float decay, float release, float[] table, int voices, float vib)
            {
                int n = buf.Length;
                int i0 = Mathf.RoundToInt(start * Rate);
                // The length includes four release times past dur. By then the release factor is
                // e^-4, about 0.018.
                int len = Mathf.RoundToInt((dur + release * 4f) * Rate);
                for (int k = 0; k < voices; k++)
                {
                    int vv = k;
                    // The loop variable k is a single variable shared by every lambda, so each
                    // lambda gets its own copy vv; without it every voice would see the final
                    // value of k.
                    todo.Add(() => Voice(n, i0, len, vv, dur, f, vol, attack, decay, release, table, voices, vib));
                }
            }

            /// <summary>Una voz de la nota: desafinada apenas entre voces, con su
            /// fase de partida y el vibrato desfasado, como dos instrumentos
            /// que tocan la misma línea.</summary>
            private void Voice(int n, int i0, int len, int v, float dur, float f, float vol,
                float attack, float decay, float release, float[] table, int voices, float vib)
            {
                // Detuning is centred on the middle voice. With three voices, v = 0, 1, 2 gives
                // factors 0.9955, 1 and 1.0045.
                float det = 1f + ((v - (voices - 1) * 0.5f) * 0.0045f);
                float ph = (float)((v * 0.37) % 1.0), pv = v * 1.3f;
                float step = f * det / Rate;

                for (int i = 0; i < len; i++)
                {
                    float t = (float)i / Rate;
                    float env = (t < attack ? Mathf.SmoothStep(0f, 1f, t / attack) : 1f)
                              * (decay > 0f ? Mathf.Exp(-decay * t) : 1f);
                    if (t > dur) env *= Mathf.Exp(-(t - dur) / Mathf.Max(0.01f, release));
                    // Stops early once the note has died out, but only after the attack, where the
                    // envelope starts near zero. With no decay and t within dur, the envelope
                    // stays at 1 and the loop never breaks early.
                    if (t > attack && env < 0.0004f) break;

                    ph += step * (1f + vib * Mathf.Sin(pv + t * 2f * Mathf.PI * 5.2f));
                    ph -= Mathf.Floor(ph);
                    // The mask only keeps the index inside the table because TL is a power of two.
                    float sample = table[(int)(ph * TL) & (TL - 1)] * env * vol / voices;
                    // Indices wrap modulo the buffer length, so a tail that rings past the end
                    // lands at the start and the loop joins without a gap.
                    buf[(i0 + i) % n] += sample;
                }
            }

            private void Timpani(float start, float vol, float f)
            {
                int n = buf.Length, i0 = Mathf.RoundToInt(start * Rate);
                int len = Mathf.RoundToInt(1.2f * Rate);
                float ph = 0f;
                for (int i = 0; i < len; i++)
                {
                    float t = (float)i / Rate;
                    // The pitch starts 15% sharp and glides down at a rate of 30 per second. Drum
                    // does the same with 30% at 25.
                    float fr = f * (1f + 0.15f * Mathf.Exp(-t * 30f));
                    ph += 2f * Mathf.PI * fr / Rate;
                    float samp = (Mathf.Sin(ph) + 0.25f * Mathf.Sin(ph * 1.5f)
                               + (float)(rnd.NextDouble() * 2 - 1) * Mathf.Exp(-t * 40f) * 0.3f)
                               * Mathf.Exp(-t * 3.5f) * vol;
                    buf[(i0 + i) % n] += samp;
                }
            }

            private void Drum(float start, float vol, float f)
            {
                int n = buf.Length, i0 = Mathf.RoundToInt(start * Rate);
                int len = (int)(0.3f * Rate);
                float ph = 0f;
                for (int i = 0; i < len; i++)
                {
                    float t = (float)i / Rate;
                    float fr = f * (1f + 0.3f * Mathf.Exp(-t * 25f));
                    ph += 2f * Mathf.PI * fr / Rate;
                    float samp = (Mathf.Sin(ph) + (float)(rnd.NextDouble() * 2 - 1) * Mathf.Exp(-t * 60f) * 0.4f) * Mathf.Exp(-t * 12f) * vol;
                    buf[(i0 + i) % n] += samp;
                }
            }

            // ------------------------------------------------------------ mezcla

            // Al cierre, una vez que todas las voces han sonado: cuatro ecos
            // que dan la vuelta al buffer, para que el final también sea un
            // principio y el lazo no chasquee al repetir; luego un pasa-bajos
            // suave y la normalización.
            private float[] dry;
            private int stage;
            /// <summary>La misma mezcla que Finish, pero un paso por llamada.</summary>
            private bool FinishStep()
            {
                int n = buf.Length;
                // Delays are in samples at Rate: 1830 is about 83 ms and 6460 about 293 ms.
                int[] eco = { 1830, 3020, 4652, 6460 };
                float[] niv = { 0.22f, 0.17f, 0.12f, 0.08f };
                int s = stage++;
                if (s == 0)
                {
                    // Echoes are taken from this dry copy, so each echo repeats the unechoed
                    // signal rather than compounding earlier echoes.
                    dry = (float[])buf.Clone();
                    return true;
                }
                if (s <= 4)
                {
                    int ci = s - 1;
                    for (int i = 0; i < n; i++) buf[(i + eco[ci]) % n] += dry[i] * niv[ci];
                    return true;
                }
                if (s == 5)
                {
                    dry = null;
                    // Pasa-bajos suave en dos pasadas: la primera solo asienta
                    // el filtro y la segunda escribe el resultado.
                    float lp = 0f, k = 0.55f;
                    for (int pass = 0; pass < 2; pass++)
                        for (int i = 0; i < n; i++)
                        {
                            lp += (buf[i] - lp) * k;
                            if (pass == 1) buf[i] = lp;
                        }
                    return true;
                }
                if (s == 6)
                {
                    // The floor on the peak avoids dividing by zero on a silent buffer. Scaling
                    // sets the loudest sample to 0.8.
                    float peak = 0.0001f;
                    for (int i = 0; i < n; i++) peak = Mathf.Max(peak, Mathf.Abs(buf[i]));
                    float g = 0.8f / peak;
                    for (int i = 0; i < n; i++) buf[i] *= g;
                }
                return false;
            }
            private void Finish() { while (FinishStep()) { } }

            public AudioClip ToClip()
            {
                // Mono and not streamed. The length is in samples at Rate.
                var clip = AudioClip.Create("MB_musica_" + biome, buf.Length, 1, Rate, false);
                clip.SetData(buf, 0);
                return clip;
            }
        }

        /// <summary>Compone un tema entero en el hilo que llama y devuelve el clip.</summary>
        public static AudioClip Build(int biome)
        {
            var c = new Composer(biome);
            while (c.Step()) { }
            return c.ToClip();
        }

        // ------------------------------------------------------------ timbres

        /// <summary>
        /// Timbres por tabla de onda: suma de armónicos senoidales, normalizada
        /// a pico uno.
        /// </summary>
        private const int TL = 2048;
        private static float[] tStrings, tHorn, tHarp, tFlute, tBell;

        private static float[] Table(params float[] harm)
        {
            float[] t = new float[TL];
            // The floor on the peak avoids dividing by zero when every harmonic is zero.
            float peak = 0.0001f;
            for (int i = 0; i < TL; i++)
            {
                float s = 0f, ph = 2f * Mathf.PI * i / TL;
                for (int h = 0; h < harm.Length; h++) s += harm[h] * Mathf.Sin(ph * (h + 1));
                t[i] = s; peak = Mathf.Max(peak, Mathf.Abs(s));
            }
            for (int i = 0; i < TL; i++) t[i] /= peak;
            return t;
        }

        private static void Tables()
        {
            if (tStrings != null) return;
            // Cuerda de arco: diez armónicos que decaen más o menos como 1/n.
            tStrings = Table(1f, 0.5f, 0.33f, 0.25f, 0.20f, 0.14f, 0.10f, 0.07f, 0.05f, 0.03f);
            tHorn    = Table(1.0f, 0.7f, 0.45f, 0.25f, 0.12f, 0.06f);
            tHarp    = Table(1.0f, 0.35f, 0.12f, 0.05f);
            tFlute   = Table(1.0f, 0.12f, 0.05f);
            // Only odd harmonics.
            tBell    = Table(1.0f, 0.0f, 0.25f, 0.0f, 0.12f, 0.0f, 0.05f);
        }

        /// <summary>
        /// Estilo de cada tema: tempo, tónica, escala, progresiones de las tres
        /// partes, timbre de la melodía, percusión y semilla.
        /// </summary>
        private static Style StyleFor(int biome)
        {
            Tables();
            switch (biome)
            {
                // Bosque: re menor armónico, lento, con flauta y tambor.
                case (int)Biome.Volcan:
                    return new Style
                    {
                        bpm = 76f, root = 146.83f, scale = new int[]{0,2,3,5,7,8,11},
                        progA = new int[]{0,0,5,4,0,3,4,4}, progB = new int[]{0,5,3,4,0,5,1,4}, progC = new int[]{5,3,0,4,5,3,4,0},
                        melTable = tFlute, melVib = 0.006f, arp = 0.8f, perc = 1f, seed = 21
                    };
                // Estepa: do menor natural, trompa, ostinato y timbales.
                case (int)Biome.Desierto:
                    return new Style
                    {
                        bpm = 86f, root = 130.81f, scale = new int[]{0,2,3,5,7,8,10},
                        progA = new int[]{0,0,5,6,0,0,3,4}, progB = new int[]{0,5,2,6,0,5,3,4}, progC = new int[]{5,3,0,6,5,3,4,4},
                        melTable = tHorn, melVib = 0.004f, arp = 0.35f, perc = 2f, ostinato = true, seed = 33
                    };
                // Combate: re menor natural, rápido, ostinato y timbales.
                case Combat:
                    return new Style
                    {
                        bpm = 124f, root = 146.83f, scale = new int[]{0,2,3,5,7,8,10},
                        progA = new int[]{0,5,6,0,0,5,3,4}, progB = new int[]{0,5,2,6,0,3,4,4}, progC = new int[]{5,6,0,0,5,3,4,4},
                        melTable = tHorn, melVib = 0.004f, arp = 0.55f, perc = 2f, ostinato = true, seed = 59
                    };
                // Tierras heladas: mi menor natural, lento, campanas y sin percusión.
                case (int)Biome.Tundra:
                    return new Style
                    {
                        bpm = 64f, root = 164.81f, scale = new int[]{0,2,3,5,7,8,10},
                        progA = new int[]{0,5,3,4,0,5,3,6}, progB = new int[]{0,3,5,6,0,3,4,4}, progC = new int[]{5,3,0,6,5,4,0,0},
                        melTable = tBell, melVib = 0f, arp = 0.5f, perc = 0f, seed = 47
                    };
                // Prado: re mayor, trompa y timbales.
                default: // Prado
                    return new Style
                    {
                        bpm = 80f, root = 146.83f, scale = new int[]{0,2,4,5,7,9,11},
                        progA = new int[]{0,4,5,3,0,4,3,4}, progB = new int[]{0,3,4,5,0,3,1,4}, progC = new int[]{5,3,0,4,5,3,4,0},
                        melTable = tHorn, melVib = 0.005f, arp = 1f, perc = 2f, seed = 11
                    };
            }
        }

        private struct Style
        {
            public float   bpm, root;
            public int[]   scale, progA, progB, progC;
            public float[] melTable;
            public float   melVib, arp, perc;
            public bool    ostinato;
            public int     seed;
        }
    }
}
