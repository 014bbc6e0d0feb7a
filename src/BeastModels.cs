/*
 * Builds the visual model of a beast from its species definition. LookOf turns the species into a
 * set of style flags, MakePalette turns those flags and three colours into materials, and Build
 * assembles the model: the body by archetype (scorpion, biped or quadruped), then wings, one or
 * two turrets, armour, evolution fins and elite spikes. Every part is drawn into a Kit by a lambda
 * handed to Attach, which runs the lambda only when its string key is missing from the static
 * cache. Two pieces of static state, crackPlates and the eyeLook/eyeLift pair, carry per-build
 * settings into those lambdas. They are set just before the drawing calls and reset in finally
 * blocks. Build also sorts the renderers it creates into body, armour and evolution lists on the
 * rig, by comparing the model's renderers before and after each stage.
 */
using UnityEngine;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace MecaBestias
{
    /// <summary>
    /// Generated articulated creature/mecha models. Every body region is a loft through a few rings (centre, half-width,
    /// half-height, squareness), covered by coloured panels and plates, with joints, pistons and glow bars on top.
    /// Built meshes are cached per key and shared between beasts of the same species.
    /// </summary>
    public static class BeastModels
    {
        /// <summary>
        /// Style flags for one species, read by every drawing method. LookOf returns a fresh
        /// instance on each call, so nothing here is shared or changed between beasts.
        /// </summary>
        class Look
        {
            /// <summary>
            /// Only b has an initializer. a keeps its type's default value unless an object
            /// initializer sets it, and every path through LookOf does set it.
            /// </summary>
            public MP a, b = MP.Sec;
            /// <summary>
            /// When this is null, MakePalette uses the even mix of the primary and secondary
            /// colours for the accent material.
            /// </summary>
            public Color? accent;
            public HeadType head;
            public FootType foot;
            /// <summary>
            /// heavy picks the tapered body rings, straighter legs and shorter tails. flat
            /// overrides the body rings and sets a near-level neck and a four-segment tail. cracks
            /// turns on plate cracks and suppresses most glow bars. scorpion sends Build to
            /// BuildScorpion.
            /// </summary>
            public bool heavy, cracks, scorpion, flat;
            public bool polished;
            /// <summary>
            /// Claw colour for polished feet without talons. When it is null, those feet fall back
            /// to b.
            /// </summary>
            public MP? claw;
        }

        /// <summary>Baked meshes per part key.</summary>
        static readonly Dictionary<string, Kit.Built> cache = new Dictionary<string, Kit.Built>();
        /// <summary>Stamp cracks on every plate built for the body being assembled; each caller resets afterwards.</summary>
        static bool crackPlates;
        /// <summary>Look used for lidded eyes while a head is drawn; null draws plain eye bars.</summary>
        static Look eyeLook;
        /// <summary>
        /// Distance that lidded eye bars are pushed out along their normal, as a fraction of the
        /// head size H. DrawHead sets it per head type, and its finally block restores 0.11.
        /// </summary>
        static float eyeLift = 0.11f;
        /// <summary>
        /// Passed as the r argument of every ring whose centres step down the Y axis (thighs,
        /// shins, feet, scorpion legs). The body, neck, head and tail rings, which step along Z,
        /// omit it.
        /// </summary>
        static readonly Quaternion Down = Quaternion.Euler(90f, 0f, 0f);

        /// <summary>Drop the cached builds when a play session starts.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // With SubsystemRegistration timing this runs when play mode starts, even when the
            // domain is not reloaded, so meshes baked in an earlier session are not reused.
            cache.Clear();
            crackPlates = false;
        }

        /// <summary>
        /// Declaration order matters: a Look that never sets head gets Wolf, because it is the
        /// first member. LookOf's fallback relies on this for species with no biped, horn or mane
        /// flag.
        /// </summary>
        enum HeadType { Wolf, Lion, Raptor, Rhino, Bull, Bear, Cat, Bird, Croc, Deer }
        /// <summary>
        /// Likewise, a Look that never sets foot gets Paw, the first member, so DrawFoot treats it
        /// as a four-toed paw.
        /// </summary>
        enum FootType { Paw, Talon, Hoof, BearPaw }

        /// <summary>
        /// Maps a species to its look. Fourteen ids get hand-picked looks. Any other species gets a
        /// look derived from its archetype, then its horn flag, then its mane flag, in that order
        /// of precedence.
        /// </summary>
        static Look LookOf(SpeciesDef sp)
        {
            // Every named case sets polished. Only the fallback below leaves it false, so the
            // plain drawing branches throughout this class are reached only by species without a
            // named case.
            switch (sp.id)
            {
                case "colmillo": return new Look { a = MP.Sec, b = MP.Prim, head = HeadType.Wolf, polished = true, claw = MP.Metal };
                // garra is the one named case that leaves claw null, so its polished feet take b
                // for their claws. It and aguijon are the only cases with an explicit accent
                // colour.
                case "garra": return new Look { a = MP.Prim, b = MP.Accent, accent = new Color(0.95f, 0.72f, 0.18f), head = HeadType.Lion, polished = true };
                case "navaja": return new Look { a = MP.Prim, b = MP.Sec, head = HeadType.Raptor, foot = FootType.Talon, polished = true, claw = MP.Metal };
                case "coloso": return new Look { a = MP.Prim, b = MP.Sec, head = HeadType.Rhino, foot = FootType.Hoof, heavy = true, polished = true, claw = MP.Metal };
                case "aguijon": return new Look { a = MP.Prim, b = MP.Accent, accent = new Color(0.92f, 0.5f, 0.1f), scorpion = true, foot = FootType.Talon, polished = true, claw = MP.Metal };
                // a and b are both Prim here, so every two-colour panel pattern on this species
                // comes out in a single colour.
                case "igneo": return new Look { a = MP.Prim, b = MP.Prim, head = HeadType.Bull, foot = FootType.Hoof, heavy = true, cracks = true, polished = true, claw = MP.Metal };
                case "escarcha": return new Look { a = MP.Prim, b = MP.Sec, head = HeadType.Bear, foot = FootType.BearPaw, heavy = true, polished = true, claw = MP.Metal };
                case "umbra": return new Look { a = MP.Prim, b = MP.Sec, head = HeadType.Cat, polished = true, claw = MP.Metal };
                case "cefiro": return new Look { a = MP.Sec, b = MP.Prim, head = HeadType.Bird, foot = FootType.Talon, polished = true, claw = MP.Metal };
                case "marea": return new Look { a = MP.Prim, b = MP.Sec, head = HeadType.Croc, flat = true, polished = true, claw = MP.Metal };
                case "astado": return new Look { a = MP.Prim, b = MP.Sec, head = HeadType.Deer, foot = FootType.Hoof, polished = true, claw = MP.Metal };
                case "espejismo": return new Look { a = MP.Prim, b = MP.Sec, head = HeadType.Wolf, foot = FootType.Talon, polished = true, claw = MP.Metal };
                case "brasero": return new Look { a = MP.Prim, b = MP.Sec, head = HeadType.Croc, flat = true, cracks = true, polished = true, claw = MP.Metal };
                case "tempano": return new Look { a = MP.Prim, b = MP.Sec, head = HeadType.Rhino, foot = FootType.BearPaw, heavy = true, polished = true, claw = MP.Metal };
            }
            // Fallback look. A biped gets the Raptor head and Talon feet. Otherwise a horned
            // species gets the heavy Rhino look with Hoof feet, and otherwise a maned one gets the
            // Lion head. With none of these flags the look keeps the Wolf and Paw defaults.
            Look l = new Look { a = MP.Prim, b = MP.Sec };
            if (sp.archetype == Archetype.Biped) { l.head = HeadType.Raptor; l.foot = FootType.Talon; }
            else if (sp.horn) { l.head = HeadType.Rhino; l.foot = FootType.Hoof; l.heavy = true; }
            else if (sp.mane) l.head = HeadType.Lion;
            return l;
        }

        /// <summary>
        /// Builds one beast's material set from its three colours. The look only changes the two
        /// numbers passed to Mats.Solid for the coloured slots, the dark colour, and the accent and
        /// eye tints. The metal, bone and glow slots are the same for every look.
        /// </summary>
        public static BeastPalette MakePalette(SpeciesDef sp, Color prim, Color sec, Color glow)
        {
            Look l = LookOf(sp);
            // Polished looks pass 0.5 and 0.56 for the prim and sec materials. Unpolished looks
            // pass 0.45 and 0.48.
            float gloss = l.polished ? 0.5f : 0.45f;
            float sm = l.polished ? 0.56f : 0.48f;
            // With no look accent, the accent colour is Color.Lerp(prim, sec, 0.5): prim (1,0,0)
            // and sec (0,0,1) give (0.5,0,0.5). For a Lion head, the eyes keep red, scale green by
            // 0.82 and blue by 0.35, so glow (1,1,1) becomes (1,0.82,0.35) at 1.35. Other heads
            // use glow unchanged at 1.25.
            var pal = new BeastPalette
            {
                prim = Mats.Solid(prim, gloss, sm),
                sec = Mats.Solid(sec, gloss, sm),
                accent = Mats.Solid(l.accent ?? Color.Lerp(prim, sec, 0.5f), 0.55f, l.polished ? 0.64f : 0.5f),
                dark = Mats.Solid(l.polished ? new Color(0.15f, 0.15f, 0.17f) : new Color(0.10f, 0.10f, 0.115f), 0.7f, l.polished ? 0.5f : 0.42f),
                metal = Mats.Solid(new Color(0.55f, 0.5f, 0.42f), 0.9f, 0.55f),
                bone = Mats.Solid(new Color(0.74f, 0.71f, 0.62f), 0.55f, 0.5f),
                glow = Mats.Glow(glow, 1.5f),
                glowBright = Mats.Glow(glow, 4f),
                // Lions glow a hot orange-gold; the others glow in their own colour.
                eyes = l.head == HeadType.Lion
                    ? Mats.Glow(new Color(glow.r, glow.g * 0.82f, glow.b * 0.35f), 1.35f) : Mats.Glow(glow, 1.25f),
            };
            return pal;
        }

        /// <summary>
        /// Short Vector3 constructor, used for every local offset in this class.
        /// </summary>
        static Vector3 V(float x, float y, float z) => new Vector3(x, y, z);

        /// <summary>Bakes (or reuses) the mesh for a key and hangs its solid and glow renderers under the pivot.</summary>
        static void Attach(BeastRig rig, BeastPalette pal, Transform pivot, string key, System.Action<Kit> draw, bool brightGlow = false)
        {
            // The cache is checked first and draw runs only on a miss. Each lambda must therefore
            // depend only on what its key encodes, or a later beast with the same key would get
            // the first beast's geometry.
            Kit.Built built;
            // An entry whose two meshes both compare equal to null, as destroyed Unity objects do,
            // is redrawn and overwritten instead of reused.
            if (!cache.TryGetValue(key, out built) || (built.main == null && built.glow == null))
            {
                // Cracks is copied from crackPlates at bake time, so the crack setting of
                // whichever build first bakes a key stays in that key's mesh. Build sets
                // crackPlates only around the body-stage builders.
                Kit kit = new Kit { Cracks = crackPlates };
                draw(kit);
                // Bake also receives the key. The result holds an optional solid mesh, an optional
                // glow mesh and a parts array that is mapped to materials below.
                built = kit.Bake(key);
                cache[key] = built;
            }
            if (built.main != null)
            {
                // Renderers are created for every beast, even on a cache hit. Only the Mesh
                // objects are shared, through sharedMesh.
                GameObject go = new GameObject("Malla");
                go.transform.SetParent(pivot, false);
                go.AddComponent<MeshFilter>().sharedMesh = built.main;
                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                Material[] mats = new Material[built.parts.Length];
                // Each parts entry becomes a material through the palette. Two beasts that share a
                // cached mesh can therefore still differ in colour through their palettes.
                for (int i = 0; i < mats.Length; i++) mats[i] = pal.For(built.parts[i]);
                mr.sharedMaterials = mats;
            }
            if (built.glow != null)
            {
                // The glow geometry gets a separate renderer so it can use one glow material, cast
                // no shadows and be recorded in rig.glowRenderers apart from the solid mesh.
                GameObject go = new GameObject("Luz");
                go.transform.SetParent(pivot, false);
                go.AddComponent<MeshFilter>().sharedMesh = built.glow;
                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                // brightGlow selects pal.eyes, not pal.glowBright. Only polished quadruped heads
                // pass it, so their whole head glow mesh, eye bars included, uses the eye
                // material.
                mr.sharedMaterial = brightGlow ? pal.eyes : pal.glow;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                rig.glowRenderers.Add(mr);
            }
        }

        /// <summary>
        /// Builds one beast's whole model under rig.model and fills the rig's transform slots and
        /// renderer lists. The order of stages is fixed: body, body-renderer snapshot, turrets,
        /// armour, evolution, elite. Each renderer list is computed from what the earlier stages
        /// have already created.
        /// </summary>
        public static void Build(SpeciesDef sp, BeastRig rig, BeastPalette pal, PartDef weapon, PartDef weapon2, ArmorDef armor, bool evolved, bool elite)
        {
            // LookOf returns a new instance on each call. BuildTurret calls it again instead of
            // receiving this one.
            Look look = LookOf(sp);
            // crackPlates is read by Attach only while the body stage runs. The finally block
            // clears it even if a builder throws, so turrets, armour and upgrades are always baked
            // without cracks.
            crackPlates = look.cracks;
            try
            {
                // scorpion is tested before archetype, so a species whose look sets scorpion uses
                // BuildScorpion whatever its archetype says.
                if (look.scorpion) BuildScorpion(sp, rig, pal, look);
                else if (sp.archetype == Archetype.Biped) BuildBiped(sp, rig, pal, look);
                else BuildQuadruped(sp, rig, pal, look);
                // Wings are added for any archetype, scorpion included. They hang from rig.body,
                // which each of the three body builders sets before returning.
                if (sp.flyer) BuildWings(sp, rig, pal, look);
            }
            finally { crackPlates = false; }

            // This snapshot is taken right after the body stage. It holds body, legs, neck, head,
            // tail and wing renderers, including inactive ones, but none of the turret, armour or
            // upgrade renderers added below.
            rig.bodyRenderers.Clear();
            rig.bodyRenderers.AddRange(rig.model.GetComponentsInChildren<Renderer>(true));

            // With a second weapon, two turrets are built in turn: the first at 16% of body length
            // with full scale, the second at -28% with 0.85 scale. A single turret sits at -5%.
            if (weapon2 != null)
            {
                BuildTurret(sp, rig, pal, weapon, 0.16f, 1.0f);
                // BuildTurret always writes to turretYaw, turretPitch and muzzles. The first
                // turret's values are saved here so the second build cannot overwrite them.
                Transform y1 = rig.turretYaw, p1 = rig.turretPitch; var m1 = new List<Transform>(rig.muzzles);
                // Clearing muzzles first keeps the first turret's entries out of the list the
                // second build fills. muzzles2 is appended to here, not cleared.
                rig.muzzles.Clear();
                BuildTurret(sp, rig, pal, weapon2, -0.28f, 0.85f);
                rig.turretYaw2 = rig.turretYaw; rig.turretPitch2 = rig.turretPitch;
                rig.muzzles2.AddRange(rig.muzzles);
                // The second turret's transforms have been moved to the *2 slots. The saved first
                // turret is restored into the primary slots.
                rig.turretYaw = y1; rig.turretPitch = p1; rig.muzzles.Clear(); rig.muzzles.AddRange(m1);
            }
            else BuildTurret(sp, rig, pal, weapon, -0.05f, 1.0f);

            // The renderers the armour adds are tracked separately from the body and turret.
            var stock = new HashSet<Renderer>(rig.model.GetComponentsInChildren<Renderer>(true));
            // Any renderer under the model that was missing from the snapshot taken just before
            // BuildArmor counts as armour. With null or "std" armour nothing is added, and
            // armorRenderers ends up empty.
            BuildArmor(sp, rig, pal, armor);
            rig.armorRenderers.Clear();
            foreach (Renderer r in rig.model.GetComponentsInChildren<Renderer>(true))
                if (!stock.Contains(r)) rig.armorRenderers.Add(r);

            if (evolved)
            {
                // The same before/after difference isolates the evolution fins. When evolved is
                // false, evoRenderers is neither cleared nor refilled.
                var before = new HashSet<Renderer>(rig.model.GetComponentsInChildren<Renderer>(true));
                BuildEvolution(sp, rig, pal);
                rig.evoRenderers.Clear();
                foreach (Renderer r in rig.model.GetComponentsInChildren<Renderer>(true))
                    if (!before.Contains(r)) rig.evoRenderers.Add(r);
            }
            // The elite spikes come last and join none of the body, armour or evolution lists.
            // Their glow renderers, if any, still go to glowRenderers through Attach.
            if (elite) BuildElite(sp, rig, pal);
        }

        // ===================================================================
        //  Body section: six stations from the rear tip to the chest, each with a height offset, half-width and
        //  half-thickness relative to the species' body size.
        // ===================================================================
        static Ring[] BodyRings(SpeciesDef sp, Look look)
        {
            // For each station, the centre is yy × bodyThick above the axis and z × bodyLen along
            // it, the half-width is bodyWidth/2 × ss and the half-height is bodyThick/2 × ts.
            // Athletic chest station with length 4, width 2, thickness 1.5: z = 1.68, y = -0.10 ×
            // 1.5 = -0.15, half-width 1.36, half-height 0.75 × 1.42 = 1.065.
            float len = sp.bodyLen, w = sp.bodyWidth * 0.5f, h = sp.bodyThick * 0.5f;
            float[] z, yy, ss, ts;
            // heavy picks the first table and every other look the second. flat then replaces
            // whichever was picked, so a flat look ignores heavy for the body shape.
            if (look.heavy)
            { // tapered mass: rump narrow, chest the heaviest
                // All three tables run from -0.54 to 0.54 of bodyLen, so the loft extends slightly
                // past half the body length at each end.
                z = new[] { -0.54f, -0.42f, -0.14f, 0.14f, 0.40f, 0.54f };
                yy = new[] { 0.04f, 0.03f, 0.02f, 0f, 0f, 0f };
                ss = new[] { 0.72f, 1.14f, 1.12f, 1.18f, 1.20f, 0.84f };   // half-width
                ts = new[] { 0.72f, 1.14f, 1.16f, 1.22f, 1.26f, 0.86f };   // half-thickness
            }
            else
            { // athletic: waist pinched between hips and chest, back raised over the rump
                z = new[] { -0.54f, -0.40f, -0.10f, 0.14f, 0.42f, 0.54f };
                yy = new[] { 0.08f, 0.04f, 0.10f, 0f, -0.10f, -0.02f };
                ss = new[] { 0.72f, 1.20f, 0.92f, 1.20f, 1.36f, 0.94f };
                ts = new[] { 0.66f, 1.10f, 0.88f, 1.20f, 1.42f, 0.98f };
            }
            if (look.flat)
            { // long, crocodile-like: low, wide and level
                z = new[] { -0.54f, -0.38f, -0.10f, 0.18f, 0.42f, 0.54f };
                // An all-zero height table keeps every station on the axis, which gives a level
                // back.
                yy = new float[6];
                ss = new[] { 0.80f, 1.08f, 1.12f, 1.12f, 1.04f, 0.80f };
                ts = new[] { 0.66f, 0.92f, 0.98f, 0.98f, 0.92f, 0.70f };
            }
            // The ring count follows z. The four arrays in each branch must have the same length,
            // because all of them are indexed by the same i.
            Ring[] r = new Ring[z.Length];
            // p is 3.2 for flat looks and 2.8 for all others. No rotation is passed, since these
            // rings step along Z.
            for (int i = 0; i < z.Length; i++) r[i] = new Ring(V(0f, yy[i] * h * 2f, z[i] * len), w * ss[i], h * ts[i], p: look.flat ? 3.2f : 2.8f);
            return r;
        }

        /// <summary>
        /// Returns a new array with every w and h multiplied by k, keeping the centre, p and r. At
        /// k = 0.9, a half-width of 1.0 becomes 0.9. The callers use it to shrink a dark core loft
        /// inside the full-size panels.
        /// </summary>
        static Ring[] Scale(Ring[] rings, float k)
        {
            Ring[] s = new Ring[rings.Length];
            for (int i = 0; i < rings.Length; i++)
                s[i] = new Ring(rings[i].c, rings[i].w * k, rings[i].h * k, rings[i].p, rings[i].r);
            return s;
        }

        /// <summary>Lofted body with its panel layers, plates and fittings. All offsets scale with the species' body size.</summary>
        static void DrawBody(Kit k, SpeciesDef sp, Look look)
        {
            // Here bodyWidth and bodyThick are full sizes, while BodyRings works with halves. The
            // offsets below are fractions of the full values.
            float len = sp.bodyLen, BW = sp.bodyWidth, th = sp.bodyThick;
            Ring[] rings = BodyRings(sp, look);
            k.Loft(MP.Dark, 14, Scale(rings, 0.9f)); // dark under-shell showing through the panel seams

            // heavy only changes the inset size, the panel branch and the number of belly plates
            // in this method. The ring shapes were already chosen in BodyRings.
            bool heavy = look.heavy;
            // Shoulder joints and servo pistons on both sides.
            for (int s = -1; s <= 1; s += 2)
            {
                // One loop serves both sides, with s = -1 and then +1. Every X offset is
                // multiplied by s, so the right side mirrors the left.
                float x = s * BW * 0.54f;
                // The shoulder joint sits 46% of bodyWidth out and 10% of bodyLen behind centre.
                // Both pistons run at 54% out, just outside the joint.
                k.Joint(V(s * BW * 0.46f, -th * 0.08f, -len * 0.10f), V(s, 0, 0), th * 0.27f, 0.11f, MP.Metal);
                k.Piston(V(x, th * 0.18f, -len * 0.30f), V(x, th * 0.08f, len * 0.06f), th * 0.075f);   // shoulder servo
                // This piston runs from 28% forward to 6% back, below the body axis, opposite to
                // the upper servo's rear-to-front direction.
                k.Piston(V(x, -th * 0.30f, len * 0.28f), V(x, -th * 0.20f, -len * 0.06f), th * 0.075f);
            }

            // Armour layer posed on the surface: panels around the section, flank and chest plates on top.
            float inset = (heavy ? 0.05f : 0.04f) * (BW + th) * 0.55f + 0.012f;
            // inset, computed on the line above, is (0.05 if heavy, else 0.04) × (bodyWidth +
            // bodyThick) × 0.55 + 0.012. Width 2 and thickness 1.5 give 0.04 × 3.5 × 0.55 + 0.012
            // = 0.089. hi and mid alias look.a and look.b.
            MP hi = look.a, mid = look.b;
            // Deterministic seed from the species id. Starting at 13, each character c gives seed
            // × 31 + c; masking with 255 keeps the result in 0 to 255 even if the int wrapped or
            // went negative. For id "ab": 13 × 31 + 97 = 500, then 500 × 31 + 98 = 15598, and
            // 15598 & 255 = 238.
            int panelSeed = 13; foreach (char c in sp.id) panelSeed = panelSeed * 31 + c; panelSeed &= 255;
            // stripe returns mid where (i + 2j) mod 3 is 1 and hi elsewhere: (1,0) and (2,1) give
            // mid, (0,0) and (0,1) give hi. The layered grids below reuse it with seeds offset by
            // 3 and 5, so their patterns differ.
            System.Func<int, int, MP> stripe = (i, j) => (i + j * 2) % 3 == 1 ? mid : hi;
            // Reached only by fallback looks, which are never polished. A horned species gets
            // heavy there and lands in this branch.
            if (heavy && !look.polished)
            { // thick interlocking chest plates on the barrel
                k.Panels(rings, 5, 3, Mathf.PI * 0.04f, Mathf.PI * 0.72f, 0.02f, 0.98f, stripe, inset, 1.0f, 0.02f, panelSeed);
            }
            else if (look.polished)
            {
                // Heavy polished species (coloso, igneo, escarcha, tempano) get one grid over the
                // whole length, with fill 0.9 and skip 0.1 instead of 1.0 and 0.02.
                if (heavy)
                    // the mecha killers' plate sets run over the whole barrel
                    k.Panels(rings, 5, 3, Mathf.PI * 0.04f, Mathf.PI * 0.72f, 0.02f, 0.98f, stripe, inset, 0.9f, 0.1f, panelSeed);
                else
                {
                    // sculpted field: chest panels, rear panels and a narrow band between them
                    k.Panels(rings, 3, 3, Mathf.PI * 0.04f, Mathf.PI * 0.7f, 0.58f, 1f, stripe, inset, 0.84f, 0.18f, panelSeed);
                    // The three sculpted grids cover t bands 0.58–1, 0.02–0.36 and 0.4–0.54 and
                    // use seeds panelSeed, +3 and +5. The narrow band is one panel by one.
                    k.Panels(rings, 2, 3, Mathf.PI * 0.04f, Mathf.PI * 0.6f, 0.02f, 0.36f, stripe, inset, 0.84f, 0.15f, panelSeed + 3);
                    // This middle band spans only 0.04π to 0.22π in angle and passes skip 0.
                    k.Panels(rings, 1, 1, Mathf.PI * 0.04f, Mathf.PI * 0.22f, 0.4f, 0.54f, stripe, inset, 0.9f, 0f, panelSeed + 5);
                }
                // Polished looks only. Per side there are three metal ribs, a flank cable and a
                // side port, all placed with Surf so they follow the ring surface.
                for (int s = -1; s <= 1; s += 2)
                {
                    for (int i3 = 0; i3 < 3; i3++)
                    {
                        // The ribs sit at t = 0.40, 0.465 and 0.53. Each runs between the surface
                        // points at 0.3π and 0.78π on its side.
                        float t = 0.4f + i3 * 0.065f;
                        Vector3 upA = Surf(rings, t, s * 0.3f * Mathf.PI), upB = Surf(rings, t, s * 0.78f * Mathf.PI);
                        k.Cyl(MP.Metal, upA, upB, th * 0.045f, th * 0.045f, 8, true);
                    }
                    // flank cable and a side port
                    Vector3 cA = Surf(rings, 0.62f, s * 0.62f * Mathf.PI), cB = Surf(rings, 0.3f, s * 0.6f * Mathf.PI);
                    // Both cable ends are moved 0.04 outward along X on their side, so the cable
                    // clears the surface points it was sampled from.
                    k.Cable(MP.Dark, cA + V(s * 0.04f, 0, 0), cB + V(s * 0.04f, 0, 0), V(s * 0.08f, -th * 0.12f, 0), th * 0.035f, 8);
                    Vector3 port = Surf(rings, 0.47f, s * 0.86f * Mathf.PI);
                    // The port is a short dark cylinder pointing outward from the surface point at
                    // t 0.47, angle 0.86π. Its length is a tenth of bodyWidth.
                    k.Cyl(MP.Dark, port, port + V(s * BW * 0.1f, 0, 0), th * 0.16f, th * 0.14f, 12, true);
                }
            }
            else
            { // plain look: flat facets with a seam between them
                // Plain looks take three grids over nearly the same t bands as the sculpted field,
                // with fill 1 and skip 0 on every grid.
                k.Panels(rings, 3, 3, Mathf.PI * 0.04f, Mathf.PI * 0.74f, 0.56f, 1f, stripe, inset, 1f, 0f, panelSeed);
                k.Panels(rings, 2, 3, Mathf.PI * 0.04f, Mathf.PI * 0.64f, 0f, 0.38f, stripe, inset, 1f, 0f, panelSeed + 3);
                k.Panels(rings, 1, 1, Mathf.PI * 0.04f, Mathf.PI * 0.26f, 0.38f, 0.56f, stripe, inset, 1f, 0f, panelSeed + 5);
            }

            // Each side gets a chest plate and a smaller plate above it, a flank plate, extra
            // flank pieces on polished looks, and glow streaks unless the look is cracked.
            for (int s = -1; s <= 1; s += 2)
            {
                // chest and flank are surface points at t 0.74 and 0.2. Everything after them is
                // offset outward in multiples of inset (1.6, 3, 3.2, 3.5 and 4.6 insets), so each
                // layer sits on top of the one before.
                Vector3 chest = Surf(rings, 0.74f, s * 0.46f * Mathf.PI);
                k.Plate(hi, chest + V(s * inset * 1.6f, 0, 0), V(s, 0.3f, 0.12f), V(0, 0.2f, 1f),
                    th * 0.46f, len * 0.19f, inset * 1.6f, shape: 0, bevel: 0.2f);
                // The upper chest plate sits 3 insets out, 16% of thickness higher and 13% of
                // bodyLen further back than the main chest plate.
                k.Plate(mid, chest + V(s * inset * 3f, th * 0.16f, -len * 0.13f), V(s, 0.42f, -0.06f), V(0, 0.3f, 1f),
                    th * 0.24f, len * 0.1f, inset * 1.1f, shape: 1, bevel: 0.2f);
                Vector3 flank = Surf(rings, 0.2f, s * 0.46f * Mathf.PI);
                // The flank plate mirrors the chest plate at t 0.2, tilted back (-0.14 in Z)
                // instead of forward.
                k.Plate(hi, flank + V(s * inset * 1.6f, 0, 0), V(s, 0.34f, -0.14f), V(0, 0.15f, 1f),
                    th * 0.44f, len * 0.17f, inset * 1.6f, shape: 2, bevel: 0.2f);
                // Polished look only: secondary armour band on the flank and a metal joint below it
                if (look.polished)
                {
                    k.Plate(mid, flank + V(s * inset * 3.2f, th * 0.12f, len * 0.03f), V(s, 0.45f, -0.1f), V(0, 0.25f, 1f),
                        th * 0.22f, len * 0.09f, inset * 1.1f, shape: 1, bevel: 0.2f);
                    // The joint is 3.3 insets out, below the secondary band, and faces mostly
                    // sideways with a slight upward tilt.
                    k.Joint(flank + V(s * inset * 3.3f, -th * 0.2f, -len * 0.06f), V(s, 0.2f, 0), th * 0.12f, th * 0.05f, MP.Metal);
                }
                // Cracked looks (igneo, brasero) skip all body glow streaks. The same test guards
                // the glow bars on thighs, shins, plain tails and polished croc heads.
                if (!look.cracks)
                { // glowing flank streaks, skipped on cracked skins
                    Vector3 a1 = Surf(rings, 0.56f, s * 0.36f * Mathf.PI), b1 = Surf(rings, 0.68f, s * 0.62f * Mathf.PI);
                    // The size argument has a floor: Max(0.02, th × 0.018) never goes below 0.02,
                    // and the proportional term only wins once th passes about 1.11.
                    k.GlowBar(a1 + V(s * inset * 4.6f, 0, 0), b1 + V(s * inset * 4.6f, 0, 0), V(s, 0.2f, 0), Mathf.Max(0.02f, th * 0.018f), 0.03f);
                    // r2 and r3 are the t positions of the rear streak's ends, spanning the flank
                    // plate at t 0.2.
                    float r2 = 0.1f, r3 = 0.28f;
                    Vector3 c1 = Surf(rings, r2, s * 0.34f * Mathf.PI), d1 = Surf(rings, r3, s * 0.42f * Mathf.PI);
                    k.GlowBar(c1 + V(s * inset * 4.6f, 0, 0), d1 + V(s * inset * 4.6f, 0, 0), V(s, 0.25f, 0), Mathf.Max(0.018f, th * 0.015f), 0.03f);
                    if (look.polished)
                    { // extra glow lines over the chest plate, the flank plate and along the side
                        // up and lo are the chest and flank anchors pushed 3.5 insets out, so
                        // these bars lie above the plates placed there at 1.6 to 3.2 insets.
                        Vector3 up = chest + V(s * inset * 3.5f, 0, 0), lo = flank + V(s * inset * 3.5f, 0, 0);
                        k.GlowBar(up + V(0, th * 0.14f, len * 0.05f), up + V(0, -th * 0.16f, len * 0.01f), V(s, 0.3f, 0.12f), Mathf.Max(0.022f, th * 0.022f), 0.03f);
                        k.GlowBar(lo + V(0, th * 0.12f, -len * 0.03f), lo + V(0, -th * 0.14f, -len * 0.07f), V(s, 0.34f, -0.14f), Mathf.Max(0.02f, th * 0.02f), 0.03f);
                        // The side line runs at angle 0.5π from t 0.4 to 0.56. It is lifted only
                        // 0.6 inset and lowered by 2% of thickness, so it stays close to the
                        // panels.
                        Vector3 ch0 = Surf(rings, 0.4f, s * 0.5f * Mathf.PI), ch1 = Surf(rings, 0.56f, s * 0.5f * Mathf.PI);
                        k.GlowBar(ch0 + V(s * inset * 0.6f, -th * 0.02f, 0), ch1 + V(s * inset * 0.6f, -th * 0.02f, 0), V(s, 0, 0), Mathf.Max(0.016f, th * 0.014f), 0.02f);
                    }
                }
            }

            // Heavy bodies get six belly plates and others five, at t = 0.10 + 0.16i. Five plates
            // span 0.10 to 0.74, six reach 0.90. Colours alternate starting with mid.
            for (int i = 0; i < (heavy ? 6 : 5); i++)
            { // belly plates
                float t = 0.10f + i * 0.16f;
                k.PanelAt(rings, t, 0f, 0.13f, 0.34f, i % 2 == 0 ? mid : hi, inset * 1.15f, 0.94f, shape: 3);
            }

            // Flat looks place nine t positions from 0.06 to 0.94 in steps of 0.11, each with a
            // mirrored pair at ±0.16π: eighteen scutes in all.
            if (look.flat)
            { // crocodilian scute rows along the spine: nine pairs
                for (int i = 0; i < 9; i++)
                    for (int s = -1; s <= 1; s += 2)
                    {
                        float t = 0.06f + i * 0.11f;
                        Vector3 p = Surf(rings, t, s * 0.16f * Mathf.PI);
                        // Each scute is a dark Claw raised 1.2 insets off the surface. It points
                        // mostly up, leans back, and tilts outward by s × 0.15.
                        k.Claw(MP.Dark, p + V(0, inset * 1.2f, 0), V(s * 0.15f, 1, -0.35f), Vector3.back, th * 0.22f, th * 0.07f, 0.15f, 4, 2);
                    }
            }
        }

        /// <summary>
        /// Thin wrapper so the drawing code can sample a point on a ring chain with Kit.Surface. t
        /// and the angle are passed through unchanged.
        /// </summary>
        static Vector3 Surf(Ring[] r, float t, float a) => Kit.Surface(r, t, a);

        // ===================================================================
        //  Quadruped — body, four two-bone legs, neck, head and tail
        // ===================================================================
        static void BuildQuadruped(SpeciesDef sp, BeastRig rig, BeastPalette pal, Look look)
        {
            // Every distance below comes from the species sizes, so one builder covers all
            // quadrupeds. The look flags only change angles, proportions and tail settings.
            float legLen = sp.legLen, bodyLen = sp.bodyLen, BW = sp.bodyWidth, BT = sp.bodyThick;
            // legLength is stored before any leg exists. The legs themselves get their length from
            // the legLen argument.
            rig.legLength = legLen;
            // Hip/knee rest angles for the front and back legs; heavy bodies stand straighter, polished stalkers crouch deeper.
            float hipF = look.heavy ? -5f : -9f, kneeF = look.heavy ? 10f : 20f;
            // Rear legs bend more than front legs in every case: hip/knee 14°/28° against 5°/10°
            // for heavy looks, and 26°/50° against 9°/20° otherwise.
            float hipR = look.heavy ? -14f : -26f, kneeR = look.heavy ? 28f : 50f;
            // Polished stalkers (colmillo, garra, umbra, espejismo) override all four angles.
            // Stalker excludes heavy and flat looks, so a heavy body never gets the crouch.
            if (look.polished && Stalker(look)) { hipF = -20f; kneeF = 44f; hipR = -31f; kneeR = 62f; }
            // Lift the body so the resting feet land on the ground.
            float hipFront = HipHeight(legLen, hipF, kneeF), hipBack = HipHeight(legLen, hipR, kneeR);

            // The body pivot sits at the taller hip height plus a third of body thickness. With
            // athletic angles and legLen 2, HipHeight gives cos 9° + cos 11° = 1.969 for the front
            // and cos 26° + cos 24° = 1.812 for the rear, so 1.969 is used.
            rig.body = Shapes.Pivot("Cuerpo", rig.model, V(0, Mathf.Max(hipFront, hipBack) + BT * 0.33f, 0), null);
            // The lambda runs only when sp.id + "_cuerpo" is not cached, so each species id bakes
            // its body mesh once.
            Attach(rig, pal, rig.body, sp.id + "_cuerpo", k => DrawBody(k, sp, look));

            // Leg thickness is 0.40, 0.37 or 0.46 of bodyWidth for heavy, polished and other
            // looks. Hips sit at ±34% of bodyLen along Z.
            float legThick = BW * (look.heavy ? 0.4f : look.polished ? 0.37f : 0.46f), hipZ = bodyLen * 0.34f;
            // Heavy hips are set slightly further in, at 52% of bodyWidth instead of 56%.
            float hipX = BW * (look.heavy ? 0.52f : 0.56f);
            // Legs are added front-left, rear-right, front-right, rear-left. One diagonal pair
            // gets phaseOffset 0 and the other π. Each leg sits at its own front or rear hip
            // height, not at the body's height.
            AddLeg(sp, rig, pal, look, V(-hipX, hipFront, hipZ), legLen, legThick, 0f, front: true, hipRest: hipF, kneeRest: kneeF);
            AddLeg(sp, rig, pal, look, V(hipX, hipBack, -hipZ), legLen, legThick, 0f, front: false, hipRest: hipR, kneeRest: kneeR);
            AddLeg(sp, rig, pal, look, V(hipX, hipFront, hipZ), legLen, legThick, Mathf.PI, front: true, hipRest: hipF, kneeRest: kneeF);
            AddLeg(sp, rig, pal, look, V(-hipX, hipBack, -hipZ), legLen, legThick, Mathf.PI, front: false, hipRest: hipR, kneeRest: kneeR);

            // Neck raise per head type; the head pivot undoes it so the head stays near level
            float neckAng = look.flat ? 2f : look.heavy ? 12f : look.head == HeadType.Deer ? 40f : look.polished && look.head == HeadType.Wolf ? 34f : look.polished && look.head == HeadType.Lion ? 9f : 20f;
            // The neck pivot is pitched by -neckAng about X. In order of precedence the angle is
            // 2° for flat, 12° for heavy, 40° for Deer, 34° for polished Wolf, 9° for polished
            // Lion and 20° otherwise.
            Transform neck = Shapes.Pivot("Cuello", rig.body, V(0, BT * 0.12f, bodyLen * 0.45f), Quaternion.Euler(-neckAng, 0, 0));
            // The neck's radius argument is 46% of bodyWidth; DrawNeck multiplies it by up to 1.2
            // for its widest ring.
            Attach(rig, pal, neck, sp.id + "_cuello", k => DrawNeck(k, sp, look, BW * 0.46f));

            // The head pivot turns by neckAng + 4°, cancelling the neck pitch and leaving a net 4°
            // about X relative to the body. It sits at neckLen plus a fifth of headSize along the
            // neck.
            rig.head = Shapes.Pivot("Cabeza", neck, V(0, 0, sp.neckLen + sp.headSize * 0.2f), Quaternion.Euler(neckAng + 4f, 0, 0));
            // Only this head passes brightGlow, and only on polished looks.
            Attach(rig, pal, rig.head, sp.id + "_cabeza", k => DrawHead(k, sp, look), brightGlow: look.polished);

            // Rhino and heavy looks get two tail segments, others three. Bull and flat looks then
            // override count, thickness and segment length below.
            int tail = look.head == HeadType.Rhino ? 2 : look.heavy ? 2 : 3;
            // Lion tails are thinner, 22% of bodyWidth against 36%.
            float tailThick = BW * (look.head == HeadType.Lion ? 0.22f : 0.36f);
            float tailSeg = sp.longTail ? 0.72f : 0.34f;
            // Bull keeps three segments but makes them thin (10% of width) and 0.55 long.
            if (look.head == HeadType.Bull) { tail = 3; tailThick = BW * 0.1f; tailSeg = 0.55f; }
            // This three-entry table serves the two- and three-segment tails. BuildTail indexes it
            // by segment, so it must hold at least as many entries as there are segments.
            float[] tailAngles = { 8f, -9f, -9f };
            // flat sets four segments and replaces the angle table with four entries to match.
            if (look.flat) { tail = 4; tailThick = BW * 0.5f; tailSeg = 0.95f; tailAngles = new[] { 4f, -4f, -3f, -3f }; }
            // The tail starts at the rear end of the body, at -bodyLen/2, and lower on flat looks
            // (5% of thickness) than on others (24%).
            BuildTail(sp, rig, pal, look, V(0, BT * (look.flat ? 0.05f : 0.24f), -bodyLen * 0.5f), tail, tailThick, tailSeg, 0f, 0f, tailAngles);

            // topHeight is summed from leg, body, neck and head sizes. It is not measured from the
            // meshes.
            rig.topHeight = legLen + BT + sp.neckLen * 0.6f + sp.headSize * 0.6f;
        }

        /// <summary>Lean predators (lion, wolf, cat) that take the deeper crouch.</summary>
        static bool Stalker(Look l)
        {
            // The heavy and flat tests come first, so a heavy or flat look is never a stalker
            // whatever its head.
            return !l.heavy && !l.flat && (l.head == HeadType.Lion || l.head == HeadType.Wolf || l.head == HeadType.Cat);
        }

        /// <summary>Height of a two-bone leg's hip pivot above its foot for the given rest angles (hip, knee):
        /// hipHeight = L*0.5*(cos hip + cos(hip+knee)).</summary>
        static float HipHeight(float L, float hip, float knee)
        {
            // Each bone is L/2 long. The thigh hangs at the hip angle and the shin at hip + knee,
            // and their vertical drops add. For L 2, hip -25° and knee 50°: 1 × (cos 25° + cos
            // 25°) = 1.813.
            return L * 0.5f * (Mathf.Cos(hip * Mathf.Deg2Rad) + Mathf.Cos((hip + knee) * Mathf.Deg2Rad));
        }

        static void DrawNeck(Kit k, SpeciesDef sp, Look look, float r)
        {
            // Three rings from the shoulder to the head, plated over a dark core.
            float nl = sp.neckLen;
            // The rings run along +Z from just behind the pivot (-0.22) to 0.12 past neckLen, so
            // the neck reaches into the head pivot placed at neckLen + 0.2 headSize. They taper
            // from 1.2r to 0.82–0.9r.
            Ring[] rings = {
                new Ring(V(0, 0, -0.22f), r * 1.2f, r * 1.2f, p: 2.6f),
                new Ring(V(0, 0, nl * 0.5f), r * 0.98f, r * 1.02f, p: 2.6f),
                new Ring(V(0, 0, nl + 0.12f), r * 0.82f, r * 0.9f, p: 2.6f),
            };
            // The dark core uses the rings at 84%, inside the full-size panels.
            k.Loft(MP.Dark, 10, Scale(rings, 0.84f));
            // The panels follow a checkerboard: a where i + j is even, b where it is odd.
            k.Panels(rings, 3, 2, Mathf.PI * 0.05f, Mathf.PI * 0.7f, 0.02f, 0.98f,
                (i, j) => (i + j) % 2 == 0 ? look.a : look.b, 0.03f + r * 0.05f, 0.92f, 0.08f, seed: 3);
            for (int s = -1; s <= 1; s += 2)
                k.Piston(V(s * r * 0.86f, -r * 0.30f, -0.2f), V(s * r * 0.72f, -r * 0.24f, nl + 0.06f), 0.042f);
            // Only a maned species with a Wolf head gets a neck mane: 13 plates per layer, two
            // layers. Lion heads draw their collar inside the head instead.
            if (sp.mane && look.head == HeadType.Wolf) Mane(k, r * 0.9f, V(0, 0, nl * 0.45f), look, 13, r * 1.7f, 0.5f, layers: 2);
        }

        /// <summary>Lion collar: three staggered rows of plates leaning back around the skull, on a dark collar loft.</summary>
        static void ManeCollar(Kit k, float H, Look l)
        {
            // Laid out in the head frame without the kit's scale; the matrix is restored afterwards.
            Matrix4x4 keep = k.M; k.M = Matrix4x4.identity;
            // Polished collars use 12 columns and larger, more steeply leaning rows. Each array
            // below holds one value per row, 0 to 2.
            int cols = l.polished ? 12 : 11;
            float[] off = l.polished ? new[] { -0.06f, -0.32f, -0.58f } : new[] { 0.1f, -0.2f, -0.5f };
            float[] rx = l.polished ? new[] { 0.46f, 0.58f, 0.68f } : new[] { 0.42f, 0.52f, 0.6f };
            float[] rz = l.polished ? new[] { 0.8f, 1.02f, 1.2f } : new[] { 0.72f, 0.88f, 0.9f };
            float[] lean = l.polished ? new[] { 30f, 42f, 54f } : new[] { 18f, 30f, 42f };
            // Dark collar loft behind the skull, from 0.12H forward to -0.62H back. It fills the
            // space under the plates.
            k.Loft(MP.Dark, 12, new[] { new Ring(V(0, H * 0.06f, H * 0.12f), H * 0.40f, H * 0.42f, 2.2f),
                                        new Ring(V(0, H * 0.1f, -H * 0.22f), H * 0.66f, H * 0.7f, 2.2f),
                                        new Ring(V(0, H * 0.06f, -H * 0.62f), H * 0.5f, H * 0.52f, 2.2f) });
            // Rows run from 2 down to 0, so the rearmost row (offset -0.58 or -0.5) is drawn first
            // and each nearer row is laid over it.
            for (int row = 2; row >= 0; row--)
                for (int i = 0; i < cols; i++)
                {
                    // Odd rows shift by half a column, staggering the plates. With 12 columns,
                    // column 3 of row 1 sits at (3.5 / 12) × 360° = 105°.
                    float phi = ((i + (row % 2) * 0.5f) / cols) * Mathf.PI * 2f;
                    // q is the unit direction around the face. phi 0 points straight up, and phi
                    // 90° points to +X.
                    Vector3 q = V(Mathf.Sin(phi), Mathf.Cos(phi), 0f);
                    // The rows stop short of the throat
                    if (q.y < (l.polished ? -0.62f : -0.72f)) continue;
                    // The lean grows with height: the row's base lean plus up to 24° (polished) or
                    // 16° at the top. Polished row 0 leans 30 + 24 = 54° at the top and 30° at the
                    // sides.
                    float phi0 = (lean[row] + (l.polished ? 24f : 16f) * Mathf.Max(0f, q.y)) * Mathf.Deg2Rad;
                    // u tilts q backward by that lean, and tang is the part of q that lies across
                    // u. Together they set each plate's orientation.
                    Vector3 u = q * Mathf.Cos(phi0) + Vector3.back * Mathf.Sin(phi0);
                    Vector3 tang = Vector3.ProjectOnPlane(q, u).normalized;
                    // Plate length shrinks toward the top, by up to 32% (polished) or 12%. On
                    // polished looks it also grows by up to 20% toward the bottom. Polished row 1
                    // at the top: 1.02H × 0.68 = 0.69H.
                    float vMax = H * rz[row] * (l.polished ? (1f - 0.32f * Mathf.Max(0f, q.y)) + 0.2f * Mathf.Max(0f, -q.y) : 1f - 0.12f * Mathf.Max(0f, q.y));
                    float uMax = H * rx[row];
                    // The centre sits at radius uMax around q, half of vMax further along u, and
                    // shifted along Z by the row's offset.
                    Vector3 e = V(0, H * 0.06f, H * off[row]) + q * uMax + u * vMax * 0.5f;
                    // (row == 1) != (i % 3 == 0): polished row 1 takes b except on every third
                    // column, while rows 0 and 2 take b only on every third column. Plain collars
                    // use a checkerboard of a and b.
                    MP col = l.polished ? (row == 1 != (i % 3 == 0) ? l.b : l.a) : ((i + row) % 2 == 0 ? l.a : l.b);
                    // The width argument scales with the arc per column, π × uMax / cols, enlarged
                    // by 1.15 (polished) or 1.3.
                    k.Plate(col, e, tang, u, Mathf.PI * uMax / cols * (l.polished ? 1.15f : 1.3f), vMax * 0.5f,
                        H * 0.09f, shape: 4, bevel: 0.3f);
                }
            // Restoring the saved matrix matters because DrawHead sets a per-type scale on the kit
            // and only resets it after the head builder returns.
            k.M = keep;
        }

        static void Mane(Kit k, float radius, Vector3 center, Look look, int count, float len, float backward, int layers)
        {
            // Each added layer shifts phi by half a plate, grows 12% longer, sits 12% of len
            // further out and 34% of len further back.
            for (int layer = 0; layer < layers; layer++)
                for (int i = 0; i < count; i++)
                {
                    // With count 13, plate i of layer 0 sits at i / 13 of a full turn. Layer 1
                    // adds half a step.
                    float phi = ((i + layer * 0.5f) / count) * Mathf.PI * 2f;
                    // phi 0 points straight up, the same convention as ManeCollar.
                    Vector3 q = new Vector3(Mathf.Sin(phi), Mathf.Cos(phi), 0);
                    // The mane stops short of the throat
                    if (q.y < -0.82f) continue;
                    // Plate length varies around the ring with |sin(2.5 phi + layer)|, between
                    // 0.86 and 1.10 times the layer length.
                    float t = len * (1f + layer * 0.12f) * (0.86f + 0.24f * Mathf.Abs(Mathf.Sin(phi * 2.5f + layer)));
                    // u blends the ring direction (weight 0.62) with a backward pull of 0.5 +
                    // backward, then normalizes. A larger backward sweeps plates further back.
                    Vector3 u = (q * 0.62f + V(0, 0, -0.5f - backward)).normalized;
                    Vector3 tang = Vector3.ProjectOnPlane(q + V(0, 0, 0.35f), u).normalized;
                    // The plate centre is the ring point at the layer's radius, 40% of the plate
                    // length further along u.
                    Vector3 e = center + q * (radius + layer * len * 0.12f) + u * t * 0.4f - V(0, 0, layer * len * 0.34f);
                    // b goes on every third plate, where (i + layer) mod 3 is 1, and a elsewhere.
                    // Plate thickness drops by 0.008 per layer.
                    k.Plate((i + layer) % 3 == 1 ? look.b : look.a, e, tang, u,
                        t * 0.33f, t * 0.5f, 0.05f - layer * 0.008f, shape: 4, bevel: 0.25f);
                }
        }

        /// <summary>
        /// Creates one two-bone leg: a hip pivot carrying the thigh mesh, a knee pivot half a leg
        /// below carrying the shin and foot, the rest rotations, and a Leg record on the rig.
        /// </summary>
        static void AddLeg(SpeciesDef sp, BeastRig rig, BeastPalette pal, Look look, Vector3 hipPos,
            float L, float thick, float phase, bool front, Transform parent = null, float hipRest = 0f, float kneeRest = 0f)
        {
            // Mathf.Sign returns 1 for zero, so a hip on the centreline counts as the right side.
            float side = Mathf.Sign(hipPos.x);
            // The key encodes front or rear and the side, so each species bakes up to four thigh
            // and four shin meshes. The side-dependent plates stay correct for each key.
            string legKey = sp.id + (front ? "_del" : "_tra") + (side > 0 ? "D" : "I");
            // Without a parent, legs hang from rig.model, not rig.body, so body motion does not
            // carry them.
            Transform hip = Shapes.Pivot("Cadera", parent != null ? parent : rig.model, hipPos);
            Attach(rig, pal, hip, legKey + "_muslo", k => DrawThigh(k, look, L, thick, side));
            // The knee sits L/2 below the hip, matching the thigh length in DrawThigh and the bone
            // length HipHeight assumes.
            Transform knee = Shapes.Pivot("Rodilla", hip, V(0, -L * 0.5f, 0));
            // The foot is baked counter-rotated by the net rest angle so it sits flat at rest.
            float net = hipRest + kneeRest;
            // net is captured by the lambda. Front and rear legs have different keys, so each
            // baked shin carries the counter-rotation for its own rest angles.
            Attach(rig, pal, knee, legKey + "_pierna", k => DrawShin(k, look, L, thick, side, net));
            // Rest rotations go on the pivots after the meshes are attached. The baked foot
            // assumes exactly these angles.
            hip.localRotation = Quaternion.Euler(hipRest, 0, 0);
            knee.localRotation = Quaternion.Euler(kneeRest, 0, 0);
            // The Leg record stores the same rest angles as the pivots, with the phase and front
            // flag passed in.
            rig.legs.Add(new Leg { hip = hip, knee = knee, phaseOffset = phase, hipRest = hipRest, kneeRest = kneeRest, front = front });
        }

        static void DrawThigh(Kit k, Look look, float L, float thick, float side)
        {
            // Thigh rings step down the Y axis from 0.3 thick above the pivot to 1.02 × L/2 below
            // it, slightly past the knee pivot, so the thigh overlaps the start of the shin.
            float half = L * 0.5f;
            Ring[] rings =
            {
                new Ring(V(0f, thick * 0.3f, 0f), thick * 0.52f, thick * 0.62f, p: 2.6f, r: Down),
                new Ring(V(0f, -half * 0.28f, -thick * 0.04f), thick * 0.58f, thick * 0.72f, p: 2.6f, r: Down), // rounded outer swell
                new Ring(V(0f, -half * 0.72f, 0f), thick * 0.42f, thick * 0.5f, p: 2.6f, r: Down),
                new Ring(V(0f, -half * 1.02f, 0f), thick * 0.3f, thick * 0.34f, p: 2.6f, r: Down), // knee
            };
            // The dark core uses the rings at 84%.
            k.Loft(MP.Dark, 10, Scale(rings, 0.84f));
            // inset grows with thickness: thick 0.8 gives 0.018 + 0.04 = 0.058.
            float inset = 0.018f + thick * 0.05f;
            // Polished thighs pass fill 0.82 and skip 0.25. Other looks pass 1.0 and 0.
            k.Panels(rings, 2, 2, Mathf.PI * 0.08f, Mathf.PI * 0.92f, 0.05f, 0.95f,
                (i, j) => (i + j) % 2 == 1 ? look.b : look.a, inset, fill: look.polished ? 0.82f : 1.0f, skip: look.polished ? 0.25f : 0f, seed: 11);

            // Outer armour plate, a glow line, joint caps at hip and knee and one piston at the back
            Vector3 fwd = V(side, 0, 0);
            // The outer plate sits on the leg's own side, 0.6 thick out and about a third of the
            // way down the thigh.
            k.Plate(look.a, V(side * thick * 0.6f, -half * 0.34f, 0f), V(side, 0.08f, 0.04f), Vector3.up,
                thick * 0.62f, half * 0.56f, inset * 1.3f, shape: 0, bevel: 0.2f);
            // No glow line on cracked looks. The bar runs 1.5 insets outside the plate's centre
            // line, from near the hip down to 0.58 of the bone.
            if (!look.cracks)
                k.GlowBar(V(side * (thick * 0.6f + inset * 1.5f), -half * 0.12f, thick * 0.26f), V(side * (thick * 0.6f + inset * 1.5f), -half * 0.58f, thick * 0.1f),
                    fwd, 0.016f + thick * 0.016f, 0.025f);
            // Polished looks enlarge both joint caps by 30%.
            float capr = look.polished ? 1.3f : 1f;
            k.Joint(V(side * thick * 0.58f, 0.02f, 0f), fwd, thick * 0.36f * capr, thick * 0.16f * capr, MP.Metal);  // hip cap
            k.Joint(V(side * thick * 0.4f, -half, 0f), fwd, thick * 0.32f * capr, thick * 0.14f * capr, MP.Metal);  // knee cap
            // The piston runs behind the thigh (negative Z) from near the hip to near the knee. It
            // is centred, not offset by side.
            k.Piston(V(0, -half * 0.08f, -thick * 0.74f), V(0, -half * 0.96f, -thick * 0.3f), thick * 0.095f);
        }

        static void DrawShin(Kit k, Look look, float L, float thick, float side, float net)
        {
            float half = L * 0.5f;
            // Three rings run from just above the knee (+0.02) to 0.85 of L/2. The ankle joint and
            // the foot at -L/2 fill the rest.
            Ring[] rings =
            {
                new Ring(V(0f, 0.02f, 0f), thick * 0.3f, thick * 0.34f, p: 2.6f, r: Down),
                new Ring(V(0f, -half * 0.35f, 0f), thick * 0.4f, thick * 0.44f, p: 2.6f, r: Down), // muscular calf
                new Ring(V(0f, -half * 0.85f, 0f), thick * 0.28f, thick * 0.3f, p: 2.6f, r: Down),
            };
            // The shin core uses eight sides where the thigh uses ten.
            k.Loft(MP.Dark, 8, Scale(rings, 0.84f));
            float inset = 0.016f + thick * 0.045f;
            // Polished shins use one panel row over 0.04π to 0.42π instead of two over 0.04π to
            // 0.72π, with fill 0.9.
            k.Panels(rings, 2, look.polished ? 1 : 2, Mathf.PI * 0.04f, Mathf.PI * (look.polished ? 0.42f : 0.72f), 0.08f, 0.92f,
                (i, j) => (i + j) % 2 == 0 ? look.a : look.b, inset, fill: look.polished ? 0.9f : 1f, skip: 0f, seed: 21);

            // Piston down the back of the shin, polished glow line and ankle joint, then the foot baked on NET
            k.Piston(V(side * thick * 0.08f, -half * 0.08f, -thick * 0.42f), V(side * thick * 0.04f, -half * 0.82f, -thick * 0.26f), thick * 0.07f);
            if (look.polished)
            {
                float bx = side * (thick * 0.42f + inset * 1.7f);
                // The glow line appears only on polished looks that are not cracked. The ankle
                // joint below it appears on every polished look.
                if (!look.cracks) k.GlowBar(V(bx, -half * 0.18f, thick * 0.12f), V(bx, -half * 0.62f, thick * 0.06f), V(side, 0f, 0.15f), 0.012f + thick * 0.016f, 0.02f);
                k.Joint(V(side * thick * 0.26f, -half * 0.9f, 0f), V(side, 0, 0), thick * 0.22f, thick * 0.1f, MP.Metal);
            }
            // The foot is drawn through a matrix at the ankle (-L/2), rotated by -net about X. The
            // knee pivot carries hip + knee = net at rest, so the foot ends up level. Athletic
            // rear leg: -26 + 50 = 24°, so the foot is baked at -24°.
            k.M = Matrix4x4.TRS(V(0, -half, 0f), Quaternion.Euler(-net, 0f, 0f), Vector3.one);
            DrawFoot(k, look, thick, side);
            // Reset so that no later drawing on this kit inherits the foot's ankle transform.
            k.M = Matrix4x4.identity;
        }

        static void DrawFoot(Kit k, Look look, float thick, float side)
        {
            // f is the leg thickness. Every foot size is a fraction of it.
            float f = thick;
            // Hooves return early and skip the toe and claw code below.
            if (look.foot == FootType.Hoof)
            {
                k.Loft(MP.Dark, 8, new[] { new Ring(V(0, f * 0.5f, 0), f * 0.34f, f * 0.34f, p: 3f, r: Down),
                                           new Ring(V(0, f * 0.16f, 0), f * 0.52f, f * 0.56f, p: 3f, r: Down) });
                // Three hoof caps; cracked skins take the accent colour instead of metal.
                for (int s = -1; s <= 1; s++)
                {
                    // Unlike most loops here, s steps through -1, 0 and 1, giving three caps. The
                    // two side caps sit 0.06 f further back than the centre one.
                    Vector3 u = V(s * f * 0.38f, f * 0.17f, f * 0.28f - Mathf.Abs(s) * f * 0.06f);
                    k.Loft(look.cracks ? MP.Accent : MP.Metal, 6, new[] { new Ring(u + V(0, -f * 0.17f, f * 0.04f), f * 0.21f, f * 0.32f, p: 3f, r: Down),
                                                                          new Ring(u + V(0, f * 0.13f, -f * 0.03f), f * 0.16f, f * 0.24f, p: 3f, r: Down) });
                }
                // A plate of colour a over the hoof's top front.
                k.Plate(look.a, V(0, f * 0.46f, f * 0.28f), V(0, 0.45f, 1f), Vector3.up,
                    f * 0.42f, f * 0.22f, thick: 0.03f, shape: 3, bevel: 0.2f);
                return;
            }
            // Bear paws spread wider (0.6 against 0.5).
            bool paw = look.foot == FootType.BearPaw, talon = look.foot == FootType.Talon;
            // clawLen is the height of the foot's lower ring, 0.19 f.
            float toeSpread = paw ? 0.6f : 0.5f, clawLen = f * 0.19f;
            k.Loft(MP.Dark, 8, new[] {
                new Ring(V(0, f * 0.52f, -f * 0.08f), f * 0.28f, f * 0.3f, p: 3f, r: Down),
                new Ring(V(0, clawLen, f * 0.14f), f * toeSpread, f * (toeSpread + 0.2f), p: 3f, r: Down) });
            // The toe plate is 0.02 f narrower than the spread, so its width follows toeSpread.
            k.Plate(look.a, V(0, f * 0.36f, f * 0.42f), V(0, 0.72f, 0.7f), Vector3.forward,
                f * (toeSpread - 0.02f), f * 0.34f, thick: 0.03f, shape: 0, bevel: 0.2f);
            k.Plate(look.b, V(0, f * 0.5f, f * 0.12f), V(0, 0.55f, 0.85f), Vector3.up,
                f * 0.26f, f * 0.2f, thick: 0.028f, shape: 3, bevel: 0.2f);
            // Talons get three toes, bear paws five, other paws four.
            int toes = talon ? 3 : paw ? 5 : 4;
            for (int i = 0; i < toes; i++)
            { // each toe: knob + claw, fanned across the foot
                // frac maps toe i to -1..1 across the foot; four toes give -1, -1/3, 1/3 and 1.
                // The toes == 1 check avoids dividing by zero for a single toe.
                float frac = toes == 1 ? 0 : (i / (toes - 1f) * 2f - 1f);
                // Base claw length is 0.85, 0.7 or 0.56 f for talon, bear paw and paw, and outer
                // toes are up to 14% shorter. A paw toe at frac 1: 0.56 × 0.86 = 0.48 f.
                float clen = f * (talon ? 0.85f : paw ? 0.7f : 0.56f) * (1 - Mathf.Abs(frac) * 0.14f), width = f * (paw ? 0.13f : 0.11f);
                // Toes fan out across 84% of the spread and sit further forward on bear paws.
                // Outer toes are pulled back by up to 0.1 f.
                Vector3 cp = V(frac * f * toeSpread * 0.84f, width * 1.1f, f * (0.36f + (paw ? 0.22f : 0.12f)) - Mathf.Abs(frac) * f * 0.1f);
                // Each toe knob is a short dark cylinder from 0.08 f behind cp to 0.1 f ahead of
                // it.
                k.Cyl(MP.Dark, cp + V(0, 0, -f * 0.08f), cp + V(0, 0, f * 0.1f), width * 1.15f, width * 1.05f, 7, true);
                // Talons are metal, polished feet take the look's claw colour, plain feet dark claws
                k.Claw(talon ? MP.Metal : look.polished ? look.claw ?? look.b : MP.Dark, cp + V(0, 0, f * 0.08f), V(frac * 0.22f, 0.02f, 1f),
                    Vector3.down, look.polished ? clen * 1.25f : clen, look.polished ? width * 1.1f : width, curl: look.polished ? 0.3f : 0.15f, 5, 5);
            }
            // The dew claw sits behind the toes and points backward (-Z), half a thickness long.
            if (talon) k.Claw(MP.Metal, V(0, f * 0.22f, -f * 0.12f), V(0, -0.1f, -1f), Vector3.down, f * 0.5f, f * 0.08f, 0.15f, 5, 5); // dew claw
        }

        // ===================================================================
        //  Heads — one builder per head type, each grown from a lofted skull ring set with panels, plates,
        //  eyes and jaw. The kit matrix scales the head per type while it is drawn.
        // ===================================================================
        static void DrawHead(Kit k, SpeciesDef sp, Look look)
        {
            // H is 1.3 × headSize. Every head builder scales all its offsets by H, so the head
            // grows linearly with the species value.
            float H = sp.headSize * 1.3f;
            // Six head types get a non-uniform scale on the kit matrix. Raptor, Bird, Croc and
            // Deer get no scale set here.
            switch (look.head)
            {
                case HeadType.Wolf: k.M = Matrix4x4.Scale(look.polished ? new Vector3(1.0f, 1.0f, 0.92f) : new Vector3(1.08f, 1.12f, 0.8f)); break;
                case HeadType.Lion: k.M = Matrix4x4.Scale(look.polished ? new Vector3(1.06f, 1.06f, 0.84f) : new Vector3(1.04f, 1.10f, 0.84f)); break;
                case HeadType.Rhino: k.M = Matrix4x4.Scale(new Vector3(1.06f, 1.12f, 0.86f)); break;
                case HeadType.Bull: k.M = Matrix4x4.Scale(new Vector3(1.1f, 1.2f, 0.7f)); break;
                case HeadType.Bear: k.M = Matrix4x4.Scale(new Vector3(1.12f, 1.24f, 0.68f)); break;
                case HeadType.Cat: k.M = Matrix4x4.Scale(look.polished ? new Vector3(0.92f, 0.92f, 0.8f) : new Vector3(1.04f, 1.08f, 0.82f)); break;
            }
            // eyeLook makes Eyes draw lidded bars. It is set only for polished looks with Rhino,
            // Bull, Bear, Deer, Raptor or Bird heads. Polished Wolf, Lion and Cat heads go to the
            // sculpted builders, which place their own eye glow without Eyes.
            eyeLook = look.polished && (look.head == HeadType.Rhino || look.head == HeadType.Bull || look.head == HeadType.Bear || look.head == HeadType.Deer || look.head == HeadType.Raptor || look.head == HeadType.Bird) ? look : null;
            // Raptor and Bird eyes are pushed out less (0.03 and 0.05 of H) than the other heads
            // (0.11).
            eyeLift = look.head == HeadType.Raptor ? 0.03f : look.head == HeadType.Bird ? 0.05f : 0.11f;
            // The finally block restores eyeLook and eyeLift even if a builder throws, so later
            // Eyes calls, such as the scorpion's, draw plain bars.
            try
            {
                switch (look.head)
                {
                    // Lion and Cat share HeadLionSculpted when polished; the Cat passes mane:
                    // false. Unpolished, each has its own builder.
                    case HeadType.Lion: if (look.polished) HeadLionSculpted(k, H, look); else HeadLion(k, H, look); break;
                    case HeadType.Raptor: HeadRaptor(k, H, look); break;
                    case HeadType.Rhino: HeadRhino(k, H, look); break;
                    case HeadType.Bull: HeadBull(k, H, look); break;
                    case HeadType.Bear: HeadBear(k, H, look); break;
                    // A polished Cat takes the sculpted lion head without the collar, which adds
                    // ears and a nape plate instead.
                    case HeadType.Cat: if (look.polished) HeadLionSculpted(k, H, look, mane: false); else HeadCat(k, H, look); break;
                    case HeadType.Bird: HeadBird(k, H, look); break;
                    case HeadType.Croc: HeadCroc(k, H, look); break;
                    case HeadType.Deer: HeadDeer(k, H, look); break;
                    // Wolf has no case of its own, so it lands here in default together with any
                    // other value not listed.
                    default: if (look.polished) HeadWolfSculpted(k, H, look); else HeadWolf(k, H, look); break;
                }
            }
            finally { eyeLook = null; eyeLift = 0.11f; }
            // Reset after the builders return, undoing the per-type scale set above.
            k.M = Matrix4x4.identity;
        }

        /// <summary>Lofted cranium on the supplied rings: side panels plus a row of top panels.</summary>
        static void Skull(Kit k, Ring[] rings, Look look, float H, int nT, int nA, float aEnd = 0.74f, float skip = 0.04f)
        {
            // The dark core uses the rings at 88%. Side panels cover angles 0.04π to aEnd × π,
            // then nT top plates are added, one per equal slice of the t range.
            k.Loft(MP.Dark, 10, Scale(rings, 0.88f));
            // Colour b where (i + j) mod 3 is 1, a elsewhere. The fixed seed 37 gives every skull
            // the same panel pattern for a given ring count.
            k.Panels(rings, nT, nA, Mathf.PI * 0.04f, Mathf.PI * aEnd, 0.03f, 0.98f,
                (i, j) => (i + j) % 3 == 1 ? look.b : look.a, H * 0.03f, 0.96f, skip, seed: 37);
            // Top plate i is centred at t = (i + 0.5) / nT with 0.9 / nT as its next argument,
            // alternating a and b. nT 4 gives centres 0.125, 0.375, 0.625 and 0.875.
            for (int i = 0; i < nT; i++)
                k.PanelAt(rings, (i + 0.5f) / nT, 0f, 0.9f / nT, 0.42f, i % 2 == 0 ? look.a : look.b, H * 0.034f, 0.96f, shape: 3);
        }

        /// <summary>Two mirrored eye bars on the face. With a lidded look the bars are pushed out, set in a dark socket and capped with a lid plate.</summary>
        static void Eyes(Kit k, Vector3 inner, Vector3 outer, float width, float H)
        {
            // The two eyes mirror inner and outer by negating X. Each bar runs from the inner to
            // the outer point.
            for (int s = -1; s <= 1; s += 2)
            {
                Vector3 a = V(s * inner.x, inner.y, inner.z), b = V(s * outer.x, outer.y, outer.z);
                // n leans out, up and forward. Its length is about 1.013, so it is normalized
                // before any distance is measured along it.
                Vector3 n = V(s * 0.7f, 0.42f, 0.6f);
                // With eyeLook set, the bar is moved out along the normalized n by H × eyeLift,
                // then gets a dark socket plate and a lid plate in eyeLook.a. H 1.3 with eyeLift
                // 0.11 moves the bar 0.143 out.
                if (eyeLook != null)
                {
                    Vector3 dn = n.normalized;
                    Vector3 push = dn * H * eyeLift;
                    a = a + push; b = b + push;
                    Vector3 mid = (a + b) * 0.5f;
                    Vector3 bar = b - a;
                    // The socket plate sits 0.01H behind the bar's midpoint, along the bar's
                    // direction, and spans 62% of the bar length.
                    k.Plate(MP.Dark, mid - dn * H * 0.01f, dn, bar, width * 2.2f, bar.magnitude * 0.62f, thick: H * 0.03f, shape: 3, bevel: 0.3f);
                    // The lid normal blends the eye normal with up at weight 0.9, so the lid tilts
                    // upward over the bar. It sits 0.09H higher and 0.02H further forward.
                    k.Plate(eyeLook.a, mid + V(0f, H * 0.09f, H * 0.02f) + dn * H * 0.02f, (dn + Vector3.up * 0.9f).normalized, bar, width * 1.4f, bar.magnitude * 0.66f, thick: H * 0.04f, shape: 4, bevel: 0.3f);
                    // The lidded bar uses 1.25 × width and floats 0.025H off the socket.
                    k.GlowBar(a + dn * H * 0.025f, b + dn * H * 0.025f, n, width * 1.25f, H * 0.03f);
                }
                else k.GlowBar(a, b, n, width, H * 0.03f);
            }
        }

        /// <summary>Dark jaw loft under the skull with upper and lower teeth along both sides.</summary>
        static void Jaw(Kit k, float H, float zBack, float zFront, float y, float width, int teeth)
        {
            // Three rings run from zBack to zFront at height y. The middle ring dips 0.04H and the
            // front ring narrows to 58% of the width.
            k.Loft(MP.Dark, 8, new[] { new Ring(V(0, y, zBack), width, H * 0.1f, p: 2.6f),
                                       new Ring(V(0, y - H * 0.04f, (zBack + zFront) * 0.5f), width * 0.88f, H * 0.075f, p: 2.6f),
                                       new Ring(V(0, y, zFront), width * 0.58f, H * 0.05f, p: 2.6f) });
            // teeth per side, each with an upper and a lower tooth. teeth 0 draws only the loft.
            for (int s = -1; s <= 1; s += 2)
                for (int i = 0; i < teeth; i++)
                {
                    // Max(1, teeth - 1) avoids dividing by zero when teeth is 1, which puts that
                    // tooth at t = 0. teeth 5 gives t = 0, 0.25, 0.5, 0.75, 1.
                    float t = i / Mathf.Max(1f, teeth - 1f);
                    // Teeth fill the front 58% of the jaw, from 42% of the way forward to 0.03H
                    // short of zFront, and move inward from 78% to 46% of the width.
                    float z = Mathf.Lerp(zBack + (zFront - zBack) * 0.42f, zFront - H * 0.03f, t);
                    float x = s * width * Mathf.Lerp(0.78f, 0.46f, t);
                    // Tooth height rises from 0.11H to 0.13H, except the last tooth, which reaches
                    // 0.2H.
                    float h = H * Mathf.Lerp(0.11f, i == teeth - 1 ? 0.2f : 0.13f, t);
                    k.Claw(MP.Bone, V(x, y + H * 0.05f, z), Vector3.up, Vector3.zero, h, H * 0.028f, curl: 0f, sides: 4, segs: 2);
                    // Upper teeth start 0.2H above the jaw line, 0.03H further forward and 6%
                    // further out than the lower ones, and point down.
                    k.Claw(MP.Bone, V(x * 1.06f, y + H * 0.2f, z + H * 0.03f), Vector3.down, Vector3.zero, h, H * 0.028f, curl: 0f, sides: 4, segs: 2);
                }
        }

        /// <summary>Deer: short muzzle with bone antlers whose tines end in glowing tips.</summary>
        static void HeadDeer(Kit k, float H, Look l)
        {
            Ring[] rings =
            {
                new Ring(V(0, H * 0.08f, -H * 0.2f), H * 0.3f, H * 0.3f, p: 3f), new Ring(V(0, H * 0.12f, H * 0.12f), H * 0.36f, H * 0.34f, p: 3f),
                new Ring(V(0, H * 0.04f, H * 0.45f), H * 0.26f, H * 0.25f, p: 3f), new Ring(V(0, -H * 0.06f, H * 0.8f), H * 0.17f, H * 0.16f, p: 3f),
                new Ring(V(0, -H * 0.1f, H * 1.05f), H * 0.11f, H * 0.1f, p: 3f)
            };
            // A new Look carrying only a and b is passed. Skull reads just those two fields, so
            // the result is the same as passing l.
            Skull(k, rings, new Look { a = l.a, b = l.b }, H, 4, 3);
            k.Cyl(MP.Dark, V(0, -H * 0.09f, H * 1.03f), V(0, -H * 0.11f, H * 1.12f), H * 0.08f, H * 0.06f, 6, true);
            // teeth 0 gives a toothless jaw loft.
            Jaw(k, H, H * 0.25f, H * 0.98f, -H * 0.24f, H * 0.16f, teeth: 0);
            Eyes(k, V(H * 0.13f, H * 0.2f, H * 0.42f), V(H * 0.3f, H * 0.28f, H * 0.22f), H * 0.045f, H);
            for (int s = -1; s <= 1; s += 2)
            {
                k.Plate(l.b, V(s * H * 0.42f, H * 0.36f, -H * 0.08f), V(0, 0.35f, 1f), V(s, 0.45f, -0.1f), H * 0.1f, H * 0.24f, thick: H * 0.035f, shape: 4, bevel: 0.2f);
                // Each antler starts at b, 0.17H out and 0.4H up. p1 lies 0.72H along an outward,
                // upward and backward sweep, and p2 a further 0.68H up and back.
                Vector3 b = V(s * H * 0.17f, H * 0.4f, -H * 0.04f);
                Vector3 p1 = b + V(s * 0.8f, 0.75f, -0.3f).normalized * H * 0.72f; // main beam, swept out then back
                Vector3 p2 = p1 + V(s * 0.35f, 0.9f, -0.5f).normalized * H * 0.68f;
                k.Cyl(MP.Bone, b, p1, H * 0.07f, H * 0.052f, 6, true);
                k.Cyl(MP.Bone, p1, p2, H * 0.052f, H * 0.036f, 6, true);
                k.Joint(p1, V(s, 0, 0), H * 0.06f, H * 0.05f, MP.Bone); // beam junction
                // Four tines: halfway along the lower beam, at p1, 60% up the upper beam, and at
                // p2 continuing the beam. Their lengths run from 0.48H to 0.26H.
                Vector3[] at = { Vector3.Lerp(b, p1, 0.55f), p1, Vector3.Lerp(p1, p2, 0.6f), p2 };
                Vector3[] dirs = { V(s * 0.15f, 0.5f, 0.85f), V(s * 0.75f, 0.65f, 0.3f), V(s * 0.1f, 0.7f, 0.7f), (p2 - p1).normalized };
                float[] lens = { 0.48f, 0.44f, 0.36f, 0.26f };
                for (int i = 0; i < at.Length; i++)
                {
                    Vector3 d = dirs[i].normalized;
                    k.Claw(MP.Bone, at[i], d, Vector3.zero, H * lens[i], H * 0.032f, curl: 0f, 5, 2);       // tine with a glowing tip
                    // The glow tip starts 72% along its tine and is about a third of the tine's
                    // length.
                    k.Claw(MP.Glow, at[i] + d * H * lens[i] * 0.72f, d, Vector3.zero, H * lens[i] * 0.34f, H * 0.02f, curl: 0f, 4, 2);
                }
            }
        }

        /// <summary>Polished wolf: faceted muzzle plates, flared ears, glowing eye bars and fangs.</summary>
        static void HeadWolfSculpted(Kit k, float H, Look l)
        {
            Ring[] rings =
            {
                new Ring(V(0, H * 0.08f, -H * 0.25f), H * 0.34f, H * 0.32f, p: 2.4f), new Ring(V(0, H * 0.12f, H * 0.12f), H * 0.38f, H * 0.34f, p: 2.4f),
                new Ring(V(0, H * 0.04f, H * 0.48f), H * 0.26f, H * 0.24f, p: 2.4f), new Ring(V(0, -H * 0.04f, H * 0.85f), H * 0.17f, H * 0.15f, p: 2.4f),
                new Ring(V(0, -H * 0.08f, H * 1.2f), H * 0.11f, H * 0.09f, p: 2.4f)
            };
            // Unlike Skull, the full-size rings are lofted in dark, and all colour comes from
            // separately placed plates.
            k.Loft(MP.Dark, 12, rings);
            // ins is the base plate thickness, 0.045H. Thinner plates use 0.8 to 0.9 of it, and
            // the ears up to 1.8.
            float ins = H * 0.045f;
            k.Plate(l.b, V(0, H * 0.41f, H * 0.08f), V(0, 1f, 0.15f), V(0, 0.1f, 1f), H * 0.23f, H * 0.26f, thick: ins * 1.2f, shape: 0, bevel: 0.3f);
            k.Plate(l.b, V(0, H * 0.25f, H * 0.62f), V(0, 1f, 0.35f), V(0, -0.2f, 1f), H * 0.1f, H * 0.3f, thick: ins, shape: 3, bevel: 0.3f);
            k.Plate(l.a, V(0, H * 0.37f, -H * 0.2f), V(0, 1f, -0.25f), V(0, 0f, 1f), H * 0.19f, H * 0.13f, thick: ins, shape: 0, bevel: 0.3f);
            k.Plate(l.a, V(0, H * 0.09f, H * 1f), V(0, 1f, 0.3f), V(0, -0.15f, 1f), H * 0.08f, H * 0.2f, thick: ins * 0.9f, shape: 4, bevel: 0.35f);
            // Nose tip: a short dark loft just ahead of the last skull ring.
            k.Loft(MP.Dark, 8, new[] { new Ring(V(0, -H * 0.02f, H * 1.18f), H * 0.08f, H * 0.06f, p: 3f), new Ring(V(0, -H * 0.04f, H * 1.3f), H * 0.06f, H * 0.045f, p: 3f) });
            for (int s = -1; s <= 1; s += 2)
            {
                // nrm is the eye normal. Both bar ends are pushed 0.035H along it, and the brow
                // plate sits 0.09H above their midpoint.
                Vector3 nrm = V(s * 0.6f, 0.45f, 0.65f).normalized;
                Vector3 pa = V(s * H * 0.11f, H * 0.2f, H * 0.6f) + nrm * H * 0.035f, pb = V(s * H * 0.25f, H * 0.24f, H * 0.38f) + nrm * H * 0.035f;
                k.GlowBar(pa, pb, nrm, H * 0.03f, H * 0.03f);
                k.Plate(l.a, (pa + pb) * 0.5f + V(0, H * 0.09f, H * 0.03f), V(s * 0.35f, 0.85f, 0.45f), V(s * 0.85f, 0.25f, -0.6f),
                    H * 0.065f, H * 0.17f, thick: ins, shape: 4, bevel: 0.35f);
                // flaring ear + dark inner face
                k.Plate(l.b, V(s * H * 0.22f, H * 0.66f, -H * 0.06f), V(s * 0.7f, 0.1f, -0.7f), V(s * 0.12f, 1, -0.15f), H * 0.14f, H * 0.33f, thick: ins * 1.8f, shape: 4, bevel: 0.3f);
                // The dark inner ear faces the opposite way to the outer ear and sits 0.04H
                // further forward.
                k.Plate(MP.Dark, V(s * H * 0.19f, H * 0.64f, -H * 0.02f), V(-s * 0.7f, 0.1f, 0.7f), V(s * 0.12f, 1, -0.15f), H * 0.1f, H * 0.26f, thick: ins * 1.2f, shape: 4, bevel: 0.3f);
                // ear base facet and side panels along the cheek and muzzle
                k.Plate(l.a, V(s * H * 0.27f, H * 0.5f, -H * 0.03f), V(s * 0.8f, 0.1f, -0.5f), V(s * 0.12f, 1, -0.15f), H * 0.07f, H * 0.13f, thick: ins, shape: 4, bevel: 0.3f);
                k.Plate(l.a, V(s * H * 0.34f, H * 0.04f, H * 0.24f), V(s, 0.05f, 0.15f), V(0, 0.2f, -1f), H * 0.12f, H * 0.23f, thick: ins, shape: 4, bevel: 0.35f);
                k.Plate(l.a, V(s * H * 0.22f, H * 0f, H * 0.66f), V(s, -0.05f, 0.3f), V(0, 0.15f, -1f), H * 0.08f, H * 0.21f, thick: ins, shape: 4, bevel: 0.35f);
                k.Plate(l.b, V(s * H * 0.15f, H * 0.05f, H * 0.92f), V(s * 0.85f, 0.4f, 0.3f), V(0, -0.1f, 1f), H * 0.065f, H * 0.18f, thick: ins * 0.9f, shape: 3, bevel: 0.35f);
                // cheek plate, lip plates, jaw hinge and fang
                k.Plate(l.b, V(s * H * 0.31f, H * 0.2f, H * 0.04f), V(s, 0.4f, 0), V(0, 0.1f, 1f), H * 0.11f, H * 0.16f, thick: ins, shape: 0, bevel: 0.3f);
                k.Plate(l.a, V(s * H * 0.14f, -H * 0.09f, H * 0.92f), V(s * 0.85f, 0f, 0.5f), V(0, -0.1f, 1f), H * 0.07f, H * 0.24f, thick: ins * 0.9f, shape: 3, bevel: 0.35f);
                k.Plate(l.a, V(s * H * 0.13f, -H * 0.3f, H * 0.72f), V(s, -0.3f, 0.1f), V(0, 0f, 1f), H * 0.06f, H * 0.3f, thick: ins * 0.8f, shape: 3, bevel: 0.3f);
                k.Joint(V(s * H * 0.3f, -H * 0.17f, H * 0.1f), V(s, 0, 0), H * 0.1f, H * 0.05f, MP.Metal);
                // The fang hangs down near the front of the muzzle, 0.21H long.
                k.Claw(MP.Bone, V(s * H * 0.09f, -H * 0.13f, H * 1.08f), V(s * 0.05f, -1f, 0.12f), Vector3.back, H * 0.21f, H * 0.035f, 0.1f, sides: 5, segs: 3);
            }
            // This jaw reaches 1.12H with five teeth per side, behind the fangs drawn in the loop.
            Jaw(k, H, H * 0.2f, H * 1.12f, -H * 0.26f, H * 0.17f, teeth: 5);
        }

        /// <summary>Plain wolf: long head with a nose plate, tall ears and cheek plates.</summary>
        static void HeadWolf(Kit k, float H, Look l)
        {
            Ring[] rings =
            {
                new Ring(V(0, H * 0.1f, -H * 0.2f), H * 0.34f, H * 0.32f, p: 3f), new Ring(V(0, H * 0.14f, H * 0.15f), H * 0.44f, H * 0.4f, p: 3f),
                new Ring(V(0, H * 0.1f, H * 0.45f), H * 0.36f, H * 0.32f, p: 3f), new Ring(V(0, -H * 0.04f, H * 0.62f), H * 0.24f, H * 0.19f, p: 3f),
                new Ring(V(0, -H * 0.08f, H * 1.05f), H * 0.14f, H * 0.11f, p: 3f)
            };
            // The plain wolf uses Skull, so its colour pattern comes from the panel grid instead
            // of hand-placed plates.
            Skull(k, rings, new Look { a = l.a, b = l.b }, H, 4, 3);
            // The nose plate faces up and slightly forward along the top of the muzzle.
            k.Plate(l.b, V(0, H * 0.17f, H * 0.82f), V(0, 1f, 0.2f), Vector3.forward, H * 0.13f, H * 0.24f, thick: H * 0.03f, shape: 4, bevel: 0.2f);
            // Nose tip, jaw and eyes
            k.Cyl(MP.Dark, V(0, -H * 0.06f, H * 1.03f), V(0, -H * 0.08f, H * 1.12f), H * 0.09f, H * 0.065f, 6, true);
            Jaw(k, H, H * 0.2f, H * 0.95f, -H * 0.27f, H * 0.2f, teeth: 4);
            // DrawHead never sets eyeLook for a Wolf head, so these are plain bars.
            Eyes(k, V(H * 0.14f, H * 0.24f, H * 0.6f), V(H * 0.33f, H * 0.34f, H * 0.38f), H * 0.05f, H);
            for (int s = -1; s <= 1; s += 2)
            {
                // Ear plates face forward. A dark inner plate 0.06H behind each one faces
                // backward.
                k.Plate(l.b, V(s * H * 0.3f, H * 0.74f, -H * 0.04f), V(s * 0.25f, 0.1f, 1f), V(s * 0.15f, 1, -0.25f), H * 0.19f, H * 0.36f, thick: H * 0.04f, shape: 4, bevel: 0.2f);
                k.Plate(MP.Dark, V(s * H * 0.3f, H * 0.7f, -H * 0.1f), V(s * 0.25f, 0.1f, -1f), V(s * 0.15f, 1, -0.25f), H * 0.12f, H * 0.26f, thick: H * 0.03f, shape: 4, bevel: 0.2f);
                // The cheek plate sits low on the side of the skull, 0.36H out, facing outward and
                // slightly down.
                k.Plate(l.a, V(s * H * 0.36f, -H * 0.1f, H * 0.3f), V(s, -0.3f, 0.12f), V(0, 0.1f, 1f), H * 0.2f, H * 0.3f, thick: H * 0.04f, shape: 1, bevel: 0.2f);
                k.Joint(V(s * H * 0.36f, -H * 0.16f, -H * 0.02f), V(s, 0, 0), H * 0.13f, H * 0.06f, MP.Metal);
            }
        }

        /// <summary>Polished lion (and, without the mane, the polished cat): faceted muzzle plates, lidded glowing eyes,
        /// fangs, a chin plate and the mane collar or ears and nape plate.</summary>
        static void HeadLionSculpted(Kit k, float H, Look l, bool mane = true)
        {
            Ring[] rings =
            {
                new Ring(V(0, H * 0.05f, -H * 0.25f), H * 0.36f, H * 0.34f, p: 2.4f), new Ring(V(0, H * 0.1f, H * 0.15f), H * 0.4f, H * 0.36f, p: 2.4f),
                new Ring(V(0, H * 0.02f, H * 0.55f), H * 0.3f, H * 0.28f, p: 2.4f), new Ring(V(0, -H * 0.08f, H * 0.9f), H * 0.2f, H * 0.18f, p: 2.4f),
                new Ring(V(0, -H * 0.12f, H * 1.08f), H * 0.14f, H * 0.12f, p: 2.4f)
            };
            // As in the sculpted wolf, the rings are lofted full size in dark, and colour comes
            // from the plates.
            k.Loft(MP.Dark, 12, rings);
            float ins = H * 0.045f;
            k.Plate(l.b, V(0, H * 0.43f, H * 0.12f), V(0, 1f, 0.2f), V(0, 0.15f, 1f), H * 0.25f, H * 0.27f, thick: ins * 1.2f, shape: 0, bevel: 0.3f);
            k.Plate(l.a, V(0, H * 0.33f, H * 0.5f), V(0, 1f, 0.5f), V(0, -0.3f, 1f), H * 0.12f, H * 0.2f, thick: ins, shape: 4, bevel: 0.35f);
            k.Plate(l.b, V(0, H * 0.13f, H * 0.86f), V(0, 1f, 0.6f), V(0, -0.45f, 1f), H * 0.085f, H * 0.18f, thick: ins * 0.9f, shape: 3, bevel: 0.3f);
            // Nose: a dark loft with a smaller metal loft over its tip.
            k.Loft(MP.Dark, 8, new[] { new Ring(V(0, -H * 0.02f, H * 1.04f), H * 0.1f, H * 0.07f, p: 3f), new Ring(V(0, -H * 0.05f, H * 1.17f), H * 0.075f, H * 0.05f, p: 3f) });
            k.Loft(MP.Metal, 6, new[] { new Ring(V(0, H * 0.01f, H * 1.14f), H * 0.05f, H * 0.03f, p: 3f), new Ring(V(0, -H * 0.01f, H * 1.19f), H * 0.035f, H * 0.02f, p: 3f) });
            for (int s = -1; s <= 1; s += 2)
            {
                Vector3 nrm = V(s * 0.6f, 0.45f, 0.65f).normalized;
                Vector3 pa = V(s * H * 0.12f, H * 0.21f, H * 0.69f) + nrm * H * 0.035f, pb = V(s * H * 0.28f, H * 0.23f, H * 0.5f) + nrm * H * 0.035f;
                // Eye glow is drawn here directly, 0.035H along nrm, instead of through Eyes.
                k.GlowBar(pa, pb, nrm, H * 0.032f, H * 0.03f);
                k.Plate(l.a, (pa + pb) * 0.5f + V(0, H * 0.1f, H * 0.03f), V(s * 0.35f, 0.85f, 0.5f), V(s * 0.85f, 0.3f, -0.55f),
                    H * 0.075f, H * 0.19f, thick: ins * 1.1f, shape: 4, bevel: 0.35f);
                k.Plate(l.a, V(s * H * 0.29f, H * 0.3f, H * 0.16f), V(s * 0.7f, 0.7f, 0.1f), V(0, 0.15f, 1f), H * 0.13f, H * 0.19f, thick: ins, shape: 0, bevel: 0.3f);
                k.Plate(l.b, V(s * H * 0.37f, H * 0.04f, H * 0.28f), V(s, 0.1f, 0.12f), V(0, 0.3f, -1f), H * 0.13f, H * 0.24f, thick: ins, shape: 4, bevel: 0.35f);
                k.Plate(l.a, V(s * H * 0.3f, -H * 0.02f, H * 0.6f), V(s, -0.05f, 0.4f), V(0, 0.25f, -1f), H * 0.1f, H * 0.21f, thick: ins, shape: 4, bevel: 0.35f);
                // lip facet and fangs
                k.Plate(MP.Bone, V(s * H * 0.13f, -H * 0.11f, H * 0.97f), V(s * 0.75f, 0.05f, 0.65f), V(0, -0.2f, 1f),
                    H * 0.085f, H * 0.12f, thick: ins * 0.8f, shape: 3, bevel: 0.4f);
                // An upper fang hangs down and a shorter lower fang points up, both in bone.
                k.Claw(MP.Bone, V(s * H * 0.12f, -H * 0.21f, H * 1.0f), V(s * 0.06f, -1f, 0.15f), Vector3.back, H * 0.29f, H * 0.045f, 0.12f, sides: 6, segs: 4);
                k.Claw(MP.Bone, V(s * H * 0.1f, -H * 0.38f, H * 0.95f), V(0f, 1f, 0.15f), Vector3.back, H * 0.14f, H * 0.032f, 0.1f, sides: 5, segs: 3);
                k.Plate(l.a, V(s * H * 0.2f, H * 0.06f, H * 0.84f), V(s * 0.8f, 0.45f, 0.35f), V(0, -0.2f, 1f), H * 0.09f, H * 0.19f, thick: ins, shape: 3, bevel: 0.35f);
                k.Plate(l.b, V(s * H * 0.32f, H * 0.17f, H * 0.4f), V(s * 0.85f, 0.5f, 0.15f), V(0, 0.1f, 1f), H * 0.1f, H * 0.15f, thick: ins, shape: 0, bevel: 0.3f);
                k.Plate(l.a, V(s * H * 0.19f, -H * 0.37f, H * 0.62f), V(s, -0.3f, 0.1f), V(0, 0f, 1f), H * 0.075f, H * 0.25f, thick: ins * 0.9f, shape: 4, bevel: 0.3f);
                k.Joint(V(s * H * 0.32f, -H * 0.2f, H * 0.12f), V(s, 0, 0), H * 0.11f, H * 0.05f, MP.Metal);
            }
            // This jaw sits lower (-0.38H) than the wolf's, with a chin plate below it at -0.46H.
            Jaw(k, H, H * 0.28f, H * 1.04f, -H * 0.38f, H * 0.21f, teeth: 3);
            k.Plate(l.a, V(0, -H * 0.46f, H * 0.72f), V(0, -1f, 0.25f), V(0, 0f, 1f), H * 0.13f, H * 0.22f, thick: ins, shape: 4, bevel: 0.35f);
            // The collar receives the head's own look, so its colours and row shapes follow the
            // polished flag.
            if (mane) ManeCollar(k, H, l);
            else
            { // mane-less cat head: a nape plate, ears with dark inner faces and side plates
                // The nape plate sits behind the crown and faces up and slightly back.
                k.Plate(l.a, V(0, H * 0.36f, -H * 0.22f), V(0, 1f, -0.3f), V(0, 0f, 1f), H * 0.22f, H * 0.14f, thick: ins, shape: 0, bevel: 0.3f);
                for (int s = -1; s <= 1; s += 2)
                {
                    k.Plate(l.b, V(s * H * 0.26f, H * 0.56f, -H * 0.02f), V(s * 0.6f, 0.15f, -0.75f), V(s * 0.2f, 1, -0.1f), H * 0.13f, H * 0.2f, thick: ins * 1.6f, shape: 4, bevel: 0.3f);
                    // Inner ear plate, facing inward and forward, 0.04H ahead of the outer one.
                    k.Plate(MP.Dark, V(s * H * 0.24f, H * 0.54f, H * 0.02f), V(-s * 0.6f, 0.15f, 0.75f), V(s * 0.2f, 1, -0.1f), H * 0.09f, H * 0.14f, thick: ins, shape: 4, bevel: 0.3f);
                    k.Plate(l.a, V(s * H * 0.4f, H * 0.12f, -H * 0.12f), V(s, 0.25f, -0.2f), V(0, 0.2f, -1f), H * 0.12f, H * 0.2f, thick: ins, shape: 4, bevel: 0.35f);
                }
            }
        }

        /// <summary>Plain lion: broad skull, nose plate, jaw and the mane collar; the polished variant adds fangs and lidded eye plates.</summary>
        static void HeadLion(Kit k, float H, Look l)
        {
            Ring[] rings =
            {
                new Ring(V(0, H * 0.04f, -H * 0.2f), H * 0.38f, H * 0.34f, p: 3f), new Ring(V(0, H * 0.1f, H * 0.2f), H * 0.47f, H * 0.4f, p: 3f),
                new Ring(V(0, H * 0.02f, H * 0.62f), H * 0.38f, H * 0.32f, p: 3f), new Ring(V(0, -H * 0.1f, H * 1.08f), H * 0.25f, H * 0.2f, p: 3f)
            };
            // Skull receives l directly. It reads only a and b.
            Skull(k, rings, l, H, 3, 3);
            k.Plate(l.b, V(0, H * 0.13f, H * 1.05f), V(0, 0.75f, 0.7f), Vector3.forward, H * 0.13f, H * 0.3f, thick: H * 0.03f, shape: 4, bevel: 0.2f);
            if (l.polished)
            {
                k.Loft(MP.Dark, 8, new[] { new Ring(V(0, -H * 0.12f, H * 0.92f), H * 0.21f, H * 0.15f, p: 3f), new Ring(V(0, -H * 0.15f, H * 1.2f), H * 0.15f, H * 0.1f, p: 3f) });
                k.Loft(MP.Metal, 6, new[] { new Ring(V(0, -H * 0.04f, H * 1.16f), H * 0.09f, H * 0.05f, p: 3f), new Ring(V(0, -H * 0.06f, H * 1.24f), H * 0.06f, H * 0.035f, p: 3f) });
                for (int s = -1; s <= 1; s += 2)
                {
                    k.Claw(MP.Bone, V(s * H * 0.12f, -H * 0.2f, H * 1.06f), V(s * 0.08f, -1f, 0.18f), Vector3.back, H * 0.3f, H * 0.045f, 0.12f, sides: 6, segs: 4);
                    k.Claw(MP.Bone, V(s * H * 0.1f, -H * 0.4f, H * 0.98f), V(0f, 1f, 0.15f), Vector3.back, H * 0.15f, H * 0.032f, 0.1f, sides: 5, segs: 3);
                }
            }
            else
                k.Loft(MP.Bone, 8, new[] { new Ring(V(0, -H * 0.14f, H * 0.95f), H * 0.2f, H * 0.14f, p: 3f), new Ring(V(0, -H * 0.17f, H * 1.22f), H * 0.14f, H * 0.09f, p: 3f) });
            // The jaw reaches 1.08H with three teeth per side.
            Jaw(k, H, H * 0.3f, H * 1.08f, -H * 0.34f, H * 0.23f, teeth: 3);
            if (l.polished)
            {
                Vector3 lift = V(0.7f, 0.42f, 0.6f).normalized * H * 0.11f;
                for (int s = -1; s <= 1; s += 2)
                {
                    Vector3 off = V(s * lift.x, lift.y, lift.z);
                    Vector3 ea = V(s * H * 0.15f, H * 0.21f, H * 0.84f) + off, eb = V(s * H * 0.36f, H * 0.31f, H * 0.56f) + off;
                    Vector3 n = V(s * 0.7f, 0.42f, 0.6f).normalized;
                    Vector3 mid = (ea + eb) * 0.5f;
                    k.Plate(MP.Dark, mid + n * H * 0.005f, n, eb - ea, H * 0.1f, (eb - ea).magnitude * 0.62f, thick: H * 0.03f, shape: 3, bevel: 0.3f);
                    k.Plate(l.b, mid + V(0, H * 0.11f, H * 0.02f) + n * H * 0.03f, (n + Vector3.up * 0.9f).normalized, eb - ea, H * 0.07f, (eb - ea).magnitude * 0.66f, thick: H * 0.04f, shape: 4, bevel: 0.3f);
                    k.Plate(l.b, V(s * H * 0.24f, -H * 0.1f, H * 0.92f), V(s, 0.15f, 0.25f), V(0, -0.15f, 1f), H * 0.07f, H * 0.2f, thick: H * 0.035f, shape: 4, bevel: 0.3f);
                    k.Plate(l.a, V(s * H * 0.36f, -H * 0.16f, H * 0.6f), V(s, -0.2f, 0.25f), V(0, 0.35f, -1f), H * 0.12f, H * 0.26f, thick: H * 0.04f, shape: 4, bevel: 0.3f);
                }
                Vector3 sink = V(0.7f, 0.42f, 0.6f).normalized * H * 0.03f;
                Eyes(k, V(H * 0.15f, H * 0.21f, H * 0.84f) + lift + sink, V(H * 0.36f, H * 0.31f, H * 0.56f) + lift + sink, H * 0.07f, H);
            }
            else Eyes(k, V(H * 0.14f, H * 0.2f, H * 0.82f), V(H * 0.34f, H * 0.3f, H * 0.54f), H * 0.055f, H);
            // ManeCollar swaps the kit matrix to identity while it draws and restores it
            // afterwards, so the collar does not take the Lion head scale set in DrawHead.
            ManeCollar(k, H, l);
            // One metal jaw joint per side, 0.4H out and below the eyes.
            for (int s = -1; s <= 1; s += 2)
                k.Joint(V(s * H * 0.4f, -H * 0.2f, H * 0.04f), V(s, 0, 0), H * 0.12f, H * 0.05f, MP.Metal);
        }

        /// <summary>Raptor: long tapered skull with a toothed jaw and a spine crest; polished raptors add glow lines, side plates and fangs.</summary>
        static void HeadRaptor(Kit k, float H, Look l)
        {
            // Long raptor skull: braincase running into an elongated snout
            Ring[] rings =
            {
                new Ring(V(0, H * 0.08f, -H * 0.2f), H * 0.26f, H * 0.24f, p: 3f), new Ring(V(0, H * 0.14f, H * 0.28f), H * 0.34f, H * 0.28f, p: 3f),
                new Ring(V(0, H * 0.06f, H * 0.72f), H * 0.22f, H * 0.2f, p: 3f), new Ring(V(0, -H * 0.02f, H * 1.24f), H * 0.15f, H * 0.11f, p: 3f),
                new Ring(V(0, -H * 0.1f, H * 1.62f), H * 0.05f, H * 0.04f, p: 3f)
            };
            // Raptor skulls use a narrower side-panel arc (up to 0.62π) and skip 0.05.
            Skull(k, rings, l, H, 4, 2, aEnd: 0.62f, skip: 0.05f);
            // Six teeth per side along a jaw reaching 1.42H.
            Jaw(k, H, H * 0.2f, H * 1.42f, -H * 0.26f, H * 0.17f, teeth: 6);
            // Eyes here use an eyeLift of 0.03 when lidded, set in DrawHead for Raptor heads.
            Eyes(k, V(H * 0.14f, H * 0.28f, H * 0.68f), V(H * 0.28f, H * 0.34f, H * 0.34f), H * 0.05f, H);
            // Crest spines along the top of the head
            for (int i = 0; i < 4; i++)
                k.Claw(i % 2 == 0 ? l.a : MP.Accent, V(0, H * (0.34f - i * 0.02f), H * (0.42f - i * 0.28f)),
                    V(0, 1f, -0.7f), Vector3.back, H * (0.3f - i * 0.03f), H * 0.07f, curl: 0.3f, sides: 5, segs: 3);
            // The four crest spines above step back 0.28H and down 0.02H each, shrink by 0.03H
            // each, and alternate a and Accent. Unpolished raptors stop after them.
            if (!l.polished) return;
            for (int s = -1; s <= 1; s += 2)
            {
                // The glow line runs along the snout side, from 0.5H to 1.2H forward, narrowing
                // inward.
                k.GlowBar(V(s * H * 0.2f, H * 0.12f, H * 0.5f), V(s * H * 0.13f, H * 0.06f, H * 1.2f), V(s * 0.8f, 0.5f, 0.1f), H * 0.025f, H * 0.025f);
                k.Plate(l.a, V(s * H * 0.27f, H * 0.02f, H * 0.18f), V(s, 0.1f, 0.1f), V(0, 0.25f, -1f), H * 0.1f, H * 0.22f, thick: H * 0.04f, shape: 4, bevel: 0.35f);
                k.Plate(MP.Dark, V(s * H * 0.16f, -H * 0.2f, H * 0.7f), V(s, -0.25f, 0.05f), V(0, 0f, 1f), H * 0.05f, H * 0.42f, thick: H * 0.03f, shape: 3, bevel: 0.3f);
                // Small bone fangs near the snout tip, 0.2H long.
                k.Claw(MP.Bone, V(s * H * 0.07f, -H * 0.08f, H * 1.38f), V(s * 0.05f, -1f, 0.15f), Vector3.back, H * 0.2f, H * 0.03f, 0.1f, segs: 3);
                k.Joint(V(s * H * 0.24f, -H * 0.12f, H * 0.05f), V(s, 0, 0), H * 0.09f, H * 0.045f, MP.Metal);
            }
        }

        /// <summary>Rhino: low-slung skull with a metal jaw block, two bone horns raked forward over the snout and small eyes.</summary>
        static void HeadRhino(Kit k, float H, Look l)
        {
            Ring[] rings =
            {
                new Ring(V(0, H * 0.14f, -H * 0.22f), H * 0.4f, H * 0.34f, p: 3.4f), new Ring(V(0, H * 0.13f, H * 0.2f), H * 0.42f, H * 0.36f, p: 3.4f),
                new Ring(V(0, -H * 0.02f, H * 0.64f), H * 0.34f, H * 0.3f, p: 3.4f), new Ring(V(0, -H * 0.16f, H * 1.12f), H * 0.28f, H * 0.2f, p: 3.4f)
            };
            // The positional 0.8f is aEnd, and skip is 0, so the full grid is kept.
            Skull(k, rings, l, H, 3, 3, 0.8f, skip: 0f);
            // The metal jaw block hangs below the last skull ring, from 1.1H to 1.28H.
            k.Loft(MP.Metal, 8, new[] { new Ring(V(0, -H * 0.16f, H * 1.1f), H * 0.26f, H * 0.17f, p: 3f), // jaw block below the muzzle
                                        new Ring(V(0, -H * 0.2f, H * 1.28f), H * 0.18f, H * 0.1f, p: 3f) });
            // The larger horn is rooted on the snout at 1.0H, 0.95H long with 8 sides and 6
            // segments. The smaller horn sits behind it at 0.55H and is 0.42H long.
            k.Claw(MP.Bone, V(0, H * 0.06f, H * 1f), V(0, 1f, 0.62f), V(0, 0.5f, -0.5f), H * 0.95f, H * 0.17f, 0.25f, sides: 8, segs: 6);
            k.Claw(MP.Bone, V(0, H * 0.3f, H * 0.55f), V(0, 1f, 0.3f), V(0, 0.3f, -0.4f), H * 0.42f, H * 0.11f, 0.2f, sides: 7, segs: 5);
            Eyes(k, V(H * 0.17f, H * 0.2f, H * 0.68f), V(H * 0.37f, H * 0.28f, H * 0.34f), H * 0.05f, H);
            for (int s = -1; s <= 1; s += 2)
            {
                // The ear plates sit high (0.6H) behind the skull, facing mostly forward.
                k.Plate(l.a, V(s * H * 0.3f, H * 0.6f, -H * 0.12f), V(s * 0.4f, 0, 0.9f), V(s * 0.18f, 1, -0.2f), H * 0.12f, H * 0.28f, thick: H * 0.03f, shape: 4, bevel: 0.2f);
                k.Plate(l.b, V(s * H * 0.34f, -H * 0.02f, H * 0.5f), V(s, 0.28f, 0.1f), V(0, 0.2f, 1f), H * 0.16f, H * 0.26f, thick: H * 0.035f, shape: 1, bevel: 0.2f);
            }
        }

        /// <summary>Bull: broad skull with a metal muzzle block and two dark horns with glowing edges.</summary>
        static void HeadBull(Kit k, float H, Look l)
        {
            Ring[] rings =
            {
                new Ring(V(0, H * 0.12f, -H * 0.24f), H * 0.44f, H * 0.34f, p: 3.2f), new Ring(V(0, H * 0.12f, H * 0.18f), H * 0.46f, H * 0.36f, p: 3.2f),
                new Ring(V(0, -H * 0.04f, H * 0.68f), H * 0.34f, H * 0.3f, p: 3.2f), new Ring(V(0, -H * 0.2f, H * 1.12f), H * 0.25f, H * 0.17f, p: 3.2f)
            };
            // The positional 0.82f is aEnd, and skip is 0.
            Skull(k, rings, l, H, 3, 3, 0.82f, skip: 0f);
            // Metal muzzle block
            k.Loft(MP.Metal, 8, new[] { new Ring(V(0, -H * 0.2f, H * 1.08f), H * 0.25f, H * 0.15f, p: 3f), new Ring(V(0, -H * 0.22f, H * 1.25f), H * 0.2f, H * 0.11f, p: 3f) });
            // Bull eyes use the widest bar of the heads that call Eyes, 0.06H.
            Eyes(k, V(H * 0.14f, H * 0.2f, H * 0.72f), V(H * 0.38f, H * 0.3f, H * 0.36f), H * 0.06f, H);
            for (int s = -1; s <= 1; s += 2)
            {
                // Each horn root is a metal cylinder reaching from 0.36H to 0.6H out. The dark
                // horn and a thinner glow claw start at its end; the glow claw is 0.11H further
                // forward and slightly longer.
                k.Cyl(MP.Metal, V(s * H * 0.36f, H * 0.3f, 0), V(s * H * 0.6f, H * 0.36f, 0), H * 0.17f, H * 0.14f, 10, true); // horn root
                k.Claw(MP.Dark, V(s * H * 0.58f, H * 0.36f, 0), V(s, 0.04f, 0.16f), V(0, 1f, 0.2f), H * 0.72f, H * 0.17f, 0.8f, sides: 8, segs: 7);
                k.Claw(MP.Glow, V(s * H * 0.58f, H * 0.36f, H * 0.11f), V(s, 0.04f, 0.16f), V(0, 1f, 0.2f), H * 0.74f, H * 0.07f, 0.8f, sides: 6, segs: 7);
                // A plate of colour a sits below each horn root, on the side of the skull.
                k.Plate(l.a, V(s * H * 0.5f, H * 0.04f, -H * 0.06f), V(s * 0.7f, -0.25f, 0.7f), V(s, 0.15f, -0.3f), H * 0.1f, H * 0.28f, thick: H * 0.03f, shape: 4, bevel: 0.2f);
            }
        }

        /// <summary>Plain cat: short skull with a small nose, ears with dark inner faces and cheek plates.</summary>
        static void HeadCat(Kit k, float H, Look l)
        {
            Ring[] rings =
            {
                new Ring(V(0, H * 0.08f, -H * 0.2f), H * 0.36f, H * 0.32f, p: 2.4f), new Ring(V(0, H * 0.12f, H * 0.16f), H * 0.44f, H * 0.38f, p: 2.4f),
                new Ring(V(0, H * 0.04f, H * 0.52f), H * 0.34f, H * 0.28f, p: 2.4f), new Ring(V(0, -H * 0.08f, H * 0.82f), H * 0.2f, H * 0.16f, p: 2.4f)
            };
            // The positional 0.78f is aEnd and 0f is skip.
            Skull(k, rings, l, H, 3, 3, 0.78f, 0f);
            k.Loft(MP.Dark, 6, new[] { new Ring(V(0, -H * 0.04f, H * 0.8f), H * 0.1f, H * 0.07f, p: 3f), new Ring(V(0, -H * 0.06f, H * 0.9f), H * 0.07f, H * 0.05f, p: 3f) });
            // A short jaw with two teeth per side.
            Jaw(k, H, H * 0.2f, H * 0.82f, -H * 0.28f, H * 0.18f, teeth: 2);
            Eyes(k, V(H * 0.13f, H * 0.2f, H * 0.62f), V(H * 0.33f, H * 0.28f, H * 0.42f), H * 0.055f, H);
            for (int s = -1; s <= 1; s += 2)
            {
                // The ear plates face forward. A dark inner plate 0.05H behind each one faces
                // backward.
                k.Plate(l.b, V(s * H * 0.27f, H * 0.5f, H * 0.02f), V(s * 0.3f, 0.1f, 1f), V(s * 0.25f, 1, -0.15f), H * 0.13f, H * 0.17f, thick: H * 0.035f, shape: 4, bevel: 0.2f);
                k.Plate(MP.Dark, V(s * H * 0.27f, H * 0.47f, -H * 0.03f), V(s * 0.3f, 0.1f, -1f), V(s * 0.25f, 1, -0.15f), H * 0.09f, H * 0.12f, thick: H * 0.03f, shape: 4, bevel: 0.2f);
                k.Plate(l.a, V(s * H * 0.36f, -H * 0.06f, H * 0.3f), V(s, -0.3f, 0.15f), V(0, 0.1f, 1f), H * 0.16f, H * 0.24f, thick: H * 0.035f, shape: 1, bevel: 0.2f);
                k.Joint(V(s * H * 0.38f, -H * 0.14f, -H * 0.02f), V(s, 0, 0), H * 0.12f, H * 0.05f, MP.Metal);
            }
        }

        /// <summary>
        /// Bird: small round skull with a metal upper beak over a dark lower beak, crest plates swept back over the head and
        /// cheek plates; polished birds add a longer glowing crest and glow lines along the beak.
        /// </summary>
        static void HeadBird(Kit k, float H, Look l)
        {
            Ring[] rings =
            {
                new Ring(V(0, H * 0.06f, -H * 0.2f), H * 0.26f, H * 0.27f, p: 2.3f),
                new Ring(V(0, H * 0.1f, H * 0.14f), H * 0.32f, H * 0.32f, p: 2.3f),
                new Ring(V(0, H * 0.04f, H * 0.42f), H * 0.22f, H * 0.21f, p: 2.3f)
            };
            // The positional 0.75f is aEnd. The side panels come in two rows.
            Skull(k, rings, l, H, 3, 2, 0.75f, skip: 0f);
            // Upper and lower beak
            k.Claw(MP.Metal, V(0, H * 0.06f, H * 0.4f), V(0, -0.05f, 1f), Vector3.down, H * 0.62f, H * 0.17f, 0.4f, 7, 6);
            // The lower beak starts 0.14H below the upper one and is shorter: 0.36H against 0.62H.
            k.Claw(MP.Dark, V(0, -H * 0.08f, H * 0.4f), V(0, -0.1f, 1f), Vector3.down, H * 0.36f, H * 0.11f, 0.15f, 6, 4);
            Eyes(k, V(H * 0.14f, H * 0.18f, H * 0.34f), V(H * 0.28f, H * 0.2f, H * 0.12f), H * 0.05f, H);
            // Three crest plates step back 0.16H and down 0.03H each. The middle one takes b.
            for (int i = 0; i < 3; i++)
                k.Plate(i == 1 ? l.b : l.a, V(0, H * (0.36f - i * 0.03f), -H * (0.12f + i * 0.16f)),
                    V(0.01f, 0.2f, -1f), new Vector3(0, 0.55f, -1f), H * 0.08f, H * (0.32f - i * 0.04f), thick: H * 0.03f, shape: 4, bevel: 0.2f);
            for (int s = -1; s <= 1; s += 2)
                k.Plate(l.b, V(s * H * 0.24f, H * 0.04f, H * 0.04f), V(s, 0.1f, 0.1f), V(0, 0.1f, -1f), H * 0.12f, H * 0.22f, thick: H * 0.03f, shape: 4, bevel: 0.2f);
            // Unpolished birds stop here.
            if (!l.polished) return;
            // Longer crest feathers with glow lines, folded back over the skull
            for (int i = 0; i < 3; i++)
            {
                // n tilts the feather plates up and back.
                Vector3 n = new Vector3(0f, 0.6f, -1f);
                Vector3 @base = V(0, H * (0.44f - i * 0.03f), -H * (0.2f + i * 0.2f));
                k.Plate(i == 1 ? l.a : l.b, @base, V(0.01f, 0.2f, -1f),
                    n, H * 0.07f, H * (0.42f - i * 0.05f), thick: H * 0.03f, shape: 4, bevel: 0.2f);
                // Each glow line runs from just above its feather's base, up and back, shortening
                // with i.
                k.GlowBar(@base + V(0, H * 0.04f, 0f), @base + V(0, H * (0.3f - i * 0.04f), -H * (0.28f - i * 0.03f)),
                    new Vector3(0, 0.5f, 1f), H * 0.015f, H * 0.02f);
            }
            // Beak glow lines run forward along the upper beak, from 0.36H to 0.62H.
            for (int s = -1; s <= 1; s += 2)
                k.GlowBar(V(s * H * 0.2f, H * 0.04f, H * 0.36f), V(s * H * 0.14f, -H * 0.02f, H * 0.62f),
                    new Vector3(s, 0.2f, 0.2f), H * 0.018f, H * 0.02f);
        }

        /// <summary>Croc: long flat skull with a many-toothed jaw, raised eye bosses with slit pupils and nostrils;
        /// polished crocs add brow, cheek and jaw plates, glow lines and jaw joints.</summary>
        static void HeadCroc(Kit k, float H, Look l)
        {
            Ring[] rings =
            {
                new Ring(V(0, H * 0.04f, -H * 0.2f), H * 0.36f, H * 0.22f, p: 3f), new Ring(V(0, H * 0.04f, H * 0.25f), H * 0.38f, H * 0.2f, p: 3f),
                new Ring(V(0, -H * 0.02f, H * 0.7f), H * 0.25f, H * 0.12f, p: 3f), new Ring(V(0, -H * 0.04f, H * 1.25f), H * 0.2f, H * 0.09f, p: 3f),
                new Ring(V(0, -H * 0.04f, H * 1.5f), H * 0.13f, H * 0.07f, p: 3f)
            };
            // Flat crocodilian skull: wide and low, tapering to the snout
            Skull(k, rings, l, H, 5, 2, 0.72f, skip: 0f);
            // Eight teeth per side along a jaw reaching 1.46H. The jaw sits higher (-0.16H) than
            // on the other heads, matching the flat skull.
            Jaw(k, H, H * 0.1f, H * 1.46f, -H * 0.16f, H * 0.22f, teeth: 8);
            // Raised eye bosses, slit pupils and nostrils
            for (int s = -1; s <= 1; s += 2)
            {
                // p is the eye-boss position on each side, 0.22H up and 0.12H forward.
                Vector3 p = V(s * H * 0.18f, H * 0.22f, H * 0.12f);
                // Polished crocs enlarge the bosses and pupils by 35%.
                float r = l.polished ? 1.35f : 1f;
                // Each boss is a cylinder of colour b rising from 0.06H below p to 0.04H × r above
                // it.
                k.Cyl(l.b, p - V(0, H * 0.06f, 0), p + V(0, H * 0.04f * r, 0), H * 0.11f * r, H * 0.09f * r, 8, true);
                // slit pupil lying across the boss
                k.GlowBar(p + V(-s * H * 0.05f * r, H * 0.05f * r, H * 0.03f), p + V(s * H * 0.07f * r, H * 0.05f * r, H * 0.03f), Vector3.up, H * 0.035f * r, H * 0.02f);
                // Nostrils are small dark cylinders at the snout tip, 1.44H forward.
                k.Cyl(MP.Dark, V(s * H * 0.06f, H * 0.02f, H * 1.44f), V(s * H * 0.06f, H * 0.05f, H * 1.44f), H * 0.04f, H * 0.03f, 6, true);
                // Unpolished crocs keep only bosses, pupils and nostrils.
                if (!l.polished) continue;
                k.Plate(l.a, p + V(0, H * 0.14f, H * 0.06f), V(s * 0.3f, 1, 0.3f), V(s * 0.6f, 0, -0.8f), H * 0.06f, H * 0.14f, thick: H * 0.035f, shape: 4, bevel: 0.3f);
                k.Plate(l.b, V(s * H * 0.3f, -H * 0.06f, H * 0.5f), V(s, -0.15f, 0.05f), V(0, 0, 1f), H * 0.05f, H * 0.4f, thick: H * 0.03f, shape: 3, bevel: 0.3f);
                k.Plate(MP.Dark, V(s * H * 0.2f, -H * 0.13f, H * 1f), V(s, -0.2f, 0.05f), V(0, 0, 1f), H * 0.04f, H * 0.42f, thick: H * 0.025f, shape: 3, bevel: 0.3f);
                // The glow line along the jaw is skipped on cracked skins.
                if (!l.cracks) k.GlowBar(V(s * H * 0.24f, H * 0.08f, H * 0.4f), V(s * H * 0.15f, H * 0.04f, H * 1.25f), V(s * 0.6f, 0.8f, 0), H * 0.02f, H * 0.02f);
                k.Joint(V(s * H * 0.33f, -H * 0.08f, -H * 0.05f), V(s, 0, 0), H * 0.08f, H * 0.04f, MP.Metal);
            }
        }

        /// <summary>Bear: heavy skull with round ears, a snub muzzle and small eyes.</summary>
        static void HeadBear(Kit k, float H, Look l)
        {
            Ring[] rings =
            {
                new Ring(V(0, H * 0.13f, -H * 0.22f), H * 0.42f, H * 0.38f, p: 2.2f), new Ring(V(0, H * 0.15f, H * 0.2f), H * 0.47f, H * 0.42f, p: 2.3f),
                new Ring(V(0, H * 0.02f, H * 0.62f), H * 0.34f, H * 0.3f, p: 2.3f), new Ring(V(0, -H * 0.1f, H * 0.98f), H * 0.2f, H * 0.17f, p: 2.3f)
            };
            // The positional 0.8f is aEnd, and skip is 0.
            Skull(k, rings, l, H, 4, 3, 0.8f, skip: 0f);
            // Snub nose: a short dark loft at the end of the skull.
            k.Loft(MP.Dark, 8, new[] { new Ring(V(0, -H * 0.08f, H * 0.97f), H * 0.15f, H * 0.11f, p: 3f), new Ring(V(0, -H * 0.09f, H * 1.1f), H * 0.1f, H * 0.07f, p: 3f) });
            Jaw(k, H, H * 0.34f, H * 0.95f, -H * 0.32f, H * 0.2f, teeth: 2);
            Eyes(k, V(H * 0.14f, H * 0.22f, H * 0.72f), V(H * 0.32f, H * 0.28f, H * 0.5f), H * 0.05f, H);
            for (int s = -1; s <= 1; s += 2)
            { // round ear cylinders with dark inner discs
                // Each ear is a short cylinder of colour a, 0.11H deep, facing forward.
                k.Cyl(l.a, V(s * H * 0.36f, H * 0.56f, -H * 0.08f), V(s * H * 0.36f, H * 0.58f, H * 0.03f), H * 0.17f, H * 0.14f, 10, true);
                k.Cyl(MP.Dark, V(s * H * 0.36f, H * 0.58f, H * 0.03f), V(s * H * 0.36f, H * 0.58f, H * 0.05f), H * 0.1f, H * 0.08f, 10, true);
                // The muzzle-side plate runs along the snout from 0.5H, angled up and out.
                k.Plate(l.b, V(s * H * 0.24f, H * 0.28f, H * 0.5f), V(s * 0.5f, 0.75f, 0.45f), V(s * 0.4f, -0.2f, 1f), H * 0.09f, H * 0.3f, thick: H * 0.04f, shape: 4, bevel: 0.2f);
            }
        }

        // ===================================================================
        //  Tail: a chain of pivoted segments, each narrower than the one before, with an end piece on the last.
        // ===================================================================
        static void BuildTail(SpeciesDef sp, BeastRig rig, BeastPalette pal, Look look,
            Vector3 basePos, int segments, float thick, float segLen, float firstAngle, float nextAngle, float[] angles = null)
        {
            // Each segment is parented to the previous one, so rotations build up down the chain.
            // The first segment hangs from rig.body.
            Transform parent = rig.body;
            Vector3 offset = basePos;
            for (int i = 0; i < segments; i++)
            {
                // When angles is given, it overrides both firstAngle and nextAngle and is indexed
                // by segment. It must have at least segments entries.
                float ang = angles != null ? angles[i] : (i == 0 ? firstAngle : nextAngle);
                Transform seg = Shapes.Pivot("Cola" + i, parent, offset, Quaternion.Euler(ang, 0, 0));
                // index and last are copied for the lambda, which runs inside Attach only when
                // this segment's key is not cached.
                int index = i; bool last = i == segments - 1;
                // Thickness falls by 17% of the base per segment: k0 = 1, 0.83, 0.66, 0.49, 0.32
                // over five segments. The end thickness k1 is floored at 0.35, so the fifth
                // segment ends at 0.35 while starting at 0.32.
                float k0 = 1f - i * 0.17f, k1 = 1f - (i + 1) * 0.17f;
                // Keys include the segment index, so each species bakes one mesh per segment
                // position.
                Attach(rig, pal, seg, sp.id + "_cola" + i,
                    k => DrawTailSeg(k, look, thick * k0, thick * Mathf.Max(0.35f, k1), segLen, index, last));
                rig.tail.Add(seg);
                parent = seg;
                // The next segment starts 95% of a segment length behind this pivot, overlapping
                // the ring that reaches -len by 5%.
                offset = V(0f, 0f, -segLen * 0.95f);
            }
        }

        static void DrawTailSeg(Kit k, Look look, float t0, float t1, float len, int index, bool last)
        {
            // The rings run backward from just ahead of the pivot (+0.05) to -len, widest at
            // mid-length. t0 sizes the front, t1 the back.
            Ring[] tailRings = {
                new Ring(V(0, 0, 0.05f), t0 * 0.42f, t0 * 0.48f, p: 2.6f),
                new Ring(V(0, 0, -len * 0.5f), t0 * 0.52f, t0 * 0.56f, p: 2.6f),
                new Ring(V(0, 0, -len), t1 * 0.38f, t1 * 0.4f, p: 2.6f)
            };
            // Polished and plain segments are drawn differently. Each path handles the tip of the
            // last segment itself.
            if (look.polished)
            {
                // Polished tail: thin dark core with two coloured sleeves per segment, a glowing ring and side joints.
                k.Loft(MP.Dark, 10, Scale(tailRings, 0.62f));
                // Two sleeves per segment, starting at -0.08 len and -0.54 len, each 0.36 len
                // long. Their colour flips with index + b.
                for (int b = 0; b < 2; b++)
                {
                    float fr = -len * (0.08f + b * 0.46f), fa = fr - len * 0.36f;
                    // fd and fw sample the thickness between t0 and t1 at the sleeve's front and
                    // part way along, scaled to 0.64 and 0.56.
                    float fd = Mathf.Lerp(t0, t1, b * 0.5f) * 0.64f, fw = Mathf.Lerp(t0, t1, b * 0.5f + 0.4f) * 0.56f;
                    k.Loft((index + b) % 2 == 0 ? look.a : look.b, 8, new[] {
                        new Ring(V(0, 0, fr), fd * 0.86f, fd * 0.9f, p: 2.6f),
                        new Ring(V(0, fd * 0.06f, fr - len * 0.06f), fd, fd * 1.06f, p: 2.6f),
                        new Ring(V(0, fw * 0.04f, fa + len * 0.04f), fw, fw * 1.04f, p: 2.6f),
                        new Ring(V(0, 0, fa), fw * 0.84f, fw * 0.86f, p: 2.6f) });
                }
                // A glow ring at mid-length, 6% of len long.
                k.Cyl(MP.Glow, V(0, 0, -len * 0.47f), V(0, 0, -len * 0.53f), t0 * 0.36f, t0 * 0.36f, 10, true);
                for (int s = -1; s <= 1; s += 2) k.Joint(V(s * t0 * 0.34f, 0, 0), V(s, 0, 0), t0 * 0.24f, t0 * 0.1f, MP.Metal);
                // Flat looks add three pairs of scutes per segment, at 15%, 45% and 75% of its
                // length.
                if (look.flat)
                    for (int r = 0; r < 3; r++)
                        for (int s = -1; s <= 1; s += 2)
                            k.Claw(MP.Dark, V(s * t0 * 0.16f, t0 * 0.42f, -len * (0.15f + r * 0.3f)), V(s * 0.1f, 1f, -0.35f), Vector3.back,
                                t0 * 0.3f, t0 * 0.08f, 0.15f, sides: 4, segs: 2);
                // Only the last segment gets a tip, and scorpion tails get none here because
                // AddStinger adds the stinger.
                if (!last || look.scorpion) return;
                if (look.heavy || look.flat)
                {   // heavy bodies and the croc end in a tapered cap
                    // A tapered cap of colour b extends half of t1 past the segment's end.
                    k.Loft(look.b, 8, new[] { new Ring(V(0, 0, -len * 0.96f), t1 * 0.4f, t1 * 0.42f, p: 2.6f), new Ring(V(0, 0, -len - t1 * 0.5f), t1 * 0.2f, t1 * 0.22f, p: 2.6f) });
                    return;
                }
                // tail fin: a metal stub, a horizontal blade, a vertical blade and glow lines
                float wz = 0.42f + t0 * 1.9f;
                // wz = 0.42 + 1.9 t0: t0 0.5 gives 1.37. The fin hub sits 0.42 wz past the
                // segment's end.
                Vector3 wHub = V(0f, 0f, -len - wz * 0.42f);
                k.Cyl(MP.Metal, V(0f, 0f, -len * 0.98f), V(0f, 0f, -len - wz * 0.08f), t1 * 0.3f, t1 * 0.26f, 8, true);
                // The main blades are a pair of plates at the hub facing up and down, followed by
                // a narrower pair facing left and right.
                k.Plate(look.b, wHub, Vector3.up, Vector3.back, t1 * 0.95f + 0.1f, wz * 0.62f, thick: 0.05f, shape: 4, bevel: 0.35f);
                k.Plate(look.b, wHub, Vector3.down, Vector3.back, t1 * 0.95f + 0.1f, wz * 0.62f, thick: 0.05f, shape: 4, bevel: 0.35f);
                k.Plate(look.a, wHub + V(0f, 0f, wz * 0.1f), Vector3.right, Vector3.back, t1 * 0.4f + 0.03f, wz * 0.4f, thick: 0.04f, shape: 4, bevel: 0.3f);
                k.Plate(look.a, wHub + V(0f, 0f, wz * 0.1f), Vector3.left, Vector3.back, t1 * 0.4f + 0.03f, wz * 0.4f, thick: 0.04f, shape: 4, bevel: 0.3f);
                // Two glow lines run along the fin's upper and lower faces, from 0.1 to 0.8 of wz
                // past the end.
                k.GlowBar(V(0f, 0.055f, -len - wz * 0.1f), V(0f, 0.055f, -len - wz * 0.8f), Vector3.up, 0.02f + t1 * 0.03f, 0.025f);
                k.GlowBar(V(0f, -0.055f, -len - wz * 0.1f), V(0f, -0.055f, -len - wz * 0.8f), Vector3.down, 0.02f + t1 * 0.03f, 0.025f);
                return;
            }
            // Plain tail: dark core with panels around the section and a top plate
            k.Loft(MP.Dark, 8, Scale(tailRings, 0.78f));
            // The plain tail uses one panel row with two columns. Colour flips with j + index.
            k.Panels(tailRings, 1, 2, Mathf.PI * 0.05f, Mathf.PI * 0.72f, 0.1f, 0.9f,
                (i, j) => (j + index) % 2 == 0 ? look.a : look.b, thick: 0.018f + t0 * 0.05f, fill: 0.95f, skip: 0f, seed: 1);
            // A single top plate covers the middle of the segment, alternating colour by index.
            k.PanelAt(tailRings, 0.5f, 0f, 0.8f, 0.8f, index % 2 == 0 ? look.b : look.a, 0.02f + t0 * 0.05f, 0.95f, shape: 3);
            // Glow line along the top and side joints
            if (!look.cracks) k.GlowBar(V(0f, t0 * 0.54f + 0.04f, -len * 0.25f), V(0f, t1 * 0.5f + 0.04f, -len * 0.78f), Vector3.up, 0.02f + t0 * 0.03f, 0.025f);
            // Side joints sit at 0.44 of t0 on each side of the pivot.
            for (int s = -1; s <= 1; s += 2) k.Joint(V(s * t0 * 0.44f, 0f, 0f), V(s, 0f, 0f), t0 * 0.26f, t0 * 0.12f, MP.Metal);
            // Flat looks add the same three scute pairs as the polished path, slightly higher.
            if (look.flat)
                for (int r = 0; r < 3; r++)
                    for (int s = -1; s <= 1; s += 2)
                        k.Claw(MP.Dark, V(s * t0 * 0.16f, t0 * 0.5f, -len * (0.15f + r * 0.3f)), V(s * 0.1f, 1f, -0.35f), Vector3.back,
                            t0 * 0.3f, t0 * 0.08f, 0.15f, sides: 4, segs: 2);

            // Only the last segment of a plain tail gets a tip. Rhino looks get a flat cap plate;
            // all others get an up/down fin pair with a glow line.
            if (!last) return;
            if (look.head == HeadType.Rhino) { k.Plate(look.b, V(0, t1 * 0.2f, -len * 1.02f), V(0, 1, -0.3f), Vector3.back, t1 * 0.5f, t1 * 0.5f, 0.04f, shape: 3, bevel: 0.2f); return; }
            // w = 0.25 + 1.4 t0: t0 0.5 gives 0.95, and the hub sits 0.38 × 0.95 = 0.36 past the
            // segment's end.
            float w = 0.25f + t0 * 1.4f;
            Vector3 hub = V(0f, 0f, -len - w * 0.38f);
            k.Plate(look.a, hub, Vector3.up, Vector3.back, t1 * 0.6f + 0.05f, w * 0.65f, thick: 0.045f, shape: 4, bevel: 0.2f);
            k.Plate(look.a, hub, Vector3.down, Vector3.back, t1 * 0.6f + 0.05f, w * 0.65f, thick: 0.045f, shape: 4, bevel: 0.2f);
            k.GlowBar(V(0f, 0.05f, -len - w * 0.12f), V(0f, 0.05f, -len - w * 0.68f), Vector3.up, 0.018f + t1 * 0.03f, 0.025f);
        }

        // ===================================================================
        //  Biped — tilted body, two legs, neck, head and a long balancing tail
        // ===================================================================
        static void BuildBiped(SpeciesDef sp, BeastRig rig, BeastPalette pal, Look look)
        {
            float legLen = sp.legLen, bodyLen = sp.bodyLen, BW = sp.bodyWidth, BT = sp.bodyThick;
            // cos 25° appears twice, giving 0.906 × legLen. The legs below use the same -25°/50°
            // rest angles.
            float hip = HipHeight(legLen, -25f, 50f); // hip height that puts the resting feet on the ground
            rig.legLength = legLen;

            // The body is pitched -6° about X and raised 0.3 of its thickness above the hip
            // height.
            rig.body = Shapes.Pivot("Cuerpo", rig.model, V(0, hip + BT * 0.3f, 0), Quaternion.Euler(-6f, 0, 0));
            // The body lambda draws the standard body first, then the forearms into the same mesh.
            Attach(rig, pal, rig.body, sp.id + "_cuerpo", k =>
            {
                DrawBody(k, sp, look);
                for (int s = -1; s <= 1; s += 2) // small forearms under the chest
                {
                    // Forearm joints sit under the chest at 36% of body length forward. The wrist
                    // plate and talons are 20% further forward and lower.
                    k.Joint(V(s * BW * 0.45f, -BT * 0.25f, bodyLen * 0.36f), V(s, 0, 0), 0.17f, 0.08f, MP.Metal);
                    k.Piston(V(s * BW * 0.46f, -BT * 0.28f, bodyLen * 0.36f), V(s * BW * 0.46f, -BT * 0.72f, bodyLen * 0.56f), 0.07f);
                    k.Plate(look.a, V(s * BW * 0.48f, -BT * 0.68f, bodyLen * 0.56f), V(s, 0f, 0.1f), V(0, -1, 0.45f),
                        0.1f, 0.22f, thick: 0.035f, shape: 0, bevel: 0.2f); // plate over the wrist
                    for (int toe = -1; toe <= 1; toe++) // three talons projecting forward under the plate
                        k.Claw(MP.Metal, V(s * BW * 0.48f + toe * 0.06f, -BT * 0.82f, bodyLen * 0.62f), V(toe * 0.2f, -0.65f, 0.85f), Vector3.back,
                            0.42f, 0.05f, curl: 0.35f, sides: 5, segs: 5);
                }
            });

            // Both legs are marked front and take phases 0 and π. Leg thickness is a fixed 0.42,
            // not scaled by body width.
            AddLeg(sp, rig, pal, look, V(-BW * 0.42f, hip, -bodyLen * 0.05f), legLen, 0.42f, 0f, front: true, hipRest: -25f, kneeRest: 50f);
            AddLeg(sp, rig, pal, look, V(BW * 0.42f, hip, -bodyLen * 0.05f), legLen, 0.42f, Mathf.PI, front: true, hipRest: -25f, kneeRest: 50f);

            // The neck is pitched -45° and narrower (27% of bodyWidth). The head pivot adds +50°,
            // giving a net +5° against the body, which is itself pitched -6°.
            Transform neck = Shapes.Pivot("Cuello", rig.body, V(0, BT * 0.25f, bodyLen * 0.45f), Quaternion.Euler(-45f, 0, 0));
            Attach(rig, pal, neck, sp.id + "_cuello", k => DrawNeck(k, sp, look, BW * 0.27f));

            rig.head = Shapes.Pivot("Cabeza", neck, V(0, 0, sp.neckLen + sp.headSize * 0.2f), Quaternion.Euler(50f, 0, 0));
            // No brightGlow here, so the biped head glow uses pal.glow.
            Attach(rig, pal, rig.head, sp.id + "_cabeza", k => DrawHead(k, sp, look));

            // Four-segment balancing tail
            BuildTail(sp, rig, pal, look, V(0, BT * 0.1f, -bodyLen * 0.5f), 4, BW * 0.42f, 0.85f, 15f, 6f);
            // topHeight counts 80% of the neck and half the head, unlike the quadruped estimate.
            rig.topHeight = hip + BT + sp.neckLen * 0.8f + sp.headSize * 0.5f;
        }

        // ===================================================================
        //  Scorpion — flat body, six legs on angled mounts, head with pedipalp pincers, curled tail and stinger.
        //  Uses the same rig slots as the other archetypes (turrets, armour, evolution, elite).
        // ===================================================================
        /// <summary>Scorpion head: low wide skull, slit eyes and two jointed pincer arms with metal claws.</summary>
        static void DrawScorpionHead(Kit k, SpeciesDef sp, Look look)
        {
            // Unlike DrawHead, H here is headSize without the 1.3 factor. No kit scale is set and
            // eyeLook is null, so Eyes draws plain bars.
            float H = sp.headSize, BW = sp.bodyWidth;
            Ring[] rings =
            {
                new Ring(V(0, 0f, -H * 0.2f), H * 0.46f, H * 0.30f, p: 2.6f),
                new Ring(V(0, 0f, H * 0.25f), H * 0.50f, H * 0.30f, p: 2.6f),
                new Ring(V(0, -H * 0.05f, H * 0.68f), H * 0.26f, H * 0.14f, p: 2.6f)
            };
            // Panels run over 0.04π to 0.7π, with skip 0.
            Skull(k, rings, look, H, 3, 3, aEnd: 0.7f, skip: 0f);
            Eyes(k, V(H * 0.10f, H * 0.14f, H * 0.56f), V(H * 0.38f, H * 0.20f, H * 0.28f), H * 0.05f, H);
            // Mandibles, then each pincer arm: shoulder joint, upper arm, wrist joint, forearm and claw
            for (int s = -1; s <= 1; s += 2)
            {
                // The mandibles are bone claws pointing forward under the face.
                k.Claw(MP.Bone, V(s * H * 0.16f, -H * 0.14f, H * 0.56f), V(s * 0.15f, -0.2f, 1f), V(-s, 0, 0), H * 0.42f, H * 0.07f, curl: 0.25f, sides: 5, segs: 3);
                // The arm points are absolute units derived from bodyWidth, not from H.
                // BuildScorpion places its pincer pivots from the same root.
                Vector3 root = V(s * BW * 0.5f, -0.05f, -0.1f);
                Vector3 wrist = V(s * BW * 0.88f, -0.06f, 0.5f);
                Vector3 tip = V(s * BW * 0.68f, -0.1f, 1.25f);
                k.Joint(root, V(s, 0, 0), 0.2f, 0.09f, MP.Metal);
                k.Cyl(MP.Dark, root, wrist, 0.14f, 0.12f, 8, true);                                // upper arm
                // The arm plates use Prim directly instead of the look's colours, so they follow
                // the palette's prim slot.
                k.Plate(MP.Prim, Vector3.Lerp(root, wrist, 0.5f) + V(s * 0.02f, 0.11f, 0f), V(s * 0.3f, 1f, 0f), wrist - root,
                    0.14f, 0.34f, thick: 0.04f, shape: 0, bevel: 0.2f);
                k.Joint(wrist, V(s, 0, 0), 0.16f, 0.08f, MP.Metal);                                // wrist joint
                k.Cyl(MP.Dark, wrist, tip, 0.12f, 0.14f, 8, true);                                 // forearm
                k.Plate(MP.Prim, Vector3.Lerp(wrist, tip, 0.5f) + V(0, 0.11f, 0f), V(s * 0.2f, 1f, 0f), tip - wrist,
                    0.13f, 0.38f, thick: 0.04f, shape: 1, bevel: 0.2f);
                // Claw hand
                Vector3 tipLift = tip + V(0f, 0f, 0.02f);
                // jawEnd lies 0.6 ahead of tip and is pulled 0.04 toward the middle.
                Vector3 jawEnd = tip + V(-s * 0.04f, 0f, 0.6f);
                Ring[] clawRings = {
                    new Ring(tipLift, 0.2f, 0.17f, p: 2.6f),
                    new Ring(Vector3.Lerp(tipLift, jawEnd, 0.55f), 0.32f, 0.23f, p: 2.6f),
                    new Ring(jawEnd, 0.25f, 0.19f, p: 2.6f) };
                // The claw hand's core uses the claw rings at 88%.
                k.Loft(MP.Dark, 10, Scale(clawRings, 0.88f));
                // Only panel (1,0) takes Accent; every other panel is Prim.
                k.Panels(clawRings, 2, 2, Mathf.PI * 0.05f, Mathf.PI * 0.8f, 0.05f, 0.95f,
                    (i, j) => i == 1 && j == 0 ? MP.Accent : MP.Prim, 0.035f, 0.95f, 0f, seed: 1);
                // Moving and fixed claw fingers
                k.Claw(MP.Metal, jawEnd + V(s * 0.1f, 0.03f, 0.03f), V(-s * 0.1f, 0.04f, 1f), V(-s, 0, 0), 0.75f, 0.16f, curl: 0.38f, sides: 7, segs: 5);
                k.Claw(MP.Metal, jawEnd + V(-s * 0.13f, -0.03f, 0.03f), V(-s * 0.15f, -0.04f, 1f), V(s, 0, 0), 0.5f, 0.11f, curl: 0.3f, sides: 6, segs: 5);
                // Unpolished looks stop after the fingers.
                if (!look.polished) continue;
                // Polished: glow line on the claw, glowing finger tip, brow glow and a joint at the wrist tip
                k.GlowBar(Vector3.Lerp(tipLift, jawEnd, 0.3f) + V(0f, 0.25f, 0f), Vector3.Lerp(tipLift, jawEnd, 0.85f) + V(0f, 0.23f, 0f), Vector3.up, 0.03f, 0.025f);
                // The glow tip starts half a unit along the moving finger's direction.
                k.Claw(MP.Glow, jawEnd + V(s * 0.1f, 0.03f, 0.03f) + V(-s * 0.1f, 0.04f, 1f).normalized * 0.5f, V(-s * 0.1f, 0.04f, 1f), V(-s, 0, 0), 0.28f, 0.06f, curl: 0.3f, sides: 5, segs: 3);
                k.GlowBar(V(s * H * 0.14f, H * 0.32f, H * 0.02f), V(s * H * 0.24f, H * 0.31f, -H * 0.06f), Vector3.up, H * 0.03f, H * 0.02f);
                // The last joint is drawn at the forearm's tip.
                k.Joint(tip, V(s, 0, 0), 0.15f, 0.07f, MP.Metal);
            }
        }

        static void BuildScorpion(SpeciesDef sp, BeastRig rig, BeastPalette pal, Look look)
        {
            float legLen = sp.legLen, bodyLen = sp.bodyLen, BW = sp.bodyWidth, BT = sp.bodyThick;
            rig.legLength = legLen;
            // The body height is 72% of the leg length plus a third of the thickness. The leg
            // mounts sit higher, at 82%.
            float topY = legLen * 0.72f + BT * 0.32f;
            // The body pivot gets no rotation, unlike the biped's pitched body.
            rig.body = Shapes.Pivot("Cuerpo", rig.model, V(0f, topY, 0f));
            Attach(rig, pal, rig.body, sp.id + "_cuerpo", k => DrawScorpionBody(k, sp, look));

            // three legs per side on splayed mounts
            float[] offs = { 0.3f, 0f, -0.3f };
            // Front and rear mounts yaw ±22° and every mount rolls by s × 28°, splaying the legs
            // outward.
            float[] yaws = { 22f, 0f, -22f };
            for (int i = 0; i < 3; i++)
                for (int s = -1; s <= 1; s += 2)
                {
                    // Mounts hang from rig.model, not rig.body, and sit at 42% of bodyWidth out.
                    Transform mount = Shapes.Pivot("Base pata", rig.model,
                        V(s * BW * 0.42f, legLen * 0.82f, bodyLen * offs[i]),
                        Quaternion.Euler(0f, s * yaws[i], s * 28f));
                    // Phase pattern: right-front, left-middle and right-rear get 0, the other
                    // three π, so the legs move in two alternating groups of three.
                    float phase = (i % 2 == 0) == (s > 0f) ? 0f : Mathf.PI;
                    AddLegScorpion(sp, rig, pal, look, mount, legLen, s, phase, i);
                }

            // The head sits at the front of the body, 47% of bodyLen ahead and slightly low.
            Transform head = Shapes.Pivot("Cabeza", rig.body, V(0f, -BT * 0.04f, bodyLen * 0.47f));
            rig.head = head;
            Attach(rig, pal, head, sp.id + "_cabeza", k => DrawScorpionHead(k, sp, look));

            // Pincer pivots and their tips, for animation
            for (int s = -1; s <= 1; s += 2)
            {
                // root matches the pincer root drawn in DrawScorpionHead. tip lies 2.45 ahead with
                // the same 0.04 inward shift as jawEnd, 0.6 beyond jawEnd.
                Vector3 root = V(s * BW * 0.5f, -0.05f, -0.1f);
                Vector3 tip = V(s * BW * 0.68f - s * 0.04f, -0.1f, 2.45f);
                // These pivots carry no mesh, since the pincers are baked into the head mesh. Only
                // the transforms are recorded on the rig.
                Transform pin = Shapes.Pivot(s < 0 ? "PinzaI" : "PinzaD", head, root);
                rig.pincers.Add(pin);
                rig.pincerTips.Add(Shapes.Pivot("PuntaPinza", pin, tip - root));
            }

            // Five tail segments curling up over the back, then the stinger
            BuildTail(sp, rig, pal, look, V(0f, BT * 0.2f, -bodyLen * 0.47f), 5, BW * 0.36f, 0.62f, 0f, 0f,
                new[] { 58f, 34f, 26f, 30f, 42f });
            // AddStinger reads the last tail transform, so it must run after BuildTail. The
            // segment length 0.62 above matches the stinger's -0.62 offset.
            AddStinger(sp, rig, pal, look);

            // topHeight adds a fixed 1.6 for the raised tail.
            rig.topHeight = legLen + BT + 1.6f;
        }

        /// <summary>One scorpion leg: upper segment and lower segment ending in a metal claw.</summary>
        static void AddLegScorpion(SpeciesDef sp, BeastRig rig, BeastPalette pal, Look look,
            Transform mount, float L, float side, float phase, int index)
        {
            // The hip pivot sits exactly at the mount, so the mount's yaw and roll stay fixed
            // while the hip rotates under it.
            Transform hip = Shapes.Pivot("Cadera", mount, Vector3.zero);
            // Each segment is half the leg length. t is a tenth of bodyWidth, e.g. 0.2 for width
            // 2.
            float seg = L * 0.5f, t = sp.bodyWidth * 0.1f;   // segment length and leg thickness
            // The key holds the row index and the side, so each species bakes six upper and six
            // lower leg meshes.
            string legKey = sp.id + "_pata" + index + (side > 0 ? "D" : "I");
            Attach(rig, pal, hip, legKey + "_a", k =>
            {
                k.Loft(look.a, 6, new[] { new Ring(V(0f, t * 0.3f, 0f), t * 0.85f, t * 1.05f, p: 2.6f, r: Down),
                                          new Ring(V(0f, -seg * 0.5f, 0f), t * 1.05f, t * 1.3f, p: 2.6f, r: Down),
                                          new Ring(V(0f, -seg, 0f), t * 0.7f, t * 0.8f, p: 2.6f, r: Down) });
                k.Plate(look.b, V(side * t * 1f, -seg * 0.5f, 0), V(side, 0, 0), Vector3.up, t * 0.8f, seg * 0.36f, thick: 0.03f, shape: 0, bevel: 0.2f);
                k.Joint(V(side * t * 0.8f, 0, 0), V(side, 0, 0), t * 0.85f, t * 0.4f, MP.Metal);
            });
            Transform knee = Shapes.Pivot("Rodilla", hip, V(0f, -seg, 0f));
            // All six legs use -14°/30°. Unlike AddLeg, no counter-rotation is baked into the
            // lower segment.
            float h = -14f, nh = 30f; // hip and knee rest angles
            Attach(rig, pal, knee, legKey + "_b", k =>
            {
                k.Loft(look.a, 6, new[] { new Ring(V(0f, t * 0.2f, 0f), t * 0.7f, t * 0.8f, p: 2.6f, r: Down),
                                          new Ring(V(0f, -seg * 0.35f, 0f), t * 0.85f, t * 1.0f, p: 2.6f, r: Down),
                                          new Ring(V(0f, -seg * 0.9f, 0f), t * 0.3f, t * 0.36f, p: 2.6f, r: Down) });
                k.Plate(look.a, V(side * t * 0.8f, -seg * 0.4f, 0), V(side, 0, 0), Vector3.up, t * 0.6f, seg * 0.3f, thick: 0.025f, shape: 4, bevel: 0.2f);
                k.Joint(V(side * t * 0.7f, 0, 0), V(side, 0, 0), t * 0.7f, t * 0.34f, MP.Metal);
                // The metal claw at the end of the lower segment points straight down from 0.82 of
                // its length.
                k.Claw(MP.Metal, V(0, -seg * 0.82f, 0), Vector3.down, Vector3.forward, seg * 0.38f, t * 0.36f, curl: 0.1f, 5, 3);
            });
            hip.localRotation = Quaternion.Euler(h, 0f, 0f);
            knee.localRotation = Quaternion.Euler(nh, 0f, 0f);
            // Only the row-0 legs are marked front.
            rig.legs.Add(new Leg { hip = hip, knee = knee, phaseOffset = phase, hipRest = h, kneeRest = nh, front = index == 0 });
        }

        static void DrawScorpionBody(Kit k, SpeciesDef sp, Look look)
        {
            float len = sp.bodyLen, w = sp.bodyWidth * 0.5f, h = sp.bodyThick * 0.5f;
            // Five rings from the rear (-0.5 len) to the front (0.5 len). Widest in the middle, at
            // 1.02 of the half-width.
            Ring[] rings =
            {
                new Ring(V(0f, 0.02f, -len * 0.5f), w * 0.42f, h * 0.62f, p: 2.4f),
                new Ring(V(0f, 0.04f, -len * 0.3f), w * 0.82f, h * 0.92f, p: 2.4f),
                new Ring(V(0f, 0.06f, 0f), w * 1.02f, h * 1.05f, p: 2.4f),
                new Ring(V(0f, 0.04f, len * 0.28f), w * 0.95f, h * 0.98f, p: 2.4f),
                new Ring(V(0f, -0.02f, len * 0.5f), w * 0.5f, h * 0.56f, p: 2.4f)
            };
            // Dark core under segmented carapace panels
            k.Loft(MP.Dark, 14, Scale(rings, 0.84f));
            // A fixed inset of 0.05, not scaled with size as in DrawBody.
            float inset = 0.05f;
            // Six rows of panels; only panel (3,0) takes Accent.
            k.Panels(rings, 6, 3, Mathf.PI * 0.05f, Mathf.PI * 0.62f, 0.02f, 0.98f,
                (i, j) => j == 0 && i == 3 ? MP.Accent : MP.Prim, inset, 0.94f, 0.08f, seed: 17);
            // Glowing plate on top of the carapace
            k.Plate(MP.Glow, V(0f, h * 1.12f, len * 0.1f), V(0, 1f, 0.12f), Vector3.forward, w * 0.3f, len * 0.1f, thick: 0.05f, shape: 0, bevel: 0.2f);
            for (int s = -1; s <= 1; s += 2)
            {
                // A metal rod runs along each lower side, from -0.32 to 0.32 of body length.
                k.Cyl(MP.Metal, V(s * w * 0.72f, -h * 0.35f, -len * 0.32f), V(s * w * 0.72f, -h * 0.35f, len * 0.32f), 0.055f, 0.055f, 8, true);
                // A glow line runs diagonally on each upper flank, rising toward the front.
                k.GlowBar(V(s * w * 0.72f, h * 0.65f, -len * 0.05f), V(s * w * 0.55f, h * 0.8f, len * 0.22f), V(s, 0.7f, 0f), 0.03f, 0.025f);
            }
        }

        static void AddStinger(SpeciesDef sp, BeastRig rig, BeastPalette pal, Look look)
        {
            // With no tail segments there is nothing to hang the stinger from, so it is skipped.
            if (rig.tail.Count == 0) return;
            // The stinger pivot sits at the end of the last segment and is pitched 22° further
            // about X.
            Transform stinger = Shapes.Pivot("Aguijon", rig.tail[rig.tail.Count - 1], V(0f, 0f, -0.62f), Quaternion.Euler(22f, 0f, 0f));
            Attach(rig, pal, stinger, sp.id + "_aguijon", k =>
            {
                // The bulb rings run from 0.04 to -0.42, widest at -0.2.
                Ring[] target = { new Ring(V(0, 0, 0.04f), 0.11f, 0.13f, p: 2.2f), new Ring(V(0, 0, -0.2f), 0.2f, 0.23f, p: 2.2f), new Ring(V(0, 0, -0.42f), 0.09f, 0.11f, p: 2.2f) };
                k.Loft(MP.Dark, 8, Scale(target, 0.86f));
                k.Panels(target, 1, 2, Mathf.PI * 0.05f, Mathf.PI * 0.8f, 0.05f, 0.95f, (i, j) => MP.Accent, 0.025f, 0.92f, 0f, 1);
                // The glowing barb starts inside the bulb at -0.38 and points backward, 0.7 long.
                k.Claw(MP.Glow, V(0, 0, -0.38f), Vector3.back, Vector3.up, 0.7f, 0.1f, 0.25f, sides: 7, segs: 5);
            });
        }

        // ===================================================================
        //  Wings: a jointed three-bone arm per side with plates along it and seven feather plates trailing back.
        // ===================================================================
        static void BuildWings(SpeciesDef sp, BeastRig rig, BeastPalette pal, Look look)
        {
            // span = 3.6 + bodyWidth, e.g. 5.6 for width 2. The wing tip lies one span out on its
            // side.
            float span = 3.6f + sp.bodyWidth;
            for (int s = -1; s <= 1; s += 2)
            {
                // The wing pivots are children of rig.body at its upper sides, so they follow the
                // body's pivot.
                Transform wing = Shapes.Pivot(s < 0 ? "AlaIzq" : "AlaDer", rig.body,
                    V(s * sp.bodyWidth * 0.5f, sp.bodyThick * 0.35f, 0f));
                // side copies s for the lambda.
                float side = s;
                // Each side has its own key, so a flying species bakes two wing meshes.
                Attach(rig, pal, wing, sp.id + (s < 0 ? "_alaI" : "_alaD"), k =>
                {
                    // Bone points: first at 38% of span, second at 72%, tip at 100% and 0.55 back.
                    Vector3 root = V(0, 0, 0.1f), first = V(side * span * 0.38f, 0.08f, 0.2f), second = V(side * span * 0.72f, 0.04f, -0.05f), tip = V(side * span, 0, -0.55f);
                    // jointed wing bones
                    k.Joint(root, V(side, 0, 0), 0.22f, 0.1f, MP.Metal);
                    k.Cyl(MP.Dark, root, first, 0.14f, 0.11f, 8, true);
                    k.Joint(first, V(0, 1, 0), 0.14f, 0.07f, MP.Metal);
                    k.Cyl(MP.Dark, first, second, 0.11f, 0.08f, 8, true);
                    k.Joint(second, V(0, 1, 0), 0.11f, 0.06f, MP.Metal);
                    k.Cyl(MP.Metal, second, tip, 0.07f, 0.03f, 6, true);
                    // Plates along the two inner bones
                    k.Plate(look.a, Vector3.Lerp(root, first, 0.5f) + V(0, 0.12f, 0f), Vector3.up, V(side, 0, 0), 0.26f, span * 0.2f, thick: 0.04f, shape: 3, bevel: 0.2f);
                    k.Plate(look.a, Vector3.Lerp(first, second, 0.5f) + V(0, 0.1f, 0f), Vector3.up, V(side, 0, 0), 0.22f, span * 0.18f, thick: 0.035f, shape: 0, bevel: 0.2f);
                    for (int i = 0; i < 7; i++) // feather plates trailing back, longer towards the tip
                    {
                        // f runs from 1/14 to 13/14 over the seven plates.
                        float f = (i + 0.5f) / 7f;                  // 0 root, 1 tip
                        // The first half of the plates follows root to second, the rest second to
                        // tip. i = 3 gives f = 0.5, exactly at second.
                        Vector3 along = f <= 0.5f ? Vector3.Lerp(root, second, f * 2f) : Vector3.Lerp(second, tip, f * 2f - 1f);
                        // Plate length grows from 0.96 at i = 0 to 1.74 at i = 6.
                        float len = 0.9f + 0.9f * f;
                        // dir points backward, turned slightly outward by up to 0.18 at the tip.
                        Vector3 dir = V(side * 0.18f * f, 0f, -1f).normalized;
                        MP col = i % 2 == 0 ? look.b : look.a;  // alternating colours
                        // Each plate is centred half its length back along dir and 0.02 lower per
                        // index, so overlapping plates step down.
                        k.Plate(col, along + dir * len * 0.5f + V(0f, -0.02f * i, 0f), Vector3.up, dir,
                            0.22f + 0.04f * f, len * 0.5f, thick: 0.03f, shape: 4, bevel: 0.25f);
                    }
                    // The glow line runs along the upper surface, from near the root to halfway
                    // between second and tip.
                    k.GlowBar(Vector3.Lerp(root, second, 0.15f) + V(0, 0.18f, 0f), Vector3.Lerp(second, tip, 0.5f) + V(0, 0.1f, 0f), Vector3.up, 0.025f, 0.02f);
                });
                rig.wings.Add(wing);
            }
        }

        // ===================================================================
        //  Weapons, armour and upgrades
        // ===================================================================
        /// <summary>Turret on the back: base ring, yaw housing and an elevating weapon whose shape and muzzles depend on the weapon type and tier.</summary>
        static void BuildTurret(SpeciesDef sp, BeastRig rig, BeastPalette pal, PartDef weapon, float zFrac, float scale)
        {
            float BW = sp.bodyWidth, BT = sp.bodyThick, BL = sp.bodyLen;
            Look look = LookOf(sp);
            // Mount height is 0.62 of body thickness on heavy looks and 0.52 otherwise, plus 0.1.
            // zFrac sets its position along bodyLen.
            Transform mount = Shapes.Pivot("Torreta", rig.body, V(0f, BT * (look.heavy ? 0.62f : 0.52f) + 0.1f, BL * zFrac));
            // Turret scale = scale × (0.92 + 0.24 × bodyWidth). Width 2 with scale 0.85 gives 0.85
            // × 1.4 = 1.19.
            mount.localScale = Vector3.one * scale * (0.92f + BW * 0.24f);
            float baseR = BW * 0.28f;
            // Base and housing keys hold only the species id, so both turrets of a two-weapon
            // beast share those meshes and differ only in the mount scale.
            Attach(rig, pal, mount, sp.id + "_torreta_base", k =>
            {
                k.Cyl(MP.Dark, V(0f, -0.14f, 0f), V(0f, 0.06f, 0f), baseR * 1.15f, baseR, 16, true);
                k.Cyl(MP.Metal, V(0f, 0.06f, 0f), V(0f, 0.12f, 0f), baseR * 0.84f, baseR * 0.76f, 16, true);
            });
            // The yaw pivot sits 0.15 above the mount.
            rig.turretYaw = Shapes.Pivot("TorretaGiro", mount, V(0f, 0.15f, 0f));
            MP a = look.a, b = look.b;
            Attach(rig, pal, rig.turretYaw, sp.id + "_torreta_giro", k =>
            {
                Ring[] housing = { new Ring(V(0f, 0.15f, -BW * 0.3f), BW * 0.22f, 0.14f, p: 3.2f), new Ring(V(0f, 0.15f, BW * 0.25f), BW * 0.2f, 0.14f, p: 3.2f) };
                k.Loft(MP.Dark, 8, housing);
                // Housing panels take a where i equals j and b elsewhere.
                k.Panels(housing, 2, 2, Mathf.PI * 0.05f, Mathf.PI * 0.75f, 0.05f, 0.95f, (i, j) => i == j ? a : b, 0.025f, 0.94f, 0f, 1);
                k.Cable(MP.Dark, V(BW * 0.2f, 0.18f, -BW * 0.28f), V(BW * 0.24f, 0.02f, -BW * 0.55f), V(0.08f, 0.16f, -0.1f), 0.022f, 8);
            });
            // The pitch pivot sits 0.32 above the yaw pivot. The weapon mesh and muzzles hang from
            // it.
            rig.turretPitch = Shapes.Pivot("TorretaElev", rig.turretYaw, V(0f, 0.32f, 0f));
            Transform pitch = rig.turretPitch;
            // A null weapon is drawn as a tier 1 Pulse gun.
            int tier = weapon != null ? weapon.tier : 1;
            // Tier 3 gives tierK 1.24. Only barrel lengths and muzzle positions scale with it; the
            // laser, rail and pulse housings stay fixed.
            float tierK = 1f + 0.12f * (tier - 1);   // higher tiers get longer barrels
            WeaponType type = weapon != null ? weapon.weaponType : WeaponType.Pulse;
            // The key holds the weapon type and tier, so each combination is baked once per
            // species.
            string key = sp.id + "_arma_" + type + "_" + tier;
            switch (type)
            {
                case WeaponType.Laser:
                    // Muzzle pivots are created before the mesh and placed just past each barrel
                    // end: 1.5 tierK against 1.48 tierK.
                    for (int s = -1; s <= 1; s += 2)
                        rig.muzzles.Add(Shapes.Pivot("Boca", pitch, V(s * 0.2f, 0.05f, 1.5f * tierK)));
                    Attach(rig, pal, pitch, key, k =>
                    {
                        WeaponBody(k, a, b, 0.32f, 0.17f, 0.34f);
                        for (int s = -1; s <= 1; s += 2)
                        {
                            k.Cyl(MP.Dark, V(s * 0.2f, 0.05f, 0.2f), V(s * 0.2f, 0.05f, 1.42f * tierK), 0.075f, 0.06f, 10, true);
                            k.Cyl(MP.Metal, V(s * 0.2f, 0.05f, 0.45f), V(s * 0.2f, 0.05f, 0.6f), 0.09f, 0.09f, 10, true);
                            // The glowing tip covers the last part of each barrel, from 1.28 to
                            // 1.48 tierK.
                            k.Cyl(MP.Glow, V(s * 0.2f, 0.05f, 1.28f * tierK), V(s * 0.2f, 0.05f, 1.48f * tierK), 0.085f, 0.07f, 10, true);
                        }
                    });
                    break;
                case WeaponType.Missile:
                    // Four muzzles in a 2 × 2 grid: x ±0.18 and y 0.15 ± 0.11, scaled by tierK, at
                    // z 0.66 tierK + 0.15.
                    for (int x = 0; x < 2; x++)
                        for (int y = 0; y < 2; y++)
                            rig.muzzles.Add(Shapes.Pivot("Boca", pitch, new Vector3((x - 0.5f) * 0.36f, 0.15f + (y - 0.5f) * 0.22f, 0.66f) * tierK + V(0f, 0f, 0.15f)));
                    Attach(rig, pal, pitch, key, k =>
                    {
                        // The whole pod loft scales with tierK, unlike the housings of the other
                        // weapon types.
                        Ring[] pod = { new Ring(V(0f, 0.15f * tierK, -0.25f * tierK), 0.4f * tierK, 0.25f * tierK, p: 5f), new Ring(V(0f, 0.15f * tierK, 0.62f * tierK), 0.42f * tierK, 0.27f * tierK, p: 5f) };
                        k.Loft(a, 8, pod);
                        k.Panels(pod, 2, 2, Mathf.PI * 0.05f, Mathf.PI * 0.7f, 0.05f, 0.95f, (i, j) => i == j ? b : a, 0.025f, 0.92f, 0f, 1);
                        for (int x = 0; x < 2; x++)
                            for (int y = 0; y < 2; y++)
                            {
                                // The tube faces follow the muzzle grid but sit at 0.64 tierK,
                                // behind the muzzle pivots.
                                Vector3 tube = new Vector3((x - 0.5f) * 0.36f, 0.15f + (y - 0.5f) * 0.22f, 0.64f) * tierK;
                                k.Cyl(MP.Dark, tube, tube + V(0f, 0f, 0.04f), 0.09f, 0.09f, 10, true);
                                k.Cyl(MP.Glow, tube + V(0f, 0f, 0.03f), tube + V(0f, 0f, 0.06f), 0.05f, 0.05f, 8, true);
                            }
                    });
                    break;
                case WeaponType.Rail:
                    // A single muzzle at the rail's end, 2.3 tierK ahead, level with the metal end
                    // cap.
                    rig.muzzles.Add(Shapes.Pivot("Boca", pitch, V(0f, 0.05f, 2.3f * tierK)));
                    Attach(rig, pal, pitch, key, k =>
                    {
                        WeaponBody(k, a, b, 0.27f, 0.19f, 0.42f);
                        k.Cyl(MP.Dark, V(0f, 0.05f, 0.2f), V(0f, 0.05f, 2.2f * tierK), 0.1f, 0.075f, 10, true);
                        for (int s = -1; s <= 1; s += 2)
                        {
                            // Side rails of metal run along most of the barrel, with a glow line
                            // just outside each.
                            k.Plate(MP.Metal, V(s * 0.13f, 0.05f, 1.15f * tierK), V(s, 0f, 0f), Vector3.forward, 0.09f, 1.02f * tierK, 0.025f, shape: 3, bevel: 0.2f);
                            k.GlowBar(V(s * 0.17f, 0.05f, 0.35f), V(s * 0.17f, 0.05f, 2.1f * tierK), V(s, 0f, 0f), 0.025f, 0.02f);
                        }
                        k.Cyl(MP.Metal, V(0f, 0.05f, 2.14f * tierK), V(0f, 0.05f, 2.3f * tierK), 0.13f, 0.11f, 10, true);
                    });
                    break;
                // Pulse and every type without its own case use this single-barrel gun.
                default:
                    // The muzzle sits at the end of the outer metal ring, 1.3 tierK ahead.
                    rig.muzzles.Add(Shapes.Pivot("Boca", pitch, V(0f, 0.05f, 1.3f * tierK)));
                    Attach(rig, pal, pitch, key, k =>
                    {
                        WeaponBody(k, a, b, 0.24f, 0.17f, 0.34f);
                        k.Cyl(MP.Dark, V(0f, 0.05f, 0.25f), V(0f, 0.05f, 1.28f * tierK), 0.1f, 0.085f, 12, true);
                        k.Cyl(MP.Metal, V(0f, 0.05f, 0.42f), V(0f, 0.05f, 0.6f), 0.125f, 0.125f, 12, true);
                        // Two thin glow rings sit on the barrel at fixed positions, 0.7 and 0.84,
                        // independent of tier.
                        k.Cyl(MP.Glow, V(0f, 0.05f, 0.7f), V(0f, 0.05f, 0.76f), 0.106f, 0.106f, 12, true);
                        k.Cyl(MP.Glow, V(0f, 0.05f, 0.84f), V(0f, 0.05f, 0.9f), 0.102f, 0.102f, 12, true);
                        k.Cyl(MP.Metal, V(0f, 0.05f, 1.1f * tierK), V(0f, 0.05f, 1.3f * tierK), 0.135f, 0.12f, 12, true);
                        k.Cyl(MP.Glow, V(0f, 0.05f, 1.29f * tierK), V(0f, 0.05f, 1.31f * tierK), 0.07f, 0.07f, 10, true);
                    });
                    break;
            }
            // The mount transform and weapon type are passed to MeshyBeasts.AttachWeapon once the
            // meshes and muzzles are in place.
            MeshyBeasts.AttachWeapon(rig, mount, type);
        }

        /// <summary>Shared weapon housing: a panelled loft with a trunnion joint on each side.</summary>
        static void WeaponBody(Kit k, MP a, MP b, float w, float h, float len)
        {
            // Three rings from -len to len, widest just behind the middle, narrowing to 72% at the
            // front.
            Ring[] rings =
            {
                new Ring(V(0f, 0.05f, -len), w * 0.8f, h * 0.9f, p: 3.4f),
                new Ring(V(0f, 0.05f, -len * 0.1f), w, h, p: 3.4f),
                new Ring(V(0f, 0.05f, len), w * 0.72f, h * 0.76f, p: 3.4f)
            };
            k.Loft(MP.Dark, 8, rings);
            // Checkerboard panels: a where i + j is even, b where it is odd.
            k.Panels(rings, 2, 2, Mathf.PI * 0.04f, Mathf.PI * 0.76f, 0.05f, 0.95f, (i, j) => (i + j) % 2 == 0 ? a : b, 0.024f, 0.94f, 0f, 1);
            // One metal trunnion joint per side, just outside the housing's width.
            for (int s = -1; s <= 1; s += 2)
                k.Joint(V(s * w * 0.95f, 0.05f, -len * 0.08f), V(s, 0f, 0f), h * 0.72f, h * 0.3f, MP.Metal);
        }

        /// <summary>Armour sets drawn on the body (and, for the scout set, the head) with the armour tint as primary colour.</summary>
        static void BuildArmor(SpeciesDef sp, BeastRig rig, BeastPalette basePal, ArmorDef armor)
        {
            // Null armour and the "std" visual add nothing, which leaves armorRenderers empty in
            // Build.
            if (armor == null || armor.VisualId == "std") return;
            float BW = sp.bodyWidth, BT = sp.bodyThick, BL = sp.bodyLen;
            // Only prim changes, to 70% armour tint and 30% rig.primary: tint (1,0,0) with primary
            // (0,0,1) gives (0.7,0,0.3). The other slots come from the base palette, and eyes is
            // not set.
            var pal = new BeastPalette
            {
                prim = Mats.Solid(Color.Lerp(armor.tint, rig.primary, 0.3f), 0.6f, 0.5f),
                sec = basePal.sec,
                accent = basePal.accent,
                dark = basePal.dark,
                metal = basePal.metal,
                bone = basePal.bone,
                glow = basePal.glow,
                glowBright = basePal.glowBright,
            };
            // The key holds VisualId. The mesh is shared per species and visual, while its colour
            // comes from this palette.
            string key = sp.id + "_armadura_" + armor.VisualId;
            Transform body = rig.body;
            // A visual id without a case matches nothing and adds nothing.
            switch (armor.VisualId)
            {
                case "asalto": // shoulder guns and a chest plate
                    Attach(rig, pal, body, key, k =>
                    {
                        for (int s = -1; s <= 1; s += 2)
                        {
                            // One shoulder gun per side at 62% of width. A plate carries a barrel
                            // from 0.4 to 0.82 ahead, capped by a metal ring.
                            Vector3 p = V(s * BW * 0.62f, BT * 0.35f, BL * 0.25f);
                            k.Plate(MP.Prim, p, V(s, 0.35f, 0f), Vector3.forward, 0.2f, 0.48f, 0.12f, shape: 1, bevel: 0.2f);
                            k.Cyl(MP.Dark, p + V(0f, 0f, 0.4f), p + V(0f, 0f, 0.82f), 0.085f, 0.07f, 10, true);
                            k.Cyl(MP.Metal, p + V(0f, 0f, 0.72f), p + V(0f, 0f, 0.85f), 0.1f, 0.09f, 10, true);
                        }
                        // The chest plate faces forward at the front of the body, 54% of bodyLen
                        // ahead.
                        k.Plate(MP.Prim, V(0f, -BT * 0.05f, BL * 0.54f), Vector3.forward, Vector3.up, BW * 0.48f, BT * 0.36f, 0.09f, shape: 0, bevel: 0.2f);
                    });
                    break;
                case "viento": // swept fins over the flanks and rear thrusters
                    Attach(rig, pal, body, key, k =>
                    {
                        for (int s = -1; s <= 1; s += 2)
                        {
                            Vector3 p = V(s * BW * 0.82f, BT * 0.45f, -BL * 0.1f);
                            // One swept fin per flank, slightly outboard of the body, with a glow
                            // line across it.
                            k.Plate(MP.Prim, p, V(s * 0.22f, 1f, 0f), V(s * 0.3f, 0f, 1f), BW * 0.42f, BL * 0.24f, 0.035f, shape: 4, bevel: 0.3f);
                            k.GlowBar(p + V(-s * BW * 0.2f, 0.05f, -BL * 0.05f), p + V(s * BW * 0.22f, 0.11f, -BL * 0.12f), V(s * 0.22f, 1f, 0f), 0.03f, 0.025f);
                            // One thruster per side at the rear (-0.48 to -0.58 of length), with a
                            // glowing disc at its end.
                            k.Cyl(MP.Dark, V(s * BW * 0.3f, BT * 0.3f, -BL * 0.48f), V(s * BW * 0.3f, BT * 0.3f, -BL * 0.58f), 0.17f, 0.14f, 12, true);
                            k.Cyl(MP.Glow, V(s * BW * 0.3f, BT * 0.3f, -BL * 0.57f), V(s * BW * 0.3f, BT * 0.3f, -BL * 0.59f), 0.1f, 0.1f, 10, true);
                        }
                    });
                    break;
                case "bastion": // heavy flank, back and chest slabs
                    Attach(rig, pal, body, key, k =>
                    {
                        // One flank slab per side, then a back slab and a chest slab.
                        for (int s = -1; s <= 1; s += 2)
                            k.Plate(MP.Prim, V(s * BW * 0.56f, 0f, 0f), V(s, 0.1f, 0f), Vector3.forward, BT * 0.55f, BL * 0.42f, 0.12f, shape: 3, bevel: 0.2f);
                        k.Plate(MP.Prim, V(0f, BT * 0.66f, BL * 0.1f), V(0f, 1f, 0.1f), Vector3.forward, BW * 0.52f, BL * 0.25f, 0.1f, shape: 0, bevel: 0.2f);
                        k.Plate(MP.Prim, V(0f, 0f, BL * 0.54f), Vector3.forward, Vector3.up, BW * 0.55f, BT * 0.5f, 0.13f, shape: 3, bevel: 0.2f);
                    });
                    break;
                case "vigia": // head antenna, a sensor dish on the back and a glowing strip
                    // vigia hangs its antenna from rig.head, which every body builder sets before
                    // this runs, and bakes the antenna under its own key.
                    Transform antenna = Shapes.Pivot("Antena", rig.head, V(0f, sp.headSize * 0.45f, 0f));
                    Attach(rig, pal, antenna, key + "_antena", k =>
                    {
                        k.Cyl(MP.Dark, V(0f, 0f, 0f), V(0f, 0.7f, 0f), 0.05f, 0.022f, 6, true);
                        k.Claw(MP.Glow, V(0f, 0.6f, 0f), Vector3.up, Vector3.zero, 0.24f, 0.08f, 0f, 8, 3);
                    });
                    Attach(rig, pal, body, key, k =>
                    {
                        // The dish sits on the back at the right rear, on a short metal post.
                        Vector3 dish = V(BW * 0.4f, BT * 0.75f, -BL * 0.3f);
                        k.Cyl(MP.Metal, dish - V(0f, 0.2f, 0f), dish, 0.05f, 0.05f, 6, true);
                        k.Cyl(MP.Prim, dish, dish + V(0f, 0.16f, -0.08f), 0.56f, 0.1f, 14, true);
                        // The strip plate and its glow line run along the left side of the back.
                        k.Plate(MP.Prim, V(-BW * 0.35f, BT * 0.62f, BL * 0.2f), V(-0.1f, 1f, 0f), Vector3.forward, 0.12f, 0.36f, 0.08f, shape: 3, bevel: 0.2f);
                        k.GlowBar(V(-BW * 0.35f, BT * 0.62f + 0.09f, BL * 0.1f), V(-BW * 0.35f, BT * 0.62f + 0.09f, BL * 0.3f), Vector3.up, 0.04f, 0.02f);
                    });
                    break;
            }
        }

        /// <summary>Evolved beasts grow a row of glowing fins along the back and one on the head.</summary>
        static void BuildEvolution(SpeciesDef sp, BeastRig rig, BeastPalette pal)
        {
            float BT = sp.bodyThick, BL = sp.bodyLen, H = sp.headSize;
            // Six fins from 0.32 bodyLen back to 0.32 - 0.65 = -0.33 bodyLen, shrinking from 0.44
            // to 0.24 in height. Each is raised by half its height above 0.62 of the thickness.
            Attach(rig, pal, rig.body, sp.id + "_evolucion", k =>
            {
                for (int i = 0; i < 6; i++)
                {
                    float z = BL * 0.32f - i * BL * 0.13f;
                    float hgt = 0.44f - i * 0.04f;
                    k.Plate(MP.Glow, V(0f, BT * 0.62f + hgt * 0.5f, z), Vector3.right, V(0f, 1f, -0.45f), 0.15f, hgt * 0.5f, 0.03f, shape: 4, bevel: 0.1f);
                }
            });
            // A single head fin, keyed separately and hung from rig.head.
            Attach(rig, pal, rig.head, sp.id + "_evolucion_cabeza", k =>
            {
                k.Plate(MP.Glow, V(0f, H * 0.48f, H * 0.3f), Vector3.right, Vector3.forward, H * 0.14f, H * 0.42f, 0.03f, shape: 4, bevel: 0.1f);
            });
        }

        /// <summary>Elite beasts carry two rows of dark spikes along the back.</summary>
        static void BuildElite(SpeciesDef sp, BeastRig rig, BeastPalette pal)
        {
            float BW = sp.bodyWidth, BT = sp.bodyThick, BL = sp.bodyLen;
            Attach(rig, pal, rig.body, sp.id + "_elite", k =>
            {
                // Four pairs of spikes from 0.25 bodyLen back to 0.25 - 0.51 = -0.26 bodyLen, at
                // ±0.34 bodyWidth, leaning out and back.
                for (int i = 0; i < 4; i++)
                    for (int s = -1; s <= 1; s += 2)
                        k.Claw(MP.Dark, V(s * BW * 0.34f, BT * 0.46f, BL * 0.25f - i * BL * 0.17f), V(s * 0.35f, 1f, -0.5f), Vector3.back, 0.62f, 0.1f, 0.2f, 6, 4);
            });
        }
    }
}
