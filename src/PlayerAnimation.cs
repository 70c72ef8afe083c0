using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace PelmeTec
{
    /// <summary>
    /// Drives the humanoid Animator from replicated state (runs on every peer for
    /// every player, all from NetworkVariables + grabbable orientation).
    /// Two-bone IK pins both hands to the held item.
    /// </summary>
    public class PlayerAnimation : MonoBehaviour
    {
        public Animator Animator;

        static readonly int SpeedId = Animator.StringToHash("Speed");
        static readonly int GroundedId = Animator.StringToHash("Grounded");
        static readonly int EmoteId = Animator.StringToHash("Emote");
        static readonly int EmoteTrig = Animator.StringToHash("EmoteTrigger");
        static readonly int AnimSpeedId = Animator.StringToHash("AnimSpeed");

        /// <summary>
        /// Planar speed at which the run clip plays at its authored pace.
        /// </summary>
        public float RunClipSpeed = 3.19f;
        int lastEmote = -1;
        int lastSlip = -1;
        float slipKickUntil = -1f;
        Vector3 modelScale = Vector3.one; // the current model's authored scale

        NetworkPlayer player;
        PlayerMotor motor;
        /// <summary>
        /// Null means the renderers' visibility is unknown, which forces the next Update to apply
        /// it.
        /// </summary>
        bool? hidden;
        Ragdoll rag;
        DizzyStars stars;

        float carryBlend, gripBlend, hoistBlend;
        Transform lHand, rHand, lUpper, rUpper, lLower, rLower, spine;

        // Landing squash-and-stretch and footstep state.
        Renderer[] renderers;
        Transform model;
        float stride, squash, fallSpeed, nextPuff;
        bool wasGrounded = true;

        /// <summary>
        /// Shared by every instance; it is only read inside Step right after the raycast fills it.
        /// </summary>
        static RaycastHit stepHit;

        Vector3 lastL, lastR;
        Grabbable boundsFor;
        Bounds localBounds;
        Collider[] gripColliders;

        // Procedural one-shot poses (laugh, sass, fold) played over the idle:
        // they hold for PoseTime, abort when the player starts doing anything,
        // then blend back out.
        const float PoseTime = 2.6f;
        int poseId;
        float poseW;
        float poseT = -1f;
        float headScale = 1f;

        /// <summary>
        /// Widest half-width a hand may sit from a grip centre; a projected half-size above this
        /// counts as a wide prop.
        /// </summary>
        const float WideHalf = 0.55f;
        const float GripPad = 0.06f;
        /// <summary>
        /// Farthest a grip centre may sit ahead of the body before it is pulled back toward the
        /// player.
        /// </summary>
        const float GripReach = 0.6f;

        void Awake()
        {
            player = GetComponent<NetworkPlayer>();
            motor = GetComponent<PlayerMotor>();
            if (!Animator) Animator = GetComponentInChildren<Animator>();
            SetAnimator(Animator);
        }

        /// <summary>Swap the driven animator (when a character model is applied).</summary>
        public void SetAnimator(Animator a)
        {
            if (rag && rag.Limp) rag.Recover(); // drop ragdoll state bound to the old model's bones
            Animator = a;
            rag = null; stars = null;
            // Ragdoll, stars and mouth are only built in play mode on a networked player.
            if (a && Application.isPlaying && player)
            {
                rag = Ragdoll.For(a, transform);
                stars = DizzyStars.For(a.GetBoneTransform(HumanBodyBones.Head));
                TalkingMouth.Attach(a, player);
            }
            // Includes inactive renderers, so the new model's parts are hidden too while driving.
            renderers = GetComponentsInChildren<Renderer>(true);
            hidden = null;
            if (model) model.localScale = modelScale; // restore the outgoing model's authored scale
            model = a ? a.transform : null;
            // Captured before any squash is applied, so the scale is the model's own.
            if (model) modelScale = model.localScale;
            squash = 0f;
            // A non-humanoid model leaves these null, and LateUpdate then skips the arm IK.
            lUpper = rUpper = lLower = rLower = spine = lHand = rHand = null;
            if (Animator && Animator.isHuman)
            {
                lUpper = Animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
                rUpper = Animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
                lLower = Animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
                rLower = Animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
                spine = Animator.GetBoneTransform(HumanBodyBones.Spine);
                lHand = Animator.GetBoneTransform(HumanBodyBones.LeftHand);
                rHand = Animator.GetBoneTransform(HumanBodyBones.RightHand);
            }
        }

        void Update()
        {
            if (!Animator || !player || !player.IsSpawned) return;
            float speed = motor.PlanarSpeed;
            Animator.SetFloat(SpeedId, speed, 0.08f, Time.deltaTime);
            // Speed the run clip up past its authored pace (capped), and play it
            // backward when the body is moving against its facing.
            float rate = speed > RunClipSpeed ? Mathf.Min(speed / RunClipSpeed, 2.2f) : 1f;
            // Reversing needs backward speed beyond 30% of planar speed: at speed 4, ForwardSpeed
            // must be below -1.2.
            bool reversing = speed > 0.2f && motor.ForwardSpeed < -0.3f * speed;
            Animator.SetFloat(AnimSpeedId, reversing ? -rate : rate);
            // Counted as grounded while driving, so the body does not switch to a falling state in
            // the seat.
            Animator.SetBool(GroundedId, motor.Grounded || player.Driving.Value);

            // Low nibble of EmoteCounter: codes below 5 trigger an emote clip,
            // 5/6/7 start a procedural pose.
            if (lastEmote < 0) lastEmote = player.EmoteCounter.Value;
            if (player.EmoteCounter.Value != lastEmote)
            {
                lastEmote = player.EmoteCounter.Value;
                // Only the low nibble carries the code, e.g. 0x23 gives 3.
                int code = lastEmote & 0xF;
                // Any new emote cancels a running pose.
                poseT = -1f;
                if (code < 5) { Animator.SetInteger(EmoteId, code); Animator.SetTrigger(EmoteTrig); }
                else { poseId = code; poseT = 0f; }
            }
            // End a live pose when it runs out or the player starts tasking.
            if (poseT >= 0f)
            {
                poseT += Time.deltaTime;
                if (poseT > PoseTime || speed > 0.8f || player.Held || player.Hoisting || player.Limp || player.Driving.Value)
                    poseT = -1f;
            }

            // Slip counter ticks up on a spill, so every peer sees and hears it;
            // the first read only seeds lastSlip.
            if (player.SlipCounter.Value != lastSlip)
            {
                // lastSlip starts at -1, so the first observed value only seeds it and plays
                // nothing.
                bool replay = lastSlip >= 0;
                lastSlip = player.SlipCounter.Value;
                if (replay)
                {
                    // Consumed by UpdateRagdoll only if the body is limp within this half second;
                    // otherwise it lapses.
                    slipKickUntil = Time.time + 0.5f; // body kicked out from under us
                    Sfx.PlayAt(SfxId.Splash, transform.position, 0.8f, Random.Range(1.1f, 1.3f));
                    Sfx.PlayAt(SfxId.Thunk, transform.position, 0.6f, 0.8f);
                    Fx.Splash(transform.position + Vector3.up * 0.1f);
                }
            }

            Grabbable held = player.Held;
            bool driving = player.Driving.Value;
            // Hide the body on every peer for the whole ride (cached so the
            // renderer loop runs only on change). Renderers on layer 5 stay visible.
            if (hidden != driving)
            {
                hidden = driving;
                foreach (var r in renderers)
                    if (r && r.gameObject.layer != 5) r.enabled = !driving;
            }
            bool tool = held && held.GetComponent<Tool>();
            // Tool and carry blends are mutually exclusive; each ramps at 6 per second, about 0.17
            // s to full.
            carryBlend = Mathf.MoveTowards(carryBlend, held && !tool ? 1f : 0f, Time.deltaTime * 6f);
            gripBlend = Mathf.MoveTowards(gripBlend, tool ? 1f : 0f, Time.deltaTime * 6f);
            hoistBlend = Mathf.MoveTowards(hoistBlend, player.Hoisting ? 1f : 0f, Time.deltaTime * 5f);
            UpdateFeet(speed);
        }

        public int Steps { get; private set; }
        public int Landings { get; private set; }
        public float Squash => squash;

        /// <summary>Landing squash, footsteps and dust. Local presentation only.</summary>
        void UpdateFeet(float speed)
        {
            if (!model) return;
            float dt = Time.deltaTime;
            // No footsteps or squash while driving, limp, hoisted or swimming.
            bool skip = player.Driving.Value || player.Limp || player.Hoisted || motor.Swimming;

            bool g = motor.Grounded;
            if (!g)
                fallSpeed = Mathf.Max(fallSpeed, -motor.NetVelocity.y); // fastest fall since leaving the ground
            // A landing only counts on the air-to-ground transition with a fall faster than 4 m/s.
            if (g && !wasGrounded && !skip && fallSpeed > 4f)
            {
                Landings++;
                // Fall speed 4 gives 0.35, 9 gives 0.675, and 14 or more gives 1.
                squash = Mathf.Lerp(0.35f, 1f, Mathf.InverseLerp(4f, 14f, fallSpeed));
                Step(1f);
                if (fallSpeed > 7f) Fx.Dust(transform.position + Vector3.up * 0.15f);
                // Resets the stride so the landing step is not followed at once by a running step.
                stride = 0f;
            }
            if (g) fallSpeed = 0f;
            wasGrounded = g;

            if (g && !skip && speed > 0.8f)
            {
                stride += speed * dt;
                // The stride is in metres: 0.75 at speed 2 or below, 1.25 at 7 or above, and 1.0
                // at 4.5.
                float period = Mathf.Lerp(0.75f, 1.25f, Mathf.InverseLerp(2f, 7f, speed));
                if (stride >= period)
                {
                    // Subtracting instead of zeroing keeps the leftover distance, so the cadence
                    // does not drift.
                    stride -= period;
                    Step(Mathf.InverseLerp(1f, 7f, speed));
                }
                if (speed > 5.6f && Time.time > nextPuff) // sprinting: kick up a puff behind
                {
                    nextPuff = Time.time + 0.22f;
                    Fx.Puff(transform.position - transform.forward * 0.3f + Vector3.up * 0.1f);
                }
            }

            // Decays at 4.5 per second, so a full squash of 1 settles in about 0.22 s.
            squash = skip ? 0f : Mathf.MoveTowards(squash, 0f, dt * 4.5f);
            // w starts negative as a stretch and ends positive as a squash: at squash 1 it is -1
            // (Y 1.22, XZ 0.86), it crosses zero at 2/3, and at 1/3 it is +1/3 (Y about 0.93).
            float w = squash > 0f ? Mathf.Sin(squash * Mathf.PI * 1.5f) * squash : 0f;
            model.localScale = new Vector3(
                modelScale.x * (1f + w * 0.14f), modelScale.y * (1f - w * 0.22f), modelScale.z * (1f + w * 0.14f));
        }

        /// <summary>A footstep at our world position, from whatever we're standing on.</summary>
        void Step(float loudness)
        {
            Steps++;
            Vector3 p = transform.position;
            SfxId id = SfxId.StepHard;
            // The Wet check is skipped when no water patches exist.
            if (WaterPatch.All.Count > 0 && WaterPatch.Wet(p))
                id = SfxId.StepWater;
            else if (Physics.Raycast(p + Vector3.up * 0.3f, Vector3.down, out stepHit, 0.8f, CS.WorldMask,
                QueryTriggerInteraction.Ignore))
            {
                // Vehicle-layer floors clang like metal; a GrassSurface sounds like grass.
                Collider col = stepHit.collider;
                if (col.gameObject.layer == CS.LayerVehicle) id = SfxId.StepMetal;
                else if (col.TryGetComponent<GrassSurface>(out _)) id = SfxId.StepGrass;
            }
            // The owner hears their own steps a little quieter than other peers do.
            float v = (player.IsOwner ? 0.32f : 0.4f) * Mathf.Lerp(0.6f, 1f, loudness);
            Sfx.PlayAt(id, p + Vector3.up * 0.1f, v, Random.Range(0.88f, 1.12f));
        }

        void LateUpdate()
        {
            // Runs before the ragdoll early return, so head scaling still applies while limp.
            UpdateBobblehead();
            // A limp body is posed by the ragdoll, not the arm IK.
            if (UpdateRagdoll()) return;
            if (lUpper == null || rUpper == null || !lLower || !rLower || !lHand || !rHand) return;
            PoseArms(player ? player.Held : null, hoistBlend, gripBlend, carryBlend);
            PoseEmote();
        }

        public bool Laughing => poseT >= 0f && poseId == 5;
        public bool PoseActive => poseT >= 0f;

        void PoseEmote()
        {
            // The weight fades at 6 per second after poseT is reset, so poses blend out over about
            // 0.17 s.
            poseW = Mathf.MoveTowards(poseW, poseT >= 0f ? 1f : 0f, Time.deltaTime * 6f);
            if (poseW <= 0.001f || !Animator) return;
            Vector3 right = transform.right, fwd = transform.forward, up = Vector3.up;
            Transform head = Animator.GetBoneTransform(HumanBodyBones.Head);
            Vector3 shoulders = (lUpper.position + rUpper.position) * 0.5f;
            // Clamped so the fade-out, where poseT is -1, does not evaluate negative time.
            float t = Mathf.Max(poseT, 0f);

            switch (poseId)
            {
                case 5: // LAUGH: chest pumping forward, one arm out front, the other low.
                    // The chest pumps ±7° at 22 rad/s, about 3.5 Hz, on top of a 10° forward tilt.
                    if (spine) spine.rotation = Quaternion.AngleAxis(Mathf.Sin(t * 22f) * 7f * poseW, right)
                                                * Quaternion.AngleAxis(-10f * poseW, right) * spine.rotation;
                    SolveArm(rUpper, rLower, rHand, rUpper.position + fwd * 0.95f + up * 0.12f, right - up * 0.3f, poseW);
                    SolveArm(lUpper, lLower, lHand, shoulders - up * 0.55f + fwd * 0.35f, -right - up * 0.5f, poseW);
                    break;
                case 6: // SASS: lean back, one hand raised up in front of the head.
                    if (spine) spine.rotation = Quaternion.AngleAxis(12f * poseW, right) * spine.rotation;
                    if (head) SolveArm(rUpper, rLower, rHand,
                        head.position + up * 0.30f + fwd * 0.45f, right - up * 0.6f, poseW);
                    break;
                case 7: // FOLD: head tilted, both hands low in front of the chest.
                    if (head) head.rotation = Quaternion.AngleAxis(14f * poseW, fwd) * head.rotation;
                    SolveArm(rUpper, rLower, rHand, shoulders + right * 0.55f - up * 0.35f + fwd * 0.35f, right * 0.3f - up, poseW);
                    SolveArm(lUpper, lLower, lHand, shoulders - right * 0.55f - up * 0.35f + fwd * 0.35f, -right * 0.3f - up, poseW);
                    break;
            }
        }

        /// <summary>Grows the head toward the bobblehead snack's scale, on top of
        /// any head prop's own scale.</summary>
        void UpdateBobblehead()
        {
            Transform head = Animator ? Animator.GetBoneTransform(HumanBodyBones.Head) : null;
            if (!head || !player) return;
            float target = player.ActiveSnack == SnackEffect.Bobblehead ? 1.9f : 1f;
            float others = HeadProp.ScaleOf(head);
            // Skips rewriting the head scale once it has settled at the target and matches any
            // head prop's own scale.
            if (Mathf.Approximately(target, headScale) && Mathf.Approximately(head.localScale.x, headScale * others))
                return;
            // At 3 per second, growing from 1 to 1.9 takes 0.3 s.
            headScale = Mathf.MoveTowards(headScale, target, Time.deltaTime * 3f);
            // Slight wobble while the bobblehead is on.
            float breath = target > 1f ? 1f + Mathf.Sin(Time.time * 7f) * 0.04f : 1f;
            head.localScale = Vector3.one * headScale * breath * others;
        }

        /// <summary>Keeps the ragdoll limp while the player is, and follows it along
        /// with the body. Returns true when the ragdoll drives this frame's pose.</summary>
        bool UpdateRagdoll()
        {
            if (!rag || !player || !player.IsSpawned) return false;
            if (stars) stars.Show(player.KnockedOut && !player.Driving.Value);
            // A hoisted player stays upright unless knocked out.
            bool wantLimp = player.Limp && !player.Driving.Value && (!player.Hoisted || player.KnockedOut);
            // The body enters the ragdoll carrying its current velocity.
            if (wantLimp && !rag.Limp) rag.GoLimp(motor.NetVelocity);
            else if (!wantLimp && rag.Limp) rag.Recover();
            if (!rag.Limp) return false;

            // Applied only on the first limp frame inside the slip window, then cleared.
            if (Time.time < slipKickUntil)
            {
                slipKickUntil = -1f; // the spill's kick, applied once
                rag.Kick(transform.forward * 5f + Vector3.up * 3f, -transform.forward * 2.5f);
            }

            if (player.Hoisted)
            {
                // A hoisted limp body has its hips pinned to their rest pose relative to the
                // player, and uses the stiffest follow.
                rag.Follow(transform.TransformPoint(rag.HipsRestLocal), Vector3.zero,
                    transform.rotation * rag.HipsRestRot, 25f);
            }
            else
            {
                bool firm = motor.Grounded || motor.Swimming;
                // A swimmer floats at the capsule's own submersion depth.
                float h = motor.Swimming ? motor.SwimDepth
                    : firm ? rag.LieHeight : rag.HipsHeight;
                rag.Follow(transform.position + Vector3.up * h, motor.NetVelocity, null, firm ? 10f : 12f);
            }
            return true;
        }

        /// <summary>Procedural two-bone IK: keeps both hands pinned to the held item.</summary>
        public void PoseArms(Grabbable held, float hoist, float grip, float carry)
        {
            Vector3 right = transform.right, fwd = transform.forward, up = Vector3.up;
            // Pole directions for the elbows.
            Vector3 restL = -right * 0.7f - up * 0.9f - fwd * 0.2f;
            Vector3 restR = right * 0.7f - up * 0.9f - fwd * 0.2f;

            if (hoist > 0.001f)
            {
                // Hands up above the shoulders, both forearms forward-up: the hauler reads as lifting.
                Vector3 shoulders = transform.position + up * 2.18f + fwd * 0.34f;
                lastL = shoulders - right * 0.42f;
                lastR = shoulders + right * 0.42f;
                SolveArm(lUpper, lLower, lHand, lastL, -right + fwd * 0.3f, hoist);
                SolveArm(rUpper, rLower, rHand, lastR, right + fwd * 0.3f, hoist);
                return;
            }

            if (grip > 0.001f)
            {
                // Tool in hand: held out in front, yawed with the body.
                Vector3 grasp = transform.position + fwd * 0.62f + up * 1.12f;
                // The tool is given only the body's yaw, so it stays level whatever the body's
                // tilt.
                if (held && held.TryGetComponent(out Tool grippedTool))
                    grippedTool.ApplyGrip(grasp, Quaternion.Euler(0f, transform.eulerAngles.y, 0f));
                lastL = grasp - right * 0.1f - fwd * 0.08f;
                lastR = grasp + right * 0.1f + fwd * 0.1f;
                SolveArm(lUpper, lLower, lHand, lastL, restL, grip);
                SolveArm(rUpper, rLower, rHand, lastR, restR, grip);
                return;
            }

            if (carry > 0.001f)
            {
                // Put the prop in its hold pose before reading its grips.
                if (held) held.HoldLocally();
                // (re)measure the prop's full bounds whenever the held item changes
                if (held && boundsFor != held)
                {
                    boundsFor = held;
                    localBounds = LocalBounds(held.transform);
                    gripColliders = held.GetComponentsInChildren<Collider>(); // once per pickup, not every frame
                }

                // Heavy props are gripped at one end, side by side; props with
                // GripFront/GripRear markers use those; anything else is gripped
                // from its measured bounds. If nothing matches, the last grips stay.
                if (held && held.Heavy && !held.CompactHeavy)
                {
                    // Both at one end, side by side, from the surface itself.
                    Vector3 gripEnd = held.GripEnd(transform.position);
                    Vector3 axis = held.transform.rotation * held.LongAxis.normalized;
                    // dir points from the gripped end toward the prop's centre, so the hands sit
                    // 0.12 inward from the end.
                    Vector3 dir = Vector3.Dot(held.transform.position - gripEnd, axis) > 0f ? axis : -axis;
                    Vector3 across = Vector3.Cross(up, axis);
                    if (across.sqrMagnitude < 0.01f) across = right; // prop standing upright: axis parallel to up
                    across.Normalize();
                    // Flipped to match the body's right, so the left hand stays on the left side.
                    if (Vector3.Dot(across, right) < 0f) across = -across;
                    Vector3 at = gripEnd + dir * 0.12f;
                    lastL = GripSurface(held, at, -across, 0.26f) - up * 0.05f;
                    lastR = GripSurface(held, at, across, 0.26f) - up * 0.05f;
                }
                else if (held && held.GripFront && held.GripRear)
                {
                    lastL = held.GripFront.position;
                    lastR = held.GripRear.position;
                }
                else if (held && !held.GetComponent<Tool>())
                {
                    Vector3 middle = held.transform.TransformPoint(localBounds.center);
                    if (held.Kind == GrabKind.Log)
                    {
                        // Logs are held with the hands 0.59 either side of the centre and 0.35
                        // below it.
                        lastL = middle - right * 0.59f - up * 0.35f;
                        lastR = middle + right * 0.59f - up * 0.35f;
                    }
                    else
                    {
                        // Grip points from the prop's own box, measured across the body.
                        Vector3 ext = localBounds.extents;
                        Vector3 bx = held.transform.right * ext.x, by = held.transform.up * ext.y,
                            bz = held.transform.forward * ext.z;
                        // Half-size of the rotated box projected onto the body's right: an
                        // unrotated box with extents (0.3, 0.1, 0.2) facing the same way gives
                        // 0.3.
                        float size = Mathf.Abs(Vector3.Dot(bx, right)) + Mathf.Abs(Vector3.Dot(by, right)) + Mathf.Abs(Vector3.Dot(bz, right));
                        // Keep the grips within reach of the body.
                        Vector3 centre = middle - up * 0.05f;
                        float ahead = Vector3.Dot(centre - transform.position, fwd);
                        // A centre 0.9 ahead is pulled back onto the prop near a point 0.6 ahead
                        // at the same height; if no collider answers, 0.6 ahead is used.
                        if (ahead > GripReach)
                            centre = NearestOnHeld(held, transform.position + fwd * GripReach + up * (centre.y - transform.position.y),
                                centre - fwd * (ahead - GripReach));
                        // A wide prop is held across its near face; a narrow one by its two sides.
                        if (size > WideHalf)
                        {
                            lastL = NearFace(held, centre - right * 0.28f, fwd);
                            lastR = NearFace(held, centre + right * 0.28f, fwd);
                        }
                        else
                        {
                            // A floor of 0.18 keeps the fallback grip from collapsing onto the
                            // centre for thin props.
                            size = Mathf.Max(size, 0.18f);
                            lastL = GripSurface(held, centre, -right, size) - fwd * 0.05f;
                            lastR = GripSurface(held, centre, right, size) - fwd * 0.05f;
                        }
                    }
                }

                SolveArm(lUpper, lLower, lHand, lastL, restL, carry);
                SolveArm(rUpper, rLower, rHand, lastR, restR, carry);
            }
        }

        // Where one hand meets the surface of the prop: a ray from outside on
        // `side` back toward g finds the prop's collider, and the hand sits a
        // grip pad clear of it. Without a hit, fallbackHalf is used instead.
        Vector3 GripSurface(Grabbable held, Vector3 g, Vector3 side, float fallbackHalf)
        {
            float d = HitHeld(held, new Ray(g + side * 1.5f, -side), 1.5f);
            // The ray starts 1.5 out, so a hit at 1.3 means the surface is 0.2 from g and the hand
            // sits at 0.26; the half-width is clamped to 0.08–0.55.
            float half = d < float.MaxValue ? 1.5f - d : fallbackHalf;
            return g + side * (Mathf.Clamp(half, 0.08f, WideHalf) + GripPad);
        }

        // The front face at `at`, found by a forward ray onto the prop.
        // Falls back to a fixed pull toward the body when the ray is clear.
        Vector3 NearFace(Grabbable held, Vector3 at, Vector3 fwd)
        {
            float d = HitHeld(held, new Ray(at - fwd * 1.5f, fwd), 3f);
            // The ray starts 1.5 behind `at`: a hit at 1.2 puts the face 0.3 toward the body, with
            // the hand 0.06 nearer still.
            return d < float.MaxValue ? at - fwd * (1.5f - d + GripPad) : at - fwd * 0.3f;
        }

        // The point on the prop's grip colliders closest to p, or the fallback
        // when none can answer.
        Vector3 NearestOnHeld(Grabbable held, Vector3 p, Vector3 fallback)
        {
            if (gripColliders == null) return fallback;
            Transform t = held.transform;
            Rigidbody body = held.Body; // colliders move with the body, like HitHeld
            // Maps p into the rigidbody's live pose when it differs from the transform, then maps
            // the result back.
            Quaternion r = body ? body.rotation * Quaternion.Inverse(t.rotation) : Quaternion.identity;
            Vector3 origin = body ? body.position : t.position;
            Vector3 q = origin + r * (p - t.position);
            float best = float.MaxValue;
            Vector3 at = fallback;
            foreach (Collider col in gripColliders)
            {
                if (!col || !col.enabled || col.isTrigger) continue;
                // A ClosestPoint query on a non-convex MeshCollider errors.
                if (col is MeshCollider mc && !mc.convex) continue;
                Vector3 c = col.ClosestPoint(q);
                float dist = (c - q).sqrMagnitude;
                if (dist < best) { best = dist; at = t.position + Quaternion.Inverse(r) * (c - origin); }
            }
            return at;
        }

        // Distance to the first grip collider a world-space ray meets, or
        // float.MaxValue. Rides the live body transform when it differs from
        // the object's transform.
        float HitHeld(Grabbable held, Ray ray, float maxDist)
        {
            if (gripColliders == null) return float.MaxValue;
            Transform t = held.transform;
            Rigidbody body = held.Body;
            // Remaps only when the body is more than 1 mm or 0.1° off the transform.
            if (body && ((body.position - t.position).sqrMagnitude > 1e-6f ||
                         Quaternion.Angle(body.rotation, t.rotation) > 0.1f))
            {
                Quaternion r = body.rotation * Quaternion.Inverse(t.rotation);
                ray = new Ray(body.position + r * (ray.origin - t.position), r * ray.direction);
            }

            float best = float.MaxValue;
            foreach (Collider col in gripColliders)
            {
                if (!col || !col.enabled || col.isTrigger) continue;
                if (col.Raycast(ray, out RaycastHit hit, maxDist) && hit.distance < best)
                    best = hit.distance;
            }
            return best;
        }

        static Bounds LocalBounds(Transform root)
        {
            Renderer[] rs = root.GetComponentsInChildren<Renderer>();
            // With no renderers, a 0.5 m cube at the origin is used.
            if (rs.Length == 0) return new Bounds(Vector3.zero, Vector3.one * 0.5f);
            // Seeded at the first renderer's centre with zero size, so the origin is not included
            // unless a corner reaches it.
            Bounds lb = new Bounds(root.InverseTransformPoint(rs[0].bounds.center), Vector3.zero);
            foreach (var r in rs)
            {
                Bounds b = r.bounds;
                // All eight world-box corners are encapsulated, so rotated children stay enclosed
                // in root-local space.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    lb.Encapsulate(root.InverseTransformPoint(corner));
                }
            }
            return lb;
        }

        static void SolveArm(Transform upper, Transform lower, Transform hand, Vector3 target, Vector3 pole, float weight)
        {
            Vector3 shoulder = upper.position;
            // The weight blends from the animated hand position, so 0 leaves the arm as animated.
            target = Vector3.Lerp(hand.position, target, weight);
            float l1 = Vector3.Distance(shoulder, lower.position);
            float l2 = Vector3.Distance(lower.position, hand.position);
            Vector3 dir = target - shoulder;
            // Kept just short of full reach so the cosine below stays in range; the 0.01 floor
            // avoids dividing by zero.
            float clen = Mathf.Clamp(dir.magnitude, 0.01f, l1 + l2 - 0.001f);
            Vector3 n = dir.normalized;
            // Law of cosines for the shoulder angle: with l1 = l2 = clen = 0.3, a is 0.5 (60°).
            float a = Mathf.Clamp((l1 * l1 + clen * clen - l2 * l2) / (2f * l1 * clen), -1f, 1f);
            Vector3 poleDir = Vector3.ProjectOnPlane(pole, n).normalized;
            // A pole parallel to the reach gives no bend plane, so the elbow falls back to
            // pointing down.
            if (poleDir.sqrMagnitude < 1e-3f) poleDir = Vector3.down;
            Vector3 elbow = shoulder + n * (l1 * a) + poleDir * (l1 * Mathf.Sqrt(1f - a * a));
            // The upper arm must rotate first, because that moves the elbow and hand that the next
            // line reads.
            upper.rotation = Quaternion.FromToRotation(lower.position - shoulder, elbow - shoulder) * upper.rotation;
            lower.rotation = Quaternion.FromToRotation(hand.position - lower.position, shoulder + n * clen - lower.position) * lower.rotation;
        }
    }
}
