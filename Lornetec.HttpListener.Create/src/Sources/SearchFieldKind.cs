namespace Lornetec.HttpListener.Create.Sources;

// What a search field holds: free words, a name, or a number.
public enum SearchFieldKind
{
    /// <summary>
    /// Words is 0, so an unset field kind reads as free words.
    /// </summary>
    Words,
    Name,
    Number,
}
