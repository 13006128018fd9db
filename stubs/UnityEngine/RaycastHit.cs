// Stand-in for Unity's RaycastHit: where a physics query struck a collider.
namespace UnityEngine
{
    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }

        public Vector3 normal { get; set; }

        public float distance { get; set; }

        public int triangleIndex { get; internal set; }

        public Collider collider { get; internal set; }

        /// <summary>The struck body's transform when the collider has a rigidbody, else the collider's.</summary>
        public Transform transform
        {
            get
            {
                Rigidbody rb = rigidbody;
                if (rb != null) return rb.transform;
                return collider != null ? collider.transform : null;
            }
        }

        public Rigidbody rigidbody { get { return collider != null ? collider.attachedRigidbody : null; } }
    }
}
