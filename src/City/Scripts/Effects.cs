using UnityEngine;

namespace PelmeTec
{
    /// <summary>
    /// The game's particle effects: soot, sparks, dust, splashes, work chips and
    /// celebration confetti. One-off bursts draw from a shared pool of emitters, so
    /// a rush of bursts doesn't create a new particle system for each one.
    /// </summary>
    public static class Fx
    {
        static Material litMat, unlitMat;
        static Mesh cube;

        /// <summary>
        /// Unity's overloaded bool test means a destroyed material reloads on next access. If the
        /// load returns null, every access tries again.
        /// </summary>
        public static Material LitMat => litMat ? litMat : litMat = Resources.Load<Material>("CS_FxLit");
        public static Material UnlitMat => unlitMat ? unlitMat : unlitMat = Resources.Load<Material>("CS_FxUnlit");

        public static Mesh Cube
        {
            get
            {
                if (cube) return cube;
                // The cube mesh is borrowed from a temporary primitive. The shared mesh outlives
                // the destroyed object, so one mesh serves every cube emitter.
                var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                cube = go.GetComponent<MeshFilter>().sharedMesh;
                // Destroy is deferred, so the temporary cube and its collider last until the end
                // of the frame.
                Object.Destroy(go);
                return cube;
            }
        }

        /// <summary>The canned setup: simulation in world space (every fleck stays put
        /// where it flew), cubes or billboards, no shadows — motion does the selling.</summary>
        public static ParticleSystem Make(string name, Transform parent, bool meshCubes, Material mat = null)
        {
            var go = new GameObject(name);
            if (parent) go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            // A newly added system may start playing. Stop it so the caller can change settings
            // such as duration, which can only be set while stopped; Gush relies on this.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var r = go.GetComponent<ParticleSystemRenderer>();
            // An explicit material wins; otherwise cubes get the lit material and billboards the
            // unlit one.
            r.sharedMaterial = mat ? mat : meshCubes ? LitMat : UnlitMat;
            if (meshCubes) { r.renderMode = ParticleSystemRenderMode.Mesh; r.mesh = Cube; }
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var main = ps.main;
            main.playOnAwake = false;
            // With world-space simulation, flecks already emitted don't follow a moving parent,
            // such as a jet under a truck.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            return ps;
        }

        /// <summary>
        /// Holds at most BurstPoolMax emitters. Emitters created past that limit are never pooled
        /// and destroy themselves once played.
        /// </summary>
        static readonly System.Collections.Generic.List<(ParticleSystem ps, ParticleSystemRenderer r)> burstPool = new();
        const int BurstPoolMax = 48;

        static ParticleSystem FreeBurst(bool cubes)
        {
            ParticleSystem ps = null;
            ParticleSystemRenderer r = null;
            // Walking backwards keeps RemoveAt from skipping entries. Emitters destroyed
            // elsewhere, for example by a scene unload, drop out of the pool here.
            for (var i = burstPool.Count - 1; i >= 0; i--)
            {
                if (!burstPool[i].ps) { burstPool.RemoveAt(i); continue; }
                // The first idle emitter from the back is reused. IsAlive(true) also counts child
                // systems.
                if (!burstPool[i].ps.IsAlive(true)) { (ps, r) = burstPool[i]; break; }
            }
            // Nothing idle, so build a new emitter. This setup runs once per emitter; per-call
            // values are set in Burst.
            if (!ps)
            {
                ps = Make("burst", null, cubes);
                r = ps.GetComponent<ParticleSystemRenderer>();
                // Each mote starts at a random rotation about all three axes.
                var main = ps.main;
                main.startRotation3D = true;
                main.startRotationX = main.startRotationY = main.startRotationZ
                    = new ParticleSystem.MinMaxCurve(0, 360 * Mathf.Deg2Rad);
                // One-shot: a looping emitter would keep ticking the shrink below forever.
                main.loop = false;
                // burstCount = 1 reserves the single slot that Burst overwrites through
                // SetBurst(0, ...).
                var em = ps.emission; em.rateOverTime = 0; em.burstCount = 1;
                var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 0.25f;
                var sz = ps.sizeOverLifetime; sz.enabled = true;
                // Each mote's size is scaled from 1 down to 0 over its life.
                sz.size = new ParticleSystem.MinMaxCurve(1, BurstShrink);
                // Past the pool's size, an emitter cleans itself up once it has played.
                if (burstPool.Count < BurstPoolMax)
                    burstPool.Add((ps, r));
                else main.stopAction = ParticleSystemStopAction.Destroy;
            }
            // A pooled emitter may have been built for the other kind, so material and render mode
            // are reset on every call. Billboards ignore the mesh.
            r.sharedMaterial = cubes ? LitMat : UnlitMat;
            r.renderMode = cubes ? ParticleSystemRenderMode.Mesh : ParticleSystemRenderMode.Billboard;
            if (cubes) r.mesh = Cube;
            return ps;
        }

        static readonly AnimationCurve BurstShrink = AnimationCurve.Linear(0, 1, 1, 0);

        static void Burst(Vector3 pos, Color a, Color b, int count, float speed,
            float size, float life, float gravity, bool cubes = true)
        {
            var ps = FreeBurst(cubes);
            ps.Clear(true);   // last poof's stragglers first, or they snap to the new position
            ps.transform.position = pos;
            var main = ps.main;
            // Each value is drawn from a range below its maximum: lifetime 60–100%, speed 40–100%,
            // size 50–100%. For Poof, life 0.7 gives 0.42–0.7 s.
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.6f, life);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.4f, speed);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.5f, size);
            main.startColor = new ParticleSystem.MinMaxGradient(a, b);
            // Negative gravity makes the motes rise, as in Mist and Puff.
            main.gravityModifier = gravity;
            // The count is cast to short, so a count above 32767 would wrap.
            ps.emission.SetBurst(0, new ParticleSystem.Burst(0, (short)count));
            ps.Play();
        }

        /// <summary>A thrown-up puff: soot on a fresh break, pale dust on a wet one.</summary>
        public static void Poof(Vector3 pos, Color c)
        {
            // Soot is dark: lighter secondary shade or the poof vanishes on road tar.
            Burst(pos, c, Color.Lerp(c, Color.white, 0.5f), 14, 3.5f, 0.28f, 0.7f, 0.2f);
        }

        /// <summary>A slow, slightly rising breath of mist or smoke in the given colour.</summary>
        public static void Mist(Vector3 pos, Color c)
        {
            Burst(pos, c, Color.Lerp(c, Color.white, 0.4f), 18, 1.4f, 0.12f, 0.6f, -0.05f);
        }

        /// <summary>A light breath of work dust — jackhammer, stone dresser, drill.</summary>
        public static void Puff(Vector3 pos)
        {
            Burst(pos, new Color(0.78f, 0.75f, 0.68f), new Color(0.92f, 0.9f, 0.85f),
                3, 0.9f, 0.16f, 0.4f, -0.05f);
        }

        /// <summary>A kick of dust that settles back onto the ground.</summary>
        public static void Dust(Vector3 pos)
        {
            Burst(pos, new Color(0.75f, 0.72f, 0.65f), new Color(0.9f, 0.88f, 0.82f),
                8, 2.2f, 0.22f, 0.55f, 0.1f);
        }

        static Color PavementChips => new(0.85f, 0.68f, 0.42f);

        /// <summary>Chips thrown in the given colour, shading toward a darker tone.</summary>
        public static void Chips(Vector3 pos, Color c) =>
            Burst(pos, c, Color.Lerp(c, Color.black, 0.3f), 10, 4, 0.18f, 0.8f, 1.2f);

        /// <summary>Fresh-cut chips — tan pavement mixed with green organics.</summary>
        public static void Chips(Vector3 pos)
        {
            Burst(pos, PavementChips, new Color(0.35f, 0.62f, 0.25f),
                10, 4.5f, 0.18f, 0.8f, 1.2f);
        }

        /// <summary>Water thrown up by the pump — foamy white mixed into blue.</summary>
        public static void Splash(Vector3 pos)
        {
            Burst(pos, new Color(0.55f, 0.8f, 1f), Color.white, 16, 5f, 0.25f, 0.8f, 1.1f);
        }

        /// <summary>Grinder metal — pale yellow shading into orange, over in under
        /// half a second.</summary>
        public static void Sparks(Vector3 pos)
        {
            Burst(pos, new Color(1f, 0.95f, 0.55f), new Color(1f, 0.7f, 0.2f),
                18, 6, 0.07f, 0.45f, 1.4f);
        }

        /// <summary>Electrical arcing: sparks, a crack of blue-white flecks and a
        /// brief flash of light.</summary>
        public static void Zap(Vector3 pos)
        {
            Sparks(pos);
            // Hotter and bluer than the orange grinder shear.
            Burst(pos, new Color(0.7f, 0.85f, 1f), Color.white, 10, 3, 0.12f, 0.2f, 0);
            // The nested initializer places the flash at pos before the light is added.
            var flash = new GameObject("ZapFlash") { transform = { position = pos } };
            var pl = flash.AddComponent<Light>();
            pl.type = LightType.Point; pl.range = 9; pl.intensity = 6;
            pl.color = new Color(0.75f, 0.88f, 1f);
            pl.shadows = LightShadows.None;
            Object.Destroy(flash, 0.12f);
        }

        /// <summary>A gush of water from a hydrant: a tight cone shooting up, falling
        /// back and dying within a second or two. The emitter destroys itself when
        /// done; `speed` sets how high the water shoots.</summary>
        public static void Gush(Vector3 pos, float speed = 14)
        {
            // A one-shot that cleans itself up once it has played.
            var fx = Make("gush", null, meshCubes: true);
            // The cone emits along local +Z, so looking along up aims the gush skyward.
            fx.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(Vector3.up));
            var main = fx.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.6f, speed);
            main.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.3f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.55f, 0.8f, 1f), Color.white);
            main.gravityModifier = 1.1f;
            // Timing: 160 per second for 1.2 s is about 192 cubes. The last of them live up to 1.4
            // s, so the object destroys itself about 2.6 s after Play.
            main.stopAction = ParticleSystemStopAction.Destroy;
            main.loop = false;
            main.duration = 1.2f;
            var em = fx.emission; em.rateOverTime = 160;
            var shape = fx.shape; shape.shapeType = ParticleSystemShapeType.Cone; shape.angle = 9; shape.radius = 0.25f;
            fx.Play();
        }

        /// <summary>Celebration confetti: two bursts, one in safety colours and one in
        /// player colours.</summary>
        public static void Confetti(Vector3 pos)
        {
            // The first emitter is already alive when the second call asks, so each burst gets its
            // own pooled emitter.
            Burst(pos, CS.SafetyYellow, CS.SafetyOrange, 30, 9, 0.3f, 1.8f, 0.9f);
            // CS.PlayerColors needs at least three entries.
            Burst(pos, CS.PlayerColors[1], CS.PlayerColors[2], 30, 9, 0.3f, 1.8f, 0.9f);
        }

        /// <summary>A looping water jet under the given transform: blue-white cubes in a
        /// narrow cone that collide with the default layer. Emission starts off.</summary>
        public static ParticleSystem CreateJet(Transform at, float speed = 14)
        {
            var jet = Make("Jet", at, true);
            var main = jet.main;
            // Shorter life and a shallow cone keep the stream reading as one ribbon.
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.8f, speed);
            main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.2f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.55f, 0.8f, 1f), Color.white);
            main.gravityModifier = 0.6f;
            main.startRotation3D = true;
            main.startRotationX = main.startRotationY = main.startRotationZ
                = new ParticleSystem.MinMaxCurve(0, 360 * Mathf.Deg2Rad);
            var em = jet.emission;
            em.rateOverTime = 110;
            // The system keeps playing with emission off. Callers toggle em.enabled to start or
            // stop the stream without restarting it.
            em.enabled = false;   // starts silent
            var shape = jet.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 5;
            shape.radius = 0.03f;
            // The flecks hit the world and lose most of their life there.
            var coll = jet.collision;
            coll.enabled = true;
            coll.type = ParticleSystemCollisionType.World;
            coll.bounce = 0.15f;
            coll.lifetimeLoss = 0.6f;
            coll.quality = ParticleSystemCollisionQuality.Medium;
            // collidesWith is a layer mask, so 1 is bit 0 only.
            coll.collidesWith = 1; // Default layer: pavement, not the truck
            // The system is played now so that switching emission on later is all a caller needs
            // to do.
            jet.Play();
            return jet;
        }

        /// <summary>Sawdust thrown off a saw: short-lived wood-tone specks in a wide
        /// cone under the given transform. Emission starts off.</summary>
        public static ParticleSystem CreateSawdust(Transform at)
        {
            var fx = Make("Sawdust", at, true);
            var main = fx.main;
            main.loop = true;
            main.startLifetime = 0.6f;
            main.startSpeed = new ParticleSystem.MinMaxCurve(2f, 5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.14f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.9f, 0.75f, 0.5f), new Color(0.75f, 0.55f, 0.3f)); // sawdust wood tones
            main.gravityModifier = 1.5f;            // settles, doesn't float
            var em = fx.emission;
            em.rateOverTime = 45;
            // Callers toggle emission, as with the jet; the system itself is already playing.
            em.enabled = false;   // starts silent
            var shape = fx.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 35;
            shape.radius = 0.05f;
            fx.Play();
            return fx;
        }
    }
}
