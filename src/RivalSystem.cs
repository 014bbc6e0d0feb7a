/*
 * Runs at most one rival beast at a time. Update waits for a timer to elapse, the first one about
 * six minutes after the first valid frame. It also needs the player to be piloting an active beast
 * of level 4 or more; then Spawn picks a roster entry, places it 130–180 m away and tags it as a
 * rival. While the rival lives, Update re-anchors its AI home to the player every second and
 * announces it within 90 m. It removes the rival after 240 s or when the player is in town.
 * OnRivalDied and OnPlayerDefeated update the per-rival RivalState stored in the profile and
 * reschedule the next appearance 480–840 s later.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias {

// Pilotos rivales: de vez en cuando aparece uno fijo, más fuerte que las
// bestias del suelo, que al morir da un objeto forjado. Al morir el jugador,
// el rival se burla y desaparece.
// El rival se marca en la brújula y se ancla cerca del jugador para no escaparse.
[System.Serializable]
public class RivalState
{
    public string id;
    /// <summary>
    /// Rank starts at 0 and is shown to the player as rank + 1; it raises the spawn level and
    /// potential in Spawn and picks the loot tier in OnRivalDied.
    /// </summary>
    public int rank, wins, losses;   // cada victoria = rango más alto
}

public class RivalDef
{
    public string id, name, nick, species; public int paint;
    public string intro, beaten, victory;
}

public class RivalSystem : MonoBehaviour
{
    public static readonly List<RivalDef> Roster = new List<RivalDef>() {
        new RivalDef(){ id="rex",   name=L.T("Rex"),         nick=L.T("Colmillo de Hierro"), species="colmillo", paint=1,
            intro=L.T("¿Esa lata es tu bestia? Te voy a enseñar lo que es un verdadero cazador."),
            beaten=L.T("Tsk... suerte de principiante. La próxima no será igual."),
            victory=L.T("Ja. Vuelve cuando sepas pilotar.") },
        new RivalDef(){ id="vibora",name=L.T("Vania"),       nick=L.T("La Víbora"),         species="navaja",    paint=2,
            intro=L.T("Dicen que eres rápido. Yo soy más rápida. Veamos."),
            beaten=L.T("Interesante... no me esperaba eso."),
            victory=L.T("Demasiado lento, novato.") },
        new RivalDef(){ id="doc",   name=L.T("Doc Tornillo"),nick=L.T("El Mecánico Loco"), species="coloso",   paint=8,
            intro=L.T("¡Mi Coloso tiene 47 mejoras ilegales! ¡Prueba esto!"),
            beaten=L.T("¡Imposible! ¡Mis cálculos eran perfectos!"),
            victory=L.T("La ciencia gana otra vez. Jejeje.") },
        new RivalDef(){ id="brasa", name=L.T("Brasa"),        nick=L.T("Reina del Volcán"),  species="igneo",     paint=3,
            intro=L.T("Domé a mi Ígneo en la lava. Tú no aguantas ni el calor."),
            beaten=L.T("Me quemé... por esta vez."),
            victory=L.T("Cenizas. Eso queda de ti.") },
        new RivalDef(){ id="nieve", name=L.T("Kael"),          nick=L.T("Nieve Silenciosa"),  species="escarcha",  paint=5,
            intro="...",
            beaten=L.T("...Bien hecho."),
            victory=L.T("...Débil.") },
    };

    BeastController current;     // rival vivo actual (uno a la vez)
    RivalDef currentDef;
    /// <summary>
    /// A negative value means nothing is scheduled yet; Update replaces it on its first frame with
    /// all dependencies present.
    /// </summary>
    float nextTime = -1f;
    /// <summary>
    /// Absolute Time.time at which the living rival leaves; like nextTime it is pushed forward
    /// while in title or arena.
    /// </summary>
    float leaveTime;
    /// <summary>
    /// Reset on each spawn so the intro line is shown once per rival appearance.
    /// </summary>
    bool announced;
    /// <summary>
    /// Countdown in seconds to the next re-anchor of the rival's AI home to the player.
    /// </summary>
    float homeT;

    /// <summary>
    /// Returns null for a dead beast even though the field may still point at it until OnRivalDied
    /// clears it.
    /// </summary>
    public BeastController Current => (current != null && current.IsAlive) ? current : null;
    public RivalDef CurrentDef => Current != null ? currentDef : null;
    /// <summary>
    /// Only the timer is moved to now; Update still needs piloting and an active beast of level 4
    /// or more before spawning.
    /// </summary>
    public void ForceSoon() { nextTime = Time.time; var g0 = GameManager.Instance; if (g0 != null) g0.Toast(L.T("[Prueba] Un rival saldrá en cuanto vayas pilotando una bestia de nivel 4 o más."),4f); }

    /// <summary>
    /// Finds the saved state for a rival id, creating the list and the entry on first use; if
    /// duplicates exist, the first match wins.
    /// </summary>
    public static RivalState State(PlayerProfile p, string id)
    {
        if (p.rivals == null) p.rivals = new List<RivalState>();
        foreach (var s in p.rivals) if (s.id == id) return s;
        var ns = new RivalState{ id=id }; p.rivals.Add(ns); return ns;
    }

    void Update()
    {
        var gm = GameManager.Instance;
        if (gm == null || gm.Profile == null || gm.World == null || gm.Spawner == null) return;
        if (nextTime < 0f) nextTime = Time.time + 360f; // ~6 min tras arrancar
        // Time spent on the title screen or in the arena pushes both deadlines forward by the
        // frame time, so it counts toward neither appearing nor leaving.
        if (gm.InTitle || gm.InArena) { nextTime += Time.deltaTime; leaveTime += Time.deltaTime; return; }

        if (current == null) {
            // Handles a rival whose object was destroyed elsewhere: the stale definition is
            // dropped before a new spawn is considered.
            if (currentDef != null) currentDef = null;
            var active = gm.Profile.ActiveBeast;
            // Exige tener bestia lo bastante fuerte (nivel 4 o más)
            if (Time.time >= nextTime && active != null && active.level >= 4 && gm.Piloting) Spawn(gm);
            return;
        }
        // ancla el rival al jugador para que no se escape del mapa
        homeT -= Time.deltaTime;
        var ai = current.GetComponent<WildBeastAI>();
        // Refreshes the AI home at most once per second rather than every frame.
        if (homeT <= 0f && ai != null) { homeT = 1.0f; ai.SetHome(gm.PlayerPosition); }
        // Anuncia cuando el jugador se acerca a menos de 90 m (no al aparecer)
        float pd = Vector3.Distance(current.transform.position, gm.PlayerPosition);
        if (!announced && pd < 90f) {
            announced = true;
            gm.Toast(currentDef.name + " «" + currentDef.nick + "»: \"" + currentDef.intro + "\"", 7f);
            Sfx.Play2D(Sfx.Special, 0.6f);
        }
        // The town check uses a 0 margin, so stepping into town dismisses the rival at once.
        if (Time.time >= leaveTime || gm.IsInTown(gm.PlayerPosition, 0f)) {
            gm.Toast(currentDef.name + L.T(" se aburrió de esperar y se fue."), 4f);
            Destroy(current.gameObject); current = null;
            // The next appearance comes 480–840 s (8–14 min) later.
            nextTime = Time.time + UnityEngine.Random.Range(480f, 840f);
        }
    }

    void Spawn(GameManager gm)
    {
        var p = gm.Profile; var beast = p.ActiveBeast;
        // Pool con rivales válidos (las especies solo salvajes exigen nivel mínimo + 2)
        var pool = new List<RivalDef>();
        foreach (var d in Roster) {
            var sd = Catalog.GetSpecies(d.species);
            // Species flagged wildOnly join the pool only when the player's beast is at least two
            // levels above the species minimum; with minLevel 20 that needs level 22.
            if (!sd.wildOnly || beast.level >= sd.minLevel + 2) pool.Add(d);
        }
        var def = pool[UnityEngine.Random.Range(0, pool.Count)];
        var st = State(p, def.id);

        // punto seguro cerca del jugador
        Vector3 pos = Vector3.zero; bool ok = false;
        // Up to 12 tries: each picks a random bearing and a distance of 130–180 m, clamps to ±500
        // on x and z, and rejects points within 70 m of town or less than 1 m above water.
        for (int i = 0; i < 12 && !ok; i++) {
            float a = UnityEngine.Random.value * Mathf.PI * 2f;
            pos = gm.PlayerPosition + new Vector3(Mathf.Sin(a),0,Mathf.Cos(a)) * UnityEngine.Random.Range(130f,180f);
            pos.x = Mathf.Clamp(pos.x, -500f, 500f); pos.z = Mathf.Clamp(pos.z, -500f, 500f);
            if (gm.IsInTown(pos, 70f)) continue;
            float h = gm.GroundHeight(pos);
            if (h < gm.World.waterLevel + 1f) continue;
            pos.y = h + 1f; ok = true;
        }
        // When every try fails, spawning is retried after 30 s instead of the full delay.
        if (!ok) { nextTime = Time.time + 30f; return; }

        // A level 12 beast against a rival of rank 3 gives level 15; the result is kept within
        // 1..30.
        int lvl = Mathf.Clamp(beast.level + st.rank, 1, 30);
        var data = WildSpawner.MakeWildData(lvl, def.species);
        // identidad única y nombre propio del rival
        data.uid = "rival_" + def.id;
        data.nickname = def.name;
        data.trait = UnityEngine.Random.Range(1, 4);
        // Potential grows 0.03 per rank and caps at 0.15: rank 2 gives 0.06, rank 5 or higher
        // gives 0.15.
        data.potential = Mathf.Min(0.15f, 0.03f*st.rank); // rivales más temibles con el rango
        // These two static fields are written immediately before BeastController.Spawn, so they
        // apply to this beast.
        BeastController.nextSpawnIsRival = true;
        BeastController.nextRivalPaint = def.paint;
        var b = BeastController.Spawn(data, Team.Wild, pos, Quaternion.identity, false);
        b.noTame = true; // los rivales no se domestican
        b.gameObject.name = "Rival_" + def.id;
        var wa = b.gameObject.AddComponent<WildBeastAI>();
        wa.Init(pos, false);
        wa.MakeRival();
        // The rival gets the same Died handler as a wild kill, plus OnRivalDied for rival-specific
        // rewards.
        b.Died += gm.OnWildKilled;
        b.Died += OnRivalDied;
        current = b; currentDef = def; announced = false;
        // The rival has 240 s to be found and fought before it leaves.
        leaveTime = Time.time + 240f;
        gm.Spawner.AdoptExtra(b);
        // The rank is shown 1-based, so a first encounter reads "rango 1".
        gm.Toast(L.T("¡Un piloto rival te busca! ") + def.name + " «" + def.nick + L.T("» (rango ") + (st.rank + 1) + L.T(", Nv ") + lvl + L.T(") está marcado en la brújula."), 7f);
    }

    void OnRivalDied(BeastController b, object src)
    {
        var gm = GameManager.Instance;
        // If the rival was already dismissed and currentDef cleared, the death is ignored.
        if (gm == null || currentDef == null) return;
        var st = State(gm.Profile, currentDef.id);
        // Tiers use the rank after this win: going from rank 2 to 3 moves the drop from the lowest
        // tier to the middle one.
        st.wins++; st.rank++;
        int lvl = b.data.level;
        ForgedWeapon drop;
        if (st.rank >= 5)      drop = Forge.Drop(lvl, 0.10f, 30f, 68f, 2f, 0f);
        else if (st.rank >= 3) drop = Forge.Drop(lvl, 0.10f, 50f, 50f, 0f, 0f);
        else                   drop = Forge.Drop(lvl, 0.10f, 100f,0f, 0f, 0f);
        if (drop != null) gm.Profile.forged.Add(drop);
        // Without a drop, the message uses the string returned by Forge.Consuelo instead.
        string got = drop != null ? (drop.name + " (" + Forge.RarityName(drop.Rarity) + ")") : Forge.Consuelo(gm, lvl, 1.5f);
        gm.Profile.rivalWins++;
        Guilds.Track(gm, Guilds.Task.Rival, 1);
        // League points equal 100 × new rank, so the first win gives 100 and the fifth gives 500.
        League.AddPoints(gm, 100 * st.rank, "rival");
        // The first two amounts scale with the beast level: at level 20 they are 2200 and 105.
        gm.GrantReward(600 + 80*lvl, 25 + 4*lvl, 3,
            currentDef.name + ": \"" + currentDef.beaten + L.T("\"  ·  Te llevas ") + got + ".");
        current = null;
        nextTime = Time.time + UnityEngine.Random.Range(480f, 840f);
    }

    public void OnPlayerDefeated(GameManager gm)
    {
        // Only a living rival reacts; with none present, a player defeat has no rival effect.
        if (Current == null) return;
        var st = State(gm.Profile, currentDef.id);
        st.losses++;
        gm.Toast(currentDef.name + ": \"" + currentDef.victory + "\"", 6f);
        Destroy(current.gameObject); current = null;
        nextTime = Time.time + UnityEngine.Random.Range(480f, 840f);
    }

    // Marcador del rival para la brújula
    public bool TryGetMarker(out Vector3 pos, out string label)
    {
        // The out values are set first so they are defined even when false is returned.
        pos = Vector3.zero; label = null;
        if (Current == null) return false;
        pos = current.transform.position; label = L.T("Rival: ") + currentDef.name;
        return true;
    }
}

}
