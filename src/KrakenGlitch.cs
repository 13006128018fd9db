/*
 * Runs a timed glitch on one vessel through a stage counter. Start sizes the effect from the hit
 * point and makes a hidden host object holding one Item per part. FixedUpdate waits out the delay,
 * protects the parts, shakes them for the glitch time, tears some off and reshapes the rest once,
 * lets the vessel settle, then releases the parts and destroys the host. While the parts are
 * protected they sit in a static set shared by every instance, which Invincible reads. Update
 * drives each part's ghost overlay from the current stage.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FarFutureWeaponry
{
    /// <summary>
    /// The K.R.A.K.E.N.: a vessel seized by the glitch. Its parts shake, a share of them is torn off, and the
    /// survivors are all bent up differently: each is turned a few degrees about its own joint, the whole tree
    /// is moved at once, its joints are rebuilt in the new shape and held unbreakable while it settles.
    /// </summary>
    internal sealed class KrakenGlitch : MonoBehaviour
    {
        /// <summary>
        /// Per-part state. Crash, BreakF and BreakT hold the values Protect overrides so that
        /// Release can put them back. BreakF and BreakT are indexed like the attach joint's joints
        /// list.
        /// </summary>
        private sealed class Item
        {
            public Part P;
            /// <summary>
            /// Falloff from the hit point, 1 at the nearest part down to 0.35 at the farthest. It
            /// scales every jitter, push, ghost strength, bend angle and shift for this part.
            /// </summary>
            public float S;
            public float[] BreakF, BreakT;
            public float Crash;
            public Vector3 Push;
            /// <summary>
            /// Time of the next re-roll of the jitter and push targets. It starts at 0, so the
            /// first Shake rolls at once.
            /// </summary>
            public float NextKick;

            // The visual model is shaken about its own pivot.
            public Transform Model;
            /// <summary>
            /// Rest local pose of the model, captured in Protect and put back by Unshake.
            /// </summary>
            public Vector3 ModelPos;
            public Quaternion ModelRot;
            /// <summary>
            /// The current jitter eases toward its target, and the target is re-rolled at each
            /// kick.
            /// </summary>
            public Vector3 JitPos, JitRot, JitPosTo, JitRotTo;
            public PartOverlay Ghost;
            /// <summary>
            /// Ghost strength comes from S, and Size also feeds the shader's seed. Size is only set
            /// when the glitch shader exists.
            /// </summary>
            public float Size;
        }

        /// <summary>
        /// Static, so the damage patches are installed at most once however many glitches start.
        /// </summary>
        private static bool patched;
        /// <summary>
        /// Shared by all instances. Protect adds parts, and both Release and OnDestroy remove them.
        /// </summary>
        private static readonly HashSet<Part> invincible = new HashSet<Part>();

        public static bool Invincible(Part p)
        {
            return p != null && invincible.Count > 0 && invincible.Contains(p);
        }

        /// <summary>
        /// The at argument is the world-space hit point. Share is the fraction of all parts to tear
        /// off, angle is the bend in degrees per axis, and shift is the maximum offset per axis. A
        /// packed vessel is ignored.
        /// </summary>
        public static void Start(Vessel v, Vector3 at, float delay, float seconds, float share, float angle, float shift)
        {
            if (v == null || v.packed)
                return;

            if (!patched)
            {
                patched = true;
                Chrono.InstallDamagePatches(Bda.FindType("BDArmory.Damage.HitpointTracker"));
            }

            var go = new GameObject("FFW K.R.A.K.E.N.");
            var k = go.AddComponent<KrakenGlitch>();
            k.vessel = v;
            k.start = Time.time;
            k.delay = delay;
            k.glitchSeconds = seconds;
            k.detachShare = share;
            k.maxAngle = angle;
            k.maxShift = shift;

            // Sized to the vessel.
            float maxD = 1f;
            // maxD starts at 1, so d / maxD never divides by zero. A hit right on a tiny craft
            // still keeps S near 1.
            foreach (var p in v.parts)
                if (p != null)
                    maxD = Mathf.Max(maxD, Vector3.Distance(p.transform.position, at));

            foreach (var p in v.parts)
            {
                if (p == null)
                    continue;
                float d = Vector3.Distance(p.transform.position, at);
                // Example: parts at 0, 5 and 10 m from the hit give maxD 10 and S of 1, 0.675 and
                // 0.35.
                var it = new Item { P = p, S = Mathf.Lerp(1f, 0.35f, d / maxD) };

                if (FfwShaders.Glitch != null)
                {
                    // A ghost of every part, drawn over it.
                    it.Ghost = new PartOverlay(p, FfwShaders.Glitch, "FFW kraken ghosts", true);
                    // A part with nothing to draw keeps no overlay, so Update and OnDestroy skip
                    // it.
                    if (it.Ghost.Empty)
                    {
                        it.Ghost.Destroy();
                        it.Ghost = null;
                    }
                    // Example: renderer extents of magnitude 2 give 0.24. The result is clamped to
                    // 0.05–0.4.
                    it.Size = Mathf.Clamp(PartGeometryUtil.GetPartRendererBound(p).extents.magnitude * 0.12f, 0.05f, 0.4f);
                }
                k.items.Add(it);
            }

            k.seed = Random.value * 100f;
            Log.Info(v.vesselName + ": K.R.A.K.E.N. (" + k.items.Count + " parts).");
        }

        private readonly List<Item> items = new List<Item>();
        private float seed;
        private Vessel vessel;
        private float start, delay, glitchSeconds, detachShare, maxAngle, maxShift;
        private int stage;
        private float settleUntil;
        private const float SettleSeconds = 2f;
        private static readonly int GlitchId = Shader.PropertyToID("_Glitch");

        /// <summary>
        /// Runs once, when the delay ends. It makes each part crash-proof, saves its joint limits
        /// and sets them to infinity, drops autostruts, and finds the visual model to shake.
        /// </summary>
        private void Protect()
        {
            foreach (var it in items)
            {
                var p = it.P;
                if (p == null)
                    continue;
                invincible.Add(p);

                it.Crash = p.crashTolerance;
                p.crashTolerance = 1e9f;

                // The break limits are saved per joint index. Release reads them back when a joint
                // was not rebuilt.
                var joints = p.attachJoint != null ? p.attachJoint.joints : null;
                if (joints != null)
                {
                    it.BreakF = new float[joints.Count];
                    it.BreakT = new float[joints.Count];
                    for (int i = 0; i < joints.Count; i++)
                    {
                        if (joints[i] == null)
                            continue;
                        it.BreakF[i] = joints[i].breakForce;
                        it.BreakT[i] = joints[i].breakTorque;
                        joints[i].breakForce = joints[i].breakTorque = float.PositiveInfinity;
                    }
                }

                // Autostruts stay off until Rejoin or Release cycles them again.
                p.ReleaseAutoStruts();

                // The model is looked up by child name. A part without one is only pushed, never
                // visibly jittered.
                it.Model = p.partTransform != null ? p.partTransform.Find("model") : null;
                if (it.Model != null)
                {
                    it.ModelPos = it.Model.localPosition;
                    it.ModelRot = it.Model.localRotation;
                }
            }

            // The screen effect plays only when the glitch hits the craft the player is flying.
            if (vessel == FlightGlobals.ActiveVessel)
                ScreenGlitch.Play(glitchSeconds, 0.7f, true);
        }

        /// <summary>
        /// Stages are 0 waiting, 1 shaking, 2 settling and 3 done. Stage 0 falls through into stage
        /// 1 on the same step. Example: a delay of 1 and 3 seconds of glitch shake from 1 s to 4 s,
        /// twist on the first step at or after 4 s, and release at about 6 s.
        /// </summary>
        private void FixedUpdate()
        {
            float e = Time.time - start;

            if (stage == 0)
            {
                if (e < delay)
                    return;
                stage = 1;
                Protect();
            }

            if (stage == 1)
            {
                if (e < delay + glitchSeconds)
                {
                    Shake();
                    return;
                }
                Twist();
                stage = 2;
                settleUntil = Time.time + SettleSeconds;
                return;
            }

            // Stage 3 is set before Destroy, so OnDestroy does not call Release a second time.
            if (stage == 2 && Time.time >= settleUntil)
            {
                Release();
                stage = 3;
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Each part re-rolls its targets every 0.05–0.2 s. In between it eases toward them and
        /// keeps receiving the same push on every physics step.
        /// </summary>
        private void Shake()
        {
            float now = Time.time;
            foreach (var it in items)
            {
                var p = it.P;
                if (p == null)
                    continue;

                if (now >= it.NextKick)
                {
                    it.NextKick = now + Random.Range(0.05f, 0.2f);
                    // Example: extents of 4 give 0.25 × 4 = 1, capped at 0.6. At S 0.35 that
                    // becomes at most 0.21 of positional jitter.
                    float size = Mathf.Max(0.3f, PartGeometryUtil.GetPartRendererBound(p).extents.magnitude);
                    it.JitPosTo = Random.insideUnitSphere * Mathf.Min(0.6f, 0.25f * size) * it.S;
                    it.JitRotTo = Random.insideUnitSphere * 45f * it.S;
                    it.Push = Random.onUnitSphere * Random.Range(2f, 6f) * it.S;
                }

                // Moving halfway each step covers 87.5% of the gap in three steps.
                it.JitPos = Vector3.Lerp(it.JitPos, it.JitPosTo, 0.5f);
                it.JitRot = Vector3.Lerp(it.JitRot, it.JitRotTo, 0.5f);

                if (it.Model != null)
                {
                    // Only the visual model jitters. The rigidbody is moved solely by the push
                    // below.
                    it.Model.localPosition = it.ModelPos + it.JitPos;
                    it.Model.localRotation = Quaternion.Euler(it.JitRot) * it.ModelRot;
                }

                if (p.Rigidbody != null)
                    p.Rigidbody.AddForce(it.Push, ForceMode.Acceleration);
            }
        }

        private void Unshake()
        {
            foreach (var it in items)
            {
                if (it.Model != null)
                {
                    it.Model.localPosition = it.ModelPos;
                    it.Model.localRotation = it.ModelRot;
                }
            }
        }

        /// <summary>
        /// Only parts with a parent can be torn off, so the root stays. The count comes from all
        /// items, including the root. Example: 10 parts at share 0.25 give RoundToInt(2.5) = 2,
        /// because Mathf rounds halves to even. Fewer are taken if there are not enough candidates.
        /// </summary>
        private void Twist()
        {
            // 1) A few parts come off and are flung away from the centre of mass.
            var candidates = new List<Item>();
            foreach (var it in items)
                if (it.P != null && it.P.parent != null)
                    candidates.Add(it);

            int count = Mathf.RoundToInt(items.Count * detachShare);
            var gone = new HashSet<Item>();
            for (int i = 0; i < count && candidates.Count > 0; i++)
            {
                int idx = Random.Range(0, candidates.Count);
                gone.Add(candidates[idx]);
                candidates.RemoveAt(idx);
            }

            // The model offsets are cleared first, so neither flung nor reshaped parts keep their
            // last jitter.
            Unshake();

            Vector3 com = vessel != null ? vessel.CoM : Vector3.zero;
            foreach (var it in gone)
            {
                var p = it.P;
                // A part destroyed or left without a parent since the pick is skipped.
                if (p == null || p.parent == null)
                    continue;
                p.decouple(0f);
                if (p.Rigidbody != null)
                {
                    Vector3 dir = (p.transform.position - com).normalized;
                    // A velocity change of 15–45 outward from the centre of mass, tilted by a
                    // random spread of up to 0.7, plus a random spin.
                    p.Rigidbody.AddForce((dir + Random.insideUnitSphere * 0.7f).normalized * Random.Range(15f, 45f), ForceMode.VelocityChange);
                    p.Rigidbody.AddTorque(Random.onUnitSphere * Random.Range(2f, 6f), ForceMode.VelocityChange);
                }
            }

            // 2) The rest are bent out of shape.
            int bent = Reshape(candidates);
            // Only the leftover candidates are bent. The torn-off parts were removed from that
            // list when picked.
            Log.Info("K.R.A.K.E.N.: " + gone.Count + " part(s) torn off, " + bent + " bent out of shape.");
        }

        /// <summary>
        /// Parts are grouped by vessel because decoupling may have split the craft. Each vessel's
        /// whole tree is moved, but only parts from bend get their own random turn. Returns how
        /// many were bent.
        /// </summary>
        private int Reshape(List<Item> bend)
        {
            var bendItems = new Dictionary<Part, Item>();
            foreach (var it in bend)
                if (it.P != null)
                    bendItems[it.P] = it;

            var vessels = new HashSet<Vessel>();
            foreach (var it in bend)
                if (it.P != null && it.P.vessel != null)
                    vessels.Add(it.P.vessel);

            int bent = 0;

            foreach (var v in vessels)
            {
                if (v == null || v.rootPart == null)
                    continue;

                // Parents before children, so every part is carried along by its parent's new pose.
                var order = new List<Part>();
                var queue = new Queue<Part>();
                queue.Enqueue(v.rootPart);
                while (queue.Count > 0)
                {
                    var p = queue.Dequeue();
                    if (p == null)
                        continue;
                    order.Add(p);
                    // Children that now belong to another vessel are left out of this tree.
                    foreach (var c in p.children)
                        if (c != null && c.vessel == v)
                            queue.Enqueue(c);
                }

                var pos = new Dictionary<Part, Vector3>();
                var rot = new Dictionary<Part, Quaternion>();
                var jointW = new Dictionary<Part, Vector3>();
                var newPos = new Dictionary<Part, Vector3>();
                var newRot = new Dictionary<Part, Quaternion>();
                foreach (var p in order)
                {
                    pos[p] = p.transform.position;
                    rot[p] = p.transform.rotation;
                    var j = p.attachJoint != null ? p.attachJoint.Joint : null;
                    // World position of the attach joint's anchor, used as the hinge. Without a
                    // joint, the hinge falls back to the part's centre.
                    jointW[p] = j != null ? j.transform.TransformPoint(j.anchor) : p.transform.position;
                }

                // Every moved part gets the root's velocity and no spin, so the bent craft keeps
                // moving as one body.
                Vector3 velocity = v.rootPart.Rigidbody != null ? v.rootPart.Rigidbody.velocity : Vector3.zero;

                foreach (var p in order)
                {
                    var parent = p.parent;

                    // The root, or any part whose parent was not placed, keeps its pose and
                    // anchors the rest.
                    if (parent == null || !newPos.ContainsKey(parent))
                    {
                        newPos[p] = pos[p];
                        newRot[p] = rot[p];
                        continue;
                    }

                    // The parent's change of pose carries the part and its joint anchor along.
                    var delta = newRot[parent] * Quaternion.Inverse(rot[parent]);
                    var move = newPos[parent] + delta * (pos[p] - pos[parent]);
                    var turn = delta * rot[p];
                    var hinge = newPos[parent] + delta * (jointW[p] - pos[parent]);

                    Item it;
                    // A docking port, or a part attached to one, is only carried along and never
                    // bent.
                    if (bendItems.TryGetValue(p, out it) && !Docked(p))
                    {
                        // A part bends where it is attached instead of swinging about its own middle.
                        float ang = maxAngle * it.S;
                        float shift = maxShift * it.S;
                        var d = Quaternion.Euler(
                            Random.Range(-ang, ang),
                            Random.Range(-ang, ang),
                            Random.Range(-ang, ang));

                        move = hinge + d * (move - hinge)
                                      + new Vector3(Random.Range(-shift, shift), Random.Range(-shift, shift), Random.Range(-shift, shift));
                        turn = d * turn;
                        ++bent;
                    }

                    newPos[p] = move;
                    newRot[p] = turn;
                }

                // Poses are applied only after all have been computed, because the computation
                // reads the snapshot taken before any move.
                foreach (var p in order)
                {
                    p.transform.SetPositionAndRotation(newPos[p], newRot[p]);
                    if (p.Rigidbody != null)
                    {
                        p.Rigidbody.position = newPos[p];
                        p.Rigidbody.rotation = newRot[p];
                        p.Rigidbody.velocity = velocity;
                        p.Rigidbody.angularVelocity = Vector3.zero;
                    }
                }

                // Syncing transforms to physics first lets Rejoin build joints against the new
                // positions.
                Physics.SyncTransforms();
                Rejoin(v, order);
            }

            return bent;
        }

        /// <summary>
        /// True when the part or its parent carries a docking node.
        /// </summary>
        private static bool Docked(Part p)
        {
            return p.FindModuleImplementing<ModuleDockingNode>() != null
                || (p.parent != null && p.parent.FindModuleImplementing<ModuleDockingNode>() != null);
        }

        private void Rejoin(Vessel v, List<Part> order)
        {
            // Joints that are rebuilt here or belong to docking ports are left alone by the reconnect below.
            var keep = new HashSet<Joint>();

            foreach (var p in order)
            {
                if (p == null || p.parent == null || p.attachJoint == null)
                    continue;

                if (Docked(p))
                {
                    foreach (var j in p.attachJoint.joints)
                        if (j != null)
                            keep.Add(j);
                    continue;
                }

                // The attach joint is rebuilt from the new pose and held unbreakable until release.
                var old = p.attachJoint;
                // The old joints are removed immediately, so they never coexist with the rebuilt
                // ones.
                foreach (var j in old.joints)
                    if (j != null)
                        DestroyImmediate(j);
                DestroyImmediate(old);
                p.attachJoint = null;
                // The new joint is built from the current, bent pose. If none results, the part is
                // left unjoined.
                p.CreateAttachJoint(p.attachMode);
                if (p.attachJoint == null)
                    continue;
                foreach (var j in p.attachJoint.joints)
                {
                    if (j == null)
                        continue;
                    j.breakForce = j.breakTorque = float.PositiveInfinity;
                    keep.Add(j);
                }
            }

            // Every attach joint still present is also kept, so the last pass touches only the
            // other joints between the vessel's bodies.
            foreach (var p in order)
                if (p != null && p.attachJoint != null)
                    foreach (var j in p.attachJoint.joints)
                        if (j != null)
                            keep.Add(j);

            var bodies = new HashSet<Rigidbody>();
            foreach (var p in order)
                if (p != null && p.Rigidbody != null)
                    bodies.Add(p.Rigidbody);

            // Any other joint between two parts of the vessel is reconnected so it takes the current poses.
            foreach (var p in order)
            {
                if (p == null)
                    continue;
                foreach (var j in p.GetComponents<Joint>())
                {
                    if (j == null || keep.Contains(j) || j.connectedBody == null || !bodies.Contains(j.connectedBody))
                        continue;
                    var body = j.connectedBody;
                    // A manual connected anchor is recomputed to where the anchor now lies.
                    // Clearing and reassigning connectedBody makes Unity set the joint up again
                    // from the current relative pose.
                    if (!j.autoConfigureConnectedAnchor)
                        j.connectedAnchor = body.transform.InverseTransformPoint(j.transform.TransformPoint(j.anchor));
                    j.connectedBody = null;
                    j.connectedBody = body;
                    var cj = j as ConfigurableJoint;
                    if (cj != null)
                    {
                        // Drive targets are zeroed so any drive treats the new pose as rest.
                        cj.targetRotation = Quaternion.identity;
                        cj.targetPosition = Vector3.zero;
                    }
                }
            }

            v.CycleAllAutoStrut();
            GameEvents.onVesselWasModified.Fire(v);
        }

        /// <summary>
        /// Restores crash tolerance. Attach joints rebuilt by Rejoin get the game's normal setting.
        /// Any other joint gets its saved limits back by index, including every joint when release
        /// happens mid-shake. The new layout is then stored as each vessel's reference pose.
        /// </summary>
        private void Release()
        {
            Unshake();

            var changed = new HashSet<Vessel>();
            foreach (var it in items)
            {
                var p = it.P;
                // The part is removed before the null check, so a destroyed part does not linger
                // in the set.
                invincible.Remove(p);
                if (p == null)
                    continue;
                p.crashTolerance = it.Crash;

                if (stage >= 2 && p.attachJoint != null && !Docked(p))
                {
                    // A rebuilt joint takes the game's usual strength.
                    p.attachJoint.SetUnbreakable(CheatOptions.UnbreakableJoints, p.rigidAttachment);
                }
                else
                {
                    var joints = p.attachJoint != null ? p.attachJoint.joints : null;
                    if (joints != null && it.BreakF != null)
                    {
                        for (int i = 0; i < joints.Count && i < it.BreakF.Length; i++)
                        {
                            if (joints[i] == null)
                                continue;
                            joints[i].breakForce = it.BreakF[i];
                            joints[i].breakTorque = it.BreakT[i];
                        }
                    }
                }

                if (p.vessel != null)
                    changed.Add(p.vessel);
            }

            // Reposition each vessel once.
            foreach (var v in changed)
            {
                if (v == null || v.rootPart == null)
                    continue;

                // Recording each part's pose relative to the root keeps the bent shape as the
                // vessel's own layout.
                foreach (var q in v.parts)
                    if (q != null)
                        q.UpdateOrgPosAndRot(v.rootPart);

                v.CycleAllAutoStrut();
            }
        }

        private void Update()
        {
            float e = Time.time - start;
            float amount;
            // Ramps to 0.6 over the delay, stays at 1 while shaking, and fades from 1 to 0 over
            // the settle. The delay is floored at 0.1, so a zero delay cannot divide by zero.
            // Example: a delay of 2 at e = 1 gives 0.3.
            if (stage == 0)
                amount = Mathf.Clamp01(e / Mathf.Max(0.1f, delay)) * 0.6f;
            else if (stage == 1)
                amount = 1f;
            else if (stage == 2)
                amount = Mathf.Clamp01((settleUntil - Time.time) / SettleSeconds);
            else
                amount = 0f;

            foreach (var it in items)
            {
                if (it.Ghost == null)
                    continue;
                // An overlay destroyed elsewhere is dropped and never touched again.
                if (it.Ghost.Destroyed)
                {
                    it.Ghost = null;
                    continue;
                }
                // The strength is scaled between half and full by S. For example, S 0.35 gives
                // 0.675 of the amount. Size shifts the seed, so ghosts of different sizes do not
                // flicker in step.
                it.Ghost.Block.SetVector(GlitchId, new Vector4(amount * (0.5f + 0.5f * it.S), seed + (it.Size * 37f), it.Size, 9f));
                it.Ghost.Apply();
            }
        }

        /// <summary>
        /// Destruction during shaking or settling still restores the parts. Stage 0 protected
        /// nothing, and stage 3 has already released. The parts leave the shared set and their
        /// ghosts are destroyed in every case.
        /// </summary>
        private void OnDestroy()
        {
            if (stage == 1 || stage == 2)
                Release();
            foreach (var it in items)
            {
                invincible.Remove(it.P);
                if (it.Ghost != null)
                    it.Ghost.Destroy();
            }
        }
    }
}
