namespace Lornetec.HttpListener.Create.Services;

/// <summary>One edge of a form the gate fills it at: an id, what it is, the answers it uses and, where the answers
/// print other text than they hold, the text that must appear.</summary>
public sealed record TemplateEdgeCase(
    string Id,
    string Subject,
    string Detail,
    IReadOnlyDictionary<string, string> Answers,
    string? Prints = null);

/// <summary>The edges chosen for a form, and how many more there were past the cap.</summary>
public sealed record TemplateEdgeMatrix(IReadOnlyList<TemplateEdgeCase> Cases, int LeftOut);
