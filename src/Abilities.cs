/*
 * Defines each species' abilities and the rule for unlocking each of the five catalogue positions,
 * and keeps a beast's three equipped slots as catalogue indices. It also holds display tables for
 * attack statuses, the shape of an achievement, and the paint names and colours with their unlock
 * check. SlotsOf rebuilds a beast's saved slot list whenever it does not hold exactly three
 * entries, and Assign edits that same list in place. Get and For turn a species id and an index
 * into an AbilityDef through a cache that Build fills once per id. Paints.Unlocked asks several
 * other systems in a fixed order and stops at the first one that grants the paint.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace MecaBestias
{
    /// <summary>Habilidades propias de cada especie (5 por especie, la 5ª pide
    /// Nv 25 y sincronía 100%). Los huecos equipados guardan el ÍNDICE: 0..4.
    /// Cada habilidad define con qué clase de efecto actúa.</summary>
    public static class Abilities
    {
        /// <summary>Habilidades por especie.</summary>
        public const int PerSpecies = 5;

        /// <summary>Huecos de habilidad equipables.</summary>
        public const int Slots = 3;

        /// <summary>Texto corto de cómo se desbloquea cada posición.</summary>
        public static string UnlockText(int i)
        {
            // The texts match the conditions in Unlocked case by case. Index 4, and any index
            // outside 0..4 (for example -1 or 9), falls to the default text.
            switch (i)
            {
                case 3: return L.T("sincronía 50%");
                case 2: return L.T("Nv 12");
                case 1: return L.T("Nv 5");
                case 0: return L.T("Nv 1");
                default: return L.T("Nv 25 y sincronía 100%");
            }
        }

        /// <summary>
        /// A null beast gives false for every index, even the always-available index 0. The default
        /// arm covers index 4 and any out-of-range index, and it needs both conditions. Example:
        /// level 30 with sync 60 unlocks indices 0 to 3 but not 4, while level 10 with sync 100
        /// unlocks 0, 1 and 3 but not 2 or 4.
        /// </summary>
        public static bool Unlocked(BeastData d, int i)
        {
            if (d == null) return false;
            switch (i)
            {
                case 0: return true;
                case 1: return d.level >= 5;
                case 2: return d.level >= 12;
                case 3: return d.sync >= 50f;
                default: return d.level >= 25 && d.sync >= 100f;
            }
        }

        /// <summary>Habilidades activas en los 3 huecos del equipo (posición del
        /// catálogo, 0..4). Si la guardada no tiene 3, recompone sola.</summary>
        public static List<int> SlotsOf(BeastData d)
        {
            // d itself is read with no null check, so callers must pass a beast. A missing list is
            // created and stored on the beast, which changes the beast's saved data.
            if (d.abilitySlots == null) d.abilitySlots = new List<int>();
            // Any count other than three, including the zero of a fresh list, clears the list and
            // rebuilds it. A list of exactly three is returned without checking what it holds.
            if (d.abilitySlots.Count != Slots)
            {
                d.abilitySlots.Clear();
                d.abilitySlots.Add(0);                                  // la de estrella, fija
                // The first pass adds unlocked indices in ascending order until the list holds
                // three. Example: level 12 with sync 0 gives [0,1,2].
                for (int i = 1; i < PerSpecies && d.abilitySlots.Count < Slots; i++)
                    if (Unlocked(d, i)) d.abilitySlots.Add(i);
                // The second pass tops the list up with indices not already present, whether or
                // not they are unlocked, so the rebuilt list always ends with three distinct
                // entries. Example: level 1 with sync 50 adds 3 in the first pass and 1 in the
                // second, giving [0,3,1]. Level 1 with sync 0 gives [0,1,2].
                for (int i = 1; i < PerSpecies && d.abilitySlots.Count < Slots; i++)
                    if (!d.abilitySlots.Contains(i)) d.abilitySlots.Add(i);
            }
            // The same list object stored on the beast is returned, so any change a caller makes
            // to it changes the beast's data. Assign depends on this.
            return d.abilitySlots;
        }

        /// <summary>Mete la habilidad i en el hueco "slot"; si ya estaba en otro
        /// hueco, ambas intercambian (no se puede repetir).</summary>
        public static void Assign(BeastData d, int slot, int i)
        {
            List<int> s = SlotsOf(d);
            // This checks whether ability i is already equipped somewhere, so that no index
            // appears twice.
            int old = s.IndexOf(i);
            // When i is already equipped, the ability now in the target slot moves to i's old
            // slot, so the two swap places. Example: s=[0,1,2] and Assign(d, 1, 2) gives old=2,
            // s[2]=1, s[1]=2, so the list becomes [0,2,1]. If old equals slot the list is
            // unchanged. If i was not equipped, the slot's previous ability is simply replaced.
            if (old >= 0) s[old] = s[slot];
            // slot must be 0..2, or the List indexer throws ArgumentOutOfRangeException. Assign
            // does not check Unlocked, so locked indices can be placed here.
            s[slot] = i;
        }

        public static AbilityDef Get(SpeciesDef sp, int i)
        {
            // A null species is looked up under the empty id, which Build handles in its default
            // arm.
            AbilityDef[] all = For(sp != null ? sp.id : "");
            // The index is clamped into the array rather than rejected. Every array Build returns
            // has five entries, so -1 reads entry 0 and 7 reads entry 4.
            return all[Mathf.Clamp(i, 0, all.Length - 1)];
        }

        /// <summary>Todas las habilidades de una especie (por id). Se cachea.</summary>
        public static AbilityDef[] For(string id)
        {
            AbilityDef[] a;
            // A null id is stored and found under the empty-string key, so For(null) and For("")
            // share one entry.
            if (cache.TryGetValue(id ?? "", out a)) return a;
            // Build receives the original id, which may be null. A null string matches no case in
            // the switch and falls to its default arm.
            a = Build(id);
            cache[id ?? ""] = a;
            // Later calls return this same array instance. Any change a caller makes to an array
            // element or to an AbilityDef inside it is seen by every later caller for that
            // species.
            return a;
        }

        /// <summary>
        /// Keyed by species id and filled lazily by For. Nothing shown removes entries, so each
        /// species is built at most once per run.
        /// </summary>
        static readonly Dictionary<string, AbilityDef[]> cache = new Dictionary<string, AbilityDef[]>();

        // nombre, tipo y frase corta: el resto va en los campos
        static AbilityDef A(string name, AbilityKind kind, string desc)
            => new AbilityDef { name = name, kind = kind, desc = desc };

        /// <summary>Cada habilidad explica el EFECTO concreto (porcentaje y
        /// duración) en el campo desc.</summary>
        static AbilityDef[] Build(string id)
        {
            // The species lookup may return null. In that case the Legacy ability falls back to a
            // generic name and an empty description.
            SpeciesDef sp = Catalog.GetSpecies(id);
            // The Legacy ability wraps the species' own special move and is always entry 0. This
            // matches SlotsOf, which pins index 0 into the first slot.
            AbilityDef leg = new AbilityDef
            {
                name = sp != null ? sp.specialName : L.T("Especial"), kind = AbilityKind.Legacy,
                desc = sp != null ? sp.specialDesc : "",
                energy = 30f, cooldown = 8f
            };
            // Each named case returns exactly five entries: the Legacy one plus four species
            // abilities at indices 1 to 4. The positions line up with the unlock rules in
            // Unlocked, so reordering entries changes which ability needs which level or sync.
            switch (id)
            {
                // Many descriptions repeat numbers held in the fields. Here Rastreo's value 0.15
                // and duration 10 appear in the text as +15% and 10 s. Editing a field without
                // editing its text makes the two disagree.
                case "colmillo":
                    return new[] {
                        leg,
                        new AbilityDef { name = L.T("Mordida desgarradora"), kind = AbilityKind.Front,
                            desc = L.T("Mordida que abre una Fuga de aceite."),
                            power = 0.9f, radius = 5f, status = MechStatus.Fuga, statusDur = 6f, energy = 25f, cooldown = 8f },
                        new AbilityDef { name = L.T("Acoso"), kind = AbilityKind.MultiDash,
                            desc = L.T("Tres embestidas cortas seguidas."),
                            power = 0.6f, energy = 35f, cooldown = 12f },
                        new AbilityDef { name = L.T("Rastreo"), kind = AbilityKind.Mark,
                            desc = L.T("Marca al enemigo: tu manada le hace +15% de daño 10 s."),
                            value = 0.15f, duration = 10f, radius = 45f, energy = 20f, cooldown = 14f },
                        new AbilityDef { name = L.T("Aullido de manada"), kind = AbilityKind.Summon,
                            desc = L.T("Dos lobos holográficos atacan contigo 8 s."),
                            power = 0.35f, duration = 8f, energy = 45f, cooldown = 25f }
                    };
                case "garra":
                    return new[] {
                        leg,
                        new AbilityDef { name = L.T("Zarpazo solar"), kind = AbilityKind.Front,
                            desc = L.T("Zarpazo al rojo que Sobrecalienta."),
                            power = 1.0f, radius = 5.5f, status = MechStatus.Sobrecalentado, statusDur = 5f, energy = 25f, cooldown = 8f },
                        new AbilityDef { name = L.T("Salto de caza"), kind = AbilityKind.Leap,
                            desc = L.T("Gran salto que golpea al caer."),
                            power = 1.0f, energy = 30f, cooldown = 10f },
                        new AbilityDef { name = L.T("Rugido"), kind = AbilityKind.Nova,
                            desc = L.T("Rugido que deja en Cortocircuito a los cercanos."),
                            power = 0.3f, radius = 12f, status = MechStatus.Cortocircuito, statusDur = 1f, energy = 30f, cooldown = 14f },
                        new AbilityDef { name = L.T("Acecho"), kind = AbilityKind.Invisible,
                            desc = L.T("Invisible 4 s; tu siguiente golpe hace el doble."),
                            duration = 4f, value = 1f, energy = 40f, cooldown = 22f }
                    };
                case "navaja":
                    return new[] {
                        leg,
                        new AbilityDef { name = L.T("Esprint"), kind = AbilityKind.Speed,
                            desc = L.T("+60% de velocidad 3 s."),
                            value = 0.6f, duration = 3f, energy = 20f, cooldown = 9f },
                        new AbilityDef { name = L.T("Garra hoz"), kind = AbilityKind.Front,
                            desc = L.T("Combo de 3 cortes; abre una Fuga."),
                            power = 1.3f, radius = 5f, status = MechStatus.Fuga, statusDur = 6f, energy = 30f, cooldown = 9f },
                        new AbilityDef { name = L.T("Desgarro"), kind = AbilityKind.PartBoost,
                            desc = L.T("+50% de daño a las piezas 8 s."),
                            value = 0.5f, duration = 8f, energy = 25f, cooldown = 16f },
                        new AbilityDef { name = L.T("Emboscada"), kind = AbilityKind.Dash,
                            desc = L.T("Embestida que Derriba."),
                            power = 1.2f, duration = 0.4f, status = MechStatus.Derribado, statusDur = 1.5f, energy = 40f, cooldown = 16f }
                    };
                case "coloso":
                    return new[] {
                        leg,
                        new AbilityDef { name = L.T("Carga"), kind = AbilityKind.Dash,
                            desc = L.T("Carga larga que Derriba."),
                            power = 1.0f, duration = 0.6f, status = MechStatus.Derribado, statusDur = 1.5f, energy = 30f, cooldown = 11f },
                        new AbilityDef { name = L.T("Pisotón sísmico"), kind = AbilityKind.Nova,
                            desc = L.T("Onda que deja en Cortocircuito."),
                            power = 0.7f, radius = 12f, status = MechStatus.Cortocircuito, statusDur = 1f, energy = 35f, cooldown = 13f },
                        new AbilityDef { name = L.T("Provocar"), kind = AbilityKind.Taunt,
                            desc = L.T("Los enemigos te atacan solo a ti 5 s."),
                            duration = 5f, radius = 45f, energy = 20f, cooldown = 16f },
                        new AbilityDef { name = L.T("Placas reactivas"), kind = AbilityKind.Reflect,
                            desc = L.T("Devuelves el 30% del daño 8 s."),
                            value = 0.3f, duration = 8f, energy = 40f, cooldown = 24f }
                    };
                case "aguijon":
                    // Only this species changes its Legacy ability after it is built: it adds
                    // Corrosion for 6 s and appends text to the description. leg is a new object
                    // on each Build call, so other species are not affected.
                    leg.status = MechStatus.Corrosion; leg.statusDur = 6f;
                    leg.desc += L.T(" Inyecta ácido (Corrosión).");
                    return new[] {
                        leg,
                        new AbilityDef { name = L.T("Cola de látigo"), kind = AbilityKind.Front,
                            desc = L.T("Latigazo que frena al enemigo."),
                            power = 0.8f, radius = 7f, value = 3f, energy = 25f, cooldown = 8f },
                        new AbilityDef { name = L.T("Pinza"), kind = AbilityKind.Pull,
                            desc = L.T("Jalas al enemigo hacia ti y queda en Cortocircuito."),
                            power = 0.6f, radius = 22f, status = MechStatus.Cortocircuito, statusDur = 1f, energy = 30f, cooldown = 12f },
                        new AbilityDef { name = L.T("Nube corrosiva"), kind = AbilityKind.Zone,
                            desc = L.T("Nube de ácido 6 s: Corrosión a quien entre."),
                            power = 0.25f, radius = 10f, duration = 6f, status = MechStatus.Corrosion, statusDur = 4f, energy = 35f, cooldown = 16f },
                        new AbilityDef { name = L.T("Enterrarse"), kind = AbilityKind.Burrow,
                            desc = L.T("Bajo la arena 2 s sin recibir daño; sales con un golpe que Derriba."),
                            power = 1.3f, radius = 10f, duration = 2f, status = MechStatus.Derribado, statusDur = 1.5f, energy = 40f, cooldown = 20f }
                    };
                case "igneo":
                    return new[] {
                        leg,
                        new AbilityDef { name = L.T("Cuernos al rojo"), kind = AbilityKind.Dash,
                            desc = L.T("Embestida que Sobrecalienta y Derriba."),
                            power = 1.0f, duration = 0.35f, status = MechStatus.Sobrecalentado, statusDur = 5f, value = 1f, energy = 30f, cooldown = 11f },
                        new AbilityDef { name = L.T("Rastro ardiente"), kind = AbilityKind.Trail,
                            desc = L.T("6 s dejando fuego que Sobrecalienta."),
                            power = 0.2f, duration = 6f, status = MechStatus.Sobrecalentado, statusDur = 4f, energy = 30f, cooldown = 14f },
                        new AbilityDef { name = L.T("Coraza de lava"), kind = AbilityKind.ThornsHeat,
                            desc = L.T("8 s: quien te pegue se Sobrecalienta."),
                            duration = 8f, energy = 30f, cooldown = 20f },
                        new AbilityDef { name = L.T("Erupción"), kind = AbilityKind.Nova,
                            desc = L.T("Gran explosión de fuego alrededor."),
                            power = 1.8f, radius = 14f, status = MechStatus.Sobrecalentado, statusDur = 5f, energy = 50f, cooldown = 22f }
                    };
                case "escarcha":
                    return new[] {
                        leg,
                        new AbilityDef { name = L.T("Aliento helado"), kind = AbilityKind.Cone,
                            desc = L.T("Cono de frío que Congela."),
                            power = 0.6f, radius = 16f, value = 50f, status = MechStatus.Congelado, statusDur = 4f, energy = 30f, cooldown = 9f },
                        new AbilityDef { name = L.T("Zarpazo de glaciar"), kind = AbilityKind.Front,
                            desc = L.T("Golpe fuerte: Rompehielo contra congelados (+50%)."),
                            power = 1.2f, radius = 5.5f, strong = true, energy = 25f, cooldown = 8f },
                        new AbilityDef { name = L.T("Abrazo"), kind = AbilityKind.Pull,
                            desc = L.T("Atrapas al enemigo: Cortocircuito 1.5 s."),
                            power = 0.5f, radius = 18f, status = MechStatus.Cortocircuito, statusDur = 1.5f, energy = 30f, cooldown = 14f },
                        new AbilityDef { name = L.T("Piel de escarcha"), kind = AbilityKind.FrostSkin,
                            desc = L.T("8 s: −30% de daño y quien te pegue se enfría."),
                            value = 0.3f, duration = 8f, energy = 35f, cooldown = 22f }
                    };
                case "umbra":
                    return new[] {
                        leg,
                        new AbilityDef { name = L.T("Cortes rápidos"), kind = AbilityKind.Front,
                            desc = L.T("Cortes que abren una Fuga."),
                            power = 0.9f, radius = 5f, status = MechStatus.Fuga, statusDur = 6f, energy = 25f, cooldown = 7f },
                        new AbilityDef { name = L.T("Marca de sombra"), kind = AbilityKind.Mark,
                            desc = L.T("El marcado recibe +20% de daño 10 s."),
                            value = 0.2f, duration = 10f, radius = 45f, energy = 20f, cooldown = 14f },
                        new AbilityDef { name = L.T("Camuflaje nocturno"), kind = AbilityKind.Invisible,
                            desc = L.T("Invisible 5 s."),
                            duration = 5f, energy = 35f, cooldown = 20f },
                        new AbilityDef { name = L.T("Paso de sombra"), kind = AbilityKind.Blink,
                            desc = L.T("Apareces detrás del enemigo y lo golpeas."),
                            power = 1.4f, radius = 35f, energy = 40f, cooldown = 16f }
                    };
                case "cefiro":
                    return new[] {
                        leg,
                        new AbilityDef { name = L.T("Plumas de acero"), kind = AbilityKind.Cone,
                            desc = L.T("Abanico de plumas que abre una Fuga."),
                            power = 0.7f, radius = 20f, value = 60f, status = MechStatus.Fuga, statusDur = 5f, energy = 25f, cooldown = 8f },
                        new AbilityDef { name = L.T("Ráfaga de viento"), kind = AbilityKind.Push,
                            desc = L.T("Empuja lejos a los enemigos de enfrente."),
                            power = 0.4f, radius = 18f, value = 70f, energy = 25f, cooldown = 10f },
                        new AbilityDef { name = L.T("Ojo de halcón"), kind = AbilityKind.PartBoost,
                            desc = L.T("+40% de daño a las piezas 8 s."),
                            value = 0.4f, duration = 8f, energy = 20f, cooldown = 16f },
                        new AbilityDef { name = L.T("Vuelo alto"), kind = AbilityKind.HighFly,
                            desc = L.T("Subes fuera de alcance: 4 s sin recibir daño."),
                            duration = 4f, energy = 40f, cooldown = 22f }
                    };
                // Sumergirse keeps the same pairing of field and text: value 0.25 with duration 4
                // appears in the text as 25% repair and 4 s.
                case "marea":
                    return new[] {
                        leg,
                        new AbilityDef { name = L.T("Ola"), kind = AbilityKind.Push,
                            desc = L.T("Ola que empuja y frena."),
                            power = 0.5f, radius = 16f, value = 80f, energy = 25f, cooldown = 10f },
                        new AbilityDef { name = L.T("Mandíbula de hierro"), kind = AbilityKind.Pull,
                            desc = L.T("Atrapas al enemigo 2 s (Cortocircuito)."),
                            power = 0.7f, radius = 18f, status = MechStatus.Cortocircuito, statusDur = 2f, energy = 35f, cooldown = 14f },
                        new AbilityDef { name = L.T("Giro mortal"), kind = AbilityKind.Front,
                            desc = L.T("Giro que Derriba (más fuerte en el agua)."),
                            power = 1.2f, radius = 6f, status = MechStatus.Derribado, statusDur = 1.5f, energy = 35f, cooldown = 13f },
                        new AbilityDef { name = L.T("Sumergirse"), kind = AbilityKind.Submerge,
                            desc = L.T("Solo en el agua: invisible 4 s y te reparas 25%."),
                            duration = 4f, value = 0.25f, energy = 35f, cooldown = 22f }
                    };
                // Raíces' statusDur of 2 appears in the text as a 2 s trap. Its duration of 4 is
                // not mentioned in the text.
                case "astado":
                    return new[] {
                        leg,
                        new AbilityDef { name = L.T("Cornada"), kind = AbilityKind.Dash,
                            desc = L.T("Cornada que Derriba."),
                            power = 0.9f, duration = 0.3f, status = MechStatus.Derribado, statusDur = 1.5f, energy = 25f, cooldown = 10f },
                        new AbilityDef { name = L.T("Bramido"), kind = AbilityKind.PartySpeed,
                            desc = L.T("Tu manada va +30% más rápido 6 s."),
                            value = 0.3f, duration = 6f, radius = 35f, energy = 25f, cooldown = 16f },
                        new AbilityDef { name = L.T("Raíces"), kind = AbilityKind.Zone,
                            desc = L.T("Raíces de metal atrapan 2 s a quien esté en el área."),
                            power = 0.1f, radius = 10f, duration = 4f, status = MechStatus.Cortocircuito,
                            statusDur = 2f, value = 1f, energy = 35f, cooldown = 16f },
                        new AbilityDef { name = L.T("Rocío reparador"), kind = AbilityKind.PartyHeal,
                            desc = L.T("Nanobots que reparan 25% a ti y a tu manada."),
                            value = 0.25f, radius = 35f, energy = 45f, cooldown = 28f }
                    };
                case "espejismo":
                    return new[] {
                        leg,
                        new AbilityDef { name = L.T("Destello"), kind = AbilityKind.Nova,
                            desc = L.T("Destello que deja en Cortocircuito 1.5 s."),
                            power = 0.2f, radius = 12f, status = MechStatus.Cortocircuito, statusDur = 1.5f, energy = 30f, cooldown = 14f },
                        new AbilityDef { name = L.T("Doble"), kind = AbilityKind.Decoy,
                            desc = L.T("Una copia que distrae a los enemigos 5 s."),
                            duration = 5f, energy = 30f, cooldown = 16f },
                        new AbilityDef { name = L.T("Huida ilusoria"), kind = AbilityKind.DecoyDash,
                            desc = L.T("Te alejas y dejas una copia en tu lugar."),
                            duration = 5f, energy = 30f, cooldown = 14f },
                        new AbilityDef { name = L.T("Cambio"), kind = AbilityKind.Swap,
                            desc = L.T("Cambias de lugar con tu copia (o saltas adelante dejando una)."),
                            duration = 5f, radius = 18f, energy = 30f, cooldown = 12f }
                    };
                case "brasero":
                    return new[] {
                        leg,
                        new AbilityDef { name = L.T("Escupir lava"), kind = AbilityKind.Cone,
                            desc = L.T("Chorro de lava que Sobrecalienta."),
                            power = 0.8f, radius = 18f, value = 25f, status = MechStatus.Sobrecalentado, statusDur = 5f, energy = 25f, cooldown = 8f },
                        new AbilityDef { name = L.T("Charco ardiente"), kind = AbilityKind.Zone,
                            desc = L.T("Charco de lava 6 s frente a ti."),
                            power = 0.3f, radius = 7f, duration = 6f, status = MechStatus.Sobrecalentado, statusDur = 4f, energy = 30f, cooldown = 14f },
                        new AbilityDef { name = L.T("Cola explosiva"), kind = AbilityKind.Bomb,
                            desc = L.T("Sueltas la cola: explota en 1.5 s."),
                            power = 1.6f, radius = 10f, status = MechStatus.Sobrecalentado, statusDur = 5f, energy = 35f, cooldown = 16f },
                        new AbilityDef { name = L.T("Autorreparación"), kind = AbilityKind.Heal,
                            desc = L.T("Te reparas 20%."),
                            value = 0.2f, energy = 35f, cooldown = 25f }
                    };
                case "tempano":
                    return new[] {
                        leg,
                        new AbilityDef { name = L.T("Colmillos de hielo"), kind = AbilityKind.Front,
                            desc = L.T("Barrido ancho que Congela."),
                            power = 0.9f, radius = 8f, status = MechStatus.Congelado, statusDur = 4f, energy = 25f, cooldown = 8f },
                        new AbilityDef { name = L.T("Pisada glaciar"), kind = AbilityKind.Nova,
                            desc = L.T("Frena a los cercanos y Derriba a los congelados."),
                            power = 0.6f, radius = 12f, value = 3f, strong = true, energy = 30f, cooldown = 12f },
                        new AbilityDef { name = L.T("Alud"), kind = AbilityKind.Dash,
                            desc = L.T("Carga muy larga que Derriba."),
                            power = 1.1f, duration = 0.9f, status = MechStatus.Derribado, statusDur = 1.5f, energy = 40f, cooldown = 16f },
                        new AbilityDef { name = L.T("Refugio helado"), kind = AbilityKind.PartyShield,
                            desc = L.T("Escudo para ti y tu manada cercana 5 s."),
                            duration = 5f, radius = 25f, energy = 45f, cooldown = 26f }
                    };
                default:           // especies sin habilidades propias
                    // Species with no case get the one Legacy object at all five positions. Every
                    // index therefore returns the same instance, and a change made through one
                    // index shows at all of them.
                    return new[] { leg, leg, leg, leg, leg };
            }
        }

        // Química del ataque: nombre, efecto y color
        public static readonly string[] StatusNames = new[]
            { L.T("Fuga"), L.T("Corrosión"), L.T("Sobrecalentado"), L.T("Congelado"),
              L.T("Cortocircuito"), L.T("Derribado"), "" };
        /// <summary>
        /// StatusNames, StatusDesc and StatusColors are parallel arrays of seven entries each:
        /// entry k in all three describes the same status. They must keep the same length and
        /// order, and the seventh entry in each is blank or white.
        /// </summary>
        public static readonly string[] StatusDesc = new[]
        {
            L.T("pierde aceite: daño por segundo y se repara 50% menos"),
            L.T("ácido en las placas: daño por segundo y hace −15% de daño"),
            L.T("placas al rojo: daño por segundo y +20% de daño a sus piezas"),
            L.T("−40% de velocidad; con 3 golpes de frío se congela 1.5 s"),
            L.T("rayos en el cuerpo: no actúa"),
            L.T("cae al suelo y recibe +20% de daño"),
            ""
        };
        /// <summary>
        /// Colours for the six named statuses, followed by white for the blank seventh entry.
        /// </summary>
        public static readonly Color[] StatusColors =
        {
            new Color(0.25f, 0.2f, 0.15f), new Color(0.45f, 1f, 0.35f), new Color(1f, 0.45f, 0.15f),
            new Color(0.6f, 0.9f, 1f), new Color(0.45f, 0.65f, 1f), new Color(0.85f, 0.8f, 0.7f),
            Color.white
        };
    }

    /// <summary>
    /// Holds the data for an achievement. check decides from a profile whether it has been earned,
    /// and the numeric fields and the title are its rewards. Paints.Unlocked reads only id and
    /// paint.
    /// </summary>
    public class AchievementDef
    {
        public string id, name, desc;
        public Func<PlayerProfile, bool> check;  // ¿ya cumple?
        public int credits, fragments, scrap, cores;
        public string title;                     // título cosmético
        /// <summary>
        /// Paints.Unlocked compares this field with the paint being checked. It returns early for
        /// any paint of 0 or below, so -1 never matches there.
        /// </summary>
        public int paint = -1;                   // pintura exclusiva que desbloquea (-1 = ninguna)
    }

    /// <summary>Las pinturas, con su color. 0 = original.</summary>
    public static class Paints
    {
        /// <summary>
        /// Names and Colors are parallel: a paint's number is its index in both, and each holds 51
        /// entries, with index 0 as the original paint in white. The name Eclipse appears at both
        /// 12 and 45 with different colours, so a paint is identified by its index and not by its
        /// name.
        /// </summary>
        public static readonly string[] Names = {
            L.T("Original"), L.T("Rojo cazador"), L.T("Verde salvaje"), L.T("Oro mítico"), L.T("Negro titán"), L.T("Plata de arena"),
            L.T("Azul perfecto"), L.T("Violeta Ω"), L.T("Blanco forja"), L.T("Arena del Clan"),
            L.T("Brasa viva"), L.T("Escarcha boreal"), L.T("Eclipse"), L.T("Abisal"),
            L.T("Variocolor dorado"), L.T("Heraldo"), L.T("Oro de temporada"), L.T("Diamante"), L.T("Leyenda de temporada"),
            L.T("Esquirla negra"), L.T("Pesadilla"), L.T("Hierro forjado"), L.T("Ascua de forja"), L.T("Grasa de taller"),
            L.T("Cobre pulido"), L.T("Pelaje de lobo"), L.T("Verde manada"), L.T("Arena de ruta"), L.T("Musgo de cueva"),
            L.T("Camuflaje táctico"), L.T("Rojo de mando"), L.T("Verde de tropa"), L.T("Azul de oficial"), L.T("Gris de jefatura"), L.T("Oro de general"),
            L.T("Cromo"), L.T("Carbono"), L.T("Neón"), L.T("Holograma"), L.T("Lava viva"), L.T("Aurora"), L.T("Tormenta"), L.T("Magma"), L.T("Glaciar"), L.T("Jade"), L.T("Eclipse"), L.T("Oro real"), L.T("Prisma"), L.T("Medianoche"), L.T("Coral"), L.T("Óxido brillante")
        };
        /// <summary>
        /// Must stay the same length and order as Names.
        /// </summary>
        public static readonly Color[] Colors = {
            Color.white,
            new Color(0.75f, 0.12f, 0.1f), new Color(0.2f, 0.6f, 0.25f), new Color(0.95f, 0.75f, 0.2f),
            new Color(0.08f, 0.08f, 0.1f), new Color(0.75f, 0.78f, 0.82f), new Color(0.15f, 0.35f, 0.9f),
            new Color(0.55f, 0.2f, 0.85f), new Color(0.92f, 0.92f, 0.9f), new Color(0.85f, 0.65f, 0.35f),
            new Color(0.45f, 0.1f, 0.05f), new Color(0.65f, 0.85f, 0.95f), new Color(0.22f, 0.12f, 0.35f),
            new Color(0.05f, 0.3f, 0.4f), new Color(1f, 0.82f, 0.4f), new Color(0.55f, 0.15f, 0.6f),
            new Color(1f, 0.72f, 0.1f), new Color(0.6f, 0.85f, 1f), new Color(1f, 0.35f, 0.85f),
            new Color(0.12f, 0.05f, 0.15f), new Color(0.5f, 0.05f, 0.08f), new Color(0.35f, 0.33f, 0.32f),
            new Color(0.9f, 0.4f, 0.1f), new Color(0.25f, 0.27f, 0.2f), new Color(0.72f, 0.45f, 0.25f),
            new Color(0.45f, 0.42f, 0.38f), new Color(0.3f, 0.55f, 0.2f), new Color(0.76f, 0.66f, 0.45f),
            new Color(0.2f, 0.35f, 0.28f), new Color(0.33f, 0.38f, 0.25f), new Color(0.6f, 0.08f, 0.1f),
            new Color(0.3f, 0.42f, 0.22f), new Color(0.16f, 0.24f, 0.45f), new Color(0.4f, 0.42f, 0.45f),
            new Color(0.85f, 0.68f, 0.22f), new Color(0.82f, 0.84f, 0.88f), new Color(0.13f, 0.13f, 0.15f),
            new Color(0.2f, 1f, 0.55f), new Color(0.55f, 0.85f, 1f), new Color(0.95f, 0.3f, 0.05f),
            new Color(0.4f, 0.95f, 0.75f), new Color(0.25f, 0.35f, 0.8f), new Color(0.85f, 0.22f, 0.04f),
            new Color(0.72f, 0.9f, 1f), new Color(0.1f, 0.6f, 0.42f), new Color(0.32f, 0.1f, 0.45f),
            new Color(1f, 0.78f, 0.28f), new Color(0.85f, 0.55f, 1f), new Color(0.08f, 0.1f, 0.25f),
            new Color(1f, 0.5f, 0.45f), new Color(0.78f, 0.4f, 0.15f)
        };

        /// <summary>
        /// The checks return true at the first system that grants the paint, so their order only
        /// affects how many lookups run, not the result. The paint index is passed to each system
        /// unchanged.
        /// </summary>
        public static bool Unlocked(PlayerProfile p, int paint)
        {
            // Zero and any negative paint count as unlocked without reading the profile.
            if (paint <= 0) return true;
            if (CampSystem.PaintFromFaction(p, paint)) return true;
            if (Guilds.PaintUnlocked(p, paint)) return true;
            if (Ranks.PaintUnlocked(p, paint)) return true;
            if (Shop.PaintUnlocked(p, paint)) return true;
            if (SeasonPass.PaintUnlocked(p, paint)) return true;
            // logros
            foreach (var d in Achievements.All)
                if (d.paint == paint && Achievements.Has(p, d.id)) return true;
            // False only when no system and no earned achievement grants the paint.
            return false;
        }
    }
}
