// Stand-in for BDArmory's MissileBase: a missile's launch state, what it aims at, and the guidance that keeps that up to date.
using System.Runtime.CompilerServices;
using BDArmory.Radar;
using BDArmory.Targeting;
using UnityEngine;

namespace BDArmory.Weapons.Missiles
{
    public abstract partial class MissileBase : EngageableWeapon
    {
        public enum TargetingModes { None, Radar, Heat, Laser, Gps, AntiRad, Inertial }

        /// <summary>none, radar, heat, laser, gps, antirad or inertial</summary>
        [KSPField] public string targetingType = "none";
        /// <summary>Seconds the missile falls free after launch before its motor lights.</summary>
        [KSPField(isPersistant = true)] public float dropTime = 0.5f;

        public bool HasFired { get; set; }
        public Vessel SourceVessel { get; set; }
        public Vector3 TargetPosition { get; set; }
        public Vector3 TargetVelocity { get; set; }
        public bool TargetAcquired { get; set; }
        public bool HasExploded { get; set; }
        public bool FuseFailed { get; set; }
        public TargetingModes TargetingMode { get; set; }
        public float TimeFired = -1f;
        /// <summary>Latitude, longitude and altitude of a GPS target.</summary>
        public Vector3d targetGPSCoords;

        private TargetInfo _targetVessel;
        /// <summary>The vessel the missile was fired at; one that is gone reads as none.</summary>
        public TargetInfo targetVessel
        {
            get
            {
                if (_targetVessel != null && _targetVessel.Vessel == null) _targetVessel = null;
                return _targetVessel;
            }
            set { _targetVessel = value; }
        }

        public override void OnStart(StartState state)
        {
            switch (targetingType)
            {
                case "radar": TargetingMode = TargetingModes.Radar; break;
                case "heat": TargetingMode = TargetingModes.Heat; break;
                case "laser": TargetingMode = TargetingModes.Laser; break;
                case "gps": TargetingMode = TargetingModes.Gps; break;
                case "antirad": TargetingMode = TargetingModes.AntiRad; break;
                case "inertial": TargetingMode = TargetingModes.Inertial; break;
                default: TargetingMode = TargetingModes.None; break;
            }
            if (HighLogic.LoadedSceneIsFlight) RadarWarningReceiver.OnRadarPing += ReceiveRadarPing;
        }

        private void OnDestroy()
        {
            RadarWarningReceiver.OnRadarPing -= ReceiveRadarPing;
        }

        public abstract void Detonate();

        /// <summary>Each step: a GPS missile aims at its coordinates; one with a sensor (radar, heat, laser, inertial) at the
        /// vessel it was fired at, while it has one. An anti-radiation missile aims at the last radar it heard (ReceiveRadarPing),
        /// and one with none keeps the TargetPosition it was given.</summary>
        protected void UpdateGuidance()
        {
            if (TargetingMode == TargetingModes.None || TargetingMode == TargetingModes.AntiRad) return;
            if (TargetingMode == TargetingModes.Gps)
            {
                if (TargetAcquired && targetGPSCoords != Vector3d.zero)
                    TargetPosition = vessel.mainBody.GetWorldSurfacePosition(targetGPSCoords.x, targetGPSCoords.y, targetGPSCoords.z);
                return;
            }
            TargetInfo target = targetVessel;
            if (target == null) return;
            TargetPosition = target.Vessel.CoM;
            TargetVelocity = target.Vessel.rb_velocity;
            TargetAcquired = true;
        }

        /// <summary>A radar's sweep has reached the vessel v: an anti-radiation missile in flight on it homes on the source.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void ReceiveRadarPing(Vessel v, Vector3 source, RadarWarningReceiver.RWRThreatTypes type, float persistTime, Vessel vSource)
        {
            if (!HasFired || v != vessel || TargetingMode != TargetingModes.AntiRad) return;
            TargetPosition = source;
            TargetVelocity = vSource != null ? vSource.rb_velocity : Vector3.zero;
            TargetAcquired = true;
        }
    }
}
