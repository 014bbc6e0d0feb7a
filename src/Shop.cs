using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    // ===== CATÁLOGO DE LA TIENDA (apariencia, comodidad y fichas de estrategia) =====
    // Las compras se guardan en el perfil como ids (PlayerProfile.shopOwned). La apariencia y la
    // comodidad se compran UNA vez (quedan siempre); las FICHAS son consumibles y se usan con
    // ApplyFicha.
    public static class Shop
    {
        /// <summary>
        /// Category used to group catalog entries; no item in All is given Pase.
        /// </summary>
        public enum Cat { Apariencia, Comodidad, Fichas, Pase }

        /// <summary>
        /// Plain data record for one catalog entry. Its id is what gets stored in the profile, so
        /// ids must stay stable and unique for Owns and Get to work.
        /// </summary>
        public class Item
        {
            public string id, name, desc;
            public Cat cat;
            public int price;
            public bool ficha;         // una ficha de estrategia: consumible
            public string requiere;    // id de la compra previa, o null
        }

        /// <summary>
        /// Catalog in display order. Names and descriptions pass through L.T once, when this static
        /// list is built. Items with a requiere id (garaje_2, garaje_3, expedicion_2, rancho_2)
        /// chain onto the previous step, and only the three ficha_ items pass ficha = true. The
        /// garaje_, expedicion_ and rancho_ prefixes are what ExtraGarage, ExtraExpeditions and
        /// ExtraRanch count, so new slot items must keep those prefixes.
        /// </summary>
        public static readonly List<Item> All = new List<Item>
        {
            I("pint_cromo", L.T("Pintura Cromo"), Cat.Apariencia, 15, L.T("Pintura especial para tus bestias.")),
            I("pint_carbono", L.T("Pintura Carbono"), Cat.Apariencia, 15, L.T("Pintura especial para tus bestias.")),
            I("pint_neon", L.T("Pintura Neón"), Cat.Apariencia, 15, L.T("Pintura especial para tus bestias.")),
            I("pint_holograma", L.T("Pintura Holograma"), Cat.Apariencia, 15, L.T("Pintura especial para tus bestias.")),
            I("pint_lava", L.T("Pintura Lava viva"), Cat.Apariencia, 15, L.T("Pintura especial para tus bestias.")),
            I("pint_aurora", L.T("Pintura Aurora"), Cat.Apariencia, 15, L.T("Pintura especial para tus bestias.")),
            I("calc_rayo2", L.T("Calcomanía Rayo doble"), Cat.Apariencia, 10, L.T("Calcomanía luminosa para los costados.")),
            I("calc_calavera", L.T("Calcomanía Calavera"), Cat.Apariencia, 10, L.T("Calcomanía luminosa para los costados.")),
            I("calc_alas", L.T("Calcomanía Alas"), Cat.Apariencia, 10, L.T("Calcomanía luminosa para los costados.")),
            I("calc_corona", L.T("Calcomanía Corona"), Cat.Apariencia, 10, L.T("Calcomanía luminosa para los costados.")),
            I("traje_1", L.T("Traje Comando"), Cat.Apariencia, 15, L.T("Traje para tu piloto.")),
            I("traje_2", L.T("Traje Cromado"), Cat.Apariencia, 15, L.T("Traje para tu piloto.")),
            I("traje_3", L.T("Traje Sombra roja"), Cat.Apariencia, 15, L.T("Traje para tu piloto.")),
            I("casco_1", L.T("Casco Visor naranja"), Cat.Apariencia, 15, L.T("Casco para tu piloto.")),
            I("casco_2", L.T("Casco Visor rosa"), Cat.Apariencia, 15, L.T("Casco para tu piloto.")),
            I("casco_3", L.T("Casco Visor negro"), Cat.Apariencia, 15, L.T("Casco para tu piloto.")),
            I("aura_fuego", L.T("Aura de fuego"), Cat.Apariencia, 30, L.T("Brillo que rodea a la bestia que pilotas.")),
            I("aura_hielo", L.T("Aura de hielo"), Cat.Apariencia, 30, L.T("Brillo que rodea a la bestia que pilotas.")),
            I("aura_sombra", L.T("Aura de sombra"), Cat.Apariencia, 30, L.T("Brillo que rodea a la bestia que pilotas.")),
            I("aura_oro", L.T("Aura de oro"), Cat.Apariencia, 30, L.T("Brillo que rodea a la bestia que pilotas.")),
            I("garaje_1", L.T("+1 lugar en el garaje"), Cat.Comodidad, 30, L.T("Guarda una bestia más.")),
            I("garaje_2", L.T("+1 lugar en el garaje (2.º)"), Cat.Comodidad, 30, L.T("Guarda una bestia más."), "garaje_1"),
            I("garaje_3", L.T("+1 lugar en el garaje (3.º)"), Cat.Comodidad, 30, L.T("Guarda una bestia más."), "garaje_2"),
            I("expedicion_1", L.T("+1 lugar de expedición"), Cat.Comodidad, 40, L.T("Una expedición más a la vez.")),
            I("expedicion_2", L.T("+1 lugar de expedición (2.º)"), Cat.Comodidad, 40, L.T("Una expedición más a la vez."), "expedicion_1"),
            I("rancho_1", L.T("+1 lugar en el rancho"), Cat.Comodidad, 30, L.T("Una bestia más descansando en el rancho.")),
            I("rancho_2", L.T("+1 lugar en el rancho (2.º)"), Cat.Comodidad, 30, L.T("Una bestia más descansando en el rancho."), "rancho_1"),
            I("ficha_especialidad", L.T("Cambio de especialización sin esperar"), Cat.Fichas, 15, L.T("Tu próximo cambio de especialización es inmediato y gratis."), null, true),
            I("ficha_talentos", L.T("Reinicio de talentos"), Cat.Fichas, 10, L.T("Reinicia gratis los talentos de la bestia elegida en el hangar."), null, true),
            I("ficha_comandante", L.T("Reinicio del árbol de comandante"), Cat.Fichas, 20, L.T("Te devuelve todos los puntos de comandante."), null, true),
        };

        /// <summary>
        /// Factory used by the list above; req and ficha default to null and false, so most entries
        /// omit them.
        /// </summary>
        static Item I(string id, string name, Cat cat, int price, string desc, string req = null, bool ficha = false)
        {
            return new Item { id = id, name = name, cat = cat, price = price, desc = desc, requiere = req, ficha = ficha };
        }

        // Ids paralelos a los índices de pintura / calcomanía a partir de FirstPaint / FirstDecal.
        public const int FirstPaint = 35, FirstDecal = 16;
        /// <summary>
        /// Base indices for the three suits and three helmets. SuitUnlocked and HelmetUnlocked
        /// subtract them and build the ids traje_1..3 and casco_1..3 by number instead of reading
        /// an array.
        /// </summary>
        public const int FirstSuit = 7, FirstHelmet = 6;
        /// <summary>
        /// With FirstPaint = 35, paint 37 gives i = 2 and checks pint_neon. Paint 41 gives i = 6,
        /// past the six ids, and is reported as locked.
        /// </summary>
        static readonly string[] PaintIds = { "pint_cromo", "pint_carbono", "pint_neon", "pint_holograma", "pint_lava", "pint_aurora" };
        /// <summary>
        /// With FirstDecal = 16, decal 19 checks calc_corona, and decal 20 falls outside the four
        /// ids.
        /// </summary>
        static readonly string[] DecalIds = { "calc_rayo2", "calc_calavera", "calc_alas", "calc_corona" };

        public const string FounderTitle = "Piloto Fundador";

        // Auras: índice fijo (0 = sin aura; luego las de tienda, las de pase y la de fundador).
        public static readonly string[] AuraIds = { "", "aura_fuego", "aura_hielo", "aura_sombra", "aura_oro",
                                                    "pase_aura_0", "pase_aura_1", "pase_aura_2", "pase_aura_3", "pase_aura_4", "pase_aura_5", "fundador" };
        /// <summary>
        /// AuraNames and AuraColors are indexed by the same aura number as AuraIds, so all three
        /// arrays must keep twelve entries in the same order.
        /// </summary>
        public static readonly string[] AuraNames = { L.T("Sin aura"), L.T("Fuego"), L.T("Hielo"), L.T("Sombra"), L.T("Oro"), L.T("Tormenta"), L.T("Magma"), L.T("Glaciar"), L.T("Jade"), L.T("Eclipse"), L.T("Oro real"), L.T("Fundador") };
        public static readonly Color[] AuraColors = { Color.white, new Color(1f, 0.45f, 0.1f), new Color(0.55f, 0.9f, 1f), new Color(0.45f, 0.2f, 0.7f), new Color(1f, 0.82f, 0.25f),
            new Color(0.35f, 0.5f, 1f), new Color(1f, 0.3f, 0.05f), new Color(0.75f, 0.95f, 1f), new Color(0.2f, 0.9f, 0.55f), new Color(0.6f, 0.2f, 0.9f), new Color(1f, 0.85f, 0.4f),
            new Color(1f, 0.8f, 0.3f) };
        /// <summary>
        /// Index of "fundador" in AuraIds. SparkColor swaps in FounderSpark for this index, so the
        /// founder ring and its sparks use different colors.
        /// </summary>
        public const int FounderAura = 11;
        static readonly Color FounderSpark = new Color(0.62f, 0.3f, 1f);

        // Devuelve el item, o null si el id no es válido.
        public static Item Get(string id)
        {
            // Linear search by id; returns the first match.
            return All.Find(x => x.id == id);
        }

        public static bool Owns(PlayerProfile p, string id)
        {
            // Returns false for a null profile or a null purchase list instead of throwing.
            return p != null && p.shopOwned != null && p.shopOwned.Contains(id);
        }

        // Cuántas unidades del mismo tipo tiene (p. ej. "garaje_").
        public static int Count(PlayerProfile p, string prefix)
        {
            if (p == null || p.shopOwned == null) return 0;
            int n = 0;
            // Any stored id starting with the prefix counts, whatever follows it. For "garaje_", a
            // profile holding garaje_1 and garaje_2 gives 2.
            foreach (string s in p.shopOwned) if (s.StartsWith(prefix)) n++;
            return n;
        }

        // Reemplaza las compras del perfil: sin vacías, sin ids con '#', sin "completa" y sin repetidos.
        public static void SetOwned(PlayerProfile p, System.Collections.Generic.IEnumerable<string> compras)
        {
            // Null input leaves the existing purchases untouched.
            if (p == null || compras == null) return;
            var nuevo = new System.Collections.Generic.List<string>();
            // Example: garaje_1, "", garaje_1, a#b, completa, traje_2 becomes garaje_1, traje_2.
            // The filtered list is assigned to the profile only after it is complete.
            foreach (string c in compras)
                if (!string.IsNullOrEmpty(c) && c.IndexOf('#') < 0 && c != "completa"
                    && !nuevo.Contains(c)) nuevo.Add(c);
            p.shopOwned = nuevo;
        }

        public static bool PaintUnlocked(PlayerProfile p, int paint)
        {
            // A negative offset and an offset past the id array both return false, so indices
            // below FirstPaint never count as shop paints.
            int i = paint - FirstPaint;
            return i >= 0 && i < PaintIds.Length && Owns(p, PaintIds[i]);
        }

        public static bool DecalUnlocked(PlayerProfile p, int decal)
        {
            int i = decal - FirstDecal;
            return i >= 0 && i < DecalIds.Length && Owns(p, DecalIds[i]);
        }

        // Trajes/cascos del piloto a la venta: tres de cada uno a partir de FirstSuit / FirstHelmet.
        public static bool SuitUnlocked(PlayerProfile p, int suit)
        {
            // Suit 7 gives i = 0 and checks traje_1, and suit 9 checks traje_3. Suit 10 is out of
            // range.
            int i = suit - FirstSuit;
            return i >= 0 && i < 3 && Owns(p, "traje_" + (i + 1));
        }

        public static bool HelmetUnlocked(PlayerProfile p, int h)
        {
            // Helmet 6 checks casco_1, and helmet 8 checks casco_3.
            int i = h - FirstHelmet;
            return i >= 0 && i < 3 && Owns(p, "casco_" + (i + 1));
        }

        public static bool Founder(PlayerProfile p)
        {
            // fundador has no entry in All, so Get returns null for it. Ownership depends only on
            // the id being present in the profile list.
            return Owns(p, "fundador");
        }

        // Lugares extra comprados.
        public static int ExtraGarage(PlayerProfile p)
        {
            // Counted by prefix, so each bought slot item adds one.
            return Count(p, "garaje_");
        }

        public static int ExtraExpeditions(PlayerProfile p)
        {
            return Count(p, "expedicion_");
        }

        public static int ExtraRanch(PlayerProfile p)
        {
            return Count(p, "rancho_");
        }

        static Color SparkColor(int a)
        {
            // Affects only the sparks; the ring material in TickAura reads AuraColors directly.
            return a == FounderAura ? FounderSpark : AuraColors[a];
        }

        public static bool AuraOwned(PlayerProfile p, int a)
        {
            // Index 0 or below means no aura and is always allowed, and indices past AuraIds are
            // refused. Otherwise the id may come from a shop purchase or from the season pass, so
            // pase_aura_ ids pass through SeasonPass.Has.
            return a <= 0 || (a < AuraIds.Length && (Owns(p, AuraIds[a]) || SeasonPass.Has(p, AuraIds[a])));
        }

        // Fichas de estrategia: se aplican al perfil o a la bestia del hangar. Devuelve el mensaje.
        public static string ApplyFicha(GameManager gm, string id, BeastData beast)
        {
            // gm and its Profile are dereferenced without checks, so both must be set before
            // calling.
            PlayerProfile p = gm.Profile;
            // An id that matches no case changes nothing and returns an empty message.
            switch (id)
            {
                case "ficha_especialidad":
                    p.specFreeChange = true;   // el próximo cambio es inmediato y gratis
                    return L.T("Listo: tu próximo cambio de especialización es inmediato y gratis.");
                case "ficha_talentos":
                    // Without a beast, this case only returns a message and changes nothing.
                    if (beast == null) return L.T("No hay bestia elegida: la ficha no se usó (avísale al estudio).");
                    // Clearing the rank list frees every spent point, because Talents.Spent sums
                    // the stored ranks. The game manager is then notified with the same beast.
                    beast.talents.Clear(); gm.OnTalentsChanged(beast);   // reset gratis de la bestia del hangar
                    return L.T("Talentos de ") + beast.DisplayName + L.T(" reiniciados gratis.");
                // The refund itself is delegated to Commander.RespecFree; this case only builds
                // the message.
                case "ficha_comandante": Commander.RespecFree(gm); return L.T("Árbol de comandante reiniciado: tienes todos tus puntos de nuevo.");
            }
            return "";
        }

        // Aura visible: anillo giratorio + chispas de color alrededor de la bestia pilotada. Se
        // construye con primitivas (no hace falta prefab). Se reconstruye si cambia la bestia o el aura.
        static Transform auraRoot;
        /// <summary>
        /// auraFor and auraKind record what auraRoot was built for. A value of -1 means nothing is
        /// built, which forces a rebuild on the next valid call.
        /// </summary>
        static BeastController auraFor;
        static int auraKind = -1;
        /// <summary>
        /// Counts down by frame time, and a new spark spawns each time it reaches zero.
        /// </summary>
        static float sparkTimer;

        public static void TickAura(GameManager gm)
        {
            PlayerProfile p = gm.Profile;
            BeastController b = gm.Deployed;
            // An aura that is not owned falls back to 0, so an unowned selection shows nothing.
            int kind = p != null && AuraOwned(p, p.aura) ? p.aura : 0;
            // No beast, a dead or hidden beast, or no aura: any existing ring is destroyed and the
            // tracking fields reset, so the next valid call rebuilds from scratch.
            if (b == null || !b.IsAlive || kind <= 0 || b.Hidden)
            {
                if (auraRoot != null) { Object.Destroy(auraRoot.gameObject); auraRoot = null; }
                auraFor = null; auraKind = -1;
                return;
            }
            // Rebuilds only when the ring is missing or the beast or aura index changed; otherwise
            // the existing ring is reused.
            if (auraRoot == null || auraFor != b || auraKind != kind)
            {
                if (auraRoot != null) Object.Destroy(auraRoot.gameObject);
                auraFor = b; auraKind = kind;
                // The ring is parented to the beast 0.2 units up, so it moves with the beast. The
                // Destroy above removes the old ring when switching beasts.
                auraRoot = Shapes.Pivot("Aura", b.transform, Vector3.up * 0.2f);
                Material glow = Mats.Glow(AuraColors[kind], 2.4f);
                // The radius grows with the beast: Radius 2 gives r = 2 × 1.4 + 1 = 3.8.
                float r = b.Radius * 1.4f + 1f;
                for (int i = 0; i < 10; i++)   // anillo de chispas girando
                {
                    // Ten cubes sit 36° apart. Each is turned by its own angle, so its long z side
                    // points outward from the center.
                    float ang = i * Mathf.PI * 2f / 10f;
                    Shapes.Make(PrimitiveType.Cube, auraRoot, new Vector3(Mathf.Sin(ang) * r, 0f, Mathf.Cos(ang) * r),
                        new Vector3(0.25f, 0.08f, 0.6f), glow, Quaternion.Euler(0f, ang * Mathf.Rad2Deg, 0f));
                }
            }
            // Spins 60° per second around the world up axis; scaling by deltaTime keeps the speed
            // independent of frame rate.
            auraRoot.Rotate(0f, 60f * Time.deltaTime, 0f, Space.World);
            sparkTimer -= Time.deltaTime;
            if (sparkTimer <= 0f)     // chispas que suben y se desvanecen
            {
                // Resetting to 0.18 s gives about five or six sparks per second.
                sparkTimer = 0.18f;
                // The spawn point is at a random height between 0.3 and the beast's Height, offset
                // by a random point within its Radius. Spark size scales with b.Size.
                Effects.Spark(b.transform.position + Vector3.up * Random.Range(0.3f, b.Height) + Random.insideUnitSphere * b.Radius,
                    SparkColor(kind), 0.9f * b.Size, 0.35f);
            }
        }
    }
}
