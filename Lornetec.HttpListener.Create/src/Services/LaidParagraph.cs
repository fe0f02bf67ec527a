namespace Lornetec.HttpListener.Create.Services;

/// <summary>One paragraph of the other draft, with the lines it laid to on the page.</summary>
public sealed record LaidParagraph(
    int Index,
    string Text,
    IReadOnlyList<TypedSpan> Typed,
    IReadOnlyList<LaidLine> Lines);

/// <summary>
/// A typed span and where it began.
/// </summary>
public sealed record TypedSpan(int Start, int Length, int TypedStart);
