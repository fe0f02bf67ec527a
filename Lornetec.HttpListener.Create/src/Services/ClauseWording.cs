namespace Lornetec.HttpListener.Create.Services;

using System.Collections.Generic;

/// <summary>
/// A clause's wording in authored clause terms: whether it may be changed, why when it may not, and its paragraphs as runs
/// per the clause's properties file, never raw OOXML. <i>Kinds</i> is the properties file as data, read when formatting
/// resolves a paragraph's kind name back to its number. One model behind both rendering and saving, so they cannot drift.
/// </summary>
public sealed record ClauseWording(bool Editable, string Why,
    IReadOnlyList<WordingParagraph> Paragraphs, IReadOnlyList<WordingKind> Kinds);

/// <summary>
/// One kind of paragraph: its label and properties declaration. Kinds are numbered from zero in declaration order.
/// </summary>
public sealed record WordingKind(string Label, string Properties);

/// <summary>
/// One paragraph of a clause's wording, and its kind as a number. A word-art or table paragraph carries its XML verbatim in
/// <i>Block</i>; otherwise <i>Kind</i> is its kind and the <i>Inlines</i> its text.
/// </summary>
public sealed record WordingParagraph(int Kind, IReadOnlyList<WordingInline> Inlines, string? Block = null, string? BlockLabel = null);

/// <summary>
/// One run of a paragraph's text and how it is formatted, named by flag. <i>Run</i> and <i>Keep</i> name an inline identity
/// held beside the text, so the text stays in <i>Text</i> and the formatting in the flags.
/// </summary>
public sealed record WordingInline(
    string? Text = null, bool Bold = false, bool Italic = false, bool Underline = false,
    string? Run = null, string? Keep = null, string? Label = null);
