using UnityEngine;

namespace FarFutureWeaponry
{
    /// <summary>
    /// Draws a marked target vessel in a red translucent overlay of itself, seen only through the
    /// targeting pod's cameras.
    /// </summary>
    internal static class CameraHighlight
    {
        private static readonly OverlaySet set = new OverlaySet();
        private static readonly Color Red = new Color(1f, 0.08f, 0.06f, 0.3f);
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static Vessel target;
        private static bool hooked;
        /// <summary>
        /// Starting more than 0.5 s in the past means PreCull treats the highlight as stale until
        /// Mark is called.
        /// </summary>
        private static float lastWanted = -10f;

        /// <summary>
        /// Marks this vessel red, for as long as Mark keeps being called; stops when it isn't asked.
        /// </summary>
        public static void Mark(Vessel v)
        {
            FfwShaders.Load();
            if (FfwShaders.Highlight == null)
                return;

            // The hook is added once. PreCull clears the overlay by itself when Mark stops being
            // called.
            if (!hooked)
            {
                Camera.onPreCull += PreCull;
                hooked = true;
            }
            lastWanted = Time.time;
            // A new target discards the old target's overlays before syncing.
            if (v != target)
            {
                set.Clear();
                target = v;
            }
            if (target == null)
                return;

            set.Sync(target, FfwShaders.Highlight, "FFW target highlight", true);
            foreach (PartOverlay o in set.Overlays)
            {
                o.Block.SetColor(ColorId, Red);
                o.Apply();
            }
        }

        private static void PreCull(Camera cam)
        {
            if (target == null && set.Count == 0)
                return;
            // More than 0.5 s without Mark, or a missing or unloaded target, removes every
            // overlay.
            if (Time.time - lastWanted > 0.5f || target == null || !target.loaded)
            {
                set.Clear();
                target = null;
                return;
            }
            // Only the targeting pod's cameras see the overlay.
            bool show = cam != null && cam.name != null && cam.name.StartsWith("TGP ");
            foreach (PartOverlay o in set.Overlays)
                if (o != null && !o.Destroyed)
                    o.SetVisible(show);
        }
    }
}
