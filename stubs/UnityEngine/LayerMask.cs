// Stand-in for Unity's LayerMask: layer bits, with KSP's layer names.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct LayerMask
    {
        static readonly Dictionary<int, string> names = new Dictionary<int, string>
        {
            { 0, "Default" },
            { 1, "TransparentFX" },
            { 2, "Ignore Raycast" },
            { 4, "Water" },
            { 5, "UI" },
            { 10, "Scaled Scenery" },
            { 15, "Local Scenery" },
            { 16, "Kerbals" },
            { 17, "EVA" },
            { 19, "PhysicalObjects" },
            { 20, "InternalSpace" },
            { 21, "Part Triggers" },
            { 26, "WheelCollidersIgnore" },
            { 27, "WheelColliders" },
            { 28, "TerrainColliders" }
        };

        /// <summary>The layer's number, or -1 for an unknown name.</summary>
        public static int NameToLayer(string layerName)
        {
            foreach (KeyValuePair<int, string> p in names)
            {
                if (p.Value == layerName) return p.Key;
            }
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) m |= 1 << layer;
            }
            return m;
        }
    }
}
