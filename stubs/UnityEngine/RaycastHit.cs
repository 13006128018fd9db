// Stand-in for Unity's RaycastHit: where a physics query struck a collider.
namespace UnityEngine
{
    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }

        public Vector3 normal { get; set; }

        public float distance { get; set; }

        public Collider collider { get; internal set; }
    }
}
