using System;
using System.Diagnostics;
using System.Reflection;

namespace Quickdraw
{
    internal static class Util
    {
        public const string Version = "1.0.1";
        public const string Publisher = "Example Publisher";
        public const string Homepage = "https://publisher.example/#resources";

        /// <summary>
        /// Path of the running exe, used for autostart and the uninstaller. Falls back to the
        /// process's main module when there is no entry assembly.
        /// </summary>
        public static string ExePath => Assembly.GetEntryAssembly()?.Location
            ?? Process.GetCurrentProcess().MainModule.FileName!;

        /// <summary>
        /// Expects min &lt;= max. For example, Clamp(20, 3, 12) is 12 and Clamp(1, 3, 12) is 3.
        /// </summary>
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static double Clamp(double v, double min, double max) => v < min ? min : v > max ? max : v;

        /// <summary>
        /// Monotonic milliseconds, unaffected by changes to the wall clock.
        /// </summary>
        public static long NowMs => unchecked(Stopwatch.GetTimestamp() * 1000L / Stopwatch.Frequency);
    }
}
