// Stand-in for the Unity engine API, written for this project (not Unity's code).
using System;

namespace UnityEngine
{
    public static class Random
    {
        private static System.Random generator = new System.Random();

        public static void InitState(int seed)
        {
            generator = new System.Random(seed);
        }

        /// <summary>0..1, both ends included.</summary>
        public static float value => (float)(generator.Next(0, int.MaxValue) / (double)(int.MaxValue - 1));

        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = generator.NextDouble() * 2.0 * Math.PI;
                double radius = Math.Sqrt(generator.NextDouble());
                return new Vector2((float)(Math.Cos(angle) * radius), (float)(Math.Sin(angle) * radius));
            }
        }

        /// <summary>min..max, both included.</summary>
        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }

        /// <summary>min included, max excluded; min when they are equal.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive > minInclusive)
            {
                return generator.Next(minInclusive, maxExclusive);
            }
            if (maxExclusive < minInclusive)
            {
                return minInclusive - generator.Next(minInclusive - maxExclusive);
            }
            return minInclusive;
        }
    }
}
