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

    /// <summary>A joint: holds its settings (no solver here).</summary>
    public class Joint : Component
    {
        public Rigidbody connectedBody;
        public bool enablePreprocessing = true;
    }

    /// <summary>A configurable joint's settings.</summary>
    public class ConfigurableJoint : Joint
    {
        public ConfigurableJointMotion xMotion = ConfigurableJointMotion.Free, yMotion = ConfigurableJointMotion.Free, zMotion = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion = ConfigurableJointMotion.Free, angularYMotion = ConfigurableJointMotion.Free, angularZMotion = ConfigurableJointMotion.Free;
        public SoftJointLimit lowAngularXLimit, highAngularXLimit, angularYLimit, angularZLimit;
    }
}
