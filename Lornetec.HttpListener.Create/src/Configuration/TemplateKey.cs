namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// How a catalogue names one template: the template's own id, and for every library but the
/// primary one the library's key after an <c>@</c>.
/// </summary>
public static class TemplateKey
{
    public const char Separator = '@';

    /// <summary>
    /// The key of a template: the id alone where the library is the primary one, else the id,
    /// the separator and the library's key.
    /// </summary>
    public static string Of(string id, string? library) =>
        library is null ? id : $"{id}{Separator}{library}";

    /// <summary>
    /// A key without the separator parses to the bare id and a null library, which stands for the
    /// primary.
    /// </summary>
    public static (string Id, string? Library) Parse(string key)
    {
        var at = key.IndexOf(Separator, StringComparison.Ordinal);
        // Splits at the first separator, so "a@b@c" gives the id "a" and the library "b@c".
        return at < 0 ? (key, null) : (key[..at], key[(at + 1)..]);
    }
}
