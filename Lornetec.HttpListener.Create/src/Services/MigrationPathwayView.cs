namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// The page's own readout of the pathway it decided the document was on,
/// the folded-in counts behind it, and the plain account of the move.
/// <c>Steps</c> empties once the surplus is answered, which is when the
/// "That missed <n>." tail drops off <c>Summary</c>.
/// </summary>
public sealed record MigrationPathwayView
{
    /// <summary>
    /// Kind is a plain string, so nothing here rejects other values; compare against these
    /// constants instead of retyping the literals.
    /// </summary>
    public const string Carry = "carry";
    public const string CarryWithChecks = "carryWithChecks";
    public const string Rebuild = "rebuild";
    public const string ConvertInWordFirst = "convertInWordFirst";

    public required string Kind { get; init; }
    public required string Summary { get; init; }
    public IReadOnlyList<string> Steps { get; init; } = [];
    public required MigrationPathwayCounts Counts { get; init; }
    /// <summary>
    /// These three default to zero when a path leaves them unset.
    /// </summary>
    public int Carried { get; init; }
    public int Checks { get; init; }
    public int Dropped { get; init; }
}
