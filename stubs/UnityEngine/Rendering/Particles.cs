// Stand-in for Unity's ParticleSystem and ParticleSystemRenderer, written here from the game's callers; not the maker's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>What Stop does to live particles.</summary>
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    /// <summary>Where particles move (held only).</summary>
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    /// <summary>How particles are drawn (held only).</summary>
    public enum ParticleSystemRenderMode { Billboard = 0, Mesh = 4 }
    /// <summary>The emitter shape (held only).</summary>
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4 }
    /// <summary>What a system does once it has finished.</summary>
    public enum ParticleSystemStopAction { None = 0, Destroy = 2 }
    /// <summary>What particles collide with (held only).</summary>
    public enum ParticleSystemCollisionType { Planes = 0, World = 1 }
    /// <summary>Particle collision quality (held only).</summary>
    public enum ParticleSystemCollisionQuality { High = 0, Medium = 1 }

    /// <summary>Draws a particle system (settings only).</summary>
    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public Mesh mesh;
    }

    /// <summary>A particle system: keeps its modules' settings and plays on simulated time (nothing is drawn):
    /// it is alive while it emits and until its last particle's lifetime has run out.</summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        public MainModule main = new MainModule();
        public EmissionModule emission = new EmissionModule();
        public ShapeModule shape = new ShapeModule();
        public SizeOverLifetimeModule sizeOverLifetime = new SizeOverLifetimeModule();
        public CollisionModule collision = new CollisionModule();

        [NonSerialized] private bool playing, emitting, played;
        [NonSerialized] private float age, owed;
        [NonSerialized] private readonly List<float> deaths = new List<float>();   // when each live particle's lifetime ends

        static readonly List<ParticleSystem> all = new List<ParticleSystem>();
        static bool hooked;
        const int MaxParticles = 1000;   // Unity's default main.maxParticles

        public bool isPlaying => playing;
        public int particleCount => deaths.Count;

        public void Play(bool withChildren = true)
        {
            if (!playing) age = 0f;
            playing = emitting = played = true;
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            playing = emitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) deaths.Clear();
        }

        public void Clear(bool withChildren = true) => deaths.Clear();

        public bool IsAlive(bool withChildren = true) => playing || deaths.Count > 0;

        internal override void OnEngineAdded()
        {
            if (!hooked)
            {
                hooked = true;
                EngineLoop.FrameStarted += Tick;
                EngineLoop.Resetting += all.Clear;
            }
            all.Add(this);
            if (main.playOnAwake && gameObject.activeInHierarchy) Play();
        }

        internal override void OnEngineDestroyed() => all.Remove(this);

        static void Tick()
        {
            foreach (var ps in all.ToArray())
                if (ps && ps.gameObject.activeInHierarchy) ps.Advance(Time.deltaTime);
        }

        // Emits by rate and bursts while emitting, each particle living its start lifetime; stops once the
        // emission is over and the last particle has died.
        void Advance(float dt)
        {
            float now = Time.time;
            deaths.RemoveAll(d => d <= now);
            if (playing)
            {
                if (emitting && emission.enabled)
                {
                    owed += emission.rateOverTime.Max * dt;
                    int n = (int)owed;
                    owed -= n;
                    foreach (var b in emission.bursts)
                        if (b.time >= age && b.time < age + dt) n += b.count;
                    for (int i = 0; i < n && deaths.Count < MaxParticles; i++)
                        deaths.Add(now + Random.Range(main.startLifetime.constantMin, main.startLifetime.constantMax));
                }
                age += dt;
                if (!main.loop && age >= main.duration) emitting = false;
                if (!emitting && deaths.Count == 0) playing = false;
            }
            if (played && !IsAlive() && main.stopAction == ParticleSystemStopAction.Destroy) Destroy(gameObject);
        }

        /// <summary>A value that may be a constant, a random range or a curve.</summary>
        [Serializable]
        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public AnimationCurve curve;

            public MinMaxCurve(float constant) { constantMin = constantMax = constant; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = multiplier; this.curve = curve; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            internal float Max => Mathf.Max(constantMin, constantMax);
        }

        /// <summary>A colour or a random pick between two.</summary>
        [Serializable]
        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;

            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; }
        }

        /// <summary>A count of particles emitted at a time after Play.</summary>
        [Serializable]
        public struct Burst
        {
            public float time;
            public short count;

            public Burst(float time, short count) { this.time = time; this.count = count; }
        }

        /// <summary>Start values, looping, duration and what happens at the end.</summary>
        [Serializable]
        public class MainModule
        {
            public bool playOnAwake = true, loop = true, startRotation3D;
            public float duration = 5f, gravityModifier;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemStopAction stopAction;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotationX, startRotationY, startRotationZ;
            public MinMaxGradient startColor = new MinMaxGradient(Color.white, Color.white);
        }

        /// <summary>Emission rate and bursts.</summary>
        [Serializable]
        public class EmissionModule
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f;
            internal Burst[] bursts = new Burst[0];

            public int burstCount
            {
                get => bursts.Length;
                set => Array.Resize(ref bursts, value);
            }

            public void SetBurst(int index, Burst burst) => bursts[index] = burst;
        }

        /// <summary>Emitter shape (held only).</summary>
        [Serializable]
        public class ShapeModule
        {
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f, angle = 25f;
        }

        /// <summary>Size over a particle's life (held only).</summary>
        [Serializable]
        public class SizeOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve size = 1f;
        }

        /// <summary>Particle collision settings (held only).</summary>
        [Serializable]
        public class CollisionModule
        {
            public bool enabled;
            public ParticleSystemCollisionType type;
            public float bounce, lifetimeLoss;
            public ParticleSystemCollisionQuality quality;
            public LayerMask collidesWith = -1;
        }
    }
}
