// Stand-in for Unity's PhysicsModule (queries, gravity, ignored layers and pairs), written here from the game's callers; not the maker's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Raycasts, casts, overlaps and checks against the colliders' world bounds.</summary>
    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        // ---- rays ----

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // Each collider is tested by its world axis-aligned bounds rather than its shape,
            // unlike Unity, so a ray passing a sphere's or rotated box's empty bounding corner
            // still hits it; colliders the ray starts inside are skipped, as in Unity's Raycast.
            PhysicsWorld.Sweep(origin, direction, maxDistance, Vector3.zero, layerMask, queryTriggerInteraction, false);
            return PhysicsWorld.Nearest(out hitInfo);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            PhysicsWorld.Sweep(origin, direction, maxDistance, Vector3.zero, layerMask, queryTriggerInteraction, false);
            return PhysicsWorld.hits.ToArray();
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);

        // ---- casts: the target bounds grow by the shape, then a ray is tested ----

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // The sphere is swept as a cube of half size radius against the bounds, so near edges
            // it hits earlier than Unity's rounded sweep would.
            PhysicsWorld.Sweep(origin, direction, maxDistance, Vector3.one * radius, layerMask, queryTriggerInteraction, false);
            return PhysicsWorld.Nearest(out hitInfo);
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            PhysicsWorld.Sweep(origin, direction, maxDistance, Vector3.one * radius, layerMask, queryTriggerInteraction, true);
            return PhysicsWorld.hits.ToArray();
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            PhysicsWorld.Sweep(origin, direction, maxDistance, Vector3.one * radius, layerMask, queryTriggerInteraction, true);
            int n = Math.Min(results.Length, PhysicsWorld.hits.Count);
            PhysicsWorld.hits.CopyTo(0, results, 0, n);
            return n;
        }

        public static RaycastHit[] BoxCastAll(Vector3 center, Vector3 halfExtents, Vector3 direction, Quaternion orientation,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // The oriented box is swept as the axis-aligned box enclosing it, so a turned box
            // reaches further than in Unity; half extents (1,1,1) turned 45 degrees about y become
            // about (1.41,1,1.41).
            PhysicsWorld.Sweep(center, direction, maxDistance, PhysicsWorld.WorldExtents(halfExtents, orientation), layerMask, queryTriggerInteraction, true);
            return PhysicsWorld.hits.ToArray();
        }

        // ---- overlaps and checks ----

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = ~0,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // Unlike Unity, two axis-aligned boxes are compared: the one enclosing the oriented
            // query box and each collider's bounds.
            PhysicsWorld.OverlapBox(center, PhysicsWorld.WorldExtents(halfExtents, orientation), layerMask, queryTriggerInteraction);
            return PhysicsWorld.found.ToArray();
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = ~0,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            PhysicsWorld.OverlapBox(center, PhysicsWorld.WorldExtents(halfExtents, orientation), mask, queryTriggerInteraction);
            return PhysicsWorld.CopyFound(results);
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            PhysicsWorld.OverlapBox(center, PhysicsWorld.WorldExtents(halfExtents, orientation), layermask, queryTriggerInteraction);
            return PhysicsWorld.found.Count > 0;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = ~0,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            PhysicsWorld.OverlapCapsule(position, position, radius, layerMask, queryTriggerInteraction);
            return PhysicsWorld.found.ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = ~0,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            PhysicsWorld.OverlapCapsule(position, position, radius, layerMask, queryTriggerInteraction);
            return PhysicsWorld.CopyFound(results);
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            PhysicsWorld.OverlapCapsule(position, position, radius, layerMask, queryTriggerInteraction);
            return PhysicsWorld.found.Count > 0;
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = ~0,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            PhysicsWorld.OverlapCapsule(point0, point1, radius, layerMask, queryTriggerInteraction);
            return PhysicsWorld.CopyFound(results);
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            PhysicsWorld.OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction);
            return PhysicsWorld.found.Count > 0;
        }

        /// <summary>Whether the two colliders' bounds, placed at the given positions, overlap; the way out of a along the shallowest axis.</summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            // Unity uses the given rotations and the real shapes; here both rotations are ignored,
            // and each collider's bounds, shifted by how far its given position lies from its
            // transform, stand in for its shape.
            Bounds a = colliderA.bounds, b = colliderB.bounds;
            a.center += positionA - colliderA.transform.position;
            b.center += positionB - colliderB.transform.position;
            Vector3 gap1 = b.max - a.min, gap2 = a.max - b.min;   // both positive on every axis when they overlap
            float[] depth = { Mathf.Min(gap1.x, gap2.x), Mathf.Min(gap1.y, gap2.y), Mathf.Min(gap1.z, gap2.z) };
            int axis = 0;
            for (int i = 0; i < 3; i++)
            {
                if (depth[i] <= 0f) return false;
                if (depth[i] < depth[axis]) axis = i;
            }
            float sign = PhysicsWorld.Get(a.center, axis) >= PhysicsWorld.Get(b.center, axis) ? 1f : -1f;
            direction = PhysicsWorld.Unit(axis) * sign;
            distance = depth[axis];
            return true;
        }

        // ---- ignored layers and pairs (bodies and controllers honour them) ----

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            PhysicsWorld.SetLayerIgnore(layer1, layer2, ignore);
            PhysicsWorld.SetLayerIgnore(layer2, layer1, ignore);
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) { PhysicsWorld.ignoredPairs.Add((collider1, collider2)); PhysicsWorld.ignoredPairs.Add((collider2, collider1)); }
            else { PhysicsWorld.ignoredPairs.Remove((collider1, collider2)); PhysicsWorld.ignoredPairs.Remove((collider2, collider1)); }
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => PhysicsWorld.ignoredPairs.Contains((collider1, collider2));

        /// <summary>Nothing to do: bounds are read from the transforms when asked.</summary>
        public static void SyncTransforms() { }
    }

    /// <summary>The stand-in's physics world: the live colliders and bodies, queries over their bounds, the fixed step and trigger messages.</summary>
    internal static class PhysicsWorld
    {
        static readonly List<Collider> colliders = new List<Collider>();
        static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        static readonly List<Joint> joints = new List<Joint>();
        static readonly HashSet<Joint> held = new HashSet<Joint>();
        internal static readonly HashSet<(Collider, Collider)> ignoredPairs = new HashSet<(Collider, Collider)>();
        static readonly int[] layerIgnore = new int[32];
        internal static readonly List<RaycastHit> hits = new List<RaycastHit>();
        internal static readonly List<Collider> found = new List<Collider>();
        static bool hooked;

        static void Hook()
        {
            if (hooked) return;
            hooked = true;
            EngineLoop.FixedStepped += Step;
            EngineLoop.Resetting += Reset;
        }

        static void Reset()
        {
            colliders.Clear();
            bodies.Clear();
            joints.Clear();
            ignoredPairs.Clear();
            Array.Clear(layerIgnore, 0, 32);
            touching.Clear();
            live.Clear();
            Physics.gravity = new Vector3(0f, -9.81f, 0f);
        }

        internal static void Add(Collider c) { Hook(); colliders.Add(c); }
        internal static void Remove(Collider c) => colliders.Remove(c);
        internal static void Add(Rigidbody b) { Hook(); bodies.Add(b); }
        internal static void Remove(Rigidbody b) => bodies.Remove(b);
        internal static void Add(Joint j) { Hook(); joints.Add(j); }
        internal static void Remove(Joint j) => joints.Remove(j);

        internal static void SetLayerIgnore(int a, int b, bool ignore)
        {
            if (ignore) layerIgnore[a] |= 1 << b; else layerIgnore[a] &= ~(1 << b);
        }

        /// <summary>Whether two colliders may not touch: an ignored pair or ignored layers.</summary>
        internal static bool Ignored(Collider a, Collider b)
            => (layerIgnore[a.gameObject.layer] & (1 << b.gameObject.layer)) != 0 || ignoredPairs.Contains((a, b));

        internal static float Get(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
        internal static Vector3 Unit(int i) => i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;

        /// <summary>The half size of the axis-aligned box around an oriented box.</summary>
        internal static Vector3 WorldExtents(Vector3 half, Quaternion rot)
        {
            Vector3 x = rot * new Vector3(half.x, 0f, 0f), y = rot * new Vector3(0f, half.y, 0f), z = rot * new Vector3(0f, 0f, half.z);
            return new Vector3(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x), Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y),
                Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
        }

        static bool Passes(Collider c, int mask, QueryTriggerInteraction q)
        {
            // UseGlobal always counts triggers here, as Unity does only while
            // Physics.queriesHitTriggers keeps its default of true.
            if (!c || !c.Active || (mask & (1 << c.gameObject.layer)) == 0) return false;
            return !(c.isTrigger && q == QueryTriggerInteraction.Ignore);
        }

        /// <summary>Slab test of a ray against a box: the entry distance (negative when the origin is inside) and the face's normal.</summary>
        internal static bool RayBox(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float enter, out Vector3 normal)
        {
            enter = float.NegativeInfinity;
            normal = -d;
            float exit = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float oi = Get(o, i), di = Get(d, i), lo = Get(min, i), hi = Get(max, i);
                if (Mathf.Abs(di) < 1e-9f)
                {
                    if (oi < lo || oi > hi) return false;
                    continue;
                }
                float a = (lo - oi) / di, b = (hi - oi) / di, side = -1f;
                if (a > b) { (a, b) = (b, a); side = 1f; }
                if (a > enter) { enter = a; normal = Unit(i) * side; }
                if (b < exit) exit = b;
                if (enter > exit) return false;
            }
            return exit >= 0f;
        }

        /// <summary>Fills hits with the colliders met by a box of half size grow swept from origin; those it starts in count at distance 0 only if asked.</summary>
        internal static void Sweep(Vector3 origin, Vector3 direction, float maxDistance, Vector3 grow, int mask, QueryTriggerInteraction q, bool startInside)
        {
            hits.Clear();
            float len = direction.magnitude;
            if (len < 1e-9f) return;
            Vector3 d = direction / len;
            foreach (var c in colliders)
            {
                if (!Passes(c, mask, q)) continue;
                Bounds b = c.bounds;
                if (!RayBox(origin, d, b.min - grow, b.max + grow, out float t, out Vector3 n) || t > maxDistance) continue;
                if (t < 0f)
                {
                    if (startInside) hits.Add(new RaycastHit { m_Collider = c, point = Vector3.zero, normal = -d, distance = 0f });
                    continue;
                }
                Vector3 at = origin + d * t;
                hits.Add(new RaycastHit { m_Collider = c, point = grow == Vector3.zero ? at : b.ClosestPoint(at), normal = n, distance = t });
            }
        }

        internal static bool Nearest(out RaycastHit hit)
        {
            hit = default;
            if (hits.Count == 0) return false;
            hit = hits[0];
            foreach (var h in hits) if (h.distance < hit.distance) hit = h;
            return true;
        }

        internal static void OverlapBox(Vector3 center, Vector3 extents, int mask, QueryTriggerInteraction q)
        {
            found.Clear();
            Vector3 lo = center - extents, hi = center + extents;
            foreach (var c in colliders)
            {
                if (!Passes(c, mask, q)) continue;
                Bounds b = c.bounds;
                if (lo.x <= b.max.x && hi.x >= b.min.x && lo.y <= b.max.y && hi.y >= b.min.y && lo.z <= b.max.z && hi.z >= b.min.z) found.Add(c);
            }
        }

        /// <summary>A sphere (p0 == p1) or capsule against the bounds: sample the segment finely enough for the radius.</summary>
        internal static void OverlapCapsule(Vector3 p0, Vector3 p1, float radius, int mask, QueryTriggerInteraction q)
        {
            found.Clear();
            // Unlike Unity's exact capsule test, the segment is checked at steps+1 points spaced
            // at most half the radius apart, with at most 64 steps; a 2-unit segment with radius
            // 0.5 gives 8 steps and 9 sample spheres.
            int steps = Mathf.Clamp(Mathf.CeilToInt((p1 - p0).magnitude / Mathf.Max(radius * 0.5f, 0.01f)), 0, 64);
            foreach (var c in colliders)
            {
                if (!Passes(c, mask, q)) continue;
                Bounds b = c.bounds;
                for (int i = 0; i <= steps; i++)
                {
                    Vector3 p = steps == 0 ? p0 : Vector3.Lerp(p0, p1, i / (float)steps);
                    if ((b.ClosestPoint(p) - p).sqrMagnitude <= radius * radius) { found.Add(c); break; }
                }
            }
        }

        internal static int CopyFound(Collider[] results)
        {
            int n = Math.Min(results.Length, found.Count);
            found.CopyTo(0, results, 0, n);
            return n;
        }

        /// <summary>The solid bounds a controller may meet within reach of its box.</summary>
        internal static void SolidsAround(CharacterController cc, Vector3 lo, Vector3 hi, float reach, List<Bounds> into)
        {
            into.Clear();
            Vector3 r = Vector3.one * reach;
            lo -= r;
            hi += r;
            foreach (var c in colliders)
            {
                if (c == cc || !c.Active || c.isTrigger || c.transform.IsChildOf(cc.transform)) continue;
                if ((cc.excludeLayers.value & (1 << c.gameObject.layer)) != 0 || Ignored(cc, c)) continue;
                var rb = c.attachedRigidbody;
                if (rb && !rb.detectCollisions) continue;
                Bounds b = c.bounds;
                if (lo.x <= b.max.x && hi.x >= b.min.x && lo.y <= b.max.y && hi.y >= b.min.y && lo.z <= b.max.z && hi.z >= b.min.z) into.Add(b);
            }
        }

        /// <summary>A collider as the fixed step sees it: its bounds at the snapshot and its body.</summary>
        struct Entry
        {
            public Collider c;
            public Bounds b;
            public Rigidbody rb;
        }

        static readonly List<Entry> live = new List<Entry>();

        // Bounds are read once per pass over the step, not once per body.
        static void Snapshot()
        {
            live.Clear();
            foreach (var c in colliders)
            {
                if (!c || !c.Active) continue;
                var rb = c.attachedRigidbody;
                if (rb && !rb.detectCollisions) continue;
                live.Add(new Entry { c = c, b = c.bounds, rb = rb });
            }
        }

        /// <summary>The body's colliders and their joint bounds at the start of this step (false when it has none).</summary>
        internal static bool OwnAtStepStart(Rigidbody body, List<Collider> own, out Bounds bounds)
        {
            own.Clear();
            bounds = default;
            foreach (var e in live)
            {
                if (e.rb != body) continue;
                if (own.Count == 0) bounds = e.b; else bounds.Encapsulate(e.b);
                own.Add(e.c);
            }
            return own.Count > 0;
        }

        /// <summary>The highest solid top a falling body's bottom passed this step (from before.min.y down by fall), under its footprint.</summary>
        internal static bool Support(Rigidbody body, List<Collider> own, Bounds before, float fall, out Collider under, out float top)
        {
            under = null;
            top = float.NegativeInfinity;
            const float Slack = 0.1f;   // a tilt or a rounding may sink the bottom a little into what it rests on
            float bottom = before.min.y + fall;
            foreach (var e in live)
            {
                if (e.c.isTrigger || e.rb == body) continue;
                Bounds b = e.b;
                float t = b.max.y;
                if (t > before.min.y + Slack || t < bottom || t <= top) continue;
                if (before.min.x >= b.max.x || before.max.x <= b.min.x || before.min.z >= b.max.z || before.max.z <= b.min.z) continue;
                bool blocked = true;
                foreach (var o in own) if (!Ignored(o, e.c)) { blocked = false; break; }
                if (blocked) continue;
                under = e.c;
                top = t;
            }
            return under;
        }

        /// <summary>A body came to rest on a new collider: both sides hear OnCollisionEnter.</summary>
        internal static void Landed(Rigidbody body, Collider under, Vector3 relativeVelocity, Vector3 point)
        {
            // The Collision built here carries only relativeVelocity and one contact point, and is
            // sent as OnCollisionEnter when a body lands.
            var contact = new[] { new ContactPoint { point = point } };
            EngineLoop.SendMessageTo(body.gameObject, "OnCollisionEnter", new Collision { relativeVelocity = relativeVelocity, contacts = contact });
            var other = under.attachedRigidbody ? under.attachedRigidbody.gameObject : under.gameObject;
            EngineLoop.SendMessageTo(other, "OnCollisionEnter", new Collision { relativeVelocity = -relativeVelocity, contacts = contact });
        }

        // ---- the fixed step ----

        static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>(), nowTouching = new HashSet<(Collider, Collider)>();
        static readonly List<(Collider, Collider, string)> messages = new List<(Collider, Collider, string)>();

        /// <summary>
        /// In place of Unity's solver, each step moves the bodies, then puts jointed bodies back at
        /// their anchors, then retakes the snapshot so triggers see the positions after the joints
        /// acted.
        /// </summary>
        static void Step()
        {
            float dt = Time.fixedDeltaTime;
            Snapshot();
            foreach (var b in bodies.ToArray())
                if (b && b.gameObject.activeInHierarchy) b.Step(dt);
            held.Clear();
            foreach (var j in joints.ToArray()) Hold(j, dt);
            Snapshot();
            Triggers();
        }

        /// <summary>Joints hold their bodies after the bodies moved; a connected body hanging on a joint is held first.</summary>
        static void Hold(Joint j, float dt)
        {
            if (!j || !held.Add(j)) return;
            if (j.connectedBody)
                foreach (var up in joints) if (up && up.gameObject == j.connectedBody.gameObject) Hold(up, dt);
            j.Hold(dt);
        }

        /// <summary>Trigger pairs whose bounds overlap, where a body or controller takes part: enter, stay, exit.</summary>
        static void Triggers()
        {
            nowTouching.Clear();
            messages.Clear();
            for (int i = 0; i < live.Count; i++)
            {
                var t = live[i];
                if (!t.c.isTrigger) continue;
                bool tMoves = t.rb || t.c is CharacterController;
                for (int j = 0; j < live.Count; j++)
                {
                    var o = live[j];
                    if (i == j || (o.c.isTrigger && j < i) || !(tMoves || o.rb || o.c is CharacterController)) continue;
                    if ((t.rb && t.rb == o.rb) || Ignored(t.c, o.c)) continue;
                    Bounds a = t.b, b = o.b;
                    // Trigger contact is an overlap of bounds, touching faces included, not of
                    // shapes as in Unity.
                    if (a.min.x > b.max.x || a.max.x < b.min.x || a.min.y > b.max.y || a.max.y < b.min.y || a.min.z > b.max.z || a.max.z < b.min.z) continue;
                    nowTouching.Add((t.c, o.c));
                    messages.Add((t.c, o.c, touching.Contains((t.c, o.c)) ? "OnTriggerStay" : "OnTriggerEnter"));
                }
            }
            foreach (var pair in touching)
                if (!nowTouching.Contains(pair)) messages.Add((pair.Item1, pair.Item2, "OnTriggerExit"));
            (touching, nowTouching) = (nowTouching, touching);
            foreach (var (a, b, message) in messages.ToArray())
            {
                Deliver(a, b, message);
                Deliver(b, a, message);
            }
        }

        /// <summary>The message goes to the collider's GameObject and, when elsewhere, its body's.</summary>
        static void Deliver(Collider self, Collider other, string message)
        {
            if (!self) return;
            var go = self.gameObject;
            EngineLoop.SendMessageTo(go, message, other);
            var rb = self.attachedRigidbody;
            if (rb && rb.gameObject != go) EngineLoop.SendMessageTo(rb.gameObject, message, other);
        }
    }
}
