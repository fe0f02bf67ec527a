/*
 * Turns a HotDocs answer file into a flat list of labelled answers for a migration proof. Read
 * parses the XML, walks every Answer element at any depth and takes only its first child value.
 * That child is either a single typed value or an RptValue whose children are the repeated
 * entries. Value renders each typed value as display text, or null when it is unanswered or empty.
 */
using System.Xml;
using System.Xml.Linq;

namespace Lornetec.HttpListener.Create.Services;

public static class HotDocsAnswers
{
	public static IReadOnlyList<MigrationProofAnswer> Read(Stream stream, Func<string, string> labelOf)
	{
		XDocument document;
		try
		{
			// DTDs are refused, external references are not resolved, and the document is capped
			// in characters; malformed or oversized input ends in an XmlException and yields an
			// empty list.
			using var reader = XmlReader.Create(stream, new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 33554432 });
			document = XDocument.Load(reader);
		}
		catch (XmlException) { return Array.Empty<MigrationProofAnswer>(); }
		var result = new List<MigrationProofAnswer>();
		foreach (var answer in document.Descendants().Where(element => element.Name.LocalName == "Answer"))
		{
			var name = answer.Attribute("name")?.Value;
			if (string.IsNullOrEmpty(name)) continue;
			var selected = answer.Elements().FirstOrDefault();
			if (selected is null) continue;
			// For an RptValue each child is rendered, and nulls from unanswered entries are
			// dropped before joining with "; ". An answer with no remaining values is left out.
			var values = (selected.Name.LocalName == "RptValue" ? selected.Elements().ToList() : [selected]).Select(Value).OfType<string>().ToList();
			if (values.Count > 0) result.Add(new(labelOf(name), string.Join("; ", values)));
		}
		return result;
	}

	static string? Value(XElement value)
	{
		var unanswered = value.Attribute("unans")?.Value;
		if (unanswered is "true" or "1") return null;
		var text = value.Value.Trim();
		return value.Name.LocalName switch
		{
			"TFValue" => text.Equals("true", StringComparison.OrdinalIgnoreCase) ? "Yes" : "No",
			"DateValue" => DateTime.TryParseExact(text, ["d/M/yyyy", "yyyy-MM-dd"], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date) ? date.ToString("d MMMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("en-AU")) : text,
			"MCValue" => value.Elements().Select(selected => selected.Value.Trim()).FirstOrDefault(selected => selected.Length > 0),
			_ => text.Length > 0 ? text : null
		};
	}
}
