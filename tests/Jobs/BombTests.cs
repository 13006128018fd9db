using System.Linq;
using BDArmory.Bullets;
using BDArmory.Damage;
using BDArmory.Radar;
using FfwHost;
using UnityEngine;
using Xunit;
using static FarFutureWeaponry.Tests.Jobs.Game;

namespace FarFutureWeaponry.Tests.Jobs
{
    public class BombTests
    {
        /// <summary>
        /// In m/s², the extra pull the fields add, checked against velocity changes: over 0.3 s,
        /// 58.86 × 0.3 is about 17.66 m/s.
        /// </summary>
        const float G6 = 6 * 9.81f;   // the bombs' pull: accelG = 6 by default

        // The scene: a launcher with the bomb (its module's saved values given) and a decoy 8 m off, then the targets.
        // Fired, the missile drops for 0.5 s, finds the decoy within its blast radius and goes off where it was
        // launched (about the origin).
        static string Setup(string bomb, string targets, string values = "") =>
            Scene.RunHere("VESSEL { name = Launcher  position = 0,1,0  PART { name = probeCoreOcto_v2 }  PART { name = " + bomb + "  parent = 0" +
                          "  MODULE { name = ModuleFFWBomb  " + values + " } } }\n" +
                          "VESSEL { name = Decoy  position = 8,1,0  PART { name = strutConnector } }\n" + targets);

        /// <summary>
        /// The ModuleFFWBomb on the launcher's part 1, the bomb under the probe core; valid only
        /// after Setup has built the scene.
        /// </summary>
        static ModuleFFWBomb Bomb => V("Launcher").parts[1].FindModuleImplementing<ModuleFFWBomb>();

        /// <summary>Fires the launcher's bomb as the host's FIRE does and runs the game on; returns the log.</summary>
        static string Fire(float seconds = 1f)
        {
            // Fires the launcher's part 1 at Decoy, then steps the game and returns only what was
            // logged during that step.
            BDArmory.StandIn.Fire(V("Launcher").parts[1], V("Decoy"), 0f);
            return Step(seconds);
        }

        static Vector3 Vel(string name) => V(name).rootPart.rb.velocity;
        /// <summary>
        /// Total hit points over every part, so two mk1pod_v2 give 2 × 840 in the Blue Rinse test.
        /// </summary>
        static float Hp(string name) => V(name).parts.Sum(p => Game.Hp(p));

        [Fact]
        public void GravityWellPullsWhatIsInRangeAtAccelGThenBlasts()
        {
            // Above sits 100 m over the launcher, inside the 300 m radius; Beyond is about 400 m
            // off, outside it.
            Setup("GravityWellBomb", "VESSEL { name = Above  position = 0,101,0  PART { name = fuelTankSmallFlat } }\n" +
                                     "VESSEL { name = Beyond  position = 400,101,0  PART { name = fuelTankSmallFlat } }");
            string log = Fire();
            Assert.Contains("[FFW] GW-6 Gravity Well Bomb detonated: effect gravity, look ''.", log);
            Assert.Contains("[FFW] Gravity field from GW-6 Gravity Well Bomb: radius 300 m, 3 s", log);

            // straight down to the centre at 6 g on top of gravity; 400 m off, gravity alone
            Vector3 above = Vel("Above"), beyond = Vel("Beyond");
            Step(0.3f);
            // Taking away Beyond's change removes the ordinary gravity both share, leaving only
            // the field's pull: -58.86 × 0.3, about -17.66 m/s in y, and nothing sideways.
            Vector3 pull = Vel("Above") - above - (Vel("Beyond") - beyond);
            Assert.Equal(-G6 * 0.3f, pull.y, 1);
            Assert.Equal(0f, pull.x, 1);
            // Beyond gets gravity alone: 9.81 × 0.3, about 2.94 m/s.
            Assert.Equal(9.81f * 0.3f, (Vel("Beyond") - beyond).magnitude, 2);

            // 3 s after the detonation, the 500 kg blast at the centre, where the pull has brought the tank
            Step(1.5f);
            // About 2.3 s after the detonation, 0.5 s into the 2.8 s stepped so far, the tank is
            // still whole.
            Assert.Equal(100f, Hp("Above"));
            Step(1f);
            // About 3.3 s after the detonation the blast has gone off, removing Above, while
            // Beyond, outside the radius, keeps its 100.
            Assert.Null(V("Above"));
            Assert.Equal(100f, Hp("Beyond"));
        }

        [Fact]
        public void BlackHolePullsAndDestroysWhatIsWithinItsInnerRadius()
        {
            // Inner is 30 m off, inside the 40 m destroy radius given in the part info; Outer is
            // 150 m up, so it is only pulled.
            Setup("BlackHoleBomb", "VESSEL { name = Inner  position = 30,1,0  PART { name = mk1pod_v2 } }\n" +
                                   "VESSEL { name = Outer  position = 0,151,0  PART { name = fuelTankSmallFlat } }");
            // The two buildings, 30 m and 80 m from the centre, bracket the 40 m inner radius.
            var near = new GameObject("Hangar") { transform = { position = new Vector3(0, 0, -30) } }.AddComponent<DestructibleBuilding>();
            var far = new GameObject("Tower") { transform = { position = new Vector3(0, 0, -80) } }.AddComponent<DestructibleBuilding>();
            // Detonation at about 0.5 s leaves about 0.2 s of field when this returns.
            string log = Fire(0.7f);

            Assert.Contains("[FFW] Warp field from BH-1 Black Hole Warhead: radius 300 m, 3 s", log);
            Assert.Null(V("Inner"));
            Assert.True(near.IsDestroyed);
            Assert.False(far.IsDestroyed);
            // pulled, not swallowed
            Vector3 outer = Vel("Outer");
            Step(0.2f);
            // Pull and gravity both point down here, so over 0.2 s y changes by -(58.86 + 9.81) ×
            // 0.2, about -13.73 m/s.
            Assert.Equal(-(G6 + 9.81f) * 0.2f, (Vel("Outer") - outer).y, 1);
            Assert.Equal(100f, Hp("Outer"));
        }

        [Fact]
        public void BlueRinseKillsEveryKerbalItReachesAndNothingElse()
        {
            // Crew, 100 m off, has two crewed pods; Bob is on EVA 60 m off; Far is 400 m off,
            // beyond the radius.
            Setup("BlueRinseBomb", "VESSEL { name = Crew  position = 0,1,100  PART { name = mk1pod_v2  crew = Jebediah Kerman }  PART { name = mk1pod_v2  parent = 0  crew = Bill Kerman } }\n" +
                                   "VESSEL { name = Bob  eva = Bob Kerman  position = 0,1,-60 }\n" +
                                   "VESSEL { name = Far  position = 0,1,400  PART { name = mk1pod_v2  crew = Valentina Kerman } }");
            var told = new System.Collections.Generic.List<Vessel>();
            // The handler records which vessels the game was told lost crew. It is removed in
            // finally so it does not outlive a failing test.
            GameEvents.onVesselCrewWasModified.Add(told.Add);
            string log;
            try { log = Fire(3f); }
            finally { GameEvents.onVesselCrewWasModified.Remove(told.Add); }

            Assert.Contains("[FFW] Blue Rinse: 2 Kerbal(s) aboard Crew killed.", log);
            // A Kerbal on EVA counts as aboard his own vessel, and that vessel is gone afterwards.
            Assert.Contains("[FFW] Blue Rinse: 1 Kerbal(s) aboard Bob killed.", log);
            KerbalRoster roster = HighLogic.CurrentGame.CrewRoster;
            Assert.Equal(ProtoCrewMember.RosterStatus.Dead, roster["Jebediah Kerman"].rosterStatus);
            Assert.Equal(ProtoCrewMember.RosterStatus.Dead, roster["Bill Kerman"].rosterStatus);
            Assert.All(V("Crew").parts, p => Assert.Empty(p.protoModuleCrew));
            Assert.Contains(V("Crew"), told);
            Assert.Null(V("Bob"));
            // no damage to the hardware, and nobody beyond the radius
            Assert.Equal(2 * 840f, Hp("Crew"));
            Assert.Equal(ProtoCrewMember.RosterStatus.Assigned, roster["Valentina Kerman"].rosterStatus);
        }

        [Fact]
        public void SeismicRingCutsOnlyWhatIsLevelWithIt()
        {
            // Level is 150 m out at the launcher's height; High is 150 m out but 30 m up; Beyond
            // is 350 m out, past the ring's reach.
            Setup("SeismicCharge", "VESSEL { name = Level  position = 150,1,0  PART { name = mk1pod_v2 } }\n" +
                                   "VESSEL { name = High  position = 0,31,150  PART { name = mk1pod_v2 } }\n" +
                                   "VESSEL { name = Beyond  position = -350,1,0  PART { name = mk1pod_v2 } }");
            var level = new GameObject("Hangar") { transform = { position = new Vector3(0, 0, -200) } }.AddComponent<DestructibleBuilding>();
            // Both buildings stand 200 m out; the ground-level one is cut and the one 40 m up is
            // not.
            var high = new GameObject("Mast top") { transform = { position = new Vector3(0, 40, -200) } }.AddComponent<DestructibleBuilding>();
            Fire(1.5f);

            Assert.Null(V("Level"));
            Assert.True(level.IsDestroyed);
            Assert.False(high.IsDestroyed);
            // 840 is a mk1pod_v2's full hit points, so High and Beyond took nothing.
            Assert.Equal(840f, Hp("High"));
            Assert.Equal(840f, Hp("Beyond"));
        }

        // A tachyon field: Runner and NoShield (its shield switched off) are frozen, Shielded flies on.
        static void Freeze(string more = "", string values = "")
        {
            // All three craft are 150 m up and 60 m from the centre, moving 20 m/s along z. Runner
            // has no shield, Shielded has one on, and the closing EVENT toggles NoShield's shield
            // off.
            Setup("TachyonFieldBomb", "VESSEL { name = Runner  position = 60,151,0  velocity = 0,0,20  PART { name = probeCoreOcto_v2 }  PART { name = batteryPack  parent = 0 } }\n" +
                                      "VESSEL { name = Shielded  position = -60,151,0  velocity = 0,0,20  PART { name = probeCoreOcto_v2 }  PART { name = TachyonShield  parent = 0 } }\n" +
                                      "VESSEL { name = NoShield  position = 0,151,60  velocity = 0,0,20  PART { name = probeCoreOcto_v2 }  PART { name = TachyonShield  parent = 0 } }\n" + more +
                                      "EVENT { vessel = NoShield  part = 1  module = ModuleFFWTachyonShield  name = ToggleAction }", values);
        }

        [Fact]
        public void TachyonFieldFreezesUnshieldedCraftThenGivesTheirSpeedBack()
        {
            Freeze();
            string log = Fire(3f);
            Assert.Contains("[FFW] Tachyon field from Chronos Tachyon Field Bomb: radius 300 m, 10 s", log);
            Assert.Contains("[FFW] Tachyon field caught Runner (21 m/s, 2 parts).", log);
            Assert.Contains("[FFW] Tachyon field caught NoShield (21 m/s, 2 parts).", log);
            Assert.DoesNotContain("caught Shielded", log);

            // Noted so that after 1 s the caught craft's centre of mass can be shown not to have
            // moved, to three places.
            Vector3 at = V("Runner").CoM;
            Step(1f);
            foreach (string name in new[] { "Runner", "NoShield" })
            {
                Assert.All(V(name).parts, p => Assert.True(p.rb.isKinematic));
                // Every part of a caught craft is kinematic, and every module but the shield is
                // off, both isEnabled and enabled.
                Assert.All(V(name).parts, p => Assert.All(p.Modules.Cast<PartModule>().Where(m => !(m is ModuleFFWTachyonShield)),
                    m => Assert.False(m.isEnabled || m.enabled, m.moduleName)));
            }
            Assert.Equal(0f, (V("Runner").CoM - at).magnitude, 3);
            // Shielded keeps its 20 m/s and its command module stays on.
            Assert.Equal(20f, Vel("Shielded").z, 2);
            Assert.True(V("Shielded").parts[0].FindModuleImplementing<ModuleCommand>().isEnabled);

            // Ten more seconds passes the end of the 10 s field, which started about 0.5 s into
            // the first step.
            log = Step(10f);
            Assert.Contains("[FFW] Tachyon field released Runner.", log);
            // The z speed held at capture is given back, and physics and all modules are switched
            // on again.
            Assert.Equal(20f, Vel("Runner").z, 1);
            Assert.All(V("Runner").parts, p => Assert.False(p.rb.isKinematic));
            Assert.All(V("Runner").parts, p => Assert.All(p.Modules.Cast<PartModule>(), m => Assert.True(m.isEnabled && m.enabled, m.moduleName)));
        }

        [Fact]
        public void TachyonFieldHoldsBulletsAndRocketsAndBlocksDamageToStoppedCraft()
        {
            // Gunner is about 450 m off, outside the field. It has two DecayPistol parts, and the
            // second is set to fire rockets.
            Freeze("VESSEL { name = Gunner  position = 0,151,-450  PART { name = probeCoreOcto_v2 }  PART { name = DecayPistol  parent = 0 }\n" +
                   "  PART { name = DecayPistol  parent = 0  MODULE { name = ModuleWeapon  weaponType = rocket } } }\n");   // a rocket pod
            // Once the field is up, the gunner fires a bullet and a rocket at the frozen Runner.
            Fire(2f);
            BDArmory.StandIn.Fire(V("Gunner").parts[1], V("Runner"), 0.1f);
            BDArmory.StandIn.Fire(V("Gunner").parts[2], V("Runner"), 0.1f);
            Step(1.5f);

            // Exactly one of each exists, and both are within 300 m of the centre, so they are
            // inside the field.
            PooledBullet bullet = Assert.Single(UnityEngine.Object.FindObjectsOfType<PooledBullet>());
            PooledRocket rocket = Assert.Single(UnityEngine.Object.FindObjectsOfType<PooledRocket>());
            Rigidbody rocketRb = rocket.GetComponent<Rigidbody>();
            Vector3 b = bullet.currentPosition, r = rocket.transform.position;
            Assert.True(b.magnitude < 300f && r.magnitude < 300f);
            Assert.True(rocketRb.isKinematic);
            Step(2f);
            // Exact equality: neither moved in 2 s.
            Assert.Equal(b, bullet.currentPosition);
            Assert.Equal(r, rocket.transform.position);
            // After 3.5 s held, the bullet's time to live still lies ahead.
            Assert.True(bullet.timeToLiveUntil > Time.time);

            // BDArmory damage doesn't reach a stopped craft; a shielded one takes it
            BDArmory.StandIn.Damage(V("Runner").parts[0], 50f);
            BDArmory.StandIn.Damage(V("Shielded").parts[0], 50f);
            // Runner stays at 100 while Shielded falls from 100 to 50.
            Assert.Equal(100f, Game.Hp(V("Runner").parts[0]));
            Assert.Equal(50f, Game.Hp(V("Shielded").parts[0]));

            // the field lets go: the rocket flies on
            Step(9f);
            // After 9 more seconds the field has ended: the rocket is no longer kinematic and
            // moves faster than 50 m/s.
            Assert.False(rocketRb.isKinematic);
            Assert.True(rocketRb.velocity.magnitude > 50f);
        }

        [Fact]
        public void QuicksaveDuringAFreezeWritesTheFrozenModulesOwnIsEnabled()
        {
            // The script fires at the decoy, steps 3 s so Runner, 60 m off, is frozen, then saves.
            string log = Scene.RunHere(
                "VESSEL { name = Launcher  position = 0,1,0  PART { name = probeCoreOcto_v2 }  PART { name = TachyonFieldBomb  parent = 0 } }\n" +
                "VESSEL { name = Decoy  position = 8,1,0  PART { name = strutConnector } }\n" +
                "VESSEL { name = Runner  position = 60,1,0  PART { name = probeCoreOcto_v2 } }\n" +
                "FIRE { vessel = Launcher  part = 1  target = Decoy }  STEP { seconds = 3 }  SAVE { }");
            // switched off by the freeze, and still off after the save
            Assert.Equal("True", Saved(log, "Runner", 0, "ModuleCommand").GetValue("isEnabled"));
            // The save records isEnabled True for Runner's command module, while the live module
            // stays switched off after saving.
            Assert.False(V("Runner").parts[0].FindModuleImplementing<ModuleCommand>().isEnabled);
        }

        /// <summary>
        /// The last row shows TachyonMine gives an empty info text.
        /// </summary>
        [Theory]
        [InlineData("GravityWellBomb", "<b>Gravity well:</b> pulls everything within 300 m at 6 g for 3 s, then a 500 kg TNT blast.")]
        [InlineData("BlackHoleBomb", "<b>Black hole:</b> pulls everything within 300 m at 6 g for 3 s and destroys anything within 40 m.")]
        [InlineData("BlueRinseBomb", "<b>Blue Rinse:</b> every Kerbal within 300 m dies. No other damage.")]
        [InlineData("SeismicCharge", "<b>Seismic charge:</b> a flat ring of energy spreads out to 300 m, doing 4000 damage to everything it passes through, and nothing above or below it.")]
        [InlineData("TachyonFieldBomb", "<b>Tachyon field:</b> time stops for every craft within 300 m for 10 s (5 to 60, set in the part's window), then gives each its speed back. Craft with an active Tachyon-B-Gone are immune.")]
        [InlineData("TachyonMine", "")]
        public void PartInfoTellsWhatEachKindDoes(string part, string info)
        {
            // Running an empty scene is enough for PartLoader to find the prefabs.
            Scene.RunHere("");
            Assert.Equal(info, PartLoader.getPartInfoByName(part).partPrefab.FindModuleImplementing<ModuleFFWBomb>().GetInfo());
        }

        [Theory]
        [InlineData("25", 25)]
        [InlineData("90", 60)]   // held to 5..60 s whatever the save says
        public void FreezeTimeSliderShowsOnlyOnTachyonBombsIsSavedAndSetsTheFreeze(string saved, int freeze)
        {
            string log = Setup("TachyonFieldBomb", "VESSEL { name = Other  position = 0,1,-50  PART { name = probeCoreOcto_v2 }  PART { name = GravityWellBomb  parent = 0 } }\n" +
                                                   "SAVE { }", "freezeSeconds = " + saved);
            // The same field is looked up on a GravityWellBomb, where it must stay hidden.
            BaseField slider = Bomb.Fields["freezeSeconds"], other = V("Other").parts[1].FindModuleImplementing<ModuleFFWBomb>().Fields["freezeSeconds"];
            Assert.True(slider.guiActive && slider.guiActiveEditor);
            Assert.False(other.guiActive || other.guiActiveEditor);

            // The save writes back the loaded text, "90" unchanged; the 5 to 60 s hold shows only
            // in the field length on the next line.
            Assert.Equal(saved, Saved(log, "Launcher", 1, "ModuleFFWBomb").GetValue("freezeSeconds"));
            Assert.Contains("[FFW] Tachyon field from Chronos Tachyon Field Bomb: radius 300 m, " + freeze + " s", Fire());
        }

        [Fact]
        public void BombShotDownBeforeItGoesOffSetsNothingOff()
        {
            // only a detonation that BDArmory reports sets the field off, not the part's death
            Setup("GravityWellBomb", "");
            // 5000 damage kills the bomb part before it is fired, leaving the launcher with one
            // part and no detonation or field.
            BDArmory.StandIn.Damage(V("Launcher").parts[1], 5000f);
            string log = Step(1f);
            Assert.Single(V("Launcher").parts);
            Assert.DoesNotContain("detonated", log);
            Assert.DoesNotContain("field from", log);
        }

        [Fact]
        public void TachyonMineSlowsRustsAndDamagesEveryCraftInReachButTheShieldedOne()
        {
            // The mine is dropped by a craft passing at 100 m/s, strikes the decoy it passes and goes off there.
            Scene.RunHere("VESSEL { name = Layer  position = -100,100,0  velocity = 100,0,0  PART { name = probeCoreOcto_v2 }  PART { name = TachyonMine  parent = 0 } }\n" +
                          "VESSEL { name = Decoy  position = 0,99,0  PART { name = strutConnector } }\n" +
                          "VESSEL { name = Slowpoke  position = 0,100,25  PART { name = mk1pod_v2 }  PART { name = liquidEngine  parent = 0 } }\n" +
                          "VESSEL { name = Shielded  position = 0,100,-25  PART { name = mk1pod_v2 }  PART { name = TachyonShield  parent = 0 } }\n" +
                          "VESSEL { name = Control  position = 0,100,200  PART { name = mk1pod_v2 } }");
            // Layer starts 100 m before the decoy, moving at 100 m/s, when it drops the mine.
            BDArmory.StandIn.Fire(V("Layer").parts[1], V("Decoy"), 0f);
            string log = Step(1.5f);

            // Slowpoke is 25 m from the decoy and caught; Shielded, on the other side, is spared
            // by its shield.
            Assert.Contains("[FFW] Slowpoke: tachyon decay, time at 20% for 8 s.", log);
            Assert.DoesNotContain("Shielded: tachyon decay", log);
            // it falls at a fifth of the pace of a craft out of reach
            Assert.InRange(Vel("Slowpoke").y / Vel("Control").y, 0.1f, 0.25f);
            // Shielded falls at the same pace as Control, 200 m off.
            Assert.Equal(Vel("Control").y, Vel("Shielded").y, 2);
            // 200 damage on the part nearest the mine
            Assert.Equal(840f + 1250f - 200f, Hp("Slowpoke"));

            // rust grows through the 8 s hold to rustAmount, and then the craft falls freely again
            Step(9f);
            // Each Slowpoke part ends at 0.3 rust; Shielded's parts have none.
            Assert.All(V("Slowpoke").parts, p => Assert.Equal(0.3f, p.FindModuleImplementing<ModuleFFWRust>().rust, 2));
            Assert.All(V("Shielded").parts, p => Assert.Equal(0f, p.FindModuleImplementing<ModuleFFWRust>().rust));
            Vector3 v = Vel("Slowpoke");
            Step(0.5f);
            // The 8 s slow is over, so 0.5 s of plain gravity adds -4.905 m/s.
            Assert.Equal(-9.81f * 0.5f, Vel("Slowpoke").y - v.y, 1);
            // Full pod and shield hit points, 840 + 300: the mine did Shielded no damage.
            Assert.Equal(840f + 300f, Hp("Shielded"));
        }

        /// <summary>
        /// Each row gives one rider a 60 m radius, with Target 40 m off inside it and Outside 100 m
        /// off beyond it. Traced: the drain takes 120 of 150 EC, leaving 30, and switches antennas
        /// off. Breaking removes the battery and the antenna, leaving the pod alone with 50 EC.
        /// </summary>
        [Theory]
        [InlineData("empRadius", "GW-6 Gravity Well Bomb: drained 120 EC from Target.", 30, 1, 3, false)]
        [InlineData("killCrewRadius", "GW-6 Gravity Well Bomb: 1 Kerbal(s) aboard Target killed.", 150, 0, 3, true)]
        [InlineData("breakRadius", "GW-6 Gravity Well Bomb: broke 2 small part(s) at the hit.", 50, 1, 1, true)]
        public void EachWarheadRiderActsWithinItsOwnRadius(string radius, string line, double ec, int crew, int parts, bool antennas)
        {
            // The name goes in with Replace rather than string.Format, because the craft text
            // holds the scene's own braces.
            const string craft = "PART { name = mk1pod_v2  crew = {0} }  PART { name = batteryPack  parent = 0 }  PART { name = longAntenna  parent = 0 }";
            Setup("GravityWellBomb", "VESSEL { name = Target  position = 0,1,40  " + craft.Replace("{0}", "Jebediah Kerman") + " }\n" +
                                     "VESSEL { name = Outside  position = 0,1,-100  " + craft.Replace("{0}", "Valentina Kerman") + " }",
                  radius + " = 60  ecDrain = 120");
            Assert.Contains("[FFW] " + line, Fire());

            // Outside must keep every starting value: 150 EC, one crew, three parts and antennas
            // on.
            foreach ((string name, double e, int c, int n, bool on) in new[] { ("Target", ec, crew, parts, antennas), ("Outside", 150.0, 1, 3, true) })
            {
                Vessel v = V(name);
                Assert.Equal(e, Ec(v), 3);
                Assert.Equal(c, v.GetCrewCount());
                Assert.Equal(n, v.parts.Count);
                Assert.All(v.FindPartModulesImplementing<ModuleDataTransmitter>(), t => Assert.Equal(on, t.isEnabled && t.enabled));
            }
        }

        [Fact]
        public void ShatteredBombHullIsLeftInTheWorld()
        {
            Freeze(values: "shatter = true");
            string log = Fire(3f);
            // Scene objects are found by transform name to show the field, the copied bomb model
            // and its fragments all exist.
            string[] names = UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.name).ToArray();
            Assert.Contains("FFW field Tachyon", names);
            Assert.Contains("FFW tachyon bomb (copy)", names);
            Assert.Contains("FFW tachyon bomb fragments", names);
            Assert.DoesNotContain("Couldn't copy the bomb's model", log);
            // No exception is logged through the fire and the next 12 s, past the 10 s field.
            Assert.DoesNotContain("[EXC]", log + Step(12f));
        }

        [Fact]
        public void BlackoutsJamsAndLostControlExpireOnTheFieldManagersTick()
        {
            Scene.RunHere("VESSEL { name = Jammer  position = 0,1,0  PART { name = probeCoreOcto_v2 }  PART { name = SignalScrambler  parent = 0 } }\n" +
                          "VESSEL { name = Victim  position = 0,1,300  PART { name = probeCoreOcto_v2 } }");
            Vessel victim = V("Victim");
            // A radar and a full throttle are added to show that the jam suspends them and the
            // expiry restores them.
            ModuleRadar radar = victim.rootPart.gameObject.AddComponent<ModuleRadar>();
            radar.radarEnabled = true;
            victim.pilotInput.mainThrottle = 1f;
            V("Jammer").parts[1].FindModuleImplementing<ModuleFFWScrambler>().Scramble();
            ModuleDataTransmitter antenna = victim.rootPart.FindModuleImplementing<ModuleDataTransmitter>();

            // At 19.5 s the antenna, radar and throttle are still off; by 20.5 s they are back and
            // the log says so.
            Step(19.5f);
            Assert.False(antenna.isEnabled || antenna.enabled);
            Assert.False(radar.radarEnabled);
            Assert.Equal(0f, victim.ctrlState.mainThrottle);

            string log = Step(1f);
            Assert.Contains("[FFW] Victim: remote control back.", log);
            Assert.True(antenna.isEnabled && antenna.enabled);
            Assert.True(radar.radarEnabled);
            Assert.Equal(1f, victim.ctrlState.mainThrottle);
        }

        [Fact]
        public void FieldManagerForgetsEverythingAtASceneChange()
        {
            // An EMP rider is added, so more effects are held when the scene changes.
            Freeze(values: "empRadius = 100");
            Fire(3f);
            Assert.NotEmpty(TimeStop.Suppressed);
            Assert.True(Chrono.Active);

            // Going to the main menu drops the instance, empties the suppressed list, stops Chrono
            // and sets SceneChanging. Going back to flight gives a new instance and clears the
            // flag.
            HighLogic.LoadScene(GameScenes.MAINMENU);
            Assert.Null(FieldManager.Instance);
            Assert.Empty(TimeStop.Suppressed);
            Assert.False(Chrono.Active);
            Assert.True(FieldManager.SceneChanging);

            HighLogic.LoadScene(GameScenes.FLIGHT);
            Assert.NotNull(FieldManager.Instance);
            Assert.False(FieldManager.SceneChanging);
        }

        [Fact]
        public void TachyonFieldLetsGoOfAPieceThatBrokeOffACaughtCraft()
        {
            // Pair is caught whole; its root is shot away before time stops, and the pod that splits off holds parts
            // already caught. Once the field is over, a second field catches the pod like any other craft.
            string log = Scene.RunHere(
                "VESSEL { name = Launcher  position = 0,1,0  PART { name = probeCoreOcto_v2 }  PART { name = TachyonFieldBomb  parent = 0 } }\n" +
                "VESSEL { name = Decoy  position = 8,1,0  PART { name = strutConnector } }\n" +
                "VESSEL { name = Pair  position = 40,1,0  PART { name = strutConnector }  PART { name = mk1pod_v2  parent = 0 } }\n" +
                "VESSEL { name = Launcher2  position = 0,1,250  PART { name = probeCoreOcto_v2 }  PART { name = TachyonFieldBomb  parent = 0 } }\n" +
                "VESSEL { name = Decoy2  position = 8,1,250  PART { name = strutConnector } }\n" +
                "FIRE { vessel = Launcher  part = 1  target = Decoy }  STEP { seconds = 0.7 }  DAMAGE { vessel = Pair  part = 0  amount = 5000 }\n" +
                "STEP { seconds = 14 }  FIRE { vessel = Launcher2  part = 1  target = Decoy2 }  STEP { seconds = 1 }");
            // The first field catches Pair whole at 0 m/s. After the first field ends, the second
            // bomb, about 253 m from the split-off pod, catches it as a one-part craft of its own.
            Assert.Contains("[FFW] Tachyon field caught Pair (0 m/s, 2 parts).", log);
            Assert.Contains("[FFW] Tachyon field caught Pair Debris (0 m/s, 1 parts).", log);
        }
    }
}
