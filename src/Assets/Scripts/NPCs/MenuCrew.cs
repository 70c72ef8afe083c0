using System.Collections.Generic;
using UnityEngine;

namespace PelmeTec
{
    // One animated crew member standing about in the menu scene. The animator's `Pose` integer
    // picks what the body does.
    //
    // A walker moves between marked spots, claiming the spot it heads for so that no two go to
    // the same place, holds a pose there for a while and then moves on. It keeps clear of the
    // others on the way and picks another spot when it is blocked for too long. A member that
    // does not walk stays where it was placed and only changes pose, turning to the camera when
    // it waves.
    public class MenuCrew : MonoBehaviour
    {
        // Values of the animator's `Pose` parameter.
        public const int Idle = 0, Walk = 1, CheckWatch = 2, Wave = 3, HandsOnHips = 4, CrossedArms = 5,
                         WipeMouth = 6, Salute = 7, Crouch = 8, Sit = 9, Dance = 10;
        // Chance that a picked Dance is replaced by the list's first pose.
        public const float DanceSwapChance = 0.6f;
        // Poses for a member that doesn't walk; a walker takes them from its spot.
        public int[] StayPoses = { Idle, CrossedArms, CheckWatch, HandsOnHips };
        public float WalkSpeed = 1f;
        const float Personal = 0.75f, Avoid = 1.6f;	      // clear space; start turning away early
        public Spot[] Spots;
        public bool Walks = true;		                  // false: stays put and only changes pose
        public int StartSpot = -1;                        // spread the walkers out rather than all claiming spot 0
        public Color SkinColor = Color.clear;             // clear: the first skin tone
        public Color HatColor = Color.clear;              // clear: the look is left as it is
        public bool Shaven;                               // see `WorkerLook`

        [System.Serializable]
        public struct Spot
        {
            public Vector3 Pos;
            public Vector3 LookAt;
            public bool FaceCamera;
            public int[] Poses;
        }

        private Animator anim;
        private static readonly int PoseId = Animator.StringToHash("Pose");
        private int spot = -1, pose = -1;
        private enum Phase { Idle, Walk, Turn }
        private Phase phase;
        private float timer, blocked;
        private readonly List<Vector3> path = new List<Vector3>();
        private Quaternion baseRot, faceRot;

        // Everyone, so one crew member can keep clear of the others without looking for them.
        public static readonly List<MenuCrew> All = new List<MenuCrew>();
        private readonly RaycastHit[] hits = new RaycastHit[16];
        /// <summary>
        /// Static and keyed by spot index alone, so every walker must use the same Spots layout.
        /// Crowded reads another member's spot through this member's Spots for the same reason.
        /// </summary>
        static readonly Dictionary<int, MenuCrew> claimed = new Dictionary<int, MenuCrew>();

        public int Pose => pose;
        public bool Walking => phase == Phase.Walk;

        void Start()
        {
            anim = GetComponentInChildren<Animator>();
            baseRot = faceRot = transform.rotation;
            if (HatColor.a > 0f) WorkerLook.Apply(gameObject,
                SkinColor.a > 0f ? SkinColor : (Color)WorkerLook.SkinTones[0], HatColor, Shaven);
            // The start spot is claimed but the member is not moved to it.
            if (Walks && StartSpot >= 0 && StartSpot < Spots.Length) Claim(StartSpot);
            SetPose(PickPose());
            timer = Random.Range(2f, 7f);
        }

        /// <summary>
        /// Only enabled members are avoided or make a place crowded.
        /// </summary>
        void OnEnable() => All.Add(this);
        void OnDisable() => All.Remove(this);
        void OnDestroy()
        {
            // The claim is released only while this member still holds it.
            if (spot >= 0 && claimed.TryGetValue(spot, out var m) && m == this) claimed.Remove(spot);
        }

        void Claim(int s)
        {
            // Claim(-1) only releases the old spot.
            if (spot >= 0 && claimed.TryGetValue(spot, out var m) && m == this) claimed.Remove(spot);
            spot = s;
            if (s >= 0) claimed[s] = this;
        }
        void SetPose(int p) { pose = p; if (anim) anim.SetInteger(PoseId, p); }

        // A pose from the spot's list (or StayPoses), not the one just held if there is another,
        // and Dance only some of the time.
        int PickPose()
        {
            // A member that doesn't walk always uses StayPoses, even when it has spots.
            var poses = Walks && spot >= 0 ? Spots[spot].Poses : StayPoses;
            if (poses == null || poses.Length == 0) return Idle;
            var p = poses[Random.Range(0, poses.Length)];
            // For poses {0, 5, 2, 4} with 5 held, a roll of 5 becomes 2.
            if (p == pose && poses.Length > 1) p = poses[(System.Array.IndexOf(poses, p) + 1) % poses.Length];
            // The swap can give back the pose just held.
            if (p == Dance && Random.value < DanceSwapChance) p = poses[0];
            return p;
        }

        Quaternion Facing(Spot s)
        {
            var cam = Camera.main;
            var to = (s.FaceCamera && cam ? cam.transform.position : s.LookAt) - transform.position;
            to.y = 0f;
            // 0.01 squared is within 0.1 m. That is too close for a direction, so the current
            // rotation is kept.
            return to.sqrMagnitude > 0.01f ? Quaternion.LookRotation(to) : transform.rotation;
        }

        void Update()
        {
            var dt = Time.deltaTime;
            switch (phase)
            {
                case Phase.Idle:
                    timer -= dt;
                    if (timer <= 0f)
                    {
                        // Seven times in ten a walker tries to walk. The rest of the time it
                        // changes pose where it is.
                        var go = Walks && Random.value < 0.7f;
                        if (go && PlanWalk())
                        {
                            phase = Phase.Walk; blocked = 0f;
                            SetPose(Walk);
                        }
                        else if (go)
                            timer = Random.Range(1f, 2.5f);    // no spot reachable: just try again shortly
                        else
                        {
                            SetPose(PickPose());
                            if (!Walks)
                            {
                                // One that waves turns to the camera; otherwise it faces the way it was placed.
                                var cam = Camera.main;
                                var to = cam ? cam.transform.position - transform.position : Vector3.zero;
                                to.y = 0f;
                                faceRot = (pose == Wave && to.sqrMagnitude > 0.01f)
                                    ? Quaternion.LookRotation(to) : baseRot;
                            }

                            timer = Random.Range(4f, 9f);
                        }
                    }
                    break;

                case Phase.Walk:
                    {
                        var to = path[0] - transform.position;
                        to.y = 0f;
                        var step = WalkSpeed * dt;
                        if (to.magnitude <= step)
                        {
                            // The member snaps onto the waypoint once it is within one frame's
                            // step. It keeps its own height.
                            transform.position = new Vector3(path[0].x, transform.position.y, path[0].z);
                            path.RemoveAt(0);
                            if (path.Count == 0)
                            {
                                phase = Phase.Turn;
                                // The last waypoint is always the claimed spot.
                                faceRot = Facing(Spots[spot]);
                                SetPose(Idle);
                            }
                        }
                        else
                        {
                            var before = transform.position;
                            var next = Step(to.normalized, step);
                            transform.position = next;
                            var moved = next - before;
                            moved.y = 0f;                  // turn on the ground plane only
                            if (moved.sqrMagnitude > 1e-6f)
                                transform.rotation = Quaternion.Slerp(transform.rotation,
                                    Quaternion.LookRotation(moved), 1f - Mathf.Exp(-8f * dt));
                            // Barely moving counts as blocked.
                            blocked = moved.magnitude < step * 0.3f ? blocked + dt : 0f;
                            if (blocked > 2.5f)                 // something in the way: let this one go and pick another
                            {
                                blocked = 0f;
                                if (!PlanWalk()) { phase = Phase.Idle; SetPose(PickPose()); timer = Random.Range(2f, 4f); }
                            }
                        }
                        break;
                    }

                case Phase.Turn:
                    // At 240° a second, a half turn takes 0.75 s.
                    transform.rotation = Quaternion.RotateTowards(transform.rotation, faceRot, 240f * dt);
                    // The turn ends within 2° and the last bit is not snapped.
                    if (Quaternion.Angle(transform.rotation, faceRot) < 2f)
                    {
                        phase = Phase.Idle; SetPose(PickPose()); timer = Random.Range(5f, 10f);
                    }
                    break;
            }

            // A member that doesn't walk turns slowly to the way it should be facing while it stands there.
            if (!Walks && phase == Phase.Idle)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, faceRot, 180f * dt);
        }

        // A step while walking: toward the spot, bowed sideways to leave the other crew members room.
        Vector3 Step(Vector3 dir, float step)
        {
            var from = transform.position;

            // Bow gently away from everyone nearby that is in front, toward the side they are not on.
            var side = Vector3.Cross(Vector3.up, dir);
            var go = dir;
            foreach (var other in All)
            {
                if (other == this) continue;
                var off = other.transform.position - from;
                off.y = 0f;
                float d = off.magnitude;
                if (d > Avoid || d < 0.001f || Vector3.Dot(off, dir) <= 0f) continue;
                // Each member ahead and within Avoid adds a sideways push that fades with
                // distance: at 0.8 m it is (1 - 0.8 / 1.6) * 1.5 = 0.75, and at 1.6 m it is 0.
                // `side` is this member's right. One nearly dead ahead pushes to the right, so two
                // walking head-on both step to their own right and pass.
                go += (Vector3.Dot(off, side) > 0.05f ? -side : side) * (1f - d / Avoid) * 1.5f;
            }

            go.y = 0f;
            var next = from + go.normalized * step;

            // That turn can still bring two onto nearly the same place, which is why there is the proper check as well.
            //
            // Keep apart. Only while this one is closing: never stop one moving away.
            foreach (var other in All)
            {
                if (other == this) continue;
                var a = next - other.transform.position;
                a.y = 0f;
                float d = a.magnitude;
                if (d >= Personal) continue;
                var b = from - other.transform.position;
                b.y = 0f;
                // A step is refused only if it ends inside Personal and nearer than before. The
                // 0.0001 margin lets a member sliding past at an unchanged distance keep going.
                if (d < b.magnitude - 0.0001f) next = from;
            }
            return next;
        }

        // Tries the free spots from a random start: straight there if the way is clear, otherwise through
        // one other free spot. The target is claimed at once.
        bool PlanWalk()
        {
            // The path is emptied even when no spot is found.
            path.Clear();
            int n = Spots.Length;
            var start = Random.Range(0, n);
            var here = transform.position;
            for (int k = 0; k < n; k++)
            {
                int i = (start + k) % n;
                // The spot held now and spots claimed by others are never targets. Empty Spots
                // gives n = 0, so the loop never runs and this returns false.
                if (i == spot || claimed.ContainsKey(i)) continue;
                var to = Spots[i].Pos;
                if (Crowded(to)) continue;
                if (Clear(here, to))
                {
                    path.Add(to);
                    Claim(i);    // taken from the moment he sets off: nobody plans a walk to the place he is walking to
                    return true;
                }
                // The detour spot is only passed through, so it is not claimed. Only the target is
                // claimed.
                for (int m = 0; m < n; m++)
                {
                    if (m == i || m == spot || claimed.ContainsKey(m)) continue;
                    var mid = Spots[m].Pos;
                    if (Crowded(mid) || !Clear(here, mid) || !Clear(mid, to)) continue;
                    path.Add(mid);
                    path.Add(to);
                    Claim(i);
                    return true;
                }
            }
            return false;
        }

        // Within three metres of another crew member, or of another walker's spot.
        bool Crowded(Vector3 p)
        {
            foreach (var o in All)
            {
                if (o == this) continue;
                // 9 is 3 squared, so this means three metres.
                if ((o.transform.position - p).sqrMagnitude < 9f) return true;
                // Another walker's spot counts while it is still on its way there, so two don't
                // end up side by side.
                if (o.Walks && o.spot >= 0 && (Spots[o.spot].Pos - p).sqrMagnitude < 9f) return true;
            }
            return false;
        }

        // A sphere cast at body height hits nothing but crew members, and no crew member standing
        // still is close to the line.
        bool Clear(Vector3 a, Vector3 b)
        {
            var d = b - a;
            d.y = 0f;
            float dist = d.magnitude;
            // Under a centimetre counts as clear, which also avoids dividing by zero.
            if (dist < 0.01f) return true;
            // The direction is flat, so b's height plays no part. The sphere starts 0.7 above a
            // with a 0.4 radius.
            int n = Physics.SphereCastNonAlloc(new Vector3(a.x, a.y + 0.7f, a.z), 0.4f, d / dist,
                hits, dist, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
                if (!hits[i].collider.GetComponentInParent<MenuCrew>()) return false;
            foreach (var o in All)
            {
                if (o == this || o.Walking) continue;   // two passing each other give way step by step instead
                var ap = o.transform.position - a;
                ap.y = 0f;
                // Clamping to 0..dist measures to the segment, so members behind a or beyond b are
                // measured from the ends.
                float t = Mathf.Clamp(Vector3.Dot(ap, d / dist), 0f, dist);
                // This is a squared distance, so a standing member within about 1.13 m of the line
                // blocks it.
                if ((ap - d / dist * t).sqrMagnitude < 1.2800001f) return false;
            }
            return true;
        }
    }
}
