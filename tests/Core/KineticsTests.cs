/*
 * Checks that RodTntKg converts a rod's mass in tons and its speed into kilograms of TNT from its
 * kinetic energy. It yields zero for zero mass or below the minimum speed.
 */
using FarFutureWeaponry.Core;
using Xunit;

namespace FarFutureWeaponry.Tests.Core
{
    public class KineticsTests
    {
        /// <summary>
        /// The cutoff is inclusive: at exactly minSpeed the rod yields, and 1 m/s less yields 0.
        /// </summary>
        [Theory]
        [InlineData(1, 1000, 0, 119.5029)]     // 0.5 * 1000 kg * (1000 m/s)^2 / 4.184 MJ
        [InlineData(1, 1000, 1000, 119.5029)]  // at minSpeed the rod still yields
        [InlineData(1, 999, 1000, 0)]
        [InlineData(0, 1000, 0, 0)]
        public void RodYieldIsKineticEnergyInTnt(double tons, double speed, double minSpeed, double expected)
        {
            Assert.Equal(expected, Kinetics.RodTntKg(tons, speed, minSpeed), 1e-4);
        }
    }
}
