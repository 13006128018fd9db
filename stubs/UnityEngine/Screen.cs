// Stand-in for Unity's Screen: a fixed 1920x1080 display (nothing is drawn).
namespace UnityEngine
{
    public static partial class Screen
    {
        public static int width { get { return 1920; } }

        public static int height { get { return 1080; } }
    }
}
