using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// La bestia desplegada, el piloto y las compañeras: subir y bajar, desplegar y guardar,
    /// la party, el escudo de novato, el kit de campo y la reparación fuera de pelea.
    /// </summary>
    public partial class GameManager : MonoBehaviour
    {
        /// <summary>La bestia del jugador en el campo (pilotada o esperando), o null.</summary>
        public BeastController Deployed { get; private set; }
        public PilotController Pilot { get; private set; }
        /// <summary>El piloto va a bordo de la bestia desplegada.</summary>
        public bool Piloting { get; private set; }
        public readonly List<BeastController> Companions = new List<BeastController>();

        /// <summary>Presentación de una bestia recién llegada (nombre grande y «[F] Súbete»).</summary>
        public BeastController IntroBeast;
        public float IntroUntil;

        /// <summary>Estilos de «Desplegar party» (el hangar los traduce).</summary>
        public static readonly string[] AutoPartyModes = { "Las más fuertes", "Variada", "Para entrenar" };

        /// <summary>Usos del kit de campo en esta salida (se recarga en el hangar).</summary>
        int fieldKits;
        /// <summary>«Sin baja» y «Sin límite» ya se usaron en esta salida.</summary>
        bool noFallUsed, noLimitUsed;
        /// <summary>Hasta cuándo pega más la manada porque cayó una compañera («Unidas»).</summary>
        float unitedUntil;

        // ============================ Novato ============================

        /// <summary>Jugador nuevo hasta cumplir «Prueba de campo», la segunda misión.</summary>
        public bool Novice
        {
            get
            {
                PlayerProfile p = Profile;
                if (p == null) return false;
                return p.storyStep == 0 || (p.storyStep == 1 && !(p.story != null && p.story.complete));
            }
        }

        /// <summary>
        /// The first blow that would knock out a novice's deployed beast leaves it at 30% with
        /// 3 s of invulnerability, once per profile.
        /// </summary>
        public float NoviceShield(BeastController b, float hp)
        {
            PlayerProfile p = Profile;
            if (hp > 0f || b == null || b != Deployed || p == null || !Novice || p.noviceShieldUsed) return hp;
            p.noviceShieldUsed = true;
            b.GiveInvulnerable(3f);
            Effects.Ring(b.transform.position + Vector3.up, 6f * b.Size, new Color(1f, 0.8f, 0.3f), 24);
            ShowBigNotice(L.T("¡CASI CAE!"), L.T("Escudo de novato: ") + b.data.DisplayName
                + L.T(" se salvó con 30% de vida y 3 s sin daño. Aléjate de la pelea: fuera de combate se repara sola."),
                new Color(1f, 0.75f, 0.25f), 4f);
            Sfx.Play2D(Sfx.Special, 1f);
            Save();
            return b.stats.maxHp * 0.3f;
        }

        /// <summary>
        /// Kit de campo del Mecánico: al bajar de 25% la bestia se repara sola un 30% (más con los
        /// rangos), unas pocas veces por salida; con «Reparar compañera», también las compañeras.
        /// </summary>
        public float FieldRepair(BeastController b, float hp)
        {
            PlayerProfile p = Profile;
            if (p == null || b == null || hp >= b.stats.maxHp * 0.25f) return hp;
            bool ours = b == Deployed || (Companions.Contains(b) && Commander.Has(p, "mc_kitmanada"));
            int uses = Commander.KitUses(p);
            if (ours && fieldKits < uses)
            {
                fieldKits++;
                hp = Mathf.Max(hp, 0f) + b.stats.maxHp * Commander.KitAmount(p);
                Effects.Ring(b.transform.position + Vector3.up, 4f * b.Size, new Color(0.5f, 1f, 0.6f), 18);
                Toast(L.T("Kit de campo: ") + b.data.DisplayName + L.T(" se reparó sola (quedan ") + (uses - fieldKits) + L.T(" usos en esta salida)."), 4f);
                // «Brigada»: la manada cercana recupera también.
                foreach (BeastController c in PartyMembers())
                    if (c != b && NearYou(c)) c.Heal(Commander.Value(p, "mc_brigada"));
            }
            // «Sin baja»: la primera caída de la salida se levanta con 25%.
            if (hp <= 0f && b == Deployed && !noFallUsed && Commander.Has(p, "mc_sinbaja"))
            {
                noFallUsed = true;
                hp = b.stats.maxHp * 0.25f;
                ShowBigNotice(L.T("¡SIN BAJA!"), L.F("{0} se levantó con 25% de vida.", b.data.DisplayName), new Color(0.5f, 0.8f, 1f), 3f);
            }
            return hp;
        }

        /// <summary>La bestia está a 40 m o menos del jugador (los nodos de manada del comandante).</summary>
        bool NearYou(BeastController b) => b != null && (b.transform.position - PlayerPosition).sqrMagnitude <= 40f * 40f;

        /// <summary>
        /// Cada segundo: «Aura de taller» repara a las compañeras cercanas fuera de combate y
        /// «Arenga» les da energía mientras dura tu Sobrecarga.
        /// </summary>
        void PackTick()
        {
            PlayerProfile p = Profile;
            bool overdrive = Deployed != null && Deployed.OverdriveTime > 0f;
            foreach (BeastController c in Companions)
            {
                if (c == null || !c.IsAlive) continue;
                if (NearYou(c) && OutOfCombat(c)) c.Heal(Commander.Value(p, "mc_aura"));
                if (overdrive) c.AddEnergy(Commander.Value(p, "ta_arenga"));
            }
        }

        /// <summary>Fuera de pelea: sin disparos del jugador en 3 s ni golpes a esta bestia en 4 s.</summary>
        static bool OutOfCombat(BeastController b) => Time.time - BeastController.LastPlayerShot >= 3f && Time.time - b.LastHurtTime >= 4f;

        /// <summary>Fuera de pelea (sin golpes ni disparos recientes) la party se repara poco a poco.</summary>
        void SelfRepair(float dt)
        {
            if (InArena) return;
            foreach (BeastController b in PartyMembers())
            {
                if (b.hp >= b.stats.maxHp || !OutOfCombat(b)) continue;
                b.Heal(0.04f * dt);
            }
        }

        // ============================ Subir y bajar ============================

        /// <summary>El piloto sube a la bestia desplegada (VideoTour lo llama por reflexión).</summary>
        void Board()
        {
            if (Deployed == null || !Deployed.IsAlive || Piloting) return;
            Piloting = true;
            Deployed.IsPiloted = true;
            Deployed.input.Clear();
            IntroBeast = null;
            CancelTame(null);
            if (Pilot != null) Pilot.gameObject.SetActive(false);
            FollowDeployed();
            Sfx.Play2D(Sfx.Click, 0.8f);
        }

        /// <summary>El piloto baja al lado de su bestia (VideoTour lo llama por reflexión).</summary>
        void Unboard()
        {
            if (!Piloting) return;
            Piloting = false;
            CancelTame(null);
            BeastController b = Deployed;
            if (b != null)
            {
                b.IsPiloted = false;
                b.input.Clear();
            }
            if (Pilot != null)
            {
                Pilot.gameObject.SetActive(true);
                if (b != null)
                {
                    Vector3 side = b.transform.right;
                    side.y = 0f;
                    if (side.sqrMagnitude < 0.01f) side = Vector3.right;
                    Vector3 at = b.transform.position + side.normalized * (b.Radius + 1.5f);
                    // Lejos del mapa (lugares aparte) el suelo es el de la bestia, no el del terreno.
                    at.y = InArena ? b.transform.position.y + 0.3f : GroundHeight(at) + 0.3f;
                    Vector3 fwd = b.transform.forward;
                    fwd.y = 0f;
                    Pilot.Teleport(at, fwd.sqrMagnitude > 0.01f ? Quaternion.LookRotation(fwd) : Quaternion.identity);
                }
            }
            FollowPilot();
        }

        void FollowPilot()
        {
            if (Cam != null && Pilot != null) Cam.SetTarget(Pilot.transform, 6f, 1.6f, 2.5f, 14f);
        }

        void FollowDeployed()
        {
            BeastController b = Deployed;
            if (Cam != null && b != null)
                Cam.SetTarget(b.transform, 6f + b.Height * 1.4f, b.Height * 0.9f, b.Radius + 2.5f, 30f + b.Height * 2f);
        }

        // ============================ Desplegar y guardar ============================

        /// <summary>
        /// Puts a beast on the field: at the hangar pad, or at the player with board (and then the
        /// pilot gets on). The one out before goes back to the hangar; it becomes the active beast.
        /// </summary>
        public void Deploy(BeastData d, bool board)
        {
            PlayerProfile p = Profile;
            if (d == null || p == null || !p.beasts.Contains(d)) return;
            if (d.hpFraction <= 0.001f) { Toast(d.DisplayName + L.T(" está inutilizada: repárala en el hangar."), 4f); return; }
            if (Expeditions.IsAway(p, d)) { Toast(d.DisplayName + L.T(" está de expedición."), 3f); return; }
            if (d.onRanch) { Toast(d.DisplayName + L.T(" está en el rancho: sácala allí primero."), 3f); return; }
            if (Deployed != null && Deployed.data == d)
            {
                if (board) Board();
                return;
            }
            Vector3 pos;
            Quaternion rot;
            if (board || InArena)
            {
                BeastController old = Deployed;
                Transform from = old != null ? old.transform : Pilot != null ? Pilot.transform : null;
                pos = from != null ? from.position : World.padPos;
                rot = from != null ? Quaternion.Euler(0f, from.eulerAngles.y, 0f) : World.padRotation;
                pos.y = (InArena ? pos.y : GroundHeight(pos)) + 0.5f;
            }
            else
            {
                pos = World.padPos + Vector3.up * 0.5f;
                rot = World.padRotation;
            }
            bool wasPiloting = Piloting;
            if (Deployed != null) Recall(true);
            // Una bestia no va a la vez desplegada y de compañera.
            if (p.IsCompanion(d.uid)) { p.RemoveCompanionUid(d.uid); Guilds.OnCompanionRemoved(p); }
            p.activeBeastUid = d.uid;
            BeastController b = BeastController.Spawn(d, Team.Player, pos, rot);
            b.Died += OnDeployedDied;
            Deployed = b;
            fieldKits = 0;
            noFallUsed = noLimitUsed = false;
            if (board || (wasPiloting && InArena)) Board();
            SyncCompanions();
            Save();
        }

        /// <summary>«Guardar en hangar»: la bestia desplegada (y su party) vuelve al hangar.</summary>
        public void Recall(bool quiet)
        {
            if (Deployed == null) return;
            if (Piloting) Unboard();
            BeastData d = Deployed.data;
            Destroy(Deployed.gameObject);
            Deployed = null;
            CancelTame(null);
            IntroBeast = null;
            SyncCompanions();
            if (!quiet) Toast(d.DisplayName + L.T(" volvió al hangar."), 3f);
            Save();
        }

        /// <summary>Liberar: la bestia se va al mundo y deja chatarra (10 por nivel).</summary>
        public void ReleaseBeast(BeastData d)
        {
            PlayerProfile p = Profile;
            if (p == null || d == null || !p.beasts.Contains(d) || p.beasts.Count <= 1) return;
            if (Expeditions.IsAway(p, d)) { Toast(d.DisplayName + L.T(" está de expedición."), 3f); return; }
            if (Deployed != null && Deployed.data == d) Recall(true);
            if (p.IsCompanion(d.uid)) { p.RemoveCompanionUid(d.uid); Guilds.OnCompanionRemoved(p); }
            int scrap = 10 * d.level;
            p.beasts.Remove(d);
            p.scrap += scrap;
            if (p.activeBeastUid == d.uid) p.activeBeastUid = p.beasts[0].uid;
            if (p.displayBeastUid == d.uid) p.displayBeastUid = "";
            if (p.awakenUid == d.uid) p.awakenUid = "";
            SyncCompanions();
            Sfx.Play2D(Sfx.Coin, 0.6f);
            Toast(L.T("Liberaste a ") + d.DisplayName + ": +" + scrap + L.T(" chatarra."), 4f);
            Save();
        }

        // ============================ Compañeras ============================

        /// <summary>La bestia desplegada y las compañeras vivas.</summary>
        public List<BeastController> PartyMembers()
        {
            var l = new List<BeastController>();
            if (Deployed != null && Deployed.IsAlive) l.Add(Deployed);
            foreach (BeastController c in Companions) if (c != null && c.IsAlive) l.Add(c);
            return l;
        }

        public int CompanionIndex(BeastController b)
        {
            return Companions.IndexOf(b);
        }

        public BeastController CompanionOf(BeastData d)
        {
            foreach (BeastController c in Companions) if (c != null && c.data == d) return c;
            return null;
        }

        /// <summary>Puesto de la compañera i detrás del jugador: de dos en dos, a izquierda y derecha.</summary>
        public static Vector3 CompanionSlotOffset(int index, Vector3 fwd, Vector3 right, float spacing)
        {
            int row = index / 2;
            float side = index % 2 == 0 ? -1f : 1f;
            return -fwd * spacing * (0.8f + 0.9f * row) + right * side * spacing * (0.7f + 0.3f * row);
        }

        /// <summary>Tras un viaje o al entrar a un sitio: cada compañera a su puesto junto al jugador.</summary>
        public void PlaceCompanionNearPlayer()
        {
            Vector3 lead = PlayerPosition;
            Transform lt = Piloting && Deployed != null ? Deployed.transform : Pilot != null ? Pilot.transform : null;
            Vector3 fwd = lt != null ? lt.forward : Vector3.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            for (int i = 0; i < Companions.Count; i++)
            {
                BeastController c = Companions[i];
                if (c == null || !c.IsAlive) continue;
                Vector3 at = lead + CompanionSlotOffset(i, fwd, right, 8f + c.Radius * 2f);
                at.y = (InArena ? lead.y : GroundHeight(at)) + 1f;
                c.TeleportTo(at, Quaternion.LookRotation(fwd));
            }
        }

        /// <summary>«Llevar de compañera»: entra en la party si cabe.</summary>
        public void SetCompanion(BeastData d)
        {
            PlayerProfile p = Profile;
            if (p == null || d == null || !p.beasts.Contains(d) || p.IsCompanion(d.uid)) return;
            if (Deployed != null && Deployed.data == d) { Toast(d.DisplayName + L.T(" ya está desplegada."), 3f); return; }
            if (d.hpFraction <= 0.001f) { Toast(d.DisplayName + L.T(" está inutilizada: repárala primero."), 3f); return; }
            if (d.onRanch || Expeditions.IsAway(p, d)) { Toast(d.DisplayName + L.T(" no está en el hangar."), 3f); return; }
            int slots = Guilds.CompanionSlots(p);
            if (p.companionUids.Count >= slots) { Toast(L.T("La party está llena (") + slots + L.T(" compañeras). ") + Guilds.NextSlotText(p), 4f); return; }
            p.companionUids.Add(d.uid);
            p.NormalizeCompanions();
            SyncCompanions();
            Toast(d.DisplayName + L.T(" va ahora en tu party."), 3f);
            Save();
        }

        public void RemoveCompanion(BeastData d)
        {
            PlayerProfile p = Profile;
            if (p == null || d == null || !p.IsCompanion(d.uid)) return;
            p.RemoveCompanionUid(d.uid);
            Guilds.OnCompanionRemoved(p);
            SyncCompanions();
            Toast(d.DisplayName + L.T(" dejó la party."), 3f);
            Save();
        }

        public void ClearCompanion()
        {
            PlayerProfile p = Profile;
            if (p == null) return;
            p.ClearCompanions();
            Guilds.OnCompanionRemoved(p);
            SyncCompanions();
            Save();
        }

        /// <summary>
        /// «Desplegar party»: elige hasta count compañeras según el estilo (0 las de más nivel,
        /// 1 de arquetipos distintos, 2 las de menos nivel para entrenarlas) y saca a la activa.
        /// </summary>
        public void AutoParty(int count, int mode)
        {
            PlayerProfile p = Profile;
            if (p == null) return;
            BeastData active = p.ActiveBeast;
            if (Deployed == null && active != null && active.hpFraction > 0.001f) Deploy(active, false);
            BeastData lead = Deployed != null ? Deployed.data : active;
            var pool = new List<BeastData>();
            foreach (BeastData b in p.beasts)
                if (b != lead && b.hpFraction > 0.001f && !b.onRanch && !Expeditions.IsAway(p, b)) pool.Add(b);
            if (mode == 2) pool.Sort((a, b) => a.level.CompareTo(b.level));
            else pool.Sort((a, b) => b.level.CompareTo(a.level));
            count = Mathf.Clamp(count, 0, Guilds.CompanionSlots(p));
            var pick = new List<BeastData>();
            if (mode == 1)
            {
                // Primero una de cada arquetipo que aún no esté en el equipo; luego las de más nivel.
                var used = new HashSet<BeastController.Archetype>();
                if (lead != null) used.Add(BeastController.ArchetypeOf(lead.speciesId));
                foreach (BeastData b in pool)
                    if (pick.Count < count && used.Add(BeastController.ArchetypeOf(b.speciesId))) pick.Add(b);
            }
            foreach (BeastData b in pool) if (pick.Count < count && !pick.Contains(b)) pick.Add(b);
            p.ClearCompanions();
            foreach (BeastData b in pick) p.companionUids.Add(b.uid);
            p.NormalizeCompanions();
            Guilds.OnCompanionRemoved(p);
            SyncCompanions();
            if (pick.Count == 0) Toast(L.T("No hay bestias sanas en el hangar para la party."), 3f);
            else
            {
                string names = "";
                foreach (BeastData b in pick) names += (names.Length > 0 ? ", " : "") + b.DisplayName;
                Toast(L.T("Party (") + L.T(AutoPartyModes[Mathf.Clamp(mode, 0, AutoPartyModes.Length - 1)]) + "): " + names + ".", 4f);
            }
            Save();
        }

        /// <summary>
        /// Keeps the companions on the field in step with the profile: they go out while a beast is
        /// deployed (and no solo exam is running), healthy and not on the ranch or an expedition.
        /// </summary>
        void SyncCompanions()
        {
            PlayerProfile p = Profile;
            var want = new List<BeastData>();
            if (p != null && !InTitle && Deployed != null && !DungeonSystem.ExamNoCompanions && !TowerSystem.SoloTrial)
                foreach (BeastData d in p.CompanionList())
                    if (d != Deployed.data && d.hpFraction > 0.001f && !d.onRanch && !Expeditions.IsAway(p, d)) want.Add(d);
            for (int i = Companions.Count - 1; i >= 0; i--)
            {
                BeastController c = Companions[i];
                if (c == null || !c.IsAlive) { Companions.RemoveAt(i); continue; }
                if (!want.Contains(c.data)) { Destroy(c.gameObject); Companions.RemoveAt(i); }
            }
            foreach (BeastData d in want) if (CompanionOf(d) == null) SpawnCompanion(d);
            // Academias: cuantas más compañeras en el campo, menos pega cada una; los nodos del
            // comandante suman según lo cerca que estén y lo que pase.
            float mult = Guilds.Enabled ? Guilds.CompanionDamageMult(Companions.Count) : 1f;
            bool overdrive = Deployed != null && Deployed.OverdriveTime > 0f;
            foreach (BeastController c in Companions)
            {
                bool nearBeast = Deployed != null && (c.transform.position - Deployed.transform.position).sqrMagnitude <= 40f * 40f;
                bool nearYou = NearYou(c);
                c.cmdDamageMult = mult * (1f + (nearBeast ? Commander.Value(p, "do_alfa") : 0f) + (nearYou ? Commander.Value(p, "do_formacion") : 0f)
                    + (Time.time < unitedUntil ? Commander.Value(p, "do_unidas") : 0f) + (overdrive ? Commander.Value(p, "ta_compartida") : 0f));
                c.cmdDamageTaken = 1f - Commander.Value(p, "do_guardia") - (nearYou ? Commander.Value(p, "do_formacion") : 0f);
            }
        }

        void SpawnCompanion(BeastData d)
        {
            Vector3 lead = PlayerPosition;
            Transform lt = Piloting && Deployed != null ? Deployed.transform : Pilot != null ? Pilot.transform : null;
            Vector3 fwd = lt != null ? lt.forward : Vector3.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();
            Vector3 at = lead + CompanionSlotOffset(Companions.Count, fwd, Vector3.Cross(Vector3.up, fwd), 10f);
            at.y = (InArena ? lead.y : GroundHeight(at)) + 1f;
            BeastController b = BeastController.Spawn(d, Team.Player, at, Quaternion.LookRotation(fwd));
            b.gameObject.AddComponent<CompanionAI>();
            b.Died += OnCompanionDied;
            Companions.Add(b);
        }

        // ============================ Caídas ============================

        /// <summary>La bestia desplegada cayó: el piloto queda a pie y hay que repararla en el hangar.</summary>
        void OnDeployedDied(BeastController b, object source)
        {
            if (b == null || b != Deployed) return;
            bool away = InArena;
            if (Piloting) Unboard();
            Deployed = null;
            CancelTame(null);
            IntroBeast = null;
            // Caer en un lugar aparte devuelve al piloto al pueblo.
            if (away && Pilot != null) Pilot.Teleport(NearTerminal(), Quaternion.identity);
            if (Rivals != null) Rivals.OnPlayerDefeated(this);
            Durability.Wear(this, b.data, Durability.PerKnockout);
            string sub = L.T("Llévala a la terminal del hangar para repararla.")
                + (FirstRepairFree(b.data) ? L.T(" La primera reparación es gratis.") : "");
            ShowBigNotice(L.T("¡") + b.data.DisplayName.ToUpper() + L.T(" CAYÓ!"), sub, new Color(1f, 0.35f, 0.3f), 5f);
            Sfx.Play2D(Sfx.Explosion, 0.7f);
            // The companions go back on the next sync: this runs inside TakeDamage, maybe in the
            // middle of someone's loop over Companions.
            Save();
        }

        void OnCompanionDied(BeastController b, object source)
        {
            if (b == null || b.data == null) return;
            unitedUntil = Time.time + 10f;
            Durability.Wear(this, b.data, Durability.PerKnockout);
            Toast(b.data.DisplayName + L.T(" quedó fuera de combate: repárala en el hangar."), 4f);
            Save();
        }

        /// <summary>El piloto a pie cayó: lo atienden en el pueblo.</summary>
        public void OnPilotDied()
        {
            if (Pilot == null) return;
            Pilot.Revive();
            Pilot.Teleport(NearTerminal(), Quaternion.identity);
            ShowBigNotice(L.T("TE DESMAYASTE"), L.T("Te llevaron de vuelta al pueblo. A pie eres frágil: súbete a tu bestia [F]."),
                new Color(1f, 0.45f, 0.35f), 4f);
        }

        /// <summary>Un sitio en el suelo entre la terminal y la plataforma.</summary>
        Vector3 NearTerminal()
        {
            Vector3 to = World.padPos - World.terminalPos;
            to.y = 0f;
            Vector3 at = World.terminalPos + (to.sqrMagnitude > 0.01f ? to.normalized : Vector3.forward) * 3f;
            at.y = GroundHeight(at) + 0.3f;
            return at;
        }

        // ============================ Avisos de la bestia ============================

        public void OnOverdriveStarted(BeastController b)
        {
            Guilds.Track(this, Guilds.Task.Overdrive);
            ThirdPersonCamera.Shake(0.25f, 0.4f);
            // «Asalto combinado»: la manada entra también en Sobrecarga.
            float s = Commander.Value(Profile, "ta_asalto");
            if (b == Deployed && s > 0f) foreach (BeastController c in Companions) c.StartOverdrive(s);
        }

        public void OnOverdriveEnded(BeastController b)
        {
            if (b == Deployed && Piloting) Toast(L.T("La sobrecarga terminó."), 2f);
            if (b != Deployed) return;
            PlayerProfile p = Profile;
            // «Golpe final»: una onda de daño alrededor, como el aterrizaje de un salto.
            if (Commander.Has(p, "ta_onda"))
            {
                CombatUtil.AreaDamage(b.transform.position + Vector3.up, 7f * b.Size, 85f * b.stats.firepower * b.stats.specialMult, b.team, b, null, false, DamageType.Neutral);
                Effects.Ring(b.transform.position, 8f * b.Size, new Color(1f, 0.45f, 0.4f), 24);
            }
            // «Sin límite»: una vez por salida, la Sobrecarga se recarga al instante.
            if (!noLimitUsed && Commander.Has(p, "ta_sinlimite"))
            {
                noLimitUsed = true;
                b.ResetOverdriveCooldown();
                Toast(L.T("Sin límite: la Sobrecarga ya está lista otra vez."), 3f);
            }
        }

        /// <summary>Una pieza forjada se rompió y se quitó: la bestia en el campo rehace sus stats.</summary>
        public void OnEquipmentBroken(BeastData d)
        {
            RefreshField(d);
        }

        public void OnTalentsChanged(BeastData d)
        {
            RefreshField(d);
            Save();
        }

        /// <summary>El árbol del comandante cambió: toda la party rehace sus stats.</summary>
        public void OnCommanderChanged()
        {
            foreach (BeastController b in PartyMembers()) b.RefreshStats(0f);
        }

        void RefreshField(BeastData d)
        {
            if (d == null) return;
            foreach (BeastController b in PartyMembers()) if (b.data == d) b.RefreshStats(0f);
        }
    }
}
