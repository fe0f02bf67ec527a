/*
 * Wraps strings bound for telemetry in types that only checked factories can create. CodeNames
 * come from type or method names, hex HRESULTs, or strings matching fixed patterns. Pseudonym
 * holds a non-empty raw value that its ToString hides, and TelemetryEvent builds a name-to-value
 * map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Lornetec.HttpListener.Create.Telemetry;

/// <summary>Proof that a value is code-level, never a matter, path or person.</summary>
public sealed partial class CodeNames
{
    private CodeNames(string value) => Value = value;

    internal string Value { get; }

    public override string ToString() => Value;

    public static CodeNames Of(Type type) => new(Clean(type.FullName ?? type.Name));

    public static CodeNames Of(System.Reflection.MethodBase method) =>
        new(Clean(method.DeclaringType?.FullName ?? "?") + "." + Clean(method.Name));

    public static CodeNames Of(IEnumerable<CodeNames> names) =>
        new(string.Join("|", names.Select(name => name.Value)));

    public static CodeNames? Identifier(string? code) =>
        code is not null && IdentifierPattern().IsMatch(code) ? new(code) : null;

    public static CodeNames HResult(int hresult) => new($"0x{hresult:X8}");

    public static CodeNames? Script(string? name) =>
        name is not null && ScriptPattern().IsMatch(name) ? new(name) : null;

    /// <summary>
    /// Greedy removal from the first "[[" to the last "]]", so a generic FullName such as
    /// List`1[[System.Int32, …]] becomes List`1, keeping the backtick count.
    /// </summary>
    private static string Clean(string name) => GenericArguments().Replace(name, string.Empty);

    /// <summary>
    /// Up to three dot-separated parts, each a letter followed by at most 47 letters or digits:
    /// "Http404.C123" passes, while anything with a space, a dash or a fourth part fails.
    /// </summary>
    [GeneratedRegex("^[A-Za-z][A-Za-z0-9]{0,47}(\\.[A-Za-z][A-Za-z0-9]{0,47}){0,2}$")]
    private static partial Regex IdentifierPattern();

    [GeneratedRegex("^[A-Za-z_$][A-Za-z0-9_$]{0,63}$")]
    private static partial Regex ScriptPattern();

    [GeneratedRegex("\\[\\[.*\\]\\]")]
    private static partial Regex GenericArguments();
}

public sealed class Pseudonym
{
    private Pseudonym(string raw) => Raw = raw;

    internal string Raw { get; }

    public static Pseudonym? Of(string? raw) =>
        string.IsNullOrEmpty(raw) ? null : new(raw);

    public override string ToString() => "(pseudonym)";
}

public sealed record TelemetryEvent(string Name, IReadOnlyDictionary<string, object> Values)
{
    /// <summary>
    /// Null values are dropped, so an absent optional property is simply missing; a repeated name
    /// makes ToDictionary throw.
    /// </summary>
    public static TelemetryEvent Of(string name, params (string Name, object? Value)[] values) =>
        new(name, values.Where(value => value.Value is not null)
            .ToDictionary(value => value.Name, value => value.Value!, StringComparer.Ordinal));
}
