/*
 * Drives the hangar's menus end to end and checks what they show and save. Each test saves or
 * builds a player profile, plays a list of commands (clicks, waits and "screen" captures) through
 * a GameRun, then checks the captured label and button lines and the saved profile. Scripts
 * written as local iterator methods run C# code between yielded commands. Because Play pulls the
 * iterator one command at a time, a test can read or change live GameManager state at an exact
 * point in the run. Expected text takes names and prices from the game's catalogs or from the
 * screens themselves instead of fixed numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static MecaBestias.Tests.PlayerSteps;

namespace MecaBestias.Tests
{
    /// <summary>The hangar's actions, clicked on its buttons at the terminal.</summary>
    public class HangarTests
    {
        /// <summary>
        /// Reads the singleton on every use, so it always follows the instance of the run in
        /// progress.
        /// </summary>
        static GameManager Gm => GameManager.Instance;

        // Names from the game's own tables: they are read in the language they were first made in
        // (the tests share one process), so the expected lines take them from there.
        static string Colmillo => Catalog.GetSpecies("colmillo").name;

        /// <summary>The profile as saved, but for the clock marks, which follow the real clock.</summary>
        static string Snapshot(PlayerProfile p = null)
        {
            // The JSON round trip makes a separate copy, so zeroing its clock fields touches
            // neither the live profile nor the one passed in; a null argument means the live
            // profile.
            PlayerProfile c = JsonUtility.FromJson<PlayerProfile>(JsonUtility.ToJson(p ?? Gm.Profile));
            // Both marks move with the real clock, so two snapshots taken moments apart would
            // differ without this; zeroed, they compare equal when nothing else changed.
            c.clockSeen = 0;
            c.localSeen = 0;
            return JsonUtility.ToJson(c);
        }

        /// <summary>
        /// Concat is lazy, so the start script is not walked until Play asks for its first command,
        /// and the extra commands follow it in order.
        /// </summary>
        static IEnumerable<string> Then(IEnumerable<string> start, params string[] commands) => start.Concat(commands);

        /// <summary>A second Colmillo beside the active one, idle in the garage.</summary>
        static BeastData Second(PlayerProfile p, float hp = 1f)
        {
            // The uid counts from the current list size: a profile holding one beast gets "b2",
            // and a second call gets "b3".
            var b = new BeastData { uid = "b" + (p.beasts.Count + 1), speciesId = "colmillo", level = 1, hpFraction = hp };
            p.beasts.Add(b);
            p.boughtSpecies.Add("colmillo");
            return b;
        }

        [Fact]
        public void OpenTheHangarAtTheTerminalAndBuyTheFirstBeast()
        {
            using (var run = new GameRun())
            {
                // The two "screen" commands fill Screen(0), the shop, and Screen(1), the view
                // after buying.
                run.Play(Then(NewGameToHangar(), "screen", "click Comprar", "wait 3", "screen"));
                var shop = run.Screen(0);
                Assert.Contains("[label] HANGAR", shop);
                // The row joins the species name and its animal from the catalog, so it holds in
                // whatever language the tables were first read.
                Assert.Contains("[label] " + Colmillo + "  " + Catalog.GetSpecies("colmillo").animal + " · cuadrúpedo", shop);
                Assert.Contains("[label] 500 cr", shop);
                // The first purchase closes the hangar and presents the beast on the pad.
                var pad = run.Screen(1);
                Assert.DoesNotContain("[label] HANGAR", pad);
                Assert.Contains("[label] ¡" + Colmillo + " es tuya! Acércate y súbete con F.", pad);
                Assert.Contains(pad, l => l.StartsWith("[label] " + Colmillo + " desplegada"));
                Assert.False(Gm.HangarOpen);
                // The beast shown on the pad is the very object the intro presents, not a copy.
                Assert.Same(Gm.Deployed, Gm.IntroBeast);
                Assert.True(Gm.Cam.Focusing);
                var saved = Saved(run);
                BeastData b = saved.beasts.Single();
                Assert.Equal("colmillo", b.speciesId);
                Assert.Equal(b.uid, saved.activeBeastUid);
                // 700 − 500, and the 200 of the "first beast" achievement once the game has checked it.
                Assert.Equal(saved.achievements.Contains("primera") ? 400 : 200, saved.credits);
            }
        }

        [Fact]
        public void EquipAPartAndAnArmor()
        {
            using (var run = new GameRun())
            {
                // Level 4, and the scrap and credits of a few hours' hunting: the forge makes the
                // parts and armors (Asalto asks for level 4), and its rows equip them.
                var p = ProfileWithBeast();
                p.beasts[0].level = 4;
                p.scrap = 500;
                p.credits = 5000;
                Save(run, p);
                // The Motor tab forges and equips an engine. Clicking the armor by its catalog
                // name switches the forge to armor, so the second roll and equip give exactly one
                // armor, as the Single calls below need.
                run.Play(Then(ContinueToHangar(),
                              "click Forja", "wait 2", "click Motor", "wait 2", "click FORJAR AL AZAR", "wait 2",
                              "click Equipar", "wait 2",
                              "click " + Catalog.GetArmor("asalto").name, "wait 2", "click FORJAR AL AZAR", "wait 2",
                              "click Equipar", "wait 2", "screen"));
                var saved = Saved(run);
                // Single throws unless exactly one engine and one armor were forged.
                ForgedWeapon engine = saved.forged.Single(f => f.Slot == PartSlot.Engine);
                ForgedWeapon armor = saved.forged.Single(f => f.IsArmor);
                var s = run.Screen();
                // Both rows carry the equipped mark, so the one beast wears both parts at once.
                Assert.Contains(s, l => l.StartsWith("[label] " + engine.name + "  ") && l.EndsWith("(equipada en esta bestia)"));
                Assert.Contains(s, l => l.StartsWith("[label] " + armor.name + "  ") && l.EndsWith("(equipada en esta bestia)"));
                Assert.Contains("[label] " + Colmillo + " lleva ahora " + engine.name + ".", s);
                Assert.Equal(engine.Id, saved.beasts[0].engineId);
                Assert.Equal(armor.Id, saved.beasts[0].armorId);
                // The beast on the pad wears them too.
                Assert.Equal(armor.Id, Gm.Deployed.data.armorId);
            }
        }

        [Fact]
        public void ForgeAWeaponAndSalvageIt()
        {
            using (var run = new GameRun())
            {
                // Scrap from hunting.
                var p = ProfileWithBeast();
                p.scrap = 100;
                p.credits = 1000;
                Save(run, p);
                int scrapAfterForge = 0, credits = 0;
                ForgedWeapon forged = null;
                // The assignments after the second "screen" run only when Play asks for the next
                // command. They therefore see the profile after forging and before salvaging,
                // which the scrap and credit checks compare against.
                IEnumerable<string> Script()
                {
                    foreach (string c in ContinueToHangar()) yield return c;
                    yield return "click Forja";
                    yield return "wait 2";
                    yield return "screen";
                    yield return "click FORJAR AL AZAR";
                    yield return "wait 2";
                    yield return "screen";
                    forged = Gm.Profile.forged.SingleOrDefault();
                    scrapAfterForge = Gm.Profile.scrap;
                    credits = Gm.Profile.credits;
                    yield return "click Desguazar";
                    yield return "wait 2";
                    yield return "screen";
                }
                run.Play(Script());
                var before = run.Screen(0);
                // Costs come from the forge button's label, not fixed numbers: a label ending "/
                // 30 chatarra + 150 cr" gives 30 and 150, so scrap must drop to 70 and credits to
                // 850.
                int scrapCost = Number(before, @"^\[button\] FORJAR AL AZAR / (\d+) chatarra \+ \d+ cr$");
                int creditCost = Number(before, @"^\[button\] FORJAR AL AZAR / \d+ chatarra \+ (\d+) cr$");
                Assert.NotNull(forged);
                Assert.Equal(PartSlot.Weapon, forged.Slot);
                Assert.Equal(100 - scrapCost, scrapAfterForge);
                Assert.Equal(1000 - creditCost, credits);
                var made = run.Screen(1);
                Assert.Contains("[label] Recién forjada", made);
                Assert.Contains(made, l => l.StartsWith("[label] ¡Forjaste " + forged.name + "!"));
                // The salvage value is read from the button, e.g. "Desguazar (+12)" gives 12.
                int value = Number(made, @"^\[button\] Desguazar \(\+(\d+)\)$");

                var after = run.Screen(2);
                Assert.Contains("[label] Todavía no has forjado nada.", after);
                var saved = Saved(run);
                Assert.Empty(saved.forged);
                // Salvaging returns exactly that value as scrap on top of what was left after
                // forging.
                Assert.Equal(scrapAfterForge + value, saved.scrap);
                // The roll counter keeps the forge even though its weapon was salvaged.
                Assert.Equal(1, saved.forgeRolls);
            }
        }

        [Fact]
        public void RepairABrokenBeastFreeThenRepairAll()
        {
            using (var run = new GameRun())
            {
                // Three beasts knocked out in fights; nothing waits on the pad.
                var p = ProfileWithBeast();
                p.beasts[0].hpFraction = 0f;
                Second(p, 0f);
                Second(p, 0.5f);
                p.credits = 2000;
                Save(run, p);
                // Costs are computed before the run, from the second and third beasts. The free
                // repair goes to the first beast clicked, the active one, so these two are the
                // paid ones.
                int bothCost = Progression.RepairCost(p.beasts[1]) + Progression.RepairCost(p.beasts[2]);
                run.Play(Then(ContinueToHangar(),
                              "click Garaje y party", "wait 2", "screen",
                              "click Reparar (gratis)", "wait 2", "screen",
                              "click Curar todas", "wait 2", "screen"));
                var broken = run.Screen(0);
                // Every broken beast is offered the free repair; "repair all" charges for all but one.
                Assert.Equal(3, broken.Count(l => l == "[button] Reparar (gratis)"));
                // The "repair all" price already leaves one beast out as free: the sum of the
                // other two.
                Assert.Contains("[button] Curar todas (" + bothCost + " cr)", broken);

                var one = run.Screen(1);
                Assert.Contains(one, l => l.Contains(Colmillo + " reparada gratis (la primera reparación corre por cuenta del taller)."));
                // The free repair is spent: the other two are paid now.
                Assert.DoesNotContain("[button] Reparar (gratis)", one);
                // The price does not change after the free repair, because the two left were the
                // paid ones all along.
                Assert.Contains("[button] Curar todas (" + bothCost + " cr)", one);
                // The repaired active beast went back to the pad.
                Assert.Equal("b1", Gm.Deployed.data.uid);

                var all = run.Screen(2);
                Assert.Contains(all, l => l.Contains("2 bestia(s) reparada(s) por " + bothCost + " cr."));
                // Once no beast is damaged, the button stays but is disabled.
                Assert.Contains("[button] (disabled) Todas sanas", all);
                var saved = Saved(run);
                Assert.All(saved.beasts, b => Assert.Equal(1f, b.hpFraction));
                Assert.True(saved.firstRepairUsed);
                Assert.Equal(2000 - bothCost, saved.credits);
            }
        }

        [Fact]
        public void RepairAllWithTooFewCreditsTakesTheFreeOneAndWhatTheCreditsPay()
        {
            using (var run = new GameRun())
            {
                var p = ProfileWithBeast();
                p.beasts[0].hpFraction = 0f;
                Second(p, 0f);
                Second(p, 0.5f);
                // The third beast is at half health, the cheaper repair of the two paid ones.
                int cheap = Progression.RepairCost(p.beasts[2]);
                // Enough for the cheaper one only; the dearer one comes first in the queue.
                p.credits = cheap + 1;
                // Guards the setup: the second beast, at zero health, costs more than all the
                // credits, so it is the one left unrepaired.
                Assert.True(Progression.RepairCost(p.beasts[1]) > p.credits);
                Save(run, p);
                run.Play(Then(ContinueToHangar(), "click Garaje y party", "wait 2", "click Curar todas", "wait 2", "screen"));
                var s = run.Screen();
                // Two are repaired, the free one and the cheap one, for the cheap price only, and
                // one beast goes unpaid.
                Assert.Contains(s, l => l.Contains("2 bestia(s) reparada(s) por " + cheap + " cr.") && l.Contains(Colmillo + ", gratis.") && l.Contains("No alcanzó para 1."));
                var saved = Saved(run);
                Assert.Equal(1, saved.credits);
                Assert.Equal(1f, saved.beasts[0].hpFraction);
                // The dearer beast, first in the queue, is skipped rather than stopping the queue,
                // since the cheaper one after it still got repaired.
                Assert.Equal(0f, saved.beasts[1].hpFraction);
                Assert.Equal(1f, saved.beasts[2].hpFraction);
                Assert.True(saved.firstRepairUsed);
            }
        }

        [Fact]
        public void StartAnExpeditionAndClaimItWhenItEnds()
        {
            using (var run = new GameRun())
            {
                // A second beast to send (the active one stays).
                var p = ProfileWithBeast();
                Second(p);
                Save(run, p);
                int credits = 0;
                IEnumerable<string> Script()
                {
                    foreach (string c in ContinueToHangar()) yield return c;
                    yield return "click Pueblo";
                    yield return "wait 2";
                    yield return "click Expediciones";
                    yield return "wait 2";
                    yield return "click Enviar";
                    yield return "wait 2";
                    yield return "screen";
                    // The expedition runs on the real clock: half an hour goes by.
                    Gm.Profile.expeditions[0].startTicks -= TimeSpan.FromMinutes(31).Ticks;
                    credits = Gm.Profile.credits;
                    yield return "wait 2";
                    yield return "screen";
                    yield return "click Recoger";
                    yield return "wait 2";
                    yield return "screen";
                }
                run.Play(Script());
                // The first patrol is the one the Enviar button starts.
                string patrol = Expeditions.Names[0];
                var away = run.Screen(0);
                Assert.Contains("[label] " + Colmillo + " sale a «" + patrol + "». Vuelve en 30 min.", away);
                Assert.Contains("[button] (disabled) En camino…", away);
                Assert.Contains("[button] Recoger", run.Screen(1));
                var back = run.Screen(2);
                string toast = back.Single(l => l.Contains("de «" + patrol + "»:"));
                // The reward is parsed from the toast, e.g. "de «name»: +80 cr" gives 80, and must
                // be positive.
                int got = Number(back, "de «" + patrol + @"»: \+(\d+) cr");
                Assert.True(got > 0, toast);
                var saved = Saved(run);
                Assert.Empty(saved.expeditions);
                Assert.Equal(1, saved.expeditionsDone);
                Assert.Equal(credits + got, saved.credits);
                // The second beast, the one sent out, comes back with experience.
                Assert.True(saved.beasts[1].xp > 0f);
            }
        }

        [Fact]
        public void SetAPaintAndATitle()
        {
            using (var run = new GameRun())
            {
                // 50 kills and the first beast: the achievements that give the "Rojo cazador"
                // paint (1) and the "Novato" title.
                var p = ProfileWithBeast();
                p.kills = 50;
                p.achievements.Add("primera");
                p.achievements.Add("caza50");
                Save(run, p);
                // The title comes from the "primera" achievement's record, so the click below uses
                // whatever name the table gives it.
                string novato = Achievements.All.Single(a => a.id == "primera").title;
                run.Play(Then(ContinueToHangar(),
                              "click Garaje y party", "wait 2", "click Pintura: ", "wait 2", "screen",
                              "click Registro", "wait 2", "click Logros y títulos", "wait 2", "click " + novato, "wait 2", "screen"));
                var garage = run.Screen(0);
                // One click on the paint button moves the active beast from paint 0 to paint 1,
                // and the button then shows that paint's name.
                Assert.Contains("[button] Pintura: " + Paints.Names[1] + "  ►", garage);
                Assert.Contains("[label] " + Colmillo + ": pintura " + Paints.Names[1] + ".", garage);
                Assert.Contains("[label] Ahora muestras el título «" + novato + "».", run.Screen(1));
                var saved = Saved(run);
                Assert.Equal(1, saved.beasts[0].paint);
                Assert.Equal(novato, saved.title);
            }
        }

        [Fact]
        public void BuyingWithTooFewCreditsLeavesTheProfileAsItWas()
        {
            // The pilot's suits are sold in the full version's garage, and their button is there
            // whatever the credits.
            using (var run = new GameRun())
            {
                GameRun.SetPhase(6);
                var p = ProfileWithBeast();
                p.credits = 120;
                // The clock held at half past the next hour, when no world boss's notice comes.
                DateTime half = DateTime.Today.AddHours(DateTime.Now.Hour + 1.5);
                p.localSeen = half.Ticks;
                // The UTC mark is the same moment as the local one, so the two clock fields agree.
                p.clockSeen = half.ToUniversalTime().Ticks;
                Save(run, p);
                string before = null, after = null;
                IEnumerable<string> Script()
                {
                    foreach (string c in ContinueToHangar()) yield return c;
                    yield return "click Garaje y party";
                    yield return "wait 2";
                    // Taken in the garage just before the buy click, then again after the three
                    // wait frames, so any change the click makes would show.
                    before = Snapshot();
                    yield return "click Comprar traje";
                    yield return "wait 3";
                    after = Snapshot();
                    yield return "screen";
                }
                run.Play(Script());
                var s = run.Screen();
                // The price is read from the suit button; the message must name it and the
                // shortfall, e.g. 300 cr gives "Te falta: 180 cr."
                string price = Number(s, @"^\[button\] Comprar traje .* \((\d+) cr\)$").ToString();
                Assert.Contains(s, l => l.Contains(" cuesta " + price + " cr. Te falta: " + (int.Parse(price) - 120) + " cr."));
                Assert.Equal(before, after);
                // The saved file matches the pre-click snapshot too, so the failed purchase writes
                // no change.
                Assert.Equal(before, Snapshot(Saved(run)));
                Assert.Equal(120, Gm.Profile.credits);
                Assert.Equal(0, Gm.Profile.pilotSuit);
            }
        }

        [Fact]
        public void ASecondBeastWaitsInTheGarageAndCostsMore()
        {
            using (var run = new GameRun())
            {
                var p = ProfileWithBeast();
                p.credits = 3000;
                Save(run, p);
                run.Play(Then(ContinueToHangar(), "click Concesionario", "wait 2", "screen", "click Comprar", "wait 2", "screen"));
                var shop = run.Screen(0);
                // The price rises with each purchase.
                int price = Number(shop, @"^\[label\] (\d+) cr$");
                Assert.True(price > 500);
                Assert.Contains("[label] Normal: 500 cr. Sube con cada compra; domar sale gratis.", shop);
                var s = run.Screen(1);
                Assert.Contains("[label] ¡" + Colmillo + " es tuya! Te espera en el garaje.", s);
                Assert.Contains("[label] HANGAR", s);
                // Unlike the first purchase, the hangar stays open and the pad keeps the active
                // beast.
                Assert.True(Gm.HangarOpen);
                Assert.Equal("b1", Gm.Deployed.data.uid);
                var saved = Saved(run);
                Assert.Equal(2, saved.beasts.Count);
                Assert.Equal("b1", saved.activeBeastUid);
                // Only the shown price is charged; the new beast waits in the garage without
                // becoming active.
                Assert.Equal(3000 - price, saved.credits);
            }
        }
    }
}
