/*
 * Holds a clause's id, version and text; strings default to empty, never null.
 */
namespace Lornetec.HttpListener.Create.Services;

public sealed class HeldClause
{
	public int Version { get; init; }

	public string ClauseId { get; init; } = string.Empty;

	public string Text { get; init; } = string.Empty;
}
