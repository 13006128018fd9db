using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using FfwHost;
using UnityEngine;
using Xunit;
using static FarFutureWeaponry.Tests.Jobs.Game;

namespace FarFutureWeaponry.Tests.Jobs
{
    /// <summary>The Living Flesh: infection, possession, growth and its effects, the hand-over and the flesh pilot,
    /// the eyes of the possessed, and the scenario's save and load.</summary>
    public class FleshTests
    {
        // A Living Flesh missile 60 m west of the target and facing it; both 1000 m up, falling together. Fired, it
        // goes off about 2.3 s later, 10 m short of the target's centre of mass.
        const string Missile = "VESSEL { name = A  position = 0,1000,0  rotation = 0,90,0  PART { name = LivingFleshMissile } }\n";

        // Jeb's pod, Bill's pod, a probe core and a battery.
        const string Crewed = "VESSEL { name = B  position = 60,1000,0  active = true  PART { name = mk1pod_v2  crew = Jebediah Kerman }\n" +
                              "  PART { name = mk1pod_v2  parent = 0  crew = Bill Kerman }  PART { name = probeCoreOcto_v2  parent = 0 }  PART { name = batteryPack  parent = 0 } }\n";

        static string Chance(float c) => "SETTINGS { possessionChance = " + c.ToString(CultureInfo.InvariantCulture) + " }\n";

        static Kerbal K(string name) => HighLogic.CurrentGame.CrewRoster[name].KerbalRef;

        static ConfigNode Flesh(ConfigNode game) => game.GetNodes("SCENARIO").First(s => s.GetValue("name") == "FleshScenario");

        static double D(ConfigNode n, string key) => double.Parse(n.GetValue(key), CultureInfo.InvariantCulture);

        [Fact]
        public void WarheadInfectsTheNearestVesselInRangeWithGrowthsScheduledByDistance()
        {
            string log = Scene.RunHere(Chance(0) + Missile +
                "VESSEL { name = B  position = 60,1000,0  PART { name = fuelTankSmallFlat }  PART { name = fuelTankSmallFlat }\n" +
                "  PART { name = fuelTankSmallFlat  parent = 1 }  PART { name = liquidEngine  parent = 2 }  PART { name = elevon1  parent = 1 } }\n" +
                "VESSEL { name = C  position = 60,1000,40  PART { name = fuelTankSmallFlat } }\n" +
                "FIRE { vessel = A  part = 0  target = B }  STEP { seconds = 4 }  SAVE { }");

            // C, in reach but farther, and the missile's own vessel are left alone
            Assert.Contains("[FFW] B: Living Flesh (5 part(s); possessed: none).", log);
            Assert.Single(log.Split('\n'), l => l.Contains(": Living Flesh ("));

            // one growth for each of B's parts, born later the farther it lies from the strike, the farthest after 20 s
            ConfigNode[] growths = Flesh(Saved(log)).GetNodes("GROWTH");
            Assert.Equal(V("B").parts.Select(p => p.flightID.ToString()).OrderBy(s => s), growths.Select(g => g.GetValue("part")).OrderBy(s => s));
            double far = growths.Max(g => ConfigNode.ParseVector3(g.GetValue("from")).magnitude);
            foreach (ConfigNode g in growths)
            {
                double frac = ConfigNode.ParseVector3(g.GetValue("from")).magnitude / far;
                Assert.Equal(20 * frac, D(g, "born") - D(g, "hit"), 3);
                Assert.Equal(1 - 0.5 * frac, D(g, "strength"), 2);
                Assert.Equal(far / 20, D(g, "speed"), 3);
                Assert.Equal("False", g.GetValue("applied"));
            }
        }

        [Theory]
        [InlineData(1f, "Jebediah Kerman, Bill Kerman")]
        [InlineData(0f, "none")]
        public void EachKerbalAboardIsPossessedAtTheSettingsChance(float chance, string taken)
        {
            string log = Scene.RunHere(Chance(chance) + Missile + Crewed + "FIRE { vessel = A  part = 0  target = B }  STEP { seconds = 4 }");

            Assert.Contains("[FFW] B: Living Flesh (4 part(s); possessed: " + taken + ").", log);
            bool all = chance == 1;
            Assert.Equal(all, log.Contains("[Screen] <color=#ff5040>Jebediah Kerman, Bill Kerman have been taken over by the Living Flesh.</color>"));
            foreach (string name in new[] { "Jebediah Kerman", "Bill Kerman" })
            {
                Assert.Equal(all, FleshScenario.Possessed(name));
                Assert.Equal(all, K(name).GetComponent<FleshKerbal>() != null);
                Assert.Equal(all, log.Contains("[FFW] " + name + ": possessed look applied (11 lumps, third eye)."));
            }
        }

        [Fact]
        public void ASecondStrikeNeitherRegrowsPartsNorRollsThePossessedAgain()
        {
            string log = Scene.RunHere(Chance(1) + Missile + Crewed +
                "VESSEL { name = A2  position = -40,1000,0  rotation = 0,90,0  PART { name = LivingFleshMissile } }\n" +
                "FIRE { vessel = A  part = 0  target = B }  FIRE { vessel = A2  part = 0  target = B }  STEP { seconds = 4 }");

            Assert.Contains("[FFW] B: Living Flesh (4 part(s); possessed: Jebediah Kerman, Bill Kerman).", log);
            Assert.Contains("[FFW] B: Living Flesh (0 part(s); possessed: none).", log);
        }

        [Fact]
        public void GrowthLimitsEnginesDeafensControlSurfacesAndLeaksAResource()
        {
            string parts = "PART { name = mk1pod_v2 }  PART { name = batteryPack  parent = 0 }";
            for (int i = 0; i < 6; i++)
                parts += "  PART { name = fuelTankSmallFlat  parent = " + (i == 0 ? 0 : 2 + 3 * (i - 1)) + " }  PART { name = liquidEngine  parent = " + (2 + 3 * i) +
                         " }  PART { name = elevon1  parent = " + (2 + 3 * i) + " }";
            string log = Scene.RunHere(Missile + "VESSEL { name = B  position = 60,1000,0  " + parts + " }\n" +
                                       "FIRE { vessel = A  part = 0  target = B }  STEP { seconds = 30 }  SAVE { }");

            // each engine keeps full thrust or drops to 0-25 %, each surface ignores all three axes or none
            Vessel b = V("B");
            var engines = b.FindPartModulesImplementing<ModuleEngines>();
            Assert.All(engines, e => Assert.True(e.thrustPercentage == 100 || e.thrustPercentage <= 25));
            Assert.Contains(engines, e => e.thrustPercentage < 100);
            var surfaces = b.FindPartModulesImplementing<ModuleControlSurface>();
            Assert.All(surfaces, c => Assert.True(c.ignorePitch == c.ignoreYaw && c.ignoreYaw == c.ignoreRoll));
            Assert.Contains(surfaces, c => c.ignorePitch);

            // a leaking part loses its one resource at 1 % of capacity a second since the growth was born; nothing
            // else drains, electric charge never leaks
            ConfigNode[] growths = Flesh(Saved(log)).GetNodes("GROWTH");
            Assert.Contains(growths, g => g.GetValue("leak") != "");
            double now = Planetarium.GetUniversalTime();
            foreach (Part p in b.parts)
            {
                ConfigNode g = growths.Single(x => x.GetValue("part") == p.flightID.ToString());
                Assert.Equal("True", g.GetValue("applied"));
                foreach (PartResource r in p.Resources)
                    Assert.Equal(r.resourceName == g.GetValue("leak") ? r.maxAmount * (1 - 0.01 * (now - D(g, "born"))) : r.maxAmount, r.amount, 0.05);
            }
        }

        [Fact]
        public void GrownPartsDragInTheAir()
        {
            // B is struck; C falls alongside, out of the warhead's reach
            string parts = "PART { name = mk1pod_v2 }  PART { name = fuelTankSmallFlat }  PART { name = fuelTankSmallFlat  parent = 1 }  PART { name = liquidEngine  parent = 2 }";
            Scene.RunHere(Missile.Replace(",1000,", ",6000,") + "VESSEL { name = B  position = 60,6000,0  " + parts + " }\n" +
                          "VESSEL { name = C  position = 60,6000,400  " + parts + " }\nFIRE { vessel = A  part = 0  target = B }  STEP { seconds = 12 }");
            Assert.Equal(V("C").srf_velocity.y, V("B").srf_velocity.y, 2);

            // once the growth is born and grown, B falls slower, straight down
            Step(18);
            Assert.All(V("B").parts, p => Assert.NotNull(p.transform.Find("FFW Living Flesh")));
            Assert.InRange(V("B").srf_velocity.y - V("C").srf_velocity.y, 5, 50);
            Assert.Equal(0, V("B").srf_velocity.x, 1);
        }

        [Theory]
        [InlineData("PART { name = mk1pod_v2  parent = 0  crew = Bill Kerman }", 1, "control handed to Mk1 Command Pod (its pilot is possessed)")]
        [InlineData("PART { name = mk1pod_v2  parent = 0  crew = Bill Kerman }  PART { name = probeCoreOcto_v2  parent = 0 }", 2, "control handed to OKTO Probe Core (its pilot is possessed)")]
        [InlineData("PART { name = mk1pod_v2  parent = 0 }", 0, "flown by the Living Flesh")]
        public void APossessedPilotHandsTheCraftToTheBestCleanCommandPart(string others, int control, string line)
        {
            // a probe core outranks a crewed pod; a pod without its crew doesn't count, and then the flesh flies
            string log = Scene.RunHere("SCENARIO { name = FleshScenario  possessed = Jebediah Kerman }\n" +
                                       "VESSEL { name = B  position = 0,1000,0  PART { name = mk1pod_v2  crew = Jebediah Kerman }  " + others + " }  STEP { seconds = 1 }  REPORT { }");

            Assert.Contains("[FFW] B: " + line + ".", log);
            Assert.Same(V("B").parts[control], V("B").GetReferenceTransformPart());
            // the flesh's hand on the controls: full throttle; a clean command part leaves them be
            Assert.Equal(control == 0, Regex.IsMatch(log, @"VESSEL B[^\n]*, controls pitch \S+ yaw \S+ roll \S+ throttle 1\r?\n"));
            Assert.Equal(control == 0, log.Contains(", controls "));
        }

        [Theory]
        [InlineData("Kerbin", true, 1f, 1f)]      // the sea, east of the coast: yaw right
        [InlineData("Duna", false, 0.93f, 0f)]    // the north pole, straight ahead: climb towards the cruise height
        [InlineData("Mun", false, -1f, float.NaN)] // the ground: pitch down
        public void TheFleshFliesAtFullThrottleTowardsItsGoal(string body, bool ocean, float pitch, float yaw)
        {
            // just north of the equator, the pod's nose points north
            Scene.RunHere(Chance(1) + Missile.Replace("0,1000,0", "0,1000,500") + "VESSEL { name = B  position = 60,1000,500  rotation = 90,0,0  active = true\n" +
                          "  PART { name = mk1pod_v2  crew = Jebediah Kerman }  PART { name = fuelTankSmallFlat } }");
            Vessel b = V("B");
            b.ActionGroups.SetGroup(KSPActionGroup.SAS, true);
            BDArmory.StandIn.Fire(V("A").parts[0], b, 0);
            Assert.Contains("[FFW] B: flown by the Living Flesh.", Step(4));
            Assert.False(b.ActionGroups[KSPActionGroup.SAS]);

            // the goal is looked at again every 30 s; by then B has landed
            FlightGlobals.currentMainBody.bodyName = body;
            FlightGlobals.currentMainBody.ocean = ocean;
            Step(31);
            Assert.Equal(1, b.ctrlState.mainThrottle);
            Assert.Equal(pitch, b.ctrlState.pitch, 0.01);
            if (!float.IsNaN(yaw)) Assert.Equal(yaw, b.ctrlState.yaw, 0.01);
        }

        [Fact]
        public void APossessedKerbalsEyesAreRefusedOrRedirected()
        {
            // looking through Jeb's eyes gives Bill's
            string log = Scene.RunHere("SCENARIO { name = FleshScenario  possessed = Jebediah Kerman }\n" + Chance(1) + Missile + Crewed +
                                       "STEP { seconds = 0.1 }  IVA { crew = Jebediah Kerman }");
            Assert.Contains("[Camera] IVA: Bill Kerman", log);
            CameraManager cm = CameraManager.Instance;

            // Bill taken over while the view is his: back to the flight view (its message 3 s after the last)
            Step(3);
            BDArmory.StandIn.Fire(V("A").parts[0], V("B"), 0);
            log = Step(4);
            Assert.Contains("[Screen] <color=#ff5040>The Living Flesh has your Kerbal's eyes.</color>", log);
            Assert.Equal(CameraManager.CameraMode.Flight, cm.currentCameraMode);

            // with nobody healthy aboard the view is refused
            log = Scene.RunHere("SCENARIO { name = FleshScenario  possessed = Jebediah Kerman  possessed = Bill Kerman }\n" + Crewed +
                                "STEP { seconds = 0.1 }  IVA { crew = Jebediah Kerman }");
            Assert.Contains("[host] IVA: refused.", log);
            Assert.Equal(CameraManager.CameraMode.Flight, CameraManager.Instance.currentCameraMode);
        }

        [Fact]
        public void TheScenarioSavesGrowthsAndThePossessedAndTheGrowthGoesOnAfterLoading()
        {
            string log = Scene.RunHere(Chance(1) + Missile + Crewed + "FIRE { vessel = A  part = 0  target = B }  STEP { seconds = 4 }  SAVE { }");
            ConfigNode game = Saved(log), flesh = Flesh(game);
            Assert.Equal(new[] { "Jebediah Kerman", "Bill Kerman" }, flesh.GetValues("possessed"));
            Assert.Equal(4, flesh.GetNodes("GROWTH").Length);
            Assert.All(flesh.GetNodes("GROWTH"), g => Assert.Equal("False", g.GetValue("applied")));

            // B loaded back with its part ids, and the scenario with it
            ConfigNode saved = game.GetNodes("FLIGHTSTATE")[0].GetNodes("VESSEL").Single(v => v.GetValue("name") == "B");
            string parts = string.Concat(saved.GetNodes("PART").Select(p => "PART { name = " + p.GetValue("name") + "  uid = " + p.GetValue("uid") +
                (p.HasValue("parent") ? "  parent = " + p.GetValue("parent") : "") + string.Concat(p.GetValues("crew").Select(c => "  crew = " + c)) + " }\n"));
            // a craft made later takes ids that no part in flight holds
            log = Scene.RunHere(flesh.ToString() + "VESSEL { name = B  position = 0,1000,0\n" + parts + "}\nSTEP { seconds = 1 }\n" +
                                "VESSEL { name = Clean  position = 0,1000,300  PART { name = probeCoreOcto_v2 }  PART { name = batteryPack } }\nSTEP { seconds = 24 }  SAVE { }");
            Assert.All(V("Clean").parts, p => Assert.Null(p.transform.Find("FFW Living Flesh")));

            Assert.Contains("[FFW] B: control handed to OKTO Probe Core (its pilot is possessed).", log);
            Assert.DoesNotContain(": Living Flesh (", log);
            Assert.All(V("B").parts, p => Assert.NotNull(p.transform.Find("FFW Living Flesh")));
            ConfigNode again = Flesh(Saved(log));
            Assert.Equal(flesh.GetNodes("GROWTH").Select(g => g.GetValue("part") + " " + g.GetValue("seed") + " " + g.GetValue("born")),
                         again.GetNodes("GROWTH").Select(g => g.GetValue("part") + " " + g.GetValue("seed") + " " + g.GetValue("born")));
            Assert.All(again.GetNodes("GROWTH"), g => Assert.Equal("True", g.GetValue("applied")));
        }

        [Fact]
        public void ASaveDropsTheGrowthsOfLostPartsAndTheDeadAmongThePossessed()
        {
            string log = Scene.RunHere(Chance(1) + Missile + Crewed +
                                       "FIRE { vessel = A  part = 0  target = B }  STEP { seconds = 4 }  DAMAGE { vessel = B  part = 1  amount = 5000 }  STEP { seconds = 0.1 }  SAVE { }");

            ConfigNode flesh = Flesh(Saved(log));
            Assert.Equal(new[] { "Jebediah Kerman" }, flesh.GetValues("possessed"));
            Assert.Equal(V("B").parts.Select(p => p.flightID.ToString()).OrderBy(s => s), flesh.GetNodes("GROWTH").Select(g => g.GetValue("part")).OrderBy(s => s));
            Assert.Equal(3, flesh.GetNodes("GROWTH").Length);
        }
    }
}
