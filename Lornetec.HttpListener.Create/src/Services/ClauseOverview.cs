/*
 * Read-only records that summarise a clause for listing: its metadata, text, questions and the
 * templates that use it. Each ClauseUse entry in UsedIn names one template, with a How label and a
 * conditional flag.
 */
namespace Lornetec.HttpListener.Create.Services;

public sealed record ClauseUse(
	string TemplateId,
	string Name,
	string How,
	bool Conditional)
{
	/// <summary>
	/// String labels declared with the record, while How itself is an unrestricted string.
	/// </summary>
	public const string Always = "always";
	public const string Choice = "choice";
}

public sealed record ClauseOverview
{
	/// <summary>
	/// Collections default to empty, so callers that omit them get empty lists rather than null.
	/// </summary>
	public ClauseOverview()
	{
		Tags = [];
		Questions = [];
		UsedIn = [];
	}

	public required string Id { get; init; }

	public required string Name { get; init; }

	public int? Version { get; init; }

	public string? Description { get; init; }

	public required string Category { get; init; }

	public IReadOnlyList<string> Tags { get; init; }

	public required string Position { get; init; }

	public string? PositionOf { get; init; }

	public string? PositionOfName { get; init; }

	public string? NegotiationNotes { get; init; }

	public string Text { get; init; } = string.Empty;

	public IReadOnlyList<string> Questions { get; init; }

	public IReadOnlyList<ClauseUse> UsedIn { get; init; }
}
