// Stand-in for BDArmory's booster decoupling: when its boost ends a missile lets go of its booster models.
using UnityEngine;

namespace BDArmory.Weapons.Missiles
{
    public partial class MissileLauncher
    {
        /// <summary>Whether the booster models come off when the boost ends.</summary>
        [KSPField] public bool decoupleBoosters;
        /// <summary>The name of the booster model transforms.</summary>
        [KSPField] public string boostTransformName = "";

        private bool boostersDropped;

        /// <summary>Once: each booster model leaves the part with a rigidbody of its own, moving as the missile moved.</summary>
        private void DropBoosters()
        {
            if (boostersDropped || !decoupleBoosters || string.IsNullOrEmpty(boostTransformName)) return;
            boostersDropped = true;
            foreach (Transform t in part.FindModelTransforms(boostTransformName))
            {
                t.SetParent(null, true);
                Rigidbody rb = t.gameObject.AddComponent<Rigidbody>();
                rb.mass = 0.1f;
                rb.velocity = part.Rigidbody.velocity;
            }
        }
    }
}
