using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Telemetry;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;

namespace WellaNor.App;

/// <summary>Process-wide wiring of the telemetry senders. Current is
/// <see cref="NoTelemetry"/> until Start has run.</summary>
internal static class AppTelemetry
{
    /// <summary>Maps the release channel to the name reported on telemetry;
    /// win is reported as live.</summary>
    internal static string Reported(string releaseChannel) => releaseChannel switch
    {
        "win" => "live",
        _ => releaseChannel,
    };

    /// <summary>
    /// Weak keys: a tag never keeps an exception alive, and it goes away with the exception.
    /// </summary>
    static readonly ConditionalWeakTable<Exception, string> areas = new();
    private static ICreateTelemetry current = NoTelemetry.Instance;

    /// <summary>The live telemetry surface, NoTelemetry until Start ran.</summary>
    public static ICreateTelemetry Current => current;

    /// <summary>Builds the telemetry lanes from the settings and the local
    /// store and installs the result as Current. Runs once at boot.</summary>
    public static ICreateTelemetry Start(
        ICreateSettings settings, string dataRoot, string channel,
        string version, string? sentryDsn, Func<int> connections)
    {
        // From here on, the reported name is used, both for Sentry and for the event context.
        channel = Reported(channel);
        // Generated once and then read back, so the same id follows the install across sessions.
        string installId = ReadInstallId(
            Path.Combine(dataRoot, "install-id"),
            () => Guid.NewGuid().ToString("N"));
        // Lazy, so the file is only read or created when the firm has no usable TelemetrySecret.
        // 32 random bytes are stored as 64 hex characters.
        Lazy<byte[]> fallbackTelemetrySecret = new(() =>
            Convert.FromHexString(ReadInstallId(
                Path.Combine(dataRoot, "telemetry-secret"),
                () => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)))));

        // Created on first send, not here: the lane may never be sent to
        // this session.
        Lazy<AppInsightsSender> appInsights = new(
            () => new AppInsightsSender(installId, version));
        // Create may return null. Senders and Flush then skip Sentry.
        Lazy<SentrySender?> sentry = new(
            () => SentrySender.Create(sentryDsn, installId, channel, version));

        // The context is a function, so firm id, connection count and secret are read whenever
        // CreateTelemetry asks for them, not fixed here.
        current = new CreateTelemetry(
            Senders(appInsights, sentry),
            on: kind => On(settings, kind),
            context: () => new TelemetryContext(
                channel, version,
                settings.Firm?.FirmId,
                connections(),
                HexBytes(settings.Firm?.TelemetrySecret) ?? fallbackTelemetrySecret.Value),
            clock: TimeProvider.System);

        // Application.Current is dereferenced here, so Start must run after the WPF Application
        // exists.
        Application.Current.Exit += (_, _) => Flush(appInsights, sentry);

        // Flushes before the process dies of an unhandled exception.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // Only a terminating exception flushes; the process survives any other.
            if (e.IsTerminating)
                Flush(appInsights, sentry);
        };

        return current;
    }

    /// <summary>Whether a lane is switched on: error reports follow the
    /// error reports setting, every other lane the usage statistics setting.</summary>
    public static bool On(ICreateSettings settings, TelemetrySwitch stream)
    {
        // Every switch other than ErrorReports, including any added later, follows
        // usageStatistics.
        return stream is TelemetrySwitch.Errors
            ? CreateSettingKeys.IsOn(settings, "errorReports")
            : CreateSettingKeys.IsOn(settings, "usageStatistics");
    }

    /// <summary>Names the area for an error report and returns the exception
    /// unchanged, so the caller can still rethrow or inspect it.</summary>
    public static Exception From(this Exception exception, string area)
    {
        // A later From on the same exception replaces its area.
        areas.AddOrUpdate(exception, area);
        return exception;
    }

    /// <summary>Reports an exception on the error lane under the area given
    /// to From, or under desktop where none was given.</summary>
    public static void Report(Exception exception)
    {
        bool tagged = areas.TryGetValue(exception, out string? area);
        // reported is true only for exceptions tagged through From.
        Current.Error(exception, tagged ? area! : "desktop", stage: null, handled: area != null);
    }

    // Null where the text is missing, empty or not hex.
    private static byte[]? HexBytes(string? hex)
    {
        // Null or empty text gives null, and the caller then uses the fallback secret.
        if (hex is not { Length: > 0 })
            return null;
        try
        {
            return Convert.FromHexString(hex);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>Reads a stored token, or stores and returns the one the
    /// caller generates. When the disk fails the generated token is
    /// returned without being stored.</summary>
    private static string ReadInstallId(string path, Func<string> fallback)
    {
        try
        {
            return StoreLock.With(path, () =>
            {
                if (File.Exists(path))
                {
                    string text = File.ReadAllText(path).Trim();

                    // A blank or whitespace-only file counts as missing and is overwritten.
                    if (text is { Length: > 0 })
                        return text;
                }

                string token = fallback();
                AtomicFile.WriteAllText(path, token);
                return token;
            });
        }
        catch (IOException)
        {
            // Only IOException falls back here. Each call then generates a fresh token, so the
            // value changes every session while the disk keeps failing.
            return fallback();
        }
    }

    /// <summary>Application Insights takes every event; Sentry takes
    /// errors only.</summary>
    internal static ITelemetrySender Senders(Lazy<AppInsightsSender> appInsights, Lazy<SentrySender?> sentry)
        => new FanOut(
            new Deferred(_ => appInsights.Value),
            new Deferred(telemetry => telemetry.Name is "Error" ? sentry.Value : null));

    /// <summary>
    /// Only senders that were actually created are disposed. Reading Value otherwise would build a
    /// sender just to flush it.
    /// </summary>
    static void Flush(Lazy<AppInsightsSender> appInsights, Lazy<SentrySender?> sentry)
    {
        if (appInsights.IsValueCreated)
            appInsights.Value.Dispose();
        if (sentry.IsValueCreated)
            sentry.Value?.Dispose();
    }

    /// <summary>Picks the sender for each event at send time.</summary>
    sealed class Deferred(Func<SentTelemetry, ITelemetrySender?> sender) : ITelemetrySender
    {
        /// <summary>
        /// A null sender drops the event for this lane only.
        /// </summary>
        public void Send(SentTelemetry telemetry)
            => sender(telemetry)?.Send(telemetry);
    }
}
