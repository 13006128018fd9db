// Stand-in for BDArmory's BDArmorySettings: the settings the mod reads.
namespace BDArmory.Settings
{
    public partial class BDArmorySettings
    {
        /// <summary>Width and height, in pixels, of the targeting camera's image.</summary>
        public static float TARGET_CAM_RESOLUTION = 1024f;
    }
}
