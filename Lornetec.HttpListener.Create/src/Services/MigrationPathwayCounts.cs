namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// What one fold of the service's own references bought of <em>this</em>
/// document's source: how many questions the source prints, how many of the
/// template's conditions live on the source's side, how many of the
/// template's repeats live there, how many of the purchase's termed
/// provisions the source carries, and the source's for-a-person
/// constructions over those provisions.
/// </summary>
public sealed record MigrationPathwayCounts
{
    /// <summary>
    /// Every count defaults to zero, so a zero cannot tell an empty result apart from a count the
    /// fold never set.
    /// </summary>
    public int Questions { get; init; }
    public int Conditions { get; init; }
    public int Repeats { get; init; }
    public int Clauses { get; init; }
    public int ForPerson { get; init; }
}
