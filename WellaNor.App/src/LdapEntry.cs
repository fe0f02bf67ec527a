/*
 * Holds one directory entry, its distinguished name and multi-valued attributes, with readers that
 * use only an attribute's first value.
 */
using System.Collections.Generic;

namespace WellaNor.App;

internal sealed record LdapEntry(string DistinguishedName, IReadOnlyDictionary<string, IReadOnlyList<object>> Attributes)
{
    public string? Text(string name)
    {
        // Null when the attribute is missing, empty, not a string or blank.
        return Attributes.TryGetValue(name, out IReadOnlyList<object>? values) && values.Count > 0 && values[0] is string text && !string.IsNullOrWhiteSpace(text)
            ? text.Trim()
            : null;
    }

    public byte[]? Bytes(string name)
    {
        return Attributes.TryGetValue(name, out IReadOnlyList<object>? values) && values.Count > 0
            ? values[0] as byte[]
            : null;
    }
}
