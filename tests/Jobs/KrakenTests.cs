using System.Collections.Generic;
using System.Linq;
using BDArmory.Damage;
using FfwHost;
using KSP.UI;
using UnityEngine;
using Xunit;
using static FarFutureWeaponry.Tests.Jobs.Game;

namespace FarFutureWeaponry.Tests.Jobs
{
    /// <summary>The K.R.A.K.E.N. warhead: the glitch that shakes a craft, tears a share off, bends the rest and lets go.</summary>
    public class KrakenTests
    {

        /// <summary>Whether 10 points of damage to the part get through.</summary>
        static bool Hurts(Part p)
        {
            float before = Hp(p);
            BDArmory.StandIn.Damage(p, 10);
            return Hp(p) < before;
        }

        /// <summary>Where each part sits in its vessel's root frame.</summary>
        static Dictionary<Part, Vector3> Shape(Vessel v) =>
            v.parts.ToDictionary(p => p, p => Quaternion.Inverse(v.rootPart.transform.rotation) * (p.transform.position - v.rootPart.transform.position));

        [Fact]
        public void AHitOnTheActiveCraftDrawsScanlinesAndJittersTheFlightUiThenPutsItBack()
        {
            Scene.RunHere("VESSEL { name = A  position = 0,1000,0  rotation = 0,90,0  PART { name = KrakenMissile } }\n" +
                          "VESSEL { name = B  position = 60,1000,0  active = true  PART { name = mk1pod_v2 }  PART { name = fuelTankSmallFlat } }\n" +
                          "FIRE { vessel = A  part = 0  target = B  seconds = 0 }");
            RectTransform[] panels = new[] { UIMasterController.Instance.mainCanvas, UIMasterController.Instance.appCanvas }
                .SelectMany(c => c.transform.Cast<RectTransform>()).ToArray();
            Vector2[] at = panels.Select(p => p.anchoredPosition).ToArray();

            // the glitch starts 1.2 s after the hit, about 2.3 s after launch: bars each frame, panels thrown off within a few
            Step(3.8f);
            Assert.NotEmpty(Engine.Textures);
            Assert.Contains(Enumerable.Range(0, 25), _ => Step(0.02f) != null && panels.Where((p, i) => !p.anchoredPosition.Equals(at[i])).Any());

            // 3 s on, the bars are gone and the panels back where they were
            Step(3);
            Assert.Empty(Engine.Textures);
            Assert.Equal(at, panels.Select(p => p.anchoredPosition));
            Assert.All(panels, p => Assert.Null(p.GetComponent<CanvasGroup>()));
        }

        [Fact]
        public void TheGlitchShakesTearsOffAndBendsACraftHeldUnbreakableThenLetsGo()
        {
            Scene.RunHere("VESSEL { name = A  position = 0,1000,0  rotation = 0,90,0  PART { name = KrakenMissile } }\n" +
                          "VESSEL { name = B  position = 60,1000,0  active = true  PART { name = mk1pod_v2  crew = Jebediah Kerman }  PART { name = fuelTankSmallFlat }\n" +
                          "  PART { name = fuelTankSmallFlat  parent = 1 }  PART { name = liquidEngine  parent = 2 }  PART { name = elevon1  parent = 1 }\n" +
                          "  PART { name = elevon1  parent = 1 }  PART { name = probeCoreOcto_v2  parent = 0 }  PART { name = batteryPack  parent = 0 } }");
            Vessel b = V("B");
            Part[] parts = b.parts.ToArray();
            Dictionary<Part, Vector3> shape = Shape(b);
            var modified = new List<Vessel>();
            EventData<Vessel>.OnEvent heard = modified.Add;
            GameEvents.onVesselWasModified.Add(heard);
            try
            {
                // the warhead goes off about 2.3 s after launch; for 1.2 s the craft can still be hurt
                BDArmory.StandIn.Fire(V("A").parts[0], b, 0);
                Assert.Contains("[FFW] B: K.R.A.K.E.N. (8 parts).", Step(2.5f));
                Assert.True(Hurts(parts[1]));

                // then it shakes (the models jitter, the parts are pushed about), held unbreakable
                Step(1.2f);
                Assert.All(parts, p => Assert.Equal(1e9f, p.crashTolerance));
                Assert.All(parts.Skip(1), p => Assert.Equal(float.PositiveInfinity, p.attachJoint.Joint.breakForce));
                Assert.False(Hurts(parts[1]));
                Assert.True(UnityEngine.Object.FindObjectsOfType<ScreenGlitch>().Single().enabled);
                Assert.Contains(parts, p => p.transform.Find("model").localPosition != Vector3.zero);
                Assert.InRange(new Vector2((float)b.srf_velocity.x, (float)b.srf_velocity.z).magnitude, 0.05f, 5f);

                // after 3 s, round(8 x 0.2) parts come off and are flung, the others but the root are bent out of shape
                modified.Clear();
                Assert.Contains("[FFW] K.R.A.K.E.N.: 2 part(s) torn off, 5 bent out of shape.", Step(3));
                Assert.Contains(b, modified);
                Vessel[] debris = FlightGlobals.Vessels.Where(v => v.vesselName == "B Debris").ToArray();
                Assert.Equal(2, debris.Length);
                Assert.Equal(8, b.parts.Count + debris.Sum(d => d.parts.Count));
                Assert.All(debris, d => Assert.InRange((d.srf_velocity - b.srf_velocity).magnitude, 5, 45));
                Dictionary<Part, Vector3> bent = Shape(b);
                Assert.All(b.parts.Skip(1), p => Assert.NotEqual(shape[p], bent[p]));
                Assert.All(parts, p => Assert.Equal(Vector3.zero, p.transform.Find("model").localPosition));

                // 2 s later it lets go: crash tolerance and joint strength back, damage gets through, the new shape stays
                Step(2.1f);
                Assert.All(parts, p => Assert.Equal(p.partInfo.partPrefab.crashTolerance, p.crashTolerance));
                Assert.All(parts.Where(p => p.attachJoint != null), p => Assert.Equal(p.breakingForce, p.attachJoint.Joint.breakForce));
                Assert.True(Hurts(parts[0]));
                Assert.All(b.parts, p => Assert.InRange((bent[p] - Shape(b)[p]).magnitude, 0, 0.01f));
            }
            finally
            {
                GameEvents.onVesselWasModified.Remove(heard);
            }
        }
    }
}
