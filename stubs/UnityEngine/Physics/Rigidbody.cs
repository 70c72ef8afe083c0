// Stand-in for Unity's PhysicsModule (Rigidbody), written here from the game's callers; not the maker's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A body: each fixed step it takes its forces and gravity, moves by its velocities and rests on a solid top under it.</summary>
    public class Rigidbody : Component
    {
        public float mass = 1f;
        public float linearDamping, angularDamping = 0.05f;
        public bool isKinematic;
        public bool detectCollisions = true;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public int solverIterations = 6;

        [NonSerialized] private Vector3 velocity, spin;
        [NonSerialized] private Vector3 accel, kick, angAccel, angKick;
        [NonSerialized] private bool sleeping;
        [NonSerialized] private bool turnPending;
        [NonSerialized] private Quaternion turnTo;
        [NonSerialized] private Collider support;
        [NonSerialized] private Vector3 stepStart;
        [NonSerialized] private readonly List<Collider> own = new List<Collider>();

        public Vector3 linearVelocity { get => velocity; set { velocity = value; sleeping = false; } }
        public Vector3 angularVelocity { get => spin; set { spin = value; sleeping = false; } }

        public Vector3 position { get => transform.position; set => Place(value, transform.rotation); }
        /// <summary>Counts a MoveRotation still to be applied, as Unity's body reports the turn it was given.</summary>
        public Quaternion rotation { get => turnPending ? turnTo : transform.rotation; set => Place(transform.position, value); }

        /// <summary>The middle of the body's colliders (its position when it has none).</summary>
        public Vector3 worldCenterOfMass => OwnBounds(out Bounds b) ? b.center : transform.position;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            sleeping = false;
            switch (mode)
            {
                case ForceMode.Force: accel += force / mass; break;
                case ForceMode.Acceleration: accel += force; break;
                case ForceMode.Impulse: kick += force / mass; break;
                default: kick += force; break;
            }
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            sleeping = false;
            // No inertia tensor here: torque acts as if the body's inertia were its mass.
            switch (mode)
            {
                case ForceMode.Force: angAccel += torque / mass; break;
                case ForceMode.Acceleration: angAccel += torque; break;
                case ForceMode.Impulse: angKick += torque / mass; break;
                default: angKick += torque; break;
            }
        }

        /// <summary>Turns the body at the next fixed step.</summary>
        public void MoveRotation(Quaternion rot) { turnTo = rot; turnPending = true; }

        public void Sleep() { sleeping = true; velocity = spin = Vector3.zero; }
        public void WakeUp() => sleeping = false;
        public bool IsSleeping() => sleeping;

        internal override void OnEngineAdded() => PhysicsWorld.Add(this);
        internal override void OnEngineDestroyed() => PhysicsWorld.Remove(this);

        // Stand-in: Unity simulates a non-kinematic body in world space, so moving a body leaves the
        // non-kinematic bodies under it (e.g. ragdoll bones) where they are; kinematic ones follow their parent.
        void Place(Vector3 pos, Quaternion rot)
        {
            var nested = transform.childCount > 0 ? GetComponentsInChildren<Rigidbody>() : Array.Empty<Rigidbody>();
            var poses = new (Vector3, Quaternion)[nested.Length];
            for (int i = 0; i < nested.Length; i++) poses[i] = (nested[i].transform.position, nested[i].transform.rotation);
            transform.SetPositionAndRotation(pos, rot);
            for (int i = 0; i < nested.Length; i++)
                if (nested[i] != this && !nested[i].isKinematic) nested[i].transform.SetPositionAndRotation(poses[i].Item1, poses[i].Item2);
        }

        /// <summary>Stand-in for a joint's pull: puts the body at a point, with the velocity that took it there this step.</summary>
        internal void Hold(Vector3 at, float dt)
        {
            Place(at, transform.rotation);
            velocity = (at - stepStart) / dt;
        }

        // The bounds of the colliders that move with this body (on it or its children, not under another body).
        bool OwnBounds(out Bounds b)
        {
            b = default;
            bool any = false;
            foreach (var c in GetComponentsInChildren<Collider>())
            {
                if (!c.Active || c.attachedRigidbody != this) continue;
                if (!any) b = c.bounds; else b.Encapsulate(c.bounds);
                any = true;
            }
            return any;
        }

        /// <summary>One fixed step.</summary>
        internal void Step(float dt)
        {
            stepStart = transform.position;
            if (turnPending) { rotation = turnTo; turnPending = false; }
            if (isKinematic || sleeping)
            {
                accel = kick = angAccel = angKick = Vector3.zero;
                return;
            }
            velocity += accel * dt + kick;
            velocity += Physics.gravity * dt;
            spin += angAccel * dt + angKick;
            accel = kick = angAccel = angKick = Vector3.zero;
            velocity *= Mathf.Max(0f, 1f - linearDamping * dt);
            spin *= Mathf.Max(0f, 1f - angularDamping * dt);

            float turn = spin.magnitude * dt * Mathf.Rad2Deg;
            Quaternion rot = turn > 0f ? Quaternion.AngleAxis(turn, spin.normalized) * transform.rotation : transform.rotation;
            bool solid = PhysicsWorld.OwnAtStepStart(this, own, out Bounds before);
            Vector3 delta = velocity * dt;
            if (!solid || delta.y > 0f || !PhysicsWorld.Support(this, own, before, delta.y, out Collider under, out float top))
            {
                Place(transform.position + delta, rot);
                support = null;
                return;
            }

            // Rest on the top: lift the bottom onto it, stop falling, and let friction bring the slide to the
            // speed of what it rests on (a body under it carries it along).
            Place(transform.position + delta + Vector3.up * (top - (before.min.y + delta.y)), rot);
            var carrier = under.attachedRigidbody ? under.attachedRigidbody.velocity : Vector3.zero;
            Vector3 hitVelocity = velocity - carrier;
            if (velocity.y < 0f) velocity.y = 0f;
            float mu = own[0].sharedMaterial ? own[0].sharedMaterial.dynamicFriction : 0.6f;
            // Friction takes mu times the normal impulse: the fall stopped this step (the weight's share at rest,
            // the whole blow on landing).
            float slow = mu * Mathf.Max(-Physics.gravity.y * dt, -hitVelocity.y);
            var slide = new Vector3(hitVelocity.x, 0f, hitVelocity.z);
            slide = slide.magnitude > slow ? slide - slide.normalized * slow : Vector3.zero;
            velocity = new Vector3(carrier.x + slide.x, velocity.y, carrier.z + slide.z);
            float reach = Mathf.Max(0.1f, before.extents.magnitude);
            spin = spin.magnitude > slow / reach ? spin - spin.normalized * (slow / reach) : Vector3.zero;

            if (under != support)
            {
                support = under;
                PhysicsWorld.Landed(this, under, hitVelocity, new Vector3(before.center.x + delta.x, top, before.center.z + delta.z));
            }
        }
    }
}
