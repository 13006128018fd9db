// Stand-in for Unity's Time: simulated clocks that Engine.Step advances frame by frame.
namespace UnityEngine
{
    public static partial class Time
    {
        static float fixedStep = 0.02f;
        static double gameTime;
        static double realTime;
        static double levelLoadTime;

        /// <summary>Game time at the start of the current frame (scaled).</summary>
        public static float time { get { return (float)gameTime; } }

        /// <summary>Length of the current frame: one fixed step, scaled.</summary>
        public static float deltaTime { get { return fixedStep * timeScale; } }

        public static float fixedDeltaTime
        {
            get { return fixedStep; }
            set { fixedStep = value; }
        }

        public static float timeScale { get; set; } = 1f;

        /// <summary>Time that ignores the time scale: one step per frame.</summary>
        public static float unscaledTime { get { return (float)realTime; } }

        /// <summary>Simulated real time (not the wall clock, so runs repeat exactly).</summary>
        public static float realtimeSinceStartup { get { return (float)realTime; } }

        public static float timeSinceLevelLoad { get { return (float)(gameTime - levelLoadTime); } }

        public static int frameCount { get; private set; }

        internal static void EndFrame()
        {
            gameTime += fixedStep * timeScale;
            realTime += fixedStep;
            frameCount++;
        }

        internal static void LevelLoaded() { levelLoadTime = gameTime; }

        internal static void ResetClocks()
        {
            gameTime = 0.0;
            realTime = 0.0;
            levelLoadTime = 0.0;
            frameCount = 0;
            timeScale = 1f;
            fixedStep = 0.02f;
        }
    }
}
