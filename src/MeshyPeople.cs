/*
 * Replaces a character's existing visuals with a skinned human body loaded from Resources, and
 * keeps a rider's upper legs shrunk. MeshyPeople caches prefabs and materials by id. Attach hides
 * the old renderers, instantiates the body, turns it using its head bones, scales it to the
 * requested height, stands it on the origin, widens the skin bounds and wires up legacy clips with
 * MeshyPersonAnim. MeshyRiderLegs finds its leg bones once in Start and shrinks them again every
 * LateUpdate.
 */
using System.Collections.Generic;
using UnityEngine;
namespace MecaBestias
{
    public class MeshyRiderLegs : MonoBehaviour
    {
        private Transform left;
        private Transform right;

        private void Start()
        {
            // Searches all children, including inactive ones; if a name appears more than once,
            // the last match wins.
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "LeftUpLeg")
                {
                    left = t;
                    continue;
                }
                if (t.name == "RightUpLeg")
                {
                    right = t;
                }
            }
        }

        /// <summary>
        /// LateUpdate runs after animation has written the bones each frame, so this scale
        /// overrides the animated value. Scaling an upper-leg bone also shrinks every bone below
        /// it.
        /// </summary>
        private void LateUpdate()
        {
            if (left != null)
            {
                left.localScale = Vector3.one * 0.01f;
            }
            if (right != null)
            {
                right.localScale = Vector3.one * 0.01f;
            }
        }
    }

    // MeshyPeople.Attach — pone un cuerpo humano con esqueleto (prefab de Resources/Meshy/pj_<id>)
    // dentro del visual de un personaje:
    //   • esconde los renderers que ya había,
    //   • orienta el cuerpo midiendo la dirección de los huesos Head → headfront,
    //   • lo escala a la altura pedida y lo apoya en el suelo,
    //   • recolorea el traje si se pide y añade los clips legacy y MeshyPersonAnim.
    // Si el prefab no está (o no tiene malla skinned) → null y cada sistema sigue con su cápsula.
    public static class MeshyPeople
    {
        /// <summary>
        /// A failed load stores null, so a missing prefab is not reloaded on every call.
        /// </summary>
        static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        static readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();

        /// <summary>
        /// Runs on entering play mode, so the static caches start empty even when the domain is not
        /// reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            prefabs.Clear();
            mats.Clear();
        }

        static GameObject Prefab(string id)
        {
            GameObject prefab;
            if (!prefabs.TryGetValue(id, out prefab))
            {
                prefab = prefabs[id] = Resources.Load<GameObject>("Meshy/pj_" + id + "/pj_" + id);
            }
            return prefab;
        }

        public static bool Has(string id)
        {
            return MeshyBeasts.Enabled && Prefab(id) != null;
        }

        public static Transform Attach(Transform visual, string id, float height = 1.78f, Color? suitFrom = null, Color? suitTo = null, bool greet = false)
        {
            if (visual == null || !Has(id))
            {
                return null;
            }
            // Renderers are hidden with forceRenderingOff rather than disabled, and this happens
            // before the body is instantiated, so the new body's renderers are not affected.
            Renderer[] existing = visual.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < existing.Length; i++)
            {
                existing[i].forceRenderingOff = true;
            }
            GameObject body = Object.Instantiate(Prefab(id), visual, false);
            body.name = "Meshy_pj_" + id;
            Transform root = body.transform;
            root.localPosition = Vector3.zero;
            root.localRotation = Quaternion.identity;
            root.localScale = Vector3.one;
            SkinnedMeshRenderer skin = body.GetComponentInChildren<SkinnedMeshRenderer>();
            // Without a skinned mesh the body is destroyed, the old renderers are shown again and
            // the caller keeps its own visual.
            if (skin == null)
            {
                Object.Destroy(body);
                Renderer[] restored = visual.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < restored.Length; i++)
                {
                    restored[i].forceRenderingOff = false;
                }
                return null;
            }
            skin.sharedMaterial = MaterialFor(id, suitFrom, suitTo);
            Transform head = Find(root, "Head");
            Transform headFront = Find(root, "headfront");
            if (head != null && headFront != null)
            {
                // Measures the head-to-headfront direction in the visual's space and flattens it.
                // A yaw of -atan2(x, z) turns that direction onto +Z; for example, a facing of (1,
                // 0, 0) gives -90°.
                Vector3 forward = visual.InverseTransformDirection(headFront.position - head.position);
                forward.y = 0f;
                if (forward.sqrMagnitude > 1E-08f)
                {
                    root.localRotation = Quaternion.Euler(0f, (0f - Mathf.Atan2(forward.x, forward.z)) * Mathf.Rad2Deg, 0f);
                }
                // Logs only in the editor outside play mode.
                if (Application.isEditor && !Application.isPlaying)
                {
                    Debug.Log("[MeshyPeople] " + id + " frente=" + forward.ToString() + " giro=" + root.localEulerAngles.y);
                }
            }
            else if (Application.isEditor && !Application.isPlaying)
            {
                Debug.Log("[MeshyPeople] " + id + " sin huesos Head/headfront");
            }
            Bounds bounds = MeshyBeasts.SkinnedBounds(visual, skin);
            // Works out to the requested height divided by the measured height; for example, 1.78
            // / 0.9 ≈ 1.98. A height near zero leaves the scale at 1.
            float scale = ((bounds.size.y > 0.0001f) ? (height / (bounds.size.y * Mathf.Max(0.0001f, visual.lossyScale.y) / Mathf.Max(0.0001f, visual.lossyScale.y))) : 1f);
            root.localScale = Vector3.one * scale;
            // Bounds are measured again after scaling, then the body is shifted so it is centred
            // horizontally on the origin with its lowest point at zero.
            bounds = MeshyBeasts.SkinnedBounds(visual, skin);
            root.localPosition += new Vector3(0f - bounds.center.x, 0f - bounds.min.y, 0f - bounds.center.z);
            Bounds localBounds = MeshyBeasts.SkinnedBounds(skin.rootBone != null ? skin.rootBone : skin.transform, skin);
            // Grows the skin bounds by 40% of their diagonal on each axis, so animated poses that
            // reach outside the measured pose are less likely to be culled.
            localBounds.Expand(localBounds.size.magnitude * 0.4f);
            skin.localBounds = localBounds;
            Animation animation = body.GetComponent<Animation>();
            if (animation != null)
            {
                // Adds only legacy clips from the id's folder whose name is not already on the
                // Animation component.
                AnimationClip[] clips = Resources.LoadAll<AnimationClip>("Meshy/pj_" + id);
                foreach (AnimationClip clip in clips)
                {
                    if (clip != null && clip.legacy && animation.GetClip(clip.name) == null)
                    {
                        animation.AddClip(clip, clip.name);
                    }
                }
                // Skipped when the prefab has no Animation component.
                body.AddComponent<MeshyPersonAnim>().Init(animation, greet);
            }
            return root;
        }

        /// <summary>
        /// Depth-first and pre-order: it checks the node itself first and returns the first match.
        /// </summary>
        static Transform Find(Transform t, string name)
        {
            if (t.name == name)
            {
                return t;
            }
            foreach (Transform child in t)
            {
                Transform found = Find(child, name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        static Material MaterialFor(string id, Color? from, Color? to)
        {
            Texture2D tex = Resources.Load<Texture2D>("Meshy/pj_" + id + "/pj_" + id + "_color");
            // Recolouring happens only when both colours are given and their RGB differences sum
            // to more than 0.05; for example, red to (0.98, 0.01, 0.01) sums to 0.04, so the
            // texture is left as it is.
            bool recolor = from.HasValue && to.HasValue && Mathf.Abs(from.Value.r - to.Value.r) + Mathf.Abs(from.Value.g - to.Value.g) + Mathf.Abs(from.Value.b - to.Value.b) > 0.05f;
            // The key includes only the target colour.
            string key = id + (recolor ? "_" + ColorUtility.ToHtmlStringRGB(to.Value) : "");
            Material value;
            // A cached material that has since been destroyed compares equal to null and is
            // rebuilt.
            if (mats.TryGetValue(key, out value) && value != null)
            {
                return value;
            }
            // A missing texture falls back to a plain grey material.
            value = ((tex == null) ? Mats.Solid(Color.gray, 0.15f, 0.3f)
                : Mats.TexturedLit(recolor ? MeshyBeasts.Recolor(tex, from.Value, to.Value) : tex, Color.white, 0.1f, 0.3f));
            mats[key] = value;
            return value;
        }
    }
}
