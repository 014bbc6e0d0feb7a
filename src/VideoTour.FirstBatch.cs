/*
 * Scripts an unattended tour of the game once it reaches the title screen. The Run coroutine waits
 * for the GameManager, then works through a fixed list of sections. Each section first teleports,
 * spawns or opens a screen inside a labelled Safe call while rec is false. It then sets rec to
 * true and calls Shot with a title, a subtitle, a duration and an optional action that Shot is
 * handed for the clip. After a clip, the tour kills or destroys the bosses it spawned and restores
 * borrowed state such as the story step, so the next section starts from a known world. At the end
 * it writes two text files to outDir and quits the application.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// Recorre solo el juego y pinta el título de cada sección mientras se graban los cuadros.
    /// </summary>
    public partial class VideoTour : MonoBehaviour
    {
        /// <summary>
        /// Starts as an empty string and is never read or written anywhere in Run.
        /// </summary>
        string only = "";
        /// <summary>
        /// A HashSet, so the same toast text is held only once however often it is added.
        /// </summary>
        readonly HashSet<string> seenToasts = new HashSet<string>();
        string title = "", sub = "";
        /// <summary>
        /// Held in a HashSet, so each GKey appears at most once at a time.
        /// </summary>
        readonly HashSet<GKey> press = new HashSet<GKey>();
        /// <summary>
        /// Written line by line to secciones.txt in outDir when the tour finishes.
        /// </summary>
        readonly List<string> sections = new List<string>();
        /// <summary>
        /// Entries are fragments, not whole messages, and some of them carry significant
        /// characters: "Sala " ends with a space and most open with "¡".
        /// </summary>
        static readonly string[] KeepToasts =
        {
            // combate: solo lo espectacular, no el daño normal
            "¡Choque", "¡Contraataque", "despertó", "JEFE", "Sala ", "aprobada",
            "¡Rompehielo", "¡Ruptura", "¡Esquiva", "¡AULLIDO", "¡CHOQUE DE", "¡YUNQUE", "¡VOLCÁN", "¡TORNADO", "¡EDAD", "¡LEGIÓN", "¡MAREMOTO"
        };

        /// <summary>
        /// Drives the whole tour as a coroutine. Every yield is a Wait or a Shot, so sections run
        /// strictly one after another. Each section can read the state left by the one before it,
        /// such as the deployed beast, the current position or the party.
        /// </summary>
        IEnumerator Run()
        {
            while (GameManager.Instance == null || !GameManager.Instance.InTitle || GameManager.Instance.World == null) yield return null;
            // Cached only after the loop has seen a live instance that is on the title screen and
            // has a World, so every later gm access assumes that state.
            gm = GameManager.Instance;

            // 1) Título
            yield return Wait(4);
            rec = true;
            // Passes a null action, so the opening title clip has no scripted camera or input.
            yield return Shot("MecaBestias", "Doma, pilota y mejora bestias mecánicas en un mundo abierto", 6f, null);
            rec = false;
            // Starting the game replaces the title screen. The profile is read only after a
            // further two-second wait.
            gm.StartGame(false); yield return Wait(2);
            gm.ShowHelp = false;
            var p = gm.Profile;

            // Perfil pudiente para mostrar todo
            Safe("perfil", () =>
            {
                // Max raises credits to at least 250000 without lowering a profile that already
                // holds more. Scrap, fragments and cores are added on top of what the profile has.
                p.credits = Mathf.Max(p.credits, 250000); p.scrap += 3000; p.fragments += 150;
                p.ancientCores += 8;
                gm.ClearCompanion();
            });
            Safe("bajar", () =>
            {
                // Deploys the active beast only when nothing is out yet. If the profile has no
                // active beast, nothing is deployed.
                if (gm.Deployed == null) { var d = p.ActiveBeast; if (d != null) gm.Deploy(d, true); }
                // Calls the non-public Unboard method by reflection, so the town clip starts with
                // the player on foot. GetMethod returns null if the name is not found, and Invoke
                // would then throw inside this Safe call.
                if (gm.Piloting) typeof(GameManager).GetMethod("Unboard", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(gm, null);
            });
            yield return Wait(0.5f);

            // 2) Mundo y pilotaje
            rec = true;
            yield return Shot("El pueblo", "Tu base: hangar, comandante, aldeanos y rancho", 6f, () =>
            {
                // Each call adds 14/30 ≈ 0.47 degrees of yaw and moves pitch 5% of the way toward
                // 10. It also pushes forward input at 0.8, so the view walks and pans slowly.
                gm.Cam.yaw += 14f / 30; gm.Cam.pitch = Mathf.Lerp(gm.Cam.pitch, 10, 0.05f);
                BotInput.Move = new Vector2(0, 0.8f);
            });
            Safe("subir", EnsurePiloting);
            yield return Shot("Pilota tu bestia", "Te subes y la manejas en tercera persona", 5f, () => Orbit(25, 14));
            // The meadow point anchors many later sections: combat, night, flight, titan and photo
            // mode all offset from it.
            var meadow = BiomePoint(Biome.Pradera);
            Safe("pradera", () => MoveTo(meadow, 40));
            // The first Cruise argument grows with time. At Time.time = 10 it is 40 + 40 = 80, so
            // the path keeps shifting during the six seconds.
            yield return Shot("Mundo abierto", "Cuatro biomas enormes para explorar", 6f, () => Cruise(40 + Time.time * 4, true, 12));

            // recorrer biomas
            foreach (var bio in new[] { Biome.Desierto, Biome.Volcan, Biome.Tundra })
            {
                rec = false;
                var bp = BiomePoint(bio);
                // Recording is off during the teleport and the 1.2-second settle, so only the
                // arrival is shot.
                Safe("bioma", () => MoveTo(bp, 120)); yield return Wait(1.2f);
                rec = true;
                // The names are indexed by (int)bio, so their order must match the integer values
                // of the Biome enum.
                var bn = new[] { "Pradera", "Desierto de Ámbar", "Volcán", "Tundra" };
                // The subtitle is picked by biome: Desierto gets the first text, Volcan the
                // second, and any other biome, which here means Tundra, gets the third.
                yield return Shot(bn[(int)bio], bio == Biome.Desierto ? "Cada bioma tiene sus propias especies" : bio == Biome.Volcan ? "Materiales y bestias que solo salen aquí" : "Y climas que cambian la pelea", 4f, () => Cruise(120, true, 10));
            }
            rec = false;

            // 3) Combate
            Safe("combate", () => MoveTo(meadow + new Vector3(30, 0, 30), 0));
            yield return Wait(0.5f);
            BeastController foe = null;
            // Level is the deployed beast's level minus 4, with a floor of 3. Level 10 gives 6 and
            // level 5 gives 3. If the spawn fails, foe stays null and the Shot falls back to
            // Nearest(80).
            Safe("enemigo", () => foe = SpawnWild("colmillo", Mathf.Max(3, gm.Deployed.data.level - 4), Ahead(32)));
            rec = true;
            yield return Shot("Combate", "Apunta a la cabeza, rompe sus armas y sus patas", 7f, () => Fight(foe ?? Nearest(80), 22));
            // Deals 1e7 damage credited to the deployed beast. This finishes the foe before the
            // rewards clip and keeps it out of later sections.
            if (foe != null && foe.IsAlive) foe.TakeDamage(1e7f, foe.transform.position, gm.Deployed);
            yield return Shot("Combate", "Cada derribo da créditos, chatarra y experiencia", 2f, () => Orbit(15, 14));

            // 4) Doma
            BeastController wild = null;
            rec = false;
            // Sets the wild beast to 12% of max HP and stuns it for 30. With a max HP of 500 that
            // gives 60 HP, which puts it in a weakened state.
            Safe("doma", () => { wild = SpawnWild("escarcha", Mathf.Max(3, gm.Deployed.data.level - 6), Ahead(9)); wild.hp = wild.stats.maxHp * 0.12f; wild.stunT = 30; });
            yield return Wait(0.3f);
            rec = true;
            yield return Shot("Doma bestias", "Debilítala y mantén [T] para hacerla tuya", 5.5f, () =>
            {
                // Each call keeps stunT at 1 or more and aims 1 unit above the beast, so the
                // target stays still and centred while Tame is held.
                if (wild != null) { AimAt(wild.transform.position + Vector3.up, 0.15f, 8); wild.stunT = Mathf.Max(wild.stunT, 1); }
                BotInput.Held.Add(GKey.Tame);
            });
            yield return Shot("Doma bestias", "14 especies para coleccionar", 2.5f, () => Orbit(20, 14));

            // 5) Compañeras
            Safe("party", () => gm.AutoParty(4, 1));
            yield return Wait(0.5f);
            yield return Shot("Tu manada", "Hasta 4 compañeras pelean a tu lado", 6f, () => Cruise(70, false, 18));

            // 6) Cacerías y Alfas
            HuntZones.Zone zone = null;
            // Skipped entirely when there is no HuntZones instance or when it has no zones.
            if (HuntZones.Instance != null && HuntZones.Instance.Zones.Count > 0)
            {
                rec = false;
                // Picks zone index 5, capped at the last zone. With 3 zones it uses index 2; with
                // 10 zones it uses index 5.
                zone = HuntZones.Instance.Zones[Mathf.Min(5, HuntZones.Instance.Zones.Count - 1)];
                // The local copy is the variable captured by the lambdas below.
                var z = zone;
                // Places the player 55 units on the negative z side of the zone centre with
                // heading 0.
                Safe("zona", () => MoveTo(z.center + new Vector3(0, 0, -55), 0));
                yield return Wait(2.5f);
                rec = true;
                yield return Shot("Zonas de caza", "10 zonas por nivel con manadas de su bioma", 7f, () => FightNearest(90, 22));
                yield return Shot("El Alfa", "Cada zona tiene un Alfa élite que da piezas y fragmentos", 7f, () =>
                {
                    var tgt = (z.alpha != null && z.alpha.IsAlive) ? z.alpha : Nearest(120);
                    Fight(tgt, 18);
                });
                // Kills the Alpha with 1e8 damage only if it is still alive after the clip.
                if (z.alpha != null && z.alpha.IsAlive) z.alpha.TakeDamage(1e8f, z.alpha.transform.position, gm.Deployed);
                yield return Wait(0.6f);
            }

            // 7) Variocolor y especies nuevas
            rec = false;
            BeastController shiny = null, sp1 = null, sp2 = null;
            // The volcano beast is spawned at level 20 with the extra true argument and stunned
            // for 60, so it is still there when recording resumes a second later.
            Safe("variocolor", () => { MoveTo(BiomePoint(Biome.Volcan), 30); shiny = SpawnWild("brasero", 20, Ahead(14), true); shiny.stunT = 60; });
            yield return Wait(1);
            rec = true;
            // Each call resets stunT to 5 and adds 10/30 degrees of yaw, so the camera circles
            // slowly while aiming 1.5 units above the beast.
            yield return Shot("Variocolor", "1 de cada 150 sale con colores únicos y chispas doradas", 6f, () => { if (shiny != null) { AimAt(shiny.transform.position + Vector3.up * 1.5f, 0.1f, 6); shiny.stunT = 5; } gm.Cam.yaw += 10f / 30; });
            rec = false;
            Safe("especies", () =>
            {
                // The volcano beast is destroyed before the move to the tundra, so it does not
                // follow into the next shots.
                if (shiny != null) Destroy(shiny.gameObject);
                var to = BiomePoint(Biome.Tundra); MoveTo(to, 200);
                // The second species is offset 9 units to the deployed beast's right, so both
                // spawns fit in frame.
                sp1 = SpawnWild("tempano", 22, Ahead(18)); sp2 = SpawnWild("espejismo", 18, Ahead(16) + gm.Deployed.transform.right * 9);
                sp1.stunT = sp2.stunT = 60;
            });
            yield return Wait(1);
            rec = true;
            yield return Shot("Especies nuevas", "Témpano, Brasero y Espejismo", 5f, () => { if (sp1 != null) { AimAt(sp1.transform.position + Vector3.up * 2f, 0.1f, 6); sp1.stunT = 5; } if (sp2 != null) sp2.stunT = 5; });

            Safe("limpiar", () =>
            {
                // Both spawns are removed so that later Nearest searches do not pick them up.
                if (sp1 != null) Destroy(sp1.gameObject); if (sp2 != null) Destroy(sp2.gameObject);
            });

            // 8) Jefes de mundo
            // Heraldo de mundo
            if (WorldBossSystem.Instance != null)
            {
                rec = false;
                var wb = WorldBossSystem.Instance;
                Safe("heraldo", () =>
                {
                    // ForceNow spawns the Herald at once. The player is then placed 45 units from
                    // the boss toward the town centre, on a flattened direction, facing the boss.
                    // Example: boss at (100,0,0) and town at (0,0,0) give d = (-100,0,0), a
                    // position of (55,0,0) and a heading of 90.
                    wb.ForceNow(gm);
                    if (wb.Boss != null) { var at = wb.Boss.transform.position; var d = (gm.World.townCenter - at); d.y = 0; var from = at + d.normalized * 45; MoveTo(from, Quaternion.LookRotation(at - from).eulerAngles.y); }
                });
                yield return Wait(1.5f);
                rec = true;
                yield return Shot("Jefes de mundo", "Cada hora en punto aparece un Heraldo gigante", 9f, () =>
                {
                    var tgt = wb.Boss != null && wb.Boss.IsAlive ? wb.Boss : Nearest(150);
                    Fight(tgt, 30);
                });
                // Kills the boss with 1e9 damage if it is still alive, before the reward caption.
                if (wb.Boss != null && wb.Boss.IsAlive) wb.Boss.TakeDamage(1e9f, wb.Boss.transform.position, gm.Deployed);
                yield return Shot("Jefes de mundo", "Premio: Núcleo Antiguo y pieza Legendaria", 2.5f, () => Orbit(15, 14));
            }

            // 9) Titán
            rec = false;
            // The titan is forced after moving 60 units west and 40 north of the meadow point.
            Safe("titán", () => { MoveTo(meadow + new Vector3(-60, 0, 40), 0); gm.Events.ForceTitan(); });
            yield return Wait(2);
            rec = true;
            // Prefers the nearest titan within 250. If none is found, it takes any beast within
            // 120.
            yield return Shot("Titanes", "Bestias enormes que se enfurecen al perder vida", 7f, () => Fight(Nearest(250, b => b.titan) ?? Nearest(120), 30));
            // Destroys every titan not on the player team, so none survive into later sections.
            foreach (var b in Object.FindObjectsByType<BeastController>(FindObjectsSortMode.None))
                if (b.titan && b.team != Team.Player) Destroy(b.gameObject);

            // 10) Legendaria
            if (gm.Legendaries != null)
            {
                rec = false;
                // The legendary is spawned with DebugSpawn after a move to the desert.
                Safe("legendaria", () => { MoveTo(BiomePoint(Biome.Desierto), 60); gm.Legendaries.DebugSpawn(); });
                yield return Wait(2);
                rec = true;
                yield return Shot("Legendarias", "Una por bioma, con ataques especiales", 6f, () => Fight(Nearest(300, b => b.legendary) ?? Nearest(120), 28));
                // Cleans up the same way as the titans, by the legendary flag and any team except
                // Player.
                foreach (var b in Object.FindObjectsByType<BeastController>(FindObjectsSortMode.None))
                    if (b.legendary && b.team != Team.Player) Destroy(b.gameObject);
            }

            // 11) Villano
            if (gm.Villain != null)
            {
                rec = false;
                Safe("villano", () =>
                {
                    // Moves 60 units east of the crater with heading 270, which faces back toward
                    // the crater, then invokes the non-public Spawn method with gm.
                    MoveTo(gm.World.crater + new Vector3(60, 0, 0), 270);
                    typeof(VillainSystem).GetMethod("Spawn", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(gm.Villain, new object[] { gm });
                });
                yield return Wait(2);
                rec = true;
                // Looks first for a beast that is both rival and titan within 300.
                yield return Shot("El villano", "El jefe de la historia te espera en el cráter", 6f, () => Fight(Nearest(300, b => b.rival && b.titan) ?? Nearest(150), 30));
                foreach (var b in Object.FindObjectsByType<BeastController>(FindObjectsSortMode.None))
                    if (b.rival && b.team != Team.Player) Destroy(b.gameObject);
            }

            // 12) Día y noche
            rec = false;
            // Sets the hour to 22.5 for the night section. The next section sets it back to 13.
            Safe("noche", () => { MoveTo(meadow + new Vector3(80, 0, -40), 200); if (SkySystem.Instance != null) SkySystem.Instance.hour = 22.5f; });
            yield return Wait(1.5f);
            rec = true;
            yield return Shot("Ciclo de día y noche", "De noche salen bestias nocturnas y cacerías", 5f, () => Cruise(200, false, 14));

            // 13) Clima extremo
            Safe("clima", () => { if (SkySystem.Instance != null) SkySystem.Instance.hour = 13; if (ExtremeWeather.Instance != null) ExtremeWeather.Instance.DebugStart(); });
            yield return Wait(0.5f);
            yield return Shot("Clima extremo", "Tormentas que cambian cómo se pelea", 5f, () => Cruise(220, false, 14));

            // 14) Medios ambientes, nado y vuelo
            BeastData flyerData = null, swimData = null;
            Safe("bestias extra", () =>
            {
                // AddBeast returns the BeastData that is used later to deploy it. The flyer and
                // swimmer data stay null when the Catalog has none, and their sections are then
                // skipped.
                var f = Catalog.Flyer(); if (f != null) flyerData = AddBeast(f.id, 24);
                var s = Catalog.Swimmer(); if (s != null) swimData = AddBeast(s.id, 22);
                AddBeast("tempano", 26, true, "Témpano ★"); AddBeast("brasero", 24); AddBeast("espejismo", 22);
            });
            // Read after the beasts are added and before the flyer is deployed, so the mountain-up
            // section can switch back to it.
            var mainBeast = p.ActiveBeast;
            if (flyerData != null)
            {
                rec = false;
                Safe("vuelo", () =>
                {
                    gm.ClearCompanion(); gm.Deploy(flyerData, true); EnsurePiloting();
                    // The flyer is placed 70 units above the ground below the spot and faces
                    // heading 30, matching the camera yaw.
                    var pos = (meadow + new Vector3(0, 0, 60)); pos.y = gm.GroundHeight(pos) + 70;
                    gm.Deployed.TeleportTo(pos, Quaternion.Euler(0, 30, 0)); gm.Cam.yaw = 30;
                });
                yield return Wait(0.3f);
                rec = true;
                // Holding Jump every call keeps the flyer in its gliding state for the whole clip.
                yield return Shot("Bestias voladoras", "Planea sobre el mapa manteniendo el salto", 7f, () => { Cruise(30 + Time.time * 2, true, 22); BotInput.Held.Add(GKey.Jump); });
            }
            if (swimData != null && gm.Leviathan != null)
            {
                rec = false;
                Vector3 lake = Vector3.zero; bool found = false;
                Safe("lago", () =>
                {
                    // Reads the non-public fields lakeFound and lake by reflection. If the field
                    // is missing or false, found stays false and the swim section is skipped.
                    var lf = typeof(LeviathanSystem).GetField("lakeFound", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    if (lf != null && (bool)lf.GetValue(gm.Leviathan)) { lake = (Vector3)typeof(LeviathanSystem).GetField("lake", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(gm.Leviathan); found = true; }
                });
                if (found)
                {
                    Safe("nado", () =>
                    {
                        gm.Deploy(swimData, true); EnsurePiloting();
                        // Puts the swimmer 1 unit above the water level, 30 units to the west of
                        // the lake point and facing east (90), then calls ForceSoon for the
                        // Leviathan.
                        lake.y = gm.World.waterLevel + 1; gm.Deployed.TeleportTo(lake + new Vector3(-30, 0, 0), Quaternion.Euler(0, 90, 0)); gm.Cam.yaw = 90;
                        gm.Leviathan.ForceSoon();
                    });
                    yield return Wait(1);
                    rec = true;
                    yield return Shot("Bestias anfibias", "Nadan en los lagos y buscan tesoros", 4f, () => Cruise(90 + Time.time * 6, false, 14));
                    yield return Wait(0.1f);
                    yield return Shot("El Leviatán", "El jefe que vive en el lago más hondo", 7f, () => Fight(gm.Leviathan.Boss != null && gm.Leviathan.Boss.IsAlive ? gm.Leviathan.Boss : Nearest(200), 30));
                    // Destroys the Leviathan boss object whether or not it died in the clip.
                    Safe("sin leviatán", () => { if (gm.Leviathan.Boss != null) Destroy(gm.Leviathan.Boss.gameObject); });
                }
            }

            // 15) Mazmorras
            rec = false;
            // Redeploys the beast saved before the flyer and swimmer swaps and rebuilds a party of
            // four.
            Safe("volver", () => { if (mainBeast != null) { gm.Deploy(mainBeast, true); EnsurePiloting(); } gm.AutoParty(4, 1); });
            yield return Wait(0.5f);
            if (gm.Dungeon != null)
            {
                // Uses the first of portals 0 to 4 whose position is known. If none is known, di
                // stays 0.
                int di = 0; for (int i = 0; i < 5; i++) if (gm.Dungeon.PortalPos(i, out _)) { di = i; break; }
                Safe("portal", () =>
                {
                    // Stands 7 units from the portal toward town, facing the portal. This is the
                    // same construction as for the Herald.
                    if (gm.Dungeon.PortalPos(di, out var dp)) { var d = (gm.World.townCenter - dp); d.y = 0; var at = dp + d.normalized * 7; MoveTo(at, Quaternion.LookRotation(dp - at).eulerAngles.y); }
                    // Raises the tier for that dungeon to at least 2 without lowering a higher
                    // one.
                    p.dungeonTier[di] = Mathf.Max(p.dungeonTier[di], 2);
                });
                yield return Wait(1);
                Safe("ventana mazmorra", () => gm.Dungeon.Open(gm));
                rec = true;
                yield return Shot("Mazmorras", "5 mazmorras con 3 dificultades: Normal, Difícil y Pesadilla", 4.5f);
                rec = false;
                // Closes the dungeon window before TryEnter(di, 1), so the menu does not overlap
                // the dungeon clip.
                Safe("entrar mazmorra", () => { gm.Dungeon.Close(gm); gm.Dungeon.TryEnter(di, 1); });
                yield return Wait(1.5f);
                rec = true;
                yield return Shot("Mazmorras", "Salas con enemigos, trampas y un jefe al final", 9f, () => FightNearest(80, 14));
                // End(false) is called only while the dungeon is still active.
                Safe("salir mazmorra", () => { if (gm.Dungeon.Active) gm.Dungeon.End(false); });
            }

            // 16) Arena
            rec = false;
            Safe("arena", () => { EnsurePiloting(); gm.Arena.Enter(); });
            // Waits four seconds after entering the Arena, which is longer than other sections,
            // before recording.
            yield return Wait(4);
            rec = true;
            yield return Shot("La Arena", "Oleadas cada vez más duras y una liga por temporadas", 8f, () => FightNearest(150, 18));
            Safe("salir arena", () => gm.Arena.End(true));

            // Torre del Eco
            if (gm.Tower != null)
            {
                rec = false;
                Safe("torre", () => { EnsurePiloting(); gm.Tower.Enter(); });
                yield return Wait(3);
                rec = true;
                yield return Shot("Torre del Eco", "Sube piso por piso; cada 10 hay un jefe", 7f, () => FightNearest(120, 16));
                Safe("salir torre", () => gm.Tower.Exit(gm, true));
            }

            // 17) Islas del cielo
            if (gm.Sky != null)
            {
                rec = false;
                // Saves the story step so it can be restored on exit. If SkyRealm is not yet
                // unlocked for the profile, it is forced to 21 before Enter.
                int savedStep = p.storyStep;
                Safe("islas", () => { EnsurePiloting(); if (!SkyRealm.Unlocked(p)) p.storyStep = 21; gm.Sky.Enter(); });
                yield return Wait(2);
                rec = true;
                yield return Shot("Islas del cielo", "Un archipiélago flotante con su propio jefe", 7f, () => Cruise(60 + Time.time * 5, true, 16));
                Safe("salir islas", () => { gm.Sky.Exit(gm, true); p.storyStep = savedStep; });
            }

            // 18) Carreras
            if (gm.Races != null)
            {
                rec = false;
                Safe("carrera", () =>
                {
                    EnsurePiloting();
                    // Passes NaN as the heading to MoveTo.
                    if (gm.Races.StartPos(0, out var s)) MoveTo(s, float.NaN);
                });
                yield return Wait(1);
                Safe("salida", () => gm.Races.StartNearest());
                yield return Wait(0.2f);
                rec = true;
                yield return Shot("Carreras", "4 pistas con medallas de bronce, plata y oro", 8f, () =>
                {
                    // Eases the yaw 12% toward the bearing of the next marker. Atan2(x, z) gives 0
                    // for +z and 90 for +x; for d = (1,0,1) the bearing is 45.
                    if (gm.Races.TryGetMarker(out var m))
                    { var d = m - gm.Deployed.transform.position; gm.Cam.yaw = Mathf.LerpAngle(gm.Cam.yaw, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 0.12f); }
                    gm.Cam.pitch = Mathf.Lerp(gm.Cam.pitch, 12, 0.05f);
                    BotInput.Move = new Vector2(0, 1f); BotInput.Held.Add(GKey.Sprint);
                });
                Safe("fin carrera", () =>
                {
                    // Calls the non-public Cancel method with gm and an empty string, only if a
                    // race is still active.
                    if (gm.Races.Active) typeof(RaceSystem).GetMethod("Cancel", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(gm.Races, new object[] { gm, "" });
                });
            }

            // 19) Historia
            rec = false;
            Safe("pueblo", () => { EnsurePiloting(); MoveTo(gm.World.townCenter + new Vector3(12, 0, 12), 225); });
            yield return Wait(1.5f);
            Safe("comandante", () => gm.OpenDialog(MissionSystem.Talker.Commander));
            rec = true;
            yield return Shot("Historia", "Cuatro actos de misiones con la comandante", 5f);
            // CloseAll follows each UI shot so that the next screen opens on a clean view.
            Safe("cerrar", CloseAll);

            // 20) Aldeanos, rancho y campamentos
            if (gm.Villagers != null)
            {
                Safe("aldeano", () => gm.Villagers.Open(gm, 0));
                yield return Shot("Aldeanos", "Cada aldeano tiene su propia historia y encargos", 4f);
                Safe("cerrar", CloseAll);
            }
            if (gm.Ranch != null)
            {
                Safe("rancho", () => gm.Ranch.Open(gm));
                yield return Shot("Rancho", "Deja descansar bestias y producen materiales", 4f);
                Safe("cerrar", CloseAll);
            }
            if (gm.Camps != null)
            {
                Safe("campamento", () => gm.Camps.Open(gm, 0));
                yield return Shot("Campamentos", "Libéralos y defiéndelos de ataques", 4f);
                Safe("cerrar", CloseAll);
            }

            // 21) Hangar
            Safe("hangar", () => gm.OpenHangar());
            // The array is parallel to tabSub; index t is both the tab number passed to SetTab and
            // the caption index.
            string[] tabTitle = { "Tienda", "Mis bestias", "Taller", "Forja", "Armaduras", "Núcleo", "Talentos", "Arena y Liga", "Pueblo", "Registro", "Misiones diarias" };
            string[] tabSub =
            {
                "Compra bestias nuevas con tus créditos",
                "Tu garaje: party, pinturas, calcomanías y el traje de tu piloto",
                "Piezas y armas para cada parte de la bestia",
                "Forja armas con rarezas hasta Mítica",
                "Blindajes que cambian sus defensas",
                "Mejora la pureza y evoluciona con núcleos",
                "Árbol de talentos para cada bestia",
                "Temporadas de liga: de Bronce a Leyenda",
                "Mejora el pueblo y manda expediciones",
                "El bestiario, logros y títulos",
                "3 diarias y 2 semanales con premio y racha"
            };
            for (int t = 0; t < tabTitle.Length; t++)
            {
                // Tab 10, the daily missions tab, is skipped when DailySystem has no instance.
                if (t == 10 && DailySystem.Instance == null) continue;
                // The copy tt gives each lambda its own value. The for variable t is a single
                // variable shared across iterations, so capturing it directly would see whatever
                // value t holds when the lambda runs.
                int tt = t; Safe("pestaña", () => SetTab(tt));
                // Only tab 1 gets 6 seconds and a scroll action; every other tab gets 3.5 seconds
                // and no action.
                yield return Shot("Hangar · " + tabTitle[t], tabSub[t], t == 1 ? 6f : 3.5f,
                    t == 1 ? (System.Action)(() => ScrollHangar(4f)) : null);
            }
            Safe("cerrar", CloseAll);

            // 22) Mapa
            Safe("mapa", () => gm.ShowMap = true);
            yield return Shot("El mapa", "Zonas de caza, mazmorras, guaridas de Heraldos y más", 5f);
            Safe("cerrar", CloseAll);

            // 23) Modo foto
            var pm = Object.FindAnyObjectByType<PhotoMode>();
            if (pm != null)
            {
                rec = false;
                Safe("foto", () => { MoveTo(meadow + new Vector3(20, 0, 20), 60); gm.AutoParty(4, 1); });
                yield return Wait(2);
                Safe("entrar foto", () => pm.Enter(gm));
                rec = true;
                yield return Shot("Modo foto", "Pausa el juego y mueve la cámara libre para tus capturas", 7f, () =>
                {
                    // Move and Look are set on every call, so the free camera keeps drifting
                    // sideways and turning for the whole clip.
                    BotInput.Move = new Vector2(0.45f, -0.25f); BotInput.Look = new Vector2(-3.2f, 0f);
                });
                Safe("salir foto", () => pm.Exit(gm));
            }

            // 24) Cierre
            yield return Shot("MecaBestias", "Juega gratis en tu navegador o en el celular", 5f, () => Cruise(90 + Time.time * 3, false, 16));

            // Clearing rec and title before writing ensures that no caption is left set after the
            // last clip.
            rec = false;
            title = "";
            // secciones.txt gets one line per entry in sections, and listo.txt gets the frame
            // count.
            System.IO.File.WriteAllLines(System.IO.Path.Combine(outDir, "secciones.txt"), sections.ToArray());
            System.IO.File.WriteAllText(System.IO.Path.Combine(outDir, "listo.txt"), frame.ToString());
            Debug.Log("[VideoTour] listo: " + frame + " cuadros en " + outDir);
            // Waits one more frame before Application.Quit is called.
            yield return null;
            Application.Quit();
        }

        /// <summary>
        /// Lists eleven ability kinds. Run does not read this array.
        /// </summary>
        static readonly AbilityKind[] Aimed =
        {
            AbilityKind.Front, AbilityKind.Cone, AbilityKind.Nova, AbilityKind.Bomb, AbilityKind.Zone, AbilityKind.Leap,
            AbilityKind.Dash, AbilityKind.MultiDash, AbilityKind.Legacy, AbilityKind.Trail, AbilityKind.Pull
        };

        /// <summary>
        /// Lists fourteen species ids, the same count the taming caption states.
        /// </summary>
        static readonly string[] AllSpecies = { "colmillo", "garra", "navaja", "coloso", "aguijon", "igneo", "escarcha", "umbra", "cefiro", "marea", "astado", "espejismo", "brasero", "tempano" };
    }
}
