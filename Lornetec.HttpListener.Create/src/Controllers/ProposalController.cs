namespace Lornetec.HttpListener.Create.Controllers;

/// <summary>A fragment the pane asks to be read.</summary>
public sealed class ProposalReadRequest
{
    /// <summary>A fragment of the matter's own body.</summary>
    public string Ooxml { get; init; } = string.Empty;
}

/// <summary>What a person thinks is better, set aside next to the draft.</summary>
public sealed class ProposalRequest
{
    /// <summary>What kind of thing is offered.</summary>
    public string Kind { get; init; } = "clause";

    /// <summary>What to call what the person offers.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>The document the person is working in.</summary>
    public string? Document { get; init; }

    /// <summary>The clause this is offered as a version of.</summary>
    public string? VersionOf { get; init; }

    /// <summary>The body the person wants, with its bookmarks.</summary>
    public string Ooxml { get; init; } = string.Empty;
}
