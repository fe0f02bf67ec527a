using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lornetec.HttpListener.Create.Services;
using Lornetec.Velopack;
using log4net;
using Velopack;
using Velopack.Locators;

namespace WellaNor.App;

/// <summary>An updater over Velopack: when the bucket setting is present, it wraps an
/// <see cref="UpdateManager"/>; without it, nothing is checked, downloaded or applied.</summary>
internal sealed class CreateUpdater : IUpdateFeed
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(CreateUpdater));

    private readonly UpdateManager? _update;
    private UpdateInfo? _found;

    /// <summary>Creates the updater. The bucket setting is the single switch: a build that
    /// declares none sees no update source, so CanUpdate reads false.</summary>
    public CreateUpdater()
    {
        var bucket = ConfigurationManager.AppSettings["VelopackUpdateBucket"];
        if (!string.IsNullOrEmpty(bucket))
        {
            _update = new UpdateManager(
                bucket,
                locator: new WindowsVelopackLocator(
                    null,
                    new Log4NetLoggerWrapper()));
        }
    }

    /// <summary>
    /// Needs both a bucket and a Velopack-installed copy, so a copy run outside an install reads
    /// false even when the bucket is set.
    /// </summary>
    public bool CanUpdate => _update?.IsInstalled == true;

    public bool UpdateWaiting => _update?.UpdatePendingRestart != null;

    /// <summary>True when the running copy was delivered through the machine-wide MSI install.</summary>
    public bool DeployedByOrganisation => CreateInstall.Current.IsMsi;

    /// <summary>The per-user copy of the application recorded by the current install.</summary>
    public string? PerUserCopy => CreateInstall.Current.PerUserCopy;

    /// <summary>The installed version on disk, rendered for display. Null when the running
    /// executable carries no Velopack package identity or the value cannot be read.</summary>
    public static string? InstalledVersion()
    {
        try
        {
            var locator = new WindowsVelopackLocator(null, new Log4NetLoggerWrapper());
            return locator.CurrentlyInstalledVersion is { } version ? Display(version) : null;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Renders an installed version for display: a "build" release label supplies a
    /// fourth, revision part; without one the three-part version stands alone.</summary>
    internal static string Display(SemanticVersion version)
    {
        if (version.ReleaseLabels.ToArray() is ["build", var revision])
        {
            return $"{version.Major}.{version.Minor}.{version.Patch}.{revision}";
        }
        return $"{version.Major}.{version.Minor}.{version.Patch}";
    }

    public string? Notes => _found?.TargetFullRelease.NotesMarkdown is { Length: > 0 } notes
        ? notes
        : null;

    public async Task<string?> FindNewerAsync(CancellationToken cancellationToken)
    {
        if (_update is null)
        {
            return null;
        }
        // Each check replaces the previous result, so finding nothing clears Notes and turns a
        // later DownloadAsync into a no-op.
        _found = await _update.CheckForUpdatesAsync().ConfigureAwait(false);
        return _found == null ? null : Display(_found.TargetFullRelease.Version);
    }

    public async Task DownloadAsync(Action<int> progress, CancellationToken cancellationToken)
    {
        // Without a successful FindNewerAsync first, nothing is downloaded and progress is never
        // reported.
        if (_update is not null && _found is not null)
        {
            Log.Info($"Downloading update to {_found.TargetFullRelease.Version}");
            await _update.DownloadUpdatesAsync(_found, progress, cancellationToken).ConfigureAwait(false);
        }
    }

    public void ApplyAndRestart()
    {
        // Only an update already downloaded and awaiting restart is applied; otherwise the call
        // returns and the process keeps running.
        if (_update?.UpdatePendingRestart is { } asset)
        {
            _update.ApplyUpdatesAndRestart(asset);
        }
    }
}
