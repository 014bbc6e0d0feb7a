/*
 * These tests drive the titan, rival, camp and gadget features of the phase that holds them, both
 * through the player's inputs and by reaching into the running game. Each test sets the feature's
 * phase and opens a GameRun, then hands run.Play a local iterator of commands such as key, hold,
 * release, wait, click and screen. Because the iterator is lazy, its direct reads and writes on
 * GameManager.Instance happen between those commands, once the new game exists. Values the
 * assertions need are copied into locals of the test while the script runs. After Play returns,
 * run.Screen(n) gives back the n-th captured screen and Saved(run) the profile as saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static MecaBestias.Tests.PlayerSteps;

namespace MecaBestias.Tests
{
    /// <summary>
    /// Phase 2 behind the demo gate: titans, rivals, camps and gadgets, each started through the
    /// player, then the rules they rest on.
    /// </summary>
    public class Phase2Tests
    {
        // ---------------- the jobs ----------------

        [Fact]
        public void TitanComesIsKilledAndItsRewardsAreSaved()
        {
            // The phase that holds the titans is chosen before the run is built.
            GameRun.SetPhase(Content.PhaseOf(Content.Feature.Titanes));
            using (var run = new GameRun())
            {
                // This is filled inside the script, before the run ends, so it holds the save
                // written by the kill and not one written later.
                PlayerProfile savedAfterKill = null;
                // Nothing in this iterator runs until run.Play enumerates it, so
                // GameManager.Instance is only read after NewGame's commands have been played.
                IEnumerable<string> Script()
                {
                    foreach (string c in NewGame(30, 30)) yield return c;
                    GameManager gm = GameManager.Instance;
                    // F9 is one of the editor's test keys.
                    GameManager.DebugKeys = true;
                    yield return "key F9";
                    // Until keeps the script waiting on the condition, with the number as its
                    // bound; the titan exists once the event system exposes it.
                    foreach (string c in Until(() => gm.Events.Titan != null, 60)) yield return c;
                    yield return "screen";
                    // The test fells it at once: a real fight with a titan takes many minutes.
                    BeastController titan = gm.Events.Titan;
                    // Ten times full health is more than any health the titan can have left, so a
                    // single call fells it; no attacker is named.
                    titan.TakeDamage(titan.stats.maxHp * 10f, titan.transform.position, null);
                    // Both must hold: the event has closed and the pilot's victory line has been
                    // said.
                    foreach (string c in Until(() => !gm.Events.Active && Said(gm, "¡Lo logré!"), 120)) yield return c;
                    yield return "screen";
                    savedAfterKill = Saved(run);
                }
                run.Play(Script());

                // Screen 0 was taken when the titan arrived, screen 1 after the kill.
                List<string> came = run.Screen(0), won = run.Screen(1);
                Assert.Contains(came, l => l.StartsWith("[label] EVENTO  TITÁN: ") && l.Contains("fase 1/3"));
                Assert.Contains(came, l => l.StartsWith("[label] ¡¿Qué es ESO?! Un TITÁN: "));
                Assert.Contains(won, l => l.StartsWith("[label] ¡Lo logré!"));
                Assert.DoesNotContain(won, l => l.StartsWith("[label] EVENTO"));
                // The HUD line that starts with the scrap count ends with the kill counter, which
                // reads 1 here.
                Assert.Contains(won, l => l.StartsWith("[label] Chatarra ") && l.EndsWith("Derribos 1"));
                // The save follows the kill itself, not only the quit.
                Assert.Equal(1, savedAfterKill.titansKilled);
                Assert.Equal(1, savedAfterKill.kills);
                // 700 is a new game's credits (the titan rules test expects exactly 700 when no
                // reward is paid), so this asks for more than 1000 credits of reward plus at least
                // one fragment.
                Assert.True(savedAfterKill.credits > 700 + 1000 && savedAfterKill.fragments > 0,
                    savedAfterKill.credits + " cr, " + savedAfterKill.fragments + " fragments");
            }
        }

        /// <summary>
        /// The rival's level and rank on its banner come from the piloted beast and from the
        /// rival's saved rank, so this test mounts a level-4 beast and leaves every rank at zero.
        /// </summary>
        [Fact]
        public void RivalComesForAPilotedLevelFourBeastFightsAndPaysWhenBeaten()
        {
            GameRun.SetPhase(Content.PhaseOf(Content.Feature.Rivales));
            using (var run = new GameRun())
            {
                RivalDef def = null;
                bool fought = false;
                IEnumerable<string> Script()
                {
                    foreach (string c in NewGame(30, 30)) yield return c;
                    GameManager gm = GameManager.Instance;
                    // The level passed here is the "Nv 4" the rival banner must show.
                    foreach (string c in Mount(gm, 4)) yield return c;
                    // The pilot first leaves town on the piloted beast; the rival is called only
                    // once it is out.
                    foreach (string c in RideTo(gm, OutOfTown, 5f)) yield return c;
                    // F7 is one of the editor's test keys: the rival comes now instead of in 6 min.
                    GameManager.DebugKeys = true;
                    yield return "key F7";
                    foreach (string c in Until(() => gm.Rivals.Current != null && Toasting(gm, "¡Un piloto rival te busca!"), 60)) yield return c;
                    yield return "screen";
                    BeastController rival = gm.Rivals.Current;
                    def = gm.Rivals.CurrentDef;
                    // Waits until the rival has hit the piloted beast or that beast is gone;
                    // casting both sides to object makes the check compare references.
                    foreach (string c in Until(() => gm.Deployed == null || gm.Deployed.LastAttacker == (object)rival, 1800)) yield return c;
                    // The fight counts only if the beast is still out, was last hit by the rival
                    // and has lost some health.
                    fought = gm.Deployed != null && gm.Deployed.LastAttacker == (object)rival && gm.Deployed.hp < gm.Deployed.stats.maxHp;
                    // The test lands the last blow: the rival has twice the hp of a beast of its level.
                    rival.TakeDamage(rival.stats.maxHp * 10f, rival.transform.position, gm.Deployed);
                    foreach (string c in Until(() => Toasting(gm, def.beaten), 900)) yield return c;
                    yield return "screen";
                }
                run.Play(Script());

                // Screen 0 shows rank 1 at level 4 here, and rank 3 at level 6 in the rules test
                // where the stored rank is 2: the shown rank is the stored rank plus one, and the
                // level is four plus the stored rank.
                Assert.Contains(run.Screen(0), l => l.StartsWith("[label] ¡Un piloto rival te busca! " + def.name + " «" + def.nick + "» (rango 1, Nv 4)"));
                Assert.True(fought, "the rival never hit the piloted beast");
                Assert.Contains(run.Screen(1), l => l.StartsWith("[label] " + def.name + ": \"" + def.beaten + "\"  ·  Te llevas "));
                PlayerProfile p = Saved(run);
                RivalState st = p.rivals.Single(r => r.id == def.id);
                // A first win raises the rank from 0 to 1 and records no loss.
                Assert.Equal((1, 1, 0), (st.wins, st.rank, st.losses));
                Assert.Equal(1, p.rivalWins);
            }
        }

        [Fact]
        public void CampIsFoundItsContractAdvancesOnAKillAndItPays()
        {
            GameRun.SetPhase(Content.PhaseOf(Content.Feature.Campamentos));
            using (var run = new GameRun())
            {
                int creditsBefore = 0;
                IEnumerable<string> Script()
                {
                    foreach (string c in NewGame(30, 30)) yield return c;
                    GameManager gm = GameManager.Instance;
                    // Seven kills of an eight-kill contract already done: the contract drawn at
                    // random is set so that one kill completes it.
                    CampState st = CampSystem.State(gm.Profile, Boreal);
                    st.contractKind = 0; st.contractCount = 8; st.contractProgress = 7;
                    // A level-10 beast is mounted so the ride and the hunt go through.
                    foreach (string c in Mount(gm, 10)) yield return c;
                    foreach (string c in RideTo(gm, OutOfTown, 5f)) yield return c;
                    // The pilot rides to a point 36 units on the camp's -z side first, then on to
                    // its merchant, which is when the discovery toast is awaited.
                    foreach (string c in RideTo(gm, gm.World.camps[Boreal] + new Vector3(0f, 0f, -36f), 4f)) yield return c;
                    foreach (string c in RideTo(gm, gm.World.campMerchants[Boreal], 6f)) yield return c;
                    foreach (string c in Until(() => Toasting(gm, "Descubriste: "), 120)) yield return c;
                    yield return "screen";
                    BeastController prey = null;
                    // The assignment inside the condition keeps the wild beast that was found; up
                    // to 1200 is allowed for one to stand in the tundra.
                    foreach (string c in Until(() => (prey = WildIn(gm, Biome.Tundra)) != null, 1200)) yield return c;
                    // The test lands the blow on a wild beast of the camp's biome.
                    prey.TakeDamage(prey.stats.maxHp * 10f, prey.transform.position, gm.Deployed);
                    foreach (string c in Until(() => Toasting(gm, "Contrato de " + CampSystem.Factions[Boreal] + " cumplido"), 900)) yield return c;
                    yield return "screen";
                    // E opens the merchant; screen 2 must show the contract at 8/8 and its hand-in
                    // button.
                    yield return "key E";
                    yield return "wait 5";
                    yield return "screen";
                    // Credits are read just before the click, so the saved credits minus this
                    // value are the contract's pay alone.
                    creditsBefore = gm.Profile.credits;
                    yield return "click Entregar contrato";
                    foreach (string c in Until(() => Toasting(gm, CampSystem.Merchants[Boreal] + ": ¡Buen trabajo!"), 900)) yield return c;
                    yield return "screen";
                }
                run.Play(Script());

                Assert.Contains(run.Screen(0), l => l.StartsWith("[label] Descubriste: " + CampSystem.CampNames[Boreal]));
                Assert.Contains(run.Screen(1), l => l.StartsWith("[label] Contrato de " + CampSystem.Factions[Boreal] + " cumplido: vuelve al campamento a cobrarlo."));
                List<string> panel = run.Screen(2);
                Assert.Contains(panel, l => l.StartsWith("[label] CONTRATO  Derrota 8 bestias en ") && l.EndsWith("8/8"));
                Assert.Contains("[button] Entregar contrato", panel);
                // The expected pay comes from the game's own formula on a default camp state.
                int pay = CampSystem.ContractCredits(new CampState());
                List<string> paid = run.Screen(3);
                Assert.Contains(paid, l => l.StartsWith("[label] " + CampSystem.Merchants[Boreal] + ": ¡Buen trabajo! +" + pay + " cr, +1 fragmento, +60 reputación"));
                // Reputation starts at 0, so the +60 of this contract leaves it at 60, still under
                // the name Desconocido.
                Assert.Contains(paid, l => l.Contains("Reputación: Desconocido (60)"));
                PlayerProfile p = Saved(run);
                CampState camp = p.camps.First(c => c.index == Boreal);
                Assert.True(camp.discovered);
                Assert.Equal(60, camp.rep);
                // Handing the contract in sets its progress back to 0.
                Assert.Equal(0, camp.contractProgress);
                Assert.Equal(creditsBefore + pay, p.credits);
            }
        }

        /// <summary>
        /// The Z, X and V gadgets are bought by setting the profile's array directly, in that
        /// order: scanner, trap, turret.
        /// </summary>
        [Fact]
        public void GadgetsZXAndVPlaceAScannerATrapAndATurretThatAct()
        {
            GameRun.SetPhase(Content.PhaseOf(Content.Feature.Gadgets));
            using (var run = new GameRun())
            {
                float slowed = 0f;
                IEnumerable<string> Script()
                {
                    foreach (string c in NewGame(30, 30)) yield return c;
                    GameManager gm = GameManager.Instance;
                    // Bought in the hangar: 4800 credits and 15 fragments, far from a new game.
                    gm.Profile.gadgets = new[] { true, true, true };
                    yield return "key Z";
                    foreach (string c in Until(() => GadgetSystem.Scanning && Toasting(gm, "Escáner activo"), 60)) yield return c;
                    yield return "screen";
                    yield return "key X";
                    TrapZone trap = null;
                    // The trap is found as a scene object; both the object and its toast must
                    // appear.
                    foreach (string c in Until(() => (trap = UnityEngine.Object.FindAnyObjectByType<TrapZone>()) != null && Toasting(gm, "Trampa de doma colocada"), 60)) yield return c;
                    yield return "screen";
                    // No wild beast comes into town: the test puts one in the trap.
                    Vector3 at = trap.transform.position + Vector3.up;
                    // A level-1 colmillo is spawned one unit above the trap, inside its area.
                    BeastController wild = gm.Spawner.SpawnExtra(at, 1, "colmillo", false);
                    yield return "wait 2";
                    // slowT is read after a short wait; a value above zero shows the trap has
                    // slowed the beast.
                    slowed = wild.slowT;
                    yield return "key V";
                    // Nothing else in the script harms this beast, so its death after V is the
                    // turret's work, and the kill counter moves to 1.
                    foreach (string c in Until(() => !wild.IsAlive && Toasting(gm, "Torreta desplegada"), 900)) yield return c;
                    yield return "screen";
                }
                run.Play(Script());

                // The HUD shows the 25 s scan counting down and the three gadget keys with the
                // scanner's 60 s recharge.
                Assert.Contains(run.Screen(0), l => l.StartsWith("[label] ESCANEANDO 25s   Z Escáner 60s   X Trampa de doma   V Torreta portátil"));
                Assert.Contains("[label] Escáner activo: 25 s.", run.Screen(0));
                Assert.Contains("[label] Trampa de doma colocada (20 s).", run.Screen(1));
                Assert.True(slowed > 0f, "the beast in the trap was not slowed");
                List<string> shot = run.Screen(2);
                Assert.Contains("[label] Torreta desplegada (25 s).", shot);
                Assert.Contains(shot, l => l.StartsWith("[label] Chatarra ") && l.EndsWith("Derribos 1"));
                PlayerProfile p = Saved(run);
                Assert.Equal(1, p.kills);
                Assert.Equal(new[] { true, true, true }, p.gadgets);
            }
        }

        // ---------------- the rules they rest on ----------------

        [Fact]
        public void TitanCallsHelpBelowTwoThirdsRagesBelowOneThirdAndRetreatsWithoutReward()
        {
            // Titan phases follow its health: below two thirds it calls help, below one third it
            // rages, and a second call makes it leave.
            GameRun.SetPhase(Content.PhaseOf(Content.Feature.Titanes));
            using (var run = new GameRun())
            {
                int helpers = 0;
                IEnumerable<string> Script()
                {
                    foreach (string c in NewGame(30, 30)) yield return c;
                    GameManager gm = GameManager.Instance;
                    GameManager.DebugKeys = true;
                    yield return "key F9";
                    foreach (string c in Until(() => gm.Events.Titan != null, 60)) yield return c;
                    BeastController titan = gm.Events.Titan;
                    // Bringing health to 60% crosses the two-thirds line, which must start phase
                    // 2.
                    HurtTo(titan, 0.6f);
                    foreach (string c in Until(() => Toasting(gm, "(fase 2)"), 120)) yield return c;
                    // The wait gives the reinforcements time to appear before they are counted.
                    yield return "wait 10";
                    yield return "screen";
                    // Helpers are counted as beasts other than the titan, of its species and four
                    // levels below it; three are expected.
                    helpers = gm.Spawner.All().Count(b => b != titan && b.data.speciesId == titan.data.speciesId && b.data.level == titan.data.level - 4);
                    // Health at 30% crosses the one-third line into phase 3.
                    HurtTo(titan, 0.3f);
                    foreach (string c in Until(() => Toasting(gm, "(fase 3)"), 120)) yield return c;
                    yield return "screen";
                    // A second titan called while one is up: the first one leaves.
                    yield return "key F9";
                    foreach (string c in Until(() => Toasting(gm, "El titán se retiró"), 300)) yield return c;
                    yield return "screen";
                }
                run.Play(Script());

                Assert.Contains(run.Screen(0), l => l.StartsWith("[label] EVENTO  TITÁN: ") && l.Contains("fase 2/3"));
                Assert.Contains("[label] ¡El titán ruge y llama refuerzos! (fase 2)", run.Screen(0));
                Assert.Equal(3, helpers);
                Assert.Contains(run.Screen(1), l => l.StartsWith("[label] EVENTO  TITÁN: ") && l.Contains("fase 3/3"));
                Assert.Contains("[label] ¡FURIA! El titán se mueve y dispara más rápido (fase 3)", run.Screen(1));
                List<string> left = run.Screen(2);
                Assert.Contains("[label] El titán se retiró a las profundidades...", left);
                // After the retreat the banner reads phase 1/3 again, so a titan is still
                // announced once the first has left.
                Assert.Contains(left, l => l.StartsWith("[label] EVENTO  TITÁN: ") && l.Contains("fase 1/3"));
                PlayerProfile p = Saved(run);
                Assert.Equal(0, p.titansKilled);
                // Credits stay at a new game's 700: a titan that leaves pays nothing.
                Assert.Equal(700, p.credits);
            }
        }

        /// <summary>
        /// Every rival's stored rank is set to 2, so whichever one comes must show rank 3 at level
        /// 6, strong enough to beat a level-4 beast.
        /// </summary>
        [Fact]
        public void RivalWaitsForThePilotComesRankedAndKeepsItsRankWhenItWins()
        {
            GameRun.SetPhase(Content.PhaseOf(Content.Feature.Rivales));
            using (var run = new GameRun())
            {
                // It starts true so that a script that stops before the check fails the assertion.
                bool cameOnFoot = true;
                RivalDef def = null;
                int level = 0;
                IEnumerable<string> Script()
                {
                    foreach (string c in NewGame(30, 30)) yield return c;
                    GameManager gm = GameManager.Instance;
                    // Every rival already beaten twice (rank 2).
                    foreach (RivalDef d in RivalSystem.Roster) RivalSystem.State(gm.Profile, d.id).rank = 2;
                    foreach (string c in Mount(gm, 4)) yield return c;
                    foreach (string c in RideTo(gm, OutOfTown, 5f)) yield return c;
                    // F leaves the beast, so the pilot is on foot when F7 calls the rival.
                    yield return "key F";
                    yield return "wait 10";
                    GameManager.DebugKeys = true;
                    yield return "key F7";
                    yield return "wait 120";
                    // After the long wait on foot no rival may have come.
                    cameOnFoot = gm.Rivals.Current != null;
                    // F boards again, and only now is the rival expected.
                    yield return "key F";
                    foreach (string c in Until(() => gm.Rivals.Current != null && Toasting(gm, "¡Un piloto rival te busca!"), 60)) yield return c;
                    yield return "screen";
                    def = gm.Rivals.CurrentDef;
                    level = gm.Rivals.Current.data.level;
                    // Up to 3600 is allowed for the rival to bring the piloted beast down and say
                    // its victory line.
                    foreach (string c in Until(() => gm.Deployed == null && Toasting(gm, def.victory), 3600)) yield return c;
                    yield return "screen";
                }
                run.Play(Script());

                Assert.False(cameOnFoot, "a rival came for a pilot on foot");
                Assert.Equal(6, level);
                Assert.Contains(run.Screen(0), l => l.StartsWith("[label] ¡Un piloto rival te busca! " + def.name + " «" + def.nick + "» (rango 3, Nv 6)"));
                List<string> lost = run.Screen(1);
                Assert.Contains("[label] " + def.name + ": \"" + def.victory + "\"", lost);
                Assert.Contains("[label] ¡COLMILLO CAYÓ!", lost);
                PlayerProfile p = Saved(run);
                RivalState st = p.rivals.Single(r => r.id == def.id);
                // The loss is counted while the rank stays at 2 and no win is added.
                Assert.Equal((0, 2, 1), (st.wins, st.rank, st.losses));
                Assert.Equal(0, p.rivalWins);
            }
        }

        [Fact]
        public void OnlyKillsOfAFoundCampsOwnBiomeAndWildSpeciesAdvanceItsContract()
        {
            // Only a found camp's contract counts kills, and only kills of its biome and of the
            // counted species.
            GameRun.SetPhase(Content.PhaseOf(Content.Feature.Campamentos));
            using (var run = new GameRun())
            {
                var progress = new List<int>();
                int amberProgress = -1;
                IEnumerable<string> Script()
                {
                    foreach (string c in NewGame(30, 30)) yield return c;
                    GameManager gm = GameManager.Instance;
                    // The Boreal camp found earlier, its species contract two kills short of done;
                    // the Amber camp not found yet, with a kill contract.
                    CampState boreal = CampSystem.State(gm.Profile, Boreal);
                    // Kind 2 is a species contract: 1 of 3 done, so two counted kills complete it.
                    boreal.discovered = true; boreal.contractKind = 2; boreal.contractCount = 3; boreal.contractProgress = 1;
                    CampState amber = CampSystem.State(gm.Profile, 0);
                    // The Amber camp (index 0) stays undiscovered, with a fresh kill contract.
                    amber.contractKind = 0; amber.contractCount = 8; amber.contractProgress = 0;
                    // Both points are searched outward from town; the meadow point is 90 units
                    // north of the town centre.
                    Vector3 tundra = BiomeSpot(gm, Biome.Tundra), desert = BiomeSpot(gm, Biome.Desierto);
                    Vector3 meadow = gm.World.townCenter + new Vector3(0f, 0f, 90f);
                    // The test fells each beast where it stands: what counts is the biome of the kill.
                    foreach (var kill in new[] { (meadow, "escarcha"), (tundra, "colmillo"), (desert, "colmillo"), (tundra, "escarcha"), (tundra, "escarcha") })
                    {
                        // The spawn point is lifted to one unit above the ground there, so the
                        // beast stands where the biome is read.
                        Vector3 at = kill.Item1; at.y = gm.GroundHeight(at) + 1f;
                        BeastController b = gm.Spawner.SpawnExtra(at, 12, kill.Item2, false);
                        yield return "wait 2";
                        // No attacker is named, so the kill has no attacker behind it.
                        b.TakeDamage(b.stats.maxHp * 10f, b.transform.position, null);
                        yield return "wait 2";
                        // Progress is recorded after each kill: meadow escarcha, tundra colmillo
                        // and desert colmillo leave it at 1, and the two tundra escarcha raise it
                        // to 2 and 3.
                        progress.Add(boreal.contractProgress);
                    }
                    amberProgress = amber.contractProgress;
                    foreach (string c in Until(() => Toasting(gm, "Contrato de " + CampSystem.Factions[Boreal] + " cumplido"), 900)) yield return c;
                    yield return "screen";
                }
                run.Play(Script());

                Assert.Equal(new[] { 1, 1, 1, 2, 3 }, progress);
                // The tundra kills do not move a contract of a camp not yet found.
                Assert.Equal(0, amberProgress);
                Assert.Contains("[label] Contrato de " + CampSystem.Factions[Boreal] + " cumplido: vuelve al campamento a cobrarlo.", run.Screen(0));
                Assert.Equal(3, Saved(run).camps.First(c => c.index == Boreal).contractProgress);
            }
        }

        [Fact]
        public void NoWildBeastFightsInsideACamp()
        {
            GameRun.SetPhase(Content.PhaseOf(Content.Feature.Campamentos));
            using (var run = new GameRun())
            {
                // hurt starts true, so the assertion fails unless the script reaches its check.
                float hpBefore = 0f, hpAfter = 0f;
                bool hurt = true;
                IEnumerable<string> Script()
                {
                    foreach (string c in NewGame(30, 30)) yield return c;
                    GameManager gm = GameManager.Instance;
                    foreach (string c in Mount(gm, 10)) yield return c;
                    foreach (string c in RideTo(gm, OutOfTown, 5f)) yield return c;
                    foreach (string c in RideTo(gm, gm.World.camps[Boreal] + new Vector3(0f, 0f, -36f), 4f)) yield return c;
                    foreach (string c in RideTo(gm, gm.World.campMerchants[Boreal], 6f)) yield return c;
                    // A strong wild beast inside the palisade, and the pilot shoots it first.
                    Vector3 at = gm.World.camps[Boreal] + new Vector3(8f, 1f, -8f);
                    // A level-14 coloso, stronger than the level-10 mount, is placed inside the
                    // palisade.
                    BeastController wild = gm.Spawner.SpawnExtra(at, 14, "coloso", false);
                    yield return "wait 2";
                    // A 1-point blow from the piloted beast gives the wild beast a reason to fight
                    // back.
                    wild.TakeDamage(1f, wild.transform.position, gm.Deployed);
                    hpBefore = gm.Deployed.hp;
                    // Any hurt the piloted beast takes from here on moves LastHurtTime to this
                    // time or later.
                    float since = Time.time;
                    yield return "wait 600";
                    hpAfter = gm.Deployed.hp;
                    hurt = gm.Deployed.LastHurtTime >= since;
                    yield return "screen";
                }
                run.Play(Script());

                // Nothing hurt the beast (its self-repair would hide a bite from its life alone).
                Assert.False(hurt, "the beast was hit in the camp");
                // Health must not fall over the long wait, and the merchant prompt shows the pilot
                // is still in the camp.
                Assert.True(hpAfter >= hpBefore, hpBefore + " → " + hpAfter);
                Assert.Contains(run.Screen(), l => l.StartsWith("[label] [E] Comerciar con " + CampSystem.Merchants[Boreal]));
            }
        }

        [Fact]
        public void GadgetsMustBeBoughtAndRechargeBeforeTheyWorkAgain()
        {
            GameRun.SetPhase(Content.PhaseOf(Content.Feature.Gadgets));
            using (var run = new GameRun())
            {
                IEnumerable<string> Script()
                {
                    foreach (string c in NewGame(30, 30)) yield return c;
                    GameManager gm = GameManager.Instance;
                    yield return "key Z";
                    // Without the purchase, Z only gives the "not owned" toast.
                    foreach (string c in Until(() => Toasting(gm, "todavía no lo tienes"), 60)) yield return c;
                    yield return "screen";
                    // Bought in the hangar.
                    gm.Profile.gadgets = new[] { true, false, false };
                    yield return "key Z";
                    // After the scan starts, the wait lets some time pass before Z is pressed
                    // again.
                    yield return "wait 60";
                    yield return "key Z";
                    foreach (string c in Until(() => Toasting(gm, "se está recargando"), 300)) yield return c;
                    yield return "screen";
                }
                run.Play(Script());

                Assert.Contains("[label] Escáner: todavía no lo tienes. Cómpralo en el hangar → Pueblo.", run.Screen(0));
                Assert.DoesNotContain(run.Screen(0), l => l.StartsWith("[label] ESCANEANDO"));
                List<string> again = run.Screen(1);
                // The recharge reads 59 of its 60 s and the scan is in the twenties of its 25 s,
                // so the second Z started nothing.
                Assert.Contains("[label] Escáner se está recargando (59 s).", again);
                Assert.Contains(again, l => l.StartsWith("[label] ESCANEANDO 2") && l.Contains("   Z Escáner 5"));
            }
        }

        [Fact]
        public void ABeastInATamingTrapIsTenPointsEasierToTame()
        {
            GameRun.SetPhase(Content.PhaseOf(Content.Feature.Gadgets));
            using (var run = new GameRun())
            {
                IEnumerable<string> Script()
                {
                    foreach (string c in NewGame(30, 30)) yield return c;
                    GameManager gm = GameManager.Instance;
                    gm.Profile.gadgets = new[] { false, true, false };
                    foreach (string c in Mount(gm, 1)) yield return c;
                    // The trap lands where the camera aims; the test puts a weakened wild beast there.
                    Vector3 aim = gm.Cam.GetAimPoint(gm.Deployed.transform, 60f);
                    aim.y = gm.GroundHeight(aim) + 1f;
                    BeastController wild = gm.Spawner.SpawnExtra(aim, 1, "colmillo", false);
                    yield return "wait 2";
                    while (!wild.Weakened) wild.TakeDamage(wild.stats.maxHp * 0.05f, wild.transform.position, gm.Deployed);
                    // Before this, the beast took 5% blows until it was weakened; holding T then
                    // shows the chance outside the trap, and the second hold shows it inside.
                    yield return "hold T";
                    yield return "wait 10";
                    yield return "screen";
                    yield return "release T";
                    yield return "key X";
                    yield return "wait 5";
                    yield return "hold T";
                    yield return "wait 10";
                    yield return "screen";
                    yield return "release T";
                }
                run.Play(Script());

                int Chance(List<string> s)
                {
                    // Chance cuts the percentage from the taming label: "… éxito 37% …" leaves
                    // "37% …", and the split at '%' keeps 37.
                    string l = s.Single(x => x.StartsWith("[label] Domando a Colmillo  éxito "));
                    return int.Parse(l.Substring("[label] Domando a Colmillo  éxito ".Length).Split('%')[0]);
                }
                int outside = Chance(run.Screen(0)), inside = Chance(run.Screen(1));
                // The trap should add ten points; a range of 9 to 11 lets rounding of the shown
                // percentage pass.
                Assert.InRange(inside - outside, 9, 11);
            }
        }

        // ---------------- helpers ----------------

        /// <summary>The camp of the Guardia Boreal, the nearest to town in this world.</summary>
        const int Boreal = 2;
        /// <summary>Past the town's north gate.</summary>
        static readonly Vector3 OutOfTown = new Vector3(0f, 0f, 150f);

        /// <summary>
        /// The pilot calls the active beast (C) and boards it (F). A beast of this level is hours of
        /// play away, so it is put in the hangar first.
        /// </summary>
        static IEnumerable<string> Mount(GameManager gm, int level)
        {
            // The beast is written straight into the hangar with full health, and its uid is made
            // the active beast so C calls this one.
            var d = new BeastData { uid = "prueba", speciesId = "colmillo", level = level, hpFraction = 1f };
            gm.Profile.beasts.Add(d);
            gm.Profile.activeBeastUid = d.uid;
            // C calls the beast and F boards it, each followed by a wait for it to finish.
            yield return "key C";
            yield return "wait 20";
            yield return "key F";
            yield return "wait 20";
        }

        /// <summary>Rides forward (W), turning the camera toward the destination as it goes.</summary>
        static IEnumerable<string> RideTo(GameManager gm, Vector3 dst, float stop)
        {
            // W is held throughout, and the camera yaw is re-aimed every step; at most 90 steps of
            // 20 are ridden.
            yield return "hold W";
            for (int i = 0; i < 90; i++)
            {
                // Height is dropped, so only the flat distance is compared with stop.
                Vector3 to = dst - gm.PlayerPosition;
                to.y = 0f;
                if (to.magnitude < stop) break;
                // Yaw is the angle from +z toward +x: a destination due east, to = (10, 0, 0),
                // gives Atan2(10, 0) = 90 degrees.
                gm.Cam.yaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
                yield return "wait 20";
            }
            yield return "release W";
        }

        /// <summary>
        /// Returns the first live wild beast standing in the biome, or null when there is none.
        /// </summary>
        static BeastController WildIn(GameManager gm, Biome biome) =>
            gm.Spawner.All().FirstOrDefault(b => b.IsAlive && b.team == Team.Wild && WorldGenerator.BiomeAt(b.transform.position, out _) == biome);

        /// <summary>A point of that biome on dry ground, searched outward from town.</summary>
        static Vector3 BiomeSpot(GameManager gm, Biome biome)
        {
            // Radii 200 to 460 in steps of 20 and bearings every 10 degrees give 14 rings of 36
            // points; the first point of the biome more than one unit above the water wins,
            // otherwise it throws.
            for (float r = 200f; r < 480f; r += 20f)
                for (int a = 0; a < 360; a += 10)
                {
                    Vector3 p = gm.World.townCenter + Quaternion.Euler(0f, a, 0f) * Vector3.forward * r;
                    if (WorldGenerator.BiomeAt(p, out _) == biome && gm.GroundHeight(p) > gm.World.waterLevel + 1f) return p;
                }
            throw new InvalidOperationException("no " + biome);
        }

        /// <summary>
        /// Hits for 2% of full health at a time until health is at or below the fraction; a blow
        /// that lands for less only makes the loop run more times.
        /// </summary>
        static void HurtTo(BeastController b, float fraction)
        {
            while (b.hp > b.stats.maxHp * fraction) b.TakeDamage(b.stats.maxHp * 0.02f, b.transform.position, null);
        }
    }
}
