/*
 * Keeps per-region material counts and region boss kill counts on the player profile as five-slot
 * int arrays, indexed 0 to 4 in the same order as Names and Where. Add, Spend and AddBoss call
 * Ensure first so both arrays exist with at least five slots before writing. Get only reads, and
 * returns 0 for a null profile, a missing array or an out-of-range index.
 */
using UnityEngine;

namespace MecaBestias {
// Sistema genérico de materiales de REGIÓN. Cada región tiene 5 materiales únicos
// (idx 0..4): Cañón de Óxido, Selva de Cables, Pantano Tóxico, Cristales de
// Tormenta, Núcleo Roto. Se almacenan en perfil.regionMats[].
public static class RegionMats
{
    public static readonly string[] Names = {
        L.T("Chatarra oxidada"), L.T("Cable vivo"), L.T("Lodo tóxico"),
        L.T("Cristal de rayo"), L.T("Esquirla del núcleo")
    };
    public static readonly string[] Where = {
        L.T("el Cañón de Óxido"), L.T("la Selva de Cables"), L.T("el Pantano Tóxico"),
        L.T("los Picos de Tormenta"), L.T("el Núcleo Roto")
    };
    /// <summary>
    /// An out-of-range index such as -1 or 5 falls back to the generic "material" label instead of
    /// throwing.
    /// </summary>
    public static string Name(int i) { return i>=0 && i<Names.Length ? Names[i] : "material"; }

    private static void Ensure(PlayerProfile p)
    {
        // A null array, or one shorter than five, is replaced by a five-slot copy. With 3 existing
        // entries, slots 0..2 keep their counts and slots 3..4 start at 0. Longer arrays are left
        // as they are.
        if (p.regionMats == null || p.regionMats.Length < 5) {
            int[] a = new int[5];
            if (p.regionMats != null) for (int i = 0; i < p.regionMats.Length && i < 5; i++) a[i] = p.regionMats[i];
            p.regionMats = a;
        }
        if (p.regionBosses == null || p.regionBosses.Length < 5) {
            int[] a = new int[5];
            if (p.regionBosses != null) for (int i = 0; i < p.regionBosses.Length && i < 5; i++) a[i] = p.regionBosses[i];
            p.regionBosses = a;
        }
    }
    public static int Get(PlayerProfile p, int i) { return (p!=null && p.regionMats!=null && i>=0 && i<p.regionMats.Length) ? p.regionMats[i] : 0; }
    public static void Add(GameManager gm, int i, int n, string why)
    {
        PlayerProfile p = gm.Profile; Ensure(p);
        p.regionMats[i] += n;
        // Only gains of 5 or more show a toast, so smaller amounts are added silently.
        if (n >= 5) gm.Toast("+"+n+" " + Name(i) + " ("+why+")", 3f);
    }
    /// <summary>
    /// The count is clamped at zero and the spend is never refused: spending 7 with 4 in stock
    /// leaves 0, not -3.
    /// </summary>
    public static void Spend(PlayerProfile p, int i, int n) { Ensure(p); p.regionMats[i] = Mathf.Max(0, p.regionMats[i]-n); }
    public static void AddBoss(PlayerProfile p, int i)
    {
        Ensure(p); p.regionBosses[i]++;
        // Region 0 kills also bump the separate canyonBosses counter, so both counts rise
        // together.
        if (i == 0) p.canyonBosses++;
    }
}

}
