using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>Every draft title named since the service started, shared by every room; the memory is in-process rather than
/// on disk.</summary>
public sealed class DraftTitles
{
    /// <summary>
    /// Used as a set; the value means nothing, and titles that differ only in case are held apart.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _titles = new(StringComparer.Ordinal);

    /// <summary>Every title held.</summary>
    public IEnumerable<string> All => _titles.Keys;

    /// <summary>Adds named titles to those held.</summary>
    public void Add(IEnumerable<string> titles)
    {
        // TryAdd skips a title already held; a null title throws.
        foreach (var title in titles) _titles.TryAdd(title, true);
    }
}
