namespace Lornetec.HttpListener.Create.Services;

/// <summary>Where a new build is found, and how it is fetched.</summary>
/// <remarks>Two properties with defaults, so a feed says only what it changes.</remarks>
public interface IUpdateFeed
{
    /// <summary>Whether anything is wired up to look, in this build.</summary>
    bool CanUpdate { get; }

    /// <summary>The newer build's version, or null when there is none.</summary>
    Task<string?> FindNewerAsync(CancellationToken cancellationToken);

    /// <summary>Fetches the build <see cref="FindNewerAsync" /> found, reporting progress as a percentage.</summary>
    Task DownloadAsync(Action<int> progress, CancellationToken cancellationToken);

    /// <summary>Release notes for the build <see cref="FindNewerAsync" /> found. A member rather than a parameter, because
    /// <see cref="UpdateService" /> keeps them in the status it records after the check.</summary>
    string? Notes { get; }

    /// <summary>Whether the organisation deploys this build, so the page explains that rather than offering to update it.</summary>
    bool DeployedByOrganisation => false;

    /// <summary>A folder the user can update instead, or <see langword="null" /> when there is none.</summary>
    string? PerUserCopy => null;
}
