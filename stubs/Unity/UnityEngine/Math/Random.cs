// Stand-in for UnityEngine.Random: the random values the game's code asks for, from System.Random.
namespace UnityEngine
{
    public static class Random
    {
        private static readonly System.Random Source = new System.Random();

        /// <summary>A point uniformly inside the sphere of radius 1.</summary>
        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var point = new Vector3(Next(), Next(), Next());
                    if (point.sqrMagnitude <= 1f)
                    {
                        return point;
                    }
                }
            }
        }

        private static float Next() => (float)(Source.NextDouble() * 2.0 - 1.0);
    }
}
