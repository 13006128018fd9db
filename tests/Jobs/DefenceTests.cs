/*
 * Builds small flight scenes from a text script (VESSEL, TARGET, EVENT, FIRE, DAMAGE, STEP,
 * SCREEN) and runs them with Scene.RunHere, then checks the defence devices through their module
 * fields, renderers, other vessels' sensors and the returned log text. The game state a scene
 * leaves behind carries into the rest of its test: Do acts on that state, steps the engine on and
 * returns only the new log, so every Do call must follow a RunHere. BDArmory modules are reached
 * by reflection through Get, Radar and the Bda calls, since the tests name only their field and
 * method strings. The one global switch a test flips, CheatOptions.InfiniteElectricity, is set
 * back in a finally block so later tests start clean.
 */
using System;
using System.Linq;
using System.Reflection;
using FarFutureWeaponry.Core;
using FfwHost;
using UnityEngine;
using Xunit;
using static FarFutureWeaponry.Tests.Jobs.Game;

namespace FarFutureWeaponry.Tests.Jobs
{
    /// <summary>Defence and utility devices (issue 10): cloak, force field, CommNet manager, scrambler, hop drive, sensor,
    /// orbital camera, hologram projector, self-destruct, and the Targets service under them.</summary>
    public class DefenceTests
    {
        // ---- the cloak ----

        [Fact]
        public void CloakHidesTheCraftFromOpticalTrackersAndDrivesBdaCloak()
        {
            // The cloak is switched on by an EVENT before the only STEP, so all 2 s of the step
            // run with it on and with B's optical tracker pointed at A 400 m away.
            string log = Scene.RunHere(@"
VESSEL { name = A  position = 0,1,0  PART { name = probeCoreOcto_v2 }  PART { name = CloakingDevice  parent = 0 } }
VESSEL { name = B  position = 400,1,0  active = true  PART { name = probeCoreOcto_v2 }  PART { name = OpticalTrackingCamera  parent = 0 } }
TARGET { vessel = B  target = A }
EVENT { vessel = A  part = 1  module = ModuleFFWCloak  name = OnAction }
STEP { seconds = 2 }");
            Vessel a = V("A");
            var cloak = M<ModuleFFWCloak>("A", 1);
            // The cloak part also carries BDArmory's own cloaking module, which the FFW cloak is
            // expected to drive rather than replace.
            PartModule bda = P("A", 1).Modules["ModuleCloakingDevice"];
            Assert.Contains("[FFW] A: cloak on.", log);
            Assert.Equal("cloaked", cloak.status);
            // The 2 s step with the cloak on costs about 20 of the 510 charge the asserted bounds
            // start from, and the half-unit margin on each side absorbs frame timing.
            Assert.InRange(Ec(a), 510 - 20.5, 510 - 19.5);
            // Hull leaves out renderers named "FFW ...", so this checks that every ordinary model
            // renderer is hidden while the overlays stay out of the count.
            Assert.All(Hull(a), r => Assert.False(r.enabled));
            // Overlay returns the named overlay's renderers across all parts, so 2 means one
            // enabled cloak overlay on each of A's two parts.
            Assert.Equal(2, Overlay(a, "FFW cloak").Count(r => r.enabled));
            Assert.True(ModuleFFWCloak.IsCloaked(a));
            // The observer's sensor status is the visible result of cloaking: B's optical tracker
            // reports it can't see A.
            Assert.Equal("optical: can't see A", M<ModuleFFWSensor>("B", 1).status);
            // Get reads the field through reflection and includes non-public fields, so the cast
            // holds only while BDArmory keeps cloakEnabled as a bool.
            Assert.True((bool)Get(bda, "cloakEnabled"));
            Assert.True(Bda.Cloaked(a));
            // BDArmory's own Toggle button is hidden from the GUI, leaving the FFW module as the
            // only control.
            Assert.False(bda.Events["Toggle"].guiActive);

            // Do with 2 seconds calls OffAction directly and then steps, so the log returned holds
            // only what happened after the cloak was switched off.
            log = Do(() => cloak.OffAction(null), 2);
            Assert.Contains("[FFW] A: cloak off.", log);
            Assert.Equal("off", cloak.status);
            Assert.All(Hull(a), r => Assert.True(r.enabled));
            Assert.Empty(Overlay(a, "FFW cloak"));
            Assert.False(ModuleFFWCloak.IsCloaked(a));
            Assert.False((bool)Get(bda, "cloakEnabled"));
            // StartsWith is used because the tracking status ends with a distance that isn't
            // pinned here.
            Assert.StartsWith("optical: tracking A", M<ModuleFFWSensor>("B", 1).status);
        }

        [Fact]
        public void CloakWithoutChargeGoesOffWithNoPower()
        {
            // The cloak part alone makes up the craft and carries its own charge, which the test
            // then cuts.
            Scene.RunHere(@"
VESSEL { name = A  position = 0,1,0  active = true  PART { name = CloakingDevice } }
EVENT { vessel = A  part = 0  module = ModuleFFWCloak  name = ToggleAction }
STEP { seconds = 1 }");
            var cloak = M<ModuleFFWCloak>("A", 0);
            Assert.True(ModuleFFWCloak.IsCloaked(V("A")));
            // Setting the part's charge to 0.1 leaves too little for the 0.1 s step that follows,
            // so the cloak has to drop during that step.
            P("A", 0).Resources.Get("ElectricCharge").amount = 0.1;
            Assert.Contains("[FFW] A: cloak off.", Do(null, 0.1f));
            // The switch stays on (cloakOn true) while the status shows NO POWER, so losing power
            // stops the effect without flipping the player's switch.
            Assert.True(cloak.cloakOn);
            Assert.Equal("NO POWER", cloak.status);
            Assert.False(ModuleFFWCloak.IsCloaked(V("A")));
            Assert.All(Hull(V("A")), r => Assert.True(r.enabled));
        }

        [Fact]
        public void ACloakDecoupledFromItsCraftLetsGoOfIt()
        {
            // Two cloaks hang off the core; only the one at index 1 is switched on, so detaching
            // it tests that the cloak follows its own part and not the craft it was built on.
            Scene.RunHere(@"
VESSEL { name = A  position = 0,1,0  active = true
         PART { name = probeCoreOcto_v2 }  PART { name = CloakingDevice  parent = 0 }  PART { name = CloakingDevice  parent = 0 } }
EVENT { vessel = A  part = 1  module = ModuleFFWCloak  name = OnAction }
STEP { seconds = 1 }");
            Vessel a = V("A");
            Do(() => P("A", 1).decouple(), 1);
            // The detached cloak becomes the vessel "A Debris" and keeps cloaking that new vessel.
            Assert.True(ModuleFFWCloak.IsCloaked(V("A Debris")));
            // With its cloak gone, A stops being cloaked and its hull is shown again on the next
            // check.
            Assert.False(ModuleFFWCloak.IsCloaked(a));
            Assert.All(Hull(a), r => Assert.True(r.enabled));

            // After the decouple the second cloak sits at index 1 of A, so this switches on the
            // cloak that stayed on the craft.
            Do(() => M<ModuleFFWCloak>("A", 1).OnAction(null), 2);
            Assert.True(ModuleFFWCloak.IsCloaked(a));
            // A is now the core plus that cloak, which is why two overlay renderers are expected
            // again.
            Assert.Equal(2, Overlay(a, "FFW cloak").Count(r => r.enabled));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AntiRadiationMissilesIgnorePingsFromACloakedRadar(bool cloaked)
        {
            // T is a third craft fired at; R's cloak EVENT is added to the script only in the
            // cloaked case, so both cases share the same scene otherwise.
            Scene.RunHere(@"
VESSEL { name = R  position = 0,1,0  active = true  PART { name = probeCoreOcto_v2 }  PART { name = CloakingDevice  parent = 0 } }
VESSEL { name = L  position = 2000,1,0  PART { name = probeCoreOcto_v2 }  PART { name = OpticalSeekerMissile  parent = 0 } }
VESSEL { name = T  position = 2000,1,3000  PART { name = probeCoreOcto_v2 } }
" + (cloaked ? "EVENT { vessel = R  part = 1  module = ModuleFFWCloak  name = OnAction }" : "") + @"
STEP { seconds = 0.5 }
FIRE { vessel = L  part = 1  target = T }
STEP { seconds = 0.1 }");
            // BDArmory's radar and anti-radiation parts aren't in the data: R's core gets a radar, the missile that seeker head
            PartModule radar = Radar("R");
            // The missile is found after the FIRE line, so only the launched one is picked, not an
            // unfired part.
            PartModule missile = Missile();
            PropertyInfo mode = missile.GetType().GetProperty("TargetingMode");
            // TargetingMode is set by reflection from its own enum type, so the name "AntiRad"
            // must exist in that enum or Enum.Parse throws.
            mode.SetValue(missile, Enum.Parse(mode.PropertyType, "AntiRad"));
            Do(null, 1.2f);
            Vector3 aim = Bda.MissileTargetPosition(missile);
            // Uncloaked, the anti-radiation missile aims at the radar on R; cloaked, its aim point
            // lies more than 1 m away from it. For example, the cloaked case passes only if
            // Distance > 1 is true.
            Assert.Equal(cloaked, Vector3.Distance(aim, radar.transform.position) > 1f);
        }

        // ---- the force field ----

        [Fact]
        public void ForceFieldBlocksDamageAndArmourLossForCharge()
        {
            // The force field is switched on and given a 1 s step before 100 damage lands on the
            // pod, then a further 0.5 s runs.
            Scene.RunHere(@"
VESSEL { name = A  position = 0,1,0  active = true  PART { name = mk1pod_v2  crew = Jebediah Kerman }  PART { name = ForceFieldGenerator  parent = 0 } }
EVENT { vessel = A  part = 1  module = ModuleFFWForceField  name = OnAction }
STEP { seconds = 1 }
DAMAGE { vessel = A  part = 0  amount = 100 }
STEP { seconds = 0.5 }");
            var field = M<ModuleFFWForceField>("A", 1);
            PartModule hp = P("A", 0).Modules["HitpointTracker"];
            Assert.Equal("up", field.status);
            // Both of A's parts show the force field overlay.
            Assert.Equal(2, Overlay(V("A"), "FFW force field").Length);
            Assert.True(ModuleFFWForceField.Shields(V("A")));
            // The pod's hitpoints stay at 840, so the 100 damage was taken by the field rather
            // than the hull.
            Assert.Equal(840f, (float)Get(hp, "Hitpoints"));
            // LastEvent is compared to two decimal places against 1.04, a time just past the first
            // 1 s step when the DAMAGE line ran.
            Assert.Equal(1.04f, field.LastEvent, 2);
            // 1.5 s idle at 3 EC/s and 200 EC for the 100 damage
            Assert.Equal(2050 - 4.5 - 200, Ec(V("A")), 1);

            // armour wear, as a plain round deals it (the mod's own rounds all explode)
            hp.GetType().GetMethod("ReduceArmor").Invoke(hp, new object[] { 100f });
            // ReduceArmor is invoked by reflection with 100 and the armour still reads 10, so the
            // field blocked the armour loss too.
            Assert.Equal(10f, (float)Get(hp, "Armor"));
            // Blocking that armour loss costs 2 more charge: 2050 - 4.5 - 200 = 1845.5 before,
            // 1843.5 after.
            Assert.Equal(2050 - 4.5 - 202, Ec(V("A")), 1);
        }

        [Fact]
        public void AForceFieldDecoupledFromItsCraftNoLongerShieldsIt()
        {
            // The field is switched on for 1 s before the generator part is detached from the pod.
            Scene.RunHere(@"
VESSEL { name = A  position = 0,1,0  active = true  PART { name = mk1pod_v2 }  PART { name = ForceFieldGenerator  parent = 0 } }
EVENT { vessel = A  part = 1  module = ModuleFFWForceField  name = OnAction }
STEP { seconds = 1 }");
            Vessel a = V("A");
            Do(() => P("A", 1).decouple(), 0.5f);
            // The detached generator now shields the debris vessel it belongs to, and no longer
            // the pod's craft.
            Assert.True(ModuleFFWForceField.Shields(V("A Debris")));
            Assert.False(ModuleFFWForceField.Shields(a));
        }

        [Fact]
        public void ForceFieldCollapsesWhenAHitCostsMoreThanTheCharge()
        {
            // Two hits arrive in the same frame: 800 damage the field can pay for, then 300 it
            // can't.
            string log = Scene.RunHere(@"
VESSEL { name = A  position = 0,1,0  active = true  PART { name = mk1pod_v2  crew = Jebediah Kerman }  PART { name = ForceFieldGenerator  parent = 0 } }
EVENT { vessel = A  part = 1  module = ModuleFFWForceField  name = ToggleAction }
STEP { seconds = 1 }
DAMAGE { vessel = A  part = 0  amount = 800 }
DAMAGE { vessel = A  part = 0  amount = 300 }
STEP { seconds = 0.1 }");
            var field = M<ModuleFFWForceField>("A", 1);
            Assert.Contains("[Screen] A: force field collapsed (out of power).", log);
            // The first hit is absorbed and only the second lands: 840 - 300 = 540 hitpoints.
            Assert.Equal(540f, (float)Get(P("A", 0).Modules["HitpointTracker"], "Hitpoints"));
            Assert.Equal("NO POWER", field.status);
            Assert.False(ModuleFFWForceField.Shields(V("A")));
            // The charge is left at about zero, so the field spent what it had before collapsing.
            Assert.True(Ec(V("A")) < 0.01);
        }

        // ---- CommNet ----

        [Fact]
        public void CommNetManagerTakesTheCraftOffCommNetAndBack()
        {
            // The craft has a CommNet manager and an antenna, and one second lets the link settle
            // before it is read.
            Scene.RunHere(@"
VESSEL { name = D  position = 0,1,0  active = true  PART { name = probeCoreOcto_v2 }  PART { name = CommNetManager  parent = 0 }  PART { name = longAntenna  parent = 0 } }
STEP { seconds = 1 }");
            Vessel d = V("D");
            var mgr = M<ModuleFFWCommNetManager>("D", 1);
            // The link text names its end point and hop count, and the signal text ends in a
            // percent sign.
            Assert.Equal("Kerbal Space Center (1 hop)", mgr.link);
            Assert.EndsWith("%", mgr.signal);
            // Pitch input is set here so that the control state later shows whether the craft
            // still takes remote commands: 0 while off, 1 once back on.
            d.pilotInput.pitch = 1;

            // Toggle is passed as a method group and invoked by Do before the 1 s step.
            string log = Do(mgr.Toggle, 1);
            Assert.Contains("[Screen] CommNet off: hidden from CommNet, no remote control.", log);
            Assert.Contains("[FFW] D: CommNet switched off.", log);
            Assert.Equal("off", mgr.state);
            Assert.Equal("switched off", mgr.link);
            // The event's label flips to offer the opposite action.
            Assert.Equal("Switch CommNet on", mgr.Events["Toggle"].guiName);
            Assert.False(d.connection.IsConnected);
            // Every antenna is disabled while CommNet is off.
            Assert.All(Antennas(d), t => Assert.False(t.isEnabled));
            Assert.Equal(0f, d.ctrlState.pitch);

            log = Do(() => mgr.OnAction(null), 1);
            Assert.Contains("[FFW] D: CommNet switched on.", log);
            Assert.True(d.connection.IsConnected);
            // Switching back on re-enables each antenna both as a module (isEnabled) and as a
            // Unity behaviour (enabled).
            Assert.All(Antennas(d), t => Assert.True(t.isEnabled && t.enabled));
            Assert.Equal("Kerbal Space Center (1 hop)", mgr.link);
            Assert.Equal(1f, d.ctrlState.pitch);
        }

        [Fact]
        public void KspLinkStaysDownWhileSwitchedOffEvenWithAnAntennaSwitchedBackOn()
        {
            // OffAction runs from the script, then half a second passes before the antenna is
            // turned back on by hand.
            Scene.RunHere(@"
VESSEL { name = D  position = 0,1,0  active = true  PART { name = probeCoreOcto_v2 }  PART { name = CommNetManager  parent = 0 }  PART { name = longAntenna  parent = 0 } }
EVENT { vessel = D  part = 1  module = ModuleFFWCommNetManager  name = OffAction }
STEP { seconds = 0.5 }");
            ModuleDataTransmitter antenna = Antennas(V("D")).Last();
            // Both flags are set, yet the manager's off state still wins.
            antenna.isEnabled = antenna.enabled = true;
            // The antenna itself refuses to communicate, which is why the vessel stays
            // disconnected as the name says.
            Assert.False(antenna.CanComm());
            Assert.False(V("D").connection.IsConnected);
        }

        // ---- the scrambler ----

        [Fact]
        public void ScramblerBlacksOutCraftInRangeForItsTime()
        {
            // S carries the scrambler; D (500 m) and C (800 m) are in range, W (300 m) tracks S
            // through CommNet, and F at 6000 m is outside.
            Scene.RunHere(@"
VESSEL { name = S  position = 0,1,0  active = true  PART { name = mk1pod_v2  crew = Jebediah Kerman }  PART { name = SignalScrambler  parent = 0 } }
VESSEL { name = D  position = 500,1,0  PART { name = probeCoreOcto_v2 }  PART { name = longAntenna  parent = 0 } }
VESSEL { name = C  position = 0,1,800  PART { name = mk1pod_v2  crew = Bill Kerman } }
VESSEL { name = F  position = 6000,1,0  PART { name = probeCoreOcto_v2 } }
VESSEL { name = W  position = -300,1,0  PART { name = mk1pod_v2  crew = Bob Kerman }  PART { name = CommNetSignalTracker  parent = 0 } }
TARGET { vessel = W  target = S }
STEP { seconds = 0.5 }");
            Vessel d = V("D");
            // Radar adds a BDArmory radar to D's core and switches it on, so the blackout can be
            // checked on it too.
            PartModule radar = Radar("D");
            d.pilotInput.pitch = 1;
            var scrambler = M<ModuleFFWScrambler>("S", 1);
            string log = Do(scrambler.Scramble, 1);
            // Three craft are counted within 5 km: D, C and W; F at 6 km is left out, so nothing
            // about F appears in the log.
            Assert.Contains("[FFW] S: signals scrambled within 5 km (3 craft) for 20 s.", log);
            Assert.Contains("[FFW] D: antennas blacked out for 20 s.", log);
            Assert.Contains("[FFW] D: remote control lost for 20 s.", log);
            Assert.Contains("[FFW] C: antennas blacked out for 20 s.", log);
            // C is crewed, so its antennas go dark but it logs no loss of remote control.
            Assert.DoesNotContain("C: remote control lost", log);
            Assert.DoesNotContain("F:", log);
            // The blackout also switches D's radar off.
            Assert.False((bool)Get(radar, "radarEnabled"));
            Assert.False(d.connection.IsConnected);
            Assert.Equal(0f, d.ctrlState.pitch);
            // While scrambling, S is hidden, so W's CommNet tracker reports it can't see S.
            Assert.True(Targets.Hidden(V("S")));
            Assert.Equal("CommNet: can't see S", M<ModuleFFWSensor>("W", 1).status);
            Assert.Single(UnityEngine.Object.FindObjectsOfType<ScreenGlitch>());
            // After 1 s of a 60 s cooldown the status reads 59 s left.
            Assert.Equal("recharging (59 s)", scrambler.status);
            // The scrambler left S with at most about 50 charge, so its cost was taken from the
            // craft.
            Assert.InRange(Ec(V("S")), 0, 50.01);

            // Twenty more seconds end the 20 s blackout.
            log = Do(null, 20);
            Assert.Contains("[FFW] D: remote control back.", log);
            Assert.True((bool)Get(radar, "radarEnabled"));
            Assert.True(d.connection.IsConnected);
            // D's held pitch of 1 reaches its controls again once remote control is back.
            Assert.Equal(1f, d.ctrlState.pitch);
            Assert.False(Targets.Hidden(V("S")));
        }

        /// <summary>
        /// Each case gives a device 1000 charge, below its need (2000, 5000 or 1500); the last case
        /// repeats the projector with infinite electricity on.
        /// </summary>
        [Theory]
        [InlineData("SignalScrambler", "Scramble", "Scrambler: need 2000 ElectricCharge.", false)]
        [InlineData("HopDrive", "Hop", "Micro-hop: need 5000 ElectricCharge.", false)]
        [InlineData("HologramProjector", "Project", "Holograms: need 1500 ElectricCharge.", false)]
        [InlineData("HologramProjector", "Project", "Holograms: need 1500 ElectricCharge.", true)]
        public void DevicesPayTheirChargeAllOrNothing(string device, string press, string refusal, bool cheat)
        {
            Scene.RunHere(@"
VESSEL { name = S  position = 0,1,0  active = true  PART { name = " + device + @" } }
STEP { seconds = 0.1 }");
            // The charge is set on the one part, which is the whole craft here.
            P("S", 0).Resources.Get("ElectricCharge").amount = 1000;
            // The first module with a public method of that name is taken, so each device must
            // expose its trigger under that exact name.
            PartModule pressed = P("S", 0).Modules.First(m => m.GetType().GetMethod(press) != null);
            // The cheat is global game state; the finally block below turns it off again even when
            // an assert fails.
            CheatOptions.InfiniteElectricity = cheat;
            try
            {
                // The trigger is invoked by reflection and the engine stepped 0.1 s, so the
                // returned log covers only this press.
                string log = Do(() => pressed.GetType().GetMethod(press).Invoke(pressed, null), 0.1f);
                // Without the cheat the refusal is shown on screen and nothing is logged as done;
                // with it the device works and logs under S.
                Assert.Equal(!cheat, log.Contains("[Screen] " + refusal));
                Assert.Equal(cheat, log.Contains("[FFW] S: "));
                // Either way the charge stays at 1000: a refused device takes nothing, and the
                // cheat covers the cost.
                Assert.Equal(1000, Ec(V("S")), 3);
            }
            finally
            {
                // Resetting the cheat here keeps later tests from running with free charge.
                CheatOptions.InfiniteElectricity = false;
            }
        }

        // ---- the hop drive ----

        [Fact]
        public void HopDriveJumpsAlongItsWayAndBreaksLocks()
        {
            // A moves at 100 m/s along x, 3000 m up, with B's missile fired at it before the hop.
            Scene.RunHere(@"
VESSEL { name = A  position = 0,3000,0  velocity = 100,0,0  active = true  PART { name = probeCoreOcto_v2 }  PART { name = HopDrive  parent = 0 } }
VESSEL { name = B  position = 0,1,2000  PART { name = probeCoreOcto_v2 }  PART { name = OpticalSeekerMissile  parent = 0 } }
TARGET { vessel = B  target = A }
FIRE { vessel = B  part = 1  target = A }
STEP { seconds = 0.2 }");
            // The radar is added to B only after the scene ran, and a short step lets it pick up
            // its lock on A.
            PartModule radar = Radar("B");
            Do(null, 0.1f);
            Vessel a = V("A");
            PartModule missile = Missile();
            // The hop direction is A's surface velocity normalised, here the +x axis.
            Vector3 from = a.CoM, way = ((Vector3)a.srf_velocity).normalized;

            // Hop runs with a zero-second step, so position and lock state are read in the same
            // frame as the jump.
            string log = Do(M<ModuleFFWHopDrive>("A", 1).Hop, 0);
            Assert.Contains("[FFW] A: locks broken (1 radar(s), 1 BDArmory missile(s), and FFW seekers).", log);
            Assert.Contains("[FFW] A: micro-hop 500 m.", log);
            // A's centre of mass ends within 0.5 m of 500 m ahead along its way.
            Assert.True(Vector3.Distance(a.CoM, from + way * 500) < 0.5f);
            // The hop leaves exactly 10 charge on A.
            Assert.Equal(10, Ec(a), 3);
            // Both the BDArmory radar's locks and the missile's target are cleared.
            Assert.Empty((System.Collections.IList)Get(radar, "lockedTargets"));
            Assert.Null(missile.GetType().GetProperty("targetVessel").GetValue(missile));
            // LockBrokenAt equals the current time because no step has run since the hop.
            Assert.Equal(Time.time, Targets.LockBrokenAt(a));
            Do(null, 0.1f);
            // After 0.1 s the status shows 45 s left of the recharge.
            Assert.Equal("recharging (45 s)", M<ModuleFFWHopDrive>("A", 1).status);
        }

        [Fact]
        public void HopDriveRefusesAHopIntoTheGround()
        {
            // The drive is rotated 180 degrees on the ground, so its way ahead points into the
            // terrain.
            string log = Scene.RunHere(@"
VESSEL { name = A  position = 0,1,0  rotation = 180,0,0  active = true  PART { name = HopDrive } }
STEP { seconds = 0.5 }
EVENT { vessel = A  part = 0  module = ModuleFFWHopDrive  name = HopAction }
STEP { seconds = 0.1 }");
            Assert.Contains("[Screen] Micro-hop: the way ahead runs into the ground.", log);
            Assert.DoesNotContain("micro-hop 500 m", log);
            // A refused hop keeps the full 5000 charge and leaves the drive ready.
            Assert.Equal(5000, Ec(V("A")), 3);
            Assert.Equal("ready", M<ModuleFFWHopDrive>("A", 0).status);
        }

        // ---- sensors ----

        [Fact]
        public void SensorTracksItsTargetAimsAtItAndDrivesThePod()
        {
            // B's tracker watches A from (300, 600) away horizontally: the square root of 300² +
            // 600² is about 671 m, shown as 0.7 km.
            Scene.RunHere(@"
VESSEL { name = A  position = 0,1,0  PART { name = mk1pod_v2  crew = Bill Kerman } }
VESSEL { name = B  position = 300,1,-600  active = true  PART { name = probeCoreOcto_v2 }  PART { name = OpticalTrackingCamera  parent = 0 } }
TARGET { vessel = B  target = A }
STEP { seconds = 1.5 }");
            Vessel a = V("A"), b = V("B");
            Part cam = P("B", 1);
            Assert.Equal("optical: tracking A (0.7 km)", M<ModuleFFWSensor>("B", 1).status);
            Assert.True(ModuleFFWSensor.Has(b, TrackerKind.Optical));
            // Has tells sensor kinds apart: the optical camera counts as optical and not as
            // consciousness.
            Assert.False(ModuleFFWSensor.Has(b, TrackerKind.Consciousness));
            Transform aim = cam.FindModelTransform("aim"), pivot = cam.FindModelTransform("pivot");
            // The aim transform points within 1 degree of A's centre of mass.
            Assert.True(Vector3.Angle(aim.forward, a.CoM - aim.position) < 1f);
            // The pivot turns only about its own up axis, so its forward is compared with the
            // target direction flattened onto that plane.
            Assert.True(Vector3.Angle(pivot.forward, Vector3.ProjectOnPlane(a.CoM - pivot.position, pivot.up)) < 1f);

            // The sensor part also carries a BDArmory targeting camera, which is switched on and
            // given 3 s to lock.
            PartModule pod = Bda.FindTargetingCamera(cam);
            Do(() => pod.GetType().GetMethod("ToggleCamera").Invoke(pod, null), 3);
            // The pod ends locked onto the vessel the sensor tracks.
            Assert.Equal(a, Bda.CameraLockedVessel(pod));
            // the pod's camera shows the target marked
            Assert.True(Assert.Single(Overlay(a, "FFW target highlight")).enabled);
        }

        [Fact]
        public void SensorPivotTurnsToATargetBehindItsAimsReach()
        {
            // Here A lies at (-100, -600) from B, a direction the aim alone can't reach, so the
            // pivot has to swing round.
            Scene.RunHere(@"
VESSEL { name = A  position = 0,1,0  PART { name = mk1pod_v2  crew = Bill Kerman } }
VESSEL { name = B  position = 100,1,600  active = true  PART { name = probeCoreOcto_v2 }  PART { name = OpticalTrackingCamera  parent = 0 } }
TARGET { vessel = B  target = A }
STEP { seconds = 1.5 }");
            Transform pivot = P("B", 1).FindModelTransform("pivot");
            // The same flattened-angle check as above, passing only once the pivot has turned to
            // face A.
            Assert.True(Vector3.Angle(pivot.forward, Vector3.ProjectOnPlane(V("A").CoM - pivot.position, pivot.up)) < 1f);
        }

        [Theory]
        [InlineData("OpticalTrackingCamera", "OS-20 Optical Seeker Missile: optical seeker on A.")]
        [InlineData("CommNetSignalTracker", "OS-20 Optical Seeker Missile: no optical sensor aboard B: no lock.")]
        public void SeekersLockOnlyWithASensorOfTheirKindAboard(string sensor, string line)
        {
            // The missile is part 2 and the sensor of the case is part 1, so only the sensor
            // differs between the two runs.
            string log = Scene.RunHere(@"
VESSEL { name = A  position = 0,1,0  PART { name = probeCoreOcto_v2 } }
VESSEL { name = B  position = 1500,1,0  active = true  PART { name = probeCoreOcto_v2 }  PART { name = " + sensor + @"  parent = 0 }  PART { name = OpticalSeekerMissile  parent = 0 } }
TARGET { vessel = B  target = A }
STEP { seconds = 0.5 }
FIRE { vessel = B  part = 2  target = A }
STEP { seconds = 0.5 }");
            // With the optical camera aboard the seeker locks on A; with the CommNet tracker it
            // reports no optical sensor and no lock.
            Assert.Contains(line, log);
        }

        // ---- the orbital camera ----

        [Fact]
        public void OrbitalCameraLocksTheGroundPastItsOwnHullWhereNoColliderIsAndEnlargesItsImage()
        {
            // 12 km up no terrain collider stands; the pod looks down past the third battery, which hangs below it
            string log = Scene.RunHere(@"
VESSEL { name = P  position = 0,12000,0  rotation = 90,0,0  active = true
         PART { name = OrbitalTargetingPod }  PART { name = batteryPack  parent = 0 }  PART { name = batteryPack  parent = 0 }  PART { name = batteryPack  parent = 0 } }
VESSEL { name = Q  position = 3000,12000,0  rotation = 90,0,0  PART { name = OpticalTrackingCamera } }
EVENT { vessel = P  part = 0  module = ModuleTargetingCamera  name = ToggleCamera }
EVENT { vessel = Q  part = 0  module = ModuleTargetingCamera  name = ToggleCamera }
STEP { seconds = 0.1 }
EVENT { vessel = P  part = 0  module = ModuleTargetingCamera  name = GroundStabilize }
EVENT { vessel = Q  part = 0  module = ModuleTargetingCamera  name = GroundStabilize }
STEP { seconds = 1 }");
            // The orbital pod enlarges the BDArmory camera image, and logs the new size.
            Assert.Contains("[FFW] Targeting camera image now 2048x2048, 4x antialiasing (Orbital Camera).", log);
            PartModule p = Bda.FindTargetingCamera(P("P", 0)), q = Bda.FindTargetingCamera(P("Q", 0));
            // The pod stabilises on the ground even though, 12 km up, no terrain collider lies
            // under it.
            Assert.True((bool)Get(p, "groundStabilized"));
            Vector3 ground = (Vector3)Get(p, "groundTargetPosition");
            // The locked point sits at altitude 0, to zero decimals.
            Assert.Equal(0, V("P").mainBody.GetAltitude(ground), 0);
            // The point lies within 1 m of straight below P's centre of mass, past the batteries
            // hanging under the pod.
            Assert.True(Vector3.Distance(ground, new Vector3(V("P").CoM.x, 0, V("P").CoM.z)) < 1f);
            // The body-relative position's z is 0, to zero decimals.
            Assert.Equal(0, ((Vector3)p.GetType().GetProperty("bodyRelativeGTP").GetValue(p)).z, 0);
            // The plain optical camera on Q, at the same height, finds no surface and doesn't
            // stabilise.
            Assert.False((bool)Get(q, "groundStabilized"));
            Assert.False((bool)Get(q, "surfaceDetected"));
        }

        // ---- holograms ----

        [Fact]
        public void HologramProjectorHandsSixDecoysToTargetsForItsTime()
        {
            // Projecting runs as an EVENT before a 1 s step, so the status below shows one second
            // gone.
            string log = Scene.RunHere(@"
VESSEL { name = H  position = 0,1,0  active = true  PART { name = probeCoreOcto_v2 }  PART { name = HologramProjector  parent = 0 } }
EVENT { vessel = H  part = 1  module = ModuleFFWHologram  name = Project }
STEP { seconds = 1 }");
            Vessel h = V("H");
            var holo = M<ModuleFFWHologram>("H", 1);
            Assert.Contains("[FFW] H: holograms projected (30 s).", log);
            // The projector leaves exactly 10 charge on H.
            Assert.Equal(10, Ec(h), 3);
            // After 1 s of the 30 s projection, 29 s are shown as left.
            Assert.Equal("projecting (29 s)", holo.status);
            // Hologram matches objects named "FFW hologram " ending in a digit, and six such
            // objects exist.
            Assert.Equal(6, UnityEngine.Object.FindObjectsOfType<GameObject>().Count(Hologram));
            for (int i = 0; i < 6; i++)
                Assert.Equal(28f, Vector3.Distance(Targets.Hologram(h, i).Value, h.rootPart.transform.position), 2);
            // Index 6 is out of the six and returns null.
            Assert.Null(Targets.Hologram(h, 6));

            // Thirty more seconds end the projection, clear the decoys and start the recharge.
            Do(null, 30);
            Assert.Null(Targets.Hologram(h, 0));
            Assert.StartsWith("recharging", holo.status);
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<GameObject>(), Hologram);
        }

        [Fact]
        public void OpticalSeekerGoesForAHologramOfACloakedTarget()
        {
            // A is cloaked and projecting before B fires, and B carries an optical tracker so the
            // seeker can lock.
            string log = Scene.RunHere(@"
VESSEL { name = A  position = 0,1,0  PART { name = CloakingDevice }  PART { name = HologramProjector  parent = 0 } }
VESSEL { name = B  position = 1500,1,0  active = true  PART { name = probeCoreOcto_v2 }  PART { name = OpticalTrackingCamera  parent = 0 }  PART { name = OpticalSeekerMissile  parent = 0 } }
TARGET { vessel = B  target = A }
EVENT { vessel = A  part = 0  module = ModuleFFWCloak  name = OnAction }
EVENT { vessel = A  part = 1  module = ModuleFFWHologram  name = ProjectAction }
STEP { seconds = 0.5 }
FIRE { vessel = B  part = 2  target = A }
STEP { seconds = 0.3 }");
            // Finding the target cloaked, the seeker picks one of its holograms instead.
            Assert.Contains("OS-20 Optical Seeker Missile: A is cloaked; going for one of its holograms.", log);
            Vector3 aim = Bda.MissileTargetPosition(Missile());
            // The missile's aim falls within 1 m of one of A's six holograms.
            Assert.Contains(Enumerable.Range(0, 6), i => Vector3.Distance(aim, Targets.Hologram(V("A"), i).Value) < 1f);
        }

        // ---- self-destruct ----

        [Fact]
        public void SelfDestructBlowsTheShipInWavesFromTheButton()
        {
            // Parts: core 0, tank 1 under it, the button 2 on the tank, battery 3 on the core,
            // strut 4 on the battery.
            string log = Scene.RunHere(@"
VESSEL { name = X  position = 0,1,0  active = true
         PART { name = probeCoreOcto_v2 }  PART { name = fuelTankSmallFlat  parent = 0 }  PART { name = SelfDestructButton  parent = 1 }
         PART { name = batteryPack  parent = 0 }  PART { name = strutConnector  parent = 3 } }
EVENT { vessel = X  part = 2  module = ModuleFFWSelfDestruct  name = Press }
STEP { seconds = 1 }");
            var button = M<ModuleFFWSelfDestruct>("X", 2);
            Assert.Contains("[FFW] X: self-destruct in 5 s (B.U.T.T.O.N. pressed).", log);
            Assert.Contains("[Screen] B.U.T.T.O.N. pressed: self-destruct in 5 s.", log);
            // After 1 s of the 5 s countdown the status reads 4.0 s.
            Assert.Equal("in 4.0 s", button.status);
            Assert.False(button.Events["Press"].active);
            // While counting down, Press is hidden and Cancel offered.
            Assert.True(button.Events["Cancel"].active);

            // Another 4.5 s carries the countdown past its end.
            log = Do(null, 4.5f);
            Assert.Contains("[FFW] X: self-destruct (5 parts).", log);
            // Each of the five parts gets its own firecracker.
            Assert.Equal(5, UnityEngine.Object.FindObjectsOfType<Firecracker>().Length);
            // The expected order spreads out from the button: button, its tank, the core, then the
            // battery and the strut on it.
            string[] order = { "B.U.T.T.O.N. Self-Destruct", "FL-T100 Fuel Tank", "OKTO Probe Core", "Z-100 Battery Pack", "EAS-4 Strut Connector" };
            // Ordinal IndexOf finds each part's explosion line; a missing one gives -1.
            int[] at = order.Select(t => log.IndexOf("[Part] " + t + " exploded.", StringComparison.Ordinal)).ToArray();
            Assert.All(at, i => Assert.True(i >= 0));
            // The positions are already ascending, so the parts blew in the listed order.
            Assert.Equal(at.OrderBy(i => i), at);
            // Once every part is gone, the vessel X no longer exists.
            Assert.Null(V("X"));
        }

        [Fact]
        public void SelfDestructCountdownShowsOnScreenForTheActiveCraftAndOneNearbyNotOneFarOff()
        {
            // Each craft string closes its VESSEL brace, so a name and position prefix completes
            // one craft.
            string craft = "PART { name = probeCoreOcto_v2 }  PART { name = SelfDestructButton  parent = 0 } }\n";
            // Each arm string closes an EVENT line that starts with the vessel name, arming that
            // craft's button.
            string arm = "  part = 1  module = ModuleFFWSelfDestruct  name = ToggleAction }\n";
            // Three craft are armed at 0, 500 and 5000 m, and the screen is dumped after 1 s and
            // after 2 s.
            string log = Scene.RunHere("VESSEL { name = X  position = 0,1,0  active = true  " + craft + "VESSEL { name = Near  position = 500,1,0  " + craft
                + "VESSEL { name = Far  position = 5000,1,0  " + craft + "EVENT { vessel = X" + arm + "EVENT { vessel = Near" + arm + "EVENT { vessel = Far" + arm
                + "STEP { seconds = 1 }\nSCREEN { }\nSTEP { seconds = 1 }\nSCREEN { }");
            // One label per SCREEN dump, so 2 means the active craft's countdown showed both
            // times.
            Assert.Equal(2, Count(log, "label \"SELF-DESTRUCT\""));
            Assert.Equal(2, Count(log, "label \"NEAR: SELF-DESTRUCT\""));
            // The craft 500 m away is shown under its own name; the one 5000 m away never is.
            Assert.DoesNotContain("FAR: SELF-DESTRUCT", log);
            Assert.Equal(2, Count(log, "label \"4.0\""));
            Assert.Equal(2, Count(log, "label \"3.0\""));
            // The last 4.0 label comes before the first 3.0 label, so the first dump showed only
            // 4.0 and the second only 3.0.
            Assert.True(log.LastIndexOf("label \"4.0\"") < log.IndexOf("label \"3.0\""));
        }

        [Theory]
        [InlineData("Cancel")]
        [InlineData("ToggleAction")]
        public void SelfDestructCanBeCalledOff(string how)
        {
            // The countdown is armed, then after 1 s called off by Cancel or by a second
            // ToggleAction, and 6 s are left to pass.
            string log = Scene.RunHere(@"
VESSEL { name = X  position = 0,1,0  active = true  PART { name = probeCoreOcto_v2 }  PART { name = SelfDestructButton  parent = 0 } }
EVENT { vessel = X  part = 1  module = ModuleFFWSelfDestruct  name = ToggleAction }
STEP { seconds = 1 }
EVENT { vessel = X  part = 1  module = ModuleFFWSelfDestruct  name = " + how + @" }
STEP { seconds = 6 }");
            Assert.Contains("[FFW] X: self-destruct cancelled.", log);
            Assert.Contains("[Screen] Self-destruct cancelled.", log);
            // Nothing explodes, though the 6 s step reaches past the 5 s countdown.
            Assert.DoesNotContain("exploded", log);
            Assert.Equal("ready", M<ModuleFFWSelfDestruct>("X", 1).status);
        }

        /// <summary>
        /// Cases as (seconds before the hit, damage, expected reason): the 1 s, 10 damage hit
        /// starts nothing; both 4 s hits log "hit"; 1000 damage at 1 s logs "destroyed".
        /// </summary>
        [Theory]
        [InlineData(1, 10, null)]
        [InlineData(4, 10, "B.U.T.T.O.N. hit")]
        [InlineData(4, 1000, "B.U.T.T.O.N. hit")]
        [InlineData(1, 1000, "B.U.T.T.O.N. destroyed")]
        public void ShootingTheButtonStartsTheCountdown(float after, float damage, string why)
        {
            // The Cancel event is always sent half a second after the hit, so each case checks
            // whether it can stop the countdown.
            string log = Scene.RunHere(@"
VESSEL { name = X  position = 0,1,0  active = true  PART { name = probeCoreOcto_v2 }  PART { name = SelfDestructButton  parent = 0 }  PART { name = batteryPack  parent = 0 } }
STEP { seconds = " + after + @" }
DAMAGE { vessel = X  part = 1  amount = " + damage + @" }
STEP { seconds = 0.5 }
EVENT { vessel = X  part = 1  module = ModuleFFWSelfDestruct  name = Cancel }
STEP { seconds = 6 }");
            // With no reason expected, the line looked for becomes "(...)." with an empty reason
            // and must be absent.
            Assert.Equal(why != null, log.Contains("[FFW] X: self-destruct in 5 s (" + why + ")."));
            // a button shot to pieces can't call its countdown off
            Assert.Equal(damage > 100 || why == null ? 0 : 1, Count(log, "self-destruct cancelled"));
            // Only the hits of more than 100 damage let the ship blow, shown by the battery's
            // explosion.
            Assert.Equal(damage > 100, log.Contains("[Part] Z-100 Battery Pack exploded."));
        }

        // ---- Targets ----

        [Fact]
        public void TargetChoiceTakesFlightTargetThenOwnThenGuardButNeverItself()
        {
            // B targets C and A targets B through the flight target set by the script.
            Scene.RunHere(@"
VESSEL { name = A  position = 0,1,0  active = true  PART { name = probeCoreOcto_v2 } }
VESSEL { name = B  position = 300,1,0  PART { name = probeCoreOcto_v2 } }
VESSEL { name = C  position = 600,1,0  PART { name = probeCoreOcto_v2 } }
TARGET { vessel = B  target = C }
TARGET { vessel = A  target = B }
STEP { seconds = 0.1 }");
            Vessel a = V("A"), b = V("B"), c = V("C");
            Assert.Equal(b, Targets.Choose(a));
            Assert.Equal(c, Targets.Choose(b));
            // With its flight target cleared, B still picks C from the later choices the test's
            // name lists.
            b.targetObject = null;
            Assert.Equal(c, Targets.Choose(b));
            // A vessel targeting itself gets null, not itself.
            a.targetObject = a;
            Assert.Null(Targets.Choose(a));
        }

        [Fact]
        public void BlackoutKeepsTheLaterEndAndPutsAntennasBackAsTheyWere()
        {
            // The core's built-in antenna and the long antenna are both on the craft.
            Scene.RunHere(@"
VESSEL { name = D  position = 0,1,0  active = true  PART { name = probeCoreOcto_v2 }  PART { name = longAntenna  parent = 0 } }
STEP { seconds = 0.1 }");
            Vessel d = V("D");
            ModuleDataTransmitter core = Antennas(d)[0], dish = Antennas(d)[1];
            // The core antenna is off before the blackout, so its later state shows whether the
            // blackout restores what was there.
            core.isEnabled = false;
            // A 10 s and then a 2 s blackout, then 5 s of stepping: the later end, 10 s, is kept
            // and logged.
            string log = Do(() => { Targets.Blackout(d, 10); Targets.Blackout(d, 2); }, 5);
            Assert.Contains("[FFW] D: antennas blacked out for 10 s.", log);
            Assert.True(Targets.BlackedOut(d));
            // Halfway through, the dish is still off.
            Assert.False(dish.isEnabled);
            // 5.1 s more passes the 10 s end.
            Do(null, 5.1f);
            Assert.False(Targets.BlackedOut(d));
            Assert.True(dish.isEnabled && dish.enabled);
            // The core antenna, off before, stays off: only antennas the blackout itself switched
            // off are turned back on.
            Assert.False(core.isEnabled);
        }

        // ---- helpers ----

        /// <summary>The missile in flight (a vessel of its own).</summary>
        private static PartModule Missile() =>
            FlightGlobals.Vessels.SelectMany(v => v.parts).Select(Bda.FindMissile).First(m => m != null && Bda.MissileFired(m));

        /// <summary>
        /// Dropping renderers named "FFW ..." leaves the craft's own models and leaves out the
        /// mod's overlays.
        /// </summary>
        private static Renderer[] Hull(Vessel v) => Renderers(v).Where(r => !r.name.StartsWith("FFW ")).ToArray();

        /// <summary>The renderers of a vessel's models, the mod's overlays among them.</summary>
        private static Renderer[] Renderers(Vessel v) =>
            v.parts.SelectMany(p => p.transform.Find("model").GetComponentsInChildren<Renderer>()).ToArray();

        /// <summary>The renderers of the overlay of that name on each of the vessel's parts.</summary>
        private static Renderer[] Overlay(Vessel v, string name) => Renderers(v).Where(r => r.name == name).ToArray();

        /// <summary>
        /// Every ModuleDataTransmitter on every part, in part order, so index 0 is the root part's.
        /// </summary>
        private static ModuleDataTransmitter[] Antennas(Vessel v) =>
            v.parts.SelectMany(p => p.FindModulesImplementing<ModuleDataTransmitter>()).ToArray();

        /// <summary>
        /// The name test and the trailing digit both must hold, so other "FFW" objects are not
        /// counted.
        /// </summary>
        private static bool Hologram(GameObject g) => g.name.StartsWith("FFW hologram ") && char.IsDigit(g.name.Last());

        /// <summary>
        /// If the field doesn't exist, GetField returns null and the call throws a
        /// NullReferenceException instead of returning null.
        /// </summary>
        private static object Get(object o, string field) =>
            o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(o);

        /// <summary>A BDArmory radar, switched on, on the vessel's root part (no radar part is in the data).</summary>
        private static PartModule Radar(string vessel)
        {
            // The radar type is looked up by its full name and added to the root part's game
            // object.
            var radar = (PartModule)P(vessel, 0).gameObject.AddComponent(Bda.FindType("BDArmory.Radar.ModuleRadar"));
            // radarEnabled is set as a public field, so the radar is on from the first step.
            radar.GetType().GetField("radarEnabled").SetValue(radar, true);
            return radar;
        }

        /// <summary>Does something to the game left by a scene (as an EVENT would), then runs it on; returns the log.</summary>
        private static string Do(Action act, float seconds) => Log(() =>
        {
            // A null action just steps the game on.
            act?.Invoke();
            Engine.Step(seconds);
        });
    }
}
