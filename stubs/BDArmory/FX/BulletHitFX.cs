// Stand-in for BDArmory's BulletHitFX: the short-lived hit effect left where a shot or a beam strikes (nothing is drawn).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace BDArmory.FX
{
    public partial class BulletHitFX : MonoBehaviour
    {
        private float until;

        /// <summary>Leaves a hit effect at the position, facing along the normal, for a third of a second.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreateBulletHit(Part hitPart, Vector3 position, Vector3 normalDirection)
        {
            var go = new GameObject("BulletHitFX");
            go.transform.position = position;
            if (normalDirection != Vector3.zero) go.transform.rotation = Quaternion.LookRotation(normalDirection);
            if (hitPart != null) go.transform.SetParent(hitPart.transform, true);
            go.AddComponent<BulletHitFX>().until = Time.time + 0.33f;
        }

        private void Update()
        {
            if (Time.time > until) Destroy(gameObject);
        }
    }
}
