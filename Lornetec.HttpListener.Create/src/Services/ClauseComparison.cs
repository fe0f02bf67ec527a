using System.Globalization;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>The result of comparing two clauses: the number of changes and the ordered stretches of text.</summary>
public sealed record ClauseComparison(int Changes, IReadOnlyList<RedlineSegment> Segments)
{
    /// <summary>A short description of how many changes were found.</summary>
    public string Summary => Changes switch
    {
        0 => "No changes",
        1 => "1 change",
        _ => Changes.ToString(CultureInfo.InvariantCulture) + " changes",
    };
}
