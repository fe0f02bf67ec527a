namespace Lornetec.HttpListener.Create.Services;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

/// <summary>Which instructions in the file can update themselves
/// when Word opens it, and their removal from every story of the
/// document.</summary>
public static class ActiveFields
{
    /// <summary>Instructions that reach outside their own text
    /// every time Word updates them.</summary>
    static readonly HashSet<string> Reaching = new(StringComparer.OrdinalIgnoreCase)
    {
        "DDE",
        "DDEAUTO",
        "INCLUDETEXT",
        "INCLUDEPICTURE",
        "LINK"
    };

    /// <summary>Instructions that ask the reader for a value when
    /// Word updates them.</summary>
    static readonly HashSet<string> Prompting = new(StringComparer.OrdinalIgnoreCase)
    {
        "ASK",
        "FILLIN"
    };

    /// <summary>A complex field's record while its parts are still
    /// being walked: its begin character, its separator once one has
    /// been seen, and the parts and text of its code.</summary>
    sealed class Open
    {
        public Open(OpenXmlElement begin)
        {
            Begin = begin;
        }

        /// <summary>The begin character.</summary>
        public OpenXmlElement Begin { get; }

        /// <summary>The separator character, once one has been seen.</summary>
        public OpenXmlElement? Separate { get; set; }

        /// <summary>Whether the parts being read now are still the
        /// field's code.</summary>
        public bool InCode => Separate == null;

        /// <summary>The instruction text read so far.</summary>
        public string Instruction { get; set; } = string.Empty;

        /// <summary>Every part seen while the field was in its code.</summary>
        public List<OpenXmlElement> Code { get; } = new();
    }

    /// <summary>Removes every instruction that can update itself
    /// when Word opens the file, keeping the value each one was
    /// showing, and reports which of them reached outside the
    /// file.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> Unlink(WordprocessingDocument document)
    {
        // Sorted and ordinal, so each kind is reported once, and the same file always gives the
        // same report.
        SortedSet<string> found = new(StringComparer.Ordinal);

        // Every part of the document, not only the body story.
        foreach (var story in TemplateSlots.Stories(document))
        {
            // Copied into a list, since fields are removed during the walk.
            foreach (var simple in story.Descendants<SimpleField>().ToList())
            {
                var kind = KindOf(simple.Instruction?.Value);
                if (kind == null)
                {
                    continue;
                }

                // Keep the value Word last showed for the field
                // before removing its code.
                foreach (var child in simple.ChildElements.ToList())
                {
                    child.Remove();
                    simple.InsertBeforeSelf(child);
                }

                simple.Remove();
                found.Add(kind);
            }

            UnlinkComplex(story, found);
        }

        // Only reaching kinds are reported; prompting ones are removed without a message.
        List<string> reached = found.Where(Reaching.Contains).ToList();
        if (reached.Count != 0)
            return [$"the file had fields that reach outside it when Word updates them ({string.Join(", ", reached)}); Create kept the text they last showed and took out the link"];

        return [];
    }

    /// <summary>Removes the begin, separator, end and code of every
    /// complex field whose instruction can update itself, leaving the
    /// result it was showing.</summary>
    static void UnlinkComplex(OpenXmlElement story, ISet<string> found)
    {
        Stack<Open> open = new();

        // The runs and their children are copied because parts are removed during the walk. Fields
        // can nest, so open ones go on a stack with the innermost on top.
        foreach (Run run in story.Descendants<Run>().ToList())
        {
            foreach (OpenXmlElement part in run.ChildElements.ToList())
            {
                // A part counts as code for every enclosing field still in its code, so a nested
                // field's parts go with an outer field that is removed. This runs before the part
                // is looked at, so the separator is already in Code, and so is the end where a
                // field has no separator. Distinct stops either from being removed twice.
                foreach (Open field in open.Where(field => field.InCode))
                    field.Code.Add(part);

                if (part is FieldChar fieldChar)
                {
                    if (fieldChar.FieldCharType is not { } type)
                        continue;

                    FieldCharValues value = type.Value;

                    if (value == FieldCharValues.Begin)
                    {
                        open.Push(new Open(part));
                        continue;
                    }

                    if (value == FieldCharValues.Separate && open.Count > 0)
                    {
                        open.Peek().Separate = part;
                        continue;
                    }

                    // A separator or end with no open field is left in place. A field still open
                    // when the story ends is left whole.
                    if (value != FieldCharValues.End || open.Count <= 0)
                        continue;

                    // Popped even when the field is kept, so the enclosing field is on top again.
                    Open closed = open.Pop();
                    string? kind = KindOf(closed.Instruction);
                    if (kind == null)
                        continue;

                    IEnumerable<OpenXmlElement> separator = closed.Separate != null ? [closed.Separate] : [];
                    foreach (OpenXmlElement element in closed.Code.Append(closed.Begin).Append(part).Concat(separator).Distinct())
                    {
                        // An element may already have gone with a nested field removed earlier.
                        if (element.Parent != null)
                            element.Remove();
                    }

                    found.Add(kind);
                }
                else if (part is FieldCode code)
                {
                    // Only the innermost field's own code text is collected. Text split across
                    // runs joins up, so "INCLUDE" and "TEXT" read as INCLUDETEXT.
                    if (open.Count > 0 && open.Peek().InCode)
                        open.Peek().Instruction += code.Text;
                }
            }
        }
    }

    /// <summary>The instruction's first word in capitals where it
    /// reaches outside the file or prompts, otherwise null.</summary>
    static string? KindOf(string? instruction)
    {
        // Example: " includetext \"a.docx\"" gives "includetext", which is matched without regard
        // to case and returned as INCLUDETEXT.
        string? word = instruction?.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        if (word == null || !Reaching.Contains(word) && !Prompting.Contains(word))
            return null;

        return word.ToUpperInvariant();
    }
}
