// Stand-in for Unity's Joint and ConfigurableJoint: the settings of a link between two bodies (kept as data).
namespace UnityEngine
{
    public partial class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }

        public Vector3 anchor { get; set; }

        public Vector3 connectedAnchor { get; set; }

        public bool autoConfigureConnectedAnchor { get; set; } = true;

        public float breakForce { get; set; } = float.PositiveInfinity;

        public float breakTorque { get; set; } = float.PositiveInfinity;
    }

    public partial class ConfigurableJoint : Joint
    {
        public Quaternion targetRotation { get; set; } = Quaternion.identity;

        public Vector3 targetPosition { get; set; }
    }
}
