/*
 * Lists the body decals as parallel arrays indexed by decal ID: display names and prices.
 * Ownership is answered from the profile bit mask plus several unlock sources. Apply builds the
 * chosen design from flat cube bars and thin cylinder discs, hung under one pivot on each side of
 * the rig's body. Every size in Apply is a multiple of one unit k taken from the species' body
 * dimensions, so a design scales with the beast. Bar angles are multiplied by the side sign, so
 * the left and right copies mirror each other.
 */
using UnityEngine;

namespace MecaBestias
{
    /// <summary>Catálogo de calcomanías del cuerpo de la bestia. Solo se guarda el ID
    /// (decal) en el perfil; la geometría es procedural (Shapes) y se aplica por los
    /// dos costados del body. Owned(p, i) = comprada con alma o desbloqueada;
    /// Buyable filtra las que no tienen precio.</summary>
    public static class Decals
    {
        /// <summary>
        /// The index is the decal ID, and the Length bounds Apply. ID 0 means no decal, and the
        /// last entry is the founder decal, ID 26.
        /// </summary>
        public static readonly string[] Names =
        {
            L.T("Sin calcomanía"), L.T("Franjas"), L.T("Rayo"), L.T("Estrella"), L.T("Diana"),
            L.T("Chevrón"), L.T("Zarpazo"), L.T("Martillo"), L.T("Engrane"), L.T("Huella"),
            L.T("Brújula"), L.T("Mira"), L.T("Cintas"), L.T("Barras"), L.T("Estrellas"),
            L.T("Águila"), L.T("Rayo doble"), L.T("Calavera"), L.T("Alas"), L.T("Corona"),
            L.T("Relámpago"), L.T("Llama"), L.T("Copo"), L.T("Hoja"), L.T("Sol"),
            L.T("Laurel"), L.T("Fundador"),
        };

        /// <summary>
        /// Parallel to Names, with 27 entries. A price of -1 marks a decal that is not for sale,
        /// which leaves IDs 1 to 6 as the only ones with a price.
        /// </summary>
        public static readonly int[] Price =
        {
            0, 400, 600, 800, 800, 1000, 1200, -1, -1, -1, -1, -1, -1, -1,
            -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1,
        };

        /// <summary>
        /// ID 0 and below always count as owned. Any other ID is owned when its bit is set in
        /// decalsOwned or when any unlock source grants it. The founder decal also comes with
        /// Shop.Founder.
        /// </summary>
        public static bool Owned(PlayerProfile p, int i) =>
            i <= 0 || (p.decalsOwned & (1 << i)) != 0
            || Guilds.DecalUnlocked(p, i) || Ranks.DecalUnlocked(p, i)
            || Shop.DecalUnlocked(p, i) || SeasonPass.DecalUnlocked(p, i)
            || (i == FounderDecal && Shop.Founder(p));

        /// <summary>
        /// ID 0 is excluded even though its price is 0. Out-of-range IDs are not buyable.
        /// </summary>
        public static bool Buyable(int i) => i > 0 && i < Price.Length && Price[i] >= 0;

        /// <summary>
        /// Sets bit i of an int mask. The highest ID, 26, fits in its 32 bits.
        /// </summary>
        public static void Buy(PlayerProfile p, int i) => p.decalsOwned |= (1 << i);

        public const int FounderDecal = 26;

        /// <summary>Monta la calcomanía del índice dado en ambos costados del cuerpo
        /// (cada una es su propio hijo del rig). 0 = ninguna.</summary>
        public static void Apply(BeastRig rig, SpeciesDef sp, int decal)
        {
            // Out-of-range IDs, a missing rig or a missing body build nothing.
            if (decal <= 0 || decal >= Names.Length || rig == null || rig.body == null) return;
            // Uses the rig's glow material when it has one, otherwise a white glow.
            var mat = rig.glowMat != null ? rig.glowMat : Mats.Glow(Color.white, 2f);
            float len = sp.bodyLen, wid = sp.bodyWidth, th = sp.bodyThick;
            // With thickness 1.2 and length 3, min(1.2, 0.9) × 0.32 gives k = 0.288.
            float k = Mathf.Min(th, len * 0.3f) * 0.32f;           // 1 unidad de decal
            const float flatThick = 0.03f;

            // The loop runs once with s = -1 and once with s = +1, one pass for each side of the
            // body.
            for (int s = -1; s <= 1; s += 2)
            {
                // The pivot sits at half the width plus 0.09 plus 3% of width + thickness, just
                // outside the body. It is raised 12% of the thickness and moved back 4% of the
                // length.
                var side = Shapes.Pivot("Calcomania", rig.body,
                    new Vector3(s * (wid * 0.5f + 0.09f + (wid + th) * 0.03f), th * 0.12f, -len * 0.04f));
                // In the pivot's frame, y is up and z runs along the body. The cube is flatThick
                // deep, w high and l long. Rotating about X tilts it within the side plane, and
                // the sign s mirrors the tilt.
                void Bar(float y, float z, float l, float w, float ang) =>
                    Shapes.Make(PrimitiveType.Cube, side, new Vector3(0f, y, z),
                        new Vector3(flatThick, w, l), mat, Quaternion.Euler(ang * s, 0f, 0f));

                switch (decal)
                {
                    case 1:    // Franjas — dos listones a lo largo del costado
                        // The upper stripe is longer and thicker than the lower one: half the body
                        // length against 42%.
                        Bar(k * 0.35f, 0f, len * 0.5f, k * 0.22f, 0f);
                        Bar(-k * 0.15f, 0f, len * 0.42f, k * 0.14f, 0f);
                        break;
                    case 2:    // Rayo — tres listones diagonales en zigzag
                        // The middle bar leans the opposite way to the outer two, which makes the
                        // zigzag.
                        Bar(k * 0.45f, k * 0.25f, k * 0.9f, k * 0.2f, -35f);
                        Bar(0f, -k * 0.05f, k * 0.9f, k * 0.2f, 35f);
                        Bar(-k * 0.45f, -k * 0.35f, k * 0.9f, k * 0.2f, -35f);
                        break;
                    case 3:    // Estrella — cruz y diagonales
                        // Four bars at 0°, 45°, 90° and 135° cross at the centre to form an
                        // eight-point star.
                        for (int a = 0; a < 4; a++)
                            Bar(0f, 0f, k * 1.8f, k * 0.16f, a * 45f);
                        break;
                    case 4:    // Diana — aro y anillos
                        // The built-in cylinder is 2 units high, so a y scale of flatThick × 0.5 matches
                        // the thickness of the bars. The 90° turn about Z points its flat faces
                        // sideways.
                        Shapes.Make(PrimitiveType.Cylinder, side, Vector3.zero,
                            new Vector3(k * 1.7f, flatThick * 0.5f, k * 1.7f), mat, Quaternion.Euler(0f, 0f, 90f));
                        // The dark disc sits 0.01 farther out and covers the middle of the glow
                        // disc, leaving a ring. The small glow disc sits another 0.01 out as the
                        // bullseye.
                        Shapes.Make(PrimitiveType.Cylinder, side, new Vector3(s * 0.01f, 0f, 0f),
                            new Vector3(k * 1.1f, flatThick * 0.5f, k * 1.1f),
                            Mats.Solid(new Color(0.1f, 0.1f, 0.12f), 0.15f, 0.3f), Quaternion.Euler(0f, 0f, 90f));
                        Shapes.Make(PrimitiveType.Cylinder, side, new Vector3(s * 0.02f, 0f, 0f),
                            new Vector3(k * 0.5f, flatThick * 0.5f, k * 0.5f), mat, Quaternion.Euler(0f, 0f, 90f));
                        break;
                    case 5:    // Chevrón — V marcada
                        // The two bars lean ±40° and meet at the same z, forming the point of the
                        // V.
                        Bar(k * 0.3f, -k * 0.1f, k * 1.2f, k * 0.22f, 40f);
                        Bar(-k * 0.3f, -k * 0.1f, k * 1.2f, k * 0.22f, -40f);
                        break;
                    case 6:    // Zarpazo — tres listones inclinados
                        // The three bars are parallel at -55°, spread 0.4k apart along the body
                        // and nudged slightly in height.
                        for (int a = -1; a <= 1; a++)
                            Bar(a * k * 0.05f, a * k * 0.4f, k * 1.6f, k * 0.13f, -55f);
                        break;
                    case 7:    // Martillo — mango vertical y cabeza horizontal
                        // The handle is tall and narrow, 1.3k high. The head above it is long,
                        // 1.1k.
                        Bar(-k * 0.2f, 0f, k * 0.25f, k * 1.3f, 0f);
                        Bar(k * 0.55f, 0f, k * 1.1f, k * 0.4f, 0f);
                        break;
                    case 8:    // Engrane — anillo dentado
                        // The glow disc is 1.3k across. The four bars are 1.75k long, so each end
                        // sticks out about 0.225k as a tooth. The dark disc punches the hole.
                        Shapes.Make(PrimitiveType.Cylinder, side, Vector3.zero,
                            new Vector3(k * 1.3f, flatThick * 0.5f, k * 1.3f), mat, Quaternion.Euler(0f, 0f, 90f));
                        Shapes.Make(PrimitiveType.Cylinder, side, new Vector3(s * 0.01f, 0f, 0f),
                            new Vector3(k * 0.55f, flatThick * 0.5f, k * 0.55f),
                            Mats.Solid(new Color(0.1f, 0.1f, 0.12f), 0.15f, 0.3f), Quaternion.Euler(0f, 0f, 90f));
                        for (int a = 0; a < 4; a++)
                            Bar(0f, 0f, k * 1.75f, k * 0.22f, a * 45f);
                        break;
                    case 9:    // Huella — pata y dedos
                        // The pad sits 0.25k below the centre. The middle toe is highest at 0.4k,
                        // and the outer toes sit at 0.28k and ±0.42k along the body.
                        Shapes.Make(PrimitiveType.Cylinder, side, new Vector3(0f, -k * 0.25f, 0f),
                            new Vector3(k * 0.8f, flatThick * 0.5f, k * 0.8f), mat, Quaternion.Euler(0f, 0f, 90f));
                        for (int a = -1; a <= 1; a++)
                            Shapes.Make(PrimitiveType.Cylinder, side, new Vector3(0f, k * 0.4f - Mathf.Abs(a) * k * 0.12f, a * k * 0.42f),
                                new Vector3(k * 0.32f, flatThick * 0.5f, k * 0.32f), mat, Quaternion.Euler(0f, 0f, 90f));
                        break;
                    case 10:   // Brújula — cruz y diagonales
                        // One tall and one long bar make the main cross. Two shorter, thinner bars
                        // at ±45° add the diagonals.
                        Bar(0f, 0f, k * 0.2f, k * 1.8f, 0f);
                        Bar(0f, 0f, k * 1.8f, k * 0.2f, 0f);
                        Bar(0f, 0f, k * 0.9f, k * 0.14f, 45f);
                        Bar(0f, 0f, k * 0.9f, k * 0.14f, -45f);
                        break;
                    case 11:   // Mira — aro y cruz
                        // A dark disc inside a slightly wider glow disc leaves a thin ring. Two
                        // thin bars then cross over it.
                        Shapes.Make(PrimitiveType.Cylinder, side, Vector3.zero,
                            new Vector3(k * 1.5f, flatThick * 0.5f, k * 1.5f), mat, Quaternion.Euler(0f, 0f, 90f));
                        Shapes.Make(PrimitiveType.Cylinder, side, new Vector3(s * 0.01f, 0f, 0f),
                            new Vector3(k * 1.2f, flatThick * 0.5f, k * 1.2f),
                            Mats.Solid(new Color(0.1f, 0.1f, 0.12f), 0.15f, 0.3f), Quaternion.Euler(0f, 0f, 90f));
                        Bar(0f, 0f, k * 0.12f, k * 1.9f, 0f);
                        Bar(0f, 0f, k * 1.9f, k * 0.12f, 0f);
                        break;
                    case 12:   // Cintas — tres listones a lo largo
                        for (int a = 0; a < 3; a++)
                            Bar(k * 0.45f - a * k * 0.45f, 0f, k * 1.6f, k * 0.2f, 0f);
                        break;
                    case 13:   // Barras — tres listones verticales
                        for (int a = -1; a <= 1; a++)
                            Bar(0f, a * k * 0.45f, k * 0.22f, k * 1.5f, 0f);
                        break;
                    case 14:   // Estrellas — tres "X"
                        for (int a = -1; a <= 1; a++)
                            for (int r = 0; r < 2; r++)
                                Bar(0f, a * k * 0.7f, k * 0.6f, k * 0.14f, r * 90f + 45f);
                        break;
                    case 15:   // Águila — dos alas inclinadas y cuerpo
                        // The two wings are raised 0.35k and angled ±25° away from the central
                        // upright body.
                        Bar(k * 0.35f, k * 0.45f, k * 1.1f, k * 0.2f, 25f);
                        Bar(k * 0.35f, -k * 0.45f, k * 1.1f, k * 0.2f, -25f);
                        Bar(0f, 0f, k * 0.3f, k * 1.2f, 0f);
                        break;
                    case 16:   // Rayo doble — dos zigzags
                        for (int a = -1; a <= 1; a += 2)
                        {
                            // The outer loop repeats the Rayo zigzag at -0.35k and +0.35k along
                            // the body, with slightly thinner bars.
                            Bar(k * 0.45f, a * k * 0.35f + k * 0.15f, k * 0.8f, k * 0.16f, -35f);
                            Bar(0f, a * k * 0.35f - k * 0.05f, k * 0.8f, k * 0.16f, 35f);
                            Bar(-k * 0.45f, a * k * 0.35f - k * 0.25f, k * 0.8f, k * 0.16f, -35f);
                        }
                        break;
                    case 17:   // Calavera — disco, ojos y dientes
                        // The skull disc is lifted 0.2k. The dark eyes sit 0.01 outward at 0.3k up
                        // and ±0.28k, and three short teeth run along the bottom at -0.6k.
                        Shapes.Make(PrimitiveType.Cylinder, side, new Vector3(0f, k * 0.2f, 0f),
                            new Vector3(k * 1.4f, flatThick * 0.5f, k * 1.4f), mat, Quaternion.Euler(0f, 0f, 90f));
                        for (int a = -1; a <= 1; a += 2)
                            Shapes.Make(PrimitiveType.Cylinder, side, new Vector3(s * 0.01f, k * 0.3f, a * k * 0.28f),
                                new Vector3(k * 0.35f, flatThick * 0.5f, k * 0.35f),
                                Mats.Solid(new Color(0.08f, 0.08f, 0.1f), 0.15f, 0.3f),
                                Quaternion.Euler(0f, 0f, 90f));
                        for (int a = -1; a <= 1; a++)
                            Bar(-k * 0.6f, a * k * 0.22f, k * 0.12f, k * 0.35f, 0f);
                        break;
                    case 18:   // Alas — dos abanicos de listones inclinados
                        for (int a = 0; a < 3; a++)
                        {
                            // Each feather step is 0.3k shorter, sits 0.3k lower and lies 0.15k
                            // farther out along the body, which fans the wing.
                            Bar(k * (0.4f - a * 0.3f), k * (0.3f + a * 0.15f), k * (1.4f - a * 0.3f), k * 0.14f, 20f);
                            Bar(k * (0.4f - a * 0.3f), -k * (0.3f + a * 0.15f), k * (1.4f - a * 0.3f), k * 0.14f, -20f);
                        }
                        break;
                    case 19:   // Corona — diadema y varas
                        Bar(-k * 0.4f, 0f, k * 1.6f, k * 0.25f, 0f);
                        for (int a = -1; a <= 1; a++)
                            Bar(k * 0.1f + (a == 0 ? k * 0.15f : 0f), a * k * 0.65f, k * 0.18f, k * 0.8f, 0f);
                        break;
                    case 20:   // Relámpago — zigzag de cuatro listones
                        // The four bars alternate between -50° and +50°, stepping down 0.4k each
                        // time.
                        Bar(k * 0.6f, k * 0.3f, k * 0.7f, k * 0.15f, -50f);
                        Bar(k * 0.2f, -k * 0.05f, k * 0.7f, k * 0.15f, 50f);
                        Bar(-k * 0.2f, k * 0.2f, k * 0.7f, k * 0.15f, -50f);
                        Bar(-k * 0.6f, -k * 0.15f, k * 0.7f, k * 0.15f, 50f);
                        break;
                    case 21:   // Llama — tres puntas inclinadas y base
                        for (int a = -1; a <= 1; a++)
                            Bar(a == 0 ? k * 0.2f : 0f, a * k * 0.35f, k * 0.2f, k * (a == 0 ? 1.4f : 0.95f), a * 18f);
                        Bar(-k * 0.6f, 0f, k * 1.1f, k * 0.18f, 0f);
                        break;
                    case 22:   // Copo de nieve — seis cristales
                        for (int a = 0; a < 3; a++)
                            Bar(0f, 0f, k * 1.8f, k * 0.14f, a * 60f);
                        for (int a = 0; a < 6; a++)
                        {
                            float ang = a * 60f * Mathf.Deg2Rad;
                            // The six short bars sit on a circle of radius 0.7k at 60° steps. Each
                            // is turned 90° more than its step, so it crosses its arm.
                            Bar(Mathf.Sin(ang) * k * 0.7f, Mathf.Cos(ang) * k * 0.7f, k * 0.35f, k * 0.1f, a * 60f + 90f);
                        }
                        break;
                    case 23:   // Hoja — nervio central y ramas
                        Bar(0f, 0f, k * 1.8f, k * 0.14f, 30f);
                        for (int a = -1; a <= 1; a++)
                        {
                            // The branches are spaced 0.45k apart along the body. Upper branches
                            // lean 75° and lower ones -15°, about 45° either side of the 30°
                            // midrib.
                            Bar(k * 0.25f + a * k * 0.25f, a * k * 0.45f + k * 0.15f, k * 0.6f, k * 0.1f, 75f);
                            Bar(-k * 0.25f + a * k * 0.25f, a * k * 0.45f - k * 0.15f, k * 0.6f, k * 0.1f, -15f);
                        }
                        break;
                    case 24:   // Sol — disco y rayos en X
                        Shapes.Make(PrimitiveType.Cylinder, side, Vector3.zero,
                            new Vector3(k * 0.9f, flatThick * 0.5f, k * 0.9f), mat, Quaternion.Euler(0f, 0f, 90f));
                        for (int a = 0; a < 4; a++)
                            Bar(0f, 0f, k * 2f, k * 0.1f, a * 45f);
                        break;
                    case 25:   // Laurel — 4 pares de hojas escalonadas
                        for (int a = 0; a < 4; a++)
                        {
                            // The leaf pairs climb from -0.55k in 0.32k steps. Each pair narrows
                            // by 0.1k, from ±0.65k to ±0.35k.
                            float y = -k * 0.55f + a * k * 0.32f;
                            float z = k * (0.65f - a * 0.1f);
                            Bar(y, z, k * 0.4f, k * 0.13f, 35f);
                            Bar(y, -z, k * 0.4f, k * 0.13f, -35f);
                        }
                        break;
                    case FounderDecal: // Fundador — disco oscuro y emblema dorado
                        // The gold material is made here for this design only. FBar differs from
                        // Bar in using it and in sitting 0.01 outward, over the dark disc.
                        var gold = Mats.Glow(new Color(1f, 0.78f, 0.28f), 2.2f);
                        void FBar(float y, float z, float l, float w, float ang) =>
                            Shapes.Make(PrimitiveType.Cube, side, new Vector3(s * 0.01f, y, z),
                                new Vector3(flatThick, w, l), gold, Quaternion.Euler(ang * s, 0f, 0f));
                        // The dark backing disc, 2.1k across, is the widest piece of any design.
                        Shapes.Make(PrimitiveType.Cylinder, side, Vector3.zero,
                            new Vector3(k * 2.1f, flatThick * 0.5f, k * 2.1f),
                            Mats.Solid(new Color(0.07f, 0.06f, 0.1f), 0.15f, 0.3f),
                            Quaternion.Euler(0f, 0f, 90f));
                        FBar(k * 0.25f, 0f, k * 1f, k * 0.16f, 0f);
                        for (int a = -1; a <= 1; a++)
                            FBar(k * 0.5f + (a == 0 ? k * 0.08f : 0f), a * k * 0.4f, k * 0.14f, k * 0.4f, 0f);
                        FBar(k * 0.45f, k * 0.82f, k * 0.6f, k * 0.12f, -28f);
                        FBar(k * 0.45f, -k * 0.82f, k * 0.6f, k * 0.12f, 28f);
                        FBar(-k * 0.45f, -k * 0.18f, k * 0.14f, k * 0.75f, 0f);
                        FBar(-k * 0.12f, k * 0.05f, k * 0.5f, k * 0.13f, 0f);
                        FBar(-k * 0.42f, 0f, k * 0.36f, k * 0.12f, 0f);
                        break;
                }
            }
        }
    }
}
