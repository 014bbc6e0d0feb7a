/*
 * Places up to six nests once, on the first Update with world and profile present. It samples a
 * 28×28 grid over ±500, drops points near town or ruins, sorts the rest by ground height from
 * highest down, and greedily keeps points at least 160 m apart. Each nest's orb is shown only
 * while it is ready; Update checks the player's distance and calls Collect. Collect awards
 * resources, rolls for an item, and stores the refill both in readyAt and in the profile's
 * cooldowns under "nido" plus the index. Whenever Cooldowns.Epoch changes, readyAt is rebuilt from
 * those profile cooldowns.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias {

// Nidos del cielo: 6 nidos colocados en el punto del terreno MÁS ALTO de distintos
// sitios del mundo. Acercarse a uno lo recoge y da recursos; se rellena con el tiempo.
public class SkyNests : MonoBehaviour
{
    public const int Count = 6;
    public const float Refill = 1800f; // 30 min por nido
    /// <summary>
    /// spots, nests and readyAt are parallel lists sharing the same index per nest.
    /// </summary>
    readonly List<Vector3> spots = new List<Vector3>();
    readonly List<Transform> nests = new List<Transform>();
    readonly List<float> readyAt = new List<float>(); // tiempo en que vuelve a estar recogible
    bool built;

    public IList<Vector3> Spots => spots;
    /// <summary>
    /// An index past the end of readyAt reports not ready.
    /// </summary>
    public bool Ready(int i) { return i < readyAt.Count && Time.time >= readyAt[i]; }

    void Build(GameManager gm)
    {
        // Set first so Build runs only once, even if fewer than six spots are found.
        built = true;
        var w = gm.World;
        // candidatos: rejilla del territorio, fuera de ciudad y de ruinas, ordenados por altura
        List<Vector3> cand = new List<Vector3>();
        const int STEPS = 28; // rejilla 28x28 = 784 puntos
        for (int gz = 0; gz < STEPS; gz++)
            for (int gx = 0; gx < STEPS; gx++) {
                // The grid step is 1000/27 ≈ 37 m, so gx = 27 lands exactly on +500.
                float x = -500f + gx * (1000f/(STEPS-1)), z = -500f + gz * (1000f/(STEPS-1));
                var p = new Vector3(x, 0, z);
                if (gm.IsInTown(p, 80f)) continue;
                bool nearRuin = false;
                foreach (var r in w.ruins) if (Vector2.Distance(new Vector2(r.x,r.z), new Vector2(x,z)) < 60f) { nearRuin = true; break; }
                if (nearRuin) continue;
                p.y = gm.GroundHeight(p);
                cand.Add(p);
            }
        // Sorted from highest to lowest ground, so the greedy pass favours peaks.
        cand.Sort((a,b) => b.y.CompareTo(a.y));
        foreach (var c in cand) {
            bool far = true;
            // A candidate closer than 160 m to an accepted spot is skipped; tight terrain can
            // leave fewer than six nests.
            foreach (var s in spots) if (Vector2.Distance(new Vector2(s.x,s.z), new Vector2(c.x,c.z)) < 160f) { far = false; break; }
            if (far) { spots.Add(c); if (spots.Count >= Count) break; }
        }
        var nestMat = Mats.Solid(new Color(0.5f,0.42f,0.3f), 0.15f, 0.3f);
        var glow    = Mats.Glow(new Color(0.4f,1f,0.9f), 2.5f);
        foreach (var s in spots) {
            var go = new GameObject("NidoDelCielo").transform;
            go.position = s;
            Props.Nest(go, nestMat);
            var orb = Shapes.Make(PrimitiveType.Sphere, go, new Vector3(0,1.0f,0), new Vector3(1.2f,1.5f,1.2f), glow);
            Shapes.Make(PrimitiveType.Cylinder, go, new Vector3(0,12,0), new Vector3(0.15f,12,0.15f), glow);
            nests.Add(orb.transform);
            // Starts ready at time 0 until the cooldown sync in Update overwrites it.
            readyAt.Add(0f);
        }
    }

    void Update()
    {
        var gm = GameManager.Instance;
        if (gm == null || gm.World == null || gm.Profile == null) return;
        if (!built) Build(gm);
        if (gm.InTitle) return;
        // Runs before the arena check, and on the first frame because cdEpoch starts at -1, so
        // saved cooldowns load even before the player can reach a nest.
        if (cdEpoch != Cooldowns.Epoch) { cdEpoch = Cooldowns.Epoch; for (int i = 0; i < readyAt.Count; i++) readyAt[i] = Time.time + Cooldowns.Remaining(gm.Profile, "nido" + i); }
        if (gm.InArena) return;
        var pos = gm.PlayerPosition;
        for (int i = 0; i < spots.Count; i++) {
            bool r = Ready(i);
            if (nests[i] != null) nests[i].gameObject.SetActive(r);
            if (r) {
                // Height difference counts half: standing 10 m straight above a nest measures 5 m,
                // inside the 7 m pickup radius.
                var d = pos - spots[i]; d.y *= 0.5f;
                if (d.magnitude < 7f) Collect(gm, i);
            }
        }
    }

    void Collect(GameManager gm, int i)
    {
        var p = gm.Profile;
        // The refill is scaled by the commander multiplier; a value of 0.5 gives 900 s instead of
        // 1800 s.
        readyAt[i] = Time.time + Refill * Commander.TreasureRefillMult(p);
        Cooldowns.Set(p, "nido" + i, Refill * Commander.TreasureRefillMult(p));
        float m = Commander.TreasureMult(p);
        Guilds.Track(gm, Guilds.Task.Treasure, 1);
        // With a multiplier of 2, each material slot gets 2, fragments get 2 and credits get 400.
        int mats = Mathf.RoundToInt(1 * m), frag = Mathf.RoundToInt(1 * m), cr = Mathf.RoundToInt(200 * m);
        BiomeMats.Ensure(p);
        for (int bi = 0; bi < BiomeMats.Count; bi++) p.mats[bi] += mats;
        p.fragments += frag;
        p.credits += cr;
        string item = "";
        // Item chance is 3% plus a tenth of the bonus: a bonus of 0.2 gives 5%.
        if (Random.value < 0.03f + Commander.TreasureItemBonus(p)*0.10f) {
            // Item level falls back to 10 when there is no active beast.
            var b = p.ActiveBeast; var F = Forge.RandomItem(b != null ? b.level : 10, Forge.RollRarityMin(Rarity.Rara));
            p.forged.Add(F);
            item = L.T(" y ") + F.name + " (" + Forge.RarityName(F.Rarity) + ")";
        }
        p.nestsLooted++;
        Effects.Ring(spots[i], 8f, new Color(0.4f,1f,0.9f), 24);
        Sfx.Play2D(Sfx.LevelUp);
        // The refill shown is rounded to minutes: 1800 s × 1 / 60 = 30 min.
        gm.Say(L.T("¡Un Nido del cielo! +") + cr + L.T(" cr, ") + frag + L.T(" fragmento") + (frag == 1 ? "" : "s") + ", " + mats + L.T(" de cada material") + item + L.T(". Se rellena en ") + Mathf.RoundToInt(Refill*Commander.TreasureRefillMult(p)/60f) + " min.", 7f, true);
        // Saving right away keeps the new cooldown stored in the profile.
        gm.Save();
    }
    /// <summary>
    /// Tracks the last Cooldowns.Epoch seen; -1 forces a sync on the first frame.
    /// </summary>
    int cdEpoch = -1;
}

}
