// Stand-in for Unity's UnityEngine.Random (not the real engine): a seeded generator, so runs repeat.
namespace UnityEngine
{
    public static class Random
    {
        static System.Random s_rng = new System.Random(12345);

        // 0..1, both ends included.
        public static float value => (float)(s_rng.Next(0, 16777217) / 16777216.0);

        // min..max, both ends included.
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        // min..max-1; when max <= min, max+1..min (min alone when equal).
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            if (minInclusive < maxExclusive) return minInclusive + (int)(s_rng.NextDouble() * ((long)maxExclusive - minInclusive));
            return minInclusive - (int)(s_rng.NextDouble() * ((long)minInclusive - maxExclusive));
        }
    }
}
