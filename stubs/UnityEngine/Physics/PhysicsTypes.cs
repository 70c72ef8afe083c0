// Stand-in for Unity's PhysicsModule (hits, contacts, materials, layers, enums), written here from the game's callers; not the maker's code.
using System;

namespace UnityEngine
{
    /// <summary>How a query treats trigger colliders.</summary>
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1 }

    /// <summary>How AddForce/AddTorque change a body's velocity.</summary>
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    /// <summary>Which sides a CharacterController.Move touched.</summary>
    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    /// <summary>Rigidbody render smoothing (held only).</summary>
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1 }

    /// <summary>Rigidbody collision detection mode (held only).</summary>
    public enum CollisionDetectionMode { Discrete = 0, ContinuousSpeculative = 3 }

    /// <summary>How two materials' friction or bounciness combine (held only).</summary>
    public enum PhysicsMaterialCombine { Average = 0, Minimum = 2 }

    /// <summary>A collider's surface settings; the stand-in reads dynamicFriction for resting bodies.</summary>
    public class PhysicsMaterial : Object
    {
        public float dynamicFriction = 0.6f, staticFriction = 0.6f, bounciness;
        public PhysicsMaterialCombine frictionCombine;

        public PhysicsMaterial(string name) { this.name = name; }
    }

    /// <summary>A 32-bit layer mask, with the game's layer names.</summary>
    [Serializable]
    public struct LayerMask
    {
        // Unity's built-in layers and the game's (CS.LayerPlayer..CS.LayerRagdoll in src/Scripts/CS_Core.cs).
        private static readonly string[] names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "Player", "Vehicle", "Interactable", "Held", "Trigger", "Ragdoll", "", "",
            "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", ""
        };

        private int m_Mask;

        public int value { get => m_Mask; set => m_Mask = value; }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int mask) => new LayerMask { m_Mask = mask };

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] : "";
    }

    /// <summary>What a raycast or cast hit.</summary>
    public struct RaycastHit
    {
        internal Collider m_Collider;

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Transform transform => m_Collider ? m_Collider.transform : null;
        public Rigidbody rigidbody => m_Collider ? m_Collider.attachedRigidbody : null;
    }

    /// <summary>One contact of a Collision.</summary>
    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
    }

    /// <summary>What OnCollisionEnter receives: here, a body landing on a solid top.</summary>
    public class Collision
    {
        internal ContactPoint[] contacts;

        public Vector3 relativeVelocity { get; internal set; }

        public ContactPoint GetContact(int index) => contacts[index];
    }
}
