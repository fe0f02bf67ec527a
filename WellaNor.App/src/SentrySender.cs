using Lornetec.HttpListener.Create.Telemetry;
using log4net;
using Sentry;
using Sentry.Extensibility;
using Sentry.Protocol;

namespace WellaNor.App;

/// <summary>
/// Sends error reports to Sentry, alongside the copy that goes to Application Insights,
/// with the same name and properties.
/// </summary>
internal sealed class SentrySender : ITelemetrySender, IDisposable
{
    /// <summary>The Sentry project this app reports into.</summary>
    public const string Project = "wellanor-desktop";

    /// <summary>The prefix of the release every report of this app carries.</summary>
    public const string ReleasePrefix = "wellanor@";

    /// <summary>Properties that are not sent as tags.</summary>
    private static readonly HashSet<string> Framing = ["type", "inner", "frames", "version", "channel"];

    private static readonly ILog Log = LogManager.GetLogger(typeof(SentrySender));

    private readonly SentryClient client;

    /// <summary>
    /// Creates the client. With no <paramref name="transport"/>, reports go over HTTP to
    /// whatever the DSN names.
    /// </summary>
    public SentrySender(string dsn, string installId, string channel, string version, ITransport? transport = null)
    {
        // BeforeSend passes every event through Scrub, so only the fields Scrub copies leave the
        // process.
        SentryOptions options = new()
        {
            Dsn = dsn,
            Release = $"{ReleasePrefix}{version}",
            Environment = channel,
            ServerName = installId,
            SendDefaultPii = false,
            IsEnvironmentUser = false,
            // No breadcrumbs are recorded.
            MaxBreadcrumbs = 0,
            // The report carries the errors only.
            AttachStacktrace = false,
            AutoSessionTracking = false,
            SendClientReports = false,
            ReportAssembliesMode = ReportAssembliesMode.None,
            DetectStartupTime = StartupTimeDetectionMode.None,
            CacheDirectoryPath = null,
            Debug = false,
            ShutdownTimeout = TimeSpan.FromSeconds(2),
        };
        // Turning off these hooks means only events handed to Send are reported. Dispose does the
        // flush at exit instead.
        options.SetBeforeSend(@event => Scrub(@event, installId));
        options.DisableAppDomainUnhandledExceptionCapture();
        options.DisableUnobservedTaskExceptionCapture();
        options.DisableAppDomainProcessExitFlush();
        options.DisableDiagnosticSourceIntegration();
        if (transport is not null)
        {
            options.Transport = transport;
        }

        // This is a client of its own, not the static SentrySdk, so no other code in the process
        // reports through it.
        this.client = new SentryClient(options);
    }

    /// <returns><see langword="null"/> when no DSN is given, the DSN is not one, or Sentry does not start.</returns>
    public static SentrySender? Create(string dsn, string installId, string channel, string version)
    {
        if (string.IsNullOrWhiteSpace(dsn))
        {
            return null;
        }

        // A DSN carries its key in the user part before "@". Without one, or without an http or
        // https scheme, it is refused.
        if (!Uri.TryCreate(dsn.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme is not ("https" or "http")
            || uri.UserInfo.Length == 0)
        {
            Log.Warn("SentryDsn is not a Sentry DSN; error reports go to Application Insights only");
            return null;
        }

        try
        {
            // The constructor can still throw on a DSN that Sentry rejects. That also yields null,
            // so the app keeps running.
            return new SentrySender(dsn.Trim(), installId, channel, version);
        }
        catch (Exception e)
        {
            Log.Warn($"Sentry did not start ({e.GetType().Name}); error reports go to Application Insights only");
            return null;
        }
    }

    /// <remarks>
    /// Only error reports are sent to Sentry.
    /// </remarks>
    public void Send(SentTelemetry telemetry)
    {
        // The comparison is ordinal and case-sensitive.
        if (telemetry.Name != "Error")
        {
            return;
        }

        try
        {
            this.client.CaptureEvent(Describe(telemetry));
        }
        catch (Exception failed)
        {
            Log.Warn($"Sentry did not take {telemetry.Name} ({failed.GetType().Name})");
        }
    }

    /// <remarks>
    /// Builds the event from the report's properties: the inner exception types first, then
    /// the main exception with its frames.
    /// </remarks>
    internal static SentryEvent Describe(SentTelemetry telemetry)
    {
        var properties = telemetry.Properties;
        var type = properties.GetValueOrDefault("type") ?? "Error";
        var frames = properties.GetValueOrDefault("frames");
        // Only the exact text "true" marks the report as handled.
        var handled = properties.GetValueOrDefault("handled") == "true";

        // The inner list is reversed and the main exception goes last. For example, inner "A|B"
        // with type T gives [B, A, T]. Frames are reversed too, since Sentry lists the oldest call
        // first.
        var exceptions = FrameNames(properties.GetValueOrDefault("inner"))
            .Reverse()
            .Select(inner => new SentryException { Type = inner, Mechanism = Mechanism(handled) })
            .Append(new SentryException
            {
                Type = type,
                Mechanism = Mechanism(handled),
                Stacktrace = frames is null
                    ? null
                    : new()
                    {
                        Frames = FrameNames(frames).Reverse().Select(FrameFor).ToList(),
                    },
            })
            .ToList();

        // Reports group by type plus the frames text. Without frames they group by "area", or by
        // an empty string when that is missing too.
        var sentryEvent = new SentryEvent
        {
            Level = SentryLevel.Error,
            SentryExceptions = exceptions,
            Fingerprint = [type, frames ?? properties.GetValueOrDefault("area") ?? string.Empty],
        };
        // Every other property, "handled" and "area" included, is sent as a tag.
        foreach (var (name, value) in properties)
        {
            if (!Framing.Contains(name))
            {
                sentryEvent.SetTag(name, value);
            }
        }

        return sentryEvent;
    }

    /// <summary>
    /// Builds a new event from the parts of the given one that are sent, with the install
    /// id as the server name and the user.
    /// </summary>
    internal static SentryEvent Scrub(SentryEvent sentryEvent, string installId)
    {
        // A new event is built so that contexts, extras, request data and the SDK's user are left
        // out. The user id is the install id.
        var scrubbed = new SentryEvent
        {
            Level = sentryEvent.Level,
            Platform = sentryEvent.Platform,
            Release = sentryEvent.Release,
            Environment = sentryEvent.Environment,
            ServerName = installId,
            User = new() { Id = installId },
            SentryExceptions = sentryEvent.SentryExceptions,
            Fingerprint = sentryEvent.Fingerprint,
        };
        scrubbed.Sdk.Name = sentryEvent.Sdk.Name;
        scrubbed.Sdk.Version = sentryEvent.Sdk.Version;

        foreach (var (name, value) in sentryEvent.Tags)
        {
            scrubbed.SetTag(name, value);
        }

        return scrubbed;
    }

    public void Dispose()
    {
        try
        {
            this.client.FlushAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult();
        }
        catch (Exception failed)
        {
            Log.Warn($"Sentry could not flush at exit ({failed.GetType().Name})");
        }
    }

    private static Mechanism Mechanism(bool handled) => new() { Type = "wellanor", Handled = handled };

    private static IEnumerable<string> FrameNames(string? names) =>
        names is null
            ? []
            : names.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static SentryStackFrame FrameFor(string full)
    {
        // For example, "A.B.C" gives module "A.B" and function "C". With no dot, or a dot at index
        // 0, the whole text is the function.
        var dot = full.LastIndexOf('.');
        return new()
        {
            Module = dot > 0 ? full[..dot] : null,
            Function = dot > 0 ? full[(dot + 1)..] : full,
            InApp = true,
        };
    }
}
