using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// Los mandos que lee el centro del juego (la lista está en la ayuda de F1 del HUD) y el
    /// letrero de lo que se puede hacer aquí. Todo pasa por GInput, así que el piloto automático
    /// (BotInput) los maneja por el mismo camino.
    /// </summary>
    public partial class GameManager : MonoBehaviour
    {
        /// <summary>Distancia extra, más allá del radio de la bestia, para subirse con F.</summary>
        const float MountReach = 4f;

        /// <summary>Lo que hace E aquí (el mismo orden que el letrero).</summary>
        System.Action interact;

        // ============================ Letrero ============================

        /// <summary>Rebuilds Prompt and the action of E from where the player stands.</summary>
        void BuildPrompt()
        {
            interact = null;
            if (!InputEnabled) { Prompt = null; return; }
            string e = InteractPrompt();
            string f = null;
            if (!Piloting && Deployed != null && Deployed.IsAlive && NearDeployed())
                f = L.T("[F] Subir a ") + Deployed.data.DisplayName;
            string t = null;
            if (Piloting && TameTarget == null && tameSeen != null)
                t = L.T("[T] Mantén para domar a ") + tameSeen.species.name;
            string s = e;
            if (f != null) s = s != null ? s + "   ·   " + f : f;
            if (t != null) s = s != null ? s + "   ·   " + t : t;
            Prompt = s;
        }

        /// <summary>Letrero de E y, en interact, lo que hará.</summary>
        string InteractPrompt()
        {
            // Lugares aparte: cada uno dice su salida (la mazmorra atiende su propia E).
            if (InDungeon) return Dungeon.Prompt(this);
            if (InTower) { interact = () => Tower.HandleInteract(this); return Tower.Prompt(this); }
            if (InSky)
            {
                if (Sky.NearExit(this)) interact = () => Sky.Exit(this, true);
                return Sky.Prompt(this);
            }
            RegionInstance reg = Region;
            if (reg != null)
            {
                if (reg.NearExit(this)) interact = () => reg.Exit(this, true);
                return reg.Prompt(this);
            }
            if (Arena != null && Arena.Active)
            {
                if (!Arena.BetweenWaves) return null;
                interact = () => Arena.End(true);
                return L.T("[E] Salir de la arena con lo ganado");
            }

            Vector3 pos = PlayerPosition;
            // La terminal del hangar: a pie, a su lado; montado, al alcance de la bestia.
            float reach = Piloting && Deployed != null ? Deployed.Radius + 5f : 3.5f;
            if (Flat(pos - World.terminalPos) < reach)
            {
                interact = OpenHangar;
                return L.T("[E] Abrir el hangar");
            }
            if (Missions != null && Missions.Near != MissionSystem.Talker.None)
            {
                MissionSystem.Talker who = Missions.Near;
                interact = () => OpenDialog(who);
                return who == MissionSystem.Talker.Commander ? L.T("[E] Hablar con ") + Story.GiverName : L.T("[E] Leer el ") + Story.BoardName;
            }
            if (Villagers != null && Villagers.NearIndex >= 0)
            {
                int i = Villagers.NearIndex;
                interact = () => Villagers.Open(this, i);
                return L.T("[E] Hablar con ") + VillagerSystem.All[i].name;
            }
            if (Camps != null && Camps.NearIndex >= 0)
            {
                int i = Camps.NearIndex;
                interact = () => Camps.Open(this, i);
                return L.T("[E] Comerciar con ") + CampSystem.Merchants[i];
            }
            if (Ranch != null && Ranch.Near)
            {
                interact = () => Ranch.Open(this);
                return L.T("[E] Rancho: hablar con ") + L.T(RanchSystem.Keeper);
            }
            if (RankCamp != null && RankCamp.Near)
            {
                interact = () => RankCamp.Open(this);
                return L.T("[E] Campo de pruebas (rangos)");
            }
            if (Races != null)
            {
                string r = Races.Prompt();
                if (r != null) { interact = Races.StartNearest; return r; }
            }
            if (Dungeon != null)
            {
                string d = Dungeon.PortalPrompt();
                if (d != null) { interact = () => Dungeon.Open(this); return d; }
            }
            if (Tower != null && Tower.NearPortal) { interact = Tower.Enter; return Tower.Prompt(this); }
            if (Sky != null && Sky.NearPortal) { interact = Sky.Enter; return Sky.Prompt(this); }
            foreach (RegionInstance ri in Regions)
            {
                if (ri == null || !ri.NearPortal) continue;
                interact = ri.Enter;
                return ri.Prompt(this);
            }
            return null;
        }

        static float Flat(Vector3 v)
        {
            v.y = 0f;
            return v.magnitude;
        }

        /// <summary>El piloto a pie está al lado de su bestia (en el plano, y no muy por encima o debajo).</summary>
        bool NearDeployed()
        {
            if (Pilot == null || Deployed == null) return false;
            Vector3 d = Deployed.transform.position - Pilot.transform.position;
            return Flat(d) < Deployed.Radius + MountReach && Mathf.Abs(d.y) < Deployed.Height + 3f;
        }

        // ============================ Teclas ============================

        void HandleKeys()
        {
            if (GInput.Down(GKey.Escape)) { Escape(); return; }
            // E o Esc cierran el panel que esté abierto (sus botones lo dicen: «Cerrar [E / Esc]»).
            if ((HangarOpen || DialogOpen) && !OptionsUI.IsOpen && GInput.Down(GKey.Interact))
            {
                if (HangarOpen) CloseHangar();
                else CloseDialog();
                return;
            }
            if (!InputEnabled)
            {
                if (Piloting && Deployed != null) Deployed.input.Clear();
                return;
            }
            // «Haz clic para volver al juego».
            if (Cursor.lockState != CursorLockMode.Locked && !TouchControls.Active && !ShowMap && GInput.ClickDown())
                SetCursorLocked(true);
            if (GInput.Down(GKey.Help)) ShowHelp = !ShowHelp;
            if (GInput.Down(GKey.Map)) ShowMap = !ShowMap;
            if (DebugKeys) DebugInput();

            if (GInput.Down(GKey.Interact) && interact != null) interact();
            else if (GInput.Down(GKey.Mount)) MountKey();
            else if (!Piloting && GInput.Down(GKey.Summon)) Summon();
            if (GInput.Down(GKey.Order)) NextCompanionMode();
            if (!Piloting || Deployed == null) return;
            // What E opened this frame stops the beast at once.
            if (InputEnabled) PilotBeast();
            else Deployed.input.Clear();
        }

        /// <summary>Esc cierra lo último abierto; si no hay nada, pausa con las opciones.</summary>
        void Escape()
        {
            if (OptionsUI.IsOpen) { OptionsUI.Close(); return; }
            // La foto y la guía atienden su propia salida.
            if (PhotoMode.Active || Tutorials.Showing) return;
            if (HangarOpen) { CloseHangar(); return; }
            if (DialogOpen) { CloseDialog(); return; }
            if (ShowMap) { ShowMap = false; return; }
            OptionsUI.Open(true);
        }

        /// <summary>F: subir a la bestia si está al lado; montado, bajar.</summary>
        void MountKey()
        {
            if (Piloting)
            {
                if (InArena) { Toast(L.T("Aquí no puedes bajarte de tu bestia."), 2.5f); return; }
                Unboard();
                return;
            }
            if (Deployed == null || !Deployed.IsAlive)
            {
                Toast(L.T("No tienes bestia desplegada."), 2.5f);
                return;
            }
            if (NearDeployed()) Board();
            else Toast(L.T("Tu bestia está lejos: llámala con C."), 2.5f);
        }

        /// <summary>C a pie: la bestia acude al lado del piloto (y sale del hangar si hace falta).</summary>
        void Summon()
        {
            if (InArena || Pilot == null) return;
            PlayerProfile p = Profile;
            if (Deployed == null)
            {
                BeastData a = p.ActiveBeast;
                if (a == null) { Toast(L.T("Aún no tienes bestia: cómprala en la terminal del hangar."), 3f); return; }
                if (a.hpFraction <= 0.001f) { Toast(a.DisplayName + L.T(" está inutilizada: repárala en la terminal del hangar."), 3f); return; }
                Deploy(a, false);
                if (Deployed == null) return;
            }
            Vector3 fwd = Pilot.transform.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();
            Vector3 at = Pilot.transform.position + fwd * (Deployed.Radius + 2.5f);
            at.y = GroundHeight(at) + 0.5f;
            Deployed.TeleportTo(at, Quaternion.LookRotation(-fwd));
            Effects.Ring(at, 3f + Deployed.Radius, new Color(0.4f, 0.9f, 1f), 20);
            Sfx.Play2D(Sfx.Special, 0.5f);
            Toast(Deployed.data.DisplayName + L.T(" acude a tu llamada."), 2.5f);
        }

        /// <summary>G: las compañeras cambian de puesto (seguir, atacar, defender).</summary>
        void NextCompanionMode()
        {
            PlayerProfile p = Profile;
            if (p.CompanionList().Count == 0) { Toast(L.T("No llevas compañeras (hangar → Garaje y party)."), 3f); return; }
            p.companionMode = (p.companionMode + 1) % 3;
            CompanionMode m = (CompanionMode)p.companionMode;
            Toast(L.T("Compañeras: ") + CompanionAI.ModeName(m) + " — " + CompanionAI.ModeDesc(m), 3f);
            Save();
        }

        /// <summary>Los mandos de la bestia pilotada, en su BeastInput de este fotograma.</summary>
        void PilotBeast()
        {
            BeastController b = Deployed;
            if (b == null) return;
            BeastInput inp = b.input;
            inp.move = CameraRelative(GInput.Move());
            inp.boost = GInput.HeldKey(GKey.Sprint);
            inp.jumpHeld = GInput.HeldKey(GKey.Jump);
            // One-shot flags are only set here; the beast clears them after its own update.
            if (GInput.Down(GKey.Jump)) inp.jump = true;
            if (GInput.Down(GKey.Special)) inp.special = true;
            if (GInput.Down(GKey.Ability2)) inp.ability2 = true;
            if (GInput.Down(GKey.Ability3)) inp.ability3 = true;
            if (GInput.Down(GKey.Overdrive)) inp.overdrive = true;
            if (GInput.Down(GKey.Dash)) inp.dash = true;
            // With the cursor free, the click only takes the mouse back (see HandleKeys).
            bool aimOk = Cursor.lockState == CursorLockMode.Locked || TouchControls.Active || BotInput.Active;
            inp.fire = aimOk && GInput.FireHeld();
            inp.block = GInput.BlockHeld();
            // Montado, C es el golpe cuerpo a cuerpo (mantenida, el cargado).
            inp.melee = GInput.HeldKey(GKey.Summon);
            if (BotInput.Active && BotInput.HasAim) { inp.aim = BotInput.Aim; inp.hasAim = true; }
            else if (Cam != null) { inp.aim = AimAssist.Resolve(this, Cam, b); inp.hasAim = true; }

            if (GInput.Down(GKey.Weapon1)) b.SwitchWeapon(0);
            if (GInput.Down(GKey.Weapon2))
            {
                if (b.HasSecondWeapon) b.SwitchWeapon(1);
                else Toast(L.T("Sin arma secundaria: ponle una en el Taller del hangar."), 2.5f);
            }
            if (GInput.Down(GKey.Combo))
            {
                string why;
                BeastController partner = BeastController.ComboPartner(this, out why);
                if (partner == null) Toast(why, 2.5f);
                else BeastController.DoCombo(this, b, partner);
            }
            // K: el Mecánico restaura en el campo las piezas forjadas gastadas.
            if (GInput.Down(GKey.Restore)) Durability.RestoreAll(this, false);
        }

        /// <summary>F2–F10 en el editor, para probar sin esperar.</summary>
        void DebugInput()
        {
            if (GInput.Down(GKey.DebugLeviathan) && Leviathan != null) Leviathan.ForceSoon();
            if (GInput.Down(GKey.DebugWeather) && ExtremeWeather.Instance != null) ExtremeWeather.Instance.DebugStart();
            if (GInput.Down(GKey.DebugDefense) && Defense != null) Defense.ForceSoon();
            if (GInput.Down(GKey.DebugStory) && Missions != null) Missions.DebugCompleteStory();
            if (GInput.Down(GKey.DebugLegend) && Legendaries != null) Legendaries.DebugSpawn();
            if (GInput.Down(GKey.DebugRival) && Rivals != null) Rivals.ForceSoon();
            if (GInput.Down(GKey.DebugTime) && SkySystem.Instance != null) SkySystem.Instance.DebugSkip();
            if (GInput.Down(GKey.DebugTitan) && Events != null) Events.ForceTitan();
            if (GInput.Down(GKey.DebugRich))
            {
                PlayerProfile p = Profile;
                p.credits += 50000;
                p.scrap += 2000;
                p.fragments += 100;
                p.ancientCores += 5;
                BiomeMats.Ensure(p);
                for (int i = 0; i < BiomeMats.Count; i++) p.mats[i] += 30;
                Toast(L.T("[Prueba] +50000 créditos, +2000 chatarra, +100 fragmentos, +5 núcleos y +30 de cada material."), 4f);
                Save();
            }
        }
    }
}
