// Stand-in for BDArmory's BDKrakensbane: whether KSP's Krakensbane is moving the frame, and how far the floating origin moved.
namespace BDArmory.Utils
{
    public static partial class BDKrakensbane
    {
        /// <summary>True while the Krakensbane frame moves.</summary>
        public static bool IsActive => Krakensbane.GetFrameVelocity() != Vector3d.zero;

        /// <summary>The floating origin's shift this frame apart from the Krakensbane's; the stand-in game never shifts it.</summary>
        public static Vector3d FloatingOriginOffsetNonKrakensbane => Vector3d.zero;
    }
}
