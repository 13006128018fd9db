using FarFutureWeaponry.Core;
using Xunit;

namespace FarFutureWeaponry.Tests.Core
{
    public class SlowTests
    {
        [Theory]
        [InlineData(0, 0.5, 2, 1)]
        [InlineData(0.2, 0.5, 2, 0.75)]    // halfway down the ramp-in
        [InlineData(1, 0.5, 2, 0.5)]       // the plateau
        [InlineData(2.6, 0.5, 2, 0.75)]    // halfway up the ramp-out
        [InlineData(3.2, 0.5, 2, 1)]
        [InlineData(1, -0.5, 2, 0)]        // the depth is clamped: never reversed
        [InlineData(1, 1.5, 2, 1)]         // ... and never sped up
        public void ProfileRampsHoldsAndRecovers(double t, double factor, double holdEnd, double expected)
        {
            Assert.Equal(expected, Slow.Profile(t, factor, holdEnd), 1e-9);
        }

        [Fact]
        public void ProfileIsBackToFullSpeedExactlyAtEnd()
        {
            // TachyonHit releases the vessel at End, so the speed must reach 1 there and not before.
            double end = Slow.End(2);
            Assert.Equal(1.0, Slow.Profile(end, 0.3, 2));
            Assert.True(Slow.Profile(end - 0.05, 0.3, 2) < 1.0);
        }

        [Fact]
        public void AShortHoldReleasesFromThePartialDepth()
        {
            // "Recovery starts from whatever depth was reached": after holdEnd the speed only rises.
            double last = Slow.Profile(0.1, 0, 0.1);
            for (double t = 0.15; t <= 1.3; t += 0.05)
            {
                double now = Slow.Profile(t, 0, 0.1);
                Assert.True(now >= last, $"speed fell from {last} to {now} at t = {t}");
                last = now;
            }
        }
    }
}
