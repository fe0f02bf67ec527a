using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Extensibility;

/// <summary>Writes a document's profile into a document management system.</summary>
public interface IProfileWriter
{
    /// <summary>The system the writer writes to.</summary>
    string System { get; }

    /// <summary>The profile fields the writer can write.</summary>
    IReadOnlyList<string> WritableFields { get; }

    /// <summary>The prefixes the writer handles.</summary>
    IReadOnlyCollection<string> Prefixes { get; }
}
