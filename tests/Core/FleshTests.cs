/*
 * Tests the Flesh helpers. It checks which goal a body gets from its name and whether it has an
 * ocean, where a great-circle step along a bearing lands, the angular distance between two points,
 * and the ring search for nearby water. Coordinates and bearings are in degrees, while arc angles
 * are passed and compared in radians through Deg. The NearestWater distance check feeds its result
 * back into Angle, so that test also relies on Angle being right.
 */
using System;
using FarFutureWeaponry.Core;
using Xunit;

namespace FarFutureWeaponry.Tests.Core
{
    public class FleshTests
    {
        /// <summary>
        /// Degrees to radians: Destination takes its arc in radians and Angle returns radians,
        /// while latitudes, longitudes and bearings stay in degrees.
        /// </summary>
        const double Deg = Math.PI / 180;

        /// <summary>
        /// The cases show that name matching ignores case ("duna", "MINMUS" give Pole). A name that
        /// is null, or not on the icy list, with no ocean falls back to Ground.
        /// </summary>
        [Theory]
        [InlineData("Kerbin", true, FleshGoal.Ocean)]
        [InlineData("Duna", true, FleshGoal.Ocean)]    // ocean wins over the icy list
        [InlineData("duna", false, FleshGoal.Pole)]
        [InlineData("MINMUS", false, FleshGoal.Pole)]
        [InlineData("Mun", false, FleshGoal.Ground)]
        [InlineData(null, false, FleshGoal.Ground)]
        public void GoalFor(string body, bool hasOcean, FleshGoal expected)
        {
            Assert.Equal(expected, Flesh.GoalFor(body, hasOcean));
        }

        /// <summary>
        /// Traced: from (0, 170) heading east (bearing 90) for 20 degrees reaches longitude 190,
        /// which must come back as -170. From (60, 0) heading south (180) for 90 degrees lands at
        /// latitude -30 on the same meridian.
        /// </summary>
        [Theory]
        [InlineData(0, 0, 0, 30, 30, 0)]
        [InlineData(0, 0, 90, 90, 0, 90)]
        [InlineData(0, 170, 90, 20, 0, -170)]   // wraps across the date line
        [InlineData(60, 0, 180, 90, -30, 0)]
        public void DestinationFollowsTheBearing(double lat, double lon, double bearing, double angleDeg,
            double eLat, double eLon)
        {
            Flesh.Destination(lat, lon, bearing, angleDeg * Deg, out double la, out double lo);
            Assert.Equal(eLat, la, 1e-9);
            Assert.Equal(eLon, lo, 1e-9);
        }

        /// <summary>
        /// (0, 179) to (0, -179) must give 2 degrees, not 358, so the shorter arc across the date
        /// line is taken. Pole to pole gives 180.
        /// </summary>
        [Theory]
        [InlineData(0, 0, 0, 90, 90)]
        [InlineData(90, 0, -90, 0, 180)]
        [InlineData(0, 179, 0, -179, 2)]
        public void AngleIsTheGreatCircleDistance(double lat1, double lon1, double lat2, double lon2, double eDeg)
        {
            Assert.Equal(eDeg * Deg, Flesh.Angle(lat1, lon1, lat2, lon2), 1e-9);
        }

        [Fact]
        public void NearestWaterTakesTheFirstRingThatReachesWater()
        {
            // Water north of 1 degree on a 600 km body: the rings run 2000, 3000, ... 10125 m (0.97
            // degrees), then 15187.5 m, the first to reach it.
            const double radius = 600000;
            Func<double, double, bool> water = (la, lo) => la > 1;
            Assert.True(Flesh.NearestWater(0, 0, radius, water, out double wLat, out double wLon));
            Assert.True(water(wLat, wLon));
            // One degree on a 600000 m body is about 10472 m, so the 10125 m ring falls short and
            // 15187.5 m is the first beyond it; the tolerance is 1 mm.
            Assert.Equal(15187.5, Flesh.Angle(0, 0, wLat, wLon) * radius, 1e-3);
        }

        [Theory]
        [InlineData(true, true)]
        [InlineData(false, false)]
        public void NearestWaterKeepsTheStartWhenOnWaterOrNoneFound(bool everywhere, bool found)
        {
            // On water at the start, NearestWater returns true; with no water anywhere it returns
            // false. In both cases the out coordinates stay at the start point (10, 20).
            Assert.Equal(found, Flesh.NearestWater(10, 20, 600000, (la, lo) => everywhere,
                out double wLat, out double wLon));
            Assert.Equal(10, wLat);
            Assert.Equal(20, wLon);
        }
    }
}
