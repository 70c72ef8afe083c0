/*
 * Gives a humanoid a visible mouth and a talking nod. Attach adds the component once, and Build
 * fits a thin, dark, hidden box to the lower front of the head mesh, parented to the head. Build
 * also makes sure a Ragdoll exists for the same Animator. Each LateUpdate picks a target opening,
 * eases toward it, shows the box and scales its height while it is open enough, and nods the head
 * in step with the opening unless the ragdoll is limp or blending.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PelmeTec
{
    // While someone is talking the face gets an opening mouth and the head nods.
    public class TalkingMouth : MonoBehaviour
    {
        // Puts every mouth into a fixed talking state, raw =
        // value * (0.55 + 0.45 sin); negative = auto.
        public static float ForceLevel = -1f;

        public float Open => open;

        public Transform Mouth => mouth;

        private NetworkPlayer player;
        private PlayerAnimation anim;
        private Ragdoll ragdoll;
        private Transform head;
        private Transform mouth;
        private Vector3 nodAxis;
        private float maxOpen;
        private float open;
        private float nod;


        /// <summary>
        /// Returns any existing component without rebuilding it. A new one needs p to be non-null.
        /// </summary>
        public static TalkingMouth Attach(Animator a, NetworkPlayer p)
        {
            if (!a || !a.isHuman) return null;
            if (a.TryGetComponent(out TalkingMouth m)) return m;
            m = a.gameObject.AddComponent<TalkingMouth>();
            m.player = p;
            m.anim = p.GetComponent<PlayerAnimation>();
            m.Build(a, p.transform);
            return m;
        }


        void Build(Animator a, Transform root)
        {
            head = a.GetBoneTransform(HumanBodyBones.Head);
            // Without a head bone the mouth stays null, and LateUpdate does nothing.
            if (!head) return;
            ragdoll = Ragdoll.For(a, root);

            // the face's directions come from the root, its front, skin, top
            // and sides from the head's vertices
            var forward = head.InverseTransformDirection(root.forward).normalized;
            var up = head.InverseTransformDirection(root.up).normalized;
            var side = Vector3.Cross(up, forward).normalized;
            nodAxis = side;

            float chin = float.MaxValue, top = float.MinValue;
            float minF = float.MaxValue, maxF = float.MinValue;
            var pts = new List<Vector3>();
            BodyShape.ForEachVertex(a.GetComponentInChildren<SkinnedMeshRenderer>(),
                (bone, world) =>
                {
                    if (bone != head && !bone.IsChildOf(head)) return;
                    var l = head.InverseTransformPoint(world);
                    pts.Add(l);
                    minF = Mathf.Min(minF, Vector3.Dot(l, forward));
                    maxF = Mathf.Max(maxF, Vector3.Dot(l, forward));
                });
            // Midpoint of the head's forward extent. Only vertices on the front half count as
            // face.
            float skin = (minF + maxF) * 0.5f;
            foreach (var l in pts)
            {
                if (Vector3.Dot(l, forward) < skin) continue;
                float h = Vector3.Dot(l, up);
                chin = Mathf.Min(chin, h);
                top = Mathf.Max(top, h);
            }

            // These defaults, and chin = -0.05, are used when the head has no vertices.
            float front = 0.2f, l0 = -0.2f, r0 = 0.2f;
            if (pts.Count > 0)
            {
                // Only the lowest 30% of the face height is used to find the sides. For example,
                // chin -0.1 and top 0.15 give a band limit of -0.025.
                float band = chin + (top - chin) * 0.3f;
                front = float.MinValue;
                l0 = float.MaxValue;
                r0 = float.MinValue;
                foreach (var l in pts)
                {
                    if (Vector3.Dot(l, up) > band || Vector3.Dot(l, forward) < skin) continue;
                    front = Mathf.Max(front, Vector3.Dot(l, forward));
                    float h = Vector3.Dot(l, side);
                    l0 = Mathf.Min(l0, h);
                    r0 = Mathf.Max(r0, h);
                }
            }
            else chin = -0.05f;

            float width = r0 - l0;
            if (CS.HasArg("-cs-autotest"))
                Debug.Log($"[Mouth] {a.name}: {pts.Count} head verts, f={forward} u={up} r={side} " +
                          $"chin={chin:0.000} top={top:0.000} front={front:0.000} sides={l0:0.000}..{r0:0.000} " +
                          $"rootFwd={root.forward} headPos={head.position}");

            // Sizes scale with face width. A width of 0.1 gives depth 0.003, a maximum opening of
            // 0.02 and a box 0.034 wide.
            float depth = width * 0.03f;
            maxOpen = width * 0.2f;

            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = "Mouth";
            Destroy(go.GetComponent<Collider>());
            mouth = go.transform;
            mouth.SetParent(head, false);
            mouth.localRotation = Quaternion.LookRotation(forward, up);
            // Centred between the sides, raised by 20% of the width above the chin and set just in
            // front of the foremost face point.
            mouth.localPosition = side * ((l0 + r0) * 0.5f) + up * (chin + width * 0.2f) +
                                  forward * (front + depth * 0.5f + 0.004f);
            mouth.localScale = new Vector3(width * 0.34f, 0.001f, depth);
            var r = go.GetComponent<Renderer>();
            r.sharedMaterial = Resources.Load<Material>("CS_Ring");
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var mpb = new MaterialPropertyBlock();
            mpb.SetColor("_BaseColor", new Color(0.17f, 0.04f, 0.05f, 1f));
            r.SetPropertyBlock(mpb);
            go.layer = gameObject.layer;
            go.SetActive(false);
        }

        /// <summary>
        /// Priority order: forced level, then falling while limp, then laughing, then the voice
        /// chat level.
        /// </summary>
        private float Target()
        {
            if (ForceLevel >= 0f)
                return ForceLevel * (0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.time * 17f)));
            // falling while limp keeps the mouth wide open
            if (player && player.Limp && player.Motor && !player.Motor.Grounded)
                return 0.85f + 0.15f * Mathf.Sin(Time.time * 30f);
            if (anim && anim.Laughing)
                return 0.45f + 0.55f * Mathf.Abs(Mathf.Sin(Time.time * 16f));
            return VoiceChat.Instance ? VoiceChat.Instance.MouthOpen(player) : 0f;
        }

        void LateUpdate()
        {
            if (!mouth) return;
            float want = Target();
            // Opens at 22 per second and closes at 10, so going from 0 to 1 takes about 0.045 s.
            open = Mathf.MoveTowards(open, want, Time.deltaTime * (want > open ? 22f : 10f));
            // Below 0.06 the box is hidden rather than scaled thin.
            bool show = open > 0.06f;
            if (mouth.gameObject.activeSelf != show) mouth.gameObject.SetActive(show);
            if (show)
            {
                var s = mouth.localScale;
                s.y = maxOpen * open;
                mouth.localScale = s;
            }

            // Eases the nod to zero while the ragdoll is limp or blending, so it doesn't fight
            // physics or the recovery blend.
            nod = Mathf.MoveTowards(nod, ragdoll && (ragdoll.Limp || ragdoll.Blending) ? 0f : open,
                Time.deltaTime * 6f);
            // Added on top of this frame's animated head rotation, up to ±6° times nod.
            if (nod > 0.01f)
                head.localRotation *= Quaternion.AngleAxis(
                    Mathf.Sin(Time.time * 9f) * 6f * nod, nodAxis);
        }
    }
}
