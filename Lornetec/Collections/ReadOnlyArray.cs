using System.Collections;

namespace Lornetec.Collections;

/// <summary>A fixed array handed out read-only, for static tables.</summary>
public sealed class ReadOnlyArray<T>(IReadOnlyList<T> items) : IReadOnlyList<T>
{
    public T this[int index] => items[index];

    public int Count => items.Count;

    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
