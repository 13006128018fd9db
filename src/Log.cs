/*
 * Sends messages to Unity's info, warning or error log, each prefixed with one fixed tag so they
 * can be filtered.
 */
using UnityEngine;

namespace FarFutureWeaponry
{
    internal static class Log
    {
        private const string Tag = "[FFW] ";

        public static void Info(string msg)  { Debug.Log(Tag + msg); }
        public static void Warn(string msg)  { Debug.LogWarning(Tag + msg); }
        public static void Error(string msg) { Debug.LogError(Tag + msg); }
    }
}
