using System;
using System.IO;
using System.Linq;
using BDArmory.Damage;
using UnityEngine;

namespace FarFutureWeaponry.Tests.Jobs
{
    /// <summary>The game left by a scene, as the job tests read and run it on.</summary>
    static class Game
    {
        /// <summary>Does something (to the game); returns what it logged.</summary>
        public static string Log(Action a)
        {
            TextWriter old = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { a(); }
            finally { Console.SetOut(old); }
            return log.ToString();
        }

        /// <summary>Runs the game on for that long; returns the log.</summary>
        public static string Step(float seconds) => Log(() => Engine.Step(seconds));

        public static Vessel V(string name) => FlightGlobals.Vessels.Find(v => v != null && v.vesselName == name);

        public static Part P(string vessel, int index) => V(vessel).parts[index];

        public static T M<T>(string vessel, int index) where T : PartModule => P(vessel, index).FindModuleImplementing<T>();

        public static float Hp(Part p) => p.FindModuleImplementing<HitpointTracker>().Hitpoints;

        public static double Ec(Vessel v) =>
            v.parts.SelectMany(p => p.Resources).Where(r => r.resourceName == "ElectricCharge").Sum(r => r.amount);

        /// <summary>How many times the text holds what.</summary>
        public static int Count(string text, string what) => (text.Length - text.Replace(what, "").Length) / what.Length;

        /// <summary>The GAME node that the scene's last SAVE printed.</summary>
        public static ConfigNode Saved(string log)
        {
            int at = log.IndexOf('\n', log.LastIndexOf(" SAVE")) + 1;
            int end = log.IndexOf("\n> ", at);
            return ConfigNode.Parse(end < 0 ? log.Substring(at) : log.Substring(at, end - at)).GetNodes("GAME")[0];
        }

        /// <summary>The named module of a vessel's part as the scene's last SAVE wrote it.</summary>
        public static ConfigNode Saved(string log, string vessel, int part, string module) =>
            Saved(log).GetNodes("FLIGHTSTATE")[0].GetNodes("VESSEL").Single(v => v.GetValue("name") == vessel)
                .GetNodes("PART")[part].GetNodes("MODULE").Single(m => m.GetValue("name") == module);
    }
}
