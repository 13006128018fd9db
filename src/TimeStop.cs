using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace FarFutureWeaponry
{
    /// <summary>Slow or stop a vessel's clock: each part's motion relative to its rest velocity is scaled by the
    /// speed factor (the parts go kinematic at zero), modules are switched off near zero, and sound, animation,
    /// particles and shader scrolling run at the same rate. Everything is restored on release.</summary>
    internal sealed class TimeStop
    {
        private readonly Dictionary<Part, Motion> parts = new Dictionary<Part, Motion>();
        private readonly List<(PartModule m, bool enabled, bool isEnabled)> modules = new List<(PartModule, bool, bool)>();
        private readonly List<(AudioSource s, float pitch)> sounds = new List<(AudioSource, float)>();
        private readonly HashSet<AudioSource> paused = new HashSet<AudioSource>();
        private readonly List<(AnimationState a, float speed)> anims = new List<(AnimationState, float)>();
        private readonly List<(Animator a, float speed)> animators = new List<(Animator, float)>();
        private readonly List<(ParticleSystem ps, float speed)> particles = new List<(ParticleSystem, float)>();
        private readonly List<(Behaviour b, bool on)> emitters = new List<(Behaviour, bool)>();

        private static readonly Dictionary<Vessel, TimeStop> holding = new Dictionary<Vessel, TimeStop>();

        private sealed class Motion
        {
            internal Vector3d U, LastRel;
            internal Vector3 Ang, LastAng;
            internal bool WasKinematic, Set;
        }
        private bool released;
        private double speed = 1;

        private double inside;

        public readonly Vessel Vessel;

        private static readonly string[] ScrollProps =
            { "_SpeedX", "_SpeedY", "_Speed", "_DetailSpeedX", "_DetailSpeedY" };
        private readonly List<Scroll> scrolls = new List<Scroll>();
        /// <summary>
        /// A material shared by several renderers is recorded once per property, so it is scaled
        /// and restored once.
        /// </summary>
        private readonly HashSet<(Material, int)> scrollSeen = new HashSet<(Material, int)>();
        private sealed class Scroll { internal Material M; internal int Id; internal float Base, Written; }

        /// <summary>Modules that keep running through a stop: the weapons' own.</summary>
        private static readonly HashSet<string> KeepRunning = new HashSet<string> { "ModuleFFWBomb", "ModuleFFWTachyonShield" };

        /// <summary>The velocity a body at the given position has at rest; motion relative to it is what a stop scales.</summary>
        public static System.Func<Vector3, Vector3d> RestVelocity;

        /// <summary>Whether the last physics frame stopped the parts (made them kinematic), so the next frame at
        /// any speed hands them back to the physics.</summary>
        private bool kinematic;

        public TimeStop(Vessel v, HashSet<Part> taken)
        {
            Vessel = v;
            // One stop per vessel: a newer stop replaces the entry, and Release removes only its
            // own.
            if (v != null) holding[v] = this;
            // Starting from the level time makes pan 1 when the stop begins, so the scroll doesn't
            // jump.
            inside = Time.timeSinceLevelLoad;

            foreach (Part p in v.parts)
            {
                // A part already claimed by another stop is skipped, so each part is scaled by
                // only one stop.
                if (p == null || !taken.Add(p)) continue;
                if (p.rb != null)
                    parts[p] = new Motion
                    {
                        U = (Vector3d)p.rb.velocity - RestVelocity(p.rb.position),
                        Ang = p.rb.angularVelocity,
                        WasKinematic = p.rb.isKinematic
                    };
                foreach (PartModule m in p.Modules)
                    if (m != null && !KeepRunning.Contains(m.GetType().Name))
                        modules.Add((m, ((Behaviour)m).enabled, m.isEnabled));
                Collect(p.transform, p);
                // the crew's effects too
                foreach (ProtoCrewMember c in p.protoModuleCrew)
                    if (c != null && c.KerbalRef != null) Collect(c.KerbalRef.transform, null);
            }
        }

        public int Parts => parts.Count;

        /// <summary>Is this vessel's clock stopped?</summary>
        public static bool Held(Vessel v)
        {
            return v != null && holding.TryGetValue(v, out TimeStop s) && s != null && !s.released;
        }

        /// <summary>Is this vessel's clock held at (nearly) zero speed?</summary>
        public static bool Stopped(Vessel v)
        {
            // The same 0.05 threshold at which the modules are switched off.
            return v != null && holding.TryGetValue(v, out TimeStop s) && s != null && !s.released && s.speed < 0.05;
        }

        /// <summary>Modules switched off by a stop, mapped to the isEnabled value to put back: a save made during
        /// a stop stores that value instead of the switched-off one.</summary>
        internal static readonly Dictionary<PartModule, bool> Suppressed = new Dictionary<PartModule, bool>();

        private static bool savePatched;
        private static bool SavePrefix(PartModule __instance, out bool __state)
        {
            __state = false;
            if (__instance != null && Suppressed.TryGetValue(__instance, out bool on) && __instance.isEnabled != on)
            {
                __state = true;
                __instance.isEnabled = on;
            }
            // Returning true lets the original Save run with the value put back.
            return true;
        }
        private static void SavePostfix(PartModule __instance, bool __state)
        {
            // __state is true only when the prefix flipped isEnabled, so flipping it again returns
            // the switched-off value that the stop still needs.
            if (__state && __instance != null) __instance.isEnabled = !__instance.isEnabled;
        }
        internal static void InstallSavePatch()
        {
            // Set first, so a failed patch is not retried.
            if (savePatched) return;
            savePatched = true;
            if (!HarmonyBridge.Patch(typeof(PartModule)
                    .GetMethod("Save", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(ConfigNode) }, null),
                typeof(TimeStop).GetMethod("SavePrefix", BindingFlags.NonPublic | BindingFlags.Static),
                typeof(TimeStop).GetMethod("SavePostfix", BindingFlags.NonPublic | BindingFlags.Static)))
                Log.Warn("Couldn't patch PartModule.Save: saving while a craft is frozen or blacked out keeps its modules switched off.");
        }

        /// <summary>Forget every held vessel and suppressed module.</summary>
        public static void ClearAll()
        {
            // Forgets without restoring anything.
            holding.Clear();
            Suppressed.Clear();
        }

        private void Collect(Transform root, Part owner)
        {
            // a part's own effects, not the chase camera's replica of them
            bool Mine(Component i) => i != null && !Visuals.OnCamera(i)
                && (owner == null || i.GetComponentInParent<Part>() == owner);

            foreach (AudioSource s in root.GetComponentsInChildren<AudioSource>(true))
                if (Mine(s)) sounds.Add((s, s.pitch));
            foreach (Animation a in root.GetComponentsInChildren<Animation>(true))
                if (Mine(a)) foreach (AnimationState s in a) anims.Add((s, s.speed));
            foreach (Animator a in root.GetComponentsInChildren<Animator>(true))
                if (Mine(a)) animators.Add((a, a.speed));
            foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
                if (Mine(ps)) particles.Add((ps, ps.main.simulationSpeed));
            foreach (KSPParticleEmitter e in root.GetComponentsInChildren<KSPParticleEmitter>(true))
                if (Mine(e)) emitters.Add((e, e.enabled));
            // Waterfall materials' scroll speeds, to be scaled with the clock
            foreach (Renderer rend in root.GetComponentsInChildren<Renderer>(true))
            {
                if (!Mine(rend)) continue;
                foreach (Material m in rend.sharedMaterials)
                    if (m != null && m.shader != null && m.shader.name.StartsWith("Waterfall"))
                        foreach (string name in ScrollProps)
                            if (m.HasProperty(name))
                            {
                                int id = Shader.PropertyToID(name);
                                if (scrollSeen.Add((m, id)))
                                {
                                    float b = m.GetFloat(id);
                                    scrolls.Add(new Scroll { M = m, Id = id, Base = b, Written = b });
                                }
                            }
            }
        }

        /// <summary>Called each physics frame with the current speed factor (0 stopped, 1 normal).</summary>
        public void Physics(double speed)
        {
            this.speed = speed;
            bool stop = speed < 0.01;
            float dt = TimeWarp.fixedDeltaTime;

            foreach (KeyValuePair<Part, Motion> kv in parts)
            {
                Part p = kv.Key;
                Motion m = kv.Value;
                if (p == null || p.rb == null || Vessel == null || Vessel.packed) continue;
                // motion relative to the rest velocity is what the stop scales
                Vector3d rest = RestVelocity(p.rb.position);
                if (stop)
                {
                    if (!p.rb.isKinematic)
                    {
                        p.rb.velocity = Vector3.zero;
                        p.rb.angularVelocity = Vector3.zero;
                        p.rb.isKinematic = true;
                    }
                    // a kinematic body stands still on its own: carry it along at the rest velocity,
                    // unless it was kinematic before the stop
                    if (!m.WasKinematic && rest.sqrMagnitude > 1e-4)
                        p.rb.MovePosition(p.rb.position + (Vector3)(rest * dt));
                    // Cleared so the first running frame after a stop takes no velocity change
                    // from the kinematic frames into U.
                    m.Set = false;
                    continue;
                }
                // Only a frame after a stopped one hands the parts back, and only parts that were
                // not kinematic before the stop.
                if (kinematic && p.rb.isKinematic && !m.WasKinematic)
                    p.rb.isKinematic = false;
                if (p.rb.isKinematic) continue;
                // what changed since the last frame goes into the stored motion at the current speed;
                // the part then moves at that motion times the speed
                if (m.Set)
                {
                    // Changes since the last frame (impulses, collisions) enter the stored
                    // full-rate motion scaled by the speed, and the part then moves at that motion
                    // times the speed. Example at speed 0.5 with U = 10: the part was set to rest
                    // + 5; if physics raised it to rest + 7, U becomes 10 + 2 × 0.5 = 11 and the
                    // part moves at rest + 5.5.
                    m.U += ((Vector3d)p.rb.velocity - rest - m.LastRel) * speed;
                    m.Ang += (p.rb.angularVelocity - m.LastAng) * (float)speed;
                }
                m.LastRel = m.U * speed;
                m.LastAng = m.Ang * (float)speed;
                p.rb.velocity = (Vector3)(rest + m.LastRel);
                p.rb.angularVelocity = m.LastAng;
                m.Set = true;
            }
            kinematic = stop;

            // modules are switched off near zero speed and back on above half speed
            if (speed < 0.05 && !modulesOff)
            {
                modulesOff = true;
                foreach ((PartModule m, _, bool isEnabled) in modules)
                    if (m != null)
                    {
                        // Kept for the save patch: a save during the stop writes this value, not
                        // false.
                        Suppressed[m] = isEnabled;
                        ((Behaviour)m).enabled = false;
                        m.isEnabled = false;
                    }
            }
            else if (speed > 0.5 && modulesOff)
            {
                modulesOff = false;
                foreach ((PartModule m, bool en, bool isEnabled) in modules)
                    if (m != null)
                    {
                        ((Behaviour)m).enabled = en;
                        m.isEnabled = isEnabled;
                        Suppressed.Remove(m);
                    }
            }
        }
        private bool modulesOff;

        /// <summary>Per frame: scale sound, animation, particles and shader scrolling by the clock's speed.</summary>
        public void Effects(double speed, float dt)
        {
            // Clamped to 0..1: speeds above normal don't speed the effects up.
            float f = (float)System.Math.Max(0, System.Math.Min(1, speed));
            foreach ((AudioSource s, float pitch) in sounds)
            {
                if (s == null) continue;
                // Near zero the sounds pause instead of playing at almost no pitch. Only sources
                // this stop paused are resumed.
                if (f < 0.02f)
                {
                    if (s.isPlaying) { s.Pause(); paused.Add(s); }
                }
                else
                {
                    if (paused.Remove(s)) s.UnPause();
                    s.pitch = pitch * f;
                }
            }
            foreach ((AnimationState a, float v) in anims)
                if (a != null) a.speed = v * f;
            foreach ((Animator a, float v) in animators)
                if (a != null) a.speed = v * f;
            foreach ((ParticleSystem ps, float v) in particles)
                if (ps != null) { var m = ps.main; m.simulationSpeed = v * f; }
            foreach ((Behaviour b, bool on) in emitters)
                if (b != null) b.enabled = on && f > 0.05f;
            // waterfall scrolling: the authored speed times the share of time the clock has run
            inside += dt * f;
            double total = System.Math.Max(Time.timeSinceLevelLoad, 0.001);
            // Writing Base × pan makes the scroll speed times the level time equal Base × inside,
            // the time the clock has actually run. Example: 100 s since load, 90 s of it run at
            // full rate: pan is 0.9.
            float pan = (float)(inside / total);
            foreach (Scroll sc in scrolls)
            {
                if (sc.M == null) continue;
                // something else replaced our value: that value is the new base
                float written = sc.M.GetFloat(sc.Id);
                // Detected by comparing against the last value written here. A new base set by
                // others is scaled from then on rather than overwritten.
                if (Mathf.Abs(written - sc.Written) > 1e-6f) sc.Base = written;
                sc.Written = sc.Base * pan;
                sc.M.SetFloat(sc.Id, sc.Written);
            }
        }

        /// <summary>Put everything back as it was when the stop began.</summary>
        public void Release()
        {
            released = true;
            speed = 1;
            if (Vessel != null && holding.TryGetValue(Vessel, out TimeStop cur) && cur == this)
                holding.Remove(Vessel);
            foreach (KeyValuePair<Part, Motion> kv in parts)
            {
                Part p = kv.Key;
                if (p == null || p.rb == null) continue;
                // Kinematic state is restored only while unpacked. The velocities restored are the
                // stored full-rate motion.
                if (Vessel != null && !Vessel.packed) p.rb.isKinematic = kv.Value.WasKinematic;
                if (!p.rb.isKinematic) p.rb.velocity = (Vector3)(RestVelocity(p.rb.position) + kv.Value.U);
                if (!p.rb.isKinematic) p.rb.angularVelocity = kv.Value.Ang;
            }
            if (modulesOff)
                foreach ((PartModule m, bool en, bool isEnabled) in modules)
                    if (m != null)
                    {
                        ((Behaviour)m).enabled = en;
                        m.isEnabled = isEnabled;
                        Suppressed.Remove(m);
                    }
            modulesOff = false;
            foreach ((AudioSource s, float pitch) in sounds)
                if (s != null) { if (paused.Contains(s)) s.UnPause(); s.pitch = pitch; }
            paused.Clear();
            foreach ((AnimationState a, float v) in anims)
                if (a != null) a.speed = v;
            foreach ((Animator a, float v) in animators)
                if (a != null) a.speed = v;
            foreach ((ParticleSystem ps, float v) in particles)
                if (ps != null) { var m = ps.main; m.simulationSpeed = v; }
            foreach ((Behaviour b, bool on) in emitters)
                if (b != null) b.enabled = on;
            // restore the scroll speeds, unless something else has written them since
            foreach (Scroll sc in scrolls)
                if (sc.M != null && Mathf.Abs(sc.M.GetFloat(sc.Id) - sc.Written) < 1e-6f)
                    sc.M.SetFloat(sc.Id, sc.Base);
        }
    }
}
