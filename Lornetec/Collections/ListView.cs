using System.Collections;

namespace Lornetec.Collections;

/// <summary>A list handed out read-only: callers see it through IReadOnlyList and cannot change it.</summary>
public sealed class ListView<T>(IReadOnlyList<T> items) : IReadOnlyList<T>
{
    public T this[int index] => items[index];

    public int Count => items.Count;

    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
