using System;
using System.Collections.Generic;
using FarFutureWeaponry.Core;
using UnityEngine;

namespace FarFutureWeaponry
{
    // The Living Flesh, as the player meets it. Each strike gets its consequence: a
    // growth that spreads across the craft and drags in the air, resources that leak,
    // engines that lose their thrust and control surfaces that stop answering, and
    // crew who may be taken over.
    //
    // Only the facts are saved: which parts were hit, when, where, and what the growth
    // did to them. Everything visible is rebuilt from them and never written.
    [KSPScenario(ScenarioCreationOptions.AddToAllGames, GameScenes.FLIGHT)]
    public class FleshScenario : ScenarioModule
    {
        // How long a growth takes to cover the craft, in seconds.
        public const float SpreadSeconds = 20f;
        private const float GrowSeconds = 3f;          // once a part is hit, it grows over this

        private const float MaxDragArea = 0.12f;       // square metres of brake per part

        /// <summary>
        /// At most this many slime overlays are begun in one LateUpdate; the rest wait for later
        /// frames.
        /// </summary>
        private const int SlimesPerFrame = 20;
        /// <summary>
        /// EdgeBand, FingerDepth and VeinLead go to the slime shader in _Slime. FingerDepth and
        /// VeinLead also widen SlimeReach, so changing them moves the point at which a part counts
        /// as covered.
        /// </summary>
        private const float EdgeBand = 0.9f;
        private const float FingerDepth = 1.2f;
        private const float VeinLead = 0.8f;

        private static readonly int FrontId = Shader.PropertyToID("_Front");
        private static readonly int SlimeId = Shader.PropertyToID("_Slime");

        public static FleshScenario Instance { get; private set; }

        // Whether a kerbal has been taken over by it.
        public static bool Possessed(string kerbal)
            => Instance != null && kerbal != null && Instance.possessed.Contains(kerbal);

        // The parts it has grown.
        private readonly Dictionary<uint, Growth> growths = new Dictionary<uint, Growth>();
        /// <summary>
        /// Names of possessed kerbals. They are saved as "possessed" values and dropped in Prune
        /// once the roster has them dead, missing or absent.
        /// </summary>
        private readonly HashSet<string> possessed = new HashSet<string>();

        /// <summary>
        /// Id through Speed are saved; P and everything after it are rebuilt at run time by Scan
        /// and LateUpdate. A Hit below zero means no strike time is known, and the slime then
        /// covers the part at once.
        /// </summary>
        internal sealed class Growth
        {
            public uint Id;
            public int Seed;
            public double Born;
            public float Strength;
            public bool Applied;
            public string Leak = "";
            public double Hit = -1;

            public Vector3 From;
            public float Speed;

            public Part P;
            public FleshGrowth Visual;
            public PartOverlay Slime;
            public Part SlimeOn;
            public float SlimeReach;
            public bool SlimeDone;
        }

        private readonly List<Growth> active = new List<Growth>();
        private readonly Dictionary<Vessel, FleshPilot> pilots = new Dictionary<Vessel, FleshPilot>();
        private readonly HashSet<Vessel> handedOver = new HashSet<Vessel>();
        private float nextScan;

        // ---- lifecycle -------------------------------------------------------

        public override void OnAwake()
        {
            // Set first, so the static Infect and Possessed see this scenario.
            Instance = this;
            if (HighLogic.LoadedSceneIsFlight)
                FleshEyes.Patch();
        }

        public override void OnLoad(ConfigNode node)
        {
            // Loading replaces the state rather than merging into it.
            growths.Clear();
            possessed.Clear();

            foreach (ConfigNode g in node.GetNodes("GROWTH"))
            {
                var x = new Growth();
                // An entry without a readable part id is dropped. A missing seed reads as 0, and a
                // missing strength as full strength.
                if (!uint.TryParse(g.GetValue("part"), out x.Id)) continue;
                int.TryParse(g.GetValue("seed"), out x.Seed);
                double.TryParse(g.GetValue("born"), out x.Born);
                if (!float.TryParse(g.GetValue("strength"), out x.Strength)) x.Strength = 1f;
                bool.TryParse(g.GetValue("applied"), out x.Applied);
                x.Leak = g.GetValue("leak") ?? "";

                // The hit: where it came from and when, so the same growth resumes on the
                // same schedule rather than starting again. Where it came from is kept in
                // its own part's frame.
                if (!double.TryParse(g.GetValue("hit"), out x.Hit)) x.Hit = -1;
                // Without a saved "from", the strike point is the part's own origin.
                if (g.HasValue("from")) x.From = ConfigNode.ParseVector3(g.GetValue("from"));
                float.TryParse(g.GetValue("speed"), out x.Speed);

                // A repeated part id keeps the last entry.
                growths[x.Id] = x;
            }
            foreach (string s in node.GetValues("possessed"))
                possessed.Add(s);

            // Forces a Scan on the next physics frame, so the loaded growths are bound to their
            // parts.
            nextScan = 0f;
        }

        public override void OnSave(ConfigNode node)
        {
            // Pruned first, so growths of vanished parts are not written.
            Prune();
            foreach (Growth x in growths.Values)
            {
                ConfigNode g = node.AddNode("GROWTH");
                g.AddValue("part", x.Id);
                g.AddValue("seed", x.Seed);
                // "R" keeps the double exact, so a resumed growth keeps its schedule.
                g.AddValue("born", x.Born.ToString("R"));
                g.AddValue("strength", x.Strength.ToString("0.###"));
                g.AddValue("applied", x.Applied);
                g.AddValue("leak", x.Leak);
                // Hit, from and speed are written only together, and only for a known strike. On
                // load a missing hit reads back as -1.
                if (x.Hit >= 0)
                {
                    g.AddValue("hit", x.Hit.ToString("R"));
                    g.AddValue("from", ConfigNode.WriteVector(x.From));
                    g.AddValue("speed", x.Speed.ToString("R"));
                }
            }
            foreach (string s in possessed)
                node.AddValue("possessed", s);
        }

        // Drop the growths of parts that no longer exist on any craft.
        private void Prune()
        {
            // With no craft listed, nothing is pruned; otherwise every growth would look orphaned
            // and be dropped.
            if (FlightGlobals.Vessels == null || FlightGlobals.Vessels.Count == 0) return;

            var live = new HashSet<uint>();
            foreach (Vessel v in FlightGlobals.Vessels)
            {
                if (v == null) continue;
                // Unloaded craft are counted through their snapshots, so growths on craft out of
                // physics range survive.
                if (v.loaded)
                    foreach (Part p in v.parts) { if (p != null) live.Add(p.flightID); }
                else if (v.protoVessel != null)
                    foreach (ProtoPartSnapshot s in v.protoVessel.protoPartSnapshots)
                        live.Add(s.flightID);
            }

            var gone = new List<uint>();
            foreach (uint id in growths.Keys)
                if (!live.Contains(id)) gone.Add(id);
            foreach (uint id in gone)
                growths.Remove(id);

            // Kerbals that are gone, dead or missing are no longer counted among the possessed.
            KerbalRoster roster = HighLogic.CurrentGame?.CrewRoster;
            if (roster != null)
                possessed.RemoveWhere(n =>
                {
                    // An unknown name gives null here and is dropped like the dead.
                    ProtoCrewMember c = roster[n];
                    return c == null || c.rosterStatus == ProtoCrewMember.RosterStatus.Dead
                        || c.rosterStatus == ProtoCrewMember.RosterStatus.Missing;
                });
        }

        // ---- the strike ------------------------------------------------------

        public static void Infect(Vessel v, Vector3 at)
        {
            // Packed craft are not struck.
            if (Instance == null || v == null || v.packed) return;

            double now = Planetarium.GetUniversalTime();

            // How far from the strike the parts of this craft lie, in world metres.
            float far = 1f;
            foreach (Part p in v.parts)
                if (p != null) far = Mathf.Max(far, Vector3.Distance(p.transform.position, at));

            int parts = 0;
            foreach (Part p in v.parts)
            {
                // A part already grown keeps its first growth; a second strike neither resets nor
                // strengthens it.
                if (p == null || Instance.growths.ContainsKey(p.flightID)) continue;

                float frac = Vector3.Distance(p.transform.position, at) / far;
                // A fresh seed is always positive, which keeps seed % 997 in LateUpdate
                // non-negative.
                var g = new Growth
                {
                    Id = p.flightID,
                    Seed = UnityEngine.Random.Range(1, int.MaxValue),

                    // The growth reaches each part a little after the ones nearer the strike,
                    // as if it travelled down the hull. The clock is saved as time, so a craft
                    // loaded later finishes the same picture rather than starting over.
                    Born = now + frac * SpreadSeconds,
                    Strength = Mathf.Lerp(1f, 0.5f, frac),

                    // Where and when the strike landed, for the slime to spread from.
                    Hit = now,
                    From = p.transform.InverseTransformPoint(at),
                    Speed = far / SpreadSeconds,
                };
                Instance.growths[p.flightID] = g;
                parts++;
            }

            // Each of the crew may be taken over.
            float chance = FfwSettings.PossessionChance;
            // Each crew member not yet possessed is rolled once per strike, independently, at
            // PossessionChance.
            var taken = new List<string>();
            foreach (ProtoCrewMember c in v.GetVesselCrew())
                if (c != null && !Instance.possessed.Contains(c.name)
                    && UnityEngine.Random.value < chance)
                {
                    Instance.possessed.Add(c.name);
                    taken.Add(c.name);
                }

            if (taken.Count > 0 && v == FlightGlobals.ActiveVessel)
                ScreenMessages.PostScreenMessage("<color=#ff5040>"
                    + string.Join(", ", taken.ToArray())
                    + (taken.Count == 1 ? " has" : " have")
                    + " been taken over by the Living Flesh.</color>", 6f, ScreenMessageStyle.UPPER_LEFT);
            // Forces a Scan on the next physics frame, so the new growths start without waiting up
            // to half a second.
            Instance.nextScan = 0;
            Log.Info(v.vesselName + ": Living Flesh (" + parts + " part(s); possessed: "
                + (taken.Count > 0 ? string.Join(", ", taken.ToArray()) : "none") + ").");
        }

        // ---- live behaviour --------------------------------------------------

        private void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight) return;

            // Scan rebuilds active twice a second. In between, active can hold parts destroyed
            // since, which the null check below skips.
            if (Time.time >= nextScan)
            {
                nextScan = Time.time + 0.5f;
                Scan();
            }

            double now = Planetarium.GetUniversalTime();
            float dt = TimeWarp.fixedDeltaTime;
            foreach (Growth g in active)
            {
                Part p = g.P;
                if (p == null || p.vessel == null) continue;
                // Until its Born time a growth has no visual and no effect.
                if (now < g.Born) continue;

                // 1.5 s after Born a growth is half grown; after GrowSeconds it stays at 1.
                float grown = Mathf.Clamp01((float)(now - g.Born) / GrowSeconds);

                // Make may return null; it is tried again every frame until it succeeds.
                if (g.Visual == null) g.Visual = FleshGrowth.Make(p, g.Seed, g.Strength);
                if (g.Visual != null) g.Visual.Grown = grown;

                // Applied is saved, so consequences are rolled once per part and not again after a
                // load.
                if (!g.Applied) Apply(g);

                // The visual and the consequences still proceed on a packed craft; only the drag
                // and the leak wait until it is unpacked.
                if (p.vessel.packed) continue;

                // In the air the growth presses back like a broad surface, up to a limit.
                if (g.Visual != null && p.Rigidbody != null && p.vessel.dynamicPressurekPa > 0)
                {
                    Vector3 srf = (Vector3)p.vessel.srf_velocity;
                    // Below 1 m/s the drag is skipped, which also keeps normalized away from a
                    // near-zero vector.
                    if (srf.sqrMagnitude > 1f)
                        p.Rigidbody.AddForce(-srf.normalized * (float)
                            (p.vessel.dynamicPressurekPa * Mathf.Min(MaxDragArea, 0.3f * g.Visual.Area) * grown),
                            ForceMode.Force);
                }

                // The leak drains 1% of capacity per second of game time, so a full tank empties
                // in 100 s, and it stops at zero.
                if (g.Leak.Length > 0)
                {
                    PartResource r = p.Resources.Get(g.Leak);
                    if (r != null && r.amount > 0)
                        r.amount = Math.Max(0, r.amount - r.maxAmount * 0.01 * dt);
                }
            }

            // Each pilot is re-attached every physics frame.
            foreach (KeyValuePair<Vessel, FleshPilot> kv in pilots)
                kv.Value.Hold();
        }

        // The slime is the finishing surface. It covers the part itself and spreads over
        // it from where the strike came in, kept in the part's own frame and timed by the
        // part's own clock, so a craft looks the same when it is loaded again.
        private void LateUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || active.Count == 0) return;
            if (FfwShaders.Slime == null) return;

            double now = Planetarium.GetUniversalTime();
            int began = 0;
            foreach (Growth g in active)
            {
                Part p = g.P;
                if (p == null || p.vessel == null) continue;

                // A new overlay is needed when there is none, when the part object changed, or
                // when the old one was destroyed.
                if (g.Slime == null || g.SlimeOn != p || g.Slime.Destroyed)
                {
                    // Beginning the draping of a part duplicates its meshes, so only so many
                    // begin in one frame; the rest wait for the next.
                    if (began++ >= SlimesPerFrame) continue;

                    g.Slime = new PartOverlay(p, FfwShaders.Slime, "FFW slime", true);
                    g.SlimeOn = p;
                    g.SlimeDone = false;
                    // Once the front has travelled past this distance, the whole part is covered.
                    // A strike point 3 m from the origin on a part of radius 1.5 gives 3 + 1.5 +
                    // 1.2 + 0.8 + 1 = 7.5 m; at 0.5 m/s that is reached 15 s after the hit.
                    g.SlimeReach = Vector3.Distance(p.transform.position,
                        p.transform.TransformPoint(g.From)) + Radius(p) + FingerDepth + VeinLead + 1f;

                    // Its seed and the shape of its edge.
                    g.Slime.Block.SetVector(SlimeId, new Vector4(
                        (g.Seed % 997) * 0.37f, EdgeBand, FingerDepth, VeinLead));
                }

                if (g.SlimeDone) continue;

                // With no known strike time, the front starts beyond the reach, so the part is
                // finished at once.
                float d = g.Hit < 0 ? float.MaxValue : (float)(now - g.Hit) * g.Speed;
                Vector3 from = p.transform.TransformPoint(g.From);
                // A finished part gets a front far past any part and is then left alone; its last
                // values stay on the overlay.
                if (d > g.SlimeReach) { d = 1e6f; g.SlimeDone = true; }

                g.Slime.Block.SetVector(FrontId, new Vector4(from.x, from.y, from.z, Mathf.Max(0, d)));
                g.Slime.Apply();
            }
        }

        // The radius of a part, measured from its own centre to the furthest point of its own
        // colliders, for the vein to arrive at it.
        private static float Radius(Part p)
        {
            // The bounds start at the part's position and are replaced by the first collider that
            // counts. Disabled colliders, triggers and those Visuals.OnCamera picks out are left
            // out.
            Bounds b = new Bounds(p.transform.position, Vector3.zero);
            bool any = false;
            foreach (Collider c in p.GetComponentsInChildren<Collider>())
                if (c != null && c.enabled && !c.isTrigger && !Visuals.OnCamera(c))
                {
                    if (!any) { b = c.bounds; any = true; }
                    else b.Encapsulate(c.bounds);
                }

            // With no collider counted, a part is taken as 1 m. Otherwise no point of a counted
            // collider lies further from the part's origin than this.
            return !any ? 1f : Vector3.Distance(p.transform.position, b.center) + b.extents.magnitude;
        }

        private void Scan()
        {
            // Rebuilt from scratch, so parts that left the loaded craft drop out.
            active.Clear();

            // The craft the flesh flies itself.
            var over = new HashSet<Vessel>();

            foreach (Vessel v in FlightGlobals.VesselsLoaded)
            {
                if (v == null) continue;
                if (growths.Count > 0)
                    foreach (Part p in v.parts)
                    {
                        Growth g;
                        if (p != null && growths.TryGetValue(p.flightID, out g))
                        {
                            g.P = p;
                            active.Add(g);
                        }
                    }

                // The possessed crew are marked, and a craft flown from a possessed seat is
                // handed to another command part or, failing that, to the flesh.
                if (possessed.Count == 0) continue;
                Looks(v);
                // EVA craft are not flown. If the reference seat holds a possessed kerbal and no
                // clean command part exists, the flesh flies the craft.
                if (!v.isEVA && PossessedPilot(v) && !TakeOver(v))
                    over.Add(v);
            }
            if (possessed.Count > 0) FleshEyes.Check();

            // Let go of the craft it no longer flies; the controls go back to the craft.
            var lost = new List<Vessel>();
            foreach (KeyValuePair<Vessel, FleshPilot> kv in pilots)
                if (kv.Key == null || !over.Contains(kv.Key)) lost.Add(kv.Key);
            foreach (Vessel v in lost)
            {
                pilots[v].Release();
                pilots.Remove(v);
            }

            // A craft already flown keeps its pilot; the message and log come only when one is
            // first created.
            foreach (Vessel v in over)
                if (!pilots.ContainsKey(v))
                {
                    pilots[v] = new FleshPilot(v);
                    if (v == FlightGlobals.ActiveVessel)
                        ScreenMessages.PostScreenMessage(
                            "<color=#ff5040>The Living Flesh has taken the controls.</color>",
                            6f, ScreenMessageStyle.UPPER_LEFT);
                    Log.Info(v.vesselName + ": flown by the Living Flesh.");
                }
        }

        // Marks the possessed crew this craft carries, where the game has a body for them.
        private void Looks(Vessel v)
        {
            if (v.isEVA)
            {
                // The crew member of an EVA kerbal is the body itself, with no KerbalRef.
                var c = v.GetVesselCrew().Count > 0 ? v.GetVesselCrew()[0] : null;
                if (c != null && possessed.Contains(c.name) && v.rootPart != null) FleshKerbal.Mark(v.rootPart.gameObject, c.name, null);
                return;
            }

            foreach (ProtoCrewMember c in v.GetVesselCrew())
                if (c != null && c.KerbalRef != null && possessed.Contains(c.name))
                    FleshKerbal.Mark(c.KerbalRef.gameObject, c.name, c.KerbalRef);
        }

        // Hands the craft to the most capable command part with none of the possessed aboard:
        // a probe core in control above a crewed seat, full control above partial. Without
        // one, the flesh keeps the pilot's seat.
        private bool TakeOver(Vessel v)
        {
            Part better = null;
            int rank = 0;
            foreach (Part p in v.parts)
            {
                if (p == null) continue;
                ModuleCommand c = p.FindModuleImplementing<ModuleCommand>();
                if (c == null) continue;

                // Seats holding one of the possessed are passed over.
                bool got = false;
                if (p.protoModuleCrew != null)
                    foreach (ProtoCrewMember pcm in p.protoModuleCrew)
                        if (pcm != null && possessed.Contains(pcm.name)) got = true;
                if (got) continue;

                ModuleCommand.ModuleControlState s = c.ModuleState;
                int want = 0;
                // Parts with no minimum crew count as probes: in control 4, partial 3. Crewed
                // parts score 2 in control and 1 partial. Rank 0 is never picked, and on a tie the
                // first part found keeps it.
                if (c.minimumCrew == 0)
                    want = s == ModuleCommand.ModuleControlState.Nominal ? 4
                         : s == ModuleCommand.ModuleControlState.PartialProbe ? 3 : 0;
                else
                    want = s == ModuleCommand.ModuleControlState.Nominal ? 2
                         : s == ModuleCommand.ModuleControlState.PartialManned ? 1 : 0;

                if (want > rank) { rank = want; better = p; }
            }
            if (better == null) return false;

            // The new reference part holds none of the possessed, so while its crew stays the
            // same, PossessedPilot is false on later scans.
            v.SetReferenceTransform(better, true);
            // handedOver is not saved and never shrinks, so the message shows once per craft while
            // this scenario lives.
            if (handedOver.Add(v))
            {
                if (v == FlightGlobals.ActiveVessel)
                    ScreenMessages.PostScreenMessage(
                        "<color=#ff5040>The pilot has been taken over by the Living Flesh.</color> "
                        + (better.partInfo?.title ?? "Another part") + " has taken control.",
                        6f, ScreenMessageStyle.UPPER_LEFT);
                Log.Info(v.vesselName + ": control handed to " + better.partInfo?.title + " (its pilot is possessed).");
            }
            return true;
        }

        // Whether the seat the craft is flown from holds one of the possessed.
        private bool PossessedPilot(Vessel v)
        {
            Part p = v.GetReferenceTransformPart();
            if (p == null || p.protoModuleCrew == null) return false;
            foreach (ProtoCrewMember c in p.protoModuleCrew)
                if (c != null && possessed.Contains(c.name)) return true;
            return false;
        }

        // Hand back every craft it flies.
        private void OnDestroy()
        {
            foreach (KeyValuePair<Vessel, FleshPilot> kv in pilots)
                kv.Value.Release();
            pilots.Clear();
            // Cleared only if no newer scenario has taken Instance.
            if (Instance == this) Instance = null;
        }

        // ---- consequences ----------------------------------------------------

        private void Apply(Growth g)
        {
            // Set first, so Apply runs only once even if a step below throws.
            g.Applied = true;
            Part p = g.P;

            // What the growth does to this part, decided from its seed so that the same
            // craft always suffers the same.
            var rng = new System.Random(g.Seed ^ 0x5F3759DF);

            // The draws come in a fixed order: engines, then control surfaces, then the leak.
            // Reordering or adding one changes what every unapplied seed does. Each engine has a
            // 30% chance of dropping to 0–25% thrust.
            foreach (ModuleEngines e in p.FindModulesImplementing<ModuleEngines>())
                if (rng.NextDouble() < 0.3)
                    e.thrustPercentage = (float)(rng.NextDouble() * 25);

            // Each surface has a 30% chance of ignoring pitch, yaw and roll alike.
            foreach (ModuleControlSurface s in p.FindModulesImplementing<ModuleControlSurface>())
                if (rng.NextDouble() < 0.3)
                    s.ignorePitch = s.ignoreYaw = s.ignoreRoll = true;

            // One part in four leaks one flowing resource chosen at random. Electric charge,
            // resources with no capacity, and non-flowing resources are never picked.
            if (rng.NextDouble() < 0.25)
            {
                var names = new List<string>();
                foreach (PartResource k in p.Resources)
                    if (k != null && k.resourceName != "ElectricCharge" && k.maxAmount > 0 && k.info != null
                        && k.info.resourceFlowMode != ResourceFlowMode.NO_FLOW)
                        names.Add(k.resourceName);
                if (names.Count > 0) g.Leak = names[rng.Next(names.Count)];
            }
        }
    }
}
