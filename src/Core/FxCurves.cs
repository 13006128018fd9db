using System;

namespace FarFutureWeaponry.Core
{
    // The energy-weapon flash: arrival pop then exponential decay. Returns 0
    // outside [0, duration).
    public static class FxCurves
    {
        // `t` seconds since the emitter woke up; light lives for `duration`.
        // 8% rise time, then exp(-4x) normalised to reach 0 at the end.
        public static float Flash(float t, float duration)
        {
            if (duration <= 0f || t < 0f || t >= duration) return 0f;
            const float pop = 0.08f;
            // With duration 1 the pop peaks at t = 0.08 s. The decay then starts at exactly 1,
            // since x = 0 gives (1 - den) / (1 - den).
            float rise = pop * duration;
            if (t < rise) return t / rise;
            float x = (t - rise) / (duration - rise);
            float num = (float)Math.Exp(-4f * x);
            // Subtracting e^-4 (about 0.018) makes the decay land on 0 at the end instead of
            // stopping at 0.018.
            float den = (float)Math.Exp(-4.0);
            return (num - den) / (1f - den);
        }

        // Envelope radius factor for the arrival ring: fast initial growth
        // (sqrt over the first 15%), then keeps expanding linearly over the
        // flash's whole lifetime.
        public static float FlashSize(float t, float duration)
        {
            if (duration <= 0f || t <= 0f) return 0.3f;
            float f = Math.Min(1f, t / duration);
            // At 15% of the duration this gives 0.3 + 0.7 + 0.045 = 1.045. At the end it gives 1.3
            // and stays there afterwards.
            return 0.3f + 0.7f * (float)Math.Sqrt(Math.Min(1f, f / 0.15f)) + 0.3f * f;
        }

        // Trail ribbon alpha for a vertex `age` seconds old: fully opaque
        // through the `hold` window (at most half of `fade`), then a quadratic
        // fade-out to the end of `fade`.
        public static float TrailAlpha(float age, float fade, float hold = 0.15f)
        {
            if (age < 0f) return 1f;
            if (fade <= 0f || age >= fade) return 0f;
            // The hold is capped at half the fade, e.g. fade 0.2 s gives 0.1 s of full opacity.
            float solid = Math.Min(hold, fade * 0.5f);
            if (age <= solid) return 1f;
            float t = (age - solid) / (fade - solid);
            return (1f - t) * (1f - t);
        }

        // Spark intensity while charging: 0.15 at the start, rising
        // quadratically to 1 once `chargeTime` has elapsed.
        public static float ChargeSparks(float elapsed, float chargeTime)
        {
            // A zero or negative charge time counts as fully charged.
            float progress = chargeTime > 0f ? Math.Max(0f, Math.Min(1f, elapsed / chargeTime)) : 1f;
            return 0.15f + 0.85f * progress * progress;
        }
    }
}
