// Stand-in for Unity's Debug: the game's log, one line per message on standard output.
using System;

namespace UnityEngine
{
    public static partial class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }

        public static void LogWarning(object message) { Console.WriteLine("[WRN] " + message); }

        public static void LogError(object message) { Console.WriteLine("[ERR] " + message); }

        /// <summary>The exception's type and message, and where it was thrown, on one line.</summary>
        public static void LogException(Exception exception)
        {
            string trace = exception.StackTrace ?? "";
            int end = trace.IndexOf('\n');
            string where = (end < 0 ? trace : trace.Substring(0, end)).Trim();
            Console.WriteLine("[EXC] " + exception.GetType().Name + ": " + exception.Message + (where.Length > 0 ? " (" + where + ")" : ""));
        }
    }
}
