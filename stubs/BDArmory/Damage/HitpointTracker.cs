// Stand-in for BDArmory's HitpointTracker: a part's hitpoints and armour; damage lowers them, and a part at zero explodes.
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace BDArmory.Damage
{
    public partial class HitpointTracker : PartModule
    {
        [KSPField(isPersistant = true, guiActive = true, guiName = "Hitpoints")]
        public float Hitpoints = -1f;
        /// <summary>Full hitpoints; unset, 1000 per tonne of the part's mass, from 100 to 5000.</summary>
        [KSPField(isPersistant = true)]
        public float maxHitPoints = -1f;
        /// <summary>Armour thickness in mm; unset, 10.</summary>
        [KSPField(isPersistant = true, guiActive = true, guiName = "Armor")]
        public float Armor = -1f;

        private bool destroyed;

        public override void OnStart(StartState state)
        {
            Fill();
        }

        private void Fill()
        {
            if (maxHitPoints <= 0f) maxHitPoints = Mathf.Round(Mathf.Clamp(part.mass * 1000f, 100f, 5000f));
            if (Hitpoints < 0f) Hitpoints = maxHitPoints;
            if (Armor < 0f) Armor = 10f;
        }

        /// <summary>Takes the damage off the hitpoints (a negative amount repairs, past full only with overcharge);
        /// at zero the part explodes.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddDamage(float partdamage, bool overcharge = false)
        {
            if (destroyed) return;
            Fill();
            Hitpoints -= partdamage;
            if (!overcharge) Hitpoints = Mathf.Min(Hitpoints, maxHitPoints);
            if (Hitpoints <= 0f) DestroyPart();
        }

        /// <summary>Wears the armour: here a plain thickness, thinned by one mm per kilogramme taken off.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReduceArmor(float massToReduce)
        {
            Fill();
            Armor = Mathf.Max(0f, Armor - massToReduce);
        }

        /// <summary>Damage to a kerbal on EVA, whose part this tracker is on; at zero the kerbal is killed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddDamageToKerbal(KerbalEVA kerbal, float damage)
        {
            if (destroyed || kerbal == null) return;
            Fill();
            Hitpoints -= damage;
            if (Hitpoints <= 0f) DestroyPart();
        }

        // The part explodes after this physics step, not inside the caller's damage loop (which may be walking the
        // vessel's parts).
        private void DestroyPart()
        {
            destroyed = true;
            Hitpoints = 0f;
            Debug.Log($"[BDArmory.HitpointTracker]: {part.partInfo?.title ?? part.name} on {(vessel != null ? vessel.vesselName : "no vessel")} is destroyed.");
            StartCoroutine(Explode());
        }

        private IEnumerator Explode()
        {
            yield return new WaitForFixedUpdate();
            part.explode();
        }
    }
}
