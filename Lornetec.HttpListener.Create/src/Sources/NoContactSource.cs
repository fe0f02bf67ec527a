using Lornetec.HttpListener.Common;

namespace Lornetec.HttpListener.Create.Sources;

/// <summary>
/// Nobody: a contact source whose every search finds no one.
/// </summary>
public sealed class NoContactSource : IContactSource
{
    /// <inheritdoc />
    public Task<IReadOnlyList<ContactRecord>> SearchAsync(string term, CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<ContactRecord>>(Array.Empty<ContactRecord>());
}
