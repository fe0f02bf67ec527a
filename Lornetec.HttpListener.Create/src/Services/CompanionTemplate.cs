namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// One companion template that needs running, in the words the card gives it.
/// </summary>
/// <param name="Template">The companion's identifier, for the account's JSON.</param>
/// <param name="Label">The companion's label, exactly as the card shows it.</param>
/// <param name="Name">The companion's <c>{{{name}}}</c> placeholder, when the card has one.</param>
/// <param name="Problem">What is wrong, in one short phrase — empty when the companion is sound.</param>
/// <param name="LeavesBlank">The placeholders the companion renders blank, in template order.</param>
/// <param name="Asks">The questions the companion asks before it renders, in asking order.</param>
/// <param name="Questions">The questions the companion asks, in asking order, for building its answers.</param>
public sealed record CompanionCheck
{
    public required string Template { get; init; }

    public required string Label { get; init; }

    public string? Name { get; init; }

    public string? Problem { get; init; }

    /// <summary>
    /// Record equality compares these lists by reference, so two checks with the same entries in
    /// separate lists are not equal.
    /// </summary>
    public required IReadOnlyList<string> LeavesBlank { get; init; }

    /// <summary>
    /// Defaults to empty rather than null, so a companion that asks nothing can still be enumerated
    /// without a check.
    /// </summary>
    public IReadOnlyList<string> Asks { get; init; } = [];

    public IReadOnlyList<CompanionQuestion> Questions { get; init; } = [];
}

public sealed record CompanionQuestion(string Id, string Label);
