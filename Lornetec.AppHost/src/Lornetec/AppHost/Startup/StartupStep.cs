/*
 * Times one named startup action, logs its start and outcome, and records the duration in
 * StartupTelemetry unless metric is false. A failure is either rethrown or logged and swallowed,
 * depending on fatal.
 */
using System;
using System.Diagnostics;
using log4net;

namespace Lornetec.AppHost.Startup
{
    public static class StartupStep
    {
        public static void Run(
            string name,
            Action action,
            bool fatal = true,
            bool metric = true)
        {
            // Started before the debug log, so the measured time includes it.
            Stopwatch sw = Stopwatch.StartNew();

            try
            {
                Log.Debug($"[Startup] BEGIN {name}");
                action();

                sw.Stop();
                double duration = sw.Elapsed.TotalMilliseconds;

                // F0 rounds to whole milliseconds, so 12.6 shows as 13.
                Log.Info(
                    $"[Startup] OK {name} in {duration:F0} ms");

                if (metric) StartupTelemetry.Add(
                    name,
                    duration,
                    success: true);
            }
            catch (Exception ex)
            {
                sw.Stop();
                double duration = sw.Elapsed.TotalMilliseconds;

                string message =
                    $"[Startup] {(fatal ? "FATAL" : "NON-FATAL")} error in {name} after {duration:F0} ms";

                if (metric) StartupTelemetry.Add(
                    name,
                    duration,
                    success: false,
                    ex: ex);

                if (fatal)
                {
                    Log.Fatal(message, ex);
                    // A bare throw keeps the original stack trace; the failure is already recorded
                    // in telemetry by this point.
                    throw;
                }
                else
                {
                    Log.Error(message, ex);
                }
            }
        }

        private static readonly ILog Log;

        static StartupStep() =>
            Log = LogManager.GetLogger(typeof(StartupStep));
    }
}
