using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lornetec.HttpListener.Create.Sources;

// A place contacts are looked up in by a search term.
public interface IContactSource
{
    /// <summary>
    /// Results come back as a read-only list; the caller can cancel a slow search.
    /// </summary>
    Task<IReadOnlyList<ContactRecord>> SearchAsync(string term, CancellationToken cancellationToken);
}
