/*
 * Tests Tracking. It checks parsing of tracker kind names, what each kind can see given a
 * TargetSense, and Lead. Lead aims a constant-speed shot from the origin at the point where it
 * meets a target moving at constant velocity.
 */
using FarFutureWeaponry.Core;
using Xunit;

namespace FarFutureWeaponry.Tests.Core
{
    public class TrackingTests
    {
        /// <summary>
        /// Parse trims spaces and ignores case; null and unknown names give None.
        /// </summary>
        [Theory]
        [InlineData(" Optical ", TrackerKind.Optical)]
        [InlineData("COMMNET", TrackerKind.CommNet)]
        [InlineData("consciousness", TrackerKind.Consciousness)]
        [InlineData(null, TrackerKind.None)]
        [InlineData("radar", TrackerKind.None)]
        public void ParseIgnoresCaseAndSpaces(string text, TrackerKind expected)
        {
            Assert.Equal(expected, Tracking.Parse(text));
        }

        /// <summary>
        /// From the rows: Optical sees up to 20000 m inclusive and is stopped by a cloak or a
        /// hologram. CommNet ignores distance, cloak and hologram, but needs Connected and not
        /// Scrambled. Consciousness reaches 5000 m inclusive and ignores cloak, hologram,
        /// connection and scrambling, but needs crew. None sees nothing.
        /// </summary>
        [Theory]
        [InlineData(TrackerKind.Optical, 20000, false, false, false, false, 0, true)]
        [InlineData(TrackerKind.Optical, 20001, false, false, true, false, 1, false)]
        [InlineData(TrackerKind.Optical, 100, true, false, true, false, 1, false)]
        [InlineData(TrackerKind.Optical, 100, false, true, true, false, 1, false)]
        [InlineData(TrackerKind.CommNet, 1e9, true, true, true, false, 0, true)]
        [InlineData(TrackerKind.CommNet, 100, false, false, false, false, 1, false)]
        [InlineData(TrackerKind.CommNet, 100, false, false, true, true, 1, false)]
        [InlineData(TrackerKind.Consciousness, 5000, true, true, false, true, 1, true)]
        [InlineData(TrackerKind.Consciousness, 5001, false, false, true, false, 1, false)]
        [InlineData(TrackerKind.Consciousness, 100, false, false, true, false, 0, false)]
        [InlineData(TrackerKind.None, 100, false, false, true, false, 1, false)]
        public void CanSee(TrackerKind kind, double distance, bool cloaked, bool hologram,
            bool connected, bool scrambled, int crew, bool expected)
        {
            var t = new TargetSense
            {
                Distance = distance, Cloaked = cloaked, Hologram = hologram,
                Connected = connected, Scrambled = scrambled, Crew = crew,
            };
            Assert.Equal(expected, Tracking.CanSee(kind, t));
        }

        // Target at (1000, 0, 0); projectile speed 500 m/s.
        [Theory]
        [InlineData(0, 100, 10, 1000, 204.124)]    // crossing: meets after sqrt(1e6 / 240000) s
        [InlineData(0, 100, 1, 1000, 100)]         // lead capped at maxSeconds
        [InlineData(-1000, 0, 10, 333.333, 0)]     // faster, closing: the earlier of two meetings
        [InlineData(-500, 0, 10, 500, 0)]          // as fast, closing: the linear case
        [InlineData(500, 0, 10, 1000, 0)]          // as fast, receding: no solution
        [InlineData(1000, 0, 10, 1000, 0)]         // faster, receding: both roots negative
        public void LeadAimsWhereTheShotMeetsTheTarget(double vx, double vy, double maxSeconds,
            double ex, double ey)
        {
            // Traced: moving at (0, 100), the target is met when 1e6 + 1e4 t² = 2.5e5 t², so t is
            // about 2.041 s and the aim is (1000, 204.1). With maxSeconds 1 the lead stops at 1 s,
            // giving y 100. Closing at 1000 m/s, |1000 - 1000t| = 500t has roots 2/3 and 2, and
            // the earlier gives x 333.333. Closing at 500, 1000 - 500t = 500t gives t 1 and x 500.
            // The receding rows expect the aim at the target's current position.
            Tracking.Lead(1000, 0, 0, vx, vy, 0, 500, maxSeconds,
                out double ax, out double ay, out double az);
            Assert.Equal(ex, ax, 1e-3);
            Assert.Equal(ey, ay, 1e-3);
            Assert.Equal(0, az);
        }
    }
}
