namespace WellaNor.App;

/// <summary>
///     A configured connection to a firm system other than Microsoft 365 (an iManage Work server,
///     a network folder): who it is signed in as, or what stops it.
/// </summary>
internal interface ISystemConnection
{
    string Id { get; }
    string Label { get; }

    /// <summary>The system's name as the firm settings spell it ("imanage", "folder").</summary>
    string System { get; }

    string? SignedInAs { get; }
    string? Problem { get; }

    Task SignInAsync(CancellationToken cancellationToken);
    Task SignOutAsync(CancellationToken cancellationToken);

    /// <summary>Checks the connection again and sets SignedInAs or Problem.</summary>
    Task CheckAsync(CancellationToken cancellationToken);
}
