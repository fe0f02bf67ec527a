/*
 * Builds a case-insensitive map from field name to MarkupVariable out of a component library. Read
 * works in three passes: it first gives each named field a type, options and a prompt. It then
 * attaches parsed computation scripts to computation fields, and finally tags the items of
 * repeated dialogs with their dialog name as List. Read(ImportContext) finds the library beside
 * the imported file by trying the names from NamesBeside in order.
 */
using System.Xml;
using System.Xml.Linq;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;

namespace Lornetec.HttpListener.Create.Services;

/* A HotDocs component library is the form definition normally kept beside an answer file. This reader takes the fields, choices, prompts and computations that file declares, and marks the fields of repeated dialogs as items of a list. Unreadable XML or a missing file yields no fields. */
public static class HotDocsComponents
{
    public static IEnumerable<string> NamesBeside(string fileName)
    {
        if (string.IsNullOrEmpty(fileName)) return [];
        // For "case.anx" this tries "case.cmp" first and then "case.anx.cmp".
        return [Path.ChangeExtension(fileName, ".cmp"), fileName + ".cmp"];
    }
    public static IReadOnlyDictionary<string, MarkupVariable> Read(ImportContext context)
    {
        // The first sibling that opens is parsed and its stream is disposed after Read returns. A
        // null stream skips to the next name.
        foreach (var name in NamesBeside(context.FileName))
            using (var stream = context.Sibling(name))
                if (stream is not null) return Read(stream);
        return new Dictionary<string, MarkupVariable>(StringComparer.OrdinalIgnoreCase);
    }
    public static bool IsComponentFile(byte[] bytes)
    {
        // Only the first 2048 bytes are decoded, so a marker appearing later is not detected.
        var head = System.Text.Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 2048));
        return head.Contains("componentLibrary", StringComparison.OrdinalIgnoreCase)
            || head.Contains("hotdocs.com/schemas", StringComparison.OrdinalIgnoreCase);
    }
    public static IReadOnlyDictionary<string, MarkupVariable> Read(Stream stream)
    {
        var fields = new Dictionary<string, MarkupVariable>(StringComparer.OrdinalIgnoreCase);
        XDocument document;
        try
        {
            using var reader = XmlReader.Create(stream, new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 32 * 1024 * 1024 });
            document = XDocument.Load(reader);
        }
        catch (XmlException) { return fields; }
        foreach (var element in document.Descendants())
        {
            // The currency arm must stay before the plain number arm. A number element that
            // carries a currencySymbol attribute becomes "money".
            var type = element.Name.LocalName switch
            {
                "text" => "text",
                "date" => "date",
                "number" when element.Attribute("currencySymbol") is not null => "money",
                "number" => "number",
                "trueFalse" => "bool",
                "multipleChoice" => "enum",
                "computation" => "computation",
                _ => null
            };
            if (type is null) continue;
            var name = element.Attribute("name")?.Value;
            if (string.IsNullOrEmpty(name)) continue;
            // An option's name attribute is preferred over its text, and blank options are
            // dropped; non-enum fields get null options.
            var options = type is "enum" ? element.Descendants().Where(child => child.Name.LocalName == "option")
                .Select(option => option.Attribute("name")?.Value ?? option.Value).Where(option => option.Length > 0).ToList() : null;
            var prompt = element.Elements().FirstOrDefault(child => child.Name.LocalName == "prompt")?.Value.Trim();
            // A later element with the same name, in any letter case, replaces the earlier entry.
            fields[name] = new(type, Options: options, Prompt: prompt is { Length: > 0 } ? prompt : null);
        }
        // Computation scripts are resolved against the types of non-computation fields only.
        // Repeated dialog names are added as "list", and TryAdd keeps a field's own type if a
        // dialog shares its name.
        var computedFields = fields.Where(pair => pair.Value.Type != "computation").ToDictionary(pair => pair.Key, pair => pair.Value.Type, StringComparer.OrdinalIgnoreCase);
        foreach (var dialog in document.Descendants().Where(element => element.Name.LocalName == "dialog" && element.Attribute("name") is not null && Repeated(element)))
            computedFields.TryAdd(dialog.Attribute("name")!.Value, "list");
        foreach (var computation in document.Descendants().Where(element => element.Name.LocalName == "computation"))
        {
            var name = computation.Attribute("name")?.Value;
            // Only computations recorded in the first pass are considered. A missing script, or a
            // script HotDocsComputations cannot read, leaves the field without Compute.
            if (name is null || !fields.TryGetValue(name, out var variable)) continue;
            var script = computation.Descendants().FirstOrDefault(child => child.Name.LocalName == "script")?.Value;
            if (script is null) continue;
            if (HotDocsComputations.Read(script, computedFields) is { } compute)
                fields[name] = variable with { Compute = compute };
        }
        foreach (var dialog in document.Descendants().Where(element => element.Name.LocalName == "dialog" && element.Attribute("name") is not null))
        {
            if (!Repeated(dialog)) continue;
            var list = dialog.Attribute("name")!.Value;
            foreach (var child in dialog.Descendants().Where(child => child.Name.LocalName == "item" && child.Attribute("name") is not null))
            {
                // Item names with no recorded field are ignored. An item inside two repeated
                // dialogs takes the later dialog in document order.
                if (fields.TryGetValue(child.Attribute("name")!.Value, out var field))
                    fields[child.Attribute("name")!.Value] = field with { List = list };
            }
        }
        return fields;
    }
    static bool Repeated(XElement dialog)
    {
        // A dialog counts as repeated when it or any descendant has a repeat or repeated attribute
        // set to "true" or "1", or a style attribute containing "repeat". It also counts when any
        // descendant element is named repeated, repeat, series or spreadsheet, so markers in
        // nested dialogs also count.
        var declared = dialog.Attributes().Concat(dialog.Descendants().SelectMany(child => child.Attributes())).Where(attribute =>
            attribute.Name.LocalName is "repeat" or "repeated" && attribute.Value is "true" or "1" ||
            attribute.Name.LocalName == "style" && attribute.Value.Contains("repeat", StringComparison.OrdinalIgnoreCase));
        return declared.Any() || dialog.Descendants().Any(child => child.Name.LocalName is "repeated" or "repeat" or "series" or "spreadsheet");
    }
}
