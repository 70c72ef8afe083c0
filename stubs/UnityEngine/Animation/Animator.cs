// Stand-in for Unity's Animator, HumanBodyBones and RuntimeAnimatorController, written here from the game's callers; not the maker's code.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    /// <summary>Humanoid bones (Unity's numbering; the finger bones 24..53 are left out).</summary>
    public enum HumanBodyBones
    {
        Hips = 0, LeftUpperLeg = 1, RightUpperLeg = 2, LeftLowerLeg = 3, RightLowerLeg = 4, LeftFoot = 5, RightFoot = 6,
        Spine = 7, Chest = 8, Neck = 9, Head = 10, LeftShoulder = 11, RightShoulder = 12, LeftUpperArm = 13, RightUpperArm = 14,
        LeftLowerArm = 15, RightLowerArm = 16, LeftHand = 17, RightHand = 18, LeftToes = 19, RightToes = 20, LeftEye = 21,
        RightEye = 22, Jaw = 23, UpperChest = 54, LastBone = 55
    }

    /// <summary>When an Animator stops updating off screen (held only).</summary>
    public enum AnimatorCullingMode { AlwaysAnimate = 0 }

    /// <summary>An animator controller asset in its plainest form, which the scenes fill in (Unity authors the graph
    /// in its editor): one layer of states, the first the default one. A placeholder loaded for absent art has none.</summary>
    public class RuntimeAnimatorController : Object
    {
        /// <summary>A state, entered from any state when its trigger is set and its integer parameter has its value
        /// (the default state has no trigger); with a length, it goes back to the default state when that time is up.</summary>
        public class State
        {
            public string name, trigger, parameter;
            public int value;
            public float length;
        }

        public readonly List<State> states = new List<State>();
    }

    /// <summary>The state a layer is in.</summary>
    public struct AnimatorStateInfo
    {
        public int shortNameHash { get; internal set; }
        /// <summary>Time in the state over its clip's length (0 where the state has no length).</summary>
        public float normalizedTime { get; internal set; }

        public bool IsName(string name) => shortNameHash != 0 && Animator.StringToHash(name) == shortNameHash;
    }

    /// <summary>An animator: keeps its parameters and settings, runs its controller's states, and finds humanoid bones
    /// among its children by name. While enabled it writes its bones' rest pose each frame (before Update), as an
    /// animator rewrites the pose it plays (the clips are absent).</summary>
    public class Animator : Behaviour
    {
        public float speed = 1f;
        public RuntimeAnimatorController runtimeAnimatorController;
        public AnimatorCullingMode cullingMode;
        public bool keepAnimatorStateOnDisable;

        [NonSerialized] private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        [NonSerialized] private readonly Dictionary<int, int> ints = new Dictionary<int, int>();
        [NonSerialized] private readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
        [NonSerialized] private readonly Dictionary<HumanBodyBones, Transform> bones = new Dictionary<HumanBodyBones, Transform>();

        static readonly List<Animator> all = new List<Animator>();
        static bool hooked;
        // Each humanoid bone's local pose when the animator first played.
        [NonSerialized] private List<(Transform bone, Vector3 pos, Quaternion rot)> rest;
        // The controller's current state and the time spent in it.
        [NonSerialized] private int state;
        [NonSerialized] private float stateTime;

        internal override void OnEngineAdded()
        {
            if (!hooked)
            {
                hooked = true;
                EngineLoop.FrameStarted += Tick;
                EngineLoop.Resetting += all.Clear;
            }
            all.Add(this);
        }

        internal override void OnEngineDestroyed() => all.Remove(this);

        static void Tick()
        {
            foreach (var a in all)
            {
                if (!a.isActiveAndEnabled) continue;
                if (a.rest == null)
                {
                    a.rest = new List<(Transform, Vector3, Quaternion)>();
                    foreach (HumanBodyBones b in Enum.GetValues(typeof(HumanBodyBones)))
                        if (b != HumanBodyBones.LastBone && a.GetBoneTransform(b) is Transform t && t)
                            a.rest.Add((t, t.localPosition, t.localRotation));
                }
                foreach (var (bone, pos, rot) in a.rest)
                    if (bone) bone.SetLocalPositionAndRotation(pos, rot);
                if (a.runtimeAnimatorController && a.runtimeAnimatorController.states.Count > 0)
                    a.Step(a.runtimeAnimatorController.states, Time.deltaTime * a.speed);
            }
        }

        // A set trigger whose condition holds fires its state's transition and is consumed; else a state whose
        // time is up goes back to the default one.
        void Step(List<RuntimeAnimatorController.State> states, float dt)
        {
            stateTime += dt;
            for (int i = 0; i < states.Count; i++)
            {
                var s = states[i];
                if (s.trigger == null || !bools.TryGetValue(StringToHash(s.trigger), out bool set) || !set) continue;
                if (s.parameter != null && GetInteger(s.parameter) != s.value) continue;
                bools[StringToHash(s.trigger)] = false;
                state = i;
                stateTime = 0f;
                return;
            }
            if (state >= states.Count || state != 0 && states[state].length > 0f && stateTime >= states[state].length)
            {
                state = 0;
                stateTime = 0f;
            }
        }

        /// <summary>Unity hashes names with CRC-32.</summary>
        public static int StringToHash(string name)
        {
            var bytes = Encoding.UTF8.GetBytes(name);
            return (int)ImageCodec.Crc32(bytes, 0, bytes.Length);
        }

        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => floats.TryGetValue(id, out float v) ? v : 0f;
        public void SetFloat(int id, float value) => floats[id] = value;

        /// <summary>Moves toward value, reaching most of the way over dampTime.</summary>
        public void SetFloat(int id, float value, float dampTime, float deltaTime)
            => floats[id] = dampTime > 0f ? Mathf.Lerp(GetFloat(id), value, deltaTime / (dampTime + deltaTime)) : value;

        public bool GetBool(string name) => bools.TryGetValue(StringToHash(name), out bool v) && v;
        public void SetBool(int id, bool value) => bools[id] = value;
        public void SetInteger(int id, int value) => ints[id] = value;
        int GetInteger(string name) => ints.TryGetValue(StringToHash(name), out int v) ? v : 0;

        /// <summary>A trigger stays set until a transition consumes it.</summary>
        public void SetTrigger(int id) => bools[id] = true;

        /// <summary>The controller's current state (one layer); default without a controller or states.</summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            var states = runtimeAnimatorController ? runtimeAnimatorController.states : null;
            if (states == null || states.Count == 0) return default;
            var s = states[Math.Min(state, states.Count - 1)];
            return new AnimatorStateInfo
            {
                shortNameHash = StringToHash(s.name),
                normalizedTime = s.length > 0f ? stateTime / s.length : 0f
            };
        }

        /// <summary>Whether the rig has a Hips bone.</summary>
        public bool isHuman => GetBoneTransform(HumanBodyBones.Hips);

        /// <summary>The child named after the bone (also "prefix:Name", as rigs export them), or null.</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (bones.TryGetValue(humanBoneId, out Transform t) && t) return t;
            string name = humanBoneId.ToString();
            foreach (var c in GetComponentsInChildren<Transform>(true))
                if (c != transform && (c.name == name || c.name.EndsWith(":" + name)))
                    return bones[humanBoneId] = c;
            return null;
        }
    }
}
