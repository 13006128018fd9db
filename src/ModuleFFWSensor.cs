using System.Collections.Generic;
using UnityEngine;
using FarFutureWeaponry.Core;

namespace FarFutureWeaponry {

    // A missile seeker head. FFW missiles with its kind of tracking can only lock on when fired from a craft carrying one.
    // It looks for a target five times a second while it has power, and turns its pivot and aim transforms toward what it sees.
    // With a targeting camera on the part switched on, the camera is told to follow the target instead.

    public class ModuleFFWSensor : PartModule {

        [KSPField] public string  tracker = "optical";            // tracking kind, read by Core.Tracking.Parse
        [KSPField] public float ecPerSecond = 0.5f;
        [KSPField] public string  pivotTransform = "";            // transform name: yaws toward the target while tracking
        [KSPField] public float gimbalLimit = 180f;               // pivot slew off its rest forward while tracking, in degrees (180 = anywhere, the whole circle)
        [KSPField] public float traverseRate = 180f;              // pivot slew speed, degrees per second
        [KSPField] public string  spinTransform = "";             // a rotor that only turns
        [KSPField] public float spinRate = 60f;                   // degrees per second
        [KSPField] public string  aimTransform = "";              // transform that points at the target
        [KSPField] public float aimLimit = 100f;                  // off its parent's forward, in degrees
        // The sensor's light: each emissive material on the part is set from its state.
        [KSPField] public string glowColor = "";                  // Rgba.Parse form, e.g. "230,245,205,0"
        [KSPField] public float idleGlow = 0.25f;
        [KSPField] public float seeingGlow = 1.0f;
        [KSPField] public float pulseRate = 0.4f;                 // breathes while standing by, faster once it sees something
        [KSPField] public float pulseDepth = 0.35f;               // fraction taken out at the bottom of the breath
        // Optional: a transform that swells a little with the breath.
        [KSPField] public string pulseTransform = "";             // transform name
        [KSPField] public float pulseScale = 0.04f;               // fraction added at the top of the breath, times how lit it is

        [KSPField(guiActive = true, guiActiveEditor = false, guiName = "Sensor")]
        public string status = "";

        private TrackerKind kind;
        private Transform pivot;               // pivotTransform: yaws toward the target
        private Transform spin;                // spinTransform
        private Transform aim;                 // aimTransform: what points at the target
        private Quaternion pivotRest;
        private PartModule tgp;                // a BDTargetingCamera among its modules, if there is one
        private Vessel followed;               // what the camera is told to follow
        private float nextFollow;              // so it's told once, not every tick behind the motors
        private readonly List<Material> glowMats = new List<Material>();   // the emissive meshes it moves; on their own material instances, the state does not bleed into the catalog asset
        private Vector3 swellRest;             // the plate's own scale to breathe around
        private Transform swell;               // pulseTransform: the lamp mesh that breathes with it
        private Color glow;                    // the colour from glowColor
        private float glowLevel;               // it eases toward its target, so losing and finding the target does not snap
        private Vessel target;
        private bool seeing;
        private float nextLook;

        private bool powered = true;

        private static readonly int EmissiveId = Shader.PropertyToID("_EmissiveColor");

        // Every sensor in flight, so a missile can ask whether its vessel carries one.
        private static readonly List<ModuleFFWSensor> all = new List<ModuleFFWSensor>();
        /// <summary>
        /// True only for a sensor on that exact vessel, of the same tracking kind, powered on its
        /// last tick, on a part that is not dead. A null vessel is always false.
        /// </summary>
        public static bool Has(Vessel v, TrackerKind k) {
            if (v == null) return false;
            foreach (var s in all)
                if (s != null && s.vessel == v && s.kind == k && s.powered && s.part.State != PartStates.DEAD) return true;
            return false;
        }

        public override void OnStart(StartState state) {
            kind = Tracking.Parse(tracker);
            status = Tracking.Name(kind) + ", standing by";
            if (!string.IsNullOrEmpty(pivotTransform)) pivot = part.FindModelTransform(pivotTransform);
            if (pivot != null) pivotRest = pivot.localRotation;
            if (!string.IsNullOrEmpty(spinTransform)) spin = part.FindModelTransform(spinTransform);
            if (!string.IsNullOrEmpty(aimTransform)) aim = part.FindModelTransform(aimTransform);
            if (HighLogic.LoadedSceneIsFlight) {
                Bda.Init();
                tgp = Bda.FindTargetingCamera(part);
            }
            if (!string.IsNullOrEmpty(pulseTransform)) swell = part.FindModelTransform(pulseTransform);
            if (swell != null) swellRest = swell.localScale;
            if (!string.IsNullOrEmpty(glowColor)) {
                glow = Visuals.ToColor(Rgba.Parse(glowColor, new Rgba(0.4f, 1.0f, 0.5f, 1)));
                foreach (var r in part.FindModelComponents<Renderer>())
                    foreach (var m in r.materials)
                        if (m != null && m.HasProperty(EmissiveId)) glowMats.Add(m);
                glowLevel = idleGlow;
                SetGlow(idleGlow);
            }
            // Only flight instances are registered, so an editor craft never answers Has.
            // OnDestroy takes the entry out again.
            if (HighLogic.LoadedSceneIsFlight) all.Add(this);
        }

        private void OnDestroy() {
            // The list is static and outlives the scene, so a destroyed module has to leave it
            // here.
            all.Remove(this);
            foreach (var m in glowMats)
                if (m != null) Destroy(m);
        }

        private void SetGlow(float k) {
            // Multiplying a Color scales its alpha too, so alpha is put back to 1 and only the
            // brightness changes.
            var c = glow * k; c.a = 1;
            foreach (var m in glowMats)
                if (m != null) m.SetColor(EmissiveId, c);
        }

        // The plate breathes while it's on: faster, and the mesh underneath swells with it, while it's seeing something.
        private void Pulse() {
            bool flight = HighLogic.LoadedSceneIsFlight;
            if (glowMats.Count == 0 && swell == null) return;
            // In the editor it always rests at idleGlow. In flight it goes dark without power and
            // rises to seeingGlow while it sees something.
            float target = flight && !powered ? 0 : flight && seeing ? seeingGlow : idleGlow;
            // It moves 0.8 per second, so going from idle 0.25 up to 1.0 takes about 0.94 s.
            glowLevel = Mathf.MoveTowards(glowLevel, target, Time.deltaTime * 0.8f);
            // Seeing doubles the breath: 0.4 Hz becomes 0.8 Hz.
            float rate = pulseRate * (flight && seeing ? 2f : 1f);
            float b = Mathf.Sin(Time.time * 2 * Mathf.PI * rate);          // -1..1
            if (glowMats.Count > 0)
                SetGlow(glowLevel * (1 - pulseDepth + pulseDepth * (0.5f + 0.5f * b)));
            // b runs from -1 to 1, so the mesh shrinks as well as swells around its rest scale.
            // The swell is full from glowLevel 0.5 up and nothing when dark. With pulseScale 0.04
            // it runs 0.96 to 1.04.
            if (swell != null) swell.localScale = swellRest * (1 + pulseScale * b * Mathf.Clamp01(glowLevel * 2));
        }

        public override string GetInfo() {
            string how;
            // kind is only set in OnStart, so the field is parsed again here.
            switch (Tracking.Parse(tracker)) {
                case TrackerKind.Optical:        how = "Optical tracking: sees the target out to 20 km unless it's cloaked. The camera turns to follow it."; break;
                case TrackerKind.CommNet:        how = "CommNet signal tracking: follows the target's radio link, anywhere it's connected."; break;
                case TrackerKind.Consciousness:  how = "Consciousness field sensing: finds Kerbal minds within 5 km."; break;
                default:                          how = ""; break;
            }
            return $"<b>Tracking sensor.</b> {how} FFW missiles with this kind of tracking can only lock on when fired from a craft carrying one. {ecPerSecond:0.##} EC/s.";
        }

        // ---------------------------------------------------------------- the watch loop

        public void FixedUpdate() {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null) return;
            if (ecPerSecond > 0) {
                double need = ecPerSecond * TimeWarp.fixedDeltaTime;
                // Each tick draws its share of the rate: 0.5 EC/s at a 0.02 s step is 0.01 EC. The
                // 0.99 allows for rounding in what comes back. With ecPerSecond at 0 or below
                // nothing is drawn and powered keeps its last value, which is true from the start.
                powered = part.RequestResource(PartResourceLibrary.ElectricityHashcode, need, ResourceFlowMode.ALL_VESSEL) >= need * 0.99;
            }
            string name = Tracking.Name(kind);
            // This runs every tick, ahead of the 0.2 s throttle, so losing power drops the target
            // at once for LateUpdate and Has.
            if (!powered) { status = name + ": NO POWER"; target = null; seeing = false; return; }

            if (Time.time < nextLook) return;
            nextLook = Time.time + 0.2f;

            target = Targets.Choose(vessel);
            seeing = target != null && Targets.CanSee(kind, part.transform.position, target);

            if (target == null)        status = name + ": no target";
            else if (!seeing)          status = name + ": can't see " + target.vesselName;
            else                       status = string.Format("{0}: tracking {1} ({2:0.0} km)", name, target.vesselName, Vector3.Distance(part.transform.position, Targets.Position(target)) / 1000f);
        }

        // ---------------------------------------------------------------- point at it, if there's somewhere to point

        private void LateUpdate() {
            // This runs before the flight check, so the light breathes in the editor too.
            Pulse();
            if (!HighLogic.LoadedSceneIsFlight || vessel == null) return;
            if (spin != null && powered) spin.Rotate(Vector3.up, spinRate * Time.deltaTime, Space.Self);

            // With a targeting camera switched on, the camera is driven instead of the pivot.
            if (Bda.CameraEnabled(tgp)) { DriveCamera(); return; }

            // Clearing this means that when the camera is switched back on, the next DriveCamera
            // sees a new target and tells it straight away.
            followed = null;                                    // left in the pilot's hands, and not taken back

            if (pivot == null) return;                          // no pivot transform on this model

            // A pivot with no parent turns relative to the part itself.
            Transform mount = pivot.parent != null ? pivot.parent : part.transform;
            var forward = mount.rotation * pivotRest;            // ship-forward if the pivot slews none
            var goal = forward;
            Vector3 aimDir = Vector3.zero;                       // what the aimTransform is pointed at; zero means none

            if (seeing && target != null) {
                var to = Targets.Position(target) - pivot.position;            // where it actually is

                // the aimTransform's parent must face within aimLimit of the target
                var outer = (aim != null) ? aim.parent : null;
                // With no aim transform, or one with no parent, this always passes. When it fails,
                // the aim lies back along its parent while the pivot still slews.
                bool aimOk = (aim == null || outer == null) || Vector3.Angle(outer.forward, to) <= aimLimit;

                // pivotTransform slews in yaw only, within gimbalLimit of its rest forward.
                var flat = Vector3.ProjectOnPlane(to, mount.up);
                // A target less than 1 m off the mount's up axis gives no usable yaw, so the pivot
                // stays at rest. Vector3.Angle never exceeds 180, so a gimbalLimit of 180 lets
                // through any direction.
                if (flat.sqrMagnitude > 1f && Vector3.Angle(forward * Vector3.forward, flat) <= gimbalLimit)
                    goal = Quaternion.LookRotation(flat, mount.up);

                if (aimOk && aim != null) aimDir = Targets.Position(target) - aim.position;   // where to point, whether the pivot can get there or not
            }

            // The turn per frame is capped: 180°/s at 60 fps is 3° a frame.
            pivot.rotation = Quaternion.RotateTowards(pivot.rotation, goal, traverseRate * Time.deltaTime);

            // Then the aimTransform points at the target from wherever the pivot ended up, or back along its parent.
            if (aim == null || aim.parent == null) return;
            // The up hint built from pivot.right keeps the aim's roll tied to the pivot. Under 1
            // m, or with no direction, it returns to its parent's rotation.
            Quaternion wish = aimDir.sqrMagnitude > 1f ? Quaternion.LookRotation(aimDir, Vector3.Cross(aimDir, pivot.right)) : aim.parent.rotation;
            aim.rotation = Quaternion.RotateTowards(aim.rotation, wish, traverseRate * Time.deltaTime);
        }

        // Has the targeting camera follow the target while the sensor sees it, telling it again at most once a second.
        private void DriveCamera() {
            // The camera is told to stop only once, when the target is lost, and not on every
            // frame after.
            if (!seeing || target == null) { if (followed != null) { Bda.CameraStopFollowing(tgp); followed = null; } return; }

            // The pilot is shown what the sensor is holding.
            if (vessel.isActiveVessel) CameraHighlight.Mark(target);

            if (!Bda.CameraCanFollow) return;
            // A new target clears the one-second wait, so switching targets is immediate.
            if (target != followed) nextFollow = 0;
            // Nothing is sent while the camera already holds this target or is still slewing.
            if (Bda.CameraLockedVessel(tgp) == target || Bda.CameraSlewing(tgp) || Time.time < nextFollow) return;
            Bda.CameraFollow(tgp, target);
            followed = target;
            nextFollow = Time.time + 1f;
        }
    }
}
