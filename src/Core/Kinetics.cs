namespace FarFutureWeaponry.Core
{
    // Kinetic yield of a rod strike, in kg of TNT (joules / 4.184 MJ). Below
    // minSpeed there is no yield.
    public static class Kinetics
    {
        public const double JoulesPerKgTnt = 4.184e6;

        public static double RodTntKg(double virtualTons, double speed, double minSpeed)
        {
            if (speed < minSpeed || virtualTons <= 0.0) return 0.0;
            // For example, 1 ton at 1000 m/s gives 0.5 * 1000 kg * 1e6 / 4.184e6, about 119.5 kg
            // TNT.
            return (0.5 * virtualTons * 1000.0 * speed * speed) / JoulesPerKgTnt;
        }
    }
}
