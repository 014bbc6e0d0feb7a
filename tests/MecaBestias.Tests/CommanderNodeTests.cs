using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static MecaBestias.Tests.PlayerSteps;
using Spec = MecaBestias.Commander.Spec;

namespace MecaBestias.Tests
{
    /// <summary>
    /// The commander's nodes that act through the hub: for each specialty a saved game whose
    /// commander has learned them, played from the title, shows what each node's text promises.
    /// </summary>
    public class CommanderNodeTests
    {
        static GameManager Gm => GameManager.Instance;

        /// <summary>
        /// Three awakened colmillos (b0 out, b1 and b2 its companions), the colmillo's bestiary
        /// rewards already taken, and a commander of this specialty with these nodes.
        /// </summary>
        static PlayerProfile Learned(Spec spec, params (string id, int rank)[] nodes)
        {
            var p = new PlayerProfile { version = GameVersion.SaveFormat, storyStep = 2, tutorialsOff = true, spec = (int)spec, cmdLevel = 60 };
            AddTopBeasts(p, "colmillo", 20, 2);
            p.bestiary.Add(new BestiaryEntry { speciesId = "colmillo", seen = true, rewardsClaimed = 0xF0 });
            foreach (var n in nodes) p.cmdNodes.Add(new TalentRank { id = n.id, rank = n.rank });
            return p;
        }

        /// <summary>A wild colmillo of this level 25 m ahead of the player.</summary>
        static BeastController Wild(int level, bool elite = false)
        {
            Vector3 at = Gm.PlayerPosition + new Vector3(0f, 0f, 25f);
            at.y = Gm.GroundHeight(at) + 1f;
            return Gm.Spawner.SpawnExtra(at, level, "colmillo", elite);
        }

        /// <summary>The player's beast fells it; what the kill paid in credits and scrap.</summary>
        static (int credits, int scrap) Fell(BeastController b)
        {
            PlayerProfile p = Gm.Profile;
            int c = p.credits, s = p.scrap;
            b.TakeDamage(b.stats.maxHp * 1000f, b.transform.position + Vector3.up * 2f, Gm.Deployed);
            return (p.credits - c, p.scrap - s);
        }

        static void Lethal(BeastController b) => b.TakeDamage(b.stats.maxHp * 1000f, b.transform.position, null);

        [Fact]
        public void MecanicoRepairsFreeEachDayGetsUpOnceAndHealsThePack()
        {
            using (var run = new GameRun())
            {
                var p = Learned(Spec.Mecanico, ("mc_gratis", 1), ("mc_sinbaja", 1), ("mc_kit", 1), ("mc_brigada", 1), ("mc_aura", 3));
                // The game's first free repair was spent on an earlier day; b1 comes out at 10%.
                p.firstRepairUsed = true;
                p.beasts[1].hpFraction = 0.1f;
                p.beasts.Add(new BeastData { uid = "b3", speciesId = "colmillo", level = 20, hpFraction = 0f });
                Save(run, p);
                float aura = 0f, paused = 1f, brigade = 0f, afterKit = 0f, afterFall = 0f;
                bool fell = false;
                IEnumerable<string> Script()
                {
                    foreach (string c in Continue()) yield return c;
                    foreach (string c in Until(() => Gm.Companions.Count == 2, 120)) yield return c;
                    BeastController mate = Gm.Companions.First(c => c.data.uid == "b1");
                    // Out of combat, five seconds: the pack's own repair gives 4% a second. (The last
                    // shot is a static: a fresh process has it long ago, as here.)
                    BeastController.LastPlayerShot = -99f;
                    float h = mate.data.hpFraction;
                    yield return "wait 300";
                    aura = mate.data.hpFraction - h;
                    // Paused (Esc), five seconds mend nothing: the aura counts seconds of play.
                    yield return "key Escape";
                    h = mate.data.hpFraction;
                    yield return "wait 300";
                    paused = mate.data.hpFraction - h;
                    yield return "key Escape";
                    // Three blows that would each knock the beast out: the kit, «Sin baja», the fall.
                    h = mate.data.hpFraction;
                    Lethal(Gm.Deployed);
                    brigade = mate.data.hpFraction - h;
                    afterKit = Gm.Deployed.data.hpFraction;
                    yield return "wait 2";
                    Lethal(Gm.Deployed);
                    afterFall = Gm.Deployed.data.hpFraction;
                    yield return "wait 2";
                    Lethal(Gm.Deployed);
                    fell = Gm.Deployed == null;
                    foreach (string c in GoTo(() => Gm.World.terminalPos, 3f)) yield return c;
                    yield return "key E";
                    yield return "wait 3";
                    yield return "click Garaje y party";
                    yield return "wait 2";
                    yield return "screen";
                    yield return "click Reparar (gratis)";
                    yield return "wait 2";
                    yield return "screen";
                }
                run.Play(Script());

                // «Aura de taller», 3 ranks: 1.5% more a second.
                Assert.InRange(aura, 0.26f, 0.29f);
                Assert.Equal(0f, paused);
                // «Brigada»: the kit fired and the pack got 15% too.
                Assert.InRange(afterKit, 0.29f, 0.31f);
                Assert.InRange(brigade, 0.149f, 0.151f);
                // «Sin baja»: up with 25%, once an outing.
                Assert.Equal(0.25f, afterFall, 3);
                Assert.True(fell);
                // «Cliente frecuente»: the day's first repair is free, then they cost again.
                Assert.True(run.Screen(0).Count(l => l == "[button] Reparar (gratis)") >= 2);
                var after = run.Screen(1);
                Shows(after, "reparada gratis");
                DoesNotShow(after, "Reparar (gratis)");
                Assert.NotEqual(0, Saved(run).freeRepairDay);
            }
        }

        [Fact]
        public void DomadorPackHitsHarderTakesLessAndTamesNoPoorBlood()
        {
            using (var run = new GameRun())
            {
                Save(run, Learned(Spec.Domador, ("do_guardia", 3), ("do_alfa", 1), ("do_formacion", 1), ("do_unidas", 1), ("do_puro", 1)));
                float near = 0f, taken = 0f, united = 0f, later = 0f;
                List<float> potentials = null;
                IEnumerable<string> Script()
                {
                    foreach (string c in Continue()) yield return c;
                    foreach (string c in Until(() => Gm.Companions.Count == 2, 120)) yield return c;
                    yield return "wait 40";
                    BeastController mate = Gm.Companions.First(c => c.data.uid == "b1");
                    near = mate.cmdDamageMult;
                    // The same blow on the beast that is out and on a companion with the same gear.
                    float b = Gm.Deployed.hp, m = mate.hp;
                    Gm.Deployed.TakeDamage(300f, Gm.Deployed.transform.position, null);
                    mate.TakeDamage(300f, mate.transform.position, null);
                    taken = (m - mate.hp) / (b - Gm.Deployed.hp);
                    // A companion falls: the other hits harder for 10 s.
                    Lethal(Gm.Companions.First(c => c.data.uid == "b2"));
                    yield return "wait 40";
                    united = mate.cmdDamageMult;
                    yield return "wait 660";
                    later = mate.cmdDamageMult;
                    potentials = Gm.Spawner.All().Where(w => w.IsAlive && !w.legendary).Select(w => Gm.TamePotential(w)).ToList();
                }
                run.Play(Script());

                // «Alfa de manada» +10% and «Formación» +5% near the player.
                Assert.Equal(1.15f, near, 3);
                // «Guardia» 3 ranks and «Formación»: 20% less.
                Assert.Equal(0.8f, taken, 2);
                // «Unidas» +15% for 10 s.
                Assert.Equal(1.3f, united, 3);
                Assert.Equal(1.15f, later, 3);
                // «Linaje puro»: no wild beast would come out «Bajo».
                Assert.True(potentials.Count >= 5);
                Assert.All(potentials, v => Assert.True(v >= -0.05f, BeastData.PotentialName(v)));
            }
        }

        [Fact]
        public void ExploradorTheDaysFirstEliteEscortedExpeditions()
        {
            using (var run = new GameRun())
            {
                var p = Learned(Spec.Explorador, ("ex_presa", 1), ("ex_escolta", 1));
                p.beasts.Add(new BeastData { uid = "b3", speciesId = "colmillo", level = 20, hpFraction = 1f });
                Save(run, p);
                (int credits, int scrap) first = default, second = default, plain = default;
                IEnumerable<string> Script()
                {
                    foreach (string c in Continue()) yield return c;
                    // b3 came back from the ruins an hour ago.
                    Gm.Profile.expeditions.Add(new ExpeditionState { beastUid = "b3", kind = 2, startTicks = GameClock.UtcNow.AddHours(-5).Ticks });
                    BeastController[] wild = { Wild(20, true), Wild(20, true), Wild(20) };
                    yield return "wait 2";
                    first = Fell(wild[0]);
                    second = Fell(wild[1]);
                    plain = Fell(wild[2]);
                    foreach (string c in GoTo(() => Gm.World.terminalPos, 3f)) yield return c;
                    yield return "key E";
                    yield return "wait 3";
                    yield return "click Pueblo";
                    yield return "wait 2";
                    yield return "click Expediciones";
                    yield return "wait 2";
                    yield return "click Recoger";
                    foreach (string c in WaitFor("(escolta)", 20)) yield return c;
                }
                run.Play(Script());

                // «Presa del día»: the first elite pays double, the second as an elite does (×3).
                Assert.InRange(first.credits, 2 * second.credits - 1, 2 * second.credits + 1);
                Assert.InRange(first.scrap, 2 * second.scrap - 2, 2 * second.scrap + 2);
                Assert.InRange(second.credits, 3 * plain.credits - 3, 3 * plain.credits + 3);
                // «Escolta»: biome material with what the expedition brought.
                Shows(run.Screen(), "(escolta)");
                var saved = Saved(run);
                Assert.True(saved.mats.Sum() >= 1);
                Assert.NotEqual(0, saved.presaDay);
            }
        }

        [Fact]
        public void TacticoOverdriveLiftsThePackLengthensWithKillsEndsInAWaveAndRefillsOnce()
        {
            using (var run = new GameRun())
            {
                Save(run, Learned(Spec.Tactico, ("ta_compartida", 1), ("ta_arenga", 3), ("ta_asalto", 1), ("ta_cadena", 1),
                    ("ta_onda", 1), ("ta_sinlimite", 1), ("ta_chatarrero", 1)));
                float mateOverdrive = 0f, pausedEnergy = 1f, shared = 0f, energy = 0f, regen = 0f, chain = 0f, waveHp = 0f, again = 0f;
                (int credits, int scrap) broken = default, whole = default;
                bool legs = false, wave = false;
                IEnumerable<string> Script()
                {
                    foreach (string c in Board()) yield return c;
                    foreach (string c in Until(() => Gm.Companions.Count == 2, 120)) yield return c;
                    BeastController mate = Gm.Companions.First(c => c.data.uid == "b1");
                    yield return "key R";
                    yield return "wait 2";
                    // «Asalto combinado»: the pack goes into overdrive for 5 s.
                    mateOverdrive = mate.OverdriveTime;
                    // Paused (Esc) «Arenga» gives nothing; back in play it does.
                    yield return "key Escape";
                    mate.energy = 0f;
                    yield return "wait 120";
                    pausedEnergy = mate.energy;
                    yield return "key Escape";
                    yield return "wait 60";
                    energy = mate.energy / mate.stats.maxEnergy;
                    regen = mate.stats.regen * 3f / mate.stats.maxEnergy;
                    shared = mate.cmdDamageMult;
                    // «Cadena»: a kill in overdrive lengthens it 1 s.
                    BeastController w = Wild(30);
                    yield return "wait 2";
                    float od = Gm.Deployed.OverdriveTime;
                    Fell(w);
                    chain = Gm.Deployed.OverdriveTime - od;
                    // «Chatarrero»: +50% scrap from a beast with its legs broken.
                    BeastController[] two = { Wild(30), Wild(30) };
                    yield return "wait 2";
                    two[0].TakeDamage(two[0].stats.maxHp * 0.6f, two[0].transform.position + Vector3.up * 0.1f, Gm.Deployed);
                    legs = two[0].LegsBroken;
                    broken = Fell(two[0]);
                    whole = Fell(two[1]);
                    // «Golpe final»: a beast beside yours when the overdrive ends takes the wave (the
                    // pack is put out first, so no other blow reaches it).
                    foreach (BeastController c in Gm.Companions.ToList()) Lethal(c);
                    while (Gm.Deployed.OverdriveTime > 0.025f) yield return "wait 1";
                    BeastController by = Wild(30);
                    by.transform.position = Gm.Deployed.transform.position + Gm.Deployed.transform.right * 4f;
                    float hp = by.hp;
                    while (Gm.Deployed.OverdriveTime > 0f) yield return "wait 1";
                    waveHp = by.hp / hp;
                    wave = by.LastAttacker == Gm.Deployed;
                    // «Sin límite»: ready again at once.
                    yield return "key R";
                    yield return "wait 2";
                    again = Gm.Deployed.OverdriveTime;
                }
                run.Play(Script());

                Assert.InRange(mateOverdrive, 4.9f, 5f);
                // «Sobrecarga compartida» +15%.
                Assert.Equal(1.15f, shared, 3);
                // «Arenga» 3 ranks: 30% of the energy a second on top of the overdrive's regeneration.
                Assert.True(energy >= regen + 0.29f, energy + " with regen " + regen);
                Assert.Equal(0f, pausedEnergy);
                Assert.InRange(chain, 0.99f, 1.01f);
                Assert.True(legs);
                Assert.InRange(broken.scrap, whole.scrap * 1.5f - 2f, whole.scrap * 1.5f + 2f);
                Assert.True(waveHp < 1f && wave);
                Assert.True(again > 9f);
            }
        }
    }
}
