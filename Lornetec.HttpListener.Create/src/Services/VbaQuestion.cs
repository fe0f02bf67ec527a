namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// One question a macro asks its user, put in a form that an API consumer can be asked:
/// one question, its allowed values and a type.
/// </summary>
/// <param name="Id">
/// An identifier the caller assigns: the macro's own sentence is not one.
/// </param>
/// <param name="Label">
/// What the macro's dialog shows the user.
/// </param>
/// <param name="Type">
/// The kind of answer that is expected.
/// </param>
/// <param name="Options">
/// The values the answer may take. It is empty when there is nothing to list.
/// </param>
/// <param name="From">
/// The other target the answer must already be present at. It is null when there is none.
/// </param>
/// <param name="Hint">
/// What the surrounding code says the answer must be, where anything does. It is never
/// authoritative.
/// </param>
public sealed record VbaQuestion(string Id, string Label, string Type, IReadOnlyList<string> Options, string? From, string? Hint = null)
{
    /// <summary>
    /// Whether <see cref="Label"/> is a caption that the macro's form carries, rather than
    /// the sentence the macro wrote.
    /// </summary>
    public bool LabelFromForm { get; init; }

    /// <summary>
    /// The value the prompt reads back when the caller sends nothing.
    /// </summary>
    public string? Default { get; init; }
}
