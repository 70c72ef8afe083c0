using System.Collections.Generic;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>Lighting state machine. Local only, no networking: every
    /// client derives a target from the shift state it already receives
    /// and eases Value towards it, so the city moves from day towards
    /// evening over the incidents of the plan and into dusk on the way
    /// back to the yard. Override &gt;= 0 pins it.</summary>
    public static class DayCycle
    {
        /// <summary>
        /// One sampled lighting state. Its colours are multipliers like the tints in Keys, so white
        /// leaves the scene as built.
        /// </summary>
        public struct Look
        {
            public float Sun, Sky, Pitch, Haze;
            public Color SunTint, Ambient, Fog, SkyTint;
        }
        // Keys by day fraction. Ambient, fog and sky tints are multipliers,
        // so white leaves the scene as built.
        static readonly (float t, float sun, float sky, float pitch, float haze,
            Color sunTint, Color ambient, (Color fog, Color sky) f)[] Keys = {
            (0.00f, 0.95f, 1.00f, 40f, 0.05f,
                new Color(1.00f, 0.97f, 0.94f), new Color(0.97f, 0.98f, 1.00f),
                (Color.white, Color.white)),
            (0.40f, 1.00f, 1.00f, 50f, 0.00f,
                Color.white, Color.white, (Color.white, Color.white)),
            (0.75f, 0.96f, 0.90f, 32f, 0.18f,
                new Color(1.00f, 0.90f, 0.78f), new Color(1.00f, 0.94f, 0.88f),
                (new Color(1.00f, 0.93f, 0.86f), new Color(1.00f, 0.93f, 0.88f))),
            (1.00f, 0.80f, 0.72f, 18f, 0.50f,
                new Color(1.00f, 0.72f, 0.50f), new Color(0.84f, 0.77f, 0.80f),
                (new Color(1.00f, 0.78f, 0.64f), new Color(1.25f, 0.82f, 0.72f))),
        };
        public static float Value { get; private set; }
        public static float Override = -1f;

        /// <summary>
        /// Keys must stay sorted by t. A t below the first key or past the last clamps to that key,
        /// because InverseLerp clamps to 0..1.
        /// </summary>
        public static Look At(float t)
        {
            int i = 0;
            while (i < Keys.Length - 2 && t > Keys[i + 1].t) i++;
            var a = Keys[i]; var b = Keys[i + 1];
            // SmoothStep flattens the rate at each key, so blends do not kink where segments meet.
            // At t = 0.575, halfway from 0.40 to 0.75, f is 0.5 and Pitch is 41.
            float f = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(a.t, b.t, t));
            return new Look
            {
                Sun = Mathf.Lerp(a.sun, b.sun, f),
                Sky = Mathf.Lerp(a.sky, b.sky, f),
                Pitch = Mathf.Lerp(a.pitch, b.pitch, f),
                Haze = Mathf.Lerp(a.haze, b.haze, f),
                SunTint = Color.Lerp(a.sunTint, b.sunTint, f),
                Ambient = Color.Lerp(a.ambient, b.ambient, f),
                Fog = Color.Lerp(a.f.fog, b.f.fog, f),
                SkyTint = Color.Lerp(a.f.sky, b.f.sky, f),
            };
        }

        /// <summary>How far the day has gone, derived from state alone so a
        /// join mid-shift lands mid-shift. Each incident of the plan moves
        /// it on; the return to the yard spends 60s going to full dusk.</summary>
        static float Target(ShiftManager sm)
        {
            if (Override >= 0f) return Override;
            if (!sm) return 0f;
            // An empty plan counts as one incident, so the division below stays finite.
            int n = Mathf.Max(1, sm.Plan.Value.Count);
            switch (sm.State.Value)
            {
                case ShiftState.Dispatching:
                case ShiftState.IncidentActive:
                case ShiftState.IncidentComplete:
                    float sub = 0f;
                    var a = sm.Active;
                    if (sm.State.Value == ShiftState.IncidentComplete) sub = 1f;
                    else if (sm.State.Value == ShiftState.IncidentActive && a && a.Def)
                        sub = Mathf.Clamp01(sm.IncidentElapsed / Mathf.Max(30f, a.Def.TargetTime * 1.5f));
                    // The plan only fills 0 to 0.9, leaving the rest for the drive back. With 4
                    // incidents, PlanPos 1 and sub 0.5, the target is 1.5 / 4 * 0.9 = 0.3375.
                    return Mathf.Clamp01((Mathf.Max(0, sm.PlanPos.Value) + sub) / n) * 0.9f;
                case ShiftState.ReturnToYard:
                    // Full dusk comes 60s after the return begins.
                    return Mathf.Lerp(0.9f, 1f, Mathf.Clamp01(sm.PhaseElapsed / 60f));
                case ShiftState.ShiftComplete:
                    return 1f;
                default:
                    return 0f;
            }
        }

        public static void Tick(ShiftManager sm, float dt)
        {
            float target = Target(sm);
            // A target more than 0.05 below Value means a fresh shift, so Value falls back at 0.6
            // per second, about 1.7s from dusk to morning. Forward it creeps at 0.04, taking 25s
            // across the whole day.
            float speed = target < Value - 0.05f ? 0.6f : 0.04f;
            // A pinned value is reached within a tenth of a second.
            if (Override >= 0f) speed = 10f;
            Value = Mathf.MoveTowards(Value, target, speed * dt);
            // The lamps fade in across a band of the day so they do not
            // switch on in one frame.
            Lamps(Mathf.InverseLerp(0.82f, 0.97f, Value));
        }

        /// <summary>Glow at dusk: emissive heads on every standing lamp, no
        /// light sources. Each head is a child of its pole and is hidden
        /// once the pole has fallen.</summary>
        static float nextCheck;
        public static int LampCount => lamps.Count;
        /// <summary>
        /// Reports 0 until a glow has first been applied.
        /// </summary>
        public static float LampLevel => shownGlow < 0 ? 0 : shownGlow;
        static readonly List<(StreetPole p, Renderer r)> lamps = new List<(StreetPole, Renderer)>();
        static Material glowMat;

        /// <summary>Component-wise reciprocal of a scale, so a head keeps its
        /// size under a scaled pole.</summary>
        static Vector3 Inverse(Vector3 s)
            => new Vector3(1 / Mathf.Max(0.001f, s.x), 1 / Mathf.Max(0.001f, s.y), 1 / Mathf.Max(0.001f, s.z));
        /// <summary>
        /// -1 lies outside 0..1, so the first call always applies its glow.
        /// </summary>
        static float shownGlow = -1f;

        static void Lamps(float on)
        {
            // Nothing is built until the glow first rises above zero.
            if (on <= 0f && lamps.Count == 0) return;
            // A new shift tears the town down before the city rebuilds, so
            // the lamps built off the last one point at destroyed poles.
            if (lamps.Count > 0 && !lamps[0].p) { lamps.Clear(); shownGlow = -1f; }
            if (lamps.Count == 0) Build();
            // Glow changes under 0.01 are skipped, but every 0.5s the pass runs anyway. That hides
            // heads on poles that have fallen since the last pass.
            bool check = Time.unscaledTime >= nextCheck;
            if (Mathf.Abs(on - shownGlow) < 0.01f && !check) return;
            nextCheck = Time.unscaledTime + 0.5f;
            shownGlow = on;
            // Every head shares this material, so one colour drives them all. At full glow the
            // tint is scaled by 3.2, well above 1.
            if (glowMat) glowMat.SetColor("_BaseColor", new Color(1f, 0.78f, 0.42f) * Mathf.Lerp(0f, 3.2f, on));
            foreach (var (p, r) in lamps)
                if (r) r.enabled = on > 0.01f && !p.Fallen;
        }

        static void Build()
        {
            if (glowMat == null && Fx.UnlitMat != null)
                glowMat = new Material(Fx.UnlitMat) { name = "LampGlow" };
            foreach (var p in StreetPole.All)
            {
                // Poles already down get no head; ones that fall later are hidden in Lamps.
                if (!p || p.Fallen) continue;
                if (p.Kind != DamageKind.Streetlight && p.Kind != DamageKind.ParkLight) continue;
                var rs = p.GetComponentsInChildren<Renderer>();
                if (rs.Length == 0) continue;
                var b = rs[0].bounds;
                foreach (var rr in rs) b.Encapsulate(rr.bounds);
                // Arm direction in world space, flattened so a tilted pole still gives a
                // horizontal reach.
                var axis = p.transform.rotation * p.ArmAxis;
                axis.y = 0;
                if (axis.sqrMagnitude > 0.01f) axis.Normalize();
                // How far the pole's bounds extend from its base along the arm. With the arm along
                // x, the bounds' centre 1m out and extents.x 1.5, reach is 2.5.
                float reach = Vector3.Dot(b.center - p.Base, axis)
                    + Mathf.Abs(b.extents.x * axis.x) + Mathf.Abs(b.extents.z * axis.z);
                // Park lights and arms shorter than 0.8 get the head at the top centre. Other
                // poles get it 0.45 back from the arm tip and 0.32 below the top.
                Vector3 at = p.Kind == DamageKind.ParkLight || reach < 0.8f
                    ? new Vector3(b.center.x, b.max.y - 0.35f, b.center.z)
                    : p.Base + axis * (reach - 0.45f) + Vector3.up * (b.max.y - p.Base.y - 0.32f);
                var glow = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                glow.name = "LampGlow";
                // Heads are only visual and never block physics.
                Object.Destroy(glow.GetComponent<Collider>());
                glow.transform.SetParent(p.transform, true);
                glow.transform.SetPositionAndRotation(at, Quaternion.LookRotation(axis.sqrMagnitude > 0.01f ? axis : Vector3.forward));
                // Cancels the pole's scale, so a head stays about 0.42 by 0.14 by 0.42 world units
                // on any pole.
                glow.transform.localScale = Vector3.Scale(new Vector3(0.42f, 0.14f, 0.42f), Inverse(p.transform.lossyScale));
                var r = glow.GetComponent<Renderer>();
                r.sharedMaterial=glowMat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                r.enabled = false;
                // Lamps checks only the first entry to decide whether the whole list is stale.
                lamps.Add((p, r));
            }
            if (CS.HasArg("-cs-autotest"))
                Debug.Log($"[Day] {lamps.Count} lamp heads lit");
        }
    }
}
