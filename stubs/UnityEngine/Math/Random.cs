// Stand-in for Unity's UnityEngine.CoreModule (Random), written here from the game's callers; not the maker's code.
using System;

namespace UnityEngine
{
    /// <summary>Unity's global random source; seeded from the clock at start as Unity does, and the same on each EngineLoop.Reset so tests repeat.</summary>
    public static class Random
    {
        const int Seed = 12345;
        static System.Random rng = new System.Random(Environment.TickCount);

        static Random()
        {
            EngineLoop.Resetting += () => rng = new System.Random(Seed);
        }

        /// <summary>A float in [0, 1].</summary>
        public static float value => (float)rng.NextDouble();

        /// <summary>A float in [min, max].</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        /// <summary>An int in [min, max): Unity's upper bound is exclusive for ints (and min when they are equal).</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive < maxExclusive)
            {
                return (int)(minInclusive + (long)(rng.NextDouble() * ((long)maxExclusive - minInclusive)));
            }
            if (minInclusive > maxExclusive)
            {
                // Reversed bounds: Unity counts down from min, excluding max
                return (int)(minInclusive - (long)(rng.NextDouble() * ((long)minInclusive - maxExclusive)));
            }
            return minInclusive;
        }

        /// <summary>A uniform point inside the unit sphere.</summary>
        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 v;
                do
                {
                    v = new Vector3(value * 2f - 1f, value * 2f - 1f, value * 2f - 1f);
                }
                while (v.sqrMagnitude > 1f);
                return v;
            }
        }

        /// <summary>A uniform point inside the unit circle.</summary>
        public static Vector2 insideUnitCircle
        {
            get
            {
                Vector2 v;
                do
                {
                    v = new Vector2(value * 2f - 1f, value * 2f - 1f);
                }
                while (v.sqrMagnitude > 1f);
                return v;
            }
        }

        /// <summary>A uniformly distributed rotation (Shoemake's method).</summary>
        public static Quaternion rotation
        {
            get
            {
                double u1 = rng.NextDouble(), u2 = rng.NextDouble() * 2.0 * Math.PI, u3 = rng.NextDouble() * 2.0 * Math.PI;
                double a = Math.Sqrt(1.0 - u1), b = Math.Sqrt(u1);
                return new Quaternion((float)(a * Math.Sin(u2)), (float)(a * Math.Cos(u2)), (float)(b * Math.Sin(u3)), (float)(b * Math.Cos(u3)));
            }
        }
    }
}
