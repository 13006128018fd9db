// Stand-in for KSP's Vector3d: a double-precision 3-vector, converting both ways with Unity's Vector3.
using System;
using UnityEngine;

public partial struct Vector3d : IEquatable<Vector3d>
{
    public double x;
    public double y;
    public double z;

    public Vector3d(double x, double y, double z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3d zero => new Vector3d(0, 0, 0);

    public double magnitude => Math.Sqrt(x * x + y * y + z * z);

    public double sqrMagnitude => x * x + y * y + z * z;

    public Vector3d normalized
    {
        get
        {
            double m = magnitude;
            return m > 1e-15 ? this / m : zero;
        }
    }

    /// <summary>y and z swapped: KSP's orbit frame.</summary>
    public Vector3d xzy => new Vector3d(x, z, y);

    public static double Dot(Vector3d a, Vector3d b) => a.x * b.x + a.y * b.y + a.z * b.z;

    public static Vector3d Cross(Vector3d a, Vector3d b) =>
        new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator *(Vector3d a, double d) => new Vector3d(a.x * d, a.y * d, a.z * d);
    public static Vector3d operator *(double d, Vector3d a) => new Vector3d(a.x * d, a.y * d, a.z * d);
    public static Vector3d operator /(Vector3d a, double d) => new Vector3d(a.x / d, a.y / d, a.z / d);

    // Mixed operators, so that Vector3 - Vector3d is not ambiguous with both conversions implicit.
    public static Vector3d operator -(Vector3 a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator -(Vector3d a, Vector3 b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);

    public static bool operator ==(Vector3d a, Vector3d b) => (a - b).sqrMagnitude < 1e-20;
    public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);

    public static implicit operator Vector3d(Vector3 v) => new Vector3d(v.x, v.y, v.z);
    public static implicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);

    public bool Equals(Vector3d other) => x == other.x && y == other.y && z == other.z;
    public override bool Equals(object other) => other is Vector3d v && Equals(v);
    public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
    public override string ToString() => "[" + x.ToString("G6") + ", " + y.ToString("G6") + ", " + z.ToString("G6") + "]";
}
