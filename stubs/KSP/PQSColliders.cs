// Stand-in for KSP's PQS terrain colliders: they are built only in the terrain near craft, so from high above no ray meets the ground.
using UnityEngine;

public partial class PQS
{
    /// <summary>Height above the terrain (m) within which a loaded craft has terrain colliders under it.</summary>
    public double colliderAltitude = 5000;

    /// <summary>
    /// The body's surface collider stands while some loaded vessel is within colliderAltitude of the terrain, and is
    /// gone while every one is higher (or none is loaded).
    /// </summary>
    private void FixedUpdate()
    {
        var surface = GetComponent<SphereCollider>();
        if (surface == null) return;
        bool near = false;
        foreach (Vessel v in FlightGlobals.VesselsLoaded)
            if (v != null && v.mainBody != null && v.heightFromTerrain < colliderAltitude)
            {
                near = true;
                break;
            }
        surface.enabled = near;
    }
}
