namespace FarFutureWeaponry.Core
{
    // Rust as a renderable quantity: a level in [0,1] grown by exposure amounts,
    // plus the weathered look -- a brownish tint and a dulled shine.
    public static class Rust
    {
        // Adds `amount` of the remaining distance to fully rusted, clamped
        // to [0,1].
        public static double Add(double level, double amount)
        {
            double v = Clamp01(level);
            // Each call closes that share of the gap to 1, e.g. 0.2 plus 0.5 gives 0.2 + 0.5 * 0.8
            // = 0.6. Repeated calls approach 1 and never pass it.
            return Clamp01(v + Clamp01(amount) * (1.0 - v));
        }

        // RGB multiplier from `level` [0,1]: all channels darken, blue most
        // and red least, so the tint shifts toward brown.
        public static void Tint(double level, out double r, out double g, out double b)
        {
            // At full rust v is 0.8, giving multipliers of about (0.70, 0.49, 0.36).
            double v = 0.8 * Clamp01(level);
            r = 1.0 - 0.38 * v;
            g = 1.0 - 0.64 * v;
            b = 1.0 - 0.80 * v;
        }

        // Smoothness factor: 1 when fresh, down to 0.1 at full rust.
        public static double Shine(double level) => 1.0 - 0.9 * Clamp01(level);

        private static double Clamp01(double x) => x < 0.0 ? 0.0 : (x > 1.0 ? 1.0 : x);
    }
}
