/*
 * Buffers startup step results under one lock and sends them to telemetry in a single flush. After
 * a successful flush the buffer is closed and further Add calls are dropped.
 */
using System;
using System.Collections.Generic;
using Lornetec.AppInsights;
using Lornetec.ExceptionHandling;

namespace Lornetec.AppHost.Startup
{
    public static class StartupTelemetry
    {
        public static void Add(
            string name,
            double durationMs,
            bool success,
            Exception? ex = null)
        {
            lock (SyncRoot)
            {
                if (flushed) return;

                Results
                    .Add(new StartupStepResult
                    {
                        Name = name,
                        DurationMs = durationMs,
                        Success = success,
                        ErrorType = ex?.GetType().Name
                    });
            }
        }
        public static void FlushToTelemetry()
        {
            lock (SyncRoot)
            {
                if (flushed)
                    return;

                // These early returns happen before flushed is set. With no results or inactive
                // telemetry, the buffer is kept so a later call can still send it.
                if (Results.Count == 0)
                    return;

                if (!TelemetryClientProvider.IsActive)
                    return;

                foreach (StartupStepResult result in Results)
                {
                    LoggingDto loggingDto =
                        LoggingDtoBuilder.BuildForStartupStep(
                            result.Name,
                            result.Success,
                            result.DurationMs,
                            result.ErrorType);

                    TrackInsightsPubSub.Instance.TrackCustomRequest(loggingDto);
                }

                // Set only after every result has been passed on, so later calls neither resend
                // nor accept more results.
                flushed = true;
            }
        }

        private static readonly object SyncRoot = new();

        private static readonly List<StartupStepResult> Results =
            new();

        private static bool flushed;
    }
}
