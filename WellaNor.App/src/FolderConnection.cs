using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lornetec.HttpListener.Create.Configuration;

namespace WellaNor.App;

internal sealed class FolderConnection : ISystemConnection
{
    private FirmConnection _connection;
    private string? _signedInAs;
    private string? _problem;

    public FolderConnection(FirmConnection connection)
    {
        _connection = connection;
    }

    public string Id =>
        _connection.Id;

    public string Label =>
        _connection.Label ?? _connection.Id;

    public string System =>
        "folder";

    // The directory. On the firm's network share, usually.
    public string Path =>
        _connection.Path;

    public string? SignedInAs
    {
        get => _signedInAs;
        private set => _signedInAs = value;
    }

    public string? Problem
    {
        get => _problem;
        private set => _problem = value;
    }

    public static IReadOnlyList<FolderConnection> All(FirmSettingsDocument? firm)
    {
        List<FolderConnection> result = new();

        // A null firm gives an empty list. Folder entries without a Path are dropped, so Path is
        // never null here.
        result.AddRange((firm?.Connections ?? Array.Empty<FirmConnection>())
            .Where(each => each.System == "folder" && each.Path != null)
            .Select(each => new FolderConnection(each)));

        return new ReadOnlyCollection<FolderConnection>(result);
    }

    // Nothing signs into a local path. A machine is either on the firm's network or it isn't,
    // and Check is how it finds out which.
    public Task SignInAsync(CancellationToken cancellationToken) =>
        CheckAsync(cancellationToken);

    public Task SignOutAsync(CancellationToken cancellationToken) =>
        Task.CompletedTask;

    // An UNC path with the machine off the network stats as absent, not as an error, so this
    // is a yes/no check on whether the directory exists.
    public async Task CheckAsync(CancellationToken cancellationToken)
    {
        // Directory.Exists can block for a long time on an unreachable share, so it runs on the
        // thread pool. The token only stops a check that hasn't started yet.
        bool reachable =
            await Task.Run(
                    DirectoryExists,
                    cancellationToken)
                .ConfigureAwait(false);

        // Every check sets both properties together, so exactly one of SignedInAs and Problem is
        // non-null afterwards.
        SignedInAs =
            reachable
                ? $"{Environment.UserDomainName}\\{Environment.UserName}"
                : null;

        Problem =
            reachable
                ? null
                : "This computer cannot reach it. Check you are on the firm's network.";
    }

    private bool DirectoryExists()
    {
        // A missing directory, no access and a bad path all return false here rather than
        // throwing.
        return Directory.Exists(Path);
    }
}
