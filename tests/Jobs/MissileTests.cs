/*
 * Runs scripted scenes through Scene.RunHere and Scene.Run and checks the mod's missiles by what
 * they write to the log, by their status strings and by the state of their vessels and parts
 * afterwards. Helpers such as Intercept, Drop, Jet and Seek build the scene text, which places a
 * launcher and a target and issues a FIRE command. StepUntil then advances the physics from where
 * that scene stopped, so each test runs its scene before it steps further. Log lines are matched
 * with regular expressions whose groups Num parses, and several of those numbers are then checked
 * against Kinetics, Tracking or a formula restated here. Private members, such as BDArmory's
 * CheckMiss, are reached by reflection where a test has to call or read them.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BDArmory.Damage;
using BDArmory.Weapons.Missiles;
using FarFutureWeaponry.Core;
using FfwHost;
using UnityEngine;
using Xunit;
using static FarFutureWeaponry.Tests.Jobs.Game;

namespace FarFutureWeaponry.Tests.Jobs
{
    /// <summary>
    /// Tests share the game's global state, and each one reads vessels by name after its own scene
    /// has run.
    /// </summary>
    public class MissileTests
    {
        /// <summary>
        /// The kill vehicle's vessel name, used both to build the expected log lines and as the
        /// name passed to V.
        /// </summary>
        const string KV = "Direct-Ascent Satellite Interceptor";

        // ---- the game, run on from where a scene left it ----

        static string Step(float seconds) => StepUntil(() => false, seconds);

        /// <summary>Runs frame by frame until done() holds or the time is up; returns the log.</summary>
        static string StepUntil(Func<bool> done, float max, Action each = null) => Log(() =>
        {
            // done() is checked before every step, so a condition that already holds runs no
            // frames. Otherwise there are about max / fixedDeltaTime frames: 0.5 s at 0.02 s a
            // frame is about 25 frames, give or take one from float accumulation.
            for (float t = 0; t < max && !done(); t += Time.fixedDeltaTime)
            {
                // The each callback runs after every frame, so it sees the state that frame left
                // behind.
                Engine.Step(Time.fixedDeltaTime);
                each?.Invoke();
            }
        });

        /// <summary>
        /// Looks up the first module of type T on the root part of the vessel that V returns for
        /// the given name. It is used for the launched missile, whose root part carries the
        /// modules.
        /// </summary>
        static T M<T>(string vessel) where T : class => V(vessel).rootPart.FindModuleImplementing<T>();
        /// <summary>
        /// Parses with the invariant culture so that a "." in a logged number reads the same on any
        /// machine locale.
        /// </summary>
        static double Num(Match m, int g) => double.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture);

        // ---- the interceptor: a launch site on the ground, a satellite in an 80 km orbit coming up behind it ----

        static string Intercept(string site, string sat, float seconds) => Scene.RunHere(
            "VESSEL { name = Site  position = 0,3,0  rotation = -90,0,0  active = true  PART { name = probeCoreOcto_v2 }" +
            "  PART { name = SatelliteInterceptor  parent = 0 }" + site + " }\n" +
            "VESSEL { name = Sat  position = -161638,60510,0  velocity = 2213.6,541.7,0  " + sat + " }\n" +
            "TARGET { vessel = Site  target = Sat }\nSTEP { seconds = 0.5 }\nFIRE { vessel = Site  part = 1  target = Sat }\n" +
            "STEP { seconds = " + seconds.ToString(CultureInfo.InvariantCulture) + " }");

        /// <summary>
        /// The site's extra part, used as the CommNet sensor aboard the launch site. The InlineData
        /// case that passes "" in its place leaves the site without one.
        /// </summary>
        const string Tracker = "  PART { name = CommNetSignalTracker  parent = 0 }";
        /// <summary>
        /// A two-part satellite, a probe core with a fuel tank. Per the theory's comment, the probe
        /// core is what gives it a CommNet link.
        /// </summary>
        const string Sat = "PART { name = probeCoreOcto_v2 }  PART { name = fuelTankSmallFlat  parent = 0 }";

        /// <summary>Launched 20 s ago, boosting: the plan made, and what the booster keeps up meanwhile.</summary>
        static double Launch(string sat)
        {
            // Intercept steps 0.5 s before firing, so this log covers the half second before
            // launch and the first 20 s of flight.
            string log = Intercept(Tracker, sat, 20);
            Assert.Contains("[FFW] " + KV + ": CommNet seeker on Sat.", log);
            // Group 1 is the planned time to the meeting and group 2 the delta-v the plan takes
            // from the 6000 m/s booster. \r?\n lets the match work whether the log uses CRLF or LF
            // line endings.
            Match plan = Regex.Match(log, @"\[FFW\] " + KV + @": meeting Sat in (\d+) s, (\d+) m/s from the booster \(6000 available\)\.\r?\n");
            Assert.True(plan.Success, log);
            // The plan has to use a real share of the booster, but not all of it: between 500 and
            // 5700 of the 6000 m/s.
            Assert.InRange(Num(plan, 2), 500, 5700);

            Part kv = V(KV).rootPart;
            // Twenty seconds in, the status is still in the boost phase and reports both the
            // delta-v left and the seconds to the meeting.
            Assert.Matches(@"^boost: \d+ m/s to go, meeting in \d+ s$", kv.FindModuleImplementing<ModuleFFWInterceptor>().status);
            // kept cool, and it and its target kept in physics range out to 450 km
            Assert.Equal(1e7, kv.maxTemp);
            // A max temperature of 1e7 alone is not enough here: the part's actual temperature
            // also has to stay at or below 250.
            Assert.InRange(kv.temperature, 0, 250);
            // Both vessels' orbit load range is raised to 450 km, so the target stays loaded while
            // the interceptor closes.
            Assert.Equal(450000f, V(KV).vesselRanges.orbit.load);
            Assert.Equal(450000f, V("Sat").vesselRanges.orbit.load);
            // The time to the meeting, counted from the planning line near launch, not from the 20
            // s point at which Launch returns.
            return Num(plan, 1);
        }

        [Fact]
        public void InterceptorPlansItsArcBoostsDivertsAndHitsTheSatellite()
        {
            // Every test in this group starts from the same 20 s launch checks. This one ignores
            // the returned meeting time.
            Launch(Sat);

            // BDArmory's miss check would write it off now (it flies away from where the satellite was at launch): skipped
            var missile = V(KV).rootPart.FindModuleImplementing<MissileLauncher>();
            // A negative dot product means the velocity relative to the target points away from
            // BDArmory's stored target position, which is the case its miss check treats as a
            // miss.
            Assert.True(Vector3.Dot(missile.part.rb.velocity - missile.TargetVelocity, missile.TargetPosition - missile.transform.position) < 0);
            // CheckMiss is non-public, so it is called by reflection. The test needs it to run and
            // leave the missile intact.
            typeof(MissileLauncher).GetMethod("CheckMiss", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(missile, null);
            Assert.False(missile.HasExploded);

            // Both variables keep the values from the last frame whose status contained "closing",
            // which is the terminal phase before impact.
            string status = null;
            bool fairing = true;
            string log = StepUntil(() => V(KV) == null, 120, () =>
            {
                // The null-conditional covers the frames after the kill vehicle's vessel has gone,
                // when V returns nothing.
                Part kv = V(KV)?.rootPart;
                string s = kv?.FindModuleImplementing<ModuleFFWInterceptor>().status;
                if (s == null || !s.Contains("closing")) return;
                status = s;
                // Passing true also searches inactive children, so a fairing that is only hidden
                // still counts as present.
                fairing = kv.GetComponentsInChildren<Transform>(true).Any(t => t.name == "fairingHalf");
            });
            // past burnout the fairing has left the kill vehicle
            Assert.Contains("[FFW] " + KV + ": fairing off.", log);
            Assert.False(fairing);
            // the divert thrusters took some of their 600 m/s against the predicted miss
            Match divert = Regex.Match(status, @"^[\d.]+ km, \d+ m/s closing, \d+ s; miss \d+ m; (\d+) m/s left$");
            Assert.True(divert.Success, status);
            // Anything below the 600 m/s budget proves the divert thrusters fired at least once.
            Assert.InRange(Num(divert, 1), 0, 599);

            // Either part of the satellite may be the one struck. Group 2 is the impact speed and
            // group 3 the TNT equivalent in kilograms.
            Match hit = Regex.Match(log, @"\[FFW\] " + KV + @": hit Sat \((FL-T100 Fuel Tank|OKTO Probe Core)\) at (\d+) m/s: (\d+) kg of TNT\.");
            Assert.True(hit.Success, log);
            Assert.InRange(Num(hit, 2), 1000, 5000);
            // Precision 0 rounds both values to whole kilograms before comparing, which matches
            // the integer the log prints.
            Assert.Equal(Kinetics.RodTntKg(0.15, Num(hit, 2), 0), Num(hit, 3), 0);
            Step(1);
            // One second after the hit the satellite vessel no longer exists.
            Assert.Null(V("Sat"));
        }

        [Fact]
        public void InterceptorSelfDestructsAfterItsTargetHopsAwayAndGivesTheTargetItsRangesBack()
        {
            // Here the satellite's second part is a HopDrive instead of the fuel tank, and the
            // meeting time is kept for timing the hop.
            double meet = Launch("PART { name = probeCoreOcto_v2 }  PART { name = HopDrive  parent = 0 }");

            // three seconds before the meeting the satellite hops 500 m along its orbit; its locks are broken
            StepUntil(() => false, (float)meet - 23f);
            // Hop is called directly on the HopDrive part, inside Log so that its lines are
            // captured. The next 20 s of stepping is appended after them.
            string log = Log(V("Sat").parts[1].FindModuleImplementing<ModuleFFWHopDrive>().Hop) + StepUntil(() => V(KV) == null, 20);
            // Trailing \r is removed so that the exact-line comparisons below hold with CRLF logs.
            string[] lines = log.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
            Assert.Equal("[FFW] Sat: micro-hop 500 m.", lines.First(l => l.Contains("micro-hop")));
            int lost = Array.IndexOf(lines, "[FFW] " + KV + ": lost Sat (its locks were broken).");
            int passed = Array.FindIndex(lines, l => Regex.IsMatch(l, @"^\[FFW\] " + KV + @": passed Sat at \d+ m\.$"));
            int missed = Array.IndexOf(lines, "[FFW] " + KV + ": missed; self-destructing.");
            int frag = Array.IndexOf(lines, "[FFW] " + KV + ": fragmentation charge near Sat.");
            // IndexOf and FindIndex return -1 for a missing line, so requiring lost >= 0 together
            // with the strict chain also proves that all four lines are present and in that order.
            Assert.True(lost >= 0 && lost < passed && passed < missed && missed < frag, log);
            Assert.DoesNotContain("hit Sat", log);

            // the satellite flies on, with its own physics ranges again
            Assert.Equal(2, V("Sat").parts.Count);
            // A freshly constructed VesselRanges supplies the default load range, replacing the
            // 450 km set during the intercept.
            Assert.Equal(new VesselRanges().orbit.load, V("Sat").vesselRanges.orbit.load);
        }

        [Fact]
        public void InterceptorSetsOffItsChargeWhenItPassesWithinProximity()
        {
            Launch(Sat);
            // Steps until the two vessels' centres of mass are under 150 m apart.
            StepUntil(() => (V(KV).CoM - V("Sat").CoM).magnitude < 150, 120);
            // the satellite is 3 m off the kill vehicle's path: too late to divert, too far for a direct hit
            Vector3 rel = V(KV).srf_velocity - V("Sat").srf_velocity;
            // The cross product with world forward is perpendicular to the relative velocity.
            // Scaled to 3 m, it moves the satellite sideways off the kill vehicle's line of
            // approach.
            Vector3 off = Vector3.Cross(rel, Vector3.forward).normalized * 3f;
            V("Sat").SetPosition(V("Sat").transform.position + off);
            // Two seconds is enough to pass through 150 m at intercept speeds and fire the
            // proximity charge.
            string log = StepUntil(() => V(KV) == null, 2);
            Assert.Contains("[FFW] " + KV + ": fragmentation charge near Sat.", log);
            Assert.DoesNotContain("hit Sat", log);
        }

        /// <summary>
        /// Case one has no sensor on the site, so the seeker has no lock. Case two has a sensor, so
        /// the seeker attaches, but the planner still finds no link.
        /// </summary>
        [Theory]
        [InlineData("", Sat, "no target", "[FFW] " + KV + ": no CommNet sensor aboard Site: no lock.")]
        // a satellite that is only a fuel tank has no antenna, so no CommNet link
        [InlineData(Tracker, "PART { name = fuelTankSmallFlat }", "no CommNet link to Sat", "[FFW] " + KV + ": CommNet seeker on Sat.")]
        public void InterceptorThatCannotPlanFliesStraightUpTheLaunchLine(string site, string sat, string why, string seeker)
        {
            // Three seconds of flight is well within the boost, while the interceptor is still
            // unguided.
            string log = Intercept(site, sat, 3);
            Assert.Contains(seeker, log);
            Assert.Contains("[FFW] " + KV + ": " + why + "; flying straight up the launch line.", log);
            // The absence of any "meeting Sat" line proves that no intercept plan was made.
            Assert.DoesNotContain("meeting Sat", log);
            Assert.Matches(@"^boost \(unguided\): \d+ m/s left$", M<ModuleFFWInterceptor>(KV).status);
            // With no plan, the velocity must stay within half a degree of world up.
            Assert.InRange(Vector3.Angle(V(KV).srf_velocity, Vector3.up), 0, 0.5f);
        }

        // ---- kinetic rods: dropped from a bus, steered onto the GPS point of the target they were fired at ----

        const string Rod = "Kinetic Rod", AmRod = "Antimatter-Boosted Kinetic Rod";

        /// <summary>
        /// The bus carries the rod as part 1, and any extra vessels come in through others. The rod
        /// is fired at the vessel named Bunker after 0.1 s.
        /// </summary>
        static string Drop(string rod, string bus, string others, float seconds) => Scene.RunHere(
            "VESSEL { name = Bus  " + bus + "  rotation = 90,0,0  active = true  PART { name = probeCoreOcto_v2 }  PART { name = " + rod + "  parent = 0 } }\n" +
            others + "\nSTEP { seconds = 0.1 }\nFIRE { vessel = Bus  part = 1  target = Bunker }\nSTEP { seconds = " +
            seconds.ToString(CultureInfo.InvariantCulture) + " }");

        /// <summary>
        /// Checks the logged impact speed and yield in tonnes against Kinetics.RodTntKg for a 1000
        /// kg rod with a 200 m/s threshold, converted from kilograms to tonnes.
        /// </summary>
        static void AssertYield(string log, string rod, string what)
        {
            Match hit = Regex.Match(log, @"\[FFW\] " + rod + ": hit " + what + @" at (\d+) m/s: ([\d.]+) t of TNT\.");
            Assert.True(hit.Success, log);
            // The tolerance is the larger of 0.06 t and 0.2% of the yield. A 10 t hit allows 0.06
            // t, while a 50 t hit allows 0.1 t.
            Assert.Equal(Kinetics.RodTntKg(1000, Num(hit, 1), 200) / 1000, Num(hit, 2), Math.Max(0.06, Num(hit, 2) * 0.002));
        }

        [Fact]
        public void KineticRodSteersOntoItsGpsTargetAndHitsWithTheEnergyOfItsSpeed()
        {
            // The bus starts 20 km up, already falling at 1500 m/s, with the bunker almost
            // straight below.
            Drop("KineticRod", "position = 0,20000,0  velocity = 0,-1500,0", "VESSEL { name = Bunker  position = 0,1,-1  PART { name = mk1pod_v2 } }", 5);
            // coasting, its thrusters push against the predicted overshoot: it falls slower than the bus it left
            Assert.Matches(@"^\d+ m/s, [\d.]+ km to go$", M<ModuleFFWRod>(Rod).status);
            // The rod has to be more than 10 m/s slower than the bus it left, which shows that its
            // thrusters braked against the overshoot.
            Assert.True(V(Rod).srf_velocity.magnitude < V("Bus").srf_velocity.magnitude - 10);
            string log = StepUntil(() => V(Rod) == null, 20);
            AssertYield(log, Rod, "Bunker");
            Assert.DoesNotContain("antimatter blast", log);
            Step(0.5f);
            Assert.Null(V("Bunker"));
        }

        [Fact]
        public void KineticRodUnderItsMinimumSpeedIsADud()
        {
            // (the stand-in's land lies at sea level, which the rod takes for the sea: it sinks, no model is left)
            string log = Drop("KineticRod", "position = 0,150,0", "VESSEL { name = Bunker  position = 40,1,0  PART { name = mk1pod_v2 } }", 10);
            // A rod dropped from 150 m with no starting speed reaches well under the 200 m/s the
            // dud line names.
            Match dud = Regex.Match(log, @"\[FFW\] " + Rod + @": hit at (\d+) m/s, under 200: a dud\.");
            Assert.True(dud.Success, log);
            Assert.InRange(Num(dud, 1), 1, 199);
            Assert.DoesNotContain("t of TNT", log);
            Assert.Null(V(Rod));
            // The bunker's root part still reads 840 from Hp, the value the tug's range below
            // stays under once it is hurt.
            Assert.Equal(840f, Hp(V("Bunker").rootPart));
        }

        [Fact]
        public void AntimatterRodBurnsTowardsItsTargetAndItsPlumeWrecksWhatIsBehindIt()
        {
            // a tug 25 m above the rod, in the plume; the bunker below
            string log = Drop("AntimatterRod", "position = 0,40000,0",
                "VESSEL { name = Tug  position = 0,40025,-1  PART { name = mk1pod_v2 } }\nVESSEL { name = Bunker  position = 0,1,-1  PART { name = mk1pod_v2 } }", 1);
            // After 1 s the rod's booster is still burning, and the status shows the burn time.
            Assert.Matches(@"^burning \([\d.]+ s\)$", M<ModuleFFWRod>(AmRod).status);
            Part tug = V("Tug").rootPart;
            // The tug, 25 m above the rod and in its plume, must be damaged but not destroyed.
            Assert.InRange(Hp(tug), 1, 839);
            // The plume also heats the tug to more than 10 degrees above the bus.
            Assert.True(tug.temperature > V("Bus").rootPart.temperature + 10);

            log = StepUntil(() => V(AmRod) == null, 10);
            // The burn's total of 12000 m/s is logged once the boosters are spent.
            Assert.Contains("[FFW] " + AmRod + ": burn done: 12000 m/s applied, now ", log);
            AssertYield(log, AmRod, "Bunker");
            // spent boosters: no antimatter blast
            Assert.DoesNotContain("antimatter blast", log);
        }

        [Fact]
        public void AntimatterRodDestroyedWithItsBoostersFullMakesTheAntimatterBlast()
        {
            // No FIRE is given. 5000 damage to part 1, the rod, destroys it while it still sits on
            // the bus.
            string log = Scene.RunHere("VESSEL { name = Bus  position = 0,2000,0  active = true  PART { name = probeCoreOcto_v2 }  PART { name = AntimatterRod  parent = 0 } }\n" +
                "STEP { seconds = 0.1 }\nDAMAGE { vessel = Bus  part = 1  amount = 5000 }\nSTEP { seconds = 0.5 }");
            // The blast requires boosters at 100%, which holds here because the rod was never
            // fired.
            Assert.Contains("[FFW] " + AmRod + ": destroyed with its boosters 100% full: antimatter blast.", log);
            // the blast takes the bus with it
            Assert.Null(V("Bus"));
        }

        [Fact]
        public void AntimatterRodWithNoTargetFliesDeadStraightAndDropsItsBoosters()
        {
            // Fired with no target, and rotated 90° about y, which in this scene puts the launch
            // line along world x, as the checks below show.
            Scene.RunHere("VESSEL { name = Bus  position = 0,20000,0  rotation = 0,90,0  active = true  PART { name = probeCoreOcto_v2 }  PART { name = AntimatterRod  parent = 0 } }\n" +
                "STEP { seconds = 0.1 }\nFIRE { vessel = Bus  part = 1 }\nSTEP { seconds = 6 }");
            Vessel rod = V(AmRod);
            // the burn done along the launch line, gravity and drift taken out
            Assert.InRange((float)rod.srf_velocity.x, 11990f, 12010f);
            // The sum of the y and z speeds must stay below 0.01 m/s: no gravity sag and no
            // sideways drift on the rod.
            Assert.InRange(Mathf.Abs((float)rod.srf_velocity.y) + Mathf.Abs((float)rod.srf_velocity.z), 0, 0.01f);

            // the booster came off when BDArmory's boost ended, and drags behind
            DroppedBoosterDrag booster = Assert.Single(UnityEngine.Object.FindObjectsOfType<DroppedBoosterDrag>());
            // The booster is unparented, so it moves on its own rigidbody and not with the rod.
            Assert.Null(booster.transform.parent);
            Rigidbody rb = booster.GetComponent<Rigidbody>();
            float before = rb.velocity.magnitude;
            Step(1);
            // Losing 19.5 to 20.5 m/s over one second is a steady deceleration of about 20 m/s²
            // from drag.
            Assert.InRange(before - rb.velocity.magnitude, 19.5f, 20.5f);
            // The rod keeps going faster than the booster was moving before that second.
            Assert.True(rod.srf_velocity.magnitude > before);
        }

        // ---- the ramjet ----

        const string Ramjet = "Nuclear Ramjet Cruise Missile";

        [Fact]
        public void RamjetThrustFollowsTheAirsDensity()
        {
            // Places one ramjet at each of three heights, 100, 7700 and 30000 m, with each vessel
            // named after its height. Vessels need distinct positions, so they are spread along x
            // as well.
            Scene.RunHere(string.Concat(new[] { 100, 7700, 30000 }.Select(h => "VESSEL { name = At" + h + "  position = " + h + "," + h +
                ",0  PART { name = probeCoreOcto_v2 }  PART { name = RamjetMissile  parent = 0 } }\n")) + "STEP { seconds = 0.2 }");
            // Each height checks its cruise thrust against the formula and returns its status for
            // the checks below.
            string[] statuses = new[] { 100, 7700, 30000 }.Select(h =>
            {
                Part p = V("At" + h).parts[1];
                double rho = p.vessel.atmDensity;
                // Air density at or below 0.02 gives zero throttle, and throttle then rises
                // linearly to full at 0.6. For example, rho 0.31 gives 0.29 / 0.58 = 0.5.
                float throttle = rho <= 0.02 ? 0 : Mathf.Clamp01((float)((rho - 0.02) / 0.58));
                // Full cruise thrust is 12, so rho 0.31 should give 6. Precision 4 compares to
                // four decimal places.
                Assert.Equal(12f * throttle, p.FindModuleImplementing<MissileLauncher>().cruiseThrust, 4);
                return p.FindModuleImplementing<ModuleFFWRamjet>().status;
            }).ToArray();
            Assert.Equal("100% thrust", statuses[0]);
            Assert.Matches(@"^[1-9]\d% thrust$", statuses[1]);
            // At 30 km the density falls to 0.02 or below, the throttle is zero and the ramjet
            // reports a flameout.
            Assert.Equal("no air: flamed out", statuses[2]);
        }

        /// <summary>
        /// The jet starts 500 m up, with the depot it is fired at placed by the caller.
        /// </summary>
        static string Jet(string rotation, string depot, float seconds) => Scene.RunHere(
            "VESSEL { name = Jet  position = 0,500,0  rotation = " + rotation + "  active = true  PART { name = probeCoreOcto_v2 }  PART { name = RamjetMissile  parent = 0 } }\n" +
            "VESSEL { name = Depot  position = " + depot + "  PART { name = mk1pod_v2 } }\n" +
            "STEP { seconds = 0.1 }\nFIRE { vessel = Jet  part = 1  target = Depot }\nSTEP { seconds = " + seconds.ToString(CultureInfo.InvariantCulture) + " }");

        /// <summary>
        /// 90 minus the angle between the nose and local up from the body's centre: 0 when level,
        /// 90 when pointing straight up, negative when pointing down.
        /// </summary>
        static float Pitch(Transform t) => 90f - Vector3.Angle(t.forward, Up(t));
        /// <summary>
        /// Local up is the direction from the main body's centre to the transform.
        /// </summary>
        static Vector3 Up(Transform t) => (t.position - (Vector3)FlightGlobals.currentMainBody.position).normalized;
        /// <summary>
        /// Both up vectors are projected onto the plane across the nose, so the angle is roll
        /// alone. It is 0 with wings level and 60 for a 60° bank.
        /// </summary>
        static float Roll(Transform t) => Vector3.Angle(Vector3.ProjectOnPlane(t.up, t.forward), Vector3.ProjectOnPlane(Up(t), t.forward));

        [Fact]
        public void RamjetClimbsOutDuringItsBoostThenHoldsItsRoll()
        {
            // launched level and rolled 60°, 500 m up
            Jet("0,90,60", "8000,1,0", 0.5f);
            Transform nose = V(Ramjet).rootPart.transform;
            // After half a second the missile has not yet pitched up or rolled out.
            Assert.InRange(Pitch(nose), -1, 1);
            Assert.InRange(Roll(nose), 55, 65);

            Step(4);
            // Four seconds later the nose is at least 25° up and the missile has gained altitude.
            Assert.InRange(Pitch(nose), 25, 90);
            Assert.True(V(Ramjet).altitude > 600);
            Step(3);
            // After three more seconds the roll is back within 5° of wings level.
            Assert.InRange(Roll(nose), 0, 5);
        }

        [Fact]
        public void RamjetFlyingAwayFromItsTargetIsNotWrittenOffAsAMiss()
        {
            // fired away from the depot behind it: once the boost is over BDArmory's check would call it a miss
            string log = Jet("0,90,0", "-6000,1,0", 4.6f);
            var missile = V(Ramjet).rootPart.FindModuleImplementing<MissileLauncher>();
            // The same away-from-target test as the interceptor's. Here it is checked that no miss
            // followed from it.
            Assert.True(Vector3.Dot(missile.part.rb.velocity - missile.TargetVelocity, missile.TargetPosition - missile.transform.position) < 0);
            Assert.DoesNotContain("missed", log);
            Assert.False(missile.HasExploded);
        }

        [Fact]
        public void MissileTrailFollowsItFromLaunchAndFadesAfterIt()
        {
            Jet("0,90,0", "8000,1,0", 1.5f);
            // Exactly one trail exists while the missile flies.
            RibbonTrail trail = Assert.Single(UnityEngine.Object.FindObjectsOfType<RibbonTrail>());
            Assert.Equal("FFW trail", trail.name);
            Vector3[] ribbon = trail.GetComponent<MeshFilter>().sharedMesh.vertices;
            // At least 8 vertices, so the ribbon has some length behind the missile.
            Assert.True(ribbon.Length >= 8);
            // it ends at the missile and reaches back towards the launch point
            Vector3 at = V(Ramjet).rootPart.transform.position;
            // The nearest vertex lies within 1 m of the missile, and the farthest more than 10 m
            // back along the path.
            Assert.InRange(ribbon.Min(p => (p - at).magnitude), 0, 1);
            Assert.True(ribbon.Max(p => (p - at).magnitude) > 10);

            // the missile gone, the ribbon stays behind a moment, fading, then goes
            V(Ramjet).rootPart.explode();
            Step(0.5f);
            Assert.NotNull(trail);
            Step(1.5f);
            // Unity's == treats a destroyed object as null, while Assert.Null checks only the
            // plain reference. That is why the test uses == here.
            Assert.True(trail == null);
        }

        // ---- seekers ----

        static string Seek(string missile, string sensor, string target, string extra, float seconds, Func<string, string, string> run = null) => (run ?? Scene.RunHere)(
            "VESSEL { name = Launcher  position = 0,5000,0  rotation = 0,90,0  active = true  PART { name = probeCoreOcto_v2 }  PART { name = " + missile +
            "  parent = 0 }  PART { name = " + sensor + "  parent = 0 } }\n" +
            "VESSEL { name = Target  position = 1500,5000,0  " + target + " }\nTARGET { vessel = Launcher  target = Target }\n" + extra +
            "STEP { seconds = 0.5 }\nFIRE { vessel = Launcher  part = 1  target = Target }\nSTEP { seconds = " + seconds.ToString(CultureInfo.InvariantCulture) + " }", null);

        /// <summary>
        /// The target moves at 60 m/s along z, across the missile's line of fire along x.
        /// </summary>
        const string Crossing = "velocity = 0,0,60  PART { name = probeCoreOcto_v2 }  PART { name = fuelTankSmallFlat  parent = 0 }";
        const string Optical = "OS-20 Optical Seeker Missile";

        [Fact]
        public void OpticalSeekerLocksAtLaunchAndLeadsItsCrossingTarget()
        {
            string log = Seek("OpticalSeekerMissile", "OpticalTrackingCamera", Crossing, "", 2);
            Assert.Contains("[FFW] " + Optical + ": optical seeker on Target.", log);
            Part missile = V(Optical).rootPart;
            var seeker = missile.FindModuleImplementing<ModuleFFWSeeker>();
            Assert.Equal("optical: tracking Target", seeker.status);

            // BDArmory's missile is steered to where the target will be when it gets there
            Vector3 rel = V("Target").CoM - missile.transform.position, tv = V("Target").srf_velocity;
            // Recomputes the lead point from the target's offset and velocity, using the missile's
            // speed with a floor of 200 m/s and the seeker's lead time.
            Tracking.Lead(rel.x, rel.y, rel.z, tv.x, tv.y, tv.z, Mathf.Max(200f, missile.rb.velocity.magnitude), seeker.leadSeconds, out double x, out double y, out double z);
            Vector3 aim = Bda.MissileTargetPosition(missile.FindModuleImplementing<MissileLauncher>());
            // BDArmory's aim point must lie within 10 m of that recomputed lead.
            Assert.True((aim - missile.transform.position - new Vector3((float)x, (float)y, (float)z)).magnitude < 10);
            // The aim lies more than 50 m ahead of the target along its direction of travel, so
            // the missile is leading it rather than chasing it.
            Assert.True(aim.z - V("Target").CoM.z > 50);

            StepUntil(() => V(Optical) == null, 10);
            Step(0.5f);
            // A direct hit either removes the target or leaves less than 200 hit points across its
            // parts.
            Assert.True(V("Target") == null || V("Target").parts.Sum(Hp) < 200);
        }

        [Fact]
        public void SeekerFiredFromACraftWithoutItsKindOfSensorGetsNoLock()
        {
            // a CommNet tracker is no optical camera
            string log = Seek("OpticalSeekerMissile", "CommNetSignalTracker", Crossing, "", 2);
            Assert.Contains("[FFW] " + Optical + ": no optical sensor aboard Launcher: no lock.", log);
            Assert.Contains("[FFW] " + Optical + ": optical seeker on nothing (no target set).", log);
            var seeker = M<ModuleFFWSeeker>(Optical);
            Assert.Null(seeker.Target);
            Assert.Equal("optical: no lock (no sensor aboard)", seeker.status);
            // not steered: the missile still aims where the target was at launch, far behind it now
            Assert.True(V("Target").CoM.z - Bda.MissileTargetPosition(M<MissileLauncher>(Optical)).z > 100);
        }

        /// <summary>
        /// Each case pairs a missile with its sensor and a target that the sensor either detects or
        /// does not. The fifth case turns on a cloak before firing.
        /// </summary>
        [Theory]
        [InlineData("CommNetSeekerMissile", "CommNetSignalTracker", "PART { name = probeCoreOcto_v2 }", "", "CommNet: tracking Target")]
        [InlineData("CommNetSeekerMissile", "CommNetSignalTracker", "PART { name = fuelTankSmallFlat }", "", "CommNet: no target")]
        [InlineData("PsionicSeekerMissile", "PsionicTargetSensor", "PART { name = mk1pod_v2  crew = Jebediah Kerman }", "", "consciousness field: tracking Target")]
        [InlineData("PsionicSeekerMissile", "PsionicTargetSensor", "PART { name = probeCoreOcto_v2 }", "", "consciousness field: no target")]
        [InlineData("OpticalSeekerMissile", "OpticalTrackingCamera", "PART { name = CloakingDevice }",
            "EVENT { vessel = Target  part = 0  module = ModuleFFWCloak  name = OnAction }\n", "optical: no target")]
        public void SeekerTracksWhatItsKindSenses(string missile, string sensor, string target, string extra, string status)
        {
            Seek(missile, sensor, target, extra, 0.5f);
            // The seeker module is found on whichever vessel carries it, so the test does not
            // depend on each missile's vessel name.
            var seeker = FlightGlobals.Vessels.SelectMany(v => v.parts).Select(p => p.FindModuleImplementing<ModuleFFWSeeker>()).Single(m => m != null);
            // Target stays set to the fired-at vessel whether or not the seeker is tracking it.
            Assert.Same(V("Target"), seeker.Target);
            Assert.Equal(status, seeker.status);
            // The Tracking flag must agree with the status text.
            Assert.Equal(status.Contains("tracking"), seeker.Tracking);
        }

        [Fact]
        public void OpticalSeekerGoesForAHologramOfItsCloakedTarget()
        {
            string log = Seek("OpticalSeekerMissile", "OpticalTrackingCamera", "PART { name = CloakingDevice }  PART { name = HologramProjector  parent = 0 }",
                "EVENT { vessel = Target  part = 0  module = ModuleFFWCloak  name = OnAction }\nEVENT { vessel = Target  part = 1  module = ModuleFFWHologram  name = Project }\n", 1);
            Assert.Contains("[FFW] " + Optical + ": Target is cloaked; going for one of its holograms.", log);
            Vessel target = V("Target");
            Vector3 aim = Bda.MissileTargetPosition(M<MissileLauncher>(Optical));
            // the target only falls, so the lead point lies straight above or below what it aims at
            Func<Vector3, float> across = p => new Vector2(p.x - aim.x, p.z - aim.z).magnitude;
            // One of the first six holograms must lie within 0.5 m of the aim horizontally.
            Assert.Contains(Enumerable.Range(0, 6), i => Targets.Hologram(target, i) is Vector3 h && across(h) < 0.5f);
            // The real target is more than 5 m off the aim, so the missile is not steering at it.
            Assert.True(across(target.CoM) > 5);
        }

        // ---- the phase missile ----

        [Fact]
        public void PhaseMissileSlipsOutNearItsTargetAndGoesOffInsideItsForceField()
        {
            const string Phase = "Phase Shift Missile";
            Seek("PhaseMissile", "OpticalTrackingCamera", "PART { name = ForceFieldGenerator }  PART { name = mk1pod_v2  parent = 0 }",
                "EVENT { vessel = Target  part = 0  module = ModuleFFWForceField  name = OnAction }\n", 0.5f);
            // Before phasing out, the missile has exactly one trail.
            Assert.Single(UnityEngine.Object.FindObjectsOfType<RibbonTrail>());
            Vessel target = V("Target");
            float hp = target.parts.Sum(Hp);
            Part missile = V(Phase).rootPart;
            // Phasing out shows as the missile's rigidbody turning kinematic, so the test steps
            // until that happens.
            string log = StepUntil(() => missile.rb.isKinematic, 10);
            Match gone = Regex.Match(log, @"\[FFW\] " + Phase + @": phased out (\d+) m from Target\.");
            Assert.True(gone.Success, log);
            // The phase-out happens between 1 and 100 m from the target.
            Assert.InRange(Num(gone, 1), 1, 100);
            // The force field is up when the missile phases out, so the later blast goes off
            // inside it.
            Assert.True(ModuleFFWForceField.Shields(target));

            // out of the world: drawn nowhere, struck by nothing, its trail gone, carried beside the target
            Assert.All(missile.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
            Assert.All(missile.GetComponentsInChildren<Collider>(true), c => Assert.False(c.enabled));
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<RibbonTrail>());
            // Records the missile's position and rotation, and the target's centre of mass, before
            // a 0.2 s step.
            Vector3 was = missile.transform.position, targetWas = target.CoM;
            Quaternion turn = missile.transform.rotation;
            Step(0.2f);
            // The missile's displacement matches the target's to within 0.1 m, so it moves along
            // with the target.
            Assert.InRange((missile.transform.position - was - (target.CoM - targetWas)).magnitude, 0, 0.1f);
            // held kinematic, and BDArmory's own step skipped: it no longer turns after its target
            Assert.True(missile.rb.isKinematic);
            // Under 0.01° of turn over 0.2 s shows that BDArmory's own step no longer turns it.
            Assert.InRange(Quaternion.Angle(turn, missile.transform.rotation), 0, 0.01f);

            log = StepUntil(() => V(Phase) == null, 2);
            Assert.Contains("[FFW] " + Phase + ": back in phase inside Target, detonating.", log);
            // the blast inside the hull goes through the raised force field: nothing blocked, nothing paid for
            log += Step(0.5f);
            // The internal blast either removes the target or costs it more than 100 hit points in
            // total.
            Assert.True(target == null || target.parts.Sum(Hp) < hp - 100);
            // No force field collapse is logged, so the shield paid nothing for the blast.
            Assert.DoesNotContain("force field collapsed", log);
        }

        [Fact]
        public void WithoutHarmonyTheMissilePatchesAreMissingAndThePhaseMissileStillGoesOff()
        {
            // the target carries a ramjet missile too
            string log = Seek("PhaseMissile", "OpticalTrackingCamera", "PART { name = mk1pod_v2 }  PART { name = RamjetMissile  parent = 0 }",
                "MODS { skip = 0Harmony }\n", 8, Scene.Run);
            // Scene.Run with the Harmony assembly skipped. Each of the two patches logs its own
            // warning.
            Assert.Contains("[WRN] [FFW] Couldn't patch BDArmory's MissileLauncher.OnFixedUpdate: a phase-shift missile out of phase is only held by its own step.", log);
            Assert.Contains("[WRN] [FFW] Couldn't patch BDArmory's MissileLauncher.CheckMiss: cruise missiles may still self-destruct as a \"miss\".", log);
            // The phase missile still detonates inside the target without the patches.
            Assert.Contains("[FFW] Phase Shift Missile: back in phase inside Target, detonating.", log);
        }

        // ---- the swarm missile ----

        [Fact]
        public void SwarmMissileSplitsIntoDartsThatPunchThroughThePartsInTheirWay()
        {
            // the target lies along the line of fire: a pod in front, an engine behind it, a probe core last
            string log = Scene.RunHere("VESSEL { name = Launcher  position = 0,5000,0  active = true  PART { name = probeCoreOcto_v2 }  PART { name = SwarmMissile  parent = 0 } }\n" +
                "VESSEL { name = Target  position = 100,5000,0  rotation = 0,0,90  PART { name = mk1pod_v2 }  PART { name = liquidEngine  parent = 0 }  PART { name = probeCoreOcto_v2  parent = 1 } }\n" +
                "TARGET { vessel = Launcher  target = Target }\nSTEP { seconds = 0.5 }\nFIRE { vessel = Launcher  part = 1  target = Target }\nSTEP { seconds = 1 }");
            // The missile splits 100 to 109 m from the target.
            Assert.Matches(@"\[FFW\] Swarm Missile: split into 100 darts 10\d m from its target\.", log);
            Assert.Null(V("Swarm Missile"));
            // The launcher's root still reads 100 from Hp, so the split caused no blast near it.
            Assert.Equal(100, Hp(V("Launcher").rootPart));   // the darts are the warhead: no blast by the launcher
            // the darts that missed fly on, falling: in 1 s gravity takes 9.7 m/s off their speed upwards
            var flying = (System.Collections.IList)typeof(DartManager).GetField("darts", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(DartManager.Instance);
            object dart = flying[0];
            FieldInfo vel = dart.GetType().GetField("Vel");
            Transform body = FlightGlobals.currentMainBody.transform;
            // Each dart's Vel is stored in the main body's frame, so it is turned into world
            // directions to compare with world up.
            Vector3 was = body.TransformDirection((Vector3)(Vector3d)vel.GetValue(dart));
            Step(1);
            Vector3 fell = body.TransformDirection((Vector3)(Vector3d)vel.GetValue(dart)) - was;
            // Over one second the upward velocity changes by -9.4 to -10 m/s, which is gravity.
            // The next check allows under 0.3 m/s of horizontal change.
            Assert.InRange(fell.y, -10f, -9.4f);
            Assert.InRange(Mathf.Abs(fell.x) + Mathf.Abs(fell.z), 0, 0.3f);

            // each dart that gets through deals 80 to the pod, 80 x 0.67 x 5 to the engine (fragile), 80 x 0.67² to the core
            float[] lost = V("Target").parts.Select(p => p.FindModuleImplementing<HitpointTracker>()).Select(h => h.maxHitPoints - h.Hitpoints).ToArray();
            // Each dart that reaches the pod deals 80, so the pod's loss gives the dart count. It
            // must come out a whole number.
            float darts = lost[0] / 80f;
            Assert.True(darts >= 1 && Math.Abs(darts - Mathf.Round(darts)) < 1e-3, lost[0].ToString());
            // Through the pod a dart keeps 0.67 of its damage, and the fragile engine takes 5
            // times that. For 1 dart that is 268, and for 2 darts 536.
            Assert.Equal(darts * 80f * 0.67f * 5f, lost[1], 2);
            // After two parts a dart keeps 0.67², so 1 dart deals 35.912 to the core and 2 darts
            // deal 71.824.
            Assert.Equal(darts * 80f * 0.67f * 0.67f, lost[2], 2);
        }
    }
}
