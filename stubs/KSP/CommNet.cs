// Stand-in for KSP's CommNet: each vessel's link to the home ground station through its antennas.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CommNet
{
    /// <summary>Whether CommNet is on in the game's difficulty settings.</summary>
    public partial class CommNetScenario
    {
        public static bool CommNetEnabled { get; set; } = true;
    }

    /// <summary>An end of a link: a vessel or a ground station.</summary>
    public partial class CommNode
    {
        public string displayName;
    }

    public partial class CommLink
    {
        public CommNode end;
    }

    /// <summary>The links from a vessel to the station controlling it.</summary>
    public partial class CommPath : List<CommLink>
    {
    }

    /// <summary>
    /// A vessel's CommNet link, worked out when asked: its best antenna that can communicate (CanComm) reaches the
    /// home station, at sea level under the world origin, if the station is in range (√(antenna power × station
    /// power)) and the body doesn't stand between them.
    /// </summary>
    public partial class CommNetVessel
    {
        public static readonly CommNode Home = new CommNode { displayName = "Kerbal Space Center" };

        /// <summary>The ground station's range rating (m), as KSP's level-one tracking station.</summary>
        public const double HomePower = 2e9;

        private readonly Vessel vessel;

        public CommNetVessel(Vessel vessel)
        {
            this.vessel = vessel;
        }

        /// <summary>Ionised air round a fast re-entry cuts links; that isn't simulated, so never.</summary>
        public bool InPlasma => false;

        public bool IsConnected => Distance(out double range) <= range && !InPlasma;

        /// <summary>0..1, falling off smoothly with distance over the link's range.</summary>
        public double SignalStrength
        {
            get
            {
                double d = Distance(out double range);
                if (range <= 0 || d > range) return 0;
                double x = 1 - d / range;
                return x * x * (3 - 2 * x);
            }
        }

        public CommPath ControlPath
        {
            get
            {
                var path = new CommPath();
                if (IsConnected)
                    path.Add(new CommLink { end = Home });
                return path;
            }
        }

        /// <summary>Distance to the station (infinite when the body blocks the way), and the link's range (0 without a working antenna).</summary>
        private double Distance(out double range)
        {
            range = 0;
            if (vessel == null) return double.PositiveInfinity;
            double power = 0;
            foreach (ModuleDataTransmitter t in vessel.FindPartModulesImplementing<ModuleDataTransmitter>())
                if (t.CanComm()) power = Math.Max(power, t.antennaPower);
            if (power <= 0) return double.PositiveInfinity;
            range = Math.Sqrt(power * HomePower);
            CelestialBody body = vessel.mainBody;
            Vector3d home = body != null ? body.GetWorldSurfacePosition(0, 0, 0) : Vector3d.zero;
            Vector3d at = vessel.CoMD;
            if (body != null && Blocked(body, home, at)) return double.PositiveInfinity;
            return (at - home).magnitude;
        }

        /// <summary>Whether the segment passes through the body (below its surface, with a little slack for the station's own spot).</summary>
        private static bool Blocked(CelestialBody body, Vector3d a, Vector3d b)
        {
            Vector3d ab = b - a;
            double len2 = ab.sqrMagnitude;
            if (len2 <= 0) return false;
            double t = Math.Max(0, Math.Min(1, Vector3d.Dot(body.position - a, ab) / len2));
            return (a + ab * t - body.position).magnitude < body.Radius - 100;
        }
    }
}
