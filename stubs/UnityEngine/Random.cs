// Stand-in for Unity's Random: a seeded generator (Engine.Reset reseeds it).
namespace UnityEngine
{
    public static partial class Random
    {
        internal const int DefaultSeed = 12345;
        static System.Random rng = new System.Random(DefaultSeed);

        /// <summary>A float in [0, 1].</summary>
        public static float value { get { return (float)rng.NextDouble(); } }

        /// <summary>A float in [min, max].</summary>
        public static float Range(float min, float max) { return min + (max - min) * (float)rng.NextDouble(); }

        /// <summary>An int in [min, max), or min when max &lt;= min.</summary>
        public static int Range(int min, int max) { return max <= min ? min : rng.Next(min, max); }

        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 dir = onUnitSphere;
                float r = (float)System.Math.Pow(rng.NextDouble(), 1.0 / 3.0);
                return dir * r;
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = (float)(rng.NextDouble() * 2.0 - 1.0);
                float t = (float)(rng.NextDouble() * 2.0 * System.Math.PI);
                float s = (float)System.Math.Sqrt(1.0 - z * z);
                return new Vector3(s * (float)System.Math.Cos(t), s * (float)System.Math.Sin(t), z);
            }
        }

        internal static void Reseed() { rng = new System.Random(DefaultSeed); }
    }
}
