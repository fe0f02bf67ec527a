using System.Collections.Concurrent;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services
{
	/// <summary>Resolving the defined-term marks in a clause's wording from its own and its host's sets.</summary>
	/// <remarks>
	/// A clause's generic wording — "the Disclosing Party", "Confidential Information" — is its default,
	/// and each host supplies its own names.
	/// </remarks>
	public static class ClauseTerms
	{
		/// <summary>
		/// The word a term's spelling stands for in a document: the host's own name for the term, else the
		/// clause's, else the spelling as written.
		/// </summary>
		public static string Word(string term, string asWritten, Template clause, Template? host)
		{
			var clauseName = clause.Terms?.GetValueOrDefault(term);
			// The host's name takes precedence over the clause's. Only a missing entry, not an
			// empty one, falls through to the next source.
			var name = host?.ClauseTerms?.GetValueOrDefault(term) ?? clauseName ?? asWritten;

			// A capitalised spelling of a lower-case clause term starts a sentence, so the resolved name does too.
			return asWritten.Length > 0 && char.IsUpper(asWritten[0]) && clauseName is { Length: > 0 } && !char.IsUpper(clauseName[0])
				? DocumentGenerator.SentenceCase([name])[0]
				: name;
		}

		/// <summary>Resolve every tagged term spelling within a scope, against its clause and its host.</summary>
		/// <remarks>
		/// Each spelling becomes a run carrying the resolved wording, and the tag with it is removed. A spelling
		/// whose clause cannot be found is left as tagged, and a tag that is not ours is not touched.
		/// </remarks>
		public static void Apply(OpenXmlElement within, Template? host, Func<string, Template?> clauseOf)
		{
			// The list is a snapshot, because the loop removes controls while walking them.
			foreach (var control in within.Descendants<SdtRun>().ToList())
			{
				// Malformed tags and tags that are not ours are passed over untouched.
				if (TermTag.Parse(DocumentAssembly.TagOf(control)) is not (var clauseId, var term)) continue;
				if (clauseOf(clauseId) is not { } clause) continue;

				// Only direct runs of the content count. A control without content gives an empty
				// spelling.
				var runs = control.SdtContentRun?.Elements<Run>().ToList() ?? [];
				var word = Word(term, string.Concat(runs.Select(run => run.InnerText)), clause, host);
				var replacement = new Run();

				// The replacement keeps the first run's formatting.
				var properties = runs.FirstOrDefault()?.RunProperties;
				// The properties are deep-cloned, because the originals still belong to the run
				// being removed with the control.
				if (properties is not null) replacement.Append(properties.CloneNode(true));
				// Preserve keeps any leading or trailing space the resolved word carries.
				replacement.Append(new Text(word) { Space = SpaceProcessingModeValues.Preserve });

				// The replacement is inserted before the control is removed, so it takes the
				// control's place.
				control.InsertBeforeSelf(replacement);
				control.Remove();
			}
		}
	}

	/// <summary>A clause's text, as held in the standard.</summary>
	/// <remarks>
	/// Normalisation collapses whitespace; the comparison control marks "&lt;" and "&gt;" can be removed from
	/// host text before it is compared with the standard.
	/// </remarks>
	public static partial class ClauseText
	{
		/// <summary>
		/// Last write time is part of the key, so an edited file is read afresh; earlier entries
		/// stay cached.
		/// </summary>
		private static readonly ConcurrentDictionary<(string Path, DateTime LastWrite), string> Standards = new();

		/// <summary>The current wording of a clause's standard, cached by file and last write time.</summary>
		public static string Standard(Template clause) =>
			Standards.GetOrAdd(
				(clause.WordTemplatePath, File.GetLastWriteTimeUtc(clause.WordTemplatePath)),
				key =>
				{
					// The file is opened read-only.
					using var document = WordprocessingDocument.Open(key.Path, false, WordFile.Settings);
					return Of(ClauseBlocks.Body(document));
				}
			);

		/// <summary>Wording as its blocks contain it: a table cell's paragraphs, and everything a word counts for.</summary>
		/// <remarks>
		/// Every paragraph, whether a block itself or inside one, closes with a line break. Text in tracked
		/// move-from runs is skipped; tabs and breaks are spaces.
		/// </remarks>
		public static string Of(IEnumerable<OpenXmlElement> blocks)
		{
			var text = new System.Text.StringBuilder();

			// A paragraph block counts as itself. Any other block, such as a table, gives the
			// paragraphs inside it.
			foreach (var paragraph in blocks.SelectMany(block => block is Paragraph p
				? [p]
				: (IEnumerable<Paragraph>)block.Descendants<Paragraph>()))
			{
				foreach (var element in paragraph.Descendants())
				{
					switch (element)
					{
						// Moved-from text is skipped, so moved wording is counted only once, where
						// it now stands.
						case Text t when !t.Ancestors<MoveFromRun>().Any():
							text.Append(t.Text);
							break;

						// These become spaces, so words on either side of a tab or break are not
						// joined.
						case TabChar or Break or CarriageReturn:
							text.Append(' ');
							break;
					}
				}

				// Each paragraph ends a line. An empty paragraph leaves an empty line, which
				// Normalize drops.
				text.Append('\n');
			}

			return ClauseText.Normalize(text.ToString());
		}

		/// <summary>Collapse runs of whitespace within lines and drop empty lines.</summary>
		public static string Normalize(string text) =>
			string.Join(
				'\n',
				LineEnds().Split(text)
					.Select(line => Spaces().Replace(line, " ").Trim())
					.Where(line => line.Length > 0)
			);

		/// <summary>
		/// Host text, normalised, with the control marks removed unless the standard itself holds any.
		/// </summary>
		public static string AsHeld(string text, string standard) =>
			Normalize(standard.AsSpan().IndexOfAny("<>") >= 0 ? text : WithoutControlMarks(text));

		/// <summary>Text with every comparison control mark removed.</summary>
		public static string WithoutControlMarks(string text) => ControlMarks().Replace(text, "");

		/// <summary>
		/// Only angle brackets are control marks. AsHeld keeps them when the standard itself holds
		/// any.
		/// </summary>
		[System.Text.RegularExpressions.GeneratedRegex(@"[<>]")]
		private static partial System.Text.RegularExpressions.Regex ControlMarks();

		// Line ends, bell and form feed characters all break lines.
		[System.Text.RegularExpressions.GeneratedRegex(@"[\r\n\u0007\f]+")]
		private static partial System.Text.RegularExpressions.Regex LineEnds();

		/// <summary>
		/// Non-breaking spaces collapse like any other space.
		/// </summary>
		[System.Text.RegularExpressions.GeneratedRegex(@"[\s\u00A0]+")]
		private static partial System.Text.RegularExpressions.Regex Spaces();
	}
}
