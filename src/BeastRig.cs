using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    public class Leg { public Transform hip,knee; public float phaseOffset,hipRest,kneeRest; public bool front; }
    /// <summary>
    /// Rest fields (bodyRest, headRest, tailRest) are recorded by BeastBuilder.Build only after
    /// every part and attached model is in place.
    /// </summary>
    public class BeastRig
    {
        public Transform model,body,head,turretYaw,turretPitch,turretYaw2,turretPitch2;
        public readonly List<Transform> muzzles2=new List<Transform>();
        public readonly List<Transform> muzzles=new List<Transform>();
        public readonly List<Leg> legs=new List<Leg>(); public readonly List<Transform> tail=new List<Transform>();
        public readonly List<Quaternion> tailRest=new List<Quaternion>();
        public Vector3 bodyRest; public Quaternion headRest=Quaternion.identity;
        public Material glowMat,glowMatBright;
        public Color primary,secondary,glow;
        public readonly List<Renderer> glowRenderers=new List<Renderer>();
        // models.json
        public Transform meshy;                 // modelo encargado (desactiva el proc.)
        public readonly List<Transform> wings=new List<Transform>();     // bisagras de cada ala
        public readonly List<Transform> pincers=new List<Transform>();   // mandíbulas
        public readonly List<Transform> pincerTips=new List<Transform>(); // puntas cortantes
        public readonly List<Renderer> bodyRenderers=new List<Renderer>();
        public readonly List<Renderer> evoRenderers=new List<Renderer>();
        public readonly List<Renderer> armorRenderers=new List<Renderer>();
        public float legLength,topHeight;
    }

    public static class BeastBuilder
    {
        // Partida en curso: colorea el modelo en el hangar y usa los planos de su especialización.
        public static Color? nextPaint;
        /// <summary>
        /// These next values are one-shot: Build reads each one and resets it, so a setting affects
        /// only the next beast built.
        /// </summary>
        public static int nextEvoRoute;
        public static bool nextShiny;      // descubierto: colores de rareza, fuera de encargo
        public static int nextDecal;
        public static string nextModel;     // carpeta del modelo encargado (planos de colorido)

        // Los tonos de siempre pero descubiertos: giro amplio de matiz, más saturación y brillo.
        public static Color ShinyColor(Color c)
        {
            Color.RGBToHSV(c, out float h, out float s, out float v);
            // Example: hue 0.8 becomes 0.25; saturation gets a 0.35 floor before the 1.15 boost,
            // so it is at least about 0.40; value 0 rises to the 0.25 floor and value 1 caps at 1.
            h = (h + 0.45f) % 1f;
            s = Mathf.Clamp01(Mathf.Max(s, 0.35f) * 1.15f);
            v = Mathf.Clamp(v * 1.15f + 0.1f, 0.25f, 1f);
            return Color.HSVToRGB(h, s, v);
        }

        public static BeastRig Build(SpeciesDef sp, ArmorDef armor, PartDef weapon, bool wild, bool elite,
                                     bool evolved, Transform root, float size, PartDef weapon2 = null)
        {
            var rig = new BeastRig();
            var color = sp.primary; var color2 = sp.secondary; var glowCol = sp.glow;
            // Cleared straight away so a shiny flag never carries over to a later build.
            var wasShiny = nextShiny; nextShiny = false;
            if (wasShiny)
            {
                color = ShinyColor(color); color2 = ShinyColor(color2);
                glowCol = new Color(1f, 0.95f, 0.7f);
            }
            // Wild beasts ignore the paint, but it is still cleared below.
            if (nextPaint is Color paint && !wild)
                color = Color.Lerp(color, paint, 0.8f);
            nextPaint = null;
            // Applied after the paint, so the armour tint blends with the painted colour at half
            // weight.
            if (armor != null && armor.VisualId != "std") color = Color.Lerp(color, armor.tint, 0.5f);
            // Shiny wild beasts keep their shiny colours and glow.
            if (wild && !wasShiny)
            {
                color = Color.Lerp(color, new Color(0.28f, 0.24f, 0.22f), 0.5f);
                color2 = Color.Lerp(color2, new Color(0.2f, 0.18f, 0.16f), 0.4f);
                glowCol = new Color(1f, 0.25f, 0.1f);
            }
            // Runs after the wild block, so an elite glow replaces the wild one; an evolved glow
            // below replaces both.
            if (elite)
            {
                glowCol = new Color(1f, 0.1f, 0.65f);
                color2 = Color.Lerp(color2, Color.black, 0.45f);
            }
            if (evolved) glowCol = EvoRoutes.Glow[Mathf.Clamp(nextEvoRoute, 0, 2)];
            // -1 marks a non-evolved beast; the clamp keeps the route inside the three Glow
            // entries.
            int routeUsed = evolved ? Mathf.Clamp(nextEvoRoute, 0, 2) : -1;
            nextEvoRoute = 0;
            rig.primary = color; rig.secondary = color2; rig.glow = glowCol;
            var pal = BeastModels.MakePalette(sp, color, color2, glowCol);
            rig.glowMat = pal.glow; rig.glowMatBright = pal.glowBright;
            // La carrocería completa cuelga de un pivote escalable: así el mismo rig se ve
            // a otra escala fuera de combate y a tamaño real en combate.
            rig.model = Shapes.Pivot("Modelo", root, Vector3.zero);
            rig.model.localScale = Vector3.one * size;
            BeastModels.Build(sp, rig, pal, weapon, weapon2, armor, evolved, elite);
            // Read only after BeastModels.Build, and cleared even for wild beasts that skip the
            // decal.
            int decalUsed = nextDecal; nextDecal = 0;
            string modelUsed = nextModel; nextModel = null;
            if (decalUsed > 0 && !wild) Decals.Apply(rig, sp, decalUsed);

            // Modelo de models.json si existe; si no, queda el procedural recién creado.
            MeshyBeasts.Attach(sp, rig, color, wild && !wasShiny, routeUsed, armor != null ? armor.VisualId : null, modelUsed);
            // Cada modelo trae su armadura; encima se pinta la capa del jugador
            // (heredada en evolución) o la placa estándar de la categoría.
            bool metaArmor = MeshyBeasts.IsArmorModel(rig) || (routeUsed >= 0 && MeshyBeasts.IsOmegaModel(rig))
                             || MeshyArmor.Dress(sp, rig, armor);
            // Hidden rather than destroyed, so the procedural armour stays in the hierarchy under
            // the model's own armour.
            if (metaArmor) foreach (var r in rig.armorRenderers) if (r != null) r.forceRenderingOff = true;

            // Captured last so the rest pose reflects the final rig; body and head must be
            // assigned by this point.
            rig.bodyRest = rig.body.localPosition; rig.headRest = rig.head.localRotation;
            // tailRest is index-aligned with tail.
            foreach (var t in rig.tail) rig.tailRest.Add(t.localRotation);
            return rig;
        }
    }
}
