using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Sources;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Works out the state a template library is in.
/// </summary>
public static class LibraryStates
{
    /// <summary>The library is still being read.</summary>
    public const string Reading = "reading";

    /// <summary>No template library is set up.</summary>
    public const string NotSetUp = "notSetUp";

    /// <summary>Set, and no sync has finished yet.</summary>
    public const string Syncing = "syncing";

    /// <summary>Nobody is logged in to one it needs.</summary>
    public const string NeedsSignIn = "needsSignIn";

    /// <summary>One it was last asked could not be reached.</summary>
    public const string Unreachable = "unreachable";

    /// <summary>The library is ready.</summary>
    public const string Ready = "ready";

    /// <summary>
    /// Where the <b>primary</b> one is, read from whether it is still being read, whether it is
    /// set up, and what its last sync came to.
    /// </summary>
    public static string Of(ITemplateLibrary templates, CreateHostContext host)
    {
        // Reading is checked first, so a library still being read reports reading even where no
        // library is set.
        if (templates.Reading)
        {
            return Reading;
        }

        // A setting that is null, empty or only whitespace counts as not set up.
        if (string.IsNullOrWhiteSpace(host.Settings.Get("templateLibrary")))
        {
            return NotSetUp;
        }

        // The primary library's sync is looked up under the connector id "library".
        return Synced("library", host);
    }

    /// <summary>Where the given one of a catalogue is, the same way <see cref="Of(ITemplateLibrary, CreateHostContext)"/> reads the primary.</summary>
    public static string Of(TemplateCatalogue.Member library, CreateHostContext host)
    {
        if (library.Templates.Reading)
        {
            return Reading;
        }

        // A member that is not primary never reports notSetUp. It goes straight to its connector's
        // sync outcome.
        return library.Primary
            ? Of(library.Templates, host)
            : Synced(TemplateLibraryConnector.IdOf(library.Key), host);
    }

    /// <summary>What a connector's last sync came to, or that none has finished yet.</summary>
    private static string Synced(string connector, CreateHostContext host)
    {
        if (host.App is null)
        {
            // With no app, the state is ready without any sync being looked at.
            return Ready;
        }

        LastSync? lastSync = host.App.LastSync;
        if (lastSync is null)
        {
            // Until a first sync has finished, every library reports syncing.
            return Syncing;
        }

        // A connector missing from the report, or with any other outcome, counts as ready.
        SyncReport.SyncOutcome? outcome = lastSync.Report.Connectors
            .FirstOrDefault(sync => sync.Id == connector)?.Outcome;
        return outcome switch
        {
            SyncReport.SyncOutcome.Failed => Unreachable,
            SyncReport.SyncOutcome.NeedsSignIn => NeedsSignIn,
            _ => Ready,
        };
    }
}
