using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// One line of the document, <i>read</i>.
///
/// A grammar matches a piece of its own syntax and returns one of these; the
/// token describes the template construct without caring which grammar it
/// came from. The condition is not text but the tree
/// <see cref="MarkupConditions"/> read out of it.
///
/// Record so a token is a value: equal by what it says, which is what a test wants.
/// </summary>
public sealed record MarkupToken(MarkupKind Kind, string Text)
{
    /// The variable this line names. Null where nothing is being read from or
    /// written to a variable, as in a plain `IF`.
    public string? Name { get; init; }

    /// How the value is to be shown, where the grammar names one - `Text`,
    /// `YesNo`.
    public string? Format { get; init; }

    /// <summary>
    /// The condition itself, read - the tree <see cref="MarkupConditions"/> built out of
    /// the written words. Absent where the markup carries no condition.
    /// </summary>
    public MarkupCondition? Condition { get; init; }

    public string? Alias { get; init; }

    public MarkupKind? Closes { get; init; }

    /// <summary>
    /// The options the line names, in order. Null is not an empty list: it is a
    /// line that names none.
    /// </summary>
    public IReadOnlyList<string>? Options { get; init; }

    /// <summary>
    /// What the import measured for this token. Null where nothing was measured.
    /// </summary>
    public ImportGist? Gist { get; init; }

    /// A condition that is statically never true.
    public bool Never { get; init; }

    // Structure, as opposed to information.
    public bool Opens => Kind is MarkupKind.If or MarkupKind.Repeat;

    /// <summary>
    /// Note counts as structure even though it opens nothing. EndIf and EndRepeat are structure
    /// that closes rather than opens.
    /// </summary>
    public bool Structural => Kind
        is MarkupKind.If
        or MarkupKind.Repeat
        or MarkupKind.End
        or MarkupKind.Comment;
}
