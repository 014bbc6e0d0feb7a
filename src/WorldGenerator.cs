/*
 * Builds a whole playable world from one integer seed. Generate draws the ruin, camp and crater
 * positions from a seeded System.Random, samples Height01 into a Unity heightmap, paints the splat
 * weights and creates the terrain object. It then places the town, ruins, camps, crater, scattered
 * vegetation and biome features on the sampled ground, renders a minimap texture and sets up light
 * and fog. The height, splat and biome functions all read shared static state (noise offsets, ruin
 * bearings, camp plateaus, crater), so they describe the intended world only after Generate has
 * filled it, and a later call overwrites it. The same Random instance is handed down to each
 * building step, so the order of those calls decides which numbers each step receives.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>Genera en runtime el terreno, las ruinas ernestianas, el pueblo y la decoración básica.</summary>
    public static class WorldGenerator
    {
        /// <summary>
        /// Side length of the square world in metres. The terrain is centred on the origin, so
        /// world X and Z run from -600 to 600.
        /// </summary>
        public const float Size = 1200f;
        /// <summary>
        /// Vertical scale of the terrain: every normalized height from Height01 is multiplied by
        /// this to get metres.
        /// </summary>
        public const float MaxHeight = 140f;
        /// <summary>
        /// 513 heightmap samples means 512 intervals, which is why the sampling loop divides by 512
        /// and its last sample lands exactly on the +600 edge.
        /// </summary>
        public const int HeightRes = 513, AlphaRes = 256;
        /// <summary>
        /// Besides the town, this radius is the outer edge of each camp plateau blend in Height01
        /// and the town disc drawn on the minimap.
        /// </summary>
        public const float TownRadius = 55f;
        // alturas normalizadas del terreno por elevación
        const float TownH = 0.16f, RuinH = 0.20f, WaterH = 0.14f;

        /// <summary>
        /// Ruin centres, with world Z kept in the vector's y component. Height01 and PaintSplat
        /// read this list, so it must be filled before the heightmap is sampled.
        /// </summary>
        static readonly List<Vector2> ruinXZ = new List<Vector2>();   // sin Y (en el plano Z, la Y se lee del terreno)
        /// <summary>
        /// Bearing of each ruin in degrees, using the same convention as SectorWeights (0 = +Z, 90
        /// = +X). The biome sectors, camp targets, crater bearing and label positions are all
        /// derived from it.
        /// </summary>
        static readonly float[] ruinAngDeg = new float[3];
        /// <summary>
        /// Filled one camp at a time while the camps are chosen, so Height01 already flattens
        /// earlier camps when later ones are scored.
        /// </summary>
        static readonly List<Vector3> campXZH = new List<Vector3>(); // x,y(plano Z),normalizado0..1

        /// <summary>
        /// Same X/Z as the first FlatPads entry; RanchXZ matches the second.
        /// </summary>
        public static readonly Vector2 CampoXZ = new Vector2(73f, 19f);
        public static readonly Vector2 RanchXZ = new Vector2(73f, -21f);

        /// <summary>
        /// Each entry is x, z and a radius. Height01 holds the ground at the pad centre's base
        /// height inside that radius and blends back over 9 more metres.
        /// </summary>
        static readonly Vector3[] FlatPads = // zonas niveladas bajo las bases
        {
            new Vector3(73f, 19f, 11f),   // campamento del Campo Libre
            new Vector3(73f, -21f, 15f),  // campamento del Rancho Maduro
        };

        /// <summary>
        /// Random offsets added to every Perlin lookup (height, biome jitter, sand patches), so
        /// each seed shifts the whole noise field. They are set first thing in Generate.
        /// </summary>
        static float ox, oz;
        /// <summary>
        /// A zero .z means the crater is not placed yet, and Height01 skips it in that case.
        /// </summary>
        static Vector3 craterXZH; // x,y,alturaNormalizada del cráter

        // ---------------- BIOMAS ----------------
        public static readonly string[] BiomeNames = { L.T("Pradera Central"), L.T("Desierto de Ámbar"),
            L.T("Tierras Volcánicas"), L.T("Tundra Gris") };
        /// <summary>
        /// Indexed in the same order as BiomeNames and BiomeColors.
        /// </summary>
        public static readonly int[] BiomeLevelOffset = { 0, 0, 4, 8 };
        public static readonly Color[] BiomeColors = { new Color( 0.6f, 0.9f,0.5f),
            new Color(1f,0.8f,0.4f), new Color(1,0.45f,0.25f), new Color(0.7f,0.9f,1f) };
        /// <summary>
        /// Distances from the centre between which biome influence rises from 0 to 1. Inside 170 m
        /// every point is pure meadow.
        /// </summary>
        public const float BiomeInner = 170f, BiomeOuter = 240f;

        /// <summary>
        /// Worked example: at 205 m InverseLerp gives 0.5 and SmoothStep keeps 0.5; at 200 m it
        /// gives t≈0.429 and smoothstep t²(3−2t)≈0.394.
        /// </summary>
        static float OuterFactor(float x, float z) =>
            Smooth(BiomeInner, BiomeOuter, new Vector2(x, z).magnitude);

        /// <summary>
        /// Fills w with the share of each of the three ruin sectors at a point, normalized to sum
        /// to 1.
        /// </summary>
        static void SectorWeights(float x, float z, float[] w)
        {
            // Atan2(x, z) instead of (z, x) gives the bearing in the same sin-for-x, cos-for-z
            // convention used to place the ruins.
            float a = Mathf.Atan2(x, z) * Mathf.Rad2Deg;
            // Low-frequency noise jitters the bearing by up to ±20 degrees, so sector borders
            // wander instead of being straight rays.
            a += (Mathf.PerlinNoise(x * 0.004f + ox + 50, z * 0.004f + oz + 50) - 0.5f) * 40f;
            float sum = 0f;
            for (int i = 0; i < 3; i++)
            {
                // Each weight is cos⁴ of the angular distance, clamped to zero past 90 degrees.
                // Exactly on a ruin's bearing with the others 120 degrees away, the result is (1,
                // 0, 0). Midway between two ruins 120 degrees apart, each gets cos⁴60° = 0.0625,
                // which normalizes to 0.5 each.
                float d = Mathf.Abs(Mathf.DeltaAngle(a, ruinAngDeg[i]));
                float c = Mathf.Clamp01(Mathf.Cos(d * Mathf.Deg2Rad));
                w[i] = c * c * c * c; sum += w[i];
            }
            // If the raw weights are all near zero, ruin 0 takes the whole weight, so the division
            // below never runs on a zero sum.
            if (sum <= 0.0001f) { w[0] = 1f; sum = 1f; }
            for (int i = 0; i < 3; i++) w[i] /= sum;
        }

        /// <summary>
        /// Picks the dominant sector and reports its strength as OuterFactor times that sector's
        /// weight. Example: on a ruin bearing at 200 m the strength is about 0.394, which is still
        /// Pradera; beyond 240 m it reaches 1.
        /// </summary>
        public static Biome BiomeAt(Vector3 p, out float strength)
        {
            float outer = OuterFactor(p.x, p.z);
            SectorWeights(p.x, p.z, tmpW);
            int idx = 0;
            // Ties keep the lower index, because only a strictly greater weight replaces it.
            for (int i = 1; i < 3; i++) if (tmpW[i] > tmpW[idx]) idx = i;
            // Shares the static tmpW buffer with BiomeAmounts, so each call overwrites the weights
            // from the previous one.
            strength = outer * tmpW[idx];
            if (strength <= 0.45f) return Biome.Pradera;
            // Sector 0 maps to the enum value 1, sector 1 to 2 and sector 2 to 3; value 0 is
            // reserved for the meadow.
            return (Biome)(idx + 1);
        }

        // Cantidades 0..1 de cada bioma segun posicion y sector de alrededor
        static readonly float[] tmpW = new float[3];
        /// <summary>
        /// The three outputs are OuterFactor times each sector weight, so they sum to OuterFactor.
        /// They are all zero within 170 m of the centre and sum to 1 beyond 240 m.
        /// </summary>
        static void BiomeAmounts(float x, float z, out float d, out float v, out float t)
        {
            float outer = OuterFactor(x, z);
            SectorWeights(x, z, tmpW);
            d = outer * tmpW[0]; v = outer * tmpW[1]; t = outer * tmpW[2];
        }

        // ------------------------------------------------------------
        public static WorldInfo Generate(int seed)
        {
            // The water level works out to 140 × 0.14 = 19.6 m.
            var info = new WorldInfo { halfSize = Size * 0.5f, townRadius = TownRadius, waterLevel = MaxHeight * WaterH };
            var rng = new System.Random(seed);
            // These are the first two draws from rng, so every later draw depends on this order.
            ox = (float)rng.NextDouble() * 1000f; oz = (float)rng.NextDouble() * 1000f;

            // posiciones de las ruinas (distancia y ángulos con separación decente)
            ruinXZ.Clear(); campXZH.Clear();
            // Reset so Height01 ignores the crater while the camps are scored and while the
            // crater's own height is sampled.
            craterXZH = Vector3.zero;
            // The names are added in ruin index order, so name i belongs to sector i.
            string[] ruinNames = { L.T("Templo Ámbar"), L.T("Ciudadela Rota"), L.T("Santuario Gris") };
            float a0 = (float)rng.NextDouble() * 360f;
            for (int i = 0; i < 3; i++)
            {
                // Ruins sit roughly a third of a turn apart: a random base angle plus 120 degrees
                // per index plus 0–40 degrees of jitter.
                float ang = (a0 + i * 120f + (float)rng.NextDouble() * 40f) * Mathf.Deg2Rad;
                // Example: with a0 = 10, i = 1 and jitter 20 the bearing is 150 degrees; a draw of
                // 0.5 gives r = 375, so the ruin sits at x = 187.5, z ≈ -324.8.
                float r = 330f + (float)rng.NextDouble() * 90f;
                ruinXZ.Add(new Vector2(Mathf.Sin(ang) * r, Mathf.Cos(ang) * r));
                // Stored back in degrees for SectorWeights and the later placement code.
                ruinAngDeg[i] = ang * Mathf.Rad2Deg;
                info.ruinNames.Add(ruinNames[i]);
            }

            // campamentos: altiplanos rudimentarios a ~290 del centro, entre ruinas
            campXZH.Clear();
            // For each ruin, 40 random candidates are tried within ±14 degrees of a bearing 28
            // degrees past it, at 270–330 m. The flattest candidate above the water margin wins.
            for (int i = 0; i < 3; i++)
            {
                float target = ruinAngDeg[i] + 28f;
                Vector3 best = Vector3.zero; float bestScore = float.MaxValue;
                for (int trial = 0; trial < 40; trial++)
                {
                    float ang = (target + ((float)rng.NextDouble() * 2f - 1f) * 14f) * Mathf.Deg2Rad;
                    float r = 270f + (float)rng.NextDouble() * 60f;
                    float x = Mathf.Sin(ang) * r, z = Mathf.Cos(ang) * r;
                    float h = Height01(x, z);
                    // Rejects candidates lower than 25.6 m, which is the water level plus 6 m.
                    if (h * MaxHeight < info.waterLevel + 6f) continue;
                    // The flatness score is the summed height difference to four points 15 m away;
                    // lower means flatter.
                    float flat = Mathf.Abs(Height01(x + 15f, z) - h) + Mathf.Abs(Height01(x, z + 15f) - h)
                               + Mathf.Abs(Height01(x - 15f, z) - h) + Mathf.Abs(Height01(x, z - 15f) - h);
                    if (flat < bestScore) { bestScore = flat; best = new Vector3(x, z, h); }
                }
                // If every trial was rejected, the camp falls back to 290 m on the target bearing,
                // raised to at least 0.17 normalized height.
                if (bestScore == float.MaxValue)
                {
                    float ang = target * Mathf.Deg2Rad;
                    best = new Vector3(Mathf.Sin(ang) * 290f, Mathf.Cos(ang) * 290f, Mathf.Max(TownH + 0.01f, Height01(Mathf.Sin(ang) * 290f, Mathf.Cos(ang) * 290f)));
                }
                // The stored .z becomes the plateau height that Height01 forces within 26 m of
                // this camp.
                campXZH.Add(best);
            }

            // cráter del núcleo alienígena: entre las dos primeras ruinas
            float cAng = Mathf.LerpAngle(ruinAngDeg[0], ruinAngDeg[1], 0.5f) * Mathf.Deg2Rad;
            // The crater sits 420 m out, halfway between ruin 0 and ruin 1 along the shorter arc,
            // since that is what LerpAngle interpolates.
            float cR = 420f;
            float cx = Mathf.Sin(cAng) * cR, cz = Mathf.Cos(cAng) * cR;
            // The crater floor is set to 85% of the ground already shaped by the ruins and all
            // three camps, but never below 0.18 (25.2 m). Once .z is non-zero, later Height01
            // calls sink this spot.
            craterXZH = new Vector3(cx, cz, Mathf.Max(0.18f, Height01(cx, cz) * 0.85f));

            // --------- TerrainData ---------
            var data = new TerrainData();
            data.heightmapResolution = HeightRes;
            data.size = new Vector3(Size, MaxHeight, Size);
            // Unity height arrays are indexed [row = z, column = x], so heights[z, x] matches
            // SetHeights.
            var heights = new float[HeightRes, HeightRes];
            for (int z = 0; z < HeightRes; z++)
                for (int x = 0; x < HeightRes; x++)
                {
                    // x/512 maps sample 0..512 onto -600..600, about 2.34 m per sample, matching
                    // the terrain's world offset set below.
                    float wx = -Size * 0.5f + x / 512f * Size;
                    float wz = -Size * 0.5f + z / 512f * Size;
                    heights[z, x] = Height01(wx, wz);
                }
            data.SetHeights(0, 0, heights);

            // Layer order is grass, sand, stone, snow, ash, and PaintSplat writes alphamap
            // channels 0–4 in exactly this order. The seeds 1–5 give each layer its own grain.
            data.terrainLayers = new[]
            {
                MakeLayer(new Color(0.30f,0.50f,0.22f), new Color(0.22f,0.40f,0.16f), 8f, 1),  // hierba
                MakeLayer(new Color(0.82f,0.72f,0.50f), new Color(0.72f,0.60f,0.40f), 8f, 2),  // arena
                MakeLayer(new Color(0.45f,0.43f,0.40f), new Color(0.33f,0.32f,0.30f), 10f, 3), // piedra
                MakeLayer(new Color(0.95f,0.96f,0.98f), new Color(0.82f,0.86f,0.92f), 10f, 4), // nieve
                MakeLayer(new Color(0.17f,0.15f,0.15f), new Color(0.30f,0.16f,0.10f), 9f, 5), // ceniza
            };
            // PaintSplat reads this resolution back, so it has to be set first.
            data.alphamapResolution = AlphaRes;
            // PaintSplat samples heights and steepness from data, so it must run after SetHeights.
            PaintSplat(data, info.waterLevel);

            var go = Terrain.CreateTerrainGameObject(data);
            go.name = "Terreno";
            // Shifts the terrain so its centre is the world origin, matching the coordinates
            // Height01 uses.
            go.transform.position = new Vector3(-Size * 0.5f, 0f, -Size * 0.5f);
            var terrain = go.GetComponent<Terrain>();
            terrain.heightmapPixelError = 4f;
            terrain.basemapDistance = 500f;
            // Material choice: the project material if it loads; otherwise, under a scriptable
            // render pipeline with no template, the URP terrain shader and then the HDRP one.
            // Under the built-in pipeline the default is left untouched.
            var terrainMat = Resources.Load<Material>("MecaBestiasMaterials/MB_Terrain");
            if (terrainMat != null) terrain.materialTemplate = terrainMat;
            else if (UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline != null && terrain.materialTemplate == null)
            {
                var sh = Shader.Find("Universal Render Pipeline/Terrain/Lit");
                if (sh == null) sh = Shader.Find("HDRP/TerrainLit");
                if (sh != null) terrain.materialTemplate = new Material(sh);
            }
            info.terrain = terrain;

            // Ground height sampled from the built terrain rather than Height01, so props sit on
            // the interpolated, rendered surface.
            System.Func<float, float, float> GroundY = (x, z) =>
                terrain.SampleHeight(new Vector3(x, 0f, z)) + terrain.transform.position.y;

            // agua (plano con color)
            var water = Shapes.Make(PrimitiveType.Plane, null, new Vector3(0f, info.waterLevel, 0f),
                new Vector3(120f, 1f, 120f), Mats.Solid(new Color(0.16f, 0.38f, 0.55f), 0.1f, 0.9f), null, false, "Agua");
            water.layer = 2; // Ignore Raycast

            // --------- construcciones ---------
            info.townCenter = new Vector3(0f, GroundY(0f, 0f), 0f);
            // BuildTown reads info.townCenter.y, so townCenter must be assigned before this call.
            BuildTown(info, GroundY);

            // Each BuildRuin call draws from rng, so every later random placement depends on the
            // ruins being built first and in this order.
            for (int i = 0; i < ruinXZ.Count; i++)
            {
                var c = new Vector3(ruinXZ[i].x, GroundY(ruinXZ[i].x, ruinXZ[i].y), ruinXZ[i].y);
                info.ruins.Add(c);
                BuildRuin(c, i, rng);
            }

            // campamentos
            for (int i = 0; i < 3; i++)
            {
                // Camps are added to info.camps here, and Scatter and BiomeProps read that list to
                // keep props away, so both must run after this loop.
                BuildCamp(info, i, rng, GroundY);
            }

            // Fills info.crater, which the scatter passes and the later world rely on.
            BuildCrater(info, GroundY);

            // --------- vegetación, rocas y estructuras de cada bioma ---------
            Scatter(info, data, rng, GroundY);
            // Runs after Scatter on the same rng, so its placements depend on how many numbers
            // Scatter consumed.
            BiomeProps(info, data, rng, GroundY);

            for (int i = 0; i < 3; i++)
            {
                // Labels sit 255 m out on each ruin bearing, just past BiomeOuter, where the
                // sector biome is at full outer strength. Their y is left at 0.
                float a = ruinAngDeg[i] * Mathf.Deg2Rad;
                info.biomeLabelPos.Add(new Vector3(Mathf.Sin(a) * 255f, 0f, Mathf.Cos(a) * 255f));
            }

            // --------- textura del mapa ---------
            info.mapTexture = BuildMapTexture(info, data);

            // --------- luz y niebla ---------
            SetupLighting();
            return info;
        }

        // ---------------- altura ----------------
        static float Fbm(float x, float z, int octaves)
        {
            // Sums octaves of Perlin noise, halving the amplitude and multiplying the frequency by
            // 2.03 each time.
            float v = 0f, amp = 1f, freq = 1f, max = 0f;
            for (int i = 0; i < octaves; i++)
            {
                v += Mathf.PerlinNoise(x * freq, z * freq) * amp; max += amp; amp *= 0.5f; freq *= 2.03f;
            }
            // Dividing by the summed amplitudes (1.875 for 4 octaves) keeps the result roughly in
            // 0..1.
            return v / max;
        }
        /// <summary>
        /// Returns 0 at or below a, 1 at or above b, and a smoothstep curve in between. It is used
        /// for every blend radius in this file.
        /// </summary>
        static float Smooth(float a, float b, float v) { return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(a, b, v)); }

        /// <summary>Altura normalizada (0..1) en una coordenada mundial.</summary>
        static float HeightBase(float x, float z)
        {
            // Medium-scale hills, plus a broader ridge field that only contributes where its noise
            // exceeds 0.45.
            float mounds = Fbm(x * 0.003f + ox, z * 0.003f + oz, 4);
            float ridge = Fbm(x * 0.0014f + ox + 300, z * 0.0014f + oz + 300, 3);
            // Example: ridge noise 0.7 gives (0.25 × 2.2)^1.6 = 0.55^1.6 ≈ 0.384, which adds 0.192
            // to the height below.
            ridge = Mathf.Pow(Mathf.Clamp01((ridge - 0.45f) * 2.2f), 1.6f);
            // The base height ranges from 0.08 up to about 0.78 before the rim is added.
            float h = 0.08f + mounds * 0.20f + ridge * 0.5f;
            // The larger of |x| and |z| makes the rim follow the square map edges.
            float edge = Mathf.Max(Mathf.Abs(x), Mathf.Abs(z)); // borde cuadrado, no radio
            // Between 470 and 595 m from an edge line, up to 0.5 more is added, forming a mountain
            // wall at the map border.
            h += Smooth(470f, 595f, edge) * 0.5f;
            float r = new Vector2(x, z).magnitude;
            // Within 60 m of the centre the height is exactly TownH (22.4 m); past 130 m the noise
            // height is used unchanged.
            return Mathf.Lerp(TownH, h, Smooth(60f, 130f, r));
        }

        /// <summary>
        /// Applies the overrides in a fixed order (pads, ruins, camps, crater), so where they
        /// overlap the later one wins. The result is clamped to 0..1.
        /// </summary>
        static float Height01(float x, float z)
        {
            float h = HeightBase(x, z);
            // zonas niveladas
            foreach (var pad in FlatPads)
            {
                float d = Vector2.Distance(new Vector2(pad.x, pad.y), new Vector2(x, z));
                // Example with pad radius 11: at d ≤ 11 the ground equals the pad centre's base
                // height, at d ≥ 20 it is untouched, and in between it blends. HeightBase is used
                // so the pad level ignores the other overrides.
                if (d < pad.z + 9f)
                    h = Mathf.Lerp(HeightBase(pad.x, pad.y), h, Smooth(pad.z, pad.z + 9f, d));
            }
            foreach (var r in ruinXZ)
            {
                float d = Vector2.Distance(r, new Vector2(x, z));
                // No distance check is needed here: beyond 60 m Smooth returns 1 and Lerp gives
                // back h. Inside 24 m the ground is exactly RuinH (28 m).
                h = Mathf.Lerp(RuinH, h, Smooth(24f, 60f, d));
            }
            // campamentos (Z,Y): altiplano nivelado suyo, suave en los bordes
            foreach (var fs in campXZH)
            {
                float d = Vector2.Distance(new Vector2(fs.x, fs.y), new Vector2(x, z));
                // Flat at the camp's chosen height within 26 m, blending back to the natural
                // height by 55 m.
                h = Mathf.Lerp(fs.z, h, Smooth(26f, TownRadius, d));
            }
            // cráter del núcleo: meseta rehundida
            if (craterXZH.z > 0f)
            {
                float d = Vector2.Distance(new Vector2(craterXZH.x,craterXZH.y), new Vector2(x,z));
                // Sinks the crater about 2.1 m (0.015 × 140) below its stored height, flat within
                // 40 m and blending out by 75 m.
                h = Mathf.Lerp(craterXZH.z - 0.015f, h, Smooth(40f, 75f, d));
            }
            return Mathf.Clamp01(h);
        }

        // ---------------- texturas ----------------
        static TerrainLayer MakeLayer(Color a, Color b, float tile, int seed)
        {
            // Builds a small tileable texture with mipmaps for one terrain layer. Seeding with
            // seed × 977 makes the grain fixed per layer, independent of the world seed.
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, true);
            var rng = new System.Random(seed * 977);
            for (int i = 0; i < 64; i++)
                for (int j = 0; j < 64; j++)
                {
                    // Three sine cycles across the texture and two down it, with up to ±0.25
                    // amplitude, plus 0–0.25 random grain. That puts n between 0.25 and 1 before
                    // it picks the mix of a and b.
                    float n = 0.5f + 0.25f * Mathf.Sin(j * Mathf.PI * 2f / 64f * 3f + seed) * Mathf.Sin(i * Mathf.PI * 2f / 64f * 2f + seed * 0.7f) + 0.25f * (float)rng.NextDouble();
                    tex.SetPixel(j, i, Color.Lerp(a, b, Mathf.Clamp01(n)));
                }
            // Apply(true) uploads the pixels and rebuilds the mip chain.
            tex.wrapMode = TextureWrapMode.Repeat; tex.filterMode = FilterMode.Bilinear; tex.Apply(true);
            // tileSize is the world distance, in metres, covered by one repeat.
            return new TerrainLayer { diffuseTexture = tex, tileSize = new Vector2(tile, tile) };
        }

        /// <summary>
        /// Computes, for each alphamap texel, a terrain mix from height, slope, noise, town and
        /// ruins, then hands each biome's share to its own materials. The five weights are
        /// normalized to sum to 1.
        /// </summary>
        static void PaintSplat(TerrainData data, float waterLevel)
        {
            int res = data.alphamapResolution;
            var maps = new float[res, res, 5];
            float wNorm = waterLevel / MaxHeight;
            for (int az = 0; az < res; az++)
                for (int ax = 0; ax < res; ax++)
                {
                    // Dividing by res−1 puts the first and last texels exactly on the terrain
                    // edges.
                    float uvX = ax / (float)(res - 1), uvZ = az / (float)(res - 1);
                    // GetInterpolatedHeight returns metres, so it is divided by MaxHeight to
                    // compare with the normalized water level.
                    float h = data.GetInterpolatedHeight(uvX, uvZ) / MaxHeight;
                    float steep = data.GetSteepness(uvX, uvZ);
                    float wx = -Size * 0.5f + uvX * Size, wz = -Size * 0.5f + uvZ * Size;
                    float n = Mathf.PerlinNoise(wx * 0.0018f + ox + 700, wz * 0.0018f + oz + 700);
                    // máscaras crudas por material
                    float sand = Mathf.Max(1f - Smooth(wNorm + 0.004f, wNorm + 0.018f, h), Smooth(0.58f, 0.64f, n));
                    // Stone ramps in between 26 and 38 degrees of steepness.
                    float stone = Smooth(26f, 38f, steep);
                    // piedra en laderas, en la plaza del pueblo y junto a las ruinas
                    float rock = Mathf.Max(stone, 1f - Smooth(38f, 46f, new Vector2(wx, wz).magnitude));
                    foreach (var r2 in ruinXZ) rock = Mathf.Max(rock, 1f - Smooth(14f, 22f, Vector2.Distance(r2, new Vector2(wx, wz))));
                    // Snow ramps in between normalized heights 0.52 and 0.60 (72.8–84 m) and is
                    // cut by up to 70% on slopes of 30–45 degrees.
                    float snow = Smooth(0.52f, 0.60f, h) * (1f - Smooth(30f, 45f, steep) * 0.7f); // nieve en las cimas
                    // combinar y re-normalizar
                    float grW = 1f - sand, saW = sand, stW = 0f, snW = 0f;
                    // Example: sand 0.5 and rock 0.4 give grass 0.3, sand 0.3 and stone 0.4, which
                    // already sums to 1.
                    grW *= 1f - rock; saW *= 1f - rock; stW += rock;
                    grW *= 1f - snow; saW *= 1f - snow; stW *= 1f - snow; snW += snow;
                    float sum = grW + saW + stW + snW;
                    // If everything cancels out, the texel falls back to pure grass.
                    if (sum <= 0.0001f) { grW = 1f; sum = 1f; }
                    grW /= sum; saW /= sum; stW /= sum; snW /= sum;
                    // reparto por bioma: la pradera de fondo, cada bioma con sus materiales
                    // y cada ruina con su zona despejada
                    BiomeAmounts(wx, wz, out float bd, out float bv, out float bt);
                    // Biome zones reuse the same 26–38 degree slope ramp as the stone mask, so
                    // their slopes stay rocky.
                    float bs = Smooth(26f, 38f, steep); // las laderas de cada bioma conservan la roca
                    float ruin = 0f;
                    // This is the same ruin mask as in the rock term, recomputed here to clear
                    // biome materials near the ruins.
                    foreach (var r2 in ruinXZ) ruin = Mathf.Max(ruin, 1f - Smooth(14f, 22f, Vector2.Distance(r2, new Vector2(wx, wz))));
                    // Because the sector weights sum to 1, bd+bv+bt equals OuterFactor, so fin is
                    // the meadow share left for the general mix.
                    float fin = 1f - (bd + bv + bt); // la pradera lo que queda libre
                    // Ash comes only from the volcanic share, at 80%, and is removed near the
                    // ruins.
                    float ashW = bv * 0.8f * (1f - ruin);
                    grW *= fin;
                    // Desert share becomes sand on flat ground and, through the next line, stone
                    // on slopes.
                    saW = saW * fin + bd * (1f - bs) * (1f - ruin);
                    // Each biome's materials add up to its own amount: desert bs + (1−bs),
                    // volcanic 0.2 + 0.8 ash, tundra (0.1+0.5bs) + (0.9−0.5bs). Near ruins the
                    // whole biome share goes to stone.
                    stW = stW * fin + (bd * bs + bv * 0.2f + bt * (0.10f + 0.5f * bs)) * (1f - ruin) + (bd + bv + bt) * ruin;
                    // Example: flat tundra (bs = 0) gives 90% snow and 10% stone; on a full slope
                    // it gives 40% snow and 60% stone.
                    snW = snW * fin + bt * (0.9f - 0.50f * bs) * (1f - ruin);
                    // Normalizes once more; with the shares above the sum is normally already
                    // close to 1.
                    float sum2 = grW + saW + stW + snW + ashW;
                    if (sum2 <= 0.0001f) { grW = 1f; sum2 = 1f; }
                    maps[az, ax, 0] = grW/sum2; maps[az, ax, 1] = saW/sum2;
                    maps[az, ax, 2] = stW/sum2; maps[az, ax, 3] = snW/sum2; maps[az, ax, 4] = ashW/sum2;
                }
            // Writes the whole alphamap in one call, starting at its corner.
            data.SetAlphamaps(0, 0, maps);
        }

        // ---------------- el pueblo ----------------
        static void BuildTown(WorldInfo info, System.Func<float, float, float> ground)
        {
            // Everything in the town is parented to one root and placed at fixed offsets from the
            // centre.
            var root = new GameObject("Pueblo").transform;
            // The hangar, pad and terminal reuse the centre ground height, which Height01 holds
            // flat at TownH within 60 m. Houses, lamps, walls and towers sample their own ground
            // height instead.
            float gy = info.townCenter.y;
            var mWall = Mats.Solid(new Color(0.55f,0.52f,0.48f), 0.1f, 0.2f);
            var mStone = Mats.Solid(new Color(0.35f, 0.38f, 0.42f), 0.7f, 0.5f);
            var mRoof = Mats.Solid(new Color(0.18f, 0.2f, 0.23f), 0.6f, 0.4f);
            var mGlow = Mats.Glow(new Color(1f, 0.55f, 0.1f), 2f);
            var mBlue = Mats.Glow(new Color(0.2f,0.85f, 1f), 3f);
            // hangar con cartel + plataforma de teletransporte
            var mHut = Mats.Solid(new Color(0.55f,0.25f,0.18f), 0.1f, 0.3f);
            // The hangar pivot sits 22 m south of the centre. Its back wall is at local z -12 and
            // its lintel at +12.2, so the open side faces the pad to the north.
            var hall = Shapes.Pivot("Hangar", root, new Vector3(0f, gy, -22f));
            Shapes.Make(PrimitiveType.Cube, hall, new Vector3(0f, 0.1f, 0f), new Vector3(26f, 0.4f, 24f), mRoof, null, true);
            for (int s=-1;s<=1;s+=2) {
                Shapes.Make(PrimitiveType.Cube, hall, new Vector3(s*13, 6, 0), new Vector3(1,12,24), mStone, null, true);     // paredes
                Shapes.Make(PrimitiveType.Cube, hall, new Vector3(s*12.4f, 2f, 0f), new Vector3(0.2f,0.4f,23), mGlow); // paramento brillante
            }
            // Back wall closing the south side of the hangar.
            Shapes.Make(PrimitiveType.Cube, hall, new Vector3(0,6,-12), new Vector3(27,12,1), mStone, null, true);           // fondo
            Shapes.Make(PrimitiveType.Cube, hall, new Vector3(0,12.5f,0), new Vector3(28,1,26), mRoof, null, true);          // techo
            Shapes.Make(PrimitiveType.Cube, hall, new Vector3(0,11.2f,12.2f), new Vector3(26,1.6f,0.6f), mGlow); // dintel brillante
            for (int i = 0; i < 4; i++)
                Shapes.Make(PrimitiveType.Cube, hall, new Vector3(-9 + i * 6, 12, 0), new Vector3(0.6f,0.6f,24), mStone); // vigas
            // modelo del hangar, con colisión
            MeshyWorld.Solid(MeshyWorld.Dress(hall, "hangar", MeshyWorld.Fit.Stretch));
            // ---- CARTEL: marco y lienzo sobre el frente del hangar ----
            var poster = ArtLibrary.Get("portada");
            // The poster block (posts, frame, canvas and light strip) is built only when the art
            // exists.
            if (poster != null)
            {
                for (int s = -1; s <= 1; s += 2)
                    Shapes.Make(PrimitiveType.Cube, hall,
                        new Vector3(s * 7f, 13.4f, 11.6f), new Vector3(0.5f, 1.2f, 0.5f), mStone);
                var marco = Shapes.Make(PrimitiveType.Cube, hall,
                    new Vector3(0f, 18.2f, 11.6f), new Vector3(17f, 9.9f, 0.4f), mRoof);
                // el bloque e_marco_cartel lo sustituye si lo hay
                if (MeshyWorld.Put(hall, "e_marco_cartel", MeshyWorld.Fit.Stretch,
                        new Bounds(new Vector3(0f, 18.2f, 11.2f), new Vector3(17.8f, 10.8f, 1.2f))) != null)
                    MeshyWorld.Hide(marco);
                // The frame's front face is at 11.6 + 0.2 = 11.8, so the canvas at 11.83 sits 3 cm
                // in front of it. The 180-degree turn makes the quad face +Z, toward the pad.
                Shapes.Make(PrimitiveType.Quad, hall, new Vector3(0f, 18.2f, 11.83f),
                    new Vector3(16f, 9f, 1f), Mats.Textured(poster, 0.35f), Quaternion.Euler(0f, 180f, 0f), false, "Cartel");
                Shapes.Make(PrimitiveType.Cube, hall, new Vector3(0f, 13.35f, 11.85f),
                    new Vector3(17f, 0.2f, 0.1f), mGlow); // luz bajo el cartel
            }
            // The teleport pad is 6 m north of the centre with no rotation; the disc is lifted 5
            // cm.
            info.padPos = new Vector3(0f, gy, 6f); info.padRotation = Quaternion.identity;
            var platform = Shapes.Make(PrimitiveType.Cylinder, root, info.padPos + Vector3.up * 0.05f,
                new Vector3(14f, 0.1f, 14f), mRoof);
            if (MeshyWorld.Put(root, "e_plataforma", MeshyWorld.Fit.Stretch,
                    new Bounds(info.padPos + new Vector3(0f, -0.1f, 0f), new Vector3(14.6f, 0.5f, 14.6f))) != null)
                MeshyWorld.Hide(platform);
            // Sixteen glowing strips every 22.5 degrees on a 6.6 m ring, each turned to its own
            // bearing.
            for (int i = 0; i < 16; i++)
            {
                float a = i * Mathf.PI * 2f / 16f;
                Shapes.Make(PrimitiveType.Cube, root, info.padPos + new Vector3(Mathf.Sin(a) * 6.6f, 0.15f, Mathf.Cos(a) * 6.6f),
                    new Vector3(0.4f, 0.12f, 1.4f), Glows.Pulse(mBlue, 0.35f, 0.65f), Quaternion.Euler(0, a * Mathf.Rad2Deg, 0));
            }

            // terminal
            info.terminalPos = new Vector3(10f, gy, -6f);
            // The terminal stands east of the plaza at (10, -6), between the hangar and the pad.
            var term = Shapes.Pivot("Terminal", root, info.terminalPos);
            Shapes.Make(PrimitiveType.Cube, term, new Vector3(0, 0.8f, 0), new Vector3(1.2f, 1.6f, 0.8f), mStone, null, true);
            Shapes.Make(PrimitiveType.Cube, term, new Vector3(0, 1.55f, 0.25f), new Vector3(1.1f, 0.7f, 0.1f), mBlue, Quaternion.Euler(-25, 0, 0));
            Shapes.Make(PrimitiveType.Cylinder, term, new Vector3(0, 3.2f, 0), new Vector3(0.1f, 1.6f, 0.1f), mRoof);
            Shapes.Make(PrimitiveType.Sphere, term, new Vector3(0, 4.9f, 0), Vector3.one * 0.5f, mBlue);
            // When a model is returned, a BoxCollider is built to enclose both the model's bounds
            // and the fallback body box.
            var termHero = MeshyWorld.Dress(term, "terminal", MeshyWorld.Fit.Height, 0f, 0.52f);
            if (termHero != null) // con modelo: un colisionador que lo envuelve
            {
                var col = term.gameObject.AddComponent<BoxCollider>();
                var rr = termHero.GetComponentInChildren<Renderer>();
                // If the model has no renderer, the body box alone (1.2 × 2.7 × 0.8, centred at
                // 1.35) is used.
                Bounds b = rr != null ? MeshyBeasts.RBounds(term, rr) : new Bounds(new Vector3(0f, 1.35f, 0f), new Vector3(1.2f, 2.7f, 0.8f));
                b.Encapsulate(new Bounds(new Vector3(0f, 1.35f, 0f), new Vector3(1.2f, 2.7f, 0.8f))); // incluye siempre el cuerpo del terminal
                // Bounds.Expand grows the size by 0.2 on each axis, giving a 0.1 m margin on every
                // face.
                b.Expand(0.2f);
                col.center = b.center; col.size = b.size;
            }

            // ---- CASAS alrededor de la plaza
            float[] houseAngles = { 60f, 100f, 140f, 220f, 260f, 300f };
            // Six houses at 38 m, skipping the 0 and 180 degree bearings.
            for (int i = 0; i < houseAngles.Length; i++)
            {
                float an = houseAngles[i]; // esquivan las puertas norte y sur
                float a = an * Mathf.Deg2Rad;
                var pos = new Vector3(Mathf.Sin(a) * 38f, 0f, Mathf.Cos(a) * 38f);
                pos.y = ground(pos.x, pos.z);
                // The yaw an+180 turns each house to face the plaza centre.
                Props.House(root, pos, Quaternion.Euler(0, an + 180, 0),
                    mWall, mHut, mRoof, mStone,
                    Mats.Glow(new Color(1f, 0.85f, 0.5f), 1.5f), Mats.Solid(new Color(0.95f, 0.5f, 0.12f), 0.3f, 0.5f), i);
            }
            // ---- FAROLAS entre las casas
            for (int i = 0; i < 8; i++)
            {
                // Eight lamps at 25 m, at 22.5 degrees plus each 45-degree step.
                float an = i * 45f + 22.5f; // a medio paso entre casas
                float a = an * Mathf.Deg2Rad;
                var pos = new Vector3(Mathf.Sin(a) * 25f, 0f, Mathf.Cos(a) * 25f);
                // At 25 m, bearings 157.5 and 202.5 would land at about (±9.6, -23.1), inside the
                // hangar footprint (x ±13, z -34 to -10). Lamps 3 and 4 therefore move to (±17,
                // -10) and their yaw is recomputed from the new spot.
                if (i == 3 || i == 4) { pos = new Vector3(i == 3 ? 17f : -17f, 0f, -10f); an = Mathf.Atan2(pos.x, pos.z) * Mathf.Rad2Deg; }
                // Lamp 7 keeps its 337.5-degree bearing but is pulled in to 21 m.
                if (i == 7) { pos = new Vector3(Mathf.Sin(a) * 21f, 0f, Mathf.Cos(a) * 21f); }
                pos.y = ground(pos.x, pos.z);
                // The yaw an+180 points the lamp toward the centre.
                var lamp = Shapes.Pivot("Farola", root, pos, Quaternion.Euler(0f, an + 180f, 0f));
                Shapes.Make(PrimitiveType.Cylinder, lamp, Vector3.up * 2.5f, new Vector3(0.18f, 2.5f, 0.18f), mRoof, null, true);
                Shapes.Make(PrimitiveType.Sphere, lamp, Vector3.up * 5.2f, Vector3.one * 0.6f,
                    Mats.Glow(new Color(1f, 0.9f, 0.6f), 3f));
                MeshyWorld.Dress(lamp, "farola", MeshyWorld.Fit.Height);
            }

            // ---- MURALLA: tramos cada 7 grados, dejando cuatro entradas con una torre a cada lado
            for (float ang = 0f; ang < 360f; ang += 7f)
            {
                // Segments are kept only where ang mod 90 lies between 12 and 78. Since 7 does not
                // divide 90, the gaps vary: around 90 degrees the last segment is at 77 and the
                // next at 105.
                float am = ang % 90f;
                if (am >= 12f && am <= 78f) // salta 12 grados por puerta
                {
                float a = ang * Mathf.Deg2Rad;
                // The wall ring has a 52 m radius, just inside TownRadius.
                var pos = new Vector3(Mathf.Sin(a) * 52f, 0f, Mathf.Cos(a) * 52f);
                pos.y = ground(pos.x, pos.z);
                // The yaw ang+90 lays each segment along the ring's tangent.
                var seg = Shapes.Pivot("Muralla", root, pos, Quaternion.Euler(0f, ang + 90, 0));
                // At 52 m, 7 degrees of arc is about 6.35 m, so the 6.6 m segments overlap
                // slightly.
                Shapes.Make(PrimitiveType.Cube, seg, Vector3.up * 2f, new Vector3(1.4f, 4f, 6.6f), mWall, null, true);
                MeshyWorld.Dress(seg, "muralla", MeshyWorld.Fit.Wall);
                }
            }
            // Two towers flank each cardinal opening, 13 degrees either side of it, facing the
            // centre.
            for (int i = 0; i < 4; i++)
            {
                float ang = i * 90f;
                for (int s = -1; s <= 1; s += 2)
                {
                    float a = (ang + s * 13f) * Mathf.Deg2Rad; // hueco para las puertas de entrada
                    var pos = new Vector3(Mathf.Sin(a) * 52f, 0f, Mathf.Cos(a) * 52f);
                    pos.y = ground(pos.x, pos.z);
                    var tower = Shapes.Pivot("Torre", root, pos, Quaternion.Euler(0f, ang + 180, 0));
                    Shapes.Make(PrimitiveType.Cube, tower, Vector3.up * 3.5f, new Vector3(2.4f, 7f, 2.4f), mStone, null, true);
                    Shapes.Make(PrimitiveType.Sphere, tower, Vector3.up * 7.4f, Vector3.one * 0.8f, mGlow);
                    MeshyWorld.Dress(tower, "torre", MeshyWorld.Fit.Stretch, 0f, 1f, false, new Bounds(new Vector3(0f, 3.9f, 0f), new Vector3(2.8f, 7.8f, 2.8f)));
                }
            }
        }

        // ---------------- ruinas ernestianas ----------------
        static void BuildRuin(Vector3 center, int index, System.Random rng)
        {
            // The ruin root is placed at the ground centre, and the column offsets below are
            // relative to it.
            var root = new GameObject("Ruinas_" + index).transform;
            root.position = center;
            var mStone = Mats.Solid(new Color(0.50f, 0.47f, 0.42f), 0.05f, 0.15f);
            var mDark = Mats.Solid(new Color(0.32f, 0.30f, 0.28f), 0.05f, 0.15f);
            var mRune = Mats.Glow(new Color(0.7f, 0.3f, 1f), 1.6f);

            // losa de base
            var baseSlab = Shapes.Make(PrimitiveType.Cylinder, root, new Vector3(0f, 0.2f, 0f), new Vector3(30f, 0.4f, 30f), mDark, null, true);
            if (MeshyWorld.Put(root, "e_base_ruinas", MeshyWorld.Fit.Stretch,
                    new Bounds(new Vector3(0f, 0.15f, 0f), new Vector3(30.4f, 1.0f, 30.4f))) != null)
                MeshyWorld.Hide(baseSlab);
            // The obelisk goes at the centre of the ruin.
            Props.Obelisk(root, mStone, mDark, mRune);
            // Twelve columns, one every 30 degrees, on a 15 m ring.
            const int N = 12;
            for (int i = 0; i < N; i++)
            {
                float a = i * 360f / N * Mathf.Deg2Rad;
                float rad = 15f;
                // Column heights range from 3 to 10 m.
                float h = 3f + (float)rng.NextDouble() * 7f;
                Vector3 p = new Vector3(Mathf.Sin(a) * rad, 0f, Mathf.Cos(a) * rad);
                // A fallen column uses one more rng draw and a standing one uses two, so the
                // branch taken shifts every later draw from the shared Random.
                if (rng.NextDouble() < 0.35) // columna caída
                {
                    // The fallen piece lies 3 m further out at 0.8 m height, turned to the
                    // column's bearing plus 0–40 degrees.
                    Vector3 lp = new Vector3(Mathf.Sin(a) * (rad + 3f), 0.8f, Mathf.Cos(a) * (rad + 3f));
                    float rot = a * Mathf.Rad2Deg + (float)rng.NextDouble() * 40f;
                    Props.BrokenColumn(root, p, lp, rot, h, i, mStone, mDark);
                }
                else
                {
                    // Standing columns tilt up to 6 degrees on X and Z.
                    Quaternion rot = Quaternion.Euler((float)rng.NextDouble() * 6f, 0, (float)rng.NextDouble() * 6f);
                    Props.Column(root, p, rot, h, i, mStone, mDark);
                }
            }
        }

        // ---------------- vegetación y rocas ----------------
        static void Scatter(WorldInfo info, TerrainData data, System.Random rng, System.Func<float, float, float> ground)
        {
            // Scatters trees and rocks by rejection sampling.
            var prop = new GameObject("Vegetacion");
            var rockRoot = new GameObject("Rocas");
            var mTrunk = Mats.Solid(new Color(0.38f,0.26f,0.16f), 0.15f, 0.3f);
            var mLeaf = new[] { Mats.Solid(new Color(0.20f,0.45f,0.18f), 0.15f, 0.3f),
                                Mats.Solid(new Color(0.26f,0.52f,0.20f), 0.15f, 0.3f),
                                Mats.Solid(new Color(0.16f,0.36f,0.20f), 0.15f, 0.3f) };
            var mCactus = Mats.Solid(new Color(0.32f,0.52f,0.28f), 0.15f, 0.3f);
            var mRock = new[] { Mats.Solid(new Color(0.45f,0.43f,0.4f), 0.15f, 0.3f),
                                Mats.Solid(new Color(0.36f,0.34f,0.32f), 0.15f, 0.3f) };
            var mLavaRock = Mats.Solid(new Color(0.16f,0.14f,0.14f), 0.1f, 0.35f);
            var mSnow = Mats.Solid(new Color(0.75f,0.85f,0.95f), 0.1f, 0.7f);
            var mTreeSnow = Mats.Solid(new Color(0.85f,0.9f,0.93f), 0.15f, 0.3f);
            System.Func<float> Rnd = () => (float)rng.NextDouble();
            int trees = 0;
            int rocks = 0;
            // Stops after 6000 tries or once there are both 700 trees and 260 rocks, whichever
            // comes first.
            for (int tries = 0; tries < 6000 && (trees < 700 || rocks < 260); tries++)
            {
                float x = (Rnd() * 2f - 1f) * 540f, z = (Rnd() * 2f - 1f) * 540f;
                var p = new Vector2(x, z);
                // Keeps everything 73 m (55 + 18) away from the centre.
                if (p.magnitude < TownRadius + 18f) continue;
                bool inRuin = false;
                // Keeps clear of ruins (32 m), camps (42 m) and the crater (60 m). This reads
                // info.camps and info.crater, so the camps and crater must be built before this
                // runs.
                foreach (var r in info.ruins) if (Vector2.Distance(new Vector2(r.x, r.z), p) < 32f) inRuin = true;
                foreach (var c in info.camps) if (Vector2.Distance(new Vector2(c.x, c.z), p) < 42f) inRuin = true;
                if (Vector2.Distance(new Vector2(info.crater.x, info.crater.z), p) < 60f) inRuin = true;
                if (inRuin) continue;
                float y = ground(x, z);
                // Skips points less than 0.8 m above the water level.
                if (y < info.waterLevel + 0.8f) continue;
                // Converts world coordinates to terrain UV, using the -600 origin of the terrain.
                float uvX = (x + Size * 0.5f) / Size, uvZ = (z + Size * 0.5f) / Size;
                float steep = data.GetSteepness(uvX, uvZ);
                float hN = y / MaxHeight;
                // Uses the same noise field as the sand patches in PaintSplat, but with a 0.6
                // threshold.
                bool sandy = Mathf.PerlinNoise(x * 0.0018f + ox + 700, z * 0.0018f + oz + 700) > 0.6f;
                BiomeAmounts(x, z, out float pD, out float pV, out float pT);
                // At most one of the three amounts can exceed 0.5, since they sum to no more than
                // 1.
                if (pD > 0.5f) sandy = true;
                bool lava = pV > 0.5f, ice = pT > 0.5f;
                var pos = new Vector3(x, y, z);
                // rocas en laderas escarpadas, en la arena y en el volcánico
                if (rocks < 260 && (Rnd() < 0.30f || steep > 28f || sandy || lava))
                {
                    float rs = 1.0f + Rnd() * 3.5f;
                    bool round = Rnd() < 0.5f;
                    var mr = lava ? mLavaRock : (ice && Rnd() < 0.5f) ? mSnow : mRock[rng.Next(mRock.Length)];
                    Vector3 rScale = new Vector3(rs, rs * (0.5f + Rnd() * 0.5f), rs * (0.7f + Rnd() * 0.6f));
                    Quaternion rRot = Quaternion.Euler(Rnd() * 30f, Rnd() * 360f, Rnd() * 30f);
                    Vector3 rPos = pos + Vector3.up * rs * 0.2f;
                    // Round rocks alternate variants 0 and 1, angular ones 2 and 3, based on the
                    // running count.
                    int variant = round ? rocks % 2 : 2 + rocks % 2;
                    string key = (ice || lava || !sandy) ? "roca" : "roca_desierto";
                    // Lava rocks are tinted darker; ice rocks get a tint above 1 that brightens
                    // them.
                    Color? tint = lava ? new Color(0.36f, 0.32f, 0.33f) : (ice ? new Color(1.15f, 1.25f, 1.40f) : (Color?)null);
                    Props.Rock(rockRoot.transform, rPos, rRot, rScale, variant, mr, key, tint);
                    rocks++;
                }
                else if (!lava && trees < 700 && steep <= 30f)
                {
                    // Above normalized height 0.5 (70 m) trees grow only in the ice zone. A
                    // skipped point still uses up a try.
                    if (hN > 0.50f && !ice) continue; // no hay árboles muy por encima del pueblo
                    // cactus en la arena; pino o árbol redondo en el resto
                    if (sandy)
                    {
                        // Sixty percent of sandy spots are skipped, which keeps cacti sparse.
                        if (Rnd() < 0.6f) continue;
                        float h = 2.0f + Rnd() * 2.5f;
                        Props.Cactus(prop.transform, pos, h, trees, mCactus);
                    }
                    else
                    {
                        float h = 3f + Rnd() * 3f;
                        var mLeaf1 = ice ? mTreeSnow : mLeaf[rng.Next(mLeaf.Length)];
                        // The ice zone always gets pines with the snow material; elsewhere it is
                        // half pines, half round trees.
                        if (ice || Rnd() < 0.5f)
                            Props.Pine(prop.transform, pos, h, trees, mTrunk,
                                mLeaf1, ice ? mTreeSnow : null);
                        else
                        {
                            // Round-tree crowns are 3–5 units.
                            float cr = 3f + Rnd() * 2f;
                            Props.RoundTree(prop.transform, pos, h, cr, trees, mTrunk, mLeaf1);
                        }
                    }
                    trees++;
                }
            }
        }

        static void BiomeProps(WorldInfo info, TerrainData data, System.Random rng, System.Func<float, float, float> ground)
        {
            // Places biome features by rejection sampling, with quotas for lava pools, basalt
            // spires, ice shards, rib cages and 14 ore veins per sector.
            var root = new GameObject("Biomas").transform;
            var mLava = Mats.Glow(new Color(1f, 0.35f, 0.05f), 3f);
            var mBasalt = Mats.Solid(new Color(0.12f, 0.10f, 0.10f), 0.1f, 0.3f);
            var mBasaltD = Mats.Solid(new Color(0.18f, 0.15f, 0.15f), 0.1f, 0.35f);
            var mIce = Mats.Glow(new Color(0.45f, 0.85f, 1f), 1.6f);
            var mBone = Mats.Solid(new Color(0.85f, 0.8f, 0.68f), 0.05f, 0.3f);
            System.Func<float> Rnd = () => (float)rng.NextDouble();
            int pools = 0, spires = 0, shards = 0, ribs = 0;
            int[] ores = new int[3];

            // Runs until every quota is met or 8000 tries are used. There is no town exclusion:
            // within 170 m all biome amounts are zero, so no branch can fire there.
            for (int tries = 0; tries < 8000 && (pools < 26 || spires < 70 || shards < 60 || ribs < 30 || ores[0] < 14 || ores[1] < 14 || ores[2] < 14); tries++)
            {
                float x = (Rnd() * 2f - 1f) * 530f, z = (Rnd() * 2f - 1f) * 530f;
                var p = new Vector2(x, z);
                bool inRuin = false;
                foreach (var r in info.ruins) if (Vector2.Distance(new Vector2(r.x, r.z), p) < 36f) inRuin = true;
                foreach (var c in info.camps) if (Vector2.Distance(new Vector2(c.x, c.z), p) < 45f) inRuin = true;
                if (Vector2.Distance(new Vector2(info.crater.x, info.crater.z), p) < 60f) inRuin = true;
                if (inRuin) continue;
                float y = ground(x, z);
                if (y < info.waterLevel + 0.8f) continue;
                float uvX = (x + Size * 0.5f) / Size, uvZ = (z + Size * 0.5f) / Size;
                float steep = data.GetSteepness(uvX, uvZ);
                BiomeAmounts(x, z, out float pD, out float pV, out float pT);
                var pos = new Vector3(x, y, z);
                // At most one amount can pass 0.6, so the order of checks does not matter; -1
                // means no ore sector.
                int oreSector = pD > 0.6f ? 0 : (pV > 0.6f ? 1 : (pT > 0.6f ? 2 : -1));
                // vetas de recursos de cada bioma
                if (oreSector >= 0 && ores[oreSector] < 14 && steep < 25f && Rnd() < 0.25f)
                {
                    // An ore spawns with 25% chance on slopes under 25 degrees, with keys like
                    // "veta1_3". The continue stops any other feature at that spot.
                    BuildOre(root, pos, oreSector, rng, "veta" + oreSector + "_" + ores[oreSector]);
                    ores[oreSector]++;
                    continue;
                }
                // piscinas de lava y agujas de basalto en el volcánico
                if (pV > 0.65f)
                {
                    // Pools need slopes under 12 degrees and a 50% roll; otherwise a spire is
                    // tried.
                    if (pools < 26 && steep < 12f && Rnd() < 0.5f)
                    {
                        // Pool radius is 4–9 m, and the basalt rim disc is 1.6 m wider than the
                        // lava disc.
                        float r = 4f + Rnd() * 5f;
                        Shapes.Make(PrimitiveType.Cylinder, root, pos + Vector3.up * 0.05f,
                            new Vector3(r * 2f + 1.6f, 0.10f, r * 2f + 1.6f), mBasalt);
                        Shapes.Make(PrimitiveType.Cylinder, root, pos + Vector3.up * 0.12f,
                            new Vector3(r * 2f, 0.10f, r * 2f), mLava);
                        // Stored as x, y, z and the radius in w; the minimap reads this list.
                        info.lavaPools.Add(new Vector4(x, y, z, r));
                        pools++;
                    }
                    else if (spires < 70)
                    {
                        // Spires are 4–13 m tall and raised by 0.45 of their height.
                        float h = 4f + Rnd() * 9f;
                        var sc = new Vector3(1.2f + Rnd(), h, 1.2f + Rnd());
                        var rot = Quaternion.Euler(Rnd() * 12f - 6f, Rnd() * 360f, Rnd() * 12f - 6f);
                        Props.BasaltSpike(root, pos + Vector3.up * h * 0.45f, rot, sc, mBasaltD);
                        spires++;
                    }
                }
                else if (pT > 0.65f && shards < 60)
                {
                    // Ice shards are 2–7 m tall.
                    float h = 2f + Rnd() * 5f;
                    Props.IceCrystal(root, pos + Vector3.up * h * 0.4f,
                        Quaternion.Euler(Rnd() * 30f - 15f, Rnd() * 360f, Rnd() * 30f - 15f), new Vector3(0.9f, h, 0.9f), mIce);
                    // A second, smaller crystal appears 60% of the time, offset to one side and
                    // tilted 25 degrees.
                    if (Rnd() < 0.6f)
                        Props.IceCrystal(root, pos + new Vector3(1.1f, h * 0.25f, 0.4f),
                            Quaternion.Euler(0, Rnd() * 360f, 25f), new Vector3(0.6f, h * 0.55f, 0.6f), mIce);
                    shards++;
                }
                else if (pD > 0.65f && ribs < 30 && steep < 20f)
                {
                    // Ribs go at x = -3.2 to 3.2 in 1.6 m steps, each leaning (k−2)×12 degrees.
                    // Their heights are 1.8, 2.4, 3, 2.4 and 1.8, so the tallest is in the middle.
                    var nest = new GameObject("Costillar").transform; nest.SetParent(root, false); nest.position = pos;
                    for (int k = 0; k < 5; k++)
                        Props.Rib(nest, pos + new Vector3(k * 1.6f - 3.2f, 1.2f + Mathf.Sin(k * 0.8f) * 0.6f, 0f),
                            Quaternion.Euler(0, 0, (k - 2) * 12f), new Vector3(0.4f, 3f - Mathf.Abs(k - 2) * 0.6f, 0.4f), mBone);
                    Props.RibCage(nest);
                    ribs++;
                }
            }
        }

        // veta: piedra pesada del material con un cristal brillante encima
        public static void BuildOre(Transform root, Vector3 p, int mat, System.Random rng, string cdKey = null)
        {
            // mat indexes the BiomeMats arrays; BiomeProps passes only 0, 1 or 2.
            var nest = new GameObject("Veta_" + BiomeMats.Short[mat]).transform;
            nest.SetParent(root, false); nest.position = p;
            // The visuals live under their own child, so OreNode receives them apart from the root
            // that carries the collider.
            var vis = new GameObject("Cristales").transform; vis.SetParent(nest, false);
            var col = Mats.Glow(BiomeMats.Colors[mat], 2.4f);
            var dark = Mats.Solid(new Color(0.25f, 0.23f, 0.22f), 0.1f, 0.3f);
            // piedra pesada
            Props.RockVisual(vis, p + Vector3.up * 0.3f, Quaternion.Euler(0f, mat * 47f, 0f),
                new Vector3(2.6f, 1.10f, 2.4f), 2 + mat % 2, dark, "roca");
            // cristal del modelo generado, si lo hay
            var crystal = MeshyWorld.PutGlow(vis, "e_cristal_veta", MeshyWorld.Fit.Height,
                new Bounds(new Vector3(0f, 1.85f, 0f), new Vector3(2.2f, 2.7f, 2.2f)),
                BiomeMats.Colors[mat], 1.1f, mat * 47f, 1f);
            // The detail culler is registered only for a model crystal.
            bool hasModel = crystal != null;
            if (hasModel) DetailCuller.Register(crystal.gameObject, 1.6f, 0);
            // cristales sueltos solo si no hay modelo
            for (int k = 0; k < 5; k++)
            {
                // Both draws happen on every pass even when a model exists, so an ore always uses
                // ten numbers from the shared Random either way.
                float ang = k * 72f + (float)rng.NextDouble() * 30f;
                float tallW = 1.2f + (float)rng.NextDouble() * 1.6f;
                // Fallback crystals: five, roughly every 72 degrees, 0.5 m out, tilted 18 degrees
                // and 1.2–2.8 m tall.
                if (!hasModel)
                {
                    Vector3 dir = Quaternion.Euler(0, ang, 0) * Vector3.forward;
                    Props.IceCrystalVisual(vis, p + dir * 0.5f + Vector3.up * (0.5f + tallW * 0.4f),
                        Quaternion.Euler(18, ang, 0),
                        new Vector3(0.45f, tallW, 0.45f), col);
                }
            }
            // The collider sits on the root, 2.4 × 2.6 × 2.4 and centred 1.2 m up.
            var box = nest.gameObject.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 1.2f, 0f);
            box.size = new Vector3(2.4f, 2.6f, 2.4f);
            // OreNode receives the material index, the visual child, the collider and the key.
            var o = nest.gameObject.AddComponent<OreNode>();
            o.Init(mat, vis.gameObject, box, cdKey);
        }

        // ---------------- mapa ----------------
        static Texture2D BuildMapTexture(WorldInfo info, TerrainData data)
        {
            // The minimap is 256 × 256 with no mipmaps.
            const int RES = 256;
            var tex = new Texture2D(RES, RES, TextureFormat.RGBA32, false);
            Color waterD = new Color(0.10f,0.25f,0.40f), waterL = new Color(0.22f,0.45f,0.62f),
                  grass = new Color(0.33f,0.50f,0.26f), sand = new Color(0.78f,0.68f,0.47f),
                  stone = new Color(0.47f,0.45f,0.42f), snow = new Color(0.92f,0.94f,0.97f);
            var pix = new Color[RES * RES];
            for (int j = 0; j < RES; j++)
                for (int i = 0; i < RES; i++)
                {
                    // Sampling at pixel centres avoids the exact terrain edges.
                    float uvX = (i + 0.5f) / RES, uvZ = (j + 0.5f) / RES;
                    float h = data.GetInterpolatedHeight(uvX, uvZ);
                    float steep = data.GetSteepness(uvX, uvZ);
                    float wx = -Size * 0.5f + uvX * Size, wz = -Size * 0.5f + uvZ * Size;
                    Color c;
                    // Underwater pixels shade from dark to light as the ground nears the water
                    // surface.
                    if (h < info.waterLevel)
                        c = Color.Lerp(waterD, waterL, Mathf.Clamp01(h / info.waterLevel));
                    else
                    {
                        float hN = h / MaxHeight;
                        // Sand in the noise patches or within 1.5 m above the water; grass
                        // elsewhere.
                        c = Mathf.PerlinNoise(wx * 0.0018f + ox + 700, wz * 0.0018f + oz + 700) > 0.6f || h<info.waterLevel+1.5f ? sand : grass;
                        BiomeAmounts(wx, wz, out float pD, out float pV, out float pT);
                        c = Color.Lerp(c, sand, pD);
                        c = Color.Lerp(c, new Color(0.24f, 0.2f, 0.19f), pV);
                        c = Color.Lerp(c, snow, pT * 0.9f);
                        // Steep slopes over 30 degrees mix 80% stone, and above normalized height
                        // 0.55 (77 m) the pixel is pure snow.
                        if (steep > 30f) c = Color.Lerp(c, stone, 0.8f);
                        if (hN > 0.55f) c = snow;
                        // relieve por sombreado simple
                        float shade = 0.75f + hN * 0.6f - Mathf.Clamp01(steep / 60f) * 0.25f;
                        c = new Color(c.r * shade, c.g * shade, c.b * shade, 1f);
                    }
                    // pueblo: muralla oscura y plaza clara
                    float dt = new Vector2(wx - info.townCenter.x, wz - info.townCenter.z).magnitude;
                    if (dt < TownRadius)
                        c = dt > TownRadius - 4f ? new Color(0.30f, 0.30f, 0.32f) : new Color(0.55f, 0.55f, 0.58f);
                    // Ruins show as an 18 m purple disc.
                    foreach (var r in info.ruins)
                        if (new Vector2(wx - r.x, wz - r.z).magnitude < 18f)
                            c = new Color(0.50f, 0.42f, 0.55f);
                    // charcos de lava resplandecientes en el volcánico
                    foreach (var pool in info.lavaPools)
                        if (new Vector2(wx - pool.x, wz - pool.z).magnitude < pool.w + 1.0f)
                            c = new Color(1f, 0.4f,0.1f);
                    // Rows follow Z and columns X; SetPixels fills from the bottom row, so +Z
                    // points up in the texture.
                    pix[j * RES + i] = c;
                }
            tex.SetPixels(pix); tex.Apply();
            // Wrap and filter are sampler settings, not pixel data, so setting them after Apply
            // still takes effect.
            tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear;
            return tex;
        }

        // ---------------- luz y niebla ----------------
        static void SetupLighting()
        {
            // Reuses the first directional light found, or creates one. Intensity is set only on a
            // new light, while rotation and shadows are always set.
            Light sun = null;
            foreach (var l in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                if (l.type == LightType.Directional) { sun = l; break; }
            if (sun == null)
            {
                var go = new GameObject("Sol");
                sun = go.AddComponent<Light>(); sun.type = LightType.Directional; sun.intensity = 1.1f;
            }
            sun.transform.rotation = Quaternion.Euler(48f, -35f, 0f);
            sun.shadows = LightShadows.Soft;
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Exponential;
            // With exponential fog, exp(−0.0018 × 600) ≈ 0.34 of the colour survives at 600 m.
            RenderSettings.fogDensity = 0.0018f;
            RenderSettings.fogColor = new Color(0.68f, 0.78f, 0.88f);
        }

        // Campamento 'i': plataforma, empalizada, tiendas, mástil con estandarte, hoguera y puesto de mercader.
        static void BuildCamp(WorldInfo info, int i, System.Random rng, System.Func<float, float, float> ground)
        {
            // posición: altiplano nivelado junto a la ruina
            var c = campXZH[i];
            // The camp ground point is added to info.camps in index order.
            var gp = new Vector3(c.x, ground(c.x, c.y), c.y);
            info.camps.Add(gp);
            var root = new GameObject("Campamento_" + i).transform;
            root.position = gp;
            // Colours by index: camp 0 amber, 1 orange, 2 blue. The tent colour is the fire colour
            // moved 45% toward brown.
            Color fire = i == 0 ? new Color(1f, 0.75f, 0.25f) : i == 1 ? new Color(1f, 0.38f, 0.10f) : new Color(0.5f, 0.85f, 1f);
            var tentCol = Color.Lerp(fire, new Color(0.35f, 0.30f, 0.28f), 0.45f);
            var mTent = Mats.Solid(tentCol, 0.05f, 0.2f);
            var mWood = Mats.Solid(new Color(0.35f, 0.25f, 0.17f), 0.15f, 0.3f);
            var mMetal = Mats.Solid(new Color(0.30f, 0.32f, 0.35f), 0.6f, 0.5f);
            var mFire = Mats.Glow(fire, 2.5f);
            // plataforma
            var plat = Shapes.Make(PrimitiveType.Cylinder, root, new Vector3(0, 0.1f, 0), new Vector3(46f, 0.25f, 46f),
                Mats.Solid(new Color(0.30f, 0.27f, 0.24f), 0.05f, 0.1f));
            if (MeshyWorld.Put(root, "e_base_campamento", MeshyWorld.Fit.Stretch,
                    new Bounds(new Vector3(0f, 0.31f, 0f), new Vector3(46.6f, 0.82f, 46.6f))) != null)
                MeshyWorld.Hide(plat);
            // empalizada con cuatro huecos de entrada
            for (int a = 0; a < 20; a++)
            {
                // Twenty posts every 18 degrees on a 23 m ring; skipping every fifth leaves
                // entrances at 0, 90, 180 and 270 degrees, with 16 sections built.
                if (a % 5 == 0) continue;
                float ang = a * 360f / 20f * Mathf.Deg2Rad;
                Props.Palisade(root, new Vector3(Mathf.Sin(ang) * 23f, 1.2f, Mathf.Cos(ang) * 23f),
                    Quaternion.Euler(0f, a * 360f / 20f + 90, 0f), mWood, mMetal);
            }
            // 4 tiendas en las esquinas, mirando al centro
            for (int k = 0; k < 4; k++)
            {
                // Tents go on the diagonals at 13 m, and LookRotation(−pos) turns each one toward
                // the centre.
                float ang = (45f + k * 90f) * Mathf.Deg2Rad;
                var pos = new Vector3(Mathf.Sin(ang) * 13f, 0f, Mathf.Cos(ang) * 13f);
                Props.Tent(root, pos, Quaternion.LookRotation(-pos.normalized), mTent, mWood, mFire, k);
            }
            // mástil, estandarte de la casa y baliza
            var mast = Shapes.Make(PrimitiveType.Cylinder, root, new Vector3(0f, 6f, 0f), new Vector3(0.3f, 6f, 0.3f), mMetal);
            if (MeshyWorld.Put(root, "e_mastil", MeshyWorld.Fit.Height,
                    new Bounds(new Vector3(0f, 6f, 0f), new Vector3(3.6f, 12f, 3.6f))) != null)
                MeshyWorld.Hide(mast);
            // The banner hangs 1.6 m off the mast at 10.5 m height.
            var banner = Shapes.Make(PrimitiveType.Cube, root, new Vector3(1.6f, 10.5f, 0f), new Vector3(3f, 2f, 0.1f), mFire);
            if (MeshyWorld.PutGlow(root, "e_estandarte", MeshyWorld.Fit.Height,
                    new Bounds(new Vector3(0f, 8.6f, 0.3f), new Vector3(2.2f, 3.6f, 0.3f)), fire, 0.55f) != null)
                MeshyWorld.Hide(banner);
            // The beacon sphere sits just above the 12 m mast.
            Shapes.Make(PrimitiveType.Sphere, root, new Vector3(0f, 12.3f, 0f), Vector3.one * 0.7f, mFire);
            // hoguera y mostrador del puesto
            Props.Campfire(root, new Vector3(5f, 0.1f, -4f), Mats.Solid(new Color(0.4f, 0.38f, 0.35f), 0.05f, 0.2f), mWood, Mats.Glow(new Color(1f, 0.55f, 0.15f), 1.8f));
            // The stall counter sits 1.2 m north of the merchant spot cs.
            var cs = new Vector3(-5f, 0f, 3f); // puesto a un lado de la plaza
            var stand = Shapes.Make(PrimitiveType.Cube, root, cs + new Vector3(0, 0.6f, 1.2f), new Vector3(3.4f, 1.2f, 0.8f), mWood, null, true);
            if (MeshyWorld.Put(root, "e_mostrador", MeshyWorld.Fit.Stretch,
                    new Bounds(cs + new Vector3(0f, 0.82f, 1.2f), new Vector3(3.5f, 1.64f, 0.9f))) != null)
                MeshyWorld.Hide(stand);
            Props.Merchant(root, cs, mTent, mFire, i == 0 ? "zahra" : i == 1 ? "vulkan" : "ylva");
            Shapes.Make(PrimitiveType.Sphere, root, cs + new Vector3(0, 2.9f, 0), Vector3.one * 0.45f, mFire);
            // The world position of the merchant is the camp ground point plus the local offset,
            // valid because the camp root is not rotated.
            info.campMerchants.Add(gp + cs);
        }

        /// <summary>Cráter del núcleo alienígena: suelo oscuro con ranuras de luz, anillo de agujas de basalto
        /// y el núcleo brillante en el centro.</summary>
        static void BuildCrater(WorldInfo info, System.Func<float, float, float> ground)
        {
            // Turns the stored crater centre into a ground point and records it in info.crater.
            var c = craterXZH;
            var center = new Vector3(c.x, ground(c.x, c.y), c.y);
            info.crater = center;
            var root = new GameObject("CraterDelNucleo").transform;
            root.position = center;
            var dark = Mats.Solid(new Color(0.08f, 0.07f, 0.09f), 0.3f, 0.7f);
            var glow = Mats.Glow(new Color(0.6f, 0.1f, 1f), 3.0f);
            // meseta rehundida rodeada de agujas de basalto inclinadas
            MeshyWorld.Floor(Shapes.Make(PrimitiveType.Cylinder, root, new Vector3(0f, 0.1f, 0f), new Vector3(70f, 0.2f, 70f), dark), "crater", Color.white, 12f, 0.5f);
            // Fourteen spokes: light strips centred 18 m out and 30 m long (spanning about 3 to 33
            // m), with basalt spikes at 36 m.
            for (int i = 0; i < 14; i++)
            {
                float a = i * Mathf.PI * 2f / 14f;
                Shapes.Make(PrimitiveType.Cube, root, new Vector3(Mathf.Sin(a) * 18f, 0.25f, Mathf.Cos(a) * 18f),
                    new Vector3(0.5f, 0.12f, 30f), glow, Quaternion.Euler(0, a * Mathf.Rad2Deg, 0)); // ranuras de luz del anillo
                // Spike heights cycle 8, 13 and 18 m and are raised by 0.45 of their height.
                float h = 8f + (i % 3) * 5f;
                Props.BasaltSpike(root, center + new Vector3(Mathf.Sin(a) * 36f, h * 0.45f, Mathf.Cos(a) * 36f),
                    Quaternion.Euler(Mathf.Sin(a * 3f) * 12f, a * Mathf.Rad2Deg, Mathf.Cos(a * 2f) * 10f), new Vector3(2.4f, h, 2.4f), dark);
            }
            // núcleo: modelo brillante o, si falta, un cristal
            var core = MeshyWorld.PutGlow(root, "e_nucleo_crater", MeshyWorld.Fit.Height,
                new Bounds(new Vector3(0f, 6.2f, 0f), new Vector3(5f, 8.4f, 5f)),
                Color.white, 0.9f, 30f, 1f);
            // Without the core model, a large glowing crystal 7 m tall stands in the centre.
            if (core == null)
                Props.IceCrystalVisual(root, center + new Vector3(0f, 6f, 0f), Quaternion.Euler(0,30,0),
                    new Vector3(3.2f, 7f, 3.2f), glow);
        }
    }
}
