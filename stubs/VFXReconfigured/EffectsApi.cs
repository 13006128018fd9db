// Stand-in for VFX Reconfigured's published EffectsApi: the entry points that the mod binds; nothing is drawn and each call answers true.
using UnityEngine;

namespace VFXReconfigured
{
    public static class EffectsApi
    {
        public const string Version = "0.10.0";

        public static bool Lens(Vector3 position, float radius, float strength, float ringRadius, float ringAmp) => true;
        public static bool LensCore(Vector3 position, float radius, float strength, float coreShare, float ringRadius, float ringAmp) => true;
        public static bool Glow(Vector3 position, float radius, float power, float coreShare, Color edge, Color core) => true;
        public static bool TintSphere(Vector3 centre, float radius, Color tint, float strength, Color edge, float edgeStrength) => true;
        public static void SetLookAt(Vector3 position, float within, string look, float seconds) { }
        public static void TimeScale(Vector3 centre, float radius, float scale) { }
        public static void SetPartLook(Part part, string look) { }
    }
}
