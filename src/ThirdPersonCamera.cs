using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// Cámara de tercera persona que da vueltas alrededor de su objetivo.
    /// El ratón mueve la cámara (no gira el personaje): el personaje se alinea
    /// con la dirección en la que mira la cámara.
    /// Si algo se interpone entre la cámara y el personaje, la cámara se acerca
    /// para que el personaje nunca quede tapado; y si sigue sin verse, se eleva
    /// por encima para evitar el fondo personaje-árbol / personaje-caja.
    /// Durante la caza/combate el apuntado (<see cref="AimAssist"/>) manda sobre
    /// el giro libre: la cámara y el personaje pasan a mirar al mismo blanco.
    /// </summary>
    public class ThirdPersonCamera : MonoBehaviour
    {
        public Transform target;   // el personaje
        public float height = 1.6f;  // altura a la que mira dentro del personaje
        public float distance = 6f;  // distancia deseada por defecto
        public float minDistance = 2.5f;
        public float maxDistance = 30f;
        public float sensitivity = 0.12f;
        /// <summary>Giro horizontal actual. Solo lo usa la bestia al subirse a bordo,
        /// para que al bajar salga mirando hacia dónde miraba la cámara.</summary>
        public float yaw;
        public float pitch = 15f;    // un poco desde arriba

        private float desiredDistance = 6f;
        private float currentDistance = 6f;
        private float lift;           // elevación añadida para esquivar obstáculos duros
        private float shove;          // adelanto del pivote junto a una pared

        // Zona propia de la bestia que lleva a cuestas: si la cámara entraría en ella, sube por
        // encima en vez de quedarse dentro viendo las patas.
        private float boxAt = -10f;
        private Transform boxOf;     // de quién es la caja en caché
        private Bounds ownBox;
        private bool hasBox;
        private string boxInfo;
        private readonly System.Collections.Generic.List<Renderer> hiddenCrowns = new System.Collections.Generic.List<Renderer>();
        private static readonly Collider[] crownHits = new Collider[8];

        // Cuántos renderers están ocultos ahora mismo junto a la cámara.
        public int HiddenCrowns { get { return hiddenCrowns.Count; } }

        // Apunta una esfera al punto de vista de la cámara y oculta cualquier
        // pieza (y sus hijos) que entre en él. Se llama tras fijar la
        // pose final de la cámara, y antes del sacudido (que es decorativo).
        private void HideCrowns(Vector3 p)
        {
            // Pieces hidden last frame are shown again first, so a piece stays hidden only while
            // the camera is still inside it.
            foreach (Renderer r in hiddenCrowns) if (r != null) r.forceRenderingOff = false;
            hiddenCrowns.Clear();
            // Only layer 30 counts, triggers included, within 0.2 m of the camera. The shared
            // eight-slot buffer caps the colliders looked at in a frame at eight.
            int n = Physics.OverlapSphereNonAlloc(p, 0.2f, crownHits, 1 << 30, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                // The whole hierarchy under the collider's parent is hidden, not only the
                // collider's own object. A collider with no parent hides nothing.
                Transform t = crownHits[i].transform.parent;
                if (t == null) continue;
                foreach (Renderer r in t.GetComponentsInChildren<Renderer>())
                {
                    // A renderer that is already off is not recorded. Two colliders under one
                    // parent then add it only once, and a renderer switched off elsewhere is not
                    // switched back on here.
                    if (r.forceRenderingOff) continue;
                    r.forceRenderingOff = true;
                    hiddenCrowns.Add(r);
                }
            }
        }

        // Vibración breve de la cámara (crujidos, objetos al caer).
        private static float shakeAmp, shakeT, shakeDur;
        public static void Shake(float amplitude, float seconds)
        {
            // A weaker request never cuts short a stronger shake still running. For example, with
            // amplitude 1 over 2 s and 1 s left, the shake stands at 0.5: a 0.4 request is dropped
            // and a 0.6 request replaces it.
            if (shakeT > 0 && shakeAmp * Mathf.Clamp01(shakeT / Mathf.Max(0.01f, shakeDur)) > amplitude) return;
            shakeAmp = amplitude; shakeT = shakeDur = seconds;
        }

        private Camera cam;

        // Mirar a una cosa concreta (teletransporte, NPC, revelación…):
        // reorienta giro y cabeceo y suaviza al colocarse.
        private Transform focusOn;
        private float focusUntil, focusStart = -10f;
        private float focusH;

        private void Awake()
        {
            cam = GetComponent<Camera>();
            // Lo que se ve acaba en la niebla: dibujarlo se acaba también.
            if (cam != null) cam.farClipPlane = 2000f;
        }

        /// <summary>Cambia a quién sigue la cámara (al subirse a bordo, mirar el mundo…)
        /// conservando todo lo demás: elevación y colisión siguen vigentes.</summary>
        public void SetTarget(Transform t, float dist, float h, float minD, float maxD)
        {
            // The new limits apply at once, and the requested distance is clamped into them. The
            // current distance is kept, so the camera eases to the new one.
            target = t; height = h; minDistance = minD; maxDistance = maxD;
            desiredDistance = Mathf.Clamp(dist, minD, maxD);
            // The camera restarts behind the new target's facing.
            if (t != null) yaw = t.eulerAngles.y;
        }

        /// <summary>Detecta colliders duros (árboles, muros, cajas) que se interponen
        /// entre la cámara y el objetivo.</summary>
        private float Clearance(Vector3 pivot, Vector3 dir, float dist, bool ignoreTerrain = false)
        {
            float clearance = dist;
            // SphereCastAll: la cámara no es un punto. Con un raycast la cámara
            // se metía en las ramas al mirar de lado.
            foreach (RaycastHit h in Physics.SphereCastAll(pivot, 0.4f, dir, dist, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                // IsChildOf is also true for the target itself, so the character's own colliders
                // never block.
                if (h.collider.transform.IsChildOf(target)) continue;                       // ignora al personaje
                if (ignoreTerrain && h.collider is TerrainCollider) continue;             // No esquiva laderas al apuntar hacia debajo.
                // Si la esfera parte de dentro de un collider, la hit es distancia 0:
                // no significa que esté libre, hay que medir contra ese collider concreto.
                if (h.distance > 0f) { clearance = Mathf.Min(clearance, h.distance); continue; }
                RaycastHit own;
                // The ray's entry point into that collider, less the sphere radius and floored at
                // 0, becomes the clearance. If the ray misses it, that collider does not shorten
                // anything.
                if (h.collider.Raycast(new Ray(pivot, dir), out own, dist))
                    clearance = Mathf.Min(clearance, Mathf.Max(0f, own.distance - 0.4f));
            }
            // Las piezas (capa 30, también sus triggers) cierran el paso a la cámara.
            foreach (RaycastHit h in Physics.SphereCastAll(pivot, 0.4f, dir, dist, 1 << 30, QueryTriggerInteraction.Collide))
                if (h.distance > 0f) clearance = Mathf.Min(clearance, h.distance);
            // La bestia que el piloto lleva a cuestas también es un duro.
            GameManager gm = GameManager.Instance;
            // When the camera follows the carried beast itself, its box is not treated as an
            // obstacle.
            if (gm != null && gm.Deployed != null && target != gm.Deployed.transform
                && BeastBox(gm.Deployed.transform, out Bounds b) && RayBox(gm.Deployed.transform, b, pivot, dir, dist, 0.4f, out float bh))
                clearance = Mathf.Min(clearance, bh);
            // Always between 0 and dist.
            return clearance;
        }

        // Depuración: caja y alto de la bestia a cuestas.
        // No recalcula los límites: BeastBox mantiene la caché.
        public string BoxInfo(Transform t) { BeastBox(t, out _); return boxInfo; }

        // Zona propia de la bestia: su volumen.
        public bool OwnBox(Transform t, out Bounds b) { return BeastBox(t, out b); }
        private bool BeastBox(Transform t, out Bounds b)
        {
            // The box is rebuilt when the beast changes or after 1 s of unscaled time, so it can
            // lag up to a second behind pose or part changes.
            if (t != boxOf || Time.unscaledTime - boxAt > 1f)
            {
                boxOf = t; boxAt = Time.unscaledTime; hasBox = false;
                BeastController inst = t != null ? t.GetComponent<BeastController>() : null;
                // Without a BeastController, or with a height of 0.5 or less, the body is taken as
                // 3 m tall.
                float bodyH = inst != null && inst.Height > 0.5f ? inst.Height : 3f;
                string bodyPart = "-", bigPart = "-";
                float bodyVol = 0f, bigVol = 0f;
                if (t != null)
                    foreach (Renderer r in t.GetComponentsInChildren<Renderer>())
                    {
                        // Pieces hidden by HideCrowns have forceRenderingOff set, so they drop out
                        // of the box while the camera sits in them.
                        if (!r.enabled || r.forceRenderingOff) continue;
                        if (!(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
                        // Caja real de la pieza a partir de su malla, en el espacio de la
                        // bestia. Si no se puede leer la malla se usa RBounds.
                        Bounds pb;
                        if (r is SkinnedMeshRenderer sm && sm.sharedMesh != null)
                        {
                            // Maps the mesh's local space into the beast root's local space. The
                            // eight corners of the mesh bounds are carried across, and the box
                            // wraps them.
                            Matrix4x4 worldToRoot = t.worldToLocalMatrix * sm.transform.localToWorldMatrix;
                            Bounds smb = sm.sharedMesh.bounds;
                            Vector3 c = smb.center, e = smb.extents;
                            pb = new Bounds(worldToRoot.MultiplyPoint3x4(c), Vector3.zero);
                            for (int s = 0; s < 8; s++)
                                pb.Encapsulate(worldToRoot.MultiplyPoint3x4(c + new Vector3((s & 1) == 0 ? -e.x : e.x, (s & 2) == 0 ? -e.y : e.y, (s & 4) == 0 ? -e.z : e.z)));
                        }
                        else pb = MeshyBeasts.RBounds(t, r);
                        float vol = pb.size.x * pb.size.y * pb.size.z;
                        // Una pieza demasiado alta, demasiado ancha o que asoma muy por
                        // encima del cuerpo no cuenta para la caja del cuerpo: la
                        // agrandaría y la cámara se apartaría de más.
                        if (pb.size.y > bodyH * 1.4f || pb.size.x > bodyH * 4f
                            || pb.size.z > bodyH * 4f || pb.max.y > bodyH * 1.6f)
                        { if (vol > bigVol) { bigVol = vol; bigPart = r.name + " " + pb.size.ToString("F1"); } continue; }
                        if (vol > bodyVol) { bodyVol = vol; bodyPart = r.name + " " + pb.size.ToString("F1"); }
                        // The box is the union of the pieces that pass. If none pass, hasBox stays
                        // false and the beast blocks nothing.
                        if (!hasBox) { ownBox = pb; hasBox = true; } else ownBox.Encapsulate(pb);
                    }
                // Rebuilt only together with the box, so BoxInfo can read it without extra cost.
                boxInfo = "caja " + (hasBox ? ownBox.min.ToString("F1") + "–" + ownBox.max.ToString("F1") : "ninguna")
                        + " · alto de la bestia " + bodyH.ToString("F1")
                        + " · pieza más grande «" + bodyPart + "» · fuera «" + bigPart + "»";
            }
            // When there is no box, b holds the last box built, so callers must check the return
            // value.
            b = ownBox;
            return hasBox;
        }

        // ¿Está el punto dentro de la caja de la bestia (con margen)?
        public bool InOwnBox(Transform t, Vector3 p, float pad)
        {
            if (t == null || !BeastBox(t, out Bounds b)) return false;
            // Only the x scale converts the world margin to local units.
            float s = Mathf.Max(0.01f, t.lossyScale.x);
            // Expand grows the size, so 2·pad/s adds pad/s per side. For example, pad 0.3 at scale
            // 2 adds 0.15 local, which is 0.3 m in the world.
            b.Expand(2f * pad / s);
            return b.Contains(t.InverseTransformPoint(p));
        }

        // Rayo contra AABB en el espacio local de la bestia. Las cajas de las
        // piezas están en ese espacio, así que se mide todo allí, sin depender
        // de la rotación de la bestia ni de su posición en el mundo.
        private static bool RayBox(Transform t, Bounds b, Vector3 o, Vector3 dir, float dist, float pad, out float hit)
        {
            hit = 0f;
            // El margen es en metros de mundo y la caja está en espacio local:
            // si la bestia está escalada, se dilata en unidades locales
            // lo que el margen ocupa a esa escala.
            float s = Mathf.Max(0.01f, t.lossyScale.x);
            b.Expand(2f * pad / s);
            // Si el origen cae dentro de la propia caja no se cuenta como choque.
            Vector3 p = t.InverseTransformPoint(o), d = t.InverseTransformVector(dir);
            // A camera already inside the box gets no hit here. Leaving the box is handled by the
            // lift search in LateUpdate.
            if (b.Contains(p)) return false;
            // Entradas y salidas del rayo por cada par de lados de la caja (t1,t2 comunes).
            float t1 = 0f, t2 = dist;
            for (int i = 0; i < 3; i++)
            {
                float e0, e1;
                // On an axis the ray runs parallel to, it either stays inside that slab the whole
                // way or misses the box.
                if (Mathf.Abs(d[i]) < 1e-6f) { if (p[i] < b.min[i] || p[i] > b.max[i]) return false; continue; }
                e0 = (b.min[i] - p[i]) / d[i]; e1 = (b.max[i] - p[i]) / d[i];
                if (e0 > e1) { float sw = e0; e0 = e1; e1 = sw; }
                t1 = Mathf.Max(t1, e0); t2 = Mathf.Min(t2, e1);
                if (t1 > t2) return false;
            }
            // The entry distance, not the exit.
            hit = t1;
            return true;
        }

        private void LateUpdate()
        {
            if (target == null) return;

            GameManager gm = GameManager.Instance;

            // Apuntado hacia la presa cercana durante el combate / la caza.
            float aimYaw = 0f, aimPitch = 0f;
            Vector3 head = target.position + Vector3.up * height;
            // Aim assist steers only while piloting and never during the bot demo.
            bool aiming = gm != null && gm.Piloting
                          && !BotInput.Active   // autodemo sin teclado: el giro libre es el apuntado
                          && AimAssist.CameraTarget(head, out aimYaw, out aimPitch);
            if (aiming)
            {
                // Se prueba también desde donde vaya a parar la cámara, por si
                // desde allí el blanco es otro.
                float yD, pD;
                // The camera spot is estimated with the same pitch range and at least 0.5 m from
                // the head, so an unset distance still gives a usable point.
                if (AimAssist.CameraTarget(head + Quaternion.Euler(Mathf.Clamp(aimPitch, -35f, 70f), aimYaw, 0f)
                        * Vector3.back * Mathf.Max(0.5f, currentDistance), out yD, out pD))
                { aimYaw = yD; aimPitch = pD; }
                // Giro suavizado hacia el blanco.
                float k = 1f - Mathf.Exp(-Time.deltaTime * 8f);
                yaw = Mathf.LerpAngle(yaw, aimYaw, k);
                pitch = Mathf.Clamp(Mathf.LerpAngle(pitch, aimPitch, k), -35f, 70f);
            }

            // Foco (teletransporte, NPC, revelación): la cámara mira a su sitio.
            bool focus = Focusing;
            if (focus)
            {
                Vector3 to = focusOn.position - target.position; to.y = 0f;
                // With the focus object almost straight above or below, the target direction is
                // undefined, so the yaw is left as it is.
                if (to.sqrMagnitude > 0.01f)
                {
                    // Unscaled time keeps the focus turning while the game is paused.
                    float k = 1f - Mathf.Exp(-Time.unscaledDeltaTime * 3.5f);
                    yaw = Mathf.LerpAngle(yaw, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, k);
                    pitch = Mathf.LerpAngle(pitch, 24f, k);
                }
            }
            else focusOn = null;

            // With LookEnabled false, neither the mouse nor the wheel moves the camera.
            if (gm == null || gm.LookEnabled)
            {
                // Durante el foco no hay giro libre ni rueda; mientras se apunta,
                // el ratón no gira la cámara.
                if (!focus)
                {
                // While aiming, the mouse is ignored but the wheel still zooms.
                Vector2 look = aiming ? Vector2.zero : GInput.LookDelta();
                // Sensibilidad base por la que elija el jugador.
                float sens = sensitivity * Settings.Sensitivity;
                yaw += look.x * sens;
                pitch -= look.y * sens * (Settings.InvertY ? -1f : 1f);
                pitch = Mathf.Clamp(pitch, -35f, 70f);

                // Rueda del ratón: acercar / alejar.
                float wheel = GInput.Scroll();
                if (wheel != 0f)
                    desiredDistance = Mathf.Clamp(desiredDistance - wheel * desiredDistance * 0.15f, minDistance, maxDistance);
                }
            }

            // Durante una filmación la distancia y el campo de visión no dependen
            // de los ajustes del jugador.
            bool user = !VideoTour.On;
            // The player's factor can take the final distance past maxDistance, up to twice it.
            float dist = desiredDistance * (user ? Mathf.Clamp(Settings.CamDistance, 0.5f, 2f) : 1f);
            // Los ajustes mandan sobre el campo de visión, dentro de un abanico
            // que siempre deja ver al personaje (salvo en el modo foto).
            if (user && cam != null && !PhotoMode.Active) cam.fieldOfView = Mathf.Clamp(Settings.Fov, 50f, 90f);

            Vector3 pivot = target.position + Vector3.up * height;
            float focusB = FocusBlend();
            if (focusB > 0f)
            {
                // During a focus, the pivot moves to 55% of focusH above the object and the
                // distance becomes 2.4·focusH. With focusH 3, that is 1.65 m up and 7.2 m back.
                pivot = Vector3.Lerp(pivot, focusOn.position + Vector3.up * focusH * 0.55f, focusB);
                dist = Mathf.Lerp(dist, focusH * 2.4f, focusB);
            }
            // This local hides the field. It holds this frame's goal, while this.lift holds the
            // smoothed value.
            float lift = 0f;

            bool nearWall = false;
            // Fuera de mazmorras y torres: ¿hay una pared pegada detrás de la cámara?
            if (gm != null && !gm.InDungeon && !gm.InTower && focusB <= 0f)
                nearWall = Clearance(pivot, Quaternion.Euler(pitch, yaw, 0f) * Vector3.back, dist, true) < 0.6f;

            // Junto a una pared el pivote se adelanta un poco antes de elevar.
            float baseShove = nearWall ? 0.45f : 0f;
            // The shove jumps up at once and eases back down.
            shove = nearWall && baseShove > shove ? baseShove : Mathf.Lerp(shove, baseShove, Time.deltaTime * 3f);
            if (shove > 0.01f) pivot += Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * shove;

            // Esquivar obstáculos elevando la cámara.
            if (gm != null)
            {
                // En mazmorras y torres se prueba siempre; fuera, solo junto a una pared.
                if (gm.InDungeon || gm.InTower || nearWall)
                {
                    // Fuera basta con menos hueco, con pasos más finos y hasta el tope
                    // de 80°; dentro se prueban hasta 45° más en pasos de 15°.
                    bool low = !gm.InDungeon && !gm.InTower;
                    // At dist 6, indoors wants 5.1 m of room, while outdoors is content with 2.5
                    // m.
                    float want = low ? Mathf.Min(dist * 0.85f, 2.5f) : dist * 0.85f;
                    float step = low ? 10f : 15f;
                    // At pitch 15 outdoors, the lifts tried are 0, 10, …, 55 and 65. Indoors they
                    // are 0, 15, 30 and 45, with the total pitch still capped at 80.
                    float pit0 = low ? Mathf.Max(0f, 80f - pitch) : 45f;
                    float bestClear = -1f;
                    for (float s = 0f; s <= pit0 + 0.1f; s += step)
                    {
                        float a = Mathf.Min(pitch + s, 80f);
                        float cl = Clearance(pivot, Quaternion.Euler(a, yaw, 0f) * Vector3.back, dist);
                        if (cl >= want) { lift = s; break; }
                        // The first angle always counts as best. A later one replaces it only if
                        // it is more than 0.5 m clearer. With no angle reaching want, the clearest
                        // one is kept.
                        if (cl > bestClear + 0.5f) { bestClear = cl; lift = s; }       // a igualdad, mejor no subir
                        // Que el último paso caiga exacto en el tope.
                        if (s < pit0 && s + step > pit0) s = pit0 - step;
                    }
                }
                else lift = 0f;
            }

            // La bestia a cuestas: la cámara no debe quedar dentro de su caja.
            bool squeeze = false, full = false;
            Transform own = gm != null && gm.Deployed != null ? gm.Deployed.transform : null;
            if (own != null && focusB <= 0f)
            {
                // Only when following the carried beast or its pilot.
                if (target == own || (gm.Pilot != null && target == gm.Pilot.transform))
                {
                    // Se sube desde la elevación ya decidida hasta encontrar un punto
                    // fuera de la caja.
                    float pit0 = Mathf.Max(0f, 80f - pitch);
                    // Starts from the obstacle lift, so this pass can only raise the camera
                    // further. If no angle gets out of the box, the lift is left as it was.
                    for (float s = lift; s <= pit0 + 0.1f; s += 10f)
                    {
                        Vector3 dir = Quaternion.Euler(Mathf.Min(pitch + s, 80f), yaw, 0f) * Vector3.back;
                        float cl = Clearance(pivot, dir, dist);
                        // La cámara no se aleja del personaje más de lo que estaba.
                        float d = Mathf.Max(0.5f, Mathf.Min(cl, Mathf.Max(currentDistance, 0.5f)));
                        // Libre a la distancia actual: se sube hasta aquí y se acerca.
                        if (!InOwnBox(own, pivot + dir * d, 0.3f)) { if (s <= lift + 0.01f) break; lift = s; squeeze = true; break; }
                        // Libre solo a la distancia completa: se coloca allí de inmediato.
                        if (!InOwnBox(own, pivot + dir * Mathf.Max(0.5f, cl), 0.3f))
                        {
                            if (s > lift + 0.01f) { lift = s; squeeze = true; }
                            // full makes the distance snap to the clearance below, even when that
                            // means moving back.
                            full = true;
                            break;
                        }
                        if (s < pit0 && s + 10f > pit0) s = pit0 - 10f;
                    }
                }
            }

            // Subir es inmediato junto a una pared o al salir de la caja; bajar es suave.
            this.lift = (nearWall || squeeze) && lift > this.lift ? lift : Mathf.Lerp(this.lift, lift, Time.deltaTime * 3f);

            Quaternion rot = Quaternion.Euler(Mathf.Min(pitch + this.lift, 80f), yaw, 0f);
            Vector3 camDir = rot * Vector3.back;

            // Measured with the smoothed angle actually used, not the goal angle.
            float hit = Clearance(pivot, camDir, dist);
            // Acercarse es inmediato (y también si hay que salir de la caja); alejarse, suave.
            currentDistance = hit < currentDistance || full ? hit : Mathf.Lerp(currentDistance, hit, Time.deltaTime * 4f);

            // The camera never comes closer than 0.5 m to the pivot.
            transform.position = pivot + camDir * Mathf.Max(0.5f, currentDistance);
            transform.rotation = rot;
            // Done before the shake, so the jitter does not toggle pieces on and off.
            HideCrowns(transform.position);
            // Runs on scaled time, so a pause freezes the shake. The amplitude falls linearly to
            // 0.
            if (shakeT > 0) { shakeT -= Time.deltaTime; transform.position += Random.insideUnitSphere * shakeAmp * Mathf.Clamp01(shakeT / shakeDur); }
        }

        /// <summary>Punto del mundo hacia el que apunta la cámara (centro del encuadre).</summary>
        public Vector3 GetAimPoint(Transform ignoreRoot, float maxDist = 400f)
        {
            Collider hit; return GetAimPoint(ignoreRoot, out hit, maxDist);
        }

        /// <summary>Punto del mundo hacia el que apunta la cámara y qué collider en concreto,
        /// a partir de las hits ordenadas por distancia, ignorando lo que queda entre
        /// la cámara y el personaje.</summary>
        public Vector3 GetAimPoint(Transform ignoreRoot, out Collider hitCollider, float maxDist = 400f)
        {
            hitCollider = null;
            Ray ray = new Ray(transform.position, transform.forward);
            // RaycastAll returns hits in no set order, so they are sorted before the nearest one
            // is taken.
            RaycastHit[] hits = Physics.RaycastAll(ray, maxDist, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit h in hits)
            {
                if (ignoreRoot != null && h.collider.transform.IsChildOf(ignoreRoot)) continue;
                // Hits closer than 90% of the camera distance lie between the camera and the
                // character. At 6 m, the first 5.4 m are skipped.
                if (h.distance < currentDistance * 0.9f) continue;
                hitCollider = h.collider;
                return h.point;
            }
            // With no hit, the point lies maxDist along the view.
            return ray.origin + ray.direction * maxDist;
        }

        public float DesiredDistance
        {
            // Clamped to the limits in force when set.
            set { desiredDistance = Mathf.Clamp(value, minDistance, maxDistance); }
            get { return desiredDistance; }
        }

        /// <summary>Giro horizontal actual (para no darle un tirón brusco a los personajes que siguen a cámara).</summary>
        public float Yaw { get { return yaw; } }

        /// <summary>Mirar a un objeto durante unos segundos: la cámara
        /// gira y se acerca hacia él desde donde esté. Solo mira.</summary>
        public void Focus(Transform t, float seconds, float beastHeight = 3f)
        {
            focusOn = t;
            focusStart = Time.unscaledTime;
            focusUntil = focusStart + seconds;
            // Seconds of zero or less end the focus at once. The height never goes below 1.5.
            focusH = Mathf.Max(1.5f, beastHeight);
        }
        public bool Focusing { get { return focusOn != null && Time.unscaledTime < focusUntil; } }

        // Entradas y salidas del foco con rampa: la cámara no salta.
        private float FocusBlend()
        {
            if (!Focusing) return 0f;
            float now = Time.unscaledTime;
            // The blend ramps in and out over 0.8 s each. A shorter focus never reaches 1: at 0.5
            // s into a 1 s focus, k = 0.625 and the blend is about 0.68.
            float k = Mathf.Min(Mathf.Clamp01((now - focusStart) / 0.8f), Mathf.Clamp01((focusUntil - now) / 0.8f));
            return k * k * (3f - 2f * k);
        }
    }
}
