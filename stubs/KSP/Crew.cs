// Stand-in for KSP's crew: ProtoCrewMember (a kerbal's record), KerbalRoster, Kerbal (the kerbal in a part) and KerbalEVA.
using System.Collections.Generic;
using UnityEngine;

/// <summary>A kerbal's record: name and whether they live.</summary>
public partial class ProtoCrewMember
{
    public enum RosterStatus
    {
        Available,
        Assigned,
        Dead,
        Missing,
    }

    public string name;
    public RosterStatus rosterStatus = RosterStatus.Available;

    /// <summary>The kerbal's body inside the part they sit in (none on EVA, where the EVA part is the body).</summary>
    public Kerbal KerbalRef;

    public ProtoCrewMember(string name)
    {
        this.name = name;
    }

    /// <summary>The kerbal dies.</summary>
    public void Die()
    {
        if (rosterStatus == RosterStatus.Dead) return;
        rosterStatus = RosterStatus.Dead;
        if (KerbalRef != null) KerbalRef.state = Kerbal.States.DEAD;
        Debug.Log("[Crew] " + name + " died.");
    }

    public override string ToString() => name;
}

/// <summary>The game's kerbals by name.</summary>
public partial class KerbalRoster
{
    private readonly List<ProtoCrewMember> crew = new List<ProtoCrewMember>();

    /// <summary>The kerbal of that name, or null.</summary>
    public ProtoCrewMember this[string name] => crew.Find(c => c.name == name);

    /// <summary>The kerbal of that name, hired if there is none yet.</summary>
    public ProtoCrewMember GetOrAdd(string name)
    {
        ProtoCrewMember c = this[name];
        if (c == null)
        {
            c = new ProtoCrewMember(name);
            crew.Add(c);
        }
        return c;
    }
}

public partial class Game
{
    public KerbalRoster CrewRoster = new KerbalRoster();
}

/// <summary>A kerbal seated in a part: a small body with a head and eyes, in the part's interior.</summary>
public partial class Kerbal : MonoBehaviour
{
    public enum States
    {
        ALIVE,
        DEAD,
    }

    public ProtoCrewMember protoCrewMember;
    public States state = States.ALIVE;
    public Transform headTransform;
    public List<Renderer> HeadRenderers = new List<Renderer>();

    private static Mesh cube;

    /// <summary>The kerbal's body for a crew member seated in a part: in the part's interior (made when first needed).</summary>
    internal static Kerbal Create(ProtoCrewMember crew, Part seat)
    {
        if (seat.internalModel == null) seat.internalModel = InternalModel.Create(seat);
        var go = new GameObject("kerbal (" + crew.name + ")");
        go.transform.SetParent(seat.internalModel.transform, false);
        go.transform.localPosition = new Vector3(0.5f * (seat.protoModuleCrew.Count - 1), 0f, 0f);
        var k = go.AddComponent<Kerbal>();
        k.protoCrewMember = crew;
        var material = new Material(Shader.Find("KSP/Diffuse")) { name = "kerbal" };
        Piece("body", go.transform, new Vector3(0f, 0f, 0f), new Vector3(0.35f, 0.45f, 0.25f), material);
        k.headTransform = new GameObject("head").transform;
        k.headTransform.SetParent(go.transform, false);
        k.headTransform.localPosition = new Vector3(0f, 0.45f, 0f);
        k.HeadRenderers.Add(Piece("headMesh", k.headTransform, Vector3.zero, new Vector3(0.4f, 0.35f, 0.35f), material));
        Piece("eyeballLeft", k.headTransform, new Vector3(-0.08f, 0.03f, 0.17f), Vector3.one * 0.07f, material);
        Piece("eyeballRight", k.headTransform, new Vector3(0.08f, 0.03f, 0.17f), Vector3.one * 0.07f, material);
        Piece("pupilLeft", k.headTransform, new Vector3(-0.08f, 0.03f, 0.2f), Vector3.one * 0.03f, material);
        Piece("pupilRight", k.headTransform, new Vector3(0.08f, 0.03f, 0.2f), Vector3.one * 0.03f, material);
        return k;
    }

    private static Renderer Piece(string name, Transform under, Vector3 at, Vector3 size, Material material)
    {
        var go = new GameObject(name);
        go.transform.SetParent(under, false);
        go.transform.localPosition = at;
        go.transform.localScale = size;
        go.AddComponent<MeshFilter>().sharedMesh = Cube();
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = material;
        return r;
    }

    /// <summary>A unit cube mesh, shared by the kerbals' pieces.</summary>
    private static Mesh Cube()
    {
        if (cube == null) cube = PartLoader.CubeMesh();
        return cube;
    }
}

/// <summary>Stand-in for KSP's InternalModel: a crewed part's interior, where its kerbals sit; it keeps to the part's pose.</summary>
public partial class InternalModel : MonoBehaviour
{
    public Part part;

    internal static InternalModel Create(Part part)
    {
        var go = new GameObject(part.name + " interior");
        go.transform.SetPositionAndRotation(part.transform.position, part.transform.rotation);
        var im = go.AddComponent<InternalModel>();
        im.part = part;
        return im;
    }

    private void LateUpdate()
    {
        if (part == null)
        {
            Destroy(gameObject);
            return;
        }
        transform.SetPositionAndRotation(part.transform.position, part.transform.rotation);
    }
}

/// <summary>Stand-in for KSP's KerbalEVA: the module of a kerbal's EVA part.</summary>
public partial class KerbalEVA : PartModule
{
}
