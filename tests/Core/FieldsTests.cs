/*
 * Pins each field kind as seen through Fields.At, which turns a FieldSpec and a time in seconds
 * into a FieldLook of flags, radii, strengths and flash. Alongside it go kind parsing, the end
 * time per kind, the pull inside the radius, the inside test, and TimeSpeed with BombClock, whose
 * rate follows TimeSpeed during the slow-down. Expected radii are written as shares of the default
 * 300 m radius.
 */
using System;
using FarFutureWeaponry.Core;
using Xunit;

namespace FarFutureWeaponry.Tests.Core
{
    // Defaults throughout: Radius 300, AccelG 6, Duration 3, RingSpeed 400.
    public class FieldsTests
    {
        const double Tol = 1e-6;
        const double R = 300;

        static FieldSpec Spec(FieldKind kind) => new FieldSpec { Kind = kind };

        [Theory]
        [InlineData(" Gravity ", FieldKind.Gravity)]
        [InlineData("WARP", FieldKind.Warp)]
        [InlineData("tachyon", FieldKind.Tachyon)]
        [InlineData("Rinse", FieldKind.Rinse)]
        [InlineData("seismic", FieldKind.Seismic)]
        [InlineData(null, FieldKind.None)]
        [InlineData("blackhole", FieldKind.None)]
        public void ParseIgnoresCaseAndSpacesAndGivesNoneForUnknown(string text, FieldKind expected)
        {
            Assert.Equal(expected, FieldSpec.Parse(text));
        }

        [Theory]
        [InlineData(FieldKind.Gravity, 4.1)]
        [InlineData(FieldKind.Warp, 3.6)]
        [InlineData(FieldKind.None, 3.6)]
        [InlineData(FieldKind.Tachyon, 5.2)]
        [InlineData(FieldKind.Rinse, 3.5)]
        [InlineData(FieldKind.Seismic, 0.85)]
        public void EndPerKind(FieldKind kind, double expected)
        {
            // None ends with Warp at 3.6 s. The seismic front at 400 m/s reaches 300 m at 0.75 s,
            // and its 0.85 s end follows that, not the 3 s duration.
            Assert.Equal(expected, Fields.End(Spec(kind)), Tol);
        }

        [Fact]
        public void EveryKindIsOverJustPastItsEndAndNotBefore()
        {
            foreach (FieldKind kind in Enum.GetValues(typeof(FieldKind)))
            {
                var s = Spec(kind);
                double end = Fields.End(s);
                // 0.01 s either side of End: just before it the field is not over; just after it
                // every effect flag is off and the flash and sphere are zero.
                Assert.False(Fields.At(s, end - 0.01).Over);
                FieldLook past = Fields.At(s, end + 0.01);
                Assert.True(past.Over);
                Assert.False(past.Pulling || past.Destroying || past.Killing || past.Freezing || past.Slowed);
                Assert.Equal(0, past.Flash);
                Assert.Equal(0, past.SphereRadius);
            }
        }

        [Theory]
        [InlineData(FieldKind.Gravity, 2.9, true, false, false, false, false)]
        [InlineData(FieldKind.Gravity, 3.1, false, false, false, false, false)]
        [InlineData(FieldKind.Warp, 2.9, true, true, false, false, false)]
        [InlineData(FieldKind.Warp, 3.1, false, false, false, false, false)]
        [InlineData(FieldKind.Rinse, 2.5, false, false, true, false, false)]
        [InlineData(FieldKind.Rinse, 2.6, false, false, false, false, false)]
        [InlineData(FieldKind.Tachyon, 2.9, false, false, false, true, true)]
        [InlineData(FieldKind.Tachyon, 4.9, false, false, false, false, true)]
        [InlineData(FieldKind.Tachyon, 5.1, false, false, false, false, false)]
        [InlineData(FieldKind.Seismic, 0.5, false, false, false, false, false)]
        public void WhatEachFieldDoesWhen(FieldKind kind, double t,
            bool pulling, bool destroying, bool killing, bool freezing, bool slowed)
        {
            // The 3 s duration bounds gravity and warp (on at 2.9, off at 3.1); rinse kills at 2.5
            // s but not 2.6; tachyon freezes only before 3 s and is slowed at 4.9 but not 5.1.
            FieldLook l = Fields.At(Spec(kind), t);
            Assert.Equal(pulling, l.Pulling);
            Assert.Equal(destroying, l.Destroying);
            Assert.Equal(killing, l.Killing);
            Assert.Equal(freezing, l.Freezing);
            Assert.Equal(slowed, l.Slowed);
        }

        [Theory]
        [InlineData(30, 40, 0, 6, -35.316, -47.088, 0)]   // 6 g = 58.86 m/s² toward the centre
        [InlineData(0, 0, 300, 6, 0, 0, -58.86)]          // the rim still pulls
        [InlineData(0, 0, 301, 6, 0, 0, 0)]               // outside
        [InlineData(0.5, 0, 0, 6, 0, 0, 0)]               // within a metre of the centre
        [InlineData(30, 40, 0, -2, 0, 0, 0)]              // no push for a negative pull
        public void PullIsConstantInsideTheRadius(double dx, double dy, double dz, double g,
            double ex, double ey, double ez)
        {
            var s = new FieldSpec { Kind = FieldKind.Gravity, AccelG = g };
            // 6 g is 58.86 m/s², opposite to the offset: (30, 40, 0) is 50 m out along (0.6, 0.8,
            // 0), giving (-35.316, -47.088, 0). It does not fall with distance; it is zero past
            // 300 m, within 1 m of the centre and for negative g.
            Fields.Pull(s, dx, dy, dz, out double ax, out double ay, out double az);
            Assert.Equal(ex, ax, Tol);
            Assert.Equal(ey, ay, Tol);
            Assert.Equal(ez, az, Tol);
        }

        [Theory]
        [InlineData(0, 300, 0, true)]
        [InlineData(0, 300.01, 0, false)]
        public void InsideCountsTheBoundary(double dx, double dy, double dz, bool expected)
        {
            Assert.Equal(expected, Fields.Inside(300, dx, dy, dz));
        }

        [Theory]
        [InlineData(0, 1)]
        [InlineData(0.6, 0.5)]
        [InlineData(3, 0)]      // held stopped
        [InlineData(6, 0.5)]    // halfway through the 2 s release
        [InlineData(8, 1)]
        public void TimeSpeedSlowsHoldsAndRecovers(double t, double expected)
        {
            // The data read as a slow-down to 0.5 at 0.6 s, a stop by 3 s, and a 2 s climb back
            // starting at the second argument, 5, reaching 1 by 8.
            Assert.Equal(expected, Fields.TimeSpeed(t, 5), Tol);
        }

        [Theory]
        [InlineData(0.6, 0.4875)]
        [InlineData(3, 0.6)]     // stopped: the clock stands at the full integral
        [InlineData(6, 0.4875)]  // winding back, halfway
        [InlineData(7.5, 0)]
        public void BombClockRunsDownThenWindsBack(double t, double expected)
        {
            // At 0.6 s the clock has advanced only 0.4875 because the speed was already falling;
            // it stands at 0.6 while stopped, retraces 0.4875 at 6 s and is back at 0 by 7.5 s.
            Assert.Equal(expected, Fields.BombClock(t, 5), Tol);
        }

        [Fact]
        public void BombClockAdvancesAtTheSlowDownSpeed()
        {
            const double h = 1e-5;
            for (double t = 0.2; t < 1.2; t += 0.2)
            {
                // A central difference with h = 1e-5 estimates the clock's rate, which must equal
                // TimeSpeed at each sampled t.
                double rate = (Fields.BombClock(t + h, 5) - Fields.BombClock(t - h, 5)) / (2 * h);
                Assert.Equal(Fields.TimeSpeed(t, 5), rate, 1e-4);
            }
        }

        [Fact]
        public void GravityLensShrinksAndStrengthensOverTheHold()
        {
            var s = Spec(FieldKind.Gravity);
            Assert.Equal(0, Fields.At(s, 0).LensStrength);
            FieldLook mid = Fields.At(s, 1.5);
            // Halfway through the 3 s hold the radius is 0.775 × 300 = 232.5 m and the strength
            // 0.405; just before 3 s the radius is down to 30 m.
            Assert.Equal(0.775 * R, mid.LensRadius, Tol);
            Assert.Equal(0.6 * 0.675, mid.LensStrength, Tol);
            Assert.Equal(0.1 * R, Fields.At(s, 3 - 1e-9).LensRadius, 1e-3);
        }

        [Theory]
        [InlineData(3.0, 0.05, 3.0)]
        [InlineData(3.9, 1.65, 0.00166)]   // 3 e^(-0.9 / 0.12)
        public void GravityReleaseRingAndFlash(double t, double ringShare, double flash)
        {
            FieldLook l = Fields.At(Spec(FieldKind.Gravity), t);
            // At 3.0 s the ring is 15 m with flash 3; by 3.9 s it is 495 m and the flash about
            // 0.00166; the sphere stays at 0.9 of the ring.
            Assert.Equal(ringShare * R, l.RingRadius, Tol);
            Assert.Equal(0.9 * l.RingRadius, l.SphereRadius, Tol);
            Assert.Equal(flash, l.Flash, 1e-5);
        }

        [Theory]
        [InlineData(0, 0)]
        [InlineData(1.5, 1)]
        [InlineData(2.7, 0.353553)]   // halfway through the fade: 0.5^1.5
        [InlineData(3, 0)]
        public void WarpLensFadesInAndOut(double t, double expected)
        {
            // Full strength at 1.5 s; 0.5^1.5 at 2.7 s puts the fade-out between 2.4 and 3 s.
            Assert.Equal(expected, Fields.At(Spec(FieldKind.Warp), t).LensStrength, 1e-6);
        }

        [Theory]
        [InlineData(1.25, 0.659754, 0.9)]   // 0.5^0.6
        [InlineData(2.5, 1, 0.9)]
        [InlineData(3.0, 1.12, 0.45)]
        [InlineData(3.5, 1.24, 0)]
        public void RinseSphereSpreadsThenFades(double t, double radiusShare, double alpha)
        {
            // 1.25 s is half of 2.5 s and the share there is 0.5^0.6, about 198 m. After 2.5 s the
            // sphere grows 0.12 of the radius per 0.5 s while alpha falls to 0 at 3.5 s, Rinse's
            // end.
            FieldLook l = Fields.At(Spec(FieldKind.Rinse), t);
            Assert.Equal(radiusShare * R, l.SphereRadius, 1e-4);
            Assert.Equal(alpha, l.SphereAlpha, Tol);
        }

        [Theory]
        [InlineData(0.3, 120, 1)]
        [InlineData(0.675, 270, 0.5)]   // halfway through the last 20% of the travel
        [InlineData(0.8, 300, 0)]
        public void SeismicFrontRunsAtRingSpeedAndFades(double t, double radius, double alpha)
        {
            // 0.3 s × 400 m/s = 120 m. The fade covers 240 to 300 m, the last 20% of the travel,
            // so 270 m at 0.675 s is its midpoint; at 0.8 s the front stays at 300 m.
            FieldLook l = Fields.At(Spec(FieldKind.Seismic), t);
            Assert.Equal(radius, l.RingRadius2, Tol);
            Assert.Equal(alpha, l.RingAlpha2, Tol);
        }

        [Fact]
        public void TachyonRunsOnTheBombClock()
        {
            var s = Spec(FieldKind.Tachyon);
            Assert.Equal(2.2, Fields.At(s, 0).Flash, Tol);
            // Stopped: the flash stands still at the full clock of 0.6 s.
            double stalled = 2.2 * Math.Exp(-0.6 / 0.45);
            // Both times fall inside the stop, where the clock stands still, so the flash is the
            // same at each.
            Assert.Equal(stalled, Fields.At(s, 2).Flash, Tol);
            Assert.Equal(stalled, Fields.At(s, 2.9).Flash, Tol);
            FieldLook release = Fields.At(s, 4);
            // These are the values TimeSpeed and BombClock give at 6 with 5, so at 4 s the tachyon
            // is halfway through a release.
            Assert.Equal(0.5, release.Speed, Tol);
            Assert.Equal(0.4875, release.Tau, Tol);
        }
    }
}
