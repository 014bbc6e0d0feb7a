using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// Builds the world and every game system once at startup, behind a loading screen that stays
    /// up until GameManager.Init has run.
    /// </summary>
    public class GameBootstrap : MonoBehaviour
    {
        [Tooltip("Semilla del mundo. Cambia el número para generar otro mapa.")]
        public int seed = 20261021;

        [Tooltip("Cuántas bestias salvajes como máximo alrededor del jugador.")]
        public int maxWildBeasts = 14;

        LoadingScreen loading;

        void Awake()
        {
            // Si al cargar ya existe juego, nos retiramos: dos mundos a la vez no tienen sentido.
            if (GameManager.Instance != null)
            {
                Destroy(gameObject);
                return;
            }
            // loading doubles as the sign that Awake did not retire; without it Start returns at
            // once and nothing is built.
            loading = gameObject.AddComponent<LoadingScreen>();
        }

        IEnumerator Start()
        {
            if (loading == null) yield break;           // Awake se retiró
            yield return null;                  // un fotograma para que la pantalla se pinte
            yield return null;                  //   — y un fotograma más para asentarse
            // Selector de idioma, si hace falta: se espera a que el jugador elija.
            if (LanguagePicker.ShouldShow())
            {
                // Start waits here one frame at a time until the player has chosen, and the world
                // is not built meanwhile.
                var lp = gameObject.AddComponent<LanguagePicker>();
                while (!lp.Done) yield return null;
                Destroy(lp);
                yield return null;          // un fotograma para que el selector cierre visualmente
            }
            // This runs after the picker has been destroyed, whether or not it was shown.
            L.EndEarly();                       // tras el selector (si lo hubo)
            yield return StartCoroutine(Build());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        IEnumerator Build()
        {
            yield return null;                  // un respiro para que la pantalla se repinte
            // El terreno y los caminos del mapa, a partir de la semilla.
            var gen = WorldGenerator.Generate(seed);
            // Los sonidos se preparan ya para no estrenarlos durante el juego.
            Sfx.Warm();
            // Los modelos de las bestias se cargan ya, antes de que haga falta verlos.
            MeshyBeasts.Preload();

            // Cámara principal — reutiliza la que haya en la escena si existe.
            var cam = Camera.main;
            if (cam == null)
            {
                var camGo = new GameObject("Main Camera");
                // The tag is what lets Camera.main find this camera, which DetailCuller and the
                // lookups above rely on.
                camGo.tag = "MainCamera";
                cam = camGo.AddComponent<Camera>();
                camGo.AddComponent<AudioListener>();
            }
            var follow = cam.GetComponent<ThirdPersonCamera>();
            if (follow == null) follow = cam.gameObject.AddComponent<ThirdPersonCamera>();
            // Las islas del Archipiélago están muy lejos entre sí; con el plano lejano
            // normal se verían cortadas a la vista, sobre todo el mar de su alrededor.
            cam.farClipPlane = 2000f;
            // El brillo, sobre la imagen de la cámara.
            Glows.Bloom(cam);

            // Sistema principal: todos los componentes del juego en un mismo objeto.
            var go = new GameObject("GameManager");
            var gm = go.AddComponent<GameManager>();
            var spawner = go.AddComponent<WildSpawner>();
            // The limit is set right after AddComponent and before gm.Init, so the spawner has it
            // before the world starts.
            spawner.maxWild = maxWildBeasts;
            gm.Spawner = spawner;

            // All systems share the GameManager object, so destroying that object removes them
            // together.
            go.AddComponent<GameHUD>();
            go.AddComponent<HangarUI>();
            go.AddComponent<TitleScreen>();
            go.AddComponent<MissionSystem>();
            go.AddComponent<DialogUI>();
            go.AddComponent<MiniMap>();
            go.AddComponent<WorldEvents>();
            go.AddComponent<ArenaSystem>();
            go.AddComponent<BiomeSystem>();
            go.AddComponent<OptionsUI>();
            go.AddComponent<EconomyTracker>();
            go.AddComponent<SkySystem>();
            go.AddComponent<Tutorials>();
            // Las funciones opcionales solo se añaden si están activadas.
            if (Content.On(Content.Feature.Rivales)) go.AddComponent<RivalSystem>();
            if (Content.On(Content.Feature.Gadgets)) go.AddComponent<GadgetSystem>();
            if (Content.On(Content.Feature.Campamentos)) go.AddComponent<CampSystem>();
            go.AddComponent<DungeonSystem>();
            go.AddComponent<RankSystem>();
            if (Content.On(Content.Feature.Legendarias)) go.AddComponent<LegendarySystem>();
            if (Content.On(Content.Feature.Acto3)) go.AddComponent<VillainSystem>();
            if (Content.On(Content.Feature.Carreras)) go.AddComponent<RaceSystem>();
            // CampDefense needs both flags. With Campamentos off, no defenses are added even if
            // Defensas is on.
            if (Content.On(Content.Feature.Defensas) && Content.On(Content.Feature.Campamentos))
                go.AddComponent<CampDefense>();
            if (Content.On(Content.Feature.Dron)) go.AddComponent<DroneSystem>();
            if (Content.On(Content.Feature.Plaza)) go.AddComponent<TrophyHall>();
            if (Content.On(Content.Feature.Voladoras)) go.AddComponent<SkyNests>();
            if (Content.On(Content.Feature.Anfibias)) go.AddComponent<LakeTreasures>();
            if (Content.On(Content.Feature.Archipielago)) go.AddComponent<SkyRealm>();
            if (Content.On(Content.Feature.Regiones))
            {
                go.AddComponent<RustCanyon>();
                go.AddComponent<CableJungle>();
                go.AddComponent<ToxicSwamp>();
                go.AddComponent<StormPeaks>();
                go.AddComponent<BrokenCore>();
            }
            if (Content.On(Content.Feature.Torre)) go.AddComponent<TowerSystem>();
            if (Content.On(Content.Feature.CaceriaNocturna)) go.AddComponent<NightHunt>();
            if (Content.On(Content.Feature.ClimaExtremo)) go.AddComponent<ExtremeWeather>();
            if (Content.On(Content.Feature.Leviatan)) go.AddComponent<LeviathanSystem>();
            if (Content.On(Content.Feature.Aldeanos)) go.AddComponent<VillagerSystem>();
            if (Content.On(Content.Feature.Rancho)) go.AddComponent<RanchSystem>();
            if (Content.On(Content.Feature.Duelos)) go.AddComponent<DuelSystem>();
            if (Content.On(Content.Feature.ZonasCaza)) go.AddComponent<HuntZones>();
            if (Content.On(Content.Feature.Diarias)) go.AddComponent<DailySystem>();
            if (Content.On(Content.Feature.JefesMundo)) go.AddComponent<WorldBossSystem>();
            if (Content.On(Content.Feature.ModoFoto)) go.AddComponent<PhotoMode>();
            // La presentación automática solo si se ha pedido.
            if (VideoTour.Requested) go.AddComponent<VideoTour>();

            // Init runs only after every component is attached, so all systems exist when it
            // starts the game.
            gm.Init(gen, follow);
            // The loading screen goes away only now, so it covers every step of the build above.
            if (loading != null) Destroy(loading);
        }
    }
}
