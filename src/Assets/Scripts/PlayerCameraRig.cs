/*
 * Runs a third-person follow camera for one player and applies snack effects to what that player
 * sees. Create disables any existing main camera, builds a URP camera with this rig attached, and
 * records it as Current. Each LateUpdate reads look input from PlayerInputReader, picks a focus
 * point and boom length for on foot, carried, knocked out or driving the truck, and eases toward
 * them. It then sphere-casts so the boom stays out of geometry, adds shake and snack effects, and
 * writes the transform. Frame and FrameYaw snap this state, and the static Directed flag pauses
 * all updates.
 */
using UnityEngine;
using Unity.Netcode;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace PelmeTec
{
    public class PlayerCameraRig : MonoBehaviour
    {
        /// <summary>While set, other cameras drive the view and this rig stops updating.</summary>
        public static bool Directed;

        /// <summary>
        /// Create sets this and OnDestroy clears it only if it still points at the destroyed rig,
        /// so a newer rig is never unset by an older one.
        /// </summary>
        public static PlayerCameraRig Current { get; private set; }
        public Camera Cam { get; private set; }

        NetworkPlayer target;
        /// <summary>
        /// Angles are in degrees; pitch is clamped to -10..65 in LateUpdate and distance is the
        /// requested boom length before easing.
        /// </summary>
        float yaw, pitch = 18f, distance = 8f;
        Vector3 focus;
        /// <summary>
        /// easedDist smooths toward the goal distance, and collisionDist is that value after the
        /// obstruction check, so it is the length actually used.
        /// </summary>
        float shake, collisionDist, easedDist = 8f;
        float punch;

        public static PlayerCameraRig Create(NetworkPlayer p)
        {
            var existing = Camera.main;
            // A scene camera that is not a rig is switched off so it stops rendering, while an
            // earlier rig is left running.
            if (existing && existing.GetComponent<PlayerCameraRig>() == null)
                existing.gameObject.SetActive(false);
            var go = new GameObject("PlayerCamera") { tag = "MainCamera" };
            var cam = go.AddComponent<Camera>();
            cam.fieldOfView = GameSettings.Fov;
            cam.nearClipPlane = 0.2f;
            cam.farClipPlane = 900f;
            var data = go.AddComponent<UniversalAdditionalCameraData>();
            data.renderPostProcessing = true;
            data.antialiasing = AntialiasingMode.SubpixelMorphologicalAntiAliasing;
            data.renderShadows = true;
            go.AddComponent<AudioListener>();
            var rig = go.AddComponent<PlayerCameraRig>();
            rig.Cam = cam;
            rig.target = p;
            // Starting at the player's heading and full distance means the first frame needs no
            // swing or pull-out.
            rig.yaw = p.transform.eulerAngles.y;
            rig.focus = p.transform.position;
            rig.collisionDist = rig.distance;
            Current = rig;
            return rig;
        }

        /// <summary>
        /// Taking the maximum means overlapping shakes do not stack, and a call made while shake is
        /// turned off in settings does nothing.
        /// </summary>
        public void Shake(float amount) { if (GameSettings.CameraShake) shake = Mathf.Max(shake, amount); }

        /// <summary>FOV punch. Decays on its own so callers just pump it.</summary>
        public void Punch(float amount) { punch = Mathf.Max(punch, amount); }

        /// <summary>Sets yaw, pitch and distance directly and snaps the boom to them.</summary>
        public void FrameYaw(float yawDeg, float pitchDeg, float dist)
        {
            yaw = yawDeg; pitch = pitchDeg; distance = dist;
            // Snapping both the eased and collision lengths stops the boom gliding from its old
            // length after a cut.
            collisionDist = easedDist = dist;
            focus = target.transform.position + Vector3.up * 2.3f;
        }

        /// <summary>Over-the-shoulder framing: camera sits behind the player and looks toward worldPoint.</summary>
        public void Frame(Vector3 worldPoint, float pitchDeg, float dist)
        {
            var look = worldPoint - target.transform.position; look.y = 0f;
            // The 0.01 threshold keeps the old yaw when worldPoint is almost straight above or
            // below the player, where there is no horizontal direction to face.
            if (look.sqrMagnitude > 0.01f) yaw = Quaternion.LookRotation(look).eulerAngles.y;
            pitch = pitchDeg; distance = dist;
            focus = target.transform.position + Vector3.up * 2.3f;
            collisionDist = easedDist = dist;
        }

        void OnDestroy() { if (Current == this) Current = null; }

        void LateUpdate()
        {
            // The rig destroys itself once its player is gone, and this check comes before
            // Directed so a paused rig is still removed.
            if (!target)
            {
                Destroy(gameObject);
                return;
            }
            if (Directed) return;
            float dt = Time.deltaTime;
            // Punch decays by 4 per second on unscaled time, so it still fades when time is
            // scaled, and FOV narrows by punch squared times 7; punch 1 gives 7 degrees and 0.5
            // gives 1.75.
            punch = Mathf.MoveTowards(punch, 0f, Time.unscaledDeltaTime * 4f);
            Cam.fieldOfView = GameSettings.Fov - punch * punch * 7f;
            var input = PlayerInputReader.Instance;
            Vector2 raw = input && !EmoteWheel.Open ? input.Look : Vector2.zero;
            // Driving framing needs both the player's driving flag and a live truck instance.
            bool driving = target.Driving.Value && WorkTruck.Instance;
            yaw += raw.x;
            pitch = Mathf.Clamp(pitch - raw.y, -10f, 65f);

            Vector3 goalFocus; float goalDist;
            if (driving)
            {
                var truck = WorkTruck.Instance.transform;
                goalFocus = truck.position + Vector3.up * 3.2f;
                goalDist = 15f;
                // With no look input and the truck moving faster than 2, yaw drifts toward the
                // truck's heading at a frame-rate independent rate; at 60 fps about 3% of the gap
                // closes each frame.
                if (raw.sqrMagnitude < 0.0001f && WorkTruck.Instance.Speed > 2f)
                    yaw = Mathf.LerpAngle(yaw, truck.eulerAngles.y, 1f - Mathf.Exp(-1.8f * dt));
            }
            else
            {
                var carrier = target.Hoisted ? target.Carrier : null;
                // When hoisted, the focus follows the carrier raised by 0.8, plus the normal head
                // offset.
                var at = carrier ? carrier.transform.position + Vector3.up * 0.8f : target.transform.position;
                goalFocus = at + Vector3.up * (target.KnockedOut ? 1.2f : 2.3f);
                // knocked-out players get a wider shot
                goalDist = target.KnockedOut ? Mathf.Max(distance, 10f) : distance;
            }
            // The threshold is squared, so moves longer than 10 units snap instead of lerping.
            if ((goalFocus - focus).sqrMagnitude > 100f) focus = goalFocus; // snap on large jumps
            else focus = Vector3.Lerp(focus, goalFocus, 1f - Mathf.Exp(-(driving ? 8f : 14f) * dt));
            easedDist = Mathf.Lerp(easedDist, goalDist, 1f - Mathf.Exp(-4f * dt));
            var rot = Quaternion.Euler(pitch, yaw, 0f);
            var dir = rot * Vector3.back;
            // sphere cast against the world, ignoring the vehicle and pickup layers and triggers
            const float camPad = 0.2f;
            float dist = easedDist;
            // A 0.35 radius cast stops the boom 0.2 short of a hit but never closer than 1.2; a
            // hit at 3.0 gives a length of 2.8.
            if (Physics.SphereCast(focus, 0.35f, dir, out var hit, easedDist,
                CS.WorldMask & ~(1 << CS.LayerInteractable) & ~(1 << CS.LayerVehicle), QueryTriggerInteraction.Ignore))
                dist = Mathf.Max(1.2f, hit.distance - camPad);
            // pull in instantly when blocked, ease back out when clear
            collisionDist = dist < collisionDist ? dist : Mathf.Lerp(collisionDist, dist, 1f - Mathf.Exp(-4f * dt));
            var pos = focus + dir * collisionDist;
            if (shake > 0.001f)
            {
                // Shake only offsets position, and it decays by 2.5 per second, so a shake of 1
                // dies out in 0.4 s.
                pos += Random.insideUnitSphere * shake * 0.35f;
                shake = Mathf.MoveTowards(shake, 0f, dt * 2.5f);
            }
            // Snack effects run last and change only the rotation, after position and collision
            // are settled.
            SnackCamera(ref rot, dt);
            transform.SetPositionAndRotation(pos, rot);
        }

        // ── snack effects on what the player sees ────────────────────────
        float blur, dizzy;
        Volume blurVol;

        /// <summary>0 clear, 1 fully blurred.</summary>
        public float BlurAmount => blurVol && blurVol.enabled ? blurVol.weight : 0f;
        public float DizzyAmount => dizzy;

        void SnackCamera(ref Quaternion rot, float dt)
        {
            var fx = target.ActiveSnack;

            // Dizzy: sway and roll applied to the view rotation only.
            dizzy = Mathf.MoveTowards(dizzy, fx == SnackEffect.Dizzy ? 1f : 0f, dt * 0.8f);
            // At full dizziness the view rolls up to 14 degrees and pitches up to 4, on two
            // different sine periods.
            if (dizzy > 0f)
                rot = rot * Quaternion.Euler(
                    Mathf.Sin(Time.time * 0.9f) * 4f * dizzy, 0f,
                    Mathf.Sin(Time.time * 1.4f) * 14f * dizzy);

            blur = Mathf.MoveTowards(blur, fx == SnackEffect.Blurry ? 1f : 0f, dt * 0.7f);
            // The blur volume is built lazily the first time blur rises above zero, and after that
            // it is kept and only toggled.
            if (blur <= 0f && !blurVol) return;
            if (!blurVol)
            {
                // As a child of the camera it is destroyed with the rig; being global with
                // priority 100 makes its Gaussian depth of field, ranging from 0.5 to 4 units, win
                // over other volumes.
                var go = new GameObject("BlurryVision");
                go.transform.SetParent(transform, false);
                blurVol = go.AddComponent<Volume>();
                blurVol.isGlobal = true;
                blurVol.priority = 100f;
                var prof = ScriptableObject.CreateInstance<VolumeProfile>();
                var dof = prof.Add<DepthOfField>(true);
                dof.mode.Override(DepthOfFieldMode.Gaussian);
                dof.gaussianStart.Override(0.5f);
                dof.gaussianEnd.Override(4f);
                dof.gaussianMaxRadius.Override(1.5f);
                dof.highQualitySampling.Override(true);
                blurVol.sharedProfile = prof;
            }
            blurVol.weight = blur;
            // Disabling at zero removes the effect's cost and makes BlurAmount read 0.
            blurVol.enabled = blur > 0f;
        }
    }
}
