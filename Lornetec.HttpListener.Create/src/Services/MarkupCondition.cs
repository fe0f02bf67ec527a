namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// A parsed <c>@if=</c> condition:
/// <c>@if=question#status</c> (boolean check — holds when the answer is non-empty and not false/no/0/n) or
/// <c>@if=question#status=Info</c> (equality check). An unreadable condition always holds.
/// </summary>
public abstract record MarkupCondition
{
    /// <summary>
    /// The variables a condition reads; for an unreadable condition, none.
    /// </summary>
    public IEnumerable<string> Variables() => this switch
    {
        Truth(var variable) => [variable],
        Is(var variable, _) => [variable],
        Answered(var variable) => [variable],
        Not(var inner) => inner.Variables(),
        All(var parts) => parts.SelectMany(part => part.Variables()),
        Any(var parts) => parts.SelectMany(part => part.Variables()),
        _ => Array.Empty<string>(),
    };

    /// <summary>
    /// Whether the condition READS its variable(s) — every leaf check's variable is readable.
    /// </summary>
    public bool Readable => this switch
    {
        Unread => false,
        Not(var inner) => inner.Readable,
        All(var parts) => parts.All(part => part.Readable),
        Any(var parts) => parts.All(part => part.Readable),
        _ => true,
    };

    /// <summary>
    /// Whether the condition holds given a variable-name → answer lookup (missing/empty ⇒ not an answer):
    /// a boolean check holds unless its answer is empty or false (no/false/0/n); an equality check holds on
    /// a case-insensitive match of the trimmed answer; <c>@not=</c>/<c>@all=</c>/<c>@any=</c> are Boolean logic over
    /// their operand checks; an unreadable condition holds (no condition ⇒ unconditional).
    /// </summary>
    public bool Holds(Func<string, string?> answer) => this switch
    {
        Truth(var variable) => answer(variable) is { Length: > 0 } value && !IsFalse(value),
        Is(var variable, var value) => string.Equals(answer(variable)?.Trim(), value, StringComparison.OrdinalIgnoreCase),
        Answered(var variable) => !string.IsNullOrWhiteSpace(answer(variable)),
        Not(var inner) => !inner.Holds(answer),
        All(var parts) => parts.All(part => part.Holds(answer)),
        Any(var parts) => parts.Any(part => part.Holds(answer)),
        _ => true,
    };

    /// <summary>
    /// Only these four words count as false, after trimming and lower-casing with the invariant
    /// culture so the result does not depend on the server's culture: " No ", "FALSE", "0" and "N"
    /// all match. Any other text makes a Truth check hold, including "yes", "2", "nope" and "off".
    /// Truth rules out null and empty answers before calling this, so the value passed here is
    /// never null. Adding a spelling to this list changes the result of every Truth condition that
    /// meets that answer, in every template.
    /// </summary>
    private static bool IsFalse(string value) =>
        value.Trim().ToLowerInvariant() is "no" or "false" or "0" or "n";

    /// <summary>A boolean check on a <c>question#status</c> variable — holds unless the value is empty/false.</summary>
    public sealed record Truth(string Variable) : MarkupCondition;

    /// <summary>An equality check on a <c>question#status</c> variable — holds on a case-insensitive match.</summary>
    public sealed record Is(string Variable, string Value) : MarkupCondition;

    /// <summary>
    /// A readability check on a <c>question#status</c> variable — holds when the variable has a non-blank answer
    /// (the <c>@answered=</c> condition).
    /// </summary>
    public sealed record Answered(string Variable) : MarkupCondition;

    /// <summary><c>@not=</c> — holds when the wrapped check does not.</summary>
    public sealed record Not(MarkupCondition Inner) : MarkupCondition;

    /// <summary><c>@all=</c> — holds when every operand check holds (empty ⇒ holds).</summary>
    public sealed record All(IReadOnlyList<MarkupCondition> Parts) : MarkupCondition;

    /// <summary><c>@any=</c> — holds when any operand check holds (empty ⇒ does not hold).</summary>
    public sealed record Any(IReadOnlyList<MarkupCondition> Parts) : MarkupCondition;

    /// <summary>A <c>@if</c>/<c>@not</c> value that defeats reading.</summary>
    public sealed record Unread(string Text) : MarkupCondition;
}
