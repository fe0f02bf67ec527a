using System.Collections;

namespace Lornetec.Collections;

/// <summary>A read-only window on a list: the list is kept, not copied.</summary>
public sealed class ReadOnlyListView<T>(IReadOnlyList<T> items) : IReadOnlyList<T>
{
    public T this[int index] => items[index];

    public int Count => items.Count;

    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
