using System.Collections.ObjectModel;
using Lornetec.HttpListener.Create.Configuration;

namespace WellaNor.App;

/// <summary>
///     The connections currently configured and the means of making another one.
///     Connections are matched by their shape (every configured field) rather than by
///     their <c>id</c> alone, so a changed label or library list rebuilds the connection
///     instead of keeping the old one. Newly made connections are checked once the lock
///     is released.
/// </summary>
internal sealed class LiveSystemConnections(Func<FirmConnection, ISystemConnection?> make)
{
    private readonly Func<FirmConnection, ISystemConnection?> make = make;
    private readonly Lock sync = new();
    /// <summary>
    /// Pairs from the last refresh. Only non-null connections are ever stored, which the
    /// null-forgiving read in All relies on.
    /// </summary>
    private IReadOnlyList<(string Shape, ISystemConnection? Connection)> last =
        [];

    public IReadOnlyList<ISystemConnection> All
    {
        get
        {
            using var _ = sync.EnterScope();
            var connections = new List<ISystemConnection>();
            connections.AddRange(last.Select(entry => entry.Connection!));
            return new ReadOnlyCollection<ISystemConnection>(connections);
        }
    }

    /// <summary>Returns what was made now; the rest are kept as they were.</summary>
    public IReadOnlyList<ISystemConnection> Refresh(FirmSettingsDocument? firm)
    {
        // A null document returns nothing and leaves the previous connections in place.
        if (firm is null) return [];
        List<ISystemConnection> fresh = new();
        using (sync.EnterScope())
        {
            List<(string Shape, ISystemConnection? Connection)> resolved = [];
            foreach (
                FirmConnection connection in firm.Connections.Where(connection =>
                    connection.System != "microsoft365"
                )
            )
            {
                string shape = ShapeOf(connection);
                // With no match the default tuple has a null connection, so a new one is made.
                ISystemConnection? existing = last.FirstOrDefault(entry =>
                    entry.Shape == shape
                ).Connection;
                if (existing is not null)
                {
                    resolved.Add((shape, existing));
                }
                else
                {
                    // A null result leaves the entry out entirely; it is tried again on the next
                    // refresh.
                    ISystemConnection? made = make(connection);
                    if (made is not null)
                    {
                        resolved.Add((shape, made));
                        fresh.Add(made);
                    }
                }
            }
            // Connections whose shape no longer appears are dropped from the list, not disposed
            // here.
            last = resolved;
        }
        // Checks start after the lock is released so a slow check cannot block All or another
        // Refresh; they are not awaited.
        foreach (ISystemConnection connection in fresh)
            connection.CheckAsync(CancellationToken.None);
        return fresh;
    }

    /// <summary>
    /// Fields are joined with the unit separator. A null library list becomes "(one)", so it
    /// differs from an empty list, which joins to "".
    /// </summary>
    internal static string ShapeOf(FirmConnection connection) =>
        string.Join(
            '\u001f',
            [
                connection.Id,
                connection.System,
                connection.Label,
                connection.Server,
                connection.Library,
                connection.Folder,
                connection.ClientId,
                connection.Cabinet,
                connection.Region,
                connection.Path,
                string.Join(',', connection.Libraries ?? ["(one)"]),
            ]
        );
}
