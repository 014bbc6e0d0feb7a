using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// Lo que pasa con las salvajes: derribarlas (recompensas y todos los sistemas que cuentan),
    /// domarlas con T, avistarlas para el bestiario, y las recompensas de jefes y materiales.
    /// </summary>
    public partial class GameManager : MonoBehaviour
    {
        // ============================ Doma ============================

        /// <summary>La salvaje que se está domando (T mantenida), o null.</summary>
        public BeastController TameTarget { get; private set; }
        /// <summary>Avance de la doma, de 0 a 1.</summary>
        public float TameProgress { get; private set; }
        /// <summary>Salvaje debilitada al alcance para el letrero «[T] Mantén para domar».</summary>
        BeastController tameSeen;
        float tameHurtMark, tameLook;
        bool tameNoted;

        /// <summary>Alcance de la doma más allá del radio de la bestia pilotada.</summary>
        const float TameReach = 24f;

        /// <summary>Probabilidad de que la doma salga bien, de 0 a 1.</summary>
        public float TameChance(BeastController b)
        {
            if (ForceTameSuccess) return 1f;
            PlayerProfile p = Profile;
            if (b == null || p == null) return 0f;
            float c;
            if (b.legendary) c = 0.3f + Commander.LegendaryTameAdd(p);
            else
            {
                int mine = Deployed != null ? Deployed.data.level : ThreatLevel;
                // Each level above your beast costs 3%; an alpha (elite) is harder.
                c = 0.6f - 0.03f * Mathf.Max(0, b.data.level - mine) - (b.elite ? 0.2f : 0f);
            }
            // Cuanto menos vida le queda (por debajo del 20%), más fácil.
            float frac = b.stats.maxHp > 0f ? b.hp / b.stats.maxHp : 1f;
            c += Mathf.Clamp01((BeastController.WeakThreshold - frac) / BeastController.WeakThreshold) * 0.15f;
            c += Bestiary.TameBonus(b.data.speciesId) + Relics.TameBonus + ExtremeWeather.TameBonus + Town.TameBonus(p) + Commander.TameChanceAdd(p);
            // Dentro de una trampa de doma, +10%.
            if (GadgetSystem.InTrap(b.transform.position)) c += 0.1f;
            return Mathf.Clamp(c, 0.05f, 0.95f);
        }

        /// <summary>Potencial con el que saldría domada (se tira una vez por salvaje).</summary>
        public float TamePotential(BeastController b)
        {
            if (b == null) return 0f;
            if (float.IsNaN(b.tamePotential))
            {
                float v = b.legendary ? Progression.PotentialMax : BeastData.RollPotential() + Commander.PotentialAdd(Profile);
                // «Linaje puro»: nunca «Bajo».
                if (Commander.Has(Profile, "do_puro")) v = Mathf.Max(v, -0.05f);
                b.tamePotential = Mathf.Clamp(Mathf.Round(v * 100f) / 100f, -Progression.PotentialMax, Progression.PotentialMax);
            }
            return b.tamePotential;
        }

        void CancelTame(string why)
        {
            if (TameTarget == null) return;
            TameTarget = null;
            TameProgress = 0f;
            if (why != null) Toast(why, 3f);
        }

        /// <summary>La salvaje debilitada más cercana al alcance de la bestia pilotada.</summary>
        BeastController FindTameTarget()
        {
            if (!Piloting || Deployed == null || Spawner == null) return null;
            BeastController locked = AimAssist.Locked;
            if (locked != null && locked.Weakened && TameRange(locked)) return locked;
            BeastController best = null;
            float bestD = float.MaxValue;
            foreach (BeastController b in Spawner.All())
            {
                if (b == null || !b.Weakened || !TameRange(b)) continue;
                float d = Flat(b.transform.position - Deployed.transform.position);
                if (d < bestD) { bestD = d; best = b; }
            }
            return best;
        }

        bool TameRange(BeastController b)
        {
            return Flat(b.transform.position - Deployed.transform.position) < Deployed.Radius + b.Radius + TameReach;
        }

        /// <summary>T mantenida: se llena la barra sin recibir daño y se tira la probabilidad.</summary>
        void TickTame(float dt)
        {
            tameLook -= Time.unscaledDeltaTime;
            if (tameLook <= 0f)
            {
                tameLook = 0.25f;
                tameSeen = InArena ? null : FindTameTarget();
            }
            bool held = InputEnabled && Piloting && !InArena && GInput.HeldKey(GKey.Tame);
            if (!held)
            {
                tameNoted = false;
                if (TameTarget != null) CancelTame(null);
                return;
            }
            if (TameTarget == null)
            {
                BeastController t = FindTameTarget();
                if (t == null)
                {
                    if (!tameNoted) Toast(L.T("No hay ninguna bestia debilitada cerca: bájale la vida a menos del 20% y mantén T."), 3f);
                    tameNoted = true;
                    return;
                }
                if (Profile.beasts.Count >= Town.BeastCap(Profile))
                {
                    if (!tameNoted) Toast(L.T("El hangar está lleno (") + Town.BeastCap(Profile) + L.T(" bestias): libera una antes de domar."), 4f);
                    tameNoted = true;
                    return;
                }
                TameTarget = t;
                TameProgress = 0f;
                tameHurtMark = Deployed.LastHurtTime;
                return;
            }
            BeastController tt = TameTarget;
            if (tt == null || !tt.IsAlive || !tt.Weakened || Flat(tt.transform.position - Deployed.transform.position) > (Deployed.Radius + tt.Radius + TameReach) * 1.3f)
            {
                CancelTame(L.T("La doma se interrumpió."));
                return;
            }
            if (Deployed.LastHurtTime > tameHurtMark)
            {
                CancelTame(L.T("¡Te golpearon! La doma se interrumpió."));
                return;
            }
            // The base time fits in the 2.5 s stun of a beast that has just been weakened.
            float secs = (tt.legendary ? 5f : 2.5f) * Commander.TameTimeMult(Profile);
            TameProgress = Mathf.Min(1f, TameProgress + dt / Mathf.Max(0.5f, secs));
            if (TameProgress >= 1f) FinishTame(tt);
        }

        void FinishTame(BeastController wild)
        {
            PlayerProfile p = Profile;
            float chance = TameChance(wild);
            TameTarget = null;
            TameProgress = 0f;
            if (Random.value > chance)
            {
                p.tameFails++;
                wild.LastAttacker = Deployed;
                Sfx.Play2D(Sfx.Click, 1f);
                Toast(L.T("¡Se soltó! ") + wild.species.name + " (" + Mathf.RoundToInt(chance * 100f) + L.T("% de éxito). Vuelve a intentarlo."), 4f);
                Save();
                return;
            }
            int lvl = wild.data.level;
            var d = new BeastData
            {
                uid = System.Guid.NewGuid().ToString("N"),
                speciesId = wild.data.speciesId,
                level = lvl,
                purity = Progression.PurityFor(lvl),
                trait = wild.data.trait,
                shiny = wild.data.shiny,
                potential = TamePotential(wild),
                tamed = true,
                hpFraction = 0.5f
            };
            p.beasts.Add(d);
            p.tamedCount++;
            if (d.shiny) p.shinyTamed++;
            if (wild.zoneAlpha) p.alphaTameWeek = Commander.WeekKey();
            BestiaryEntry e = Bestiary.Get(p, d.speciesId, true);
            string fresh = e.seen ? null : NewSpecies(e);
            e.seen = true;
            e.tames++;
            if (Missions != null) Missions.OnTame();
            if (Villagers != null) Villagers.OnTame();
            if (Legendaries != null) Legendaries.OnTamed(this, wild, d);
            Guilds.Track(this, Guilds.Task.Tame);
            Bestiary.Claim(this, e, fresh);
            Effects.Ring(wild.transform.position + Vector3.up, 5f * wild.Size, new Color(0.3f, 0.9f, 1f), 24);
            Sfx.Play2D(Sfx.LevelUp, 1f);
            // No muere: se la lleva el hangar, así que no cuenta como derribo.
            Destroy(wild.gameObject);
            if (!wild.legendary)
                Say(L.T("¡Domé a ") + d.DisplayName + " " + L.T("Nv ") + d.level + L.T("! Ya está en el hangar (") + p.beasts.Count + "/" + Town.BeastCap(p) + ").", 7f, true);
            Achievements.CheckAll(this);
            Save();
        }

        // ============================ Derribos ============================

        /// <summary>
        /// A wild beast died (Died of every spawned wild beast). Every system that counts kills
        /// hears of it, and the party takes credits, scrap, XP and sync, unless another wild beast
        /// did it.
        /// </summary>
        public void OnWildKilled(BeastController wild, object source)
        {
            if (wild == null || wild.data == null || Profile == null) return;
            if (wild == TameTarget) CancelTame(null);
            if (InTitle) return;
            BeastController by = source as BeastController;
            if (by != null && by.team != Team.Player) return;
            PlayerProfile p = Profile;
            int lvl = wild.data.level;
            p.kills++;

            BestiaryEntry e = Bestiary.Get(p, wild.data.speciesId, true);
            string fresh = e.seen ? null : NewSpecies(e);
            e.seen = true;
            e.kills++;
            int trait = wild.data.trait;
            if (trait >= 1 && trait <= 3) e.traitMask |= 1 << (trait - 1);

            if (Missions != null) Missions.OnKill(wild);
            if (Villagers != null) Villagers.OnKill(wild);
            if (Camps != null) CampSystem.OnKill(this, wild);
            string extra = "";
            HuntZones.OnKill(this, wild, ref extra);
            NightHunt.OnKill(this, wild, ref extra);

            // Recompensa: base por nivel, ×3 élite, ×5 legendaria, ×6 titán.
            float rewardMult = wild.titan ? 6f : wild.legendary ? 5f : wild.elite ? 3f : 1f;
            float boss = wild.IsBoss ? Commander.BossLootMult(p) : 1f;
            int credits = 0, scrap = 0;
            // La arena paga por oleada, no por derribo.
            if (!(Arena != null && Arena.Active))
            {
                // «Presa del día»: el primer Alfa o élite del día paga doble.
                float presa = (wild.zoneAlpha || wild.elite) && Commander.Has(p, "ex_presa") && p.presaDay != Commander.TodayKey() ? 2f : 1f;
                if (presa > 1f) p.presaDay = Commander.TodayKey();
                float cm = Commander.KillCreditMult(p) * Relics.CreditMult * boss * presa;
                float sm = Commander.KillScrapMult(p) * Relics.ScrapMult * boss * DroneSystem.ScrapMult(p) * presa
                           * (Recipes.Of(source) == 4 ? 1.25f : 1f)
                           * (SkySystem.IsNight ? 1.3f : 1f)
                           * (wild.BrokenParts > 0 ? 1f + Commander.Value(p, "ta_chatarrero") : 1f)
                           * (Events != null ? Events.ScrapMultiplierAt(wild.transform.position) : 1f);
                credits = Econ.Kill(Mathf.RoundToInt((40 + 25 * lvl) * rewardMult * cm));
                scrap = Econ.Sc(Mathf.RoundToInt((3 + lvl) * rewardMult * sm));
                p.credits += credits;
                p.scrap += scrap;
            }
            float xpBase = (20f + 12f * lvl) * rewardMult;
            float xp = xpBase * Relics.XpMult * ExtremeWeather.XpMult;
            string ups = "";
            if (Deployed != null && Deployed.IsAlive)
            {
                ups += GiveKillXp(Deployed, lvl, xp);
                Deployed.data.sync = Mathf.Min(100f, Deployed.data.sync + 1.5f * Commander.SyncMult(p));
            }
            foreach (BeastController c in Companions)
            {
                if (c == null || !c.IsAlive) continue;
                ups += GiveKillXp(c, lvl, xp * 0.5f * Commander.PackXpMult(p));
                c.data.sync = Mathf.Min(100f, c.data.sync + Commander.CompanionSyncMult(p));
            }
            Commander.AddXp(this, xpBase);
            // «Cadena»: cada derribo durante la Sobrecarga la alarga.
            if (Deployed != null) Deployed.ExtendOverdrive(Commander.Value(p, "ta_cadena"));

            // Las piezas forjadas de quien dio el golpe se gastan.
            BeastController wearer = by != null ? by : Deployed;
            if (wearer != null && wearer.data != null && wearer.team == Team.Player) Durability.Wear(this, wearer.data, Durability.PerKill);
            Guilds.Track(this, Guilds.Task.Kill);
            if (wild.elite) Guilds.Track(this, Guilds.Task.Elite);
            if (wild.titan) Guilds.Track(this, Guilds.Task.Titan);
            if (wild.zoneAlpha) Ranks.Add(this, Ranks.Activity.Alpha, 5);

            Bestiary.Claim(this, e, fresh);
            if (credits > 0 || extra.Length > 0)
                Toast(L.T("Derribada: ") + wild.species.name + " " + L.T("Nv ") + lvl + "  +" + credits + L.T(" cr, +") + scrap + L.T(" chatarra, +")
                      + Mathf.RoundToInt(xp) + " XP" + extra, 3f);
            if (ups.Length > 0) Toast(ups, 4f);
            Achievements.CheckAll(this);
            Save();
        }

        /// <summary>Aviso de especie nueva que encabeza la primera recompensa del bestiario.</summary>
        static string NewSpecies(BestiaryEntry e) => L.T("Nueva especie: ") + Catalog.GetSpecies(e.speciesId).name;

        /// <summary>XP de un derribo para una bestia de la party (nada si le saca 5 niveles o más a la salvaje).</summary>
        string GiveKillXp(BeastController b, int wildLevel, float xp)
        {
            BeastData d = b.data;
            if (d == null || !Progression.WildGivesXp(d.level, wildLevel)) return "";
            int up = Progression.AddXp(d, xp);
            if (up <= 0) return "";
            b.RefreshStats(0f);
            Sfx.Play2D(Sfx.LevelUp, 0.8f);
            string s = L.T("¡") + d.DisplayName + L.T(" sube a Nv ") + d.level + "!";
            if (d.level >= Progression.MaxLevel(d)) s += L.T(" Llegó a su tope: purifica su núcleo en el hangar.");
            return s + " ";
        }

        /// <summary>Recompensa de un jefe o un evento: se aplican la economía y el botín del comandante.</summary>
        public void GrantReward(int credits, int scrap, int fragments, string msg)
        {
            PlayerProfile p = Profile;
            if (p == null) return;
            float boss = Commander.BossLootMult(p);
            int cr = Econ.Cr(Mathf.RoundToInt(credits * boss));
            int sc = Econ.Sc(Mathf.RoundToInt(scrap * boss));
            int fr = Econ.Fr(fragments);
            p.credits += cr;
            p.scrap += sc;
            p.fragments += fr;
            string got = "+" + cr + " cr" + (sc > 0 ? ", +" + sc + L.T(" chatarra") : "") + (fr > 0 ? ", +" + fr + L.T(" fragmentos") : "");
            Toast(string.IsNullOrEmpty(msg) ? got : msg + "  " + got, 7f);
            Sfx.Play2D(Sfx.Coin, 1f);
            Achievements.CheckAll(this);
            Save();
        }

        /// <summary>Material de bioma (0 ámbar, 1 magma, 2 hielo) de una veta, un cofre o un jefe.</summary>
        public void AddBiomeMat(int mat, int amount, string source)
        {
            PlayerProfile p = Profile;
            if (p == null || mat < 0 || mat >= BiomeMats.Count || amount <= 0) return;
            BiomeMats.Ensure(p);
            int n = Mathf.Max(1, Econ.Mat(amount));
            // El dron Recolector a veces trae uno más.
            bool drone = DroneSystem.ExtraMatRoll(p);
            if (drone) n++;
            p.mats[mat] += n;
            Toast("+" + n + " " + BiomeMats.Names[mat] + (string.IsNullOrEmpty(source) ? "" : " (" + source + (drone ? L.T(", +1 del dron") : "") + ")"), 3f);
        }

        // ============================ Bestiario ============================

        /// <summary>Las salvajes que el jugador tiene cerca quedan avistadas en el bestiario.</summary>
        void LookAround()
        {
            if (Spawner == null) return;
            PlayerProfile p = Profile;
            Vector3 at = PlayerPosition;
            List<BestiaryEntry> fresh = null;
            foreach (BeastController b in Spawner.All())
            {
                if (b == null || !b.IsAlive || b.team != Team.Wild || b.Hidden) continue;
                if ((b.transform.position - at).sqrMagnitude > 45f * 45f) continue;
                BestiaryEntry e = Bestiary.Get(p, b.data.speciesId, true);
                if (e.seen) continue;
                e.seen = true;
                if (fresh == null) fresh = new List<BestiaryEntry>();
                fresh.Add(e);
            }
            if (fresh == null) return;
            foreach (BestiaryEntry e in fresh) Bestiary.Claim(this, e, NewSpecies(e));
            Save();
        }
    }
}
