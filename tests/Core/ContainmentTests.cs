/*
 * Pins Containment's EC request and its grace timeline through sequences of Step(amount, ec, dt)
 * calls, each returning the amount annihilated in that step. Step carries the unpowered time and
 * Status from one call to the next, so each test builds a fresh instance and plays out an outage,
 * partial power, restored power or emptying.
 */
using FarFutureWeaponry.Core;
using Xunit;

namespace FarFutureWeaponry.Tests.Core
{
    // Defaults: 1 EC/s, 2 s grace, 0.001 units/s annihilated.
    public class ContainmentTests
    {
        [Theory]
        [InlineData(1, 0.02, 0.02)]
        [InlineData(0, 0.02, 0)]    // nothing to hold
        [InlineData(1, 0, 0)]
        public void EcRequest(double amount, double dt, double expected)
        {
            Assert.Equal(expected, new Containment().EcRequest(amount, dt), 1e-12);
        }

        [Fact]
        public void FullOutageUsesTheGraceThenAnnihilates()
        {
            var c = new Containment();
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal(0, c.Step(1, 0, 0.5));
                Assert.Equal(ContainmentStatus.Failing, c.Status);
            }
            // Three 0.5 s outages spend 1.5 s of the 2 s grace; the fourth reaches 2 s and loses
            // 0.001 units/s × 0.5 s = 0.0005.
            Assert.Equal(0.0005, c.Step(1, 0, 0.5), 1e-12);
            Assert.Equal(ContainmentStatus.Annihilating, c.Status);
        }

        [Theory]
        [InlineData(0.25, 0.75)]   // a quarter of the request: 0.75 dt of grace used
        [InlineData(-1, 1)]        // negative EC counts as none
        [InlineData(0.9995, 0)]    // within 0.1% counts as powered
        public void PartialPowerUsesGraceInProportion(double share, double used)
        {
            var c = new Containment();
            c.Step(1, share, 1);
            Assert.Equal(used, c.UnpoweredFor, 1e-9);
        }

        [Fact]
        public void LossNeverExceedsWhatIsLeft()
        {
            var c = new Containment { GracePeriod = 0 };
            Assert.Equal(0.0001, c.Step(0.0001, 0, 1), 1e-12);
        }

        [Fact]
        public void OnePoweredUpdateResetsTheClock()
        {
            var c = new Containment();
            c.Step(1, 0, 3);
            Assert.Equal(ContainmentStatus.Annihilating, c.Status);
            // 0.02 EC over 0.02 s meets the full request, so the clock resets and the next 1 s
            // outage fits inside a fresh grace.
            Assert.Equal(0, c.Step(1, 0.02, 0.02));
            Assert.Equal(ContainmentStatus.Contained, c.Status);
            c.Step(1, 0, 1);
            Assert.Equal(ContainmentStatus.Failing, c.Status);
        }

        [Fact]
        public void EmptyingResetsTheClock()
        {
            var c = new Containment();
            c.Step(1, 0, 1.5);
            Assert.Equal(0, c.Step(0, 0, 1));
            Assert.Equal(ContainmentStatus.Empty, c.Status);
            // Had emptying not reset the clock, the outage would total 2.5 s, past the grace, and
            // the status would be Annihilating.
            c.Step(1, 0, 1);
            Assert.Equal(ContainmentStatus.Failing, c.Status);
        }
    }
}
