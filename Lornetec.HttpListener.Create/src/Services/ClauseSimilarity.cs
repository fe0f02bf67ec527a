using System.Text.RegularExpressions;

namespace Lornetec.HttpListener.Create.Services
{
	/// <summary>Similarity between clause texts, as shingled Jaccard — the share of overlapping 3-word phrases.</summary>
	public static partial class ClauseSimilarity
	{
		/// <summary>The number of words in a shingle.</summary>
		public const int ShingleSize = 3;

		/// <summary>
		/// The minimum share of matching shingles accepted as "this reference means that clause".
		/// </summary>
		public const double LikelyDuplicate = 0.70;

		/// <summary>Word tokenisation, as a generated regex: runs of letters and digits.</summary>
		[GeneratedRegex(@"[\p{L}\p{N}]+")]
		internal static partial Regex Words();

		/// <summary>Lower-cased word tokens of a normalised text.</summary>
		public static IReadOnlyList<string> Tokens(string text) =>
			[.. Words().Matches(ClauseText.Normalize(text)).Select(match => match.Value.ToLowerInvariant())];

		/// <summary>The set of <see cref="ShingleSize"/>-word phrases in a text.</summary>
		/// <remarks>A text of fewer words than <see cref="ShingleSize"/> yields one shingle — the whole text.</remarks>
		public static IReadOnlySet<string> Shingles(string text) => Shingles(Tokens(text));

		/// <summary>The set of <see cref="ShingleSize"/>-word phrases in a token sequence.</summary>
		public static IReadOnlySet<string> Shingles(IReadOnlyList<string> tokens)
		{
			// An empty text has no shingles, so it scores 0 against everything, even another empty
			// text.
			if (tokens.Count == 0) return new HashSet<string>(StringComparer.Ordinal);
			// With fewer than three words, the whole text is one shingle, so it matches only a
			// text of the same words.
			if (tokens.Count < ShingleSize) return new HashSet<string>(StringComparer.Ordinal) { string.Join(' ', tokens) };

			var shingles = new HashSet<string>(StringComparer.Ordinal);
			// n tokens give n − 2 windows; for example, 5 words give 3 shingles. A repeated phrase
			// counts once in the set.
			for (var start = 0; start + ShingleSize <= tokens.Count; start++)
				shingles.Add(string.Join(' ', tokens.Skip(start).Take(ShingleSize)));
			return shingles;
		}

		/// <summary>Jaccard similarity of two sets: shared items over all items, 0 where either is empty.</summary>
		public static double Of(IReadOnlySet<string> a, IReadOnlySet<string> b)
		{
			if (a.Count == 0 || b.Count == 0) return 0;

			// The smaller set is walked, so the lookups are as few as its count.
			var small = a.Count <= b.Count ? a : b;
			var large = a.Count <= b.Count ? b : a;
			var shared = small.Count(large.Contains);
			// The union is the two counts less the shared ones. For example, 4 and 6 shingles with
			// 3 shared give 3 / 7 ≈ 0.43.
			return (double)shared / (a.Count + b.Count - shared);
		}

		/// <summary>Jaccard similarity of two texts, from their shingles.</summary>
		public static double Of(string a, string b) => Of(Shingles(a), Shingles(b));

		/// <summary>The closest candidate to a set of shingles, provided it reaches <paramref name="threshold"/>.</summary>
		public static (Candidate Candidate, double Similarity)? Closest(
			IReadOnlySet<string> text, IEnumerable<Candidate> candidates, double threshold = LikelyDuplicate
		)
		{
			(Candidate, double)? best = null;
			foreach (var candidate in candidates)
			{
				var similarity = Of(text, candidate.Shingles);
				// The threshold is inclusive. Because the comparison is strictly greater, the
				// first of equally close candidates wins. No candidate, or none reaching the
				// threshold, gives null.
				if (similarity >= threshold && (best is null || similarity > best.Value.Item2)) best = (candidate, similarity);
			}
			return best;
		}

		/// <summary>A clause wording to compare against.</summary>
		/// <remarks>Shingles are precomputed, so that a wording can be compared against many texts.</remarks>
		public sealed record Candidate(string Id, string Name, IReadOnlySet<string> Shingles)
		{
			/// <summary>A candidate from the shingles of a text — a wording of a clause, or of a term.</summary>
			public static Candidate Of(string id, string name, string text) => new(id, name, ClauseSimilarity.Shingles(text));
		}
	}
}
