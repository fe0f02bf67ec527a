using System.Text.RegularExpressions;

namespace Lornetec.HttpListener.Create.Services
{
	/// <summary>The convention by which Create marks a spelling in a clause's text as one of its defined terms.</summary>
	/// <remarks>
	/// The spelling is held in a Word Structured Document Tag whose tag is this prefix, the clause's id, and
	/// the term's name — for example "dc-term:Negligence:Negligence".
	/// </remarks>
	public static partial class TermTag
	{
		public const string Prefix = "dc-term:";

		/// <summary>The tag a term uses in a clause.</summary>
		public static string Of(string clauseId, string term) => $"{Prefix}{clauseId}:{term}";

		/// <summary>The clause id and term a tag names, if it is one of ours and well formed.</summary>
		public static (string ClauseId, string Term)? Parse(string? tag)
		{
			// The prefix match is ordinal, so it is case-sensitive.
			if (tag is null || !tag.StartsWith(Prefix, StringComparison.Ordinal)) return null;

			var rest = tag[Prefix.Length..];
			var separator = rest.IndexOf(':', StringComparison.Ordinal);
			// Splits at the first colon, so a clause id cannot hold a colon but a term can. An
			// empty id or an empty term is rejected. "dc-term:Negligence:Negligence" gives
			// ("Negligence", "Negligence").
			return separator <= 0 || separator >= rest.Length - 1 ? null : (rest[..separator], rest[(separator + 1)..]);
		}

		/// <summary>Whether a name has the shape of a defined term, of at most 40 characters.</summary>
		public static bool IsTerm(string? term) => term is not null && term.Length <= 40 && TermPattern().IsMatch(term);

		// A lower-camel-case identifier.
		[GeneratedRegex(@"^[a-z][A-Za-z0-9]*$")]
		private static partial Regex TermPattern();
	}
}
