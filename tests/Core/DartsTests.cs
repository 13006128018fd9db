/*
 * Checks Darts.Cone, which returns one x, y, z triple per dart in a flat array, measured against
 * the +z axis: unit length, inside the half-angle but never on the axis, an even spread by cap
 * area, and a golden-angle turn between neighbours. It then checks that Damage multiplies only
 * fragile targets.
 */
using System;
using FarFutureWeaponry.Core;
using Xunit;

namespace FarFutureWeaponry.Tests.Core
{
    public class DartsTests
    {
        /// <summary>
        /// For a unit vector the z component is the cosine of its angle from +z.
        /// </summary>
        static double AngleFromAxisDeg(double[] d, int i) => Math.Acos(d[i * 3 + 2]) * 180 / Math.PI;

        [Fact]
        public void ConeGivesUnitDirectionsInsideTheSpreadAndOffTheAxis()
        {
            double[] d = Darts.Cone(50, 10);
            Assert.Equal(150, d.Length);
            for (int i = 0; i < 50; i++)
            {
                double len = Math.Sqrt(d[i * 3] * d[i * 3] + d[i * 3 + 1] * d[i * 3 + 1] + d[i * 3 + 2] * d[i * 3 + 2]);
                Assert.Equal(1, len, 1e-12);
                double a = AngleFromAxisDeg(d, i);
                Assert.True(a > 0 && a < 10, $"dart {i} at {a} degrees");
            }
            Assert.Empty(Darts.Cone(0, 10));
        }

        [Fact]
        public void ConeSpreadsEvenlyByArea()
        {
            // Half the cap's area lies within 1/sqrt 2 of its half-angle (small-angle), so half the darts do.
            double[] d = Darts.Cone(100, 10);
            int inner = 0;
            for (int i = 0; i < 100; i++)
                if (AngleFromAxisDeg(d, i) < 10 / Math.Sqrt(2)) inner++;
            Assert.Equal(50, inner);
        }

        [Fact]
        public void SuccessiveDartsTurnByTheGoldenAngle()
        {
            double[] d = Darts.Cone(10, 10);
            for (int i = 1; i < 9; i++)
            {
                double a = Math.Atan2(d[i * 3 + 1], d[i * 3]), b = Math.Atan2(d[i * 3 + 4], d[i * 3 + 3]);
                // The difference of two atan2 angles lies between -360 and 360 degrees, so adding
                // 720 keeps it positive and % 360 gives a turn in [0, 360).
                double turn = ((b - a) * 180 / Math.PI + 720) % 360;
                Assert.Equal(137.508, turn, 1e-3);
            }
        }

        [Theory]
        [InlineData(true, 30)]
        [InlineData(false, 10)]
        public void DamageMultipliesOnlyFragileTargets(bool fragile, double expected)
        {
            Assert.Equal(expected, Darts.Damage(10, fragile, 3));
        }
    }
}
