using System;
using System.IO;
using BDArmory.Damage;
using UnityEngine;

namespace FarFutureWeaponry.Tests.Jobs
{
    /// <summary>The game left by a scene, as the job tests read and run it on.</summary>
    static class Game
    {
        /// <summary>Runs the game on for that long; returns the log.</summary>
        public static string Step(float seconds)
        {
            TextWriter old = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { Engine.Step(seconds); }
            finally { Console.SetOut(old); }
            return log.ToString();
        }

        public static Vessel V(string name) => FlightGlobals.Vessels.Find(v => v != null && v.vesselName == name);

        public static float Hp(Part p) => p.FindModuleImplementing<HitpointTracker>().Hitpoints;
    }
}
