using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// One clause's worth of check outcome — a typed shape, not prose stuffed into a
/// string, so each route can render it its own way without losing fields along
/// the way.
/// </summary>
public sealed class ClauseCheckResult
{
	/// <summary>
	/// Required, so no result can be built without naming the clause it checked, together with
	/// Version.
	/// </summary>
	public required string ClauseId { get; init; }

	/// <summary>
	/// The version the document applies, not the library's latest. A newer approved version is
	/// reported in Preferred instead.
	/// </summary>
	public required int Version { get; init; }

	/// <summary>
	/// Optional, unlike ClauseId and Version, so anything rendering a result must cope with one
	/// that has no name.
	/// </summary>
	public string? Name { get; init; }

	/// <summary>
	/// The clause verdict: one of "UNCHANGED", "EDITED", "OUT_OF_DATE", "NOT_IN_LIBRARY",
	/// "NOT_APPROVED" or "SUPERSEDED".
	/// </summary>
	public required string Status { get; init; }

	/// <summary>Whether the document's clause region differs from the library's text. Null only for
	/// NOT_IN_LIBRARY, where there is no library text to compare to.</summary>
	public bool? Edited { get; init; }

	/// <summary>How many changes the redline found (0 when unedited).</summary>
	public int Changes { get; init; }

	/// <summary>One line on the match; populated only when a check actually ran.</summary>
	public string? Summary { get; init; }

	/// <summary>The redline's segments; populated only when actually edited.</summary>
	public IReadOnlyList<RedlineSegment>? Segments { get; init; }

	/// <summary>How to fix it; populated only when actually edited.</summary>
	public ClauseUpdate? Update { get; init; }

	/// <summary>
	/// Why a clause verdict came out as it did.
	/// </summary>
	public string? Why { get; init; }

	/// <summary>
	/// The library's replacement for a SUPERSEDED clause — its id and name; null for
	/// every other verdict.
	/// </summary>
	public ClauseSuccessor? SupersededBy { get; init; }

	/// <summary>
	/// Where the document applies the clause.
	/// </summary>
	public string? Position { get; init; }

	/// <summary>
	/// A newer approved version of the original clause in the library — its id and
	/// name — when there is one.
	/// </summary>
	public ClauseSuccessor? Preferred { get; init; }

	/// <summary>
	/// The caller's playbook verdict for this clause's applied version, when there is one.
	/// </summary>
	public Configuration.PlaybookVerdict? Playbook { get; init; }
}

/// <summary>
/// A clause that another clause points on to — its id and name.
/// </summary>
public sealed record ClauseSuccessor(string Id, string Name);

/// <summary>
/// Tallies over one document's clause checks.
/// </summary>
public sealed record ClauseCheckCounts(
	int Clauses, int Unchanged, int Edited, int OutOfDate, int NotInLibrary, int NotApproved = 0);

/// <summary>
/// Every clause of one document, checked against its own library version, with the
/// document-level tallies up front.
/// </summary>
public sealed record ClauseCheckReport(
	IReadOnlyList<ClauseCheckResult> Clauses, ClauseCheckCounts Counts);
