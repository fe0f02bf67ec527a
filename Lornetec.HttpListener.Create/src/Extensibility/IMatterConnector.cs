using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Sources;

namespace Lornetec.HttpListener.Create.Extensibility;

/// <summary>
/// Reading client / matter records from a firm's connected systems: a database (SQL) or a folder of files
/// (CSV). One implementation per source type — further ones (a document management system) come through
/// the same interface.
/// </summary>
public interface IMatterConnector
{
    /// <summary>The source type this connector handles.</summary>
    string System { get; }

    /// <summary>How this connector's editor behaves.</summary>
    ConnectorDescriptor Descriptor { get; }

    /// <summary>
    /// The columns the source exposes, so field mapping can be offered as a dropdown rather than
    /// a text box.
    /// </summary>
    Task<IReadOnlyList<SourceField>> DiscoverAsync(FirmMatterSource source, CancellationToken cancellationToken);

    /// <summary>
    /// One batch of rows, starting at <paramref name="cursor"/> (null / empty = the start).
    /// </summary>
    Task<MatterRead> ReadAsync(FirmMatterSource source, MatterFieldMap map, string cursor, CancellationToken cancellationToken);

    /// <summary>
    /// The document management system folder (its repository/library and the DMS's own id) a match-field
    /// <paramref name="value"/> names, or <c>null</c> when the value names none.
    /// </summary>
    DmsLocation FolderOf(string value);

    /// <summary>
    /// Search the source's folders by <paramref name="term"/> into found / recent / mine lists.
    /// Default: the source offers no folder picker.
    /// </summary>
    Task<MatterBrowse> BrowseAsync(FirmMatterSource source, MatterFieldMap map, string term, CancellationToken cancellationToken)
        => Task.FromResult<MatterBrowse>(null);
}

/// <summary>
/// One folder picker's answer: the found / recent / mine lists in <see cref="Found"/> / <see cref="Recent"/> /
/// <see cref="Mine"/>, plus an optional <paramref name="Note"/>.
/// </summary>
public sealed record MatterBrowse(IReadOnlyList<SourceRow> Found, IReadOnlyList<SourceRow> Recent, IReadOnlyList<SourceRow> Mine, string Note = null);

/// <summary>
/// A source could not be reached at all.
/// </summary>
public sealed class MatterSourceUnavailableException : Exception
{
    /// <summary>
    /// Only a message is carried. No constructor takes an inner exception, so whatever made the
    /// source unreachable reaches callers only as this text. The class is sealed, so callers
    /// catching this type never see a subclass.
    /// </summary>
    public MatterSourceUnavailableException(string message) : base(message)
    { }
}
