/*
 * Immutable positional record of integer tallies for paragraph match categories, compared by
 * value.
 */
namespace Lornetec.HttpListener.Create.Services;

public sealed record ParagraphMatchCounts(
    int Candidates,
    int Unchanged,
    int Edited,
    int Different,
    int OutOfDate,
    int NotInLibrary,
    int Positions);
