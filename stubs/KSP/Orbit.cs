// Stand-in for KSP's Orbit: two-body motion about a body, propagated from state vectors (Kepler, universal variables).
using System;

/// <summary>
/// A conic about referenceBody. Positions and velocities are relative to the body, in whatever frame the state
/// vectors were given in (KSP passes its y/z-swapped frame); the propagation doesn't mind the frame.
/// </summary>
public partial class Orbit
{
    public CelestialBody referenceBody;

    /// <summary>The universal time of the state vectors.</summary>
    public double epoch;

    private Vector3d r0;
    private Vector3d v0;

    public Orbit()
    {
    }

    public Orbit(Orbit o)
    {
        referenceBody = o.referenceBody;
        epoch = o.epoch;
        r0 = o.r0;
        v0 = o.v0;
    }

    private double Mu => referenceBody != null ? referenceBody.gravParameter : 1.0;

    public void UpdateFromStateVectors(Vector3d pos, Vector3d vel, CelestialBody refBody, double UT)
    {
        referenceBody = refBody;
        r0 = pos;
        v0 = vel;
        epoch = UT;
    }

    public Vector3d getRelativePositionAtUT(double UT)
    {
        Propagate(UT - epoch, out Vector3d r, out Vector3d _);
        return r;
    }

    public Vector3d getOrbitalVelocityAtUT(double UT)
    {
        Propagate(UT - epoch, out Vector3d _, out Vector3d v);
        return v;
    }

    /// <summary>Lagrange f and g with the universal anomaly found by Newton's method.</summary>
    private void Propagate(double dt, out Vector3d r, out Vector3d v)
    {
        double mu = Mu;
        double rm0 = r0.magnitude;
        if (rm0 <= 0 || dt == 0)
        {
            r = r0;
            v = v0;
            return;
        }
        double sqmu = Math.Sqrt(mu);
        double vr0 = Vector3d.Dot(r0, v0) / rm0;
        double alpha = 2 / rm0 - v0.sqrMagnitude / mu;
        // A closed orbit repeats, so whole periods are dropped.
        if (alpha > 1e-12)
        {
            double period = 2 * Math.PI / Math.Sqrt(mu * alpha * alpha * alpha);
            dt %= period;
        }

        double chi = alpha > 1e-12 ? sqmu * alpha * dt : sqmu * dt / rm0;
        double z = 0, c = 0.5, s = 1.0 / 6;
        for (int i = 0; i < 100; i++)
        {
            z = alpha * chi * chi;
            Stumpff(z, out c, out s);
            double chi2 = chi * chi, chi3 = chi2 * chi;
            double f = rm0 * vr0 / sqmu * chi2 * c + (1 - alpha * rm0) * chi3 * s + rm0 * chi - sqmu * dt;
            double df = rm0 * vr0 / sqmu * chi * (1 - z * s) + (1 - alpha * rm0) * chi2 * c + rm0;
            double step = f / df;
            chi -= step;
            if (Math.Abs(step) < 1e-9 * Math.Max(1, Math.Abs(chi))) break;
        }
        z = alpha * chi * chi;
        Stumpff(z, out c, out s);
        double fl = 1 - chi * chi / rm0 * c;
        double gl = dt - chi * chi * chi * s / sqmu;
        r = r0 * fl + v0 * gl;
        double rm = r.magnitude;
        double fdot = sqmu / (rm * rm0) * (z * s - 1) * chi;
        double gdot = 1 - chi * chi / rm * c;
        v = r0 * fdot + v0 * gdot;
    }

    private static void Stumpff(double z, out double c, out double s)
    {
        if (z > 1e-8)
        {
            double q = Math.Sqrt(z);
            c = (1 - Math.Cos(q)) / z;
            s = (q - Math.Sin(q)) / (q * q * q);
        }
        else if (z < -1e-8)
        {
            double q = Math.Sqrt(-z);
            c = (Math.Cosh(q) - 1) / -z;
            s = (Math.Sinh(q) - q) / (q * q * q);
        }
        else
        {
            c = 0.5 - z / 24;
            s = 1.0 / 6 - z / 120;
        }
    }
}
