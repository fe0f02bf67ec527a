using Lornetec.HttpListener.Create.Extensibility;

using DocumentFormat.OpenXml.Packaging;

using System.Text.RegularExpressions;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// One syntax's notation for a variable or construct <i>in a document</i>.
/// </summary>
/// <remarks>
/// A grammar declares its <c>Tags</c> once, which the importer enumerates, and asks
/// each to <c>Read</c> one tag's match.
/// </remarks>
public abstract partial class MarkupGrammar
{
    /// A fixed identifier, unique between all grammars. Saved configuration
    /// refers to it, so a change breaks deployments silently.
    public abstract string Id { get; }

    /// What this syntax is called on screen.
    public abstract string Label { get; }

    /// The notation of this syntax.
    public abstract Regex Tags { get; }

    /// Read one matched tag into a token.
    public abstract MarkupToken Read(Match tag);

    /// <summary>
    /// Whether this grammar's constructs are printed as plain fields.
    /// False unless a grammar says otherwise.
    /// </summary>
    public virtual bool PrintsThroughFields => false;

    /// Run before the import's own pass over the document, so that the walk
    /// reads the words this grammar printed. Does nothing unless overridden.
    public virtual void Rewrite(WordprocessingDocument document)
    {
    }

    /// <summary>
    /// <b>This file's own declarations</b> - every variable a markup here says
    /// something about - keyed by name, ignoring case. Empty unless overridden.
    /// </summary>
    public virtual IReadOnlyDictionary<string, MarkupVariable> Declared(ImportContext context) =>
            new Dictionary<string, MarkupVariable>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// <b>The files that may carry this one's declarations.</b> None unless overridden.
    /// </summary>
    public virtual IEnumerable<string> SiblingsOf(string fileName) => [];

    /// The declaration of one variable, where the grammar knows it. Null unless overridden.
    public virtual MarkupVariable? Named(string variable) => null;

    /// A readable label for a variable: indexes and calls dropped, dots read as spaces.
    public virtual string LabelOf(string variable)
    {
        // Indexes, a trailing call and any empty brackets are removed before dots become spaces,
        // so `Clients[1].FullName.Upper()` becomes `Clients FullName`.
        var words = CallsAndIndexes().Replace(variable, string.Empty).Replace('.', ' ').Trim();
        // When nothing is left, as for `[0]`, the variable itself is the label rather than an
        // empty string.
        return words.Length != 0 ? BookmarkImporter.LabelFrom(words) : variable;
    }

    /// <summary>
    /// Three alternatives: a bracketed index, a `.name()` call only at the very end, and any `()`
    /// anywhere.
    /// </summary>
    [GeneratedRegex(@"\[[^\]]*\]|\.\w+\(\)$|\(\)")]
    private static partial Regex CallsAndIndexes();
}


public static class MarkupGrammars
{
    /// <summary>
    /// Each entry's Id must be unique across this list, since saved configuration refers to
    /// grammars by it.
    /// </summary>
    public static readonly IReadOnlyList<MarkupGrammar> All =
    [
        new HotDocsGrammar(),
        new XpressDoxGrammar(),
        new GhostFillGrammar(),
        new JinjaGrammar(),
        new KnacklyGrammar(),
        new ActionstepGrammar(),
        new ContractExpressGrammar(),
        new PrecedentGrammar()
    ];
}
