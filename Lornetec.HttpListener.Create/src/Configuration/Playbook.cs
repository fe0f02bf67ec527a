namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>A firm's playbook: which clause positions its templates take as standard, which are approved and which need sign-off.</summary>
public sealed record Playbook
{
    public string Id { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    /// <summary>A sample playbook, shipped to show the shape rather than written by the firm.</summary>
    public bool Sample { get; init; }

    /// <summary>The templates that follow this playbook.</summary>
    public IReadOnlyList<string> Templates { get; init; } = [];

    public IReadOnlyList<PlaybookRule> Rules { get; init; } = [];
}

/// <summary>One topic of a playbook: the clauses it covers and what it says of each.</summary>
public sealed record PlaybookRule
{
    public string Topic { get; init; } = string.Empty;

    /// <summary>The clauses the rule covers, by id.</summary>
    public IReadOnlyList<string> Named { get; init; } = [];

    /// <summary>The clause family the named clauses are positions of.</summary>
    public string? Family { get; init; }

    /// <summary>When the rule applies; always when null.</summary>
    public TemplateCondition? When { get; init; }

    public string Standard { get; init; } = string.Empty;

    public IReadOnlyList<string> Approved { get; init; } = [];

    public IReadOnlyList<PlaybookApproval> NeedsApproval { get; init; } = [];

    public string? Note { get; init; }
}

/// <summary>A clause that may be used once the named person approves it.</summary>
public sealed record PlaybookApproval(string Clause, string By);
