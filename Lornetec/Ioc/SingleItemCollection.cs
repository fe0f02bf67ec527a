using System.Collections;

namespace Lornetec.Ioc;

/// <summary>
/// A read-only collection of exactly one item, e.g. a module's single dependency.
/// </summary>
public sealed class SingleItemCollection<T>(T item) : IReadOnlyCollection<T>
{
    public int Count => 1;

    public IEnumerator<T> GetEnumerator()
    {
        yield return item;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
