/*
 * Runs the mod's start-up in a test scene and checks the log it writes. Each patch and each found
 * mod gets a line, and each missing mod gets a warning plus an entry in one shared popup, in a
 * fixed order. A setting changed mid-game is read on each call and clamped. See-through renderers
 * are disabled only on the mod's own part icons.
 */
using System;
using System.Linq;
using FfwHost;
using UnityEngine;
using Xunit;

namespace FarFutureWeaponry.Tests.Jobs
{
    public class StartupTests
    {
        // the start-up patches whose targets the stand-ins hold
        static readonly string[] Patches =
        {
            "HitpointTracker.AddDamage", "HitpointTracker.ReduceArmor", "HitpointTracker.AddDamageToKerbal",
            "MissileBase.ReceiveRadarPing", "PartModule.Save", "ModuleDataTransmitter.CanComm",
            "ModuleWeapon.LaserBeam", "BulletHitFX.CreateBulletHit",
        };

        /// <summary>
        /// Each of these must be logged as found unless the case lists it as missing.
        /// </summary>
        static readonly string[] Found = { "BDArmory or BDArmory Lite", "VFX Reconfigured", "Harmony (HarmonyKSP)" };

        /// <summary>
        /// With an empty mods config only Physics Range Extender is missing; skipping
        /// VolumetricFXReconfigured also puts VFX Reconfigured ahead of it.
        /// </summary>
        [Theory]
        [InlineData("", new[] { "Physics Range Extender" })]
        [InlineData("MODS { skip = VolumetricFXReconfigured }", new[] { "VFX Reconfigured", "Physics Range Extender" })]
        public void StartupLogsModsAndPatchesAndListsTheMissingInOnePopup(string mods, string[] missing)
        {
            // Trimming '\r' lets lines match whether the log ends them with CRLF or LF.
            string[] log = Scene.Run(mods).Split('\n').Select(l => l.TrimEnd('\r')).ToArray();

            foreach (string p in Patches) Assert.Contains("[FFW] Patched " + p + ".", log);
            foreach (string m in Found.Except(missing)) Assert.Contains("[FFW] " + m + " found.", log);
            // Matched by prefix only, since a reason in parentheses follows the name.
            foreach (string m in missing) Assert.Contains(log, l => l.StartsWith("[WRN] [FFW] " + m + " is not installed ("));

            // Exactly one popup line may exist, however many mods are missing.
            string popup = Assert.Single(log, l => l.Contains("Far Future Weaponry needs these mods"));
            // Entries follow " / - ", so the first piece (the heading) is skipped and each entry
            // is cut before its " (" to leave the bare name.
            string[] listed = popup.Split(new[] { " / - " }, StringSplitOptions.None).Skip(1)
                .Select(m => m.Substring(0, m.IndexOf(" (", StringComparison.Ordinal))).ToArray();
            // The sequence comparison also checks that the popup keeps the order of the missing
            // list.
            Assert.Equal(missing, listed);
        }

        [Fact]
        public void SettingsPageIsReadLive()
        {
            Scene.RunHere("SETTINGS { possessionChance = 0.6 }");
            Assert.Equal(0.6f, FfwSettings.PossessionChance);

            // changed in the game's settings menu, mid-flight: read on the next call, clamped to 0..1
            HighLogic.CurrentGame.Parameters.CustomParams<FfwSettings>().possessionChance = 1.5f;
            // Getting 1 rather than 0.6 shows the value is not cached at start, and 1.5 is clamped
            // to 1.
            Assert.Equal(1f, FfwSettings.PossessionChance);
        }

        [Fact]
        public void IconGlassLeavesOutTheSeeThroughRenderersOfTheModsIcons()
        {
            string start = Scene.RunHere("");
            // The start ran over every icon: of the placeholder art only the tachyon bomb's hourglass glass is see-through;
            // its icon leaves the glass out, the part keeps it.
            Assert.Contains("[FFW] Part icons: 1 glass renderer(s) left out (see-through).", start);
            Assert.Equal(new[] { "ChronosGlass" }, PartLoader.LoadedPartsList.Where(p => p.iconPrefab != null)
                .SelectMany(p => p.iconPrefab.GetComponentsInChildren<Renderer>(true)).Where(r => !r.enabled).Select(r => r.name));
            Assert.True(PartLoader.getPartInfoByName("TachyonFieldBomb").partPrefab.GetComponentsInChildren<Renderer>(true)
                .Single(r => r.name == "ChronosGlass").enabled);

            // Art with a see-through bubble, on one of the mod's parts and on a stock part.
            var glass = new Material(Shader.Find("KSP/Alpha/Translucent")) { name = "bubble" };
            // Adds a translucent renderer under both the part model and its icon; index 0 is the
            // part, 1 the icon.
            Renderer[] Bubbles(string part)
            {
                AvailablePart info = PartLoader.getPartInfoByName(part);
                return new[] { info.partPrefab.transform.Find("model").gameObject, info.iconPrefab }.Select(model =>
                {
                    var bubble = new GameObject("bubble");
                    bubble.transform.SetParent(model.transform, false);
                    var r = bubble.AddComponent<MeshRenderer>();
                    r.sharedMaterial = glass;
                    return (Renderer)r;
                }).ToArray();
            }
            Renderer[] mod = Bubbles("ForceFieldGenerator"), stock = Bubbles("mk1pod_v2");

            // Runs the icon pass again and captures only what it logs.
            string log = Game.Log(IconGlass.Fix);

            // A count of one means ChronosGlass, already off, and the stock bubble are not
            // counted.
            Assert.Contains("[FFW] Part icons: 1 glass renderer(s) left out (see-through).", log);
            Assert.False(mod[1].enabled);
            Assert.True(mod[0].enabled);
            // Stock part icons are left untouched.
            Assert.True(stock[1].enabled);
            // Opaque renderers on a mod icon stay enabled.
            Assert.True(PartLoader.getPartInfoByName("ForceFieldGenerator").iconPrefab.transform.Find("cube").GetComponent<Renderer>().enabled);
        }
    }
}
