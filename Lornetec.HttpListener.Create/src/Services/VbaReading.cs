using System.Collections.Generic;

using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Result of a VBA module reading pass. Immutable.
///
/// <para>Contains:</para>
/// <list type="bullet">
///   <item><c>Findings</c> — flagged VBA constructs</item>
///   <item><c>Questions</c> — prompts to ask, keyed by name</item>
///   <item><c>Fills</c> — template field fills, keyed by name</item>
///   <item><c>Conditions</c> — structured <see cref="TemplateCondition"/> entries extracted from the VBA</item>
///   <item><c>ConditionFields</c> — field names referenced by an extracted condition</item>
/// </list>
/// </summary>
public sealed record VbaReading
{
	/// <summary>
	/// Record equality compares these collections by reference, so two readings with the same
	/// contents are unequal unless they share instances.
	/// </summary>
	public IReadOnlyList<ImportNote> Findings { get; init; } = [];
	/// <summary>
	/// The default dictionary compares keys case-sensitively, so name lookups must match case
	/// unless the initializer supplies another comparer.
	/// </summary>
	public IReadOnlyDictionary<string, VbaQuestion> Questions { get; init; } = new Dictionary<string, VbaQuestion>();
	public IReadOnlyDictionary<string, string> Fills { get; init; } = new Dictionary<string, string>();

	/// <summary>
	/// Structured conditionals extracted from VBA.
	/// </summary>
	public IReadOnlyDictionary<string, TemplateCondition> Conditions { get; init; } = new Dictionary<string, TemplateCondition>();
	/// <summary>
	/// The default set is case-sensitive too.
	/// </summary>
	public IReadOnlySet<string> ConditionFields { get; init; } = new HashSet<string>();

	/// <summary>
	/// Default empty instance.
	/// </summary>
	public static readonly VbaReading Empty = new();
}
