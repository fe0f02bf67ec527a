using System.Collections;

namespace Lornetec.Collections;

/// <summary>An array handed out read-only.</summary>
public sealed class ArrayView<T>(IReadOnlyList<T> items) : IReadOnlyList<T>
{
    public T this[int index] => items[index];

    public int Count => items.Count;

    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
