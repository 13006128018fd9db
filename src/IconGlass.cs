using System.Collections.Generic;
using UnityEngine;

namespace FarFutureWeaponry
{
    static class IconGlass
    {
        // See-through field bubbles show up in part icons as opaque blobs. Renderers in a part's icon whose
        // materials all use a translucent shader on the part itself are switched off; the part itself is
        // untouched.
        public static void Fix()
        {
            int fixedUp = 0;
            var names = new HashSet<string>();

            foreach (var info in PartLoader.LoadedPartsList)
            {
                if (info?.partPrefab == null || info.iconPrefab == null) continue;
                // Only this mod's own parts are touched.
                if (info.partUrl == null || !info.partUrl.StartsWith("FarFutureWeaponry/")) continue;

                // Translucent materials are matched by name, not by reference.
                names.Clear();
                foreach (var r in info.partPrefab.GetComponentsInChildren<Renderer>(true))
                    foreach (var m in r.sharedMaterials)
                        if (m != null && m.shader != null && m.shader.name.Contains("Alpha/Translucent")) names.Add(m.name);
                if (names.Count == 0) continue;

                foreach (var r in info.iconPrefab.GetComponentsInChildren<Renderer>(true))
                {
                    var mats = r.sharedMaterials;
                    // A renderer with no materials, any null material, or any material not in the
                    // set stays on.
                    bool all = mats.Length > 0;
                    foreach (var m in mats) if (m == null || !names.Contains(m.name)) { all = false; break; }
                    // Renderers already off are not counted.
                    if (!all || !r.enabled) continue;
                    r.enabled = false;
                    fixedUp++;
                }
            }
            if (fixedUp > 0) Log.Info(string.Format("Part icons: {0} glass renderer(s) left out (see-through).", fixedUp));
        }
    }
}
