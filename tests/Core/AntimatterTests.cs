/*
 * Pins the antimatter conversions: TNT mass per unit, heat power over a step, and whole shots
 * left, with the shortfall allowance and zero or negative inputs.
 */
using FarFutureWeaponry.Core;
using Xunit;

namespace FarFutureWeaponry.Tests.Core
{
    public class AntimatterTests
    {
        [Fact]
        public void OneUnitIsAbout8604KgTnt()
        {
            Assert.Equal(3.6e7 / 4184, Antimatter.TntKg(1), 1e-9);
            Assert.Equal(8604.2, Antimatter.TntKgPerUnit, 0.1);
        }

        [Theory]
        [InlineData(0.001, 1, 36000)]
        [InlineData(0.001, 0, 0)]
        public void HeatKWIsTheEnergyOverTheStep(double units, double dt, double expected)
        {
            // 0.001 units over 1 s giving 36000 kW means one unit holds 3.6e7 kJ, the numerator of
            // the TNT test above.
            Assert.Equal(expected, Antimatter.HeatKW(units, dt), 1e-6);
        }

        [Theory]
        [InlineData(2.996, 1, 3)]   // up to 0.5% short still counts
        [InlineData(2.99, 1, 2)]
        [InlineData(10, 0, 0)]
        [InlineData(-1, 1, 0)]
        public void ShotsLeft(double amount, double perShot, int expected)
        {
            Assert.Equal(expected, Antimatter.ShotsLeft(amount, perShot));
        }
    }
}
