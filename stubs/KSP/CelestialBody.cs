// Stand-in for KSP's CelestialBody: the main body, a non-rotating sphere of Kerbin's size with an atmosphere and an ocean.
using System;
using UnityEngine;

/// <summary>
/// A planet centred below the world origin so that altitude 0 (the sea, and the flat terrain) is at y = 0 near
/// the origin. Latitude 0 / longitude 0 is straight above the centre (world +y); north is world +z, east world +x.
/// Its surface is a sphere collider on layer 15 (Local Scenery).
/// </summary>
public partial class CelestialBody : MonoBehaviour
{
    public string bodyName = "Kerbin";
    public double Radius = 600000;
    public double gravParameter = 3.5316e12;
    public bool atmosphere = true;
    public double atmosphereDepth = 70000;
    public bool ocean = true;

    /// <summary>The body's centre, in world space.</summary>
    public Vector3d position;

    /// <summary>Whether the world frame turns with the body near its surface; this body doesn't turn at all.</summary>
    public bool inverseRotation;

    public PQS pqsController;

    // pressure scale height (m) and sea-level density (kg/m³) and temperature (K)
    private const double ScaleHeight = 5600;
    private const double SeaLevelDensity = 1.225;
    private const double SeaLevelTemperature = 288.15;

    /// <summary>Makes the body's GameObject (the main body of flight), with its surface collider and terrain.</summary>
    public static CelestialBody Create()
    {
        var go = new GameObject("Kerbin");
        go.layer = 15;
        var body = go.AddComponent<CelestialBody>();
        body.position = new Vector3d(0, -body.Radius, 0);
        // local x (lon 0 on the equator) -> world y, local y (north) -> world z, local z -> world x
        go.transform.SetPositionAndRotation(body.position, new Quaternion(0.5f, 0.5f, 0.5f, 0.5f));
        var surface = go.AddComponent<SphereCollider>();
        surface.radius = (float)body.Radius;
        body.pqsController = go.AddComponent<PQS>();
        return body;
    }

    public double GetAltitude(Vector3d pos) => (pos - position).magnitude - Radius;

    public double GetLatitude(Vector3d pos, bool highPrecision = false)
    {
        Vector3d d = pos - position;
        double m = d.magnitude;
        return m > 0 ? Math.Asin(Math.Max(-1, Math.Min(1, d.z / m))) * 180 / Math.PI : 0;
    }

    public double GetLongitude(Vector3d pos, bool highPrecision = false)
    {
        Vector3d d = pos - position;
        return Math.Atan2(d.x, d.y) * 180 / Math.PI;
    }

    public void GetLatLonAlt(Vector3d pos, out double lat, out double lon, out double alt)
    {
        lat = GetLatitude(pos);
        lon = GetLongitude(pos);
        alt = GetAltitude(pos);
    }

    /// <summary>The point at this latitude, longitude and altitude above sea level.</summary>
    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt)
    {
        double la = lat * Math.PI / 180, lo = lon * Math.PI / 180;
        var up = new Vector3d(Math.Cos(la) * Math.Sin(lo), Math.Cos(la) * Math.Cos(lo), Math.Sin(la));
        return position + up * (Radius + alt);
    }

    /// <summary>The coast: east of this longitude (about 5 km east of the origin) lies the sea.</summary>
    private const double CoastLongitude = 0.5;

    /// <summary>
    /// Terrain height above sea level: flat land at sea level, and east of the coast the sea, its bed 100 m down
    /// (the sea surface, 0, unless allowNegative).
    /// </summary>
    public double TerrainAltitude(double lat, double lon, bool allowNegative = false)
    {
        return allowNegative && ocean && lon > CoastLongitude ? -100 : 0;
    }

    /// <summary>The velocity of the rotating frame at a point: zero, as the body doesn't rotate.</summary>
    public Vector3d getRFrmVel(Vector3d pos) => Vector3d.zero;

    /// <summary>Gravity's acceleration at a point (m/s²).</summary>
    public Vector3d GravityAt(Vector3d pos)
    {
        Vector3d r = pos - position;
        double m = r.magnitude;
        return m > 1 ? r * (-gravParameter / (m * m * m)) : Vector3d.zero;
    }

    /// <summary>Air density (kg/m³) at an altitude.</summary>
    public double GetDensityAt(double altitude)
    {
        if (!atmosphere || altitude >= atmosphereDepth) return 0;
        return SeaLevelDensity * Math.Exp(-Math.Max(0, altitude) / ScaleHeight);
    }

    /// <summary>Air temperature (K) at an altitude: the standard lapse down to 210 K, and deep space's 4 K above the air.</summary>
    public double GetTemperatureAt(double altitude)
    {
        if (!atmosphere || altitude >= atmosphereDepth) return 4;
        return Math.Max(210, SeaLevelTemperature - 0.0065 * Math.Max(0, altitude));
    }
}

/// <summary>Stand-in for KSP's PQS: the body's terrain, here flat at sea level.</summary>
public partial class PQS : MonoBehaviour
{
    /// <summary>The highest terrain above sea level (m).</summary>
    public double mapMaxHeight;
}
