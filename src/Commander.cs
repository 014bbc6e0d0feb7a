/*
 * Defines the commander talent system: node definitions for every specialty, and the rules that
 * read and change a PlayerProfile's level, XP, specialty, ranks, subbranch picks and credits. Node
 * lists are built by small factory methods, and the static constructor gathers them into All;
 * every lookup below is a linear scan of All by id, spec, branch and sub. AddXp raises cmdLevel,
 * and each level after the first yields one point. CanLearn checks specialty, free points, level
 * gates, trunk thresholds, subbranch locks and mastery prerequisites before Learn spends a point
 * and records the branch's chosen subbranch. Value gives rank × perRank only when the node belongs
 * to the profile's own specialty, so the bonus getters can sum nodes from different trees and only
 * the current tree's terms count.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    // Nivel de comandante con árboles de talentos: uno por especialidad, que el
    // jugador elige al nivel 5 (1 punto por nivel, hasta el nivel 100).
    //   Cada especialidad tiene 3 ramas. Cada rama tiene un tronco de 3 nodos y
    //   2 subramas de 3 nodos; el último nodo de cada subrama es la «maestría»,
    //   que exige puntos en los otros dos de su subrama.
    //   Las subramas se abren con 5 puntos en el tronco. Al abrir una, la otra
    //   queda cerrada hasta el nivel 75 (o hasta reiniciar los puntos).
    //   Desde el nivel 50 se abren nodos veteranos en cada rama, y desde el 90
    //   una maestría suprema por especialidad (hasta 25 rangos).
    // Se pueden reiniciar los puntos o cambiar de especialidad pagando créditos.
    public static class Commander
    {
        /// <summary>
        /// The integer value of each member is what CmdNodeDef.spec and PlayerProfile.spec store,
        /// and it indexes SpecNames, SpecDesc, SpecColors and BranchNames, so the members must keep
        /// this order; Current clamps stored values to 0..5, the range of these six members.
        /// </summary>
        public enum Spec { Ninguna, Herrero, Mecanico, Domador, Explorador, Tactico }
        /// <summary>
        /// Parallel to Spec: entry i names Spec value i, with index 0 for Ninguna.
        /// </summary>
        public static readonly string[] SpecNames = { L.T("Sin especialidad"), L.T("Herrero"), L.T("Mecánico"), L.T("Domador"), L.T("Explorador"), L.T("Táctico") };
        /// <summary>
        /// Index 0 is an empty description for Ninguna; the other entries follow the Spec order.
        /// </summary>
        public static readonly string[] SpecDesc  =
        {
            "",
            L.T("Forja: mejores rarezas, forja más barata, asegurar rareza, reciclar, infusiones dobles y subir la rareza de una pieza."),
            L.T("Reparación, carga y gadgets: reparar más barato y en el campo, piezas más ligeras, drones y torretas."),
            L.T("Doma, cría y manada: domar más fácil, mejores crías, compañeros más fuertes y órdenes nuevas."),
            L.T("Materiales, rastreo y viajes: más botín, ver tesoros y bestias en el mapa, expediciones dobles."),
            L.T("Combate inteligente: romper partes, cazar jefes, Sobrecarga y duelos (sin repetir los talentos de daño).")
        };
        /// <summary>
        /// One color per Spec value, in the same order as the enum; Ninguna gets gray.
        /// </summary>
        public static readonly Color[] SpecColors = { Color.gray, new Color(1f, 0.7f, 0.3f), new Color(0.5f, 0.8f, 1f), new Color(0.5f, 1f, 0.55f), new Color(0.95f, 0.85f, 0.4f), new Color(1f, 0.45f, 0.4f) };

        /// <summary>
        /// Three names per specialty, in branch order 0, 1, 2, matching the branch field of the
        /// node definitions; Ninguna gets an empty array because no node is built for it.
        /// </summary>
        public static readonly string[][] BranchNames =
        {
            new string[0],
            new[]{ L.T("Fundición"), L.T("Taller"), L.T("Infusión") },
            new[]{ L.T("Reparación"), L.T("Ingeniería"), L.T("Gadgets") },
            new[]{ L.T("Doma"), L.T("Rancho"), L.T("Manada") },
            new[]{ L.T("Recolección"), L.T("Rastreo"), L.T("Viajes") },
            new[]{ L.T("Asalto"), L.T("Sobrecarga"), L.T("Duelo") }
        };
        // Nombre de cada subrama (sub 0 y 1 de cada rama).
        public static readonly string[][] SubNames =
        {
            new string[0],
            // Herrero: Fundición / Taller / Infusión.
            new[]{ L.T("Martillo de la suerte"), L.T("Molde seguro"), L.T("Producción"), L.T("Reciclaje"), L.T("Elementos"), L.T("Ascenso") },
            // Mecánico: Reparación / Ingeniería / Gadgets.
            new[]{ L.T("Campo"), L.T("Equipo"), L.T("Pesado"), L.T("Ligero"), L.T("Drones"), L.T("Torretas") },
            // Domador: Doma / Rancho / Manada.
            new[]{ L.T("Potencial"), L.T("Legendarias"), L.T("Linaje"), L.T("Rancho productivo"), L.T("Combate"), L.T("Mando") },
            // Explorador: Recolección / Rastreo / Viajes.
            new[]{ L.T("Minero"), L.T("Carroñero"), L.T("Cazatesoros"), L.T("Rastreador"), L.T("Expediciones"), L.T("Terreno") },
            // Táctico: Asalto / Sobrecarga / Duelo.
            new[]{ L.T("Cazajefes"), L.T("Demolición"), L.T("Furia"), L.T("Mando"), L.T("Esquiva"), L.T("Control") }
        };

        /// <summary>
        /// Level clamps to this, AddXp stops here and drops leftover XP, and TotalPoints therefore
        /// tops out at 99 points.
        /// </summary>
        public const int MaxLevel = 100;   // nivel máximo de comandante en todo el juego
        /// <summary>
        /// XpToNext multiplies the per-level requirement from Progression by this factor and then
        /// rounds.
        /// </summary>
        public const float XpFactor = 3f;                 // la subida entera x3
        /// <summary>
        /// The minLevel that V gives to every veteran node; CanLearn rejects those nodes below it.
        /// </summary>
        public const int VeteranLevel = 50;
        /// <summary>
        /// Below this level SubClosed keeps the unpicked subbranch of a branch locked; from this
        /// level on, both subbranches can be learned.
        /// </summary>
        public const int SecondSubLevel = 75;
        /// <summary>
        /// The minLevel that S gives to every supreme node.
        /// </summary>
        public const int SupremeLevel = 90;
        /// <summary>
        /// Branch index given to supreme nodes, one past the regular branches 0–2, so they never
        /// show up in trunk or subbranch queries for those branches.
        /// </summary>
        public const int SupremeBranch = 3;
        /// <summary>
        /// The maxRank of every supreme node.
        /// </summary>
        public const int SupremeMax = 25;
        /// <summary>
        /// ChangeSpec refuses any specialty before this level, and AddXp adds the
        /// choose-your-specialty text when a profile without one reaches it.
        /// </summary>
        public const int ChooseLevel = 5;
        /// <summary>
        /// Credits per commander level: ChangeCost charges the full amount and RespecCost half, so
        /// at level 20 they are 40000 and 20000.
        /// </summary>
        public const int ChangeCostPerLevel = 2000;
        /// <summary>
        /// Cooldown, in days, after a paid specialty change; DaysToChange counts it down.
        /// </summary>
        public const int ChangeDays = 7;
        /// <summary>
        /// Trunk points needed before any node in either subbranch of that branch can be learned.
        /// Veteran ranks count toward this too, because veteran nodes share sub -1 with the trunk.
        /// </summary>
        public const int SubUnlock = 5;

        // Herrero y Mecánico se añaden en el constructor estático.
        public static readonly List<CmdNodeDef> All = new List<CmdNodeDef>();

        /// <summary>
        /// Domador's 27 regular nodes. The arguments are id, branch, sub (-1 for the trunk), tier,
        /// maxRank, perRank and the two texts, and tier 3 inside a subbranch is its mastery. The
        /// static constructor appends this list to All after the Herrero and Mecánico nodes.
        /// </summary>
        public static readonly List<CmdNodeDef> DomadorNodes = new List<CmdNodeDef>
        {
            // Doma
            D("do_mano", 0, -1, 1, 3, 0.02f, L.T("Mano suave"), L.T("+2% de probabilidad de domar, por punto.")),
            D("do_paciencia", 0, -1, 2, 3, 0.1f, L.T("Paciencia"), L.T("Mantener la T para domar tarda 10% menos, por punto.")),
            D("do_lectura", 0, -1, 3, 1, 0f, L.T("Lectura"), L.T("Mientras domas ves tu probabilidad real de éxito y qué la sube.")),
            D("do_ojo", 0, 0, 1, 3, 0.01f, L.T("Buen ojo"), L.T("+1 punto de potencial a las bestias que domas, por punto.")),
            D("do_destello", 0, 0, 2, 3, 0f, L.T("Destello"), L.T("Los variocolores salen más seguido: ×1.25 / ×1.5 / ×2.")),
            D("do_puro", 0, 0, 3, 1, 0f, L.T("Linaje puro"), L.T("MAESTRÍA: tus bestias domadas ya nunca salen con potencial «Bajo».")),
            D("do_respeto", 0, 1, 1, 3, 0.03f, L.T("Respeto"), L.T("Las legendarias se dejan domar más fácil: +3% por punto.")),
            D("do_rastro", 0, 1, 2, 1, 0f, L.T("Rastro legendario"), L.T("Las legendarias aparecen más seguido.")),
            D("do_alfas", 0, 1, 3, 1, 0f, L.T("Domar Alfas"), L.T("MAESTRÍA: puedes domar a los Alfas de las zonas de caza (uno por semana).")),

            // Rancho
            D("do_cria", 1, -1, 1, 3, 0.15f, L.T("Cría rápida"), L.T("Los huevos eclosionan 15% más rápido, por punto.")),
            D("do_sangre", 1, -1, 2, 3, 0.01f, L.T("Buena sangre"), L.T("+1 punto de potencial a las crías, por punto.")),
            D("do_rancho", 1, -1, 3, 3, 1f, L.T("Rancho grande"), L.T("+1 lugar en el rancho, por punto.")),
            D("do_herencia", 1, 0, 1, 1, 0f, L.T("Herencia"), L.T("La cría siempre hereda el rasgo de uno de sus padres (sin mutación de rasgo) y la mutación afortunada sale el doble.")),
            D("do_mezcla", 1, 0, 2, 1, 0f, L.T("Mezcla"), L.T("Las crías tienen 5% de probabilidad de nacer variocolor.")),
            D("do_nivel5", 1, 0, 3, 1, 0f, L.T("Crianza"), L.T("MAESTRÍA: las crías nacen en nivel 5.")),
            D("do_pastoreo", 1, 1, 1, 3, 0.25f, L.T("Pastoreo"), L.T("El rancho junta 25% más chatarra, fragmentos y material, por punto.")),
            D("do_entreno", 1, 1, 2, 1, 0f, L.T("Entrenamiento"), L.T("Las bestias que descansan en el rancho ganan experiencia.")),
            D("do_hacienda", 1, 1, 3, 1, 0f, L.T("Hacienda"), L.T("MAESTRÍA: el rancho también junta créditos.")),

            // Manada
            D("do_vinculo", 2, -1, 1, 3, 0.05f, L.T("Vínculo"), L.T("+5% de experiencia para toda tu manada, por punto.")),
            D("do_lealtad", 2, -1, 2, 3, 0.1f, L.T("Lealtad"), L.T("Tus compañeras suben sincronía 10% más rápido, por punto.")),
            D("do_coraje", 2, -1, 3, 3, 0.04f, L.T("Coraje"), L.T("Tus compañeras tienen +4% de vida y daño, por punto.")),
            D("do_unidas", 2, 0, 1, 1, 0.15f, L.T("Unidas"), L.T("Si cae una compañera, las demás pegan +15% durante 10 s.")),
            D("do_guardia", 2, 0, 2, 3, 0.05f, L.T("Guardia"), L.T("Tus compañeras reciben 5% menos daño, por punto.")),
            D("do_alfa", 2, 0, 3, 1, 0.1f, L.T("Alfa de manada"), L.T("MAESTRÍA: si tu bestia está cerca (40 m), tu manada pega +10%.")),
            D("do_enfoque", 2, 1, 1, 1, 0f, L.T("Enfoque"), L.T("Tu manada ataca primero al enemigo que tú estás atacando.")),
            D("do_voz", 2, 1, 2, 3, 0.2f, L.T("Voz de mando"), L.T("Tu manada reacciona 20% más rápido, por punto.")),
            D("do_formacion", 2, 1, 3, 1, 0.05f, L.T("Formación"), L.T("MAESTRÍA: cerca de ti (40 m), tu manada tiene +5% de daño y recibe 5% menos daño.")),
        };

        // ==================================================================
        //  EXPLORADOR y TÁCTICO
        // ==================================================================
        // Explorador (materiales, rastreo y viajes) y Táctico (partes,
        // sobrecarga y duelo).

        public static readonly List<CmdNodeDef> ExploradorTactico = new List<CmdNodeDef>
        {
            // Explorador: Recolección
            X("ex_vetas", 0, -1, 1, 3, 0.15f, L.T("Vetas ricas"), L.T("+15% de material de las vetas, por punto.")),
            X("ex_carrona", 0, -1, 2, 3, 0.06f, L.T("Carroña"), L.T("+6% de chatarra por derribo, por punto.")),
            X("ex_pico", 0, -1, 3, 3, 0.25f, L.T("Pico fino"), L.T("Rompes las vetas 25% más rápido, por punto.")),
            X("ex_doble", 0, 0, 1, 3, 0.1f, L.T("Doble veta"), L.T("10% de probabilidad de que una veta dé el doble, por punto.")),
            X("ex_mapa", 0, 0, 2, 1, 0f, L.T("Mapa de vetas"), L.T("Ves las vetas en el minimapa hasta 400 m.")),
            X("ex_filon", 0, 0, 3, 1, 0f, L.T("Filón"), L.T("MAESTRÍA: 1 vez al día, la siguiente veta que rompes da ×5.")),
            X("ex_saqueo", 0, 1, 1, 3, 0.06f, L.T("Saqueo"), L.T("+6% de créditos por derribo, por punto.")),
            X("ex_cofres", 0, 1, 2, 3, 0.15f, L.T("Cofres llenos"), L.T("Los cofres de mazmorra dan 15% más créditos y chatarra, por punto.")),
            X("ex_cofreextra", 0, 1, 3, 1, 0f, L.T("Cofre extra"), L.T("MAESTRÍA: el cofre de cada mazmorra trae 1 pieza más.")),

            // Explorador: Rastreo
            X("ex_radar", 1, -1, 1, 3, 60f, L.T("Radar"), L.T("Ves las vetas en el minimapa 60 m más lejos, por punto.")),
            X("ex_escaner", 1, -1, 2, 3, 6f, L.T("Escáner de explorador"), L.T("El Escáner dura 6 s más, por punto.")),
            X("ex_rellenar", 1, -1, 3, 1, 0f, L.T("Buen ojo"), L.T("Los tesoros del lago y los nidos del cielo se rellenan en 20 min (en vez de 30).")),
            X("ex_tesoros", 1, 0, 1, 3, 0.2f, L.T("Cazatesoros"), L.T("Tesoros del lago y nidos del cielo dan 20% más, por punto.")),
            X("ex_hallazgo", 1, 0, 2, 1, 0.15f, L.T("Hallazgo"), L.T("Tesoros y nidos tienen 15% más probabilidad de traer una pieza.")),
            X("ex_sexto", 1, 0, 3, 1, 0f, L.T("Sexto sentido"), L.T("MAESTRÍA: tesoros del lago y nidos del cielo dan el doble.")),
            X("ex_presa", 1, 1, 1, 1, 0f, L.T("Presa del día"), L.T("El primer Alfa o élite que derribas cada día da el doble de créditos y chatarra.")),
            X("ex_debil", 1, 1, 2, 3, 0.05f, L.T("Punto débil"), L.T("+5% de daño a la cabeza de las salvajes, por punto.")),
            X("ex_cazador", 1, 1, 3, 1, 0.2f, L.T("Rastreador"), L.T("MAESTRÍA: los Alfas, élites y jefes dan 20% más créditos y chatarra.")),

            // Explorador: Viajes
            X("ex_viaje", 2, -1, 1, 3, 0.25f, L.T("Viaje barato"), L.T("El viaje rápido cuesta 25% menos, por punto.")),
            X("ex_expcorta", 2, -1, 2, 3, 0.1f, L.T("Expedición corta"), L.T("Las expediciones duran 10% menos, por punto.")),
            X("ex_expbotin", 2, -1, 3, 3, 0.08f, L.T("Botín de expedición"), L.T("+8% de botín en las expediciones, por punto.")),
            X("ex_expmas", 2, 0, 1, 1, 1f, L.T("Más expediciones"), L.T("+1 expedición al mismo tiempo.")),
            X("ex_escolta", 2, 0, 2, 1, 0f, L.T("Escolta"), L.T("Las expediciones también traen material de bioma.")),
            X("ex_explegend", 2, 0, 3, 1, 0f, L.T("Expedición legendaria"), L.T("MAESTRÍA: 1 vez por semana, una Expedición profunda tiene 25% de Núcleo Antiguo (en vez de 5%).")),
            X("ex_agua", 2, 1, 1, 3, 0.1f, L.T("Pies firmes"), L.T("El agua te frena 10% menos, por punto.")),
            X("ex_salto", 2, 1, 2, 3, 0.1f, L.T("Escalador"), L.T("+10% de salto, por punto.")),
            X("ex_todo", 2, 1, 3, 1, 0f, L.T("Todo terreno"), L.T("MAESTRÍA: inmune a la lava (sin necesidad de infusión de Magma).")),

            // Táctico: Asalto
            T("ta_partes", 0, -1, 1, 3, 0.06f, L.T("Demolición"), L.T("+6% de daño a las partes (armas y patas), por punto.")),
            T("ta_jefes", 0, -1, 2, 3, 0.04f, L.T("Cazajefes"), L.T("+4% de daño a Alfas, élites, legendarias y jefes, por punto.")),
            T("ta_remate", 0, -1, 3, 3, 0.03f, L.T("Remate"), L.T("+3% de daño a bestias con alguna parte rota, por punto.")),
            T("ta_ventana", 0, 0, 1, 1, 0.15f, L.T("Ventana"), L.T("+15% de daño a jefes mientras están aturdidos.")),
            T("ta_persist", 0, 0, 2, 1, 0f, L.T("Persistencia"), L.T("Cada golpe seguido al mismo enemigo suma +1% de daño (hasta +10%).")),
            T("ta_botin", 0, 0, 3, 1, 0.25f, L.T("Cazador de titanes"), L.T("MAESTRÍA: los Alfas, élites y jefes que derribas dan 25% más créditos y chatarra.")),
            T("ta_desarme", 0, 1, 1, 1, 0f, L.T("Desarme"), L.T("Romperle el arma a una bestia la aturde 1 s.")),
            T("ta_derribo", 0, 1, 2, 1, 0f, L.T("Derribo"), L.T("Romperle las patas a una bestia la aturde 2 s.")),
            T("ta_chatarrero", 0, 1, 3, 1, 0.5f, L.T("Chatarrero"), L.T("MAESTRÍA: +50% de chatarra por las partes rotas.")),

            // Táctico: Sobrecarga
            T("ta_carga", 1, -1, 1, 3, 0.06f, L.T("Carga rápida"), L.T("La Sobrecarga se recarga 6% más rápido, por punto.")),
            T("ta_sinc", 1, -1, 2, 3, 0.08f, L.T("Sincronía de combate"), L.T("+8% de sincronía al derribar, por punto.")),
            T("ta_onda", 1, -1, 3, 1, 0f, L.T("Golpe final"), L.T("Al terminar la Sobrecarga, tu bestia suelta una onda de daño a su alrededor.")),
            T("ta_cadena", 1, 0, 1, 1, 1f, L.T("Cadena"), L.T("Cada derribo durante la Sobrecarga la alarga 1 s.")),
            T("ta_frenesi", 1, 0, 2, 1, 0f, L.T("Frenesí"), L.T("Durante la Sobrecarga, tu habilidad especial se recarga el doble de rápido.")),
            T("ta_sinlimite", 1, 0, 3, 1, 0f, L.T("Sin límite"), L.T("MAESTRÍA: 1 vez por salida, al terminar la Sobrecarga se recarga al instante.")),
            T("ta_compartida", 1, 1, 1, 1, 0.15f, L.T("Sobrecarga compartida"), L.T("Mientras dura tu Sobrecarga, tu manada pega +15%.")),
            T("ta_arenga", 1, 1, 2, 3, 0.1f, L.T("Arenga"), L.T("Mientras dura tu Sobrecarga, tu manada recupera 10% de energía por segundo, por punto.")),
            T("ta_asalto", 1, 1, 3, 1, 5f, L.T("Asalto combinado"), L.T("MAESTRÍA: al activar tu Sobrecarga, tu manada también entra en Sobrecarga 5 s.")),

            // Táctico: Duelo
            T("du_estados", 2, -1, 1, 3, 0.08f, L.T("Estados largos"), L.T("+8% de duración de los estados que aplicas, por punto.")),
            T("du_dash", 2, -1, 2, 3, 0.1f, L.T("Dash ligero"), L.T("El dash gasta 10% menos energía, por punto.")),
            T("du_bloqueo", 2, -1, 3, 3, 0.05f, L.T("Bloqueo exacto"), L.T("+0.05 s de ventana para el bloqueo justo (contraataque), por punto.")),
            T("du_doble", 2, 0, 1, 1, 0f, L.T("Doble dash"), L.T("Puedes hacer 2 dash seguidos.")),
            T("du_contra", 2, 0, 2, 1, 0f, L.T("Contragolpe"), L.T("Después de una esquiva perfecta, tu siguiente golpe hace el doble.")),
            T("du_fantasma", 2, 0, 3, 1, 0f, L.T("Fantasma"), L.T("MAESTRÍA: la esquiva perfecta te vuelve invisible 1 s.")),
            T("du_combos", 2, 1, 1, 3, 0.15f, L.T("Combos"), L.T("Los combos de estados hacen +15% más, por punto.")),
            T("du_pegajoso", 2, 1, 2, 1, 0f, L.T("Pegajoso"), L.T("Tus golpes de frío congelan con 2 golpes en vez de 3.")),
            T("du_maestro", 2, 1, 3, 1, 0f, L.T("Maestro de estados"), L.T("MAESTRÍA: el Choque térmico ya no quita el calor ni el frío: siguen puestos después de la explosión.")),
        };

        // ==================================================================
        //  VETERANOS (nivel 50) y MAESTRÍAS SUPREMAS (nivel 90)
        // ==================================================================

        public static readonly List<CmdNodeDef> VeteranosYSupremas = new List<CmdNodeDef>
        {
            V(Commander.Spec.Herrero, "hv_temple", 0, 4, 0.01f, L.T("Temple veterano"), L.T("+1% a las estadísticas de las piezas que forjas, por punto.")),
            V(Commander.Spec.Herrero, "hv_fundidor", 0, 5, 0.02f, L.T("Fundidor veterano"), L.T("-2% de créditos al forjar, por punto.")),
            V(Commander.Spec.Herrero, "hv_ahorro", 1, 4, 0.02f, L.T("Ahorro veterano"), L.T("-2% de chatarra al forjar, por punto.")),
            V(Commander.Spec.Herrero, "hv_desguace", 1, 5, 0.04f, L.T("Desguace veterano"), L.T("+4% de chatarra al desguazar, por punto.")),
            V(Commander.Spec.Herrero, "hv_infusion", 2, 4, 0.04f, L.T("Infusión veterana"), L.T("-4% al costo de infundir, por punto.")),
            V(Commander.Spec.Herrero, "hv_aleacion", 2, 5, 0.01f, L.T("Aleación veterana"), L.T("+1% a las estadísticas de las piezas infundidas, por punto.")),
            S(Commander.Spec.Herrero, "he_supremo", 0.005f, L.T("Gran maestro herrero"), L.T("MAESTRÍA SUPREMA: +0.5% a las estadísticas de las piezas forjadas e infundidas, por punto.")),

            V(Commander.Spec.Mecanico, "mv_taller", 0, 4, 0.03f, L.T("Taller veterano"), L.T("-3% al costo de reparar, por punto.")),
            V(Commander.Spec.Mecanico, "mv_kit", 0, 5, 0.02f, L.T("Kit veterano"), L.T("El kit de campo repara 2% más, por punto.")),
            V(Commander.Spec.Mecanico, "mv_bodega", 1, 4, 2f, L.T("Bodega veterana"), L.T("+2 de capacidad de carga, por punto.")),
            V(Commander.Spec.Mecanico, "mv_ligeras", 1, 5, 0.01f, L.T("Piezas veteranas"), L.T("-1% al peso de todo lo que lleva tu bestia, por punto.")),
            V(Commander.Spec.Mecanico, "mv_recarga", 2, 4, 0.02f, L.T("Recarga veterana"), L.T("Tus gadgets se recargan 2% más rápido, por punto.")),
            V(Commander.Spec.Mecanico, "mv_torreta", 2, 5, 0.04f, L.T("Torreta veterana"), L.T("La Torreta hace 4% más daño, por punto.")),
            S(Commander.Spec.Mecanico, "mc_supremo", 0.005f, L.T("Ingeniero supremo"), L.T("MAESTRÍA SUPREMA: +0.5% de energía máxima y de capacidad de carga, por punto.")),

            V(Commander.Spec.Domador, "dv_mano", 0, 4, 0.005f, L.T("Mano veterana"), L.T("+0.5% de probabilidad de domar, por punto.")),
            V(Commander.Spec.Domador, "dv_paciencia", 0, 5, 0.02f, L.T("Paciencia veterana"), L.T("Domar tarda 2% menos, por punto.")),
            V(Commander.Spec.Domador, "dv_cria", 1, 4, 0.03f, L.T("Cría veterana"), L.T("Los huevos eclosionan 3% más rápido, por punto.")),
            V(Commander.Spec.Domador, "dv_pastoreo", 1, 5, 0.05f, L.T("Pastoreo veterano"), L.T("El rancho junta 5% más, por punto.")),
            V(Commander.Spec.Domador, "dv_vinculo", 2, 4, 0.02f, L.T("Vínculo veterano"), L.T("+2% de experiencia para toda tu manada, por punto.")),
            V(Commander.Spec.Domador, "dv_coraje", 2, 5, 0.01f, L.T("Coraje veterano"), L.T("Tus compañeras tienen +1% de vida y daño, por punto.")),
            S(Commander.Spec.Domador, "do_supremo", 0.005f, L.T("Señor de las bestias"), L.T("MAESTRÍA SUPREMA: tus compañeras tienen +0.5% de vida y daño, por punto.")),

            V(Commander.Spec.Explorador, "xv_vetas", 0, 4, 0.03f, L.T("Vetas veteranas"), L.T("+3% de material de las vetas, por punto.")),
            V(Commander.Spec.Explorador, "xv_carrona", 0, 5, 0.02f, L.T("Carroña veterana"), L.T("+2% de chatarra por derribo, por punto.")),
            V(Commander.Spec.Explorador, "xv_tesoros", 1, 4, 0.04f, L.T("Tesoros veteranos"), L.T("Tesoros del lago y nidos del cielo dan 4% más, por punto.")),
            V(Commander.Spec.Explorador, "xv_debil", 1, 5, 0.01f, L.T("Ojo veterano"), L.T("+1% de daño a la cabeza de las salvajes, por punto.")),
            V(Commander.Spec.Explorador, "xv_expcorta", 2, 4, 0.02f, L.T("Ruta veterana"), L.T("Las expediciones duran 2% menos, por punto.")),
            V(Commander.Spec.Explorador, "xv_expbotin", 2, 5, 0.02f, L.T("Botín veterano"), L.T("+2% de botín en las expediciones, por punto.")),
            S(Commander.Spec.Explorador, "ex_supremo", 0.01f, L.T("Explorador legendario"), L.T("MAESTRÍA SUPREMA: +1% de créditos y chatarra por derribo, por punto.")),

            V(Commander.Spec.Tactico, "tv_partes", 0, 4, 0.02f, L.T("Demolición veterana"), L.T("+2% de daño a las partes, por punto.")),
            V(Commander.Spec.Tactico, "tv_jefes", 0, 5, 0.01f, L.T("Cazajefes veterano"), L.T("+1% de daño a Alfas, élites, legendarias y jefes, por punto.")),
            V(Commander.Spec.Tactico, "tv_carga", 1, 4, 0.02f, L.T("Carga veterana"), L.T("La Sobrecarga se recarga 2% más rápido, por punto.")),
            V(Commander.Spec.Tactico, "tv_sinc", 1, 5, 0.02f, L.T("Sincronía veterana"), L.T("+2% de sincronía al derribar, por punto.")),
            V(Commander.Spec.Tactico, "tv_estados", 2, 4, 0.02f, L.T("Estados veteranos"), L.T("+2% de duración de los estados que aplicas, por punto.")),
            V(Commander.Spec.Tactico, "tv_dash", 2, 5, 0.02f, L.T("Dash veterano"), L.T("El dash gasta 2% menos energía, por punto.")),
            S(Commander.Spec.Tactico, "ta_supremo", 0.005f, L.T("Estratega supremo"), L.T("MAESTRÍA SUPREMA: +0.5% de daño a jefes y a las partes, por punto.")),
        };

        // La raíz: todas las especialidades menos «Ninguna».
        public static bool Available(Spec s) => s != Spec.Ninguna;

        // ---- Fábrica de nodos ---------------------------------------------
        private static CmdNodeDef N(string id, int branch, int sub, int tier, int max, float per, string name, string desc)
            => new CmdNodeDef { id = id, spec = (int)Spec.Herrero, branch = branch, sub = sub, tier = tier, maxRank = max, perRank = per, name = name, desc = desc };

        /// <summary>
        /// Each factory stamps one specialty onto a regular node: N for Herrero, M for Mecánico, D
        /// for Domador, X for Explorador and T for Táctico. Unlike V and S they set no minLevel, so
        /// only the trunk, subbranch and mastery rules in CanLearn gate these nodes.
        /// </summary>
        private static CmdNodeDef M(string id, int branch, int sub, int tier, int max, float per, string name, string desc)
            => new CmdNodeDef { id = id, spec = (int)Spec.Mecanico, branch = branch, sub = sub, tier = tier, maxRank = max, perRank = per, name = name, desc = desc };

        /// <summary>
        /// Called from the DomadorNodes field initializer; a static method can be used there
        /// wherever it is declared in the class.
        /// </summary>
        private static CmdNodeDef D(string id, int branch, int sub, int tier, int max, float per, string name, string desc)
            => new CmdNodeDef { id = id, spec = (int)Spec.Domador, branch = branch, sub = sub, tier = tier, maxRank = max, perRank = per, name = name, desc = desc };

        /// <summary>
        /// Builds the Explorador half of ExploradorTactico.
        /// </summary>
        private static CmdNodeDef X(string id, int branch, int sub, int tier, int max, float per, string name, string desc)
            => new CmdNodeDef { id = id, spec = (int)Spec.Explorador, branch = branch, sub = sub, tier = tier, maxRank = max, perRank = per, name = name, desc = desc };

        /// <summary>
        /// Builds the Táctico half of ExploradorTactico, whose ids start with ta_ or du_.
        /// </summary>
        private static CmdNodeDef T(string id, int branch, int sub, int tier, int max, float per, string name, string desc)
            => new CmdNodeDef { id = id, spec = (int)Spec.Tactico, branch = branch, sub = sub, tier = tier, maxRank = max, perRank = per, name = name, desc = desc };

        /// <summary>
        /// A veteran node always sits in the trunk (sub -1), with 5 ranks and minLevel
        /// VeteranLevel. Callers pass tier 4 or 5, so on top of the level gate CanLearn's trunk
        /// rule asks for (tier − 1) × 2 trunk points: 6 for tier 4 and 8 for tier 5.
        /// </summary>
        private static CmdNodeDef V(Spec s, string id, int branch, int tier, float per, string name, string desc)
            => new CmdNodeDef { id = id, spec = (int)s, branch = branch, sub = -1, tier = tier, maxRank = 5, perRank = per, name = name, desc = desc, minLevel = VeteranLevel };

        /// <summary>
        /// Builds one node per specialty in VeteranosYSupremas: branch SupremeBranch, tier 1, up to
        /// SupremeMax ranks and minLevel SupremeLevel.
        /// </summary>
        private static CmdNodeDef S(Spec s, string id, float per, string name, string desc)
            => new CmdNodeDef { id = id, spec = (int)s, branch = SupremeBranch, sub = -1, tier = 1, maxRank = SupremeMax, perRank = per, name = name, desc = desc, minLevel = SupremeLevel };


        /// <summary>
        /// Runs once, before Commander is first used. The Herrero and Mecánico nodes are added
        /// straight into All here, so All lists them ahead of the other three specialties.
        /// </summary>
        static Commander()
        {
            // ---- Herrero ---------------------------------------------------
            All.Add(N("he_mano", 0, -1, 1, 3, 0.02f, L.T("Mano firme"), L.T("Mejora tus tiradas de rareza en la forja (+2% por punto).")));
            // perRank 0, so Value returns 0 at any rank and only the rank itself matters. As a
            // tier-2 trunk node it needs 2 points in branch 0's trunk first.
            All.Add(N("he_ojo", 0, -1, 2, 1, 0.0f, L.T("Ojo del metal"), L.T("Ves las probabilidades reales de la forja, con todos tus bonos.")));
            // Tier 3 of the trunk needs 4 trunk points first; ForgedStatMult adds rank × 0.04, so
            // 3 ranks give +12%.
            All.Add(N("he_temple", 0, -1, 3, 3, 0.04f, L.T("Temple"), L.T("+4% a las estadísticas de las piezas que forjas, por punto.")));
            // First node of subbranch 0, reachable only after 5 trunk points; RarityBonusPct adds
            // its Value to those of he_mano and he_golpe.
            All.Add(N("he_chispa", 0, 0, 1, 3, 0.01f, L.T("Chispa"), L.T("Mejora aún más tus tiradas (+1% por punto).")));
            // Its Value stays 0; PityLimit reads the rank directly and maps ranks 1, 2 and 3 to
            // 35, 32 and 30.
            All.Add(N("he_seguro", 0, 0, 2, 3, 0f, L.T("Seguro corto"), L.T("El seguro de épica llega antes: 35 / 32 / 30 forjas en vez de 40.")));
            // Mastery of this subbranch: needs at least one rank in he_chispa and one in
            // he_seguro.
            All.Add(N("he_golpe", 0, 0, 3, 1, 0.04f, L.T("Golpe maestro"), L.T("MAESTRÍA: tus tiradas mejoran un +4% más.")));
            // MoldRarity and MoldMult both map this rank, and MoldUsesPerDay returns 0 while the
            // rank is 0.
            All.Add(N("he_molde", 0, 1, 1, 3, 0f, L.T("Molde"), L.T("1 vez al día, forja con rareza mínima Rara (1 punto), Épica (2) o Legendaria (3), pagando ×3 / ×6 / ×12.")));
            // Raises MoldUsesPerDay from 1 to 2.
            All.Add(N("he_molde2", 0, 1, 2, 1, 0f, L.T("Molde reforzado"), L.T("El Molde se puede usar 2 veces al día.")));
            // EncargoReady checks ownership of this node together with encargoWeek against
            // WeekKey.
            All.Add(N("he_encargo", 0, 1, 3, 1, 0f, L.T("Forja de encargo"), L.T("MAESTRÍA: 1 vez por semana, una pieza Mítica asegurada pagando ×20.")));
            // ScrapCostMult: 3 ranks cut the cost by 12%, and hv_ahorro can cut up to 10% more.
            All.Add(N("he_ahorro", 1, -1, 1, 3, 0.04f, L.T("Ahorro"), L.T("-4% de chatarra al forjar, por punto.")));
            // CreditCostMult subtracts this together with hv_fundidor.
            All.Add(N("he_trato", 1, -1, 2, 3, 0.04f, L.T("Buen trato"), L.T("-4% de créditos al forjar, por punto.")));
            // SalvageMult: 3 ranks give 1.3, plus up to 0.2 from five ranks of hv_desguace.
            All.Add(N("he_desguace", 1, -1, 3, 3, 0.10f, L.T("Desguace fino"), L.T("+10% de chatarra al desguazar, por punto.")));
            All.Add(N("he_tanda", 1, 0, 1, 3, 0.1f, L.T("Tanda"), L.T("Botón «Forjar 3»: tres piezas al azar 10% más baratas por punto.")));
            // EscalationStep subtracts rank × 0.005 from 0.03: rank 1 gives 0.025 and rank 3 gives
            // 0.015, matching the text.
            All.Add(N("he_ritmo", 1, 0, 2, 3, 0.005f, L.T("Ritmo"), L.T("Cada forja encarece menos la siguiente: +2.5 / 2 / 1.5% en vez de +3%.")));
            // Owning it makes EscalationCap return 2 instead of 3.
            All.Add(N("he_linea", 1, 0, 3, 1, 0f, L.T("Línea de montaje"), L.T("MAESTRÍA: el encarecimiento de la forja llega a ×2 como máximo (en vez de ×3).")));
            All.Add(N("he_rescate", 1, 1, 1, 1, 0.0f, L.T("Rescate"), L.T("Desguazar también devuelve material de bioma (más con más rareza).")));
            All.Add(N("he_fragmentos", 1, 1, 2, 1, 0f, L.T("Fragmentos"), L.T("Desguazar una pieza Épica o mejor da fragmentos.")));
            // Mastery of the salvage subbranch: needs he_rescate and he_fragmentos first.
            All.Add(N("he_nucleo", 1, 1, 3, 1, 0f, L.T("Núcleo de forja"), L.T("MAESTRÍA: desguazar una Legendaria o mejor te da un Núcleo de forja: tu siguiente forja al azar sale Épica o mejor.")));
            // InfuseCostMult: 3 ranks cut the cost by 30%, and the veteran hv_infusion can cut up
            // to 20% more.
            All.Add(N("he_infbarata", 2, -1, 1, 3, 0.1f, L.T("Infusión barata"), L.T("-10% al costo de infundir, por punto.")));
            All.Add(N("he_reforja", 2, -1, 2, 1, 0f, L.T("Reforja"), L.T("Puedes volver a tirar los rasgos de una pieza (chatarra + créditos).")));
            // InfusedStatBonus: rank 3 gives 0.09, added to hv_aleacion and he_supremo.
            All.Add(N("he_aleacion", 2, -1, 3, 3, 0.03f, L.T("Aleación"), L.T("+3% a las estadísticas de las piezas infundidas, por punto.")));
            // MaxInfusions returns 2 when this node is owned.
            All.Add(N("he_doble", 2, 0, 1, 1, 0f, L.T("Doble infusión"), L.T("Una pieza puede llevar 2 elementos distintos.")));
            // ElementMult is 1 + 0.1 per rank.
            All.Add(N("he_pureza", 2, 0, 2, 3, 0.1f, L.T("Pureza"), L.T("Los efectos de los elementos son +10% más fuertes, por punto.")));
            // MaxInfusions checks this before he_doble and returns 3; as a mastery it can only be
            // learned after he_doble and he_pureza.
            All.Add(N("he_triple", 2, 0, 3, 1, 0f, L.T("Triple infusión"), L.T("MAESTRÍA: una pieza puede llevar los 3 elementos.")));
            // Only two ranks; AscendMax maps rank 1 to 2 and rank 2 to 3.
            All.Add(N("he_subir", 2, 1, 1, 2, 0f, L.T("Ascenso"), L.T("Sube una rareza a una pieza que ya tienes: hasta Rara (1 punto) o Épica (2).")));
            All.Add(N("he_ascbarato", 2, 1, 2, 3, 0.1f, L.T("Ascenso barato"), L.T("-10% al costo de subir rareza, por punto.")));
            // AscendMax returns 4 whenever this is owned, and checks it before the rank of
            // he_subir.
            All.Add(N("he_ascleg", 2, 1, 3, 1, 0f, L.T("Ascenso legendario"), L.T("MAESTRÍA: puedes subir piezas hasta Legendaria.")));

            // ---- Mecánico --------------------------------------------------
            All.Add(M("mc_taller", 0, -1, 1, 3, 0.06f, L.T("Taller propio"), L.T("-6% al costo de reparar, por punto.")));
            // perRank 1 makes Value equal to the rank, which KitUses rounds into 1 to 3 uses.
            All.Add(M("mc_kit", 0, -1, 2, 3, 1f, L.T("Kit de campo"), L.T("Cuando tu bestia baja de 25% de vida, se repara sola un 30%: 1 / 2 / 3 veces por salida (se recarga al volver al hangar).")));
            All.Add(M("mc_gratis", 0, -1, 3, 1, 0f, L.T("Cliente frecuente"), L.T("La primera reparación de cada día es gratis.")));
            // KitAmount uses a base of 0.45 instead of 0.3 when this is owned.
            All.Add(M("mc_kitgrande", 0, 0, 1, 1, 0f, L.T("Kit grande"), L.T("El kit de campo repara 45% en vez de 30%.")));
            // Adds one use to KitUses through Value, since its perRank is 1.
            All.Add(M("mc_kitmas", 0, 0, 2, 1, 1f, L.T("Kit extra"), L.T("+1 uso del kit de campo por salida.")));
            All.Add(M("mc_sinbaja", 0, 0, 3, 1, 0f, L.T("Sin baja"), L.T("MAESTRÍA: la primera vez que tu bestia iba a caer en una salida, se levanta con 25% de vida.")));
            All.Add(M("mc_kitmanada", 0, 1, 1, 1, 0f, L.T("Reparar compañera"), L.T("El kit de campo también sirve con tu manada.")));
            All.Add(M("mc_aura", 0, 1, 2, 3, 0.005f, L.T("Aura de taller"), L.T("Tus compañeras cercanas recuperan 0.5% de vida por segundo fuera de combate, por punto.")));
            All.Add(M("mc_brigada", 0, 1, 3, 1, 0.15f, L.T("Brigada"), L.T("MAESTRÍA: cada vez que se usa el kit, toda tu manada cercana recupera además un 15%.")));
            // CapacityAdd: a flat 5 per rank, plus 2 per veteran mv_bodega rank.
            All.Add(M("mc_bodega", 1, -1, 1, 3, 5f, L.T("Bodega"), L.T("+5 de capacidad de carga, por punto.")));
            // WeightMult: 3 ranks plus 5 veteran ranks give 1 − 0.12 − 0.05 = 0.83.
            All.Add(M("mc_ligeras", 1, -1, 2, 3, 0.04f, L.T("Piezas ligeras"), L.T("-4% al peso de todo lo que lleva tu bestia, por punto.")));
            // OverweightMult is 1 − 0.15 × rank, which is 0.55 at rank 3.
            All.Add(M("mc_suspension", 1, -1, 3, 3, 0.15f, L.T("Suspensión"), L.T("-15% a la penalización por sobrepeso, por punto.")));
            // Feeds CapacityMult together with mc_supremo.
            All.Add(M("mc_chasis", 1, 0, 1, 3, 0.08f, L.T("Chasis reforzado"), L.T("+8% de capacidad de carga, por punto.")));
            All.Add(M("mc_blindaje", 1, 0, 2, 1, 0f, L.T("Blindaje sin peso"), L.T("Las armaduras que frenan (Bastión, Asalto, Vigía) frenan la mitad.")));
            // FreeOverweight returns this Value, which is 0.1 when owned.
            All.Add(M("mc_tanque", 1, 0, 3, 1, 0.1f, L.T("Tanque"), L.T("MAESTRÍA: puedes ir hasta 10% arriba de tu capacidad sin ninguna penalización.")));
            // Feeds EnergyMult together with mc_supremo.
            All.Add(M("mc_generador", 1, 1, 1, 3, 0.08f, L.T("Generador afinado"), L.T("+8% de energía máxima, por punto.")));
            All.Add(M("mc_turbo", 1, 1, 2, 3, 0.1f, L.T("Turbo eficiente"), L.T("El turbo gasta 10% menos energía, por punto.")));
            // OverdriveExtra returns this Value, 3 when owned.
            All.Add(M("mc_sobrealim", 1, 1, 3, 1, 3f, L.T("Sobrealimentar"), L.T("MAESTRÍA: la Sobrecarga dura 3 s más.")));
            // ScanExtra adds 8 per rank. ex_escaner also feeds it, but Value zeroes whichever node
            // is off-spec, so at most one of the two counts.
            All.Add(M("mc_escaner", 2, -1, 1, 3, 8f, L.T("Escáner largo"), L.T("El Escáner dura 8 s más, por punto.")));
            // TrapExtra returns 4 per rank.
            All.Add(M("mc_trampa", 2, -1, 2, 3, 4f, L.T("Trampa reforzada"), L.T("La Trampa de doma dura 4 s más, por punto.")));
            // Both TurretDamageMult and TurretLife scale with this; in TurretLife, 25 × 0.2 = 5
            // extra per rank.
            All.Add(M("mc_torreta", 2, -1, 3, 3, 0.2f, L.T("Torreta blindada"), L.T("La Torreta hace 20% más daño y dura 5 s más, por punto.")));
            // DronePowerMult is 1 + 0.25 per rank.
            All.Add(M("mc_dron", 2, 0, 1, 3, 0.25f, L.T("Dron potenciado"), L.T("+25% a la potencia de tu dron (reparar, disparar o recolectar), por punto.")));
            All.Add(M("mc_dronrep", 2, 0, 2, 1, 0f, L.T("Dron de la manada"), L.T("En modo Reparación, el dron también repara a tu manada.")));
            All.Add(M("mc_enjambre", 2, 0, 3, 1, 0f, L.T("Doble función"), L.T("MAESTRÍA: el dron repara a tu bestia además de hacer su modo (Ataque o Recolector).")));
            All.Add(M("mc_doble", 2, 1, 1, 1, 0f, L.T("Doble torreta"), L.T("La Torreta pone 2 a la vez.")));
            // Feeds GadgetCooldownMult together with mv_recarga.
            All.Add(M("mc_recarga", 2, 1, 2, 3, 0.1f, L.T("Recarga rápida"), L.T("Tus gadgets se recargan 10% más rápido, por punto.")));
            // Multiplies turret damage by 1.5 and turret life by 2 in the getters below.
            All.Add(M("mc_fortin", 2, 1, 3, 1, 0f, L.T("Fortín"), L.T("MAESTRÍA: las torretas duran el doble y hacen 50% más daño.")));

            // Static field initializers run before this body, so DomadorNodes, ExploradorTactico
            // and VeteranosYSupremas are already built here. Herrero and Mecánico go in first. Contains
            // skips a definition that is already in All.
            foreach (CmdNodeDef d in DomadorNodes) if (!All.Contains(d)) All.Add(d);
            // Domador is already in All by this point; Explorador and Táctico follow in list
            // order.
            foreach (CmdNodeDef d in ExploradorTactico) if (!All.Contains(d)) All.Add(d);
            // Veteran and supreme nodes of all five specialties go in last, so All ends with them.
            foreach (CmdNodeDef d in VeteranosYSupremas) if (!All.Contains(d)) All.Add(d);
        }

        /// <summary>
        /// Linear scan of All that returns the first node of that specialty whose Supreme flag is
        /// set.
        /// </summary>
        public static CmdNodeDef SupremeOf(Spec s)
        {
            // Ninguna has no nodes, so for it the loop finds nothing.
            foreach (var d in All) if (d.spec == (int)s && d.Supreme) return d;
            // Reached when no node matches.
            return null;
        }

        /// <summary>
        /// Sum of maxRank over every node of the specialty, veteran and supreme nodes included;
        /// Ninguna gives 0.
        /// </summary>
        public static int TreeCapacity(Spec s)
        {
            int total = 0;
            foreach (var d in All) if (d.spec == (int)s) total += d.maxRank;
            return total;
        }

        /// <summary>
        /// Scales and then rounds: a base requirement of 120.4 becomes 361.2, then 361.
        /// </summary>
        public static float XpToNext(int level) => Mathf.Round(XpFactor * Progression.XpToNext(level));

        /// <summary>
        /// A null profile counts as level 1; stored values outside 1..100 are clamped here but not
        /// rewritten.
        /// </summary>
        public static int Level(PlayerProfile p) => Mathf.Clamp(p != null ? p.cmdLevel : 1, 1, MaxLevel);
        /// <summary>
        /// One point per level after the first: level 1 has 0 points and level 100 has 99.
        /// </summary>
        public static int TotalPoints(PlayerProfile p) => Level(p) - 1;

        /// <summary>
        /// Sums the ranks of every TalentRank in the profile, whatever specialty the node belongs
        /// to; ChangeSpec always clears the ranks, so they come from the current tree.
        /// </summary>
        public static int Spent(PlayerProfile p)
        {
            int s = 0;
            if (p?.cmdNodes != null) foreach (var t in p.cmdNodes) s += t.rank;
            return s;
        }
        /// <summary>
        /// Never negative, even when the stored ranks exceed TotalPoints: level 10 (9 points) with
        /// 12 ranks spent gives 0.
        /// </summary>
        public static int FreePoints(PlayerProfile p) => Mathf.Max(0, TotalPoints(p) - Spent(p));

        /// <summary>
        /// Out-of-range stored values are clamped into the enum; a null profile gives Ninguna.
        /// </summary>
        public static Spec Current(PlayerProfile p) => p != null ? (Spec)Mathf.Clamp(p.spec, 0, 5) : Spec.Ninguna;
        public static bool Is(PlayerProfile p, Spec s) => Current(p) == s;

        public static void AddXp(GameManager gm, float amount)
        {
            // A missing manager or profile, or a non-positive amount, changes nothing.
            var p = gm != null ? gm.Profile : null;
            if (p == null || amount <= 0f) return;
            // Ensure runs first so that cmdLevel is at least 1 before the comparisons below.
            Ensure(p);
            // At the cap, no XP is added at all.
            if (p.cmdLevel >= MaxLevel) return;
            p.cmdXp += amount;
            bool up = false;
            // Loops so that one large award can cross several levels, removing each level's
            // requirement in turn. If the requirements were 300 and then 360, 700 XP from zero at
            // level 1 would end at level 3 with 40 left.
            while (p.cmdLevel < MaxLevel && p.cmdXp >= XpToNext(p.cmdLevel))
            { p.cmdXp -= XpToNext(p.cmdLevel); p.cmdLevel++; up = true; }
            // XP past the cap is dropped, so no leftover is kept at level 100.
            if (p.cmdLevel >= MaxLevel) p.cmdXp = 0f;
            // The sound and toast happen only when at least one level was gained.
            if (!up) return;
            Sfx.Play2D(Sfx.LevelUp, 1f);
            // Reaching ChooseLevel without a specialty adds the choose prompt; with a specialty,
            // every new level mentions the extra point; otherwise there is no extra text.
            string extra = p.cmdLevel == ChooseLevel && p.spec == (int)Spec.Ninguna
                ? L.T(" ¡Ya puedes elegir especialización en la pestaña Comandante!") : p.spec != (int)Spec.Ninguna ? L.T(" +1 punto de habilidad (pestaña Comandante).") : "";
            // One toast for the final level reached, even when several levels were gained in one
            // call.
            gm.Toast(L.T("<b>Comandante nivel ") + p.cmdLevel + "</b>." + extra, 6f);
        }

        // ---- Estado del comandante --------------------------------------
        public static void Ensure(PlayerProfile p)
        {
            // Fills in defaults: level at least 1, an empty rank list, and a three-slot pick array
            // of -1 (no subbranch picked). Every method here that writes cmdNodes or cmdPick calls
            // this first.
            if (p.cmdLevel < 1) p.cmdLevel = 1;
            if (p.cmdNodes == null) p.cmdNodes = new List<TalentRank>();
            // A shorter array is replaced rather than extended, so any picks it held are lost.
            if (p.cmdPick == null || p.cmdPick.Length < 3) p.cmdPick = new int[] { -1, -1, -1 };
        }

        /// <summary>
        /// Linear search of All by id; the first match wins, and an unknown id gives null.
        /// </summary>
        public static CmdNodeDef Get(string id)
        {
            foreach (var d in All) if (d.id == id) return d;
            return null;
        }

        public static int Rank(PlayerProfile p, string id)
        {
            // A null profile or list counts as rank 0, the same as a node that was never learned.
            if (p?.cmdNodes == null) return 0;
            // If an id appeared twice in the list, the first entry's rank would be used.
            foreach (var t in p.cmdNodes) if (t.id == id) return t.rank;
            return 0;
        }

        // Valor de los bonos de UN nodo (0 si su especialidad no es la del jugador,
        // así que el resto del juego no necesita mirar de qué árbol es).
        public static float Value(PlayerProfile p, string id)
        {
            // An unknown id, a null profile or a node from another specialty contributes 0.
            var d = Get(id);
            if (d == null || p == null || p.spec != d.spec) return 0f;
            // Example: do_coraje at rank 2 gives 2 × 0.04 = 0.08 for a Domador, while a Táctico
            // profile holding the same ranks would get 0.
            return Rank(p, id) * d.perRank;
        }
        public static bool Has(PlayerProfile p, string id)
        {
            // The same specialty gate as Value, but it tests the rank, not rank × perRank, so
            // nodes with perRank 0 still count as owned.
            var d = Get(id);
            return d != null && p != null && p.spec == d.spec && Rank(p, id) > 0;
        }

        // Nodos de una especialidad en una rama y subrama (-1 = tronco), por tier.
        public static List<CmdNodeDef> Nodes(Spec s, int branch, int sub)
        {
            // Filters by specialty, branch and sub; sub -1 returns the trunk, including its
            // veteran nodes at tiers 4 and 5.
            var r = new List<CmdNodeDef>();
            foreach (var d in All) if (d.spec == (int)s && d.branch == branch && d.sub == sub) r.Add(d);
            // Sorted by tier, so tier 1 comes first.
            r.Sort((a, b) => a.tier.CompareTo(b.tier));
            return r;
        }

        // ---- Progreso del árbol ------------------------------------------
        private static int SpentIn(PlayerProfile p, int spec, int branch, int sub)
        {
            int s = 0;
            // Sums the ranks of the matching nodes; with sub -1 this includes veteran ranks, so
            // they raise TrunkPoints.
            foreach (var d in All) if (d.spec == spec && d.branch == branch && d.sub == sub) s += Rank(p, d.id);
            return s;
        }

        // Puntos gastados en el tronco.
        public static int TrunkPoints(PlayerProfile p, int branch) => SpentIn(p, p.spec, branch, -1);

        // ¿Esta subrama está cerrada porque tienes abierta la otra? (Se abre igual
        // al pasar el nivel SecondSubLevel.)
        public static bool SubClosed(PlayerProfile p, int branch, int sub)
        {
            // A missing pick array or an out-of-range branch, such as SupremeBranch 3, is never
            // closed.
            if (p?.cmdPick == null || branch < 0 || branch >= p.cmdPick.Length) return false;
            // perm is the subbranch first learned in this branch, or -1 if none has been.
            int perm = p.cmdPick[branch];
            // Closed only when another subbranch was picked and the level is still below
            // SecondSubLevel: with pick 0, sub 1 is closed at level 74 and opens at 75.
            return perm >= 0 && perm != sub && Level(p) < SecondSubLevel;
        }

        // ¿Se puede sacar ahora este nodo? Devuelve null si sí, o el motivo.
        public static string CanLearn(PlayerProfile p, CmdNodeDef d)
        {
            // The checks run in this order, and the first one that fails gives the message; null
            // means the node can be learned.
            if (p == null || d == null) return "—";
            if (p.spec != d.spec) return L.T("No es de tu especialización.");
            // A node at maxRank can take no more points.
            if (Rank(p, d.id) >= d.maxRank) return L.T("Ya está al máximo.");
            if (FreePoints(p) <= 0) return L.T("No tienes puntos libres.");
            // Nodes with minLevel 0 skip the level gate.
            if (d.minLevel > 0 && Level(p) < d.minLevel) return L.T("Se abre en el nivel ") + d.minLevel + L.T(" de comandante.");
            // Supreme nodes return here, skipping every trunk and subbranch rule below.
            if (d.Supreme) return null;
            if (d.sub < 0)
            {
                // Trunk tier t needs (t − 1) × 2 points already in that trunk: 0 for tier 1, 2 for
                // tier 2, 4 for tier 3, and 6 and 8 for the veteran tiers 4 and 5.
                if (d.tier >= 2 && TrunkPoints(p, d.branch) < (d.tier - 1) * 2) return L.T("Pon ") + ((d.tier - 1) * 2) + L.T(" puntos en este tronco primero.");
                return null;
            }
            // Every subbranch node first needs SubUnlock (5) points in its branch's trunk.
            if (TrunkPoints(p, d.branch) < SubUnlock) return L.T("Pon ") + SubUnlock + L.T(" puntos en el tronco para abrir sus subramas.");
            // Learn sets the branch's pick, so the first subbranch node learned in a branch
            // decides which subbranch this check closes.
            if (SubClosed(p, d.branch, d.sub)) return L.T("Elegiste la otra subrama (se abre también en el nivel ") + SecondSubLevel + L.T(" de comandante, o reinicia tus puntos).");
            // Tier 2 needs at least one point somewhere in this subbranch; before that, only the
            // tier-1 node passes.
            if (d.tier == 2 && SpentIn(p, d.spec, d.branch, d.sub) < 1) return L.T("Pon un punto en el primer nodo de esta subrama.");
            // A mastery needs at least one rank in every other node of its subbranch; Nodes also
            // returns d itself, which the loop skips.
            if (d.Mastery)
                foreach (var o in Nodes((Spec)d.spec, d.branch, d.sub))
                    if (o != d && Rank(p, o.id) < 1) return L.T("La Maestría pide un punto en los otros dos nodos.");
            return null;
        }

        public static bool Learn(PlayerProfile p, CmdNodeDef d)
        {
            // Reruns every rule through CanLearn, so a point is only spent when CanLearn allows
            // it.
            if (CanLearn(p, d) != null) return false;
            Ensure(p);
            // The first subbranch node learned in a branch records that subbranch as the branch's
            // pick, and later learns leave it alone; SubClosed reads it. Trunk, veteran and
            // supreme nodes have sub -1 and never set it.
            if (d.sub >= 0 && p.cmdPick[d.branch] < 0) p.cmdPick[d.branch] = d.sub;
            // An existing entry gains one rank; otherwise a new entry starts at rank 1.
            foreach (var t in p.cmdNodes) if (t.id == d.id) { t.rank++; return true; }
            p.cmdNodes.Add(new TalentRank { id = d.id, rank = 1 });
            return true;
        }

        /// <summary>
        /// Free while specFreeChange is set; otherwise 2000 per level, e.g. 60000 at level 30. A
        /// null profile counts as level 1, giving 2000.
        /// </summary>
        public static int ChangeCost(PlayerProfile p) => p?.specFreeChange == true ? 0 : ChangeCostPerLevel * Level(p);
        /// <summary>
        /// Half the change cost, e.g. 40000 at level 40; specFreeChange is not considered here.
        /// </summary>
        public static int RespecCost(PlayerProfile p) => ChangeCostPerLevel * Level(p) / 2;
        public static int DaysToChange(PlayerProfile p)
        {
            // No cooldown for a null profile, for one that never paid for a change (ticks 0) or
            // for one holding a free change.
            if (p == null || p.specChangedTicks <= 0 || p.specFreeChange) return 0;
            // Example: a change 2.5 days ago leaves 7 − 2.5 = 4.5, rounded up to 5 days.
            double days = (GameClock.UtcNow.Ticks - p.specChangedTicks) / (double)System.TimeSpan.TicksPerDay;
            // Clamped to 0 once the seven days have passed.
            return Mathf.Max(0, Mathf.CeilToInt((float)(ChangeDays - days)));
        }

        // Libera los puntos y las subramas elegidas.
        private static void ClearPoints(PlayerProfile p)
        {
            // Every caller runs Ensure first, so cmdNodes is not null here.
            p.cmdNodes.Clear();
            // A fresh array, so every branch goes back to having no pick.
            p.cmdPick = new int[] { -1, -1, -1 };
        }

        // Cambia de especialidad. Devuelve null si se pudo, o el motivo.
        public static string ChangeSpec(GameManager gm, Spec s)
        {
            var p = gm.Profile;
            Ensure(p);
            // A level below ChooseLevel blocks even the first choice.
            if (Level(p) < ChooseLevel) return L.T("Necesitas nivel ") + ChooseLevel + L.T(" de comandante.");
            // Available refuses only Ninguna.
            if (!Available(s)) return L.T("Ese árbol llega en la próxima actualización.");
            if (p.spec == (int)s) return L.T("Ya es tu especialización.");
            // The first choice, made from Ninguna, skips the cooldown and the cost and does not
            // start the cooldown clock.
            if (p.spec != (int)Spec.Ninguna)
            {
                int days = DaysToChange(p);
                // Picks the singular or plural day text.
                if (days > 0) return L.T("Podrás cambiar de especialización en ") + days + (days == 1 ? L.T(" día.") : L.T(" días."));
                int cost = ChangeCost(p);
                if (p.credits < cost) return L.T("Cambiar cuesta ") + cost + L.T(" créditos.");
                // Credits are taken only after both the cooldown and funds checks pass.
                p.credits -= cost;
                // Paying uses up any free change and stamps the time that DaysToChange measures
                // from.
                p.specFreeChange = false;
                p.specChangedTicks = GameClock.UtcNow.Ticks;
            }
            // Old ranks and picks are cleared in both cases, since they belong to the previous
            // tree.
            ClearPoints(p);
            p.spec = (int)s;
            gm.Save();
            return null;
        }

        /// <summary>
        /// Clears the points with no cost and no check, then notifies the manager and saves; unlike
        /// Respec, it also runs when nothing was spent.
        /// </summary>
        public static void RespecFree(GameManager gm)
        {
            var p = gm.Profile;
            Ensure(p);
            ClearPoints(p);
            gm.OnCommanderChanged();
            gm.Save();
        }

        // Reinicia los puntos pagando créditos. Devuelve null si se pudo, o el motivo.
        public static string Respec(GameManager gm)
        {
            var p = gm.Profile;
            Ensure(p);
            // With no ranks spent there is nothing to reset, so nothing is charged.
            if (Spent(p) == 0) return L.T("No tienes puntos gastados.");
            // The cost depends on the level, not on how many points were spent.
            int cost = RespecCost(p);
            if (p.credits < cost) return L.T("Reiniciar cuesta ") + cost + L.T(" créditos.");
            // Credits are taken only after the funds check passes.
            p.credits -= cost;
            ClearPoints(p);
            gm.Save();
            return null;
        }

        // ---- Herrero -----------------------------------------------------
        public static int RarityBonusPct(PlayerProfile p)
            => Mathf.Clamp(Mathf.RoundToInt(100f * (Value(p, "he_mano") + Value(p, "he_chispa") + Value(p, "he_golpe"))), 0, 15);

        /// <summary>
        /// Ranks count only for a Herrero; otherwise, or at rank 0, the forge's own limit applies.
        /// </summary>
        public static int PityLimit(PlayerProfile p)
        {
            // Rank 3 is the maximum, so r >= 3 covers the top step.
            int r = Is(p, Spec.Herrero) ? Rank(p, "he_seguro") : 0;
            if (r >= 3) return 30;
            if (r == 2) return 32;
            if (r == 1) return 35;
            return Forge.PityLimit;
        }

        /// <summary>
        /// Additive: he_temple at 3 ranks, hv_temple at 5 and he_supremo at 25 give 1 + 0.12 + 0.05
        /// + 0.125 = 1.295.
        /// </summary>
        public static float ForgedStatMult(PlayerProfile p) => 1f + Value(p, "he_temple") + Value(p, "hv_temple") + Value(p, "he_supremo");
        /// <summary>
        /// Both nodes maxed give 1 − 0.12 − 0.10 = 0.78.
        /// </summary>
        public static float ScrapCostMult(PlayerProfile p) => 1f - Value(p, "he_ahorro") - Value(p, "hv_ahorro");
        /// <summary>
        /// he_trato at 3 ranks and hv_fundidor at 5 give 1 − 0.12 − 0.10 = 0.78.
        /// </summary>
        public static float CreditCostMult(PlayerProfile p) => 1f - Value(p, "he_trato") - Value(p, "hv_fundidor");
        /// <summary>
        /// 0.03 per forge with no ranks.
        /// </summary>
        public static float EscalationStep(PlayerProfile p) => 0.03f - Value(p, "he_ritmo");
        /// <summary>
        /// 2 with he_linea, 3 without.
        /// </summary>
        public static float EscalationCap(PlayerProfile p) => Has(p, "he_linea") ? 2f : 3f;
        /// <summary>
        /// Both maxed: 1 + 0.30 + 0.20 = 1.5.
        /// </summary>
        public static float SalvageMult(PlayerProfile p) => 1f + Value(p, "he_desguace") + Value(p, "hv_desguace");
        /// <summary>
        /// Both maxed: 1 − 0.30 − 0.20 = 0.5.
        /// </summary>
        public static float InfuseCostMult(PlayerProfile p) => 1f - Value(p, "he_infbarata") - Value(p, "hv_infusion");
        /// <summary>
        /// A bonus fraction rather than a multiplier: 0 when none of the three nodes is owned.
        /// </summary>
        public static float InfusedStatBonus(PlayerProfile p) => Value(p, "he_aleacion") + Value(p, "hv_aleacion") + Value(p, "he_supremo");
        /// <summary>
        /// 1.3 at rank 3 of he_pureza.
        /// </summary>
        public static float ElementMult(PlayerProfile p) => 1f + Value(p, "he_pureza");

        public static int MaxInfusions(PlayerProfile p)
        {
            // The higher count is checked first; a player off the Herrero tree gets 1.
            if (Has(p, "he_triple")) return 3;
            return Has(p, "he_doble") ? 2 : 1;
        }

        public static int AscendMax(PlayerProfile p)
        {
            // he_ascleg wins over any rank of he_subir.
            if (Has(p, "he_ascleg")) return 4;
            int r = Is(p, Spec.Herrero) ? Rank(p, "he_subir") : 0;
            if (r >= 2) return 3;
            if (r == 1) return 2;
            // -1 when neither ascension node is available.
            return -1;
        }

        public static int MoldUsesPerDay(PlayerProfile p)
        {
            // 0 for a non-Herrero profile or one with no Molde ranks.
            if (!Is(p, Spec.Herrero) || Rank(p, "he_molde") == 0) return 0;
            // he_molde2 adds the second daily use.
            return Has(p, "he_molde2") ? 2 : 1;
        }

        public static Rarity MoldRarity(PlayerProfile p)
        {
            // The rank is read without a specialty gate; rank 0 also falls through to Rara.
            int r = Rank(p, "he_molde");
            if (r >= 3) return Rarity.Legendaria;
            if (r == 2) return Rarity.Epica;
            return Rarity.Rara;
        }

        public static int MoldMult(PlayerProfile p)
        {
            // The price multiplier paired with MoldRarity: 3, 6 or 12.
            int r = Rank(p, "he_molde");
            if (r >= 3) return 12;
            if (r == 2) return 6;
            return 3;
        }

        /// <summary>
        /// Whole days of GameClock.Now's ticks; the key goes up by one each day.
        /// </summary>
        public static int TodayKey() => (int)(GameClock.Now.Ticks / System.TimeSpan.TicksPerDay);
        /// <summary>
        /// Integer division groups 7 consecutive day keys: keys 700–706 give week 100, and 707
        /// starts week 101.
        /// </summary>
        public static int WeekKey() => TodayKey() / 7;

        /// <summary>
        /// Uses recorded on an earlier day don't count: with 2 uses per day, moldDay today and
        /// moldUses 1 leave 1, while moldDay yesterday leaves 2.
        /// </summary>
        public static int MoldUsesLeft(PlayerProfile p) => Mathf.Max(0, MoldUsesPerDay(p) - (p.moldDay == TodayKey() ? p.moldUses : 0));
        /// <summary>
        /// Ready once per WeekKey; encargoWeek holds the week it was last used.
        /// </summary>
        public static bool EncargoReady(PlayerProfile p) => Has(p, "he_encargo") && p.encargoWeek != WeekKey();

        // ---- Mecánico ----------------------------------------------------
        public static float RepairCostMult(PlayerProfile p) => 1f - Value(p, "mc_taller") - Value(p, "mv_taller");
        /// <summary>
        /// Rounded because Value is a float: mc_kit at rank 3 plus mc_kitmas gives 4 uses.
        /// </summary>
        public static int KitUses(PlayerProfile p) => Mathf.RoundToInt(Value(p, "mc_kit") + Value(p, "mc_kitmas"));
        /// <summary>
        /// A base of 0.3, or 0.45 with mc_kitgrande, plus up to 0.1 from five mv_kit ranks.
        /// </summary>
        public static float KitAmount(PlayerProfile p) => (Has(p, "mc_kitgrande") ? 0.45f : 0.3f) + Value(p, "mv_kit");
        public static float CapacityAdd(PlayerProfile p) => Value(p, "mc_bodega") + Value(p, "mv_bodega");
        /// <summary>
        /// CapacityAdd is a flat sum and this is a factor; mc_supremo raises both this and
        /// EnergyMult.
        /// </summary>
        public static float CapacityMult(PlayerProfile p) => 1f + Value(p, "mc_chasis") + Value(p, "mc_supremo");
        public static float WeightMult(PlayerProfile p) => 1f - Value(p, "mc_ligeras") - Value(p, "mv_ligeras");
        /// <summary>
        /// 0.55 at rank 3 of mc_suspension.
        /// </summary>
        public static float OverweightMult(PlayerProfile p) => 1f - Value(p, "mc_suspension");
        public static float FreeOverweight(PlayerProfile p) => Value(p, "mc_tanque");
        public static float EnergyMult(PlayerProfile p) => 1f + Value(p, "mc_generador") + Value(p, "mc_supremo");
        public static float BoostCostCut(PlayerProfile p) => Value(p, "mc_turbo");
        public static float OverdriveExtra(PlayerProfile p) => Value(p, "mc_sobrealim");
        public static float ScanExtra(PlayerProfile p) => Value(p, "mc_escaner") + Value(p, "ex_escaner");
        public static float TrapExtra(PlayerProfile p) => Value(p, "mc_trampa");
        /// <summary>
        /// With everything maxed: (1 + 0.6 + 0.2) × 1.5 = 2.7.
        /// </summary>
        public static float TurretDamageMult(PlayerProfile p) => (1f + Value(p, "mc_torreta") + Value(p, "mv_torreta")) * (Has(p, "mc_fortin") ? 1.5f : 1f);
        /// <summary>
        /// A base of 25 plus 5 per mc_torreta rank: 40 at rank 3, doubled to 80 by mc_fortin.
        /// </summary>
        public static float TurretLife(PlayerProfile p) => (25f + 25f * Value(p, "mc_torreta")) * (Has(p, "mc_fortin") ? 2f : 1f);
        /// <summary>
        /// Both maxed: 1 − 0.3 − 0.1 = 0.6.
        /// </summary>
        public static float GadgetCooldownMult(PlayerProfile p) => 1f - Value(p, "mc_recarga") - Value(p, "mv_recarga");
        public static float DronePowerMult(PlayerProfile p) => 1f + Value(p, "mc_dron");

        // ---- Domador -----------------------------------------------------
        public static float TameChanceAdd(PlayerProfile p) => Value(p, "do_mano") + Value(p, "dv_mano");
        /// <summary>
        /// Both maxed: 1 − 0.3 − 0.1 = 0.6.
        /// </summary>
        public static float TameTimeMult(PlayerProfile p) => 1f - Value(p, "do_paciencia") - Value(p, "dv_paciencia");
        public static float PotentialAdd(PlayerProfile p) => Value(p, "do_ojo");

        public static float ShinyMult(PlayerProfile p)
        {
            // A step table by rank, since do_destello has perRank 0; a player off the Domador tree
            // gets 1.
            int r = Is(p, Spec.Domador) ? Rank(p, "do_destello") : 0;
            if (r >= 3) return 2f;
            if (r == 2) return 1.5f;
            if (r == 1) return 1.25f;
            return 1f;
        }

        public static float LegendaryTameAdd(PlayerProfile p) => Value(p, "do_respeto");
        /// <summary>
        /// Once per WeekKey, tracked by alphaTameWeek.
        /// </summary>
        public static bool CanTameAlpha(PlayerProfile p) => Has(p, "do_alfas") && p.alphaTameWeek != WeekKey();
        /// <summary>
        /// Both maxed: 1 − 0.45 − 0.15 = 0.4.
        /// </summary>
        public static float HatchMult(PlayerProfile p) => 1f - Value(p, "do_cria") - Value(p, "dv_cria");
        public static float OffspringPotential(PlayerProfile p) => Value(p, "do_sangre");
        /// <summary>
        /// A base of 3 slots, plus one per do_rancho rank (perRank 1), plus whatever
        /// Shop.ExtraRanch returns.
        /// </summary>
        public static int RanchSlots(PlayerProfile p) => 3 + Mathf.RoundToInt(Value(p, "do_rancho")) + Shop.ExtraRanch(p);
        /// <summary>
        /// Both maxed: 1 + 0.75 + 0.25 = 2.
        /// </summary>
        public static float RanchMult(PlayerProfile p) => 1f + Value(p, "do_pastoreo") + Value(p, "dv_pastoreo");
        /// <summary>
        /// Both maxed: 1 + 0.15 + 0.10 = 1.25.
        /// </summary>
        public static float PackXpMult(PlayerProfile p) => 1f + Value(p, "do_vinculo") + Value(p, "dv_vinculo");
        public static float CompanionSyncMult(PlayerProfile p) => 1f + Value(p, "do_lealtad");
        /// <summary>
        /// A bonus fraction: 0.12 + 0.05 + 0.125 = 0.295 with all three maxed.
        /// </summary>
        public static float CompanionCourage(PlayerProfile p) => Value(p, "do_coraje") + Value(p, "dv_coraje") + Value(p, "do_supremo");
        /// <summary>
        /// Floored at 0.3; do_voz at rank 3 gives 1 − 0.6 = 0.4.
        /// </summary>
        public static float RetargetMult(PlayerProfile p) => Mathf.Max(0.3f, 1f - Value(p, "do_voz"));

        // ---- Explorador --------------------------------------------------
        public static int VeinAmount(PlayerProfile p, int baseAmount, out string note)
        {
            // note stays null unless a bonus triggers, and the caller reads it through the out
            // parameter.
            note = null;
            // Example: a base of 10 with ex_vetas at rank 3 and xv_vetas at rank 2 gives 10 × 1.51
            // = 15.1.
            float amount = baseAmount * (1f + Value(p, "ex_vetas") + Value(p, "xv_vetas"));
            // Random.value lies in [0, 1], so ex_doble at rank 2 (0.2) doubles about one vein in
            // five, and at rank 0 no vein doubles.
            if (Random.value < Value(p, "ex_doble"))
            {
                amount *= 2f;
                note = L.T("¡doble veta!");
            }
            // Filón hits the first vein of each day and then marks the day as used, so any call
            // made while it is ready consumes it; it stacks with the double, as in 15.1 → 30.2 →
            // 151.
            if (Has(p, "ex_filon") && p.filonDay != TodayKey())
            {
                amount *= 5f;
                p.filonDay = TodayKey();
                // This note replaces the double-vein note when both trigger.
                note = L.T("¡FILÓN ×5!");
            }
            // Rounded and at least 1, even for a base of 0.
            return Mathf.Max(1, Mathf.RoundToInt(amount));
        }

        public static float VeinDamageMult(PlayerProfile p) => 1f + Value(p, "ex_pico");
        /// <summary>
        /// Takes whichever range is larger: 160 (300 while scanning) plus 60 per ex_radar rank, or
        /// 400 with ex_mapa. Radar rank 2 while not scanning gives 280, and ex_mapa lifts it to
        /// 400.
        /// </summary>
        public static float OreMapRange(PlayerProfile p, bool scanning) => Mathf.Max(Has(p, "ex_mapa") ? 400f : 0f, (scanning ? 300f : 160f) + Value(p, "ex_radar"));
        /// <summary>
        /// ex_supremo also feeds KillCreditMult below.
        /// </summary>
        public static float KillScrapMult(PlayerProfile p) => 1f + Value(p, "ex_carrona") + Value(p, "xv_carrona") + Value(p, "ex_supremo");
        public static float KillCreditMult(PlayerProfile p) => 1f + Value(p, "ex_saqueo") + Value(p, "ex_supremo");
        public static float ChestMult(PlayerProfile p) => 1f + Value(p, "ex_cofres");
        /// <summary>
        /// 2/3 of the refill time, which matches the 20 instead of 30 in ex_rellenar's text.
        /// </summary>
        public static float TreasureRefillMult(PlayerProfile p) => Has(p, "ex_rellenar") ? 2f / 3f : 1f;
        /// <summary>
        /// Maxed: (1 + 0.6 + 0.2) × 2 = 3.6.
        /// </summary>
        public static float TreasureMult(PlayerProfile p) => (1f + Value(p, "ex_tesoros") + Value(p, "xv_tesoros")) * (Has(p, "ex_sexto") ? 2f : 1f);
        public static float TreasureItemBonus(PlayerProfile p) => Value(p, "ex_hallazgo");
        public static float HeadDamageMult(PlayerProfile p) => 1f + Value(p, "ex_debil") + Value(p, "xv_debil");
        /// <summary>
        /// Floored at 0.1; at rank 3 it is 1 − 0.75 = 0.25.
        /// </summary>
        public static float TravelMult(PlayerProfile p) => Mathf.Max(0.1f, 1f - Value(p, "ex_viaje"));
        /// <summary>
        /// Both maxed: 1 − 0.3 − 0.1 = 0.6.
        /// </summary>
        public static float ExpeditionTimeMult(PlayerProfile p) => 1f - Value(p, "ex_expcorta") - Value(p, "xv_expcorta");
        public static float ExpeditionLootMult(PlayerProfile p) => 1f + Value(p, "ex_expbotin") + Value(p, "xv_expbotin");
        /// <summary>
        /// ex_expmas has one rank with perRank 1, so this is 0 or 1.
        /// </summary>
        public static int ExtraExpeditions(PlayerProfile p) => Mathf.RoundToInt(Value(p, "ex_expmas"));
        /// <summary>
        /// A base of 0.6 plus 0.1 per ex_agua rank, capped at 1: rank 3 gives 0.9.
        /// </summary>
        public static float WaterSlow(PlayerProfile p) => Mathf.Min(1f, 0.6f + Value(p, "ex_agua"));

        // ---- Táctico -----------------------------------------------------
        public static float PartDamageMult(PlayerProfile p) => 1f + Value(p, "ta_partes") + Value(p, "tv_partes") + Value(p, "ta_supremo");
        /// <summary>
        /// An additive bonus, not a multiplier: 0.12 + 0.05 + 0.125 = 0.295 with all three maxed.
        /// </summary>
        public static float BossDamageAdd(PlayerProfile p) => Value(p, "ta_jefes") + Value(p, "tv_jefes") + Value(p, "ta_supremo");
        public static float BrokenDamageAdd(PlayerProfile p) => Value(p, "ta_remate");
        /// <summary>
        /// Both maxed: 1 − 0.18 − 0.1 = 0.72.
        /// </summary>
        public static float OverdriveCdMult(PlayerProfile p) => 1f - Value(p, "ta_carga") - Value(p, "tv_carga");
        public static float SyncMult(PlayerProfile p) => 1f + Value(p, "ta_sinc") + Value(p, "tv_sinc");
        /// <summary>
        /// Both maxed: 0.24 + 0.10 = 0.34.
        /// </summary>
        public static float StatusDurationAdd(PlayerProfile p) => Value(p, "du_estados") + Value(p, "tv_estados");
        public static float DashCostCut(PlayerProfile p) => Value(p, "du_dash") + Value(p, "tv_dash");
        /// <summary>
        /// ex_cazador is an Explorador node and ta_botin a Táctico one; Value zeroes the off-spec
        /// node, so only one of them adds, giving 1.2 or 1.25.
        /// </summary>
        public static float BossLootMult(PlayerProfile p) => 1f + Value(p, "ex_cazador") + Value(p, "ta_botin");

        // ¿Esta bestia es del jugador?
        public static bool IsMine(BeastData d)
        {
            // Looks for this exact BeastData in the current profile's beast list.
            var gm = GameManager.Instance;
            // False when there is no manager, profile or beast list.
            return gm != null && gm.Profile != null && gm.Profile.beasts != null && gm.Profile.beasts.Contains(d);
        }
    }
}
