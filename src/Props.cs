using System;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// Los objetos del mundo y las personas que lo habitan, construidos EN CÓDIGO con el mismo
    /// kit modular que la megaestructura (Kit + KitMesh + Shapes). Cada uno declara su receta y
    /// viaja al pool por material; los más pequeños llevan recorte de cámara (DetailCuller).
    ///
    /// Cada receta reparte sus piezas por ranuras de material (MP) y una función decide qué
    /// material real va en cada ranura: la casa usa siete, la persona seis. Donde hay modelo de
    /// Meshy, MeshyWorld lo viste encima de la malla del kit.
    /// </summary>
    public static class Props
    {
        /// <summary>
        /// El tejido oscuro de la entrada de la tienda, creado la primera vez que se pide.
        /// </summary>
        private static Material darkCloth;

        private static Vector3 V(float x, float y, float z) { return new Vector3(x, y, z); }

        private static GameObject Make(Transform parent, string name, Vector3 pos, Quaternion rot, Vector3 scale)
        {
            GameObject go = new GameObject(name);
            // Parenting with worldPositionStays false and then SetPositionAndRotation means pos
            // and rot are world values while scale stays local. This is why callers pass
            // root.TransformPoint(local).
            go.transform.SetParent(parent, false);
            go.transform.SetPositionAndRotation(pos, rot);
            go.transform.localScale = scale;
            return go;
        }

        /// <summary>Un material para todas las piezas, o uno aparte para la secundaria.</summary>
        private static Func<MP, Material> Mats1(Material main, Material second = null)
        {
            // Every slot except Sec takes main. Sec takes second only when one is given.
            return m => m == MP.Sec && second != null ? second : main;
        }

        // ==================================================================================
        // LA NATURALEZA
        // ==================================================================================

        /// <summary>
        /// Una roca hecha de anillos decrecientes sobre un eje vertical que se tuerce a cada
        /// anillo, con pocas caras para que se lea como mineral y no como guijarro.
        /// </summary>
        public static void Rock(Transform parent, Vector3 pos, Quaternion rot, Vector3 scale,
            int variant, Material mat, string meshy = null, Color? tint = null)
        {
            GameObject go = Make(parent, "Roca", pos, rot, scale);
            KitMesh.Attach(go.transform, "roca_" + variant, Mats1(mat), k => DrawRock(k, variant));
            if (meshy != null)
                MeshyWorld.Dress(go.transform, meshy, MeshyWorld.Fit.Stretch, variant * 90f, 1f, false,
                    new Bounds(Vector3.zero, Vector3.one * 0.96f), tint);
            go.AddComponent<BoxCollider>().size = Vector3.one * 0.9f;
            float half = Mathf.Max(scale.x, Mathf.Max(scale.y, scale.z)) * 0.6f;
            // Only pieces with half below 5 are culled, i.e. largest scale under about 8.33. For
            // example, scale (3, 2, 4) gives half 2.4 and the second cull level.
            if (half < 5f)
                DetailCuller.Register(go, half, half < 2f ? 0 : 1);
        }

        private static void DrawRock(Kit k, int variant)
        {
            // Variants 0 and 1 are the big rocks with 5 and 6 sides. Variant 2 gets 7 sides, 3
            // gets 8, and so on, with the smaller fourth Ring value.
            bool big = variant < 2;
            int sides = variant < 2 ? 5 + variant : 7 + (variant - 2);
            float r = big ? 4.5f : 2.3f;
            // The seed depends only on the variant, so the same variant always gives the same
            // shape. That is what lets "roca_" + variant name one shared mesh.
            System.Random rnd = new System.Random(101 + variant * 17);
            // f(a) gives a factor in [1 - a/2, 1 + a/2), e.g. f(0.2) is 0.9 to 1.1. The draws
            // happen in ring order, so reordering or adding calls changes every rock of that key.
            Func<float, float> f = a => 1f + ((float)rnd.NextDouble() - 0.5f) * a;
            Ring[] body = new[]
            {
                new Ring(V(0.03f, -0.48f, 0f), 0.36f * f(0.2f), 0.34f * f(0.2f), r, Quaternion.Euler(90, 0, 0)),
                new Ring(V(-0.02f, -0.2f, 0.03f), 0.50f * f(0.15f), 0.48f * f(0.15f), r, Quaternion.Euler(90, 20, 0)),
                new Ring(V(0.04f, 0.12f, -0.02f), 0.44f * f(0.2f), 0.46f * f(0.2f), r, Quaternion.Euler(90, 47, 0)),
                new Ring(V(-0.03f, 0.38f, 0.04f), 0.24f * f(0.3f), 0.26f * f(0.3f), r, Quaternion.Euler(90, 70, 0)),
                new Ring(V(0f, 0.5f, 0f), 0.04f, 0.04f, r, Quaternion.Euler(90, 90, 0))
            };
            k.Loft(MP.Prim, sides, body);
        }

        /// <summary>
        /// Un pino: tronco delgado y tres capas de aguja apiladas y estrechándose, cada una
        /// girada unos grados respecto a la anterior. Con nieve usa el modelo nevado.
        /// </summary>
        public static void Pine(Transform parent, Vector3 pos, float trunkH, int index,
            Material trunk, Material leaf, Material snow)
        {
            // Rounded and clamped to 3..6, so only four pine meshes exist. Trunk below still gets
            // the raw trunkH, so the capsule follows the requested height.
            int th = Mathf.Clamp(Mathf.RoundToInt(trunkH), 3, 6);
            GameObject g = Make(parent, "Pino", pos, Quaternion.Euler(0, index * 37f % 360f, 0), Vector3.one);
            KitMesh.Attach(g.transform, "pino_" + th, m => m == MP.Sec ? trunk : leaf,
                k => DrawPine(k, th));
            MeshyWorld.Dress(g.transform, snow != null ? "pino_nieve" : "pino", MeshyWorld.Fit.Height);
            Trunk(g, trunkH);
            // This must run after Attach and Dress, because it measures the renderers those calls
            // leave under the tree.
            CameraCrown(g);
            DetailCuller.Register(g, th + 3f, 1);
        }

        private static void DrawPine(Kit k, float th)
        {
            k.Cyl(MP.Sec, V(0, 0, 0), V(0, th + 0.6f, 0), 0.27f, 0.16f, 7);
            for (int c = 0; c < 3; c++)
            {
                // Layer radii are 1.98, 1.43 and 0.87, at heights th, th + 1.3 and th + 2.6. The
                // trunk reaches th + 0.6, into the first layer.
                float rr = (3.2f - c * 0.9f) * 0.62f;
                float y = th + c * 1.3f;
                Quaternion rot = Quaternion.Euler(90, 45 + c * 20f, 0);
                k.Loft(MP.Prim, 7, new Ring[]
                {
                    new Ring(V(0, y - 0.75f, 0), rr * 0.55f, rr * 0.55f, 2f, rot),
                    new Ring(V(0, y - 0.55f, 0), rr, rr, 2f, rot),
                    new Ring(V(0, y + 1.15f, 0), 0.06f, 0.06f, 2f, rot)
                });
            }
        }

        /// <summary>
        /// Un árbol bajo de copa redonda: tronco, una rama y dos racimos de anillos.
        /// </summary>
        public static void RoundTree(Transform parent, Vector3 pos, float trunkH, float crown,
            int index, Material trunk, Material leaf)
        {
            // Same 3..6 trunk rounding as the pine. Together with the 3..5 crown, at most 12
            // round-tree meshes exist.
            int th = Mathf.Clamp(Mathf.RoundToInt(trunkH), 3, 6);
            int cs = Mathf.Clamp(Mathf.RoundToInt(crown), 3, 5);
            GameObject g = Make(parent, "Arbol", pos, Quaternion.Euler(0, index * 53f % 360f, 0), Vector3.one);
            KitMesh.Attach(g.transform, "arbol_" + th + "_" + cs, m => m == MP.Sec ? trunk : leaf,
                k => DrawRoundTree(k, th, cs));
            MeshyWorld.Dress(g.transform, "arbol", MeshyWorld.Fit.Height);
            Trunk(g, trunkH);
            CameraCrown(g);
            DetailCuller.Register(g, th + cs, 1);
        }

        private static void DrawRoundTree(Kit k, float th, float cs)
        {
            k.Cyl(MP.Sec, V(0, 0, 0), V(0, th + cs * 0.2f, 0), 0.26f, 0.18f, 7);
            k.Cyl(MP.Sec, V(0, th * 0.7f, 0), V(cs * 0.28f, th + cs * 0.05f, cs * 0.18f), 0.12f, 0.08f, 6);
            Blob(k, V(0, th + cs * 0.3f, 0), cs * 0.5f, 0);
            Blob(k, V(cs * 0.3f, th + cs * 0.1f, cs * 0.2f), cs * 0.35f, 1);
        }

        private static void Blob(Kit k, Vector3 c, float r, int seed)
        {
            // offs and rad are read with the same index and must stay the same length.
            float[] offs = { -0.85f, -0.5f, 0f, 0.5f, 0.88f };
            float[] rad = { 0.3f, 0.86f, 1f, 0.8f, 0.25f };
            Ring[] rings = new Ring[offs.Length];
            for (int i = 0; i < offs.Length; i++)
                rings[i] = new Ring(c + V(0, offs[i] * r * 0.9f, 0), r * rad[i], r * rad[i], 2f,
                    Quaternion.Euler(90, seed * 20f + i * 18f, 0));
            k.Loft(MP.Prim, 8, rings);
        }

        /// <summary>
        /// Un cactus: columna de anillos con un brazo lateral. La altura se redondea a medios
        /// metros para compartir mallas.
        /// </summary>
        public static void Cactus(Transform parent, Vector3 pos, float height, int index, Material mat)
        {
            // Clamped to 2..4.5 and rounded to half metres: 3.3 → 6.6 → 7 → 3.5. This leaves six
            // possible meshes.
            float ch = Mathf.Round(Mathf.Clamp(height, 2f, 4.5f) * 2f) / 2f;
            GameObject g = Make(parent, "Cactus", pos, Quaternion.Euler(0, index * 71f % 360f, 0), Vector3.one);
            KitMesh.Attach(g.transform, "cactus_" + ch.ToString("0.0"), Mats1(mat), k => DrawCactus(k, ch));
            MeshyWorld.Dress(g.transform, "cactus", MeshyWorld.Fit.Height);
            CapsuleCollider c = g.AddComponent<CapsuleCollider>();
            // The capsule and the cull size use the unrounded height, not ch.
            c.center = V(0, height * 0.5f, 0);
            c.height = height;
            c.radius = 0.28f;
            DetailCuller.Register(g, height * 0.6f, 0);
        }

        private static void DrawCactus(Kit k, float ch)
        {
            Quaternion up = Quaternion.Euler(90, 0, 0);
            k.Loft(MP.Prim, 8, new Ring[]
            {
                new Ring(V(0, 0, 0), 0.26f, 0.26f, 1.6f, up),
                new Ring(V(0, ch * 0.9f, 0), 0.25f, 0.25f, 1.6f, up),
                new Ring(V(0, ch, 0), 0.12f, 0.12f, 1.6f, up)
            });
            // The arm starts at 45 % of the height, with a horizontal stub from x 0.15 to 0.65.
            // The vertical part rises at x 0.7.
            float by = ch * 0.45f;
            k.Cyl(MP.Prim, V(0.15f, by, 0), V(0.65f, by + 0.1f, 0), 0.15f, 0.15f, 8);
            k.Loft(MP.Prim, 8, new Ring[]
            {
                new Ring(V(0.7f, by, 0), 0.16f, 0.16f, 1.6f, up),
                new Ring(V(0.7f, by + ch * 0.3f, 0), 0.15f, 0.15f, 1.6f, up),
                new Ring(V(0.7f, by + ch * 0.36f, 0), 0.07f, 0.07f, 1.6f, up)
            });
        }

        // ==================================================================================
        // CONSTRUCCIONES
        // ==================================================================================

        /// <summary>
        /// Una casa baja de una planta con tejado a dos aguas y la estructura a la vista. Siete
        /// materiales y no uno:
        ///
        ///  pared   (wall) — paredes y hastiales
        ///  pizarra (roof) — los faldones del tejado y el tejadillo de la puerta
        ///  estructura (metal) — pilares, viga de cumbrera, chimenea y marco de la puerta
        ///  puerta  (dark) — los paños oscuros
        ///  cristal (window) — lo que no tiene otra ranura, como las ventanas luminosas
        ///  bandera (stripe) — las franjas del zócalo
        /// </summary>
        public static void House(Transform parent, Vector3 pos, Quaternion rot,
            Material wall, Material roof, Material dark, Material metal, Material window, Material stripe,
            int index = 0)
        {
            GameObject go = Make(parent, "Casa", pos, rot, Vector3.one);
            // Glow and any slot not listed fall to the window material.
            KitMesh.Attach(go.transform, "casa", m => m switch
            {
                MP.Metal => metal, MP.Dark => dark, MP.Sec => roof, MP.Prim => wall, MP.Accent => stripe,
                _ => window
            }, DrawHouse);
            // Even and odd indices alternate between the two models.
            MeshyWorld.Dress(go.transform, index % 2 == 0 ? "casa_a" : "casa_b", MeshyWorld.Fit.Stretch,
                0, 1, false, new Bounds(V(0, 4.1f, 0), V(8.4f, 8.2f, 7.4f)));
            BoxCollider body = go.AddComponent<BoxCollider>();
            body.center = V(0, 2.5f, 0);
            body.size = V(8, 5, 7);
            // The wall box covers 0..5; the roof box covers 5..7.2 and is 0.4 wider on each side
            // for the eaves.
            BoxCollider roofC = go.AddComponent<BoxCollider>();
            roofC.center = V(0, 6.1f, 0);
            roofC.size = V(8.8f, 2.2f, 7.8f);
        }

        private static void DrawHouse(Kit k)
        {
            // LAS PAREDES, con un pilar de metal en cada esquina.
            k.Plate(MP.Prim, V(0, 2.5f, 3.35f), Vector3.forward, Vector3.up, 4.0f, 2.5f, 0.3f, 3, 0.05f);
            k.Plate(MP.Prim, V(0, 2.5f, -3.35f), Vector3.back, Vector3.up, 4.0f, 2.5f, 0.3f, 3, 0.05f);
            foreach (int s in new[] { -1, 1 })
            {
                k.Plate(MP.Prim, V(s * 3.85f, 2.5f, 0f), new Vector3(s, 0, 0), Vector3.up, 3.5f, 2.5f, 0.3f, 3, 0.05f);
                foreach (int z in new[] { -1, 1 })
                    k.Cyl(MP.Metal, V(s * 4f, 0f, z * 3.5f), V(s * 4f, 5.1f, z * 3.5f), 0.26f, 0.22f, 6);
            }

            // VENTANAS LATERALES: paño oscuro y, delante, el cristal luminoso.
            foreach (int s in new[] { -1, 1 })
            {
                k.Plate(MP.Dark, V(s * 4.1f, 3, 0), new Vector3(s, 0, 0), Vector3.up, 0.85f, 0.65f, 0.03f, 3, 0.2f);
                // 0.03 further out than the dark panel, so the glass sits in front of it.
                k.Plate(MP.Glow, V(s * 4.13f, 3, 0), new Vector3(s, 0, 0), Vector3.up, 0.7f, 0.5f, 0.03f, 3, 0.2f);
            }

            // Una franja de zócalo en cada una de las cuatro fachadas.
            Vector3[] dirs = { Vector3.forward, Vector3.back, Vector3.right, Vector3.left };
            foreach (Vector3 d in dirs)
            {
                bool zSide = Mathf.Abs(d.z) > 0.5f;
                // The Z facades are 7.34 apart and the X ones 8.34, which is why their strips
                // differ in length.
                Vector3 m = zSide ? V(0, 0.35f, d.z * 3.67f) : V(d.x * 4.17f, 0.35f, 0f);
                k.Plate(MP.Accent, m, d, Vector3.up, zSide ? 3.8f : 3.3f, 0.12f, 0.03f, 3, 0.2f);
            }

            // EL TEJADO a dos aguas, los hastiales y la viga de cumbrera.
            Vector3 apex = V(0, 7.3f, 0);
            foreach (int z in new[] { -1, 1 })
            {
                Vector3 eave = V(0, 4.95f, z * 3.95f);
                Vector3 mid = (apex + eave) * 0.5f;
                Vector3 d = eave - apex;
                // With d = (0, -2.35, ±3.95), the cross product is (0, -dz, dy). For the +Z side
                // this points down, hence the flip, which leaves both roof faces pointing up and
                // outward.
                Vector3 nrm = Vector3.Cross(Vector3.right, d).normalized;
                if (nrm.y < 0) nrm = -nrm;
                // Half the slope length plus an overhang: |d| = √(2.35² + 3.95²) ≈ 4.60, so 2.30 +
                // 0.15 = 2.45.
                k.Plate(MP.Sec, mid, nrm, Vector3.right, d.magnitude * 0.5f + 0.15f, 4.45f, 0.22f, 3, 0.15f);
            }
            foreach (int s in new[] { -1, 1 })
                k.Face(MP.Prim, V(0, 5.6f, 0), new[]
                {
                    V(s * 3.85f, 5.0f, -3.5f), V(s * 3.85f, 5.0f, 3.5f), V(s * 3.85f, 7.15f, 0)
                });
            // The ridge beam runs at 7.35, just above the 7.3 apex of the roof plates.
            k.Cyl(MP.Metal, V(-4.4f, 7.35f, 0f), V(4.4f, 7.35f, 0f), 0.12f, 0.12f, 6);

            // LA CHIMENEA: prisma de cuatro caras con remate oscuro.
            k.Cyl(MP.Metal, V(2.4f, 5.4f, -1.4f), V(2.4f, 8.2f, -1.4f), 0.38f, 0.34f, 4);
            k.Cyl(MP.Dark, V(2.4f, 8.2f, -1.4f), V(2.4f, 8.4f, -1.4f), 0.42f, 0.42f, 4);

            // PUERTA PRINCIPAL: marco de metal, paño oscuro y tejadillo encima.
            k.Plate(MP.Metal, V(0f, 1.4f, 3.66f), Vector3.forward, Vector3.up, 0.98f, 1.48f, 0.04f, 3, 0.2f);
            k.Plate(MP.Dark, V(0f, 1.32f, 3.7f), Vector3.forward, Vector3.up, 0.8f, 1.30f, 0.04f, 3, 0.2f);
            k.Plate(MP.Sec, V(0f, 3.0f, 3.95f), new Vector3(0, 1, 0.45f), Vector3.right, 1.35f, 0.42f, 0.08f, 3, 0.2f);

            // Las dos ventanas de la fachada, a los lados de la puerta, con su travesaño.
            foreach (int s in new[] { -1, 1 })
            {
                k.Plate(MP.Dark, V(s * 2.5f, 3.0f, 3.66f), Vector3.forward, Vector3.up, 0.85f, 0.65f, 0.03f, 3, 0.2f);
                k.Plate(MP.Glow, V(s * 2.5f, 3.0f, 3.69f), Vector3.forward, Vector3.up, 0.7f, 0.5f, 0.03f, 3, 0.2f);
                k.Cyl(MP.Dark, V(s * 2.5f - 0.7f, 3.0f, 3.73f), V(s * 2.5f + 0.7f, 3.0f, 3.73f), 0.03f, 0.03f, 4);
            }
        }

        /// <summary>Piedra para todo, oscuro para las basas y, si la hay, runa para lo que brilla.</summary>
        private static Func<MP, Material> StoneMats(Material stone, Material dark, Material rune = null)
        {
            // Glow falls back to stone when no rune material is given. Every slot other than Dark
            // and Glow is stone.
            return m => m == MP.Dark ? dark : m == MP.Glow && rune != null ? rune : stone;
        }

        /// <summary>
        /// El obelisco: basa oscura, fuste de cuatro caras que se estrecha y remate luminoso.
        /// Sin modelo de Meshy lleva runas brillantes en las caras; con él, el modelo se
        /// ajusta a la caja declarada por encima del suelo.
        /// </summary>
        public static void Obelisk(Transform root, Material stone, Material dark, Material rune)
        {
            GameObject go = Make(root, "Obelisco", root.position, Quaternion.identity, Vector3.one);
            // The answer is read before Attach because it changes the recipe (no runes) and so
            // also the mesh key. Both versions sharing one key would return whichever shape was
            // built first.
            bool en3d = MeshyWorld.Ready("d_obelisco");
            KitMesh.Attach(go.transform, en3d ? "obelisco_3d" : "obelisco",
                StoneMats(stone, dark, rune), k =>
            {
                Quaternion sq = Quaternion.Euler(90, 45, 0);
                k.Loft(MP.Dark, 4, new[] { new Ring(V(0, 0, 0), 1.9f, 1.9f, 2f, sq), new Ring(V(0, 0.8f, 0), 1.9f, 1.9f, 2f, sq) });
                k.Loft(MP.Prim, 4, new[] { new Ring(V(0, 0.8f, 0), 1.5f, 1.5f, 2f, sq), new Ring(V(0, 9.2f, 0), 0.95f, 0.95f, 2f, sq), new Ring(V(0, 10.4f, 0), 0.05f, 0.05f, 2f, sq) });
                if (!en3d)
                {
                    for (int f = 0; f < 4; f++)
                    {
                        Vector3 n = Quaternion.Euler(0, f * 90, 0) * Vector3.forward;
                        k.GlowBar(V(0, 1.6f, 0) + n * 1.08f, V(0, 8.4f, 0) + n * 0.82f, n, 0.10f, 0.03f);
                        for (int a = 0; a < 3; a++)
                        {
                            float yy = 2.6f + a * 2f;
                            // yy is 2.6, 4.6 and 6.6, so yy / 9 stays under 1. At 2.6 the inset is
                            // about 0.99, following the narrowing shaft.
                            float rr = Mathf.Lerp(1.05f, 0.85f, yy / 9f);
                            // This is the horizontal tangent of face n. Each glyph slants sideways
                            // from 0.25 to 0.45 along it.
                            Vector3 ax = Vector3.Cross(Vector3.up, n);
                            k.GlowBar(V(0, yy, 0) + n * rr + ax * 0.25f, V(0, yy + 0.5f, 0) + n * rr + ax * 0.45f, n, 0.06f, 0.03f);
                        }
                    }
                }
                k.Claw(MP.Glow, V(0, 11.2f, 0), Vector3.up, Vector3.zero, 1f, 0.55f, 0f, 6, 2);
                k.Claw(MP.Glow, V(0, 11.2f, 0), Vector3.down, Vector3.zero, 0.7f, 0.55f, 0f, 6, 2);
            });
            if (en3d)
                MeshyWorld.Dress(go.transform, "d_obelisco", MeshyWorld.Fit.Stretch,
                    0, 1, true, new Bounds(V(0, 5.2f, 0), V(2.6f, 10.4f, 2.6f)));
            BoxCollider c = go.AddComponent<BoxCollider>();
            c.center = V(0, 5f, 0);
            c.size = V(2.2f, 10f, 2.2f);
        }

        /// <summary>
        /// Una columna entera: basa y capitel oscuros de cuatro caras y fuste cilíndrico que
        /// se estrecha hacia arriba.
        /// </summary>
        public static void Column(Transform root, Vector3 localBase, Quaternion tilt, float h, int index,
            Material stone, Material dark)
        {
            // The height is rounded and clamped to 3..10 only for the mesh key, giving at most
            // eight column meshes. The colliders below use the raw h.
            int hb = Mathf.Clamp(Mathf.RoundToInt(h), 3, 10);
            // The yaw is multiplied on the right, so it spins the column about its own tilted axis
            // rather than about world up.
            GameObject go = Make(root, "Columna", root.TransformPoint(localBase), tilt * Quaternion.Euler(0, index * 29f, 0), Vector3.one);
            KitMesh.Attach(go.transform, "columna_" + hb, StoneMats(stone, dark), k => DrawColumn(k, hb, false));
            MeshyWorld.Dress(go.transform, "d_columna", MeshyWorld.Fit.Stretch, 0, 1, false,
                new Bounds(V(0, (hb + 0.5f) * 0.5f, 0), V(2.25f, hb + 0.5f, 2.25f)));
            CapsuleCollider c = go.AddComponent<CapsuleCollider>();
            c.center = V(0, h * 0.5f, 0);
            c.height = h;
            c.radius = 0.8f;
            BoxCollider cap = go.AddComponent<BoxCollider>();
            // The capital box sits on the raw h, from h to h + 0.5.
            cap.center = V(0, h + 0.25f, 0);
            cap.size = V(2.2f, 0.5f, 2.2f);
        }

        /// <summary>Una columna rota: el tocón en pie y, aparte, el fuste caído tumbado en el
        /// suelo con su capitel.</summary>
        public static void BrokenColumn(Transform root, Vector3 localBase, Vector3 localFall,
            float yaw, float h, int index, Material stone, Material dark)
        {
            GameObject go = Make(root, "Tocon", root.TransformPoint(localBase), Quaternion.Euler(0, index * 29f, 0), Vector3.one);
            // The stump is always drawn 2 high whatever h is, which is why its key has no size in
            // it.
            KitMesh.Attach(go.transform, "tocon", StoneMats(stone, dark), k => DrawColumn(k, 2f, true));
            MeshyWorld.Dress(go.transform, "d_tocon", MeshyWorld.Fit.Stretch, 0, 1, false,
                new Bounds(V(0, 1.45f, 0), V(2.25f, 2.9f, 2.25f)));
            CapsuleCollider c0 = go.AddComponent<CapsuleCollider>();
            c0.center = V(0, 1f, 0);
            c0.height = 2f;
            c0.radius = 0.8f;
            // h = 6 gives round(4.8) = 5. The key carries len, so each whole length from 2 to 8
            // has its own fallen-shaft mesh.
            float len = Mathf.Clamp(Mathf.Round(h * 0.8f), 2f, 8f);
            GameObject fall = Make(root, "ColumnaCaida", root.TransformPoint(localFall), Quaternion.Euler(0, yaw, 0), Vector3.one);
            KitMesh.Attach(fall.transform, "caida_" + len, StoneMats(stone, dark), k =>
            {
                Quaternion cs = Quaternion.identity;
                k.Loft(MP.Prim, 10, new[] { new Ring(V(0, 0, -len * 0.5f), 0.68f, 0.68f, 2f, cs), new Ring(V(0, 0, len * 0.5f - 0.3f), 0.66f, 0.66f, 2f, cs), new Ring(V(0.1f, 0.15f, len * 0.5f), 0.40f, 0.50f, 2f, cs) });
                // The capital sits past the -Z end of the shaft, from -len/2 - 0.5 to -len/2.
                k.Loft(MP.Dark, 4, new[] { new Ring(V(0, 0, -len * 0.5f - 0.5f), 1.1f, 1.1f, 2f, Quaternion.Euler(0, 0, 45)), new Ring(V(0, 0, -len * 0.5f), 1.1f, 1.1f, 2f, Quaternion.Euler(0, 0, 45)) });
            });
            MeshyWorld.Dress(fall.transform, "d_caida", MeshyWorld.Fit.Box, 0, 1, false,
                new Bounds(V(0, 0, -0.25f), V(1.5f, 1.45f, len + 0.5f)));
            CapsuleCollider c = fall.AddComponent<CapsuleCollider>();
            // Direction 2 is the Z axis, along which the fallen shaft is lofted.
            c.direction = 2;
            // The capsule follows h * 0.8 unrounded, with a 1.4 floor, not the rounded len.
            c.height = Mathf.Max(h * 0.8f, 1.4f);
            c.radius = 0.7f;
        }

        private static void DrawColumn(Kit k, float h, bool broken)
        {
            // Basa oscura de cuatro caras; el capitel sólo si está entera, y si está rota,
            // astillas en la cara de la rotura.
            Quaternion sq = Quaternion.Euler(90, 45, 0);
            Quaternion r = Quaternion.Euler(90, 0, 0);
            k.Loft(MP.Dark, 4, new[] { new Ring(V(0, 0, 0), 1.15f, 1.15f, 2f, sq), new Ring(V(0, 0.45f, 0), 1.15f, 1.15f, 2f, sq) });
            if (broken)
            {
                k.Loft(MP.Prim, 10, new[] { new Ring(V(0, 0.45f, 0), 0.80f, 0.80f, 2f, r), new Ring(V(0, h - 0.4f, 0), 0.76f, 0.76f, 2f, r), new Ring(V(0.15f, h, -0.1f), 0.55f, 0.60f, 2f, r) });
                for (int c = 0; c < 4; c++)
                {
                    float a = c * 1.7f;
                    k.Claw(MP.Prim, V(Mathf.Sin(a) * 0.45f, h - 0.1f, Mathf.Cos(a) * 0.45f),
                        V(Mathf.Sin(a) * 0.3f, 1, Mathf.Cos(a) * 0.3f), Vector3.zero, 0.4f + 0.15f * c, 0.18f, 0f, 4, 2);
                }
            }
            else
            {
                k.Loft(MP.Prim, 10, new[] { new Ring(V(0, 0.45f, 0), 0.82f, 0.82f, 2f, r), new Ring(V(0, h * 0.5f, 0), 0.76f, 0.76f, 2f, r), new Ring(V(0, h - 0.35f, 0), 0.68f, 0.68f, 2f, r) });
                k.Loft(MP.Prim, 10, new[] { new Ring(V(0, h - 0.35f, 0), 0.68f, 0.68f, 2f, r), new Ring(V(0, h, 0), 0.95f, 0.95f, 2f, r) });
                k.Loft(MP.Dark, 4, new[] { new Ring(V(0, h, 0), 1.10f, 1.10f, 2f, sq), new Ring(V(0, h + 0.5f, 0), 1.10f, 1.10f, 2f, sq) });
            }
        }

        // ==================================================================================
        // PIEZAS SUELTAS
        // ==================================================================================

        /// Una pieza de un solo material, con colisionador opcional y recorte por tamaño.
        private static GameObject UnitPiece(Transform root, string name, string key, Vector3 pos,
            Quaternion rot, Vector3 scale, Material mat, Action<Kit> draw, bool collider = true,
            string meshy = null)
        {
            GameObject go = Make(root, name, pos, rot, scale);
            KitMesh.Attach(go.transform, key, Mats1(mat), draw);
            if (meshy != null)
                MeshyWorld.Dress(go.transform, meshy, MeshyWorld.Fit.Stretch);
            if (collider)
                go.AddComponent<BoxCollider>();
            float half = Mathf.Max(scale.x, Mathf.Max(scale.y, scale.z)) * 0.6f;
            // Every unit piece is registered: half below 3 uses the first cull level, larger ones
            // the second.
            DetailCuller.Register(go, half, half < 3f ? 0 : 1);
            return go;
        }

        private static void DrawSpike(Kit k)
        {
            k.Cyl(MP.Prim, V(0, -0.5f, 0), V(0, 0.32f, 0), 0.5f, 0.42f, 6);
            k.Claw(MP.Prim, V(0, 0.32f, 0), Vector3.up, Vector3.zero, 0.18f, 0.30f, 0f, 6, 2);
        }

        private static void DrawCrystal(Kit k)
        {
            k.Cyl(MP.Prim, V(0, -0.5f, 0), V(0, -0.3f, 0), 0.22f, 0.50f, 6);
            k.Cyl(MP.Prim, V(0, -0.3f, 0), V(0, 0.22f, 0), 0.50f, 0.46f, 6);
            k.Claw(MP.Prim, V(0, 0.22f, 0), Vector3.up, Vector3.zero, 0.28f, 0.46f, 0f, 6, 2);
        }

        /// <summary>
        /// Una aguja de basalto: prisma de seis caras con punta, con colisionador.
        /// </summary>
        public static void BasaltSpike(Transform root, Vector3 pos, Quaternion rot, Vector3 scale, Material mat)
        {
            UnitPiece(root, "AgujaBasalto", "aguja_basalto", pos, rot, scale, mat, DrawSpike, meshy: "basalto");
        }

        /// <summary>
        /// Un cristal de hielo con colisionador.
        /// </summary>
        public static void IceCrystal(Transform root, Vector3 pos, Quaternion rot, Vector3 scale, Material mat)
        {
            UnitPiece(root, "CristalHielo", "cristal_hielo", pos, rot, scale, mat, DrawCrystal, meshy: "cristal");
        }

        /// <summary>
        /// El mismo cristal, sólo visual: sin colisionador ni modelo de Meshy.
        /// </summary>
        public static void IceCrystalVisual(Transform root, Vector3 pos, Quaternion rot, Vector3 scale, Material mat)
        {
            UnitPiece(root, "Cristal", "cristal_hielo", pos, rot, scale, mat, DrawCrystal, collider: false);
        }

        /// <summary>
        /// La misma roca que <see cref="Rock"/>, sin colisionador propio.
        /// </summary>
        public static void RockVisual(Transform root, Vector3 pos, Quaternion rot, Vector3 scale, int variant, Material mat, string meshy = null)
        {
            UnitPiece(root, "Roca", "roca_" + variant, pos, rot, scale, mat, k => DrawRock(k, variant), collider: false, meshy: meshy);
        }

        /// <summary>
        /// Una costilla suelta: una articulación en la base y un hueso largo que se curva.
        /// </summary>
        public static GameObject Rib(Transform root, Vector3 pos, Quaternion rot, Vector3 scale, Material mat)
        {
            return UnitPiece(root, "Costilla", "costilla", pos, rot, scale, mat, k =>
            {
                k.Joint(V(0, -0.4f, 0), Vector3.forward, 0.45f, 0.6f, MP.Prim);
                k.Claw(MP.Prim, V(0, -0.45f, 0), Vector3.up, Vector3.right, 0.95f, 0.40f, 0.35f, 7, 6);
            });
        }

        /// <summary>
        /// Viste la caja torácica con su modelo de Meshy. Si el modelo no está, se queda lo que
        /// ya hubiera. Si está, se apagan los colisionadores que tenía y se pone una caja a la
        /// medida del modelo, bajado un poco para que no flote.
        /// </summary>
        public static void RibCage(Transform cage)
        {
            Transform dressed = MeshyWorld.Dress(cage, "costillas", MeshyWorld.Fit.Long);
            if (dressed == null)
                return;
            DetailCuller.Register(dressed.gameObject, 6f, 0);
            // The old colliders are gathered before the new box is added, so the box created below
            // is never switched off with them.
            Collider[] own = cage.GetComponentsInChildren<Collider>();
            foreach (Collider c in own) c.enabled = false;
            // The bounds are measured before the next line lowers the model, so the collider
            // centre below subtracts the same 0.15 again, plus 5 % of the height. For example, a 4
            // m tall box ends up 0.15 + 0.2 = 0.35 below the measured centre.
            Bounds b = MeshyBeasts.RBounds(cage, dressed.GetComponent<MeshRenderer>());
            dressed.localPosition += Vector3.down * 0.15f;
            BoxCollider bc = cage.gameObject.AddComponent<BoxCollider>();
            bc.center = b.center + V(0f, -0.15f - b.size.y * 0.05f, 0f);
            bc.size = V(b.size.x * 0.78f, b.size.y * 0.9f, b.size.z * 0.78f);
        }

        /// <summary>
        /// Un pilar de mazmorra: pedestal escalonado, fuste con cuatro runas brillantes y
        /// capitel con un plato encima.
        /// </summary>
        public static void DungeonPillar(Transform root, Vector3 center, Material stone, Material glow)
        {
            GameObject go = Make(root, "Pilar", center, Quaternion.identity, Vector3.one);
            KitMesh.Attach(go.transform, "pilar_mazmorra",
                m => m == MP.Glow ? glow : stone, k =>
            {
                k.Plate(MP.Prim, V(0, -2.8f, 0), Vector3.up, Vector3.forward, 1.6f, 1.6f, 0.4f, 0, 0.15f);
                k.Plate(MP.Prim, V(0, -2.4f, 0), Vector3.up, Vector3.forward, 1.4f, 1.4f, 0.4f, 0, 0.15f);
                k.Cyl(MP.Prim, V(0, -2.2f, 0), V(0, 2.2f, 0), 1.15f, 1.05f, 8);
                for (int f = 0; f < 4; f++)
                {
                    Vector3 n = Quaternion.Euler(0, f * 90 + 22.5f, 0) * Vector3.forward;
                    k.GlowBar(V(0, -1.2f, 0) + n * 1.10f, V(0, 1.4f, 0) + n * 1.04f, n, 0.06f, 0.025f);
                }
                k.Plate(MP.Prim, V(0, 2.4f, 0), Vector3.up, Vector3.forward, 1.45f, 1.45f, 0.4f, 0, 0.15f);
                k.Plate(MP.Prim, V(0, 2.8f, 0), Vector3.up, Vector3.forward, 1.6f, 1.6f, 0.4f, 0, 0.15f);
                k.Cyl(MP.Prim, V(0, 3.0f, 0), V(0, 3.3f, 0), 0.7f, 0.85f, 8);
            });
            MeshyWorld.Dress(go.transform, "d_pilar", MeshyWorld.Fit.Stretch, 0, 1, false,
                new Bounds(V(0f, 0.15f, 0f), V(2.9f, 6.3f, 2.9f)));
            // La caja cubre pedestal y capitel.
            go.AddComponent<BoxCollider>().size = V(3.2f, 6f, 3.2f);
        }

        /// <summary>
        /// El cofre: caja de madera, tapa redondeada, cintura y flejes dorados y cerradura.
        /// Se construye como hijo "Modelo" del objeto que recibe.
        /// </summary>
        public static void Chest(Transform parent, Material wood, Material gold)
        {
            // World pose is copied from the parent, so the model ends up at local identity under
            // it.
            GameObject go = Make(parent, "Modelo", parent.position, parent.rotation, Vector3.one);
            KitMesh.Attach(go.transform, "cofre",
                m => m is MP.Accent or MP.Glow ? gold : wood,
                k =>
                {
                    k.Plate(MP.Prim, V(0, 0.8f, 0), Vector3.forward, Vector3.up, 1.2f, 0.8f, 1.6f, 0, 0.08f);    // caja
                    k.Plate(MP.Prim, V(0, 1.72f, 0), Vector3.up, Vector3.forward, 1.25f, 0.85f, 0.35f, 0, 0.45f); // tapa
                    k.Plate(MP.Accent, V(0, 1.62f, 0), Vector3.up, Vector3.forward, 1.27f, 0.87f, 0.08f, 0, 0.1f); // cintura dorada
                    for (int z = -1; z <= 1; z++)
                        k.Plate(MP.Accent, V(z * 0.8f, 0.85f, 0.81f), Vector3.forward, Vector3.up, 0.09f, 0.85f, 0.04f, 0, 0.2f);   // flejes
                    // cerradura
                    k.Plate(MP.Accent, V(0, 1.45f, 0.83f), Vector3.forward, Vector3.up, 0.22f, 0.25f, 0.06f, 2, 0.2f);
                });
            MeshyWorld.Dress(go.transform, "d_cofre", MeshyWorld.Fit.Height, 0, 1, false,
                new Bounds(V(0f, 1f, 0f), V(2.7f, 2f, 2f)));
        }

        /// <summary>
        /// El nido: un plato de anillos con el borde alto y una corona de ramas cruzadas
        /// alrededor.
        /// </summary>
        public static void Nest(Transform parent, Material straw)
        {
            GameObject go = Make(parent, "Ramas", parent.position, parent.rotation, Vector3.one);
            KitMesh.Attach(go.transform, "nido", m => straw, k =>
            {
                // El plato: ancho abajo, el borde alto y vuelto hacia dentro.
                k.Loft(MP.Prim, 12, new[]
                {
                    new Ring(V(0f, 0.05f, 0f), 1.6f, 1.6f, 2f, Quaternion.Euler(90, 0, 0)),
                    new Ring(V(0f, 0.30f, 0f), 2.3f, 2.3f, 2f, Quaternion.Euler(90, 0, 0)),
                    new Ring(V(0f, 0.75f, 0f), 3.1f, 3.1f, 2f, Quaternion.Euler(90, 0, 0)),
                    new Ring(V(0f, 0.85f, 0f), 2.6f, 2.6f, 2f, Quaternion.Euler(90, 0, 0)),
                    new Ring(V(0f, 0.5f, 0f), 0.05f, 0.05f, 2f, Quaternion.Euler(90, 0, 0))
                });
                for (int c = 0; c < 26; c++)
                {
                    // Sticks start every 360/26 ≈ 13.85° at radius 2.7. Each ends 50 to 74°
                    // further round at 2.9, so they cross instead of pointing outward.
                    float ang = c * 360f / 26f;
                    float endAng = ang + 50f + (c % 3) * 12f;
                    // Even sticks rise from 0.35 to 0.95, odd ones fall from 0.7 to 0.65.
                    // Neighbours therefore alternate their slope.
                    float lift = 0.35f + (c % 2) * 0.35f;
                    float drop = 0.95f - (c % 2) * 0.3f;
                    Vector3 p = Quaternion.Euler(0, ang, 0) * V(0, 0, 2.7f) + V(0, lift, 0);
                    Vector3 q = Quaternion.Euler(0, endAng, 0) * V(0, 0, 2.9f) + V(0, drop, 0);
                    k.Cyl(MP.Prim, p, q, 0.11f, 0.07f, 5);
                }
            });
            MeshyWorld.Dress(go.transform, "d_nido", MeshyWorld.Fit.Stretch, 0, 1, false,
                new Bounds(V(0, 0.65f, 0), V(6.2f, 1.3f, 6.2f)));
        }

        /// <summary>
        /// Una boya: flotador panzudo rojo con cuatro montantes blancos y dos aros encima.
        /// </summary>
        public static void Buoy(Transform parent, Material red, Material white)
        {
            GameObject go = Make(parent, "Boya", parent.position, parent.rotation, Vector3.one);
            KitMesh.Attach(go.transform, "boya", m => m == MP.Sec ? white : red, k =>
            {
                // Flotador de anillos abombados; los montantes, uno en cada cuadrante, se
                // juntan arriba.
                k.Loft(MP.Prim, 12, new[]
                {
                    new Ring(V(0, -0.1f, 0), 0.55f, 0.55f, 2f, Quaternion.Euler(90, 0, 0)),
                    new Ring(V(0, 0.15f, 0), 0.85f, 0.85f, 2f, Quaternion.Euler(90, 0, 0)),
                    new Ring(V(0, 0.5f, 0), 0.85f, 0.85f, 2f, Quaternion.Euler(90, 0, 0)),
                    new Ring(V(0, 0.7f, 0), 0.5f, 0.5f, 2f, Quaternion.Euler(90, 0, 0))
                });
                for (int c = 0; c < 4; c++)
                {
                    // The uprights sit at 45° between the axes. They lean from radius 0.4 to 0.15,
                    // meeting near the top ring at 1.7.
                    Vector3 d = Quaternion.Euler(0, c * 90 + 45, 0) * Vector3.forward;
                    k.Cyl(MP.Sec, V(0, 0.65f, 0) + d * 0.4f, V(0, 1.75f, 0) + d * 0.15f, 0.06f, 0.05f, 5);
                }
                k.Cyl(MP.Sec, V(0, 1.15f, 0), V(0, 1.25f, 0), 0.34f, 0.32f, 10);
                k.Cyl(MP.Sec, V(0, 1.7f, 0), V(0, 1.8f, 0), 0.22f, 0.2f, 10);
            });
            MeshyWorld.Dress(go.transform, "d_boya", MeshyWorld.Fit.Height, 0, 1, false,
                new Bounds(V(0f, 0.9f, 0f), V(1.7f, 2.8f, 1.7f)));
        }

        // ==================================================================================
        // EL CAMPAMENTO
        // ==================================================================================

        /// <summary>
        /// Un tramo de empalizada: nueve estacas afiladas de alturas alternas a lo largo del eje
        /// Z, unidas por dos barras de metal.
        ///
        /// <paramref name="local"/> es el punto de apoyo del tramo; la pieza se hunde 1,2 m
        /// por debajo de él.
        /// </summary>
        public static void Palisade(Transform root, Vector3 local, Quaternion rot, Material wood, Material metal)
        {
            // The object is placed 1.2 below the anchor. The collider centred at 1.2 and 2.4 high
            // therefore spans from 1.2 below the anchor to 1.2 above it.
            GameObject go = Make(root, "Empalizada", root.TransformPoint(local - Vector3.up * 1.2f), rot, Vector3.one);
            KitMesh.Attach(go.transform, "empalizada", m => m == MP.Metal ? metal : wood, k =>
            {
                // Las estacas, con su punta.
                for (int i = 0; i < 9; i++)
                {
                    // Nine stakes from Z -3.2 to 3.2, 0.8 apart. Heights repeat 2.3, 2.55, 2.8.
                    float z = -3.2f + i * 0.8f;
                    float h = 2.3f + (i % 3) * 0.25f;
                    k.Cyl(MP.Prim, V(0, 0, z), V(0, h, z), 0.36f, 0.33f, 7);
                    k.Claw(MP.Prim, V(0, h, z), Vector3.up, Vector3.zero, 0.55f, 0.33f, 0f, 7, 2);
                }
                // Las dos barras que las unen.
                for (int h = 0; h < 2; h++)
                    k.Cyl(MP.Metal, V(0.3f, 0.6f + h * 1.1f, -3.4f), V(0.3f, 0.6f + h * 1.1f, 3.4f), 0.08f, 0.08f, 6);
            });
            MeshyWorld.Dress(go.transform, "empalizada", MeshyWorld.Fit.Wall);
            BoxCollider c = go.AddComponent<BoxCollider>();
            c.center = V(0, 1.2f, 0);
            c.size = V(0.6f, 2.4f, 6.8f);
            DetailCuller.Register(go, 4f, 1);
        }

        /// <summary>
        /// La tienda: pirámide de lona de 5 m de base con mástil central, estacas en las
        /// esquinas, entrada oscura y una franja con el color de la facción sobre la entrada.
        /// </summary>
        public static void Tent(Transform root, Vector3 local, Quaternion rot,
            Material cloth, Material wood, Material faction, int index)
        {
            GameObject go = Make(root, "Tienda", root.TransformPoint(local), rot, Vector3.one);
            KitMesh.Attach(go.transform, "tienda", m => m switch
            {
                MP.Dark => DarkCloth, MP.Accent => faction, MP.Sec => wood, _ => cloth
            }, k =>
            {
                Vector3 apex = V(0, 4.2f, 0);
                Vector3[] baseC = { V(-2.5f, 0, -2.5f), V(2.5f, 0, -2.5f), V(2.5f, 0, 2.5f), V(-2.5f, 0, 2.5f) };
                for (int f = 0; f < 4; f++)
                    k.Face(MP.Prim, V(0, 1.5f, 0), new[] { baseC[f], baseC[(f + 1) % 4], apex });
                k.Cyl(MP.Sec, V(0, 0, 0), apex + V(0, 0.6f, 0), 0.1f, 0.08f, 6);    // mástil
                for (int c = 0; c < 4; c++)                                   // estacas de las esquinas
                    k.Cyl(MP.Sec, baseC[c], baseC[c] + V(0, 0.5f, 0), 0.1f, 0.1f, 5);
                // The entrance lies at 2.52, just outside the 2.5 base edge, so it shows over the
                // canvas.
                k.Face(MP.Dark, V(0, 1.5f, 0), new[] { V(-0.9f, 0.02f, 2.52f), V(0.9f, 0.02f, 2.52f), V(0, 2.2f, 1.5f) });
                k.Plate(MP.Accent, V(0, 2.6f, 1.15f), new Vector3(0, 0.45f, 0.9f), Vector3.right, 1.1f, 0.18f, 0.03f, 3, 0.2f);
            });
            MeshyWorld.Dress(go.transform, "tienda", MeshyWorld.Fit.Footprint);
            BoxCollider bc = go.AddComponent<BoxCollider>();
            bc.center = V(0, 1.8f, 0);
            bc.size = V(5, 3.6f, 5);
        }

        private static Material DarkCloth =>
            darkCloth != null ? darkCloth : darkCloth = Mats.Solid(new Color(0.12f, 0.10f, 0.09f), 0.15f, 0.3f);

        /// <summary>
        /// La hoguera: un ruedo de nueve piedras, tres leños cruzados y cinco llamas que se
        /// inclinan hacia el centro.
        /// </summary>
        public static void Campfire(Transform root, Vector3 local, Material stone, Material wood, Material flame)
        {
            GameObject go = Make(root, "Fogata", root.TransformPoint(local), Quaternion.identity, Vector3.one);
            KitMesh.Attach(go.transform, "fogata", m => m switch
            {
                MP.Glow => flame, MP.Sec => wood, _ => stone
            }, k =>
            {
                for (int c = 0; c < 9; c++)                                   // el ruedo de piedras
                {
                    float a = c * 40f * Mathf.Deg2Rad;
                    k.Loft(MP.Prim, 5, new[]
                    {
                        new Ring(V(Mathf.Sin(a) * 1.7f, 0f, Mathf.Cos(a) * 1.7f), 0.4f, 0.35f, 3f, Quaternion.Euler(90, c * 23f, 0)),
                        new Ring(V(Mathf.Sin(a) * 1.7f, 0.45f, Mathf.Cos(a) * 1.7f), 0.25f, 0.22f, 3f, Quaternion.Euler(90, c * 23f, 0))
                    });
                }
                for (int c = 0; c < 3; c++)                                   // los leños cruzados
                {
                    Vector3 dir = Quaternion.Euler(0, c * 60f, 0) * Vector3.forward;
                    // The logs run at 0, 60 and 120°, each crossing the centre and rising from
                    // 0.15 to 0.35.
                    k.Cyl(MP.Sec, -dir * 1.1f + V(0, 0.15f, 0), dir * 1.1f + V(0, 0.35f, 0), 0.16f, 0.14f, 6);
                }
                for (int c = 0; c < 5; c++)                                   // las llamas
                {
                    float a = c * 72f * Mathf.Deg2Rad;
                    // Each flame starts on a 0.35 circle and leans toward the axis. Odd flames are
                    // 0.5 taller.
                    k.Claw(MP.Glow, V(Mathf.Sin(a) * 0.35f, 0.3f, Mathf.Cos(a) * 0.35f),
                        V(-Mathf.Sin(a) * 0.15f, 1f, -Mathf.Cos(a) * 0.15f), Vector3.zero, 0.9f + (c % 2) * 0.5f, 0.28f, 0f, 5, 2);
                }
            });
            MeshyWorld.Dress(go.transform, "fogata", MeshyWorld.Fit.Footprint, 0, 1, true);
        }

        // ==================================================================================
        // LA GENTE
        // ==================================================================================

        /// <summary>
        /// El comerciante: una persona con la ropa y el color de facción recibidos, piel, pelo
        /// y panel propios, brazos adelantados y, si hay modelo de Meshy, saludando.
        /// '<paramref name="pj"/>' es la clave de ese modelo.
        /// </summary>
        public static void Merchant(Transform root, Vector3 local, Material cloth, Material faction,
            string pj = null)
        {
            // Each call creates three new materials for skin, hair and panel.
            Person(root, "Comerciante", local, cloth, faction,
                Mats.Solid(new Color(0.75f, 0.58f, 0.42f), 0.15f, 0.3f),
                Mats.Solid(new Color(0.22f, 0.16f, 0.12f), 0.15f, 0.3f),
                Mats.Solid(new Color(0.70f, 0.66f, 0.60f), 0.10f, 0.30f),
                -35f, pj, greet: true);
        }

        /// <summary>
        /// Una persona cualquiera, hecha con las mismas recetas de cuerpo, piernas y brazos que
        /// el piloto. '<paramref name="pj"/>' es el personaje de Meshy que, si se da, se
        /// engancha encima a 1,78 m de alto. Devuelve la raíz de la persona.
        /// </summary>
        public static Transform Person(Transform root, string name, Vector3 local, Material cloth, Material accent,
            Material skin, Material hair, Material panel, float armsPitch, string pj = null, bool greet = false)
        {
            Transform meca = PersonCode(root, name, local, cloth, accent, skin, hair, panel, armsPitch);
            // Without pj the person is only the code-built figure.
            if (pj != null)
                MeshyPeople.Attach(meca, pj, 1.78f, greet: greet);
            return meca;
        }

        private static Transform PersonCode(Transform root, string name, Vector3 local, Material cloth,
            Material accent, Material skin, Material hair, Material panel, float armsPitch)
        {
            GameObject go = Make(root, name, root.TransformPoint(local), root.rotation, Vector3.one);
            // A new dark material is created for each person.
            Material dark = Mats.Solid(new Color(0.15f, 0.15f, 0.17f), 0.3f, 0.4f);
            Material faction = accent;
            Func<MP, Material> molde = m => m switch
            {
                MP.Bone => skin, MP.Metal => hair, MP.Dark => dark, MP.Accent => faction,
                MP.Sec => panel, MP.Prim => cloth, _ => faction
            };
            KitMesh.Attach(go.transform, "piloto_cuerpo", molde, PilotController.DrawBody);
            for (int side = -1; side <= 1; side += 2)
            {
                KitMesh.Attach(Shapes.Pivot("Pierna", go.transform, V(side * 0.11f, 0.86f, 0f)),
                    side < 0 ? "piloto_piernaI" : "piloto_piernaD", molde, k => PilotController.DrawLeg(k, side));
                KitMesh.Attach(Shapes.Pivot("Brazo", go.transform, V(side * 0.26f, 1.43f, 0f),
                        Quaternion.Euler(armsPitch, 0, side * -8f)),
                    side < 0 ? "piloto_brazoI" : "piloto_brazoD", molde, k => PilotController.DrawArm(k, side));
            }
            return go.transform;
        }

        private static void Trunk(GameObject go, float h)
        {
            CapsuleCollider c = go.AddComponent<CapsuleCollider>();
            c.center = V(0, h * 0.5f, 0);
            c.height = h;
            c.radius = 0.25f;
        }

        /// <summary>
        /// Pone un disparador en forma de cápsula sobre la copa del árbol, en la capa 30,
        /// calculado con las cajas de los renderers visibles: desde el 45 % de la altura hasta
        /// arriba. Si la copa es demasiado estrecha o baja, no pone nada.
        /// </summary>
        private static void CameraCrown(GameObject go)
        {
            Bounds box = new Bounds();
            bool any = false;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
            {
                // Renderers hidden with forceRenderingOff are skipped, so the trigger follows only
                // what is actually drawn.
                if (r.forceRenderingOff)
                    continue;
                Bounds b = MeshyBeasts.RBounds(go.transform, r);
                // The box starts from the first renderer's bounds, not from a default Bounds.
                // Encapsulating into new Bounds() would always pull the origin in.
                if (!any) { box = b; any = true; }
                else box.Encapsulate(b);
            }
            if (!any)
                return;
            // The trigger covers from 45 % of the height up to the top. For a box 4 wide, 3 deep
            // and 0..10 high: bottom 4.5, top 10, radius min(4, 3) * 0.4 = 1.2.
            float bottom = box.min.y + box.size.y * 0.45f, top = box.max.y;
            float radius = Mathf.Min(box.size.x, box.size.z) * 0.4f;
            if (radius < 0.6f || top - bottom < 1f)
                return;
            // The trigger object sits at the tree's origin, so the box values are used directly as
            // the tree's own coordinates.
            GameObject c = new GameObject("CopaCamara") { layer = CameraOnly.Layer };
            c.transform.SetParent(go.transform, false);
            CapsuleCollider t = c.AddComponent<CapsuleCollider>();
            t.isTrigger = true;
            t.radius = radius;
            // A capsule's height includes its end caps, so it is kept at least 2 * radius. In the
            // example it is max(5.5, 2.4) = 5.5, centred at 7.25.
            t.height = Mathf.Max(top - bottom, radius * 2f);
            t.center = new Vector3(box.center.x, (bottom + top) * 0.5f, box.center.z);
        }
    }
}
