/*
 * Runs the mod's weapon parts inside whole game scenes and checks what they leave behind. Each
 * test writes a scene script as text (vessels, FIRE, STEP, EVENT, SAVE, REPORT, TREE), runs it
 * with Scene.RunHere, then reads both the captured log and the live objects the scene left,
 * through the Game helpers V, P, M, Hp and Count. Commands run in order, so a FIRE only acts
 * during the STEPs that follow it. Later calls to Step carry on the same world, which is why tests
 * in this assembly run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BDArmory.Bullets;
using BDArmory.Damage;
using BDArmory.FX;
using BDArmory.Weapons;
using FfwHost;
using UnityEngine;
using Xunit;
using static FarFutureWeaponry.Tests.Jobs.Game;

namespace FarFutureWeaponry.Tests.Jobs
{
    /// <summary>Guns and lasers (issue 9): heavy laser, tractor beam, repulsor, antimatter containment, charge sparks and
    /// the weapon's state, bullet trails and impact flashes.</summary>
    public class GunTests
    {
        /// <summary>A scene: the shooter A, a probe core carrying the weapon part, then the rest.</summary>
        static string With(string weapon, string rest) =>
            "VESSEL { name = A  position = 0,2000,0  active = true  PART { name = probeCoreOcto_v2 }  PART { name = " + weapon + "  parent = 0 } }\n" + rest;

        // ---- the heavy laser ----

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void HeavyLaserHeatsEveryPartOfTheCraftItHoldsUnlessShielded(bool shielded)
        {
            // Doubled braces survive the interpolation as single scene braces. When shielded, B's
            // middle part is a force field generator whose OnAction event fires a full second
            // before the shot; TREE then prints the plasma strands counted below.
            string log = Scene.RunHere(With("HeavyLaser", $@"
VESSEL {{ name = B  position = 300,2000,0
         PART {{ name = liquidEngine }}  PART {{ name = {(shielded ? "ForceFieldGenerator" : "probeCoreOcto_v2")}  parent = 0 }}  PART {{ name = batteryPack  parent = 0 }} }}
{(shielded ? "EVENT { vessel = B  part = 1  module = ModuleFFWForceField  name = OnAction }" : "")}
STEP {{ seconds = 1 }}
FIRE {{ vessel = A  part = 1  target = B  seconds = 1 }}
STEP {{ seconds = 0.2 }}
TREE {{ object = FFW plasma strand }}"));
            // The shooter's own parts are never heated: they show what every part would read unheated.
            double ambient = P("A", 0).temperature;
            // The shooter's weapon part must match its own probe core to within 0.001, so the beam
            // never warms its own craft.
            Assert.Equal(ambient, P("A", 1).temperature, 0.001);
            Part struck = P("B", 0);
            if (shielded)
            {
                // 1250 is the value the test reads as the struck engine's full hitpoints; behind
                // the shield it loses none of them.
                Assert.Equal(1250f, Hp(struck));
                // Shielded, no part of B may warm at all, not even the one the beam was aimed at.
                Assert.All(V("B").parts, p => Assert.Equal(ambient, p.temperature, 0.001));
                return;
            }
            // How long the beam held on B, from the damage it dealt.
            float held = (1250f - Hp(struck)) / M<ModuleWeapon>("A", 1).laserDamage;
            // held is the damage done divided by damage per second; e.g. damage of 0.2 times
            // laserDamage gives 0.2 s, matching the 0.2 s STEP after FIRE, with 0.01 s allowed
            // either way for frame steps.
            Assert.InRange(held, 0.19f, 0.21f);
            float rate = M<ModuleFFWHeavyLaser>("A", 1).heatPerSecond;
            // Every part of B warms by the same amount, not just the struck one: e.g. a
            // heatPerSecond of 100 held for 0.2 s gives 20 degrees over ambient, within 0.05.
            Assert.All(V("B").parts, p => Assert.Equal(rate * held, p.temperature - ambient, 0.05));
            // Its three strands, drawn, 48 points each.
            Assert.Equal(3, Count(log, "TREE FFW plasma strand\n"));
            // Only LineRenderer lines with exactly 48 points are counted, so each of the three
            // strands must be drawn at that resolution.
            Assert.Equal(3, Regex.Matches(log, @"- LineRenderer \[[^\n]* points 48 ").Count);
        }

        // ---- the tractor beam ----

        [Fact]
        public void TractorPullsCraftInItsConeToTheHoldPointSilently()
        {
            // B is 100 m ahead along x, Beside is at the same range but 60 m off to the side, and
            // Behind is 60 m behind the muzzle. Firing lasts 10 s and the step 8 s, so the beam is
            // still holding when the test reads the scene.
            string log = Scene.RunHere(With("TractorBeam", @"
VESSEL { name = B  position = 100,2000,0  PART { name = probeCoreOcto_v2 }  PART { name = fuelTankSmallFlat  parent = 0 } }
VESSEL { name = Beside  position = 100,2000,60  PART { name = probeCoreOcto_v2 } }
VESSEL { name = Behind  position = -60,2000,0  PART { name = probeCoreOcto_v2 } }
FIRE { vessel = A  part = 1  target = B  seconds = 10 }
STEP { seconds = 8 }"));
            var tractor = M<ModuleFFWTractor>("A", 1);
            Transform muzzle = P("A", 1).FindModelTransform(tractor.muzzleTransform);
            Vector3 size = V("B").vesselSize;
            // The hold point adds half of B's largest extent to holdDistance; e.g. a holdDistance
            // of 20 and a vesselSize of (2,4,2) give 22 m from the muzzle to B's centre of mass.
            float hold = tractor.holdDistance + 0.5f * Mathf.Max(size.x, Mathf.Max(size.y, size.z));
            Assert.Equal(hold, Vector3.Distance(V("B").CoM, muzzle.position), 0.5);
            // A relative speed under 0.5 m/s shows that B is held in place rather than still
            // flying past the hold point.
            Assert.InRange((V("B").srf_velocity - V("A").srf_velocity).magnitude, 0, 0.5);
            // Outside the cone, and behind the muzzle: left where they were.
            Assert.Equal(new Vector3(100, 0, 60), P("Beside", 0).transform.position - P("A", 0).transform.position, Near(0.2f));
            Assert.Equal(new Vector3(-60, 0, 0), P("Behind", 0).transform.position - P("A", 0).transform.position, Near(0.2f));
            // Starting from 2000 EC, the charge drops by eight seconds of ecPerSecond; the 5 EC
            // margin absorbs frame granularity.
            Assert.Equal(2000 - 8 * tractor.ecPerSecond, P("A", 1).Resources.Get("ElectricCharge").amount, 5.0);
            // The beam strikes B, but BDArmory leaves no hit effect for it; the cone is up.
            Assert.Contains("[BDArmory.ModuleWeapon]: A's Tractor Beam strikes", log);
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<BulletHitFX>());
            Assert.Single(Named("FFW tractor cone"));
        }

        /// <summary>
        /// Two thousand EC at 200 EC/s lasts 10 s, so by 10.6 s the beam has let go and B has
        /// fallen for about 0.6 s, about 5.9 m/s under gravity, which is inside the -7 to -3 range
        /// checked below.
        /// </summary>
        [Fact]
        public void TractorOutOfChargeWarnsOnceAndLetsGo()
        {
            // A on the ground holds B up against gravity until its charge (2000 EC at 200/s) runs out.
            string log = Scene.RunHere(@"
VESSEL { name = A  position = 0,1,0  active = true  PART { name = TractorBeam } }
VESSEL { name = B  position = 10,40,0  PART { name = probeCoreOcto_v2 } }
FIRE { vessel = A  part = 0  target = B  seconds = 20 }
STEP { seconds = 10.6 }");
            // Exactly one warning, even though the FIRE command runs for 20 s and the charge stays
            // empty for the rest of it.
            Assert.Equal(1, Count(log, "[Screen] Tractor beam: not enough ElectricCharge (200/s)."));
            Assert.InRange(V("B").altitude, 2, 10);
            Assert.InRange(V("B").srf_velocity.y, -7, -3);
            Assert.Empty(Named("FFW tractor cone")); // down: only active objects are found
        }

        /// <summary>The art's BDArmory emitter, matched by its type name.</summary>
        class BDAGaplessParticleEmitter : MonoBehaviour
        {
        }

        /// <summary>
        /// The emitters are added to the loaded prefab's model before it is instantiated, so the
        /// flying copy carries both of them in from the start.
        /// </summary>
        [Fact]
        public void TractorStripsTheParticleEmittersOfItsModel()
        {
            // An empty scene still loads the game, so PartLoader can find the TractorBeam part.
            Scene.RunHere("");
            // Art with a smoke emitter of each kind.
            AvailablePart info = PartLoader.getPartInfoByName("TractorBeam");
            var smoke = new GameObject("smoke");
            // With worldPositionStays false, the smoke object keeps its local placement under the
            // model.
            smoke.transform.SetParent(info.partPrefab.transform.Find("model"), false);
            smoke.AddComponent<KSPParticleEmitter>();
            smoke.AddComponent<BDAGaplessParticleEmitter>();
            Part part = UnityEngine.Object.Instantiate(info.partPrefab);
            part.partInfo = info;
            part.gameObject.SetActive(true);
            // The hand-built part becomes a one-part vessel at 2000 m, the same way scene vessels
            // start.
            Vessel.Create("A", new List<Part> { part }, new Vector3(0, 2000, 0), Quaternion.identity, Vector3.zero);

            // A single 0.1 s step is enough for the module to strip the emitters and log how many
            // it removed.
            string log = Step(0.1f);
            Assert.Contains("[FFW] Tractor Beam: removed 2 of the model's particle emitter(s).", log);
            // Passing true includes inactive children, so an emitter that was merely disabled
            // would still fail this check.
            Assert.Empty(part.GetComponentsInChildren<KSPParticleEmitter>(true));
            Assert.Empty(part.GetComponentsInChildren<BDAGaplessParticleEmitter>(true));
        }

        // ---- the repulsor ----

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RepulsorPushesOrPullsTheStruckCraftAsItsSavedToggleSays(bool pull)
        {
            // Pull mode is set by firing ToggleAction before FIRE; the closing SAVE prints the
            // module with its persisted pull field, which is matched at the end of the test.
            string log = Scene.RunHere(With("Repulsor", $@"
VESSEL {{ name = B  position = 600,2000,0  PART {{ name = liquidEngine }}  PART {{ name = fuelTankSmallFlat  parent = 0 }} }}
{(pull ? "EVENT { vessel = A  part = 1  module = ModuleFFWRepulsor  name = ToggleAction }" : "")}
FIRE {{ vessel = A  part = 1  target = B  seconds = 1 }}
STEP {{ seconds = 0.8 }}
SAVE {{ }}"));
            // The direction comes from the toggle, so only the size of Impulse is used here.
            float impulse = Math.Abs(M<ModuleWeapon>("A", 1).Impulse);
            Vector3 away = (V("B").CoM - V("A").CoM).normalized;
            float mass = V("B").parts.Sum(p => p.rb.mass);
            // Momentum along the beam: the laser's impulse per second, for the 0.8 s it held, with the toggle's sign.
            float along = Vector3.Dot(V("B").srf_velocity - V("A").srf_velocity, away) * mass;
            Assert.Equal((pull ? -1 : 1) * impulse * 0.8f, along, impulse * 0.05f);
            Assert.Matches(@"name = ModuleFFWRepulsor\s+pull = " + (pull ? "True" : "False"), log);
            // Hit effects are muted for tractor beams only.
            Assert.NotEmpty(UnityEngine.Object.FindObjectsOfType<BulletHitFX>());
        }

        // ---- antimatter containment ----

        [Fact]
        public void ContainmentDrawsChargeAndAnnihilatesAndHeatsWhenPowerFails()
        {
            // Kept pays 1 EC/s from its own 200; Drained's tractor, firing at nothing, runs its 2200 EC dry in about 11 s.
            string log = Scene.RunHere(@"
VESSEL { name = Kept  position = 0,80000,0  PART { name = AntimatterTank } }
VESSEL { name = Drained  position = 100,80000,0  active = true  PART { name = AntimatterTank }  PART { name = TractorBeam  parent = 0 } }
FIRE { vessel = Drained  part = 1  seconds = 30 }
STEP { seconds = 12 }
REPORT { }
STEP { seconds = 4 }");
            var kept = M<ModuleFFWContainment>("Kept", 0);
            Assert.Equal("Contained (1 EC/s)", kept.status);
            // Kept is read after 12 + 4 = 16 s at 1 EC/s, so 200 - 16 = 184 EC.
            Assert.Equal(200 - 16.0, P("Kept", 0).Resources.Get("ElectricCharge").amount, 0.05);
            Assert.Equal(1.0, P("Kept", 0).Resources.Get("Antimatter").amount);

            Part tank = P("Drained", 0);
            // Each of these lines must appear exactly once across the whole 16 s, however many
            // frames the failure lasts.
            Assert.Equal(1, Count(log, "[Screen] Antimatter Containment Tank: antimatter containment is losing power!"));
            // The REPORT taken at 12 s catches the status while the power is out and before
            // containment fails.
            Assert.Contains("status=\"NO POWER (", log);
            Assert.Equal(1, Count(log, "[WRN] [FFW] Antimatter Containment Tank on Drained: containment failed, 1 Antimatter annihilating."));
            Assert.Equal(1, Count(log, "[Screen] Antimatter Containment Tank: CONTAINMENT FAILED. Antimatter is annihilating!"));
            Assert.Equal("FAILED: annihilating", M<ModuleFFWContainment>("Drained", 0).status);
            // About 3 s at 0.001/s lost, all of it as heat in the tank: 3.6e7 kJ a unit.
            double lost = 1 - tank.Resources.Get("Antimatter").amount;
            // About 3 s of annihilation at 0.001 a second loses between 0.0025 and 0.0035 of the
            // single unit.
            Assert.InRange(lost, 0.0025, 0.0035);
            // The heat is the lost units times 3.6e7 kJ, divided by thermalMass and measured
            // against Kept's tank; e.g. 0.003 lost gives 108000 kJ. The tolerance is 5 %.
            Assert.Equal(lost * 3.6e7 / tank.thermalMass, tank.temperature - P("Kept", 0).temperature, lost * 3.6e7 / tank.thermalMass * 0.05);
        }

        // ---- charge sparks and the weapon's state ----

        [Fact]
        public void CannonChargesWithSparksThenFiresAnAntimatterRound()
        {
            // Firing for 2.5 s but stepping only 1 s leaves the cannon part-way through its charge
            // when it is read.
            string log = Scene.RunHere(With("AntimatterCannon", @"
VESSEL { name = B  position = 600,2000,0  PART { name = liquidEngine } }
FIRE { vessel = A  part = 1  target = B  seconds = 2.5 }
STEP { seconds = 1 }"));
            Assert.Contains("[FFW] Antimatter Cannon: charge sparks on fireTransform (with charge sound).", log);
            Transform sparks = P("A", 1).FindModelTransform("fireTransform").Find("FFW charge sparks");
            Assert.True(sparks.GetComponent<ParticleSystem>().particleCount > 0);
            Assert.True(sparks.GetComponent<Light>().enabled && sparks.GetComponent<Light>().intensity > 0);
            AudioSource sound = P("A", 1).GetComponent<AudioSource>();
            Assert.True(sound.isPlaying);
            // The charge sound's clip lasts exactly as long as the weapon's ChargeTime.
            Assert.Equal(M<ModuleWeapon>("A", 1).ChargeTime, sound.clip.length, 0.01);
            // Charging, before any shot: the weapon's state is the charge level.
            Assert.Equal(M<ModuleFFWWeaponState>("A", 1).chargeLevel, M<ModuleFFWWeaponState>("A", 1).Activity);
            // rounds is a text field; a full magazine reads "100".
            Assert.Equal("100", M<ModuleFFWContainment>("A", 1).rounds);

            // After 2.3 s in all, the log reports how long the charge flag was up, and exactly one
            // round has been spent.
            log = Step(1.3f);
            Assert.Matches(@"\[FFW\] Antimatter Cannon: charge flag up for 2\.0\d s of 2\.00 s\.", log);
            Assert.Equal("99", M<ModuleFFWContainment>("A", 1).rounds);
        }

        [Fact]
        public void CannonThatCannotPayAShotTakesNoAntimatter()
        {
            // The MODULE override sets ChargeTime to 0 and asks 0.25 Antimatter per shot from a
            // tank that holds 0.1, so no shot can be paid for; the FIRE has no target.
            Scene.RunHere(With("AntimatterCannon  MODULE { name = ModuleWeapon  ChargeTime = 0  requestResourceAmount = 0.25 }", @"
FIRE { vessel = A  part = 1  seconds = 1 }
STEP { seconds = 1 }"));
            Assert.Equal(0.1, P("A", 1).Resources.Get("Antimatter").amount, 6);
            Assert.Equal("Contained (1 EC/s)", M<ModuleFFWContainment>("A", 1).status);
        }

        [Fact]
        public void CannonShellsStrikeACraftFallingWithTheGun()
        {
            // Gunner's shells reach Hulk while both fall; Quick's shots at Slug change the order the rounds are stepped in.
            Scene.RunHere(@"
VESSEL { name = Gunner  position = 0,6000,0  active = true  PART { name = probeCoreOcto_v2 }  PART { name = AntimatterCannon  parent = 0 } }
VESSEL { name = Hulk  position = 900,6000,0  PART { name = liquidEngine  MODULE { name = HitpointTracker  maxHitPoints = 90000 } } }
VESSEL { name = Quick  position = 0,6000,1500  PART { name = probeCoreOcto_v2 }
         PART { name = AntimatterCannon  parent = 0  MODULE { name = ModuleWeapon  ChargeTime = 0.7  roundsPerMinute = 30 } } }
VESSEL { name = Slug  position = -600,6000,1500  PART { name = mk1pod_v2  MODULE { name = HitpointTracker  maxHitPoints = 90000 } } }
STEP { seconds = 0.2 }
FIRE { vessel = Gunner  part = 1  target = Hulk  seconds = 6 }
FIRE { vessel = Quick  part = 1  target = Slug  seconds = 1.2 }
STEP { seconds = 8 }");
            // The 90000-hitpoint override keeps Hulk alive; the test only checks that some damage
            // arrived.
            Assert.True(Hp(P("Hulk", 0)) < 90000);
        }

        /// <summary>
        /// since is the number of seconds after the last shot, heat is a fraction of maxHeat, and
        /// activity is what is expected. At 0.5 s, 1 - 0.25 / 0.8 = 0.6875 implies a 0.25 s hold
        /// followed by a linear fade, and 0.6 heat giving 0.3 implies a weight of 0.5.
        /// </summary>
        [Theory]
        [InlineData(0.1f, 0f, 1f)]      // within the hold after the last shot
        [InlineData(0.5f, 0f, 0.6875f)] // 0.25 s into the 0.8 s fade
        [InlineData(1.5f, 0f, 0f)]      // faded
        [InlineData(1.5f, 0.6f, 0.3f)]  // a hot weapon: its heat share, weighted by heatShare
        public void WeaponStateFollowsShotsAndHeat(float since, float heat, float activity)
        {
            Scene.RunHere(With("HeavyLaser", @"
FIRE { vessel = A  part = 1  seconds = 0.5 }
STEP { seconds = 0.6 }"));
            var weapon = M<ModuleWeapon>("A", 1);
            // Steps forward by the gap between the wanted since and the time already passed since
            // the weapon last fired; e.g. if the last shot was 0.1 s ago and since is 0.5, it
            // steps 0.4 s.
            Step(since - (Time.time - Bda.TimeFired(weapon)));
            // Heat is written straight onto the weapon rather than built up by firing.
            weapon.heat = heat * weapon.maxHeat;
            Assert.Equal(activity, M<ModuleFFWWeaponState>("A", 1).Activity, 0.01);
        }

        // ---- bullet trails and impact flashes ----

        [Fact]
        public void BulletTrailFollowsItsShellThenFades()
        {
            // A 0.1 s burst read after 0.3 s leaves exactly one shell still in flight.
            string log = Scene.RunHere(With("DecayCannon", @"
VESSEL { name = B  position = 600,2000,0  PART { name = liquidEngine } }
FIRE { vessel = A  part = 1  target = B  seconds = 0.1 }
STEP { seconds = 0.3 }"));
            Assert.Contains("[FFW] Projectile trails: 3 bullet type(s).", log);
            PooledBullet shell = Assert.Single(UnityEngine.Object.FindObjectsOfType<PooledBullet>());
            Mesh trail = Assert.Single(Named("FFW projectile trail")).GetComponent<MeshFilter>().sharedMesh;
            // From the muzzle (the shooter has fallen a little since) to the shell.
            Vector3[] v = trail.vertices;
            // Vertices come in pairs along the trail: the last pair's midpoint sits on the shell
            // and the first pair's midpoint sits at the muzzle, allowed 1 m because the shooter
            // has fallen since firing.
            Assert.Equal(shell.transform.position, (v[v.Length - 1] + v[v.Length - 2]) / 2, Near(0.1f));
            Assert.Equal(P("A", 1).FindModelTransform("fireTransform").position, (v[0] + v[1]) / 2, Near(1f));

            // The shell bursts on B after 0.5 s; its trail stays, fading, for 2.5 s.
            Step(0.7f);
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<PooledBullet>());
            trail = Assert.Single(Named("FFW projectile trail")).GetComponent<MeshFilter>().sharedMesh;
            // Alpha at or below 0.9 shows that the fade has begun after the burst.
            Assert.All(trail.colors, c => Assert.InRange(c.a, 0f, 0.9f));
            Step(2.5f);
            // After another 2.5 s the trail object is gone.
            Assert.Empty(Named("FFW projectile trail"));
        }

        [Fact]
        public void DecayHitFlashesAndSlowsRustsAndDamagesPastTheForceField()
        {
            // B's force field blocks the blast; the flash's riders get through.
            string log = Scene.RunHere(With("DecayCannon", @"
VESSEL { name = B  position = 300,2000,0
         PART { name = liquidEngine }  PART { name = ForceFieldGenerator  parent = 0 }  PART { name = batteryPack  parent = 0 } }
EVENT { vessel = B  part = 1  module = ModuleFFWForceField  name = OnAction }
FIRE { vessel = A  part = 1  target = B  seconds = 0.1 }
STEP { seconds = 0.4 }"));
            Assert.Contains("[FFW] Impact flashes: 4 weapon explosion type(s) watched.", log);
            Assert.Contains("[BDArmory.ExplosionFx]: 0.1 kg TNT (Bullet) from Tachyon Decay Cannon of A", log);
            Assert.Contains("[FFW] B: tachyon decay, time at 30% for 5 s.", log);
            // The test reads 1250, 1000 and 100 as the three parts' full hitpoints; with the blast
            // blocked, only the engine takes the 150 damage that gets through.
            Assert.Equal(new[] { 1250f - 150f, 1000f, 100f }, V("B").parts.Select(Hp));
            // The rust rides the flash as well, so all three parts are at exactly 0.05.
            Assert.All(V("B").parts, p => Assert.Equal(0.05f, p.FindModuleImplementing<ModuleFFWRust>().rust));
            Assert.Single(Named("FFW impact flash"));
        }

        [Fact]
        public void TrailsAndFlashesAreOffWithoutBdArmory()
        {
            // Scene.Run with BDArmory skipped; each feature warns once and then reports zero
            // types.
            string log = Scene.Run("MODS { skip = BDArmory }");
            Assert.Contains("[WRN] [FFW] Projectile trails are off: BDArmory's bullets couldn't be read.", log);
            Assert.Contains("[FFW] Projectile trails: 0 bullet type(s).", log);
            Assert.Contains("[WRN] [FFW] Impact flashes are off: BDArmory's explosion pools couldn't be read.", log);
            Assert.Contains("[FFW] Impact flashes: 0 weapon explosion type(s) watched.", log);
        }

        // ---- helpers ----

        static GameObject[] Named(string name) =>
            UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.name == name).Select(t => t.gameObject).ToArray();

        /// <summary>
        /// Vectors count as equal when they lie within the given distance of each other.
        /// </summary>
        static IEqualityComparer<Vector3> Near(float within) => new VectorNear(within);

        sealed class VectorNear : IEqualityComparer<Vector3>
        {
            readonly float within;
            public VectorNear(float within) { this.within = within; }
            /// <summary>
            /// The bound is inclusive: a distance exactly equal to within still counts as equal.
            /// </summary>
            public bool Equals(Vector3 a, Vector3 b) => Vector3.Distance(a, b) <= within;
            /// <summary>
            /// Every vector hashes to 0, so any hash-based lookup falls back on the distance test
            /// in Equals.
            /// </summary>
            public int GetHashCode(Vector3 v) => 0;
        }

    }
}
