/*
 * Turns a humanoid's animated bones into a physics ragdoll and back. For creates the component and
 * stores the Animator and owner. The first GoLimp builds up to eleven bodies with box colliders,
 * then detaches the model from its owner, stops the Animator and joins the bodies with limited
 * joints. While limp, Follow sets a target that FixedUpdate pulls the hips toward, and Kick adds
 * velocity to the legs or the upper body. Recover makes the bodies kinematic again, re-parents the
 * model and starts a BlendTime-long blend in LateUpdate from the last physics pose to the animated
 * one.
 */
using UnityEngine;

namespace PelmeTec
{
    public class Ragdoll : MonoBehaviour
    {
        /// <summary>
        /// True from a successful GoLimp until Recover.
        /// </summary>
        public bool Limp { get; private set; }
        /// <summary>
        /// Set in GoLimp from the captured hips rest pose and never below 0.5.
        /// </summary>
        public float HipsHeight { get; private set; } = 1.1f;
        /// <summary>
        /// Set in Build to half the smallest world-scaled side of the hips collider, clamped to
        /// 0.1..BlendTime. For example, a 0.3 x 0.25 x 0.2 box at unit scale gives 0.1.
        /// </summary>
        public float LieHeight { get; private set; } = 0.2f;
        /// <summary>
        /// Hips rotation relative to the owner, captured only when GoLimp runs upright and no blend
        /// is running.
        /// </summary>
        public Quaternion HipsRestRot { get; private set; } = Quaternion.identity;
        public Vector3 HipsRestLocal { get; private set; }

        public const float BlendTime = 0.4f;

        /// <summary>
        /// Created once by the first Build of any instance and shared by every collider.
        /// </summary>
        private static PhysicsMaterial slick;

        /// <summary>
        /// Each parent must come before its children, because Build finds Part.Parent among the
        /// parts already added. LastBone marks the root. Swing and twist are joint limits in
        /// degrees.
        /// </summary>
        private static readonly (HumanBodyBones bone, HumanBodyBones parent, float mass, float swing, float twist)[] Parts =
        {
            (HumanBodyBones.Hips, HumanBodyBones.LastBone, 9f, 0f, 0f),
            (HumanBodyBones.UpperChest, HumanBodyBones.Hips, 8f, 30f, 20f),
            (HumanBodyBones.Head, HumanBodyBones.UpperChest, 5f, 45f, 45f),
            (HumanBodyBones.LeftUpperArm, HumanBodyBones.UpperChest, 2f, 90f, 60f),
            (HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftUpperArm, 1.5f, 75f, 20f),
            (HumanBodyBones.RightUpperArm, HumanBodyBones.UpperChest, 2f, 90f, 60f),
            (HumanBodyBones.RightLowerArm, HumanBodyBones.RightUpperArm, 1.5f, 75f, 20f),
            (HumanBodyBones.LeftUpperLeg, HumanBodyBones.Hips, 4f, 65f, 25f),
            (HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftUpperLeg, 3f, 75f, 10f),
            (HumanBodyBones.RightUpperLeg, HumanBodyBones.Hips, 4f, 65f, 25f),
            (HumanBodyBones.RightLowerLeg, HumanBodyBones.RightUpperLeg, 3f, 75f, 10f),
        };

        private class Part
        {
            public HumanBodyBones Bone;
            public Transform T;
            public Rigidbody Rb;
            public BoxCollider Col;
            public Part Parent;
            public float Swing, Twist;
            public ConfigurableJoint Joint;
        }
        /// <summary>
        /// Empty until Build runs, and GoLimp uses an empty list to trigger Build.
        /// </summary>
        private readonly System.Collections.Generic.List<Part> parts = new();
        private Animator anim;
        /// <summary>
        /// The model is re-parented to this on Recover, and Update destroys the model once it is
        /// gone.
        /// </summary>
        private Transform owner;
        /// <summary>
        /// Model pose under the owner, saved in GoLimp and restored in Recover.
        /// </summary>
        private Vector3 modelLocalPos;
        private Quaternion modelLocalRot;

        private Part hips;
        private Transform[] blendBones;
        private Quaternion[] snapRot;
        private Vector3 snapHipsPos;
        private Quaternion snapHipsRot;
        /// <summary>
        /// A negative value means no blend is running. Otherwise it holds the seconds since
        /// Recover.
        /// </summary>
        private float blendT = -1f;

        private Vector3 followPos;
        private Vector3 followVel;
        private Quaternion? followRot;
        private float followStiffness = 10f;
        private bool hasFollow;

        /// <summary>
        /// Returns null for a missing or non-humanoid Animator. An existing component is returned
        /// without changing its anim or owner. keepAnimatorStateOnDisable keeps the animation state
        /// while GoLimp has the Animator disabled.
        /// </summary>
        public static Ragdoll For(Animator a, Transform owner)
        {
            if (!a || !a.isHuman) return null;
            if (!a.TryGetComponent(out Ragdoll r))
            {
                r = a.gameObject.AddComponent<Ragdoll>();
                a.keepAnimatorStateOnDisable = true;
                r.anim = a;
                r.owner = owner;
            }
            return r;
        }

        /// <summary>
        /// Runs before the first scene loads. The ragdoll layer then collides only with layers 0, 1
        /// and LayerVehicle, so it ignores itself and its own parts don't push each other apart.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void IgnoreCollisions()
        {
            for (int a = 0; a < 32; a++)
                Physics.IgnoreLayerCollision(CS.LayerRagdoll, a,
                    a != 0 && a != 1 && a != CS.LayerVehicle);
        }

        private void Build()
        {
            var bodies = new System.Collections.Generic.Dictionary<Transform, Part>();
            foreach (var (bone, parent, mass, swing, twist) in Parts)
            {
                var t = anim.GetBoneTransform(bone);
                // When the UpperChest bone is missing, Chest and then Spine are used in its place.
                // The part still records UpperChest as its Bone.
                if (!t && bone == HumanBodyBones.UpperChest) t = anim.GetBoneTransform(HumanBodyBones.Chest);
                if (!t && bone == HumanBodyBones.UpperChest) t = anim.GetBoneTransform(HumanBodyBones.Spine);
                // Skips missing bones and transforms already used by a fallback. A child whose
                // parent was skipped gets a null Parent, so no joint ties it in GoLimp.
                if (!t || bodies.ContainsKey(t)) continue;
                var part = new Part { Bone = bone, T = t, Swing = swing, Twist = twist };
                if (parent != HumanBodyBones.LastBone)
                    part.Parent = parts.Find(x => x.Bone == parent);

                t.gameObject.layer = CS.LayerRagdoll;
                part.Rb = t.gameObject.AddComponent<Rigidbody>();
                part.Rb.mass = mass;
                part.Rb.linearDamping = 0.05f;
                part.Rb.angularDamping = 0.6f;
                part.Rb.interpolation = RigidbodyInterpolation.Interpolate;
                part.Rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
                part.Rb.solverIterations = 12;
                // Bodies start out kinematic and without collisions, so they don't disturb the
                // animated model until GoLimp.
                part.Rb.isKinematic = true;
                part.Rb.detectCollisions = false;

                part.Col = t.gameObject.AddComponent<BoxCollider>();
                if (!slick)
                    slick = new PhysicsMaterial("RagdollSlick")
                    {
                        dynamicFriction = 0.25f, staticFriction = 0.3f,
                        frictionCombine = PhysicsMaterialCombine.Minimum, bounciness = 0.1f,
                    };
                part.Col.sharedMaterial = slick;
                part.Col.enabled = false;
                parts.Add(part);
                bodies[t] = part;
            }

            hips = parts.Find(x => x.Bone == HumanBodyBones.Hips);

            var min = new System.Collections.Generic.Dictionary<Part, Vector3>();
            var max = new System.Collections.Generic.Dictionary<Part, Vector3>();
            // Each skinned vertex goes to its nearest ancestor bone that owns a part and extends
            // that part's bounding box in the bone's local space. Vertices with no such ancestor
            // are ignored.
            var shaped = BodyShape.ForEachVertex(
                GetComponentInChildren<SkinnedMeshRenderer>(),
                (Transform bone, Vector3 world) =>
                {
                    var t = bone;
                    while (t && !bodies.ContainsKey(t)) t = t.parent;
                    if (!t) return;
                    var part = bodies[t];
                    var l = part.T.InverseTransformPoint(world);
                    if (min.TryGetValue(part, out var cur))
                    {
                        min[part] = Vector3.Min(cur, l);
                        max[part] = Vector3.Max(max[part], l);
                    }
                    else
                    {
                        min[part] = l;
                        max[part] = l;
                    }
                });
            foreach (var part in parts)
            {
                // A fitted box gets at least 0.08 on each side.
                if (shaped && min.TryGetValue(part, out var lo))
                {
                    var hi = max[part];
                    part.Col.center = (lo + hi) * 0.5f;
                    part.Col.size = Vector3.Max(hi - lo, Vector3.one * 0.08f);
                    continue;
                }

                // Without mesh data, the box runs from the bone to its first child and is padded
                // by 0.2. A child at (0,0.3,0) gives centre (0,0.15,0) and size (0.2,0.5,0.2).
                // With no child, 0.25 up is used instead.
                var child = part.T.childCount > 0 ? part.T.GetChild(0) : null;
                var off = child ? child.localPosition : Vector3.up * 0.25f;
                part.Col.center = off * 0.5f;
                part.Col.size = new Vector3(0.2f, 0.2f, 0.2f) +
                                new Vector3(Mathf.Abs(off.x), Mathf.Abs(off.y), Mathf.Abs(off.z));
            }

            // The blend covers every humanoid bone the Animator maps, not only the physics parts,
            // with duplicates removed.
            var blend = new System.Collections.Generic.List<Transform>();
            for (var b = HumanBodyBones.Hips; b < HumanBodyBones.LastBone; b++)
            {
                var t = anim.GetBoneTransform(b);
                if (t && !blend.Contains(t)) blend.Add(t);
            }
            blendBones = blend.ToArray();
            snapRot = new Quaternion[blendBones.Length];
            if (hips != null)
            {
                var size = Vector3.Scale(hips.Col.size, hips.T.lossyScale);
                LieHeight = Mathf.Clamp(Mathf.Min(size.x, Mathf.Min(size.y, size.z)) * 0.5f, 0.1f, BlendTime);
            }
        }

        /// <summary>
        /// Does nothing if already limp or if anim or owner is gone, and builds the parts on first
        /// use. Without a hips part it returns before changing anything.
        /// </summary>
        public void GoLimp(Vector3 velocity)
        {
            if (Limp || !anim || !owner) return;
            if (parts.Count == 0) Build();
            if (hips == null) return;

            // Captures the rest pose only when the owner's up is within about 25 degrees of world
            // up and no blend is running, so a tilted or half-blended pose is never recorded.
            if (blendT < 0f && Vector3.Dot(owner.up, Vector3.up) > 0.9f)
            {
                HipsRestLocal = owner.InverseTransformPoint(hips.T.position);
                HipsRestRot = Quaternion.Inverse(owner.rotation) * hips.T.rotation;
                HipsHeight = Mathf.Max(0.5f, HipsRestLocal.y);
            }
            // Cancels any running recovery blend.
            blendT = -1f;
            Limp = true;
            // Clears the old target, so Follow must be called after each GoLimp for FixedUpdate to
            // steer.
            hasFollow = false;

            modelLocalPos = transform.localPosition;
            modelLocalRot = transform.localRotation;
            // Detaches while keeping the world pose, so the owner's movement no longer drags the
            // bodies.
            transform.SetParent(null, true);
            anim.enabled = false;

            foreach (var p in parts)
            {
                p.Rb.isKinematic = false;
                p.Rb.detectCollisions = true;
                p.Col.enabled = true;
                // The hips have no parent and get no joint. Other parts are locked in position to
                // their parent and limited in rotation: ±Swing on X, Twist on Y and 0.7×Swing on Z
                // (63° for an upper arm).
                if (p.Parent != null)
                {
                    var j = p.Joint = p.T.gameObject.AddComponent<ConfigurableJoint>();
                    j.connectedBody = p.Parent.Rb;
                    j.xMotion = j.yMotion = j.zMotion = ConfigurableJointMotion.Locked;
                    j.angularXMotion = j.angularYMotion = j.angularZMotion = ConfigurableJointMotion.Limited;
                    j.lowAngularXLimit = new SoftJointLimit { limit = -p.Swing };
                    j.highAngularXLimit = new SoftJointLimit { limit = p.Swing };
                    j.angularYLimit = new SoftJointLimit { limit = p.Twist };
                    j.angularZLimit = new SoftJointLimit { limit = p.Swing * 0.7f };
                    j.enablePreprocessing = false;
                }
                // Every part gets the same launch velocity plus a random spin of up to 4 rad/s.
                p.Rb.linearVelocity = velocity;
                p.Rb.angularVelocity = Random.insideUnitSphere * 4f;
            }
        }

        /// <summary>
        /// Adds legs to the four leg parts and top to the head and upper-chest parts. Arms and hips
        /// are unchanged, and nothing happens unless limp.
        /// </summary>
        public void Kick(Vector3 legs, Vector3 top)
        {
            if (!Limp) return;
            foreach (var p in parts)
            {
                bool lower = p.Bone == HumanBodyBones.LeftUpperLeg ||
                             p.Bone == HumanBodyBones.RightUpperLeg || p.Bone == HumanBodyBones.LeftLowerLeg ||
                             p.Bone == HumanBodyBones.RightLowerLeg;
                bool upper = p.Bone == HumanBodyBones.Head || p.Bone == HumanBodyBones.UpperChest;
                if (lower) p.Rb.linearVelocity += legs;
                else if (upper) p.Rb.linearVelocity += top;
            }
        }

        public void Follow(Vector3 pos, Vector3 vel, Quaternion? rot, float stiffness = 10f)
        {
            followPos = pos;
            // The incoming velocity is clamped to 30.
            followVel = Vector3.ClampMagnitude(vel, 30f);
            followRot = rot;
            followStiffness = stiffness;
            hasFollow = true;
        }

        public void Recover()
        {
            if (!Limp) return;
            Limp = false;

            // Saves the physics pose before the Animator runs again, because LateUpdate blends
            // away from it.
            for (int i = 0; i < blendBones.Length; i++) snapRot[i] = blendBones[i].localRotation;
            snapHipsPos = hips.T.position;
            snapHipsRot = hips.T.rotation;

            foreach (var p in parts)
            {
                // Joints must go before the bodies turn kinematic again.
                if (p.Joint) { Destroy(p.Joint); p.Joint = null; }
                p.Rb.isKinematic = true;
                p.Rb.detectCollisions = false;
                p.Col.enabled = false;
            }

            if (owner)
            {
                // Re-parents without keeping the world pose, because the saved local pose is
                // restored right after.
                transform.SetParent(owner, false);
                transform.SetLocalPositionAndRotation(modelLocalPos, modelLocalRot);
            }
            anim.enabled = true;
            blendT = 0f;
        }

        void Update()
        {
            if (!owner) Destroy(gameObject);
        }

        void FixedUpdate()
        {
            // Only the hips are driven, and the joints drag the other parts along.
            if (!Limp || !hasFollow) return;
            var rb = hips.Rb;
            var pull = followPos - rb.position;
            // More than 5 units from the target moves every part by the gap at once instead of
            // pulling.
            if (pull.sqrMagnitude > 25f)
            {
                foreach (var p in parts) p.Rb.position += pull;
                pull = Vector3.zero;
            }
            // The velocity aims at followVel plus the gap times stiffness and may change by at
            // most stiffness·30·dt per step. With a stiffness of 10 and a step of 0.02 s, that is
            // 6 per step.
            var targetVel = followVel + pull * followStiffness;
            rb.linearVelocity = Vector3.MoveTowards(rb.linearVelocity, targetVel,
                followStiffness * 30f * Time.fixedDeltaTime);

            if (followRot is { } r)
            {
                (r * Quaternion.Inverse(rb.rotation)).ToAngleAxis(out float angle, out Vector3 axis);
                // Wraps the angle to ±180 so the hips turn the short way round.
                if (angle > 180f) angle -= 360f;
                if (axis.sqrMagnitude > 0.5f)
                    rb.angularVelocity = axis * (angle * Mathf.Deg2Rad * followStiffness);
            }
        }

        void LateUpdate()
        {
            // Runs after the Animator has written this frame's pose and eases from the snapshot
            // toward it with a smoothstep over BlendTime. At 0.2 s, t is 0.5. Once t reaches 1 the
            // blend ends and the animated pose is left alone.
            if (blendT < 0f || Limp) return;
            blendT += Time.deltaTime;
            var t = Mathf.SmoothStep(0f, 1f, blendT / BlendTime);
            if (t >= 1f) { blendT = -1f; return; }
            for (int i = 0; i < blendBones.Length; i++)
                blendBones[i].localRotation = Quaternion.Slerp(snapRot[i], blendBones[i].localRotation, t);
            hips.T.SetPositionAndRotation(Vector3.Lerp(snapHipsPos, hips.T.position, t),
                Quaternion.Slerp(snapHipsRot, hips.T.rotation, t));
        }

        public Transform HipsBone =>
            hips != null ? hips.T : anim ? anim.GetBoneTransform(HumanBodyBones.Hips) : null;

        /// <summary>
        /// Gives the rigidbody position once built, then the hips bone, then the model's own
        /// position.
        /// </summary>
        public Vector3 HipsPosition =>
            hips != null ? hips.Rb.position : HipsBone ? HipsBone.position : transform.position;

        public bool Blending => blendT >= 0f;
    }
}
