// Stand-in for Unity's PhysicsModule (joints), written here from the game's callers; not the maker's code.
using System;

namespace UnityEngine
{
    /// <summary>How a ConfigurableJoint axis may move.</summary>
    public enum ConfigurableJointMotion { Locked = 0, Limited = 1, Free = 2 }

    /// <summary>An angular limit of a joint.</summary>
    [Serializable]
    public struct SoftJointLimit
    {
        public float limit;
    }

    /// <summary>A joint: holds its body at its anchor on the connected body (limits are kept as settings only).</summary>
    public class Joint : Component
    {
        public bool enablePreprocessing = true;

        private Rigidbody connected;
        // The body's origin (its anchor) in the connected body's frame, taken when connected, as Unity's auto-configured connected anchor.
        private Vector3 connectedAnchor;

        public Rigidbody connectedBody
        {
            get => connected;
            set
            {
                connected = value;
                if (value) connectedAnchor = value.transform.InverseTransformPoint(transform.position);
            }
        }

        internal override void OnEngineAdded() => PhysicsWorld.Add(this);
        internal override void OnEngineDestroyed() => PhysicsWorld.Remove(this);

        /// <summary>Stand-in for the joint's pull, no solver: after the bodies move, the body is put back at its anchor on the connected body.</summary>
        internal void Hold(float dt)
        {
            var body = GetComponent<Rigidbody>();
            if (!connected || !body || body.isKinematic || !gameObject.activeInHierarchy) return;
            body.Hold(connected.transform.TransformPoint(connectedAnchor), dt);
        }
    }

    /// <summary>A configurable joint's settings.</summary>
    public class ConfigurableJoint : Joint
    {
        public ConfigurableJointMotion xMotion = ConfigurableJointMotion.Free, yMotion = ConfigurableJointMotion.Free, zMotion = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion = ConfigurableJointMotion.Free, angularYMotion = ConfigurableJointMotion.Free, angularZMotion = ConfigurableJointMotion.Free;
        public SoftJointLimit lowAngularXLimit, highAngularXLimit, angularYLimit, angularZLimit;
    }
}
