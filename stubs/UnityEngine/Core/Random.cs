// Stand-in for UnityEngine's Random: seeded pseudo-random numbers backed by System.Random.
namespace UnityEngine
{
    public static class Random
    {
        /// <summary>
        /// A fixed seed makes every run give the same sequence, while Unity seeds its generator
        /// differently on each run.
        /// </summary>
        private const int Seed = 12345;
        private static System.Random s_Random = new System.Random(Seed);

        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (float)s_Random.NextDouble() * (maxInclusive - minInclusive);
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive)
            {
                return minInclusive;
            }
            return s_Random.Next(minInclusive, maxExclusive);
        }
    }
}
