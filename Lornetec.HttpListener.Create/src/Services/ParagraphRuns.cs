/*
 * Finds and edits the plain runs of a Word paragraph by character offset. Typed picks the runs
 * that lie outside complex fields, and offsets are counted over the text of those runs alone, so a
 * position means the same in splitting, collecting and locating objects. Cut splits runs so that a
 * range begins and ends on run boundaries, then gathers the runs inside it. Objects reports where
 * fields, content controls and hyperlinks sit in that same text.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Lornetec.HttpListener.Create.Services;

internal static class ParagraphRuns
{
    public static List<Run> Typed(this Paragraph paragraph)
    {
        var runs = new List<Run>();
        // Counts open field begin markers. Only direct child runs are seen, so runs inside
        // hyperlinks or content controls are never returned.
        var fieldDepth = 0;

        foreach (var run in paragraph.Elements<Run>())
        {
            foreach (var marker in run.Elements<FieldChar>())
            {
                if (marker.FieldCharType?.Value == FieldCharValues.Begin)
                {
                    fieldDepth++;
                }
                else if (marker.FieldCharType?.Value == FieldCharValues.End && fieldDepth > 0)
                {
                    fieldDepth--;
                }
            }

            // Depth is checked after the run's own markers, and runs holding any marker are
            // dropped, so a field's code, its shown result and its marker runs are all left out.
            if (fieldDepth == 0 && !run.Elements<FieldChar>().Any())
            {
                runs.Add(run);
            }
        }

        return runs;
    }

    public static IEnumerable<Paragraph> InsideFields(OpenXmlElement story)
    {
        // Depth carries across paragraphs, so a paragraph is yielded only when a field begun
        // earlier is still open at its start; the paragraph holding the begin marker is not
        // yielded for that field.
        var depth = 0;

        foreach (var paragraph in story.Descendants<Paragraph>())
        {
            if (depth > 0)
            {
                yield return paragraph;
            }

            foreach (var marker in paragraph.Elements<Run>().SelectMany(run => run.Elements<FieldChar>()))
            {
                if (marker.FieldCharType?.Value == FieldCharValues.Begin)
                {
                    depth++;
                }
                else if (marker.FieldCharType?.Value == FieldCharValues.End && depth > 0)
                {
                    depth--;
                }
            }
        }
    }

    public static string TextOf(this Paragraph paragraph)
    {
        return string.Concat(Typed(paragraph).Select(TextOf));
    }

    public static string TextOf(this Run run)
    {
        return string.Concat(run.Elements<Text>().Select(text => text.Text));
    }

    public static bool SplitAt(Paragraph paragraph, int at)
    {
        var position = 0;

        foreach (var run in Typed(paragraph))
        {
            var length = TextOf(run).Length;

            // Only an offset strictly inside a run needs a split. For runs "ab" and "cde", 3
            // splits the second run at 1, while 2 or 5 already falls on a boundary and returns
            // true. An offset of 6 returns false.
            if (at > position && at < position + length)
            {
                Split(run, at - position);
                return true;
            }

            position += length;
        }

        return at <= position;
    }

    // The part before the offset stays in the run; the rest moves into new runs
    // after it, each carrying a copy of the run's properties.
    private static void Split(Run run, int at)
    {
        var before = new List<OpenXmlElement>();
        var middle = new List<OpenXmlElement>();
        var after = new List<OpenXmlElement>();
        var position = 0;

        foreach (var child in run.ChildElements.Where(child => child is not RunProperties).ToList())
        {
            var length = child is Text text ? text.Text.Length : 0;

            // Zero-length children such as breaks that sit exactly at the offset fail both tests
            // and go into a middle run of their own. For "Hello", a break and "World" split at 5,
            // "Hello" stays here, and new runs follow holding the break and then "World".
            if (position + length <= at && (length != 0 || position != at))
            {
                before.Add(child);
            }
            else if (position >= at && (length != 0 || position != at))
            {
                after.Add(child);
            }
            else if (length == 0)
            {
                middle.Add(child);
            }
            else
            {
                var head = (Text)child;
                var tail = (Text)head.CloneNode(true);
                tail.Text = head.Text.Substring(at - position);
                // Preserve keeps spaces at the new edges of both halves.
                tail.Space = SpaceProcessingModeValues.Preserve;
                head.Text = head.Text.Substring(0, at - position);
                head.Space = SpaceProcessingModeValues.Preserve;
                before.Add(head);
                after.Add(tail);
            }

            position += length;
        }

        OpenXmlElement previous = run;

        foreach (var children in new[] { middle, after }.Where(children => children.Count > 0))
        {
            var part = new Run();

            if (run.RunProperties is { } properties)
            {
                part.Append(properties.CloneNode(true));
            }

            foreach (var child in children)
            {
                // Moved children are detached first, since an element that has a parent cannot be
                // appended elsewhere; the cloned tail has none.
                if (child.Parent is not null)
                {
                    child.Remove();
                }

                part.Append(child);
            }

            previous.InsertAfterSelf(part);
            previous = part;
        }
    }

    public static List<Run> Between(Paragraph paragraph, int start, int end)
    {
        var runs = new List<Run>();
        var position = 0;

        foreach (var run in Typed(paragraph))
        {
            var length = TextOf(run).Length;

            // Only non-empty runs wholly inside the range are taken, so a run straddling start or
            // end is left out unless it was split there first.
            if (position >= start && position + length <= end && length > 0)
            {
                runs.Add(run);
            }

            position += length;
        }

        return runs;
    }

    public static List<Run>? Cut(Paragraph paragraph, int start, int end)
    {
        // End is split first, so an end past the text returns null before anything changes.
        if (!SplitAt(paragraph, end) || !SplitAt(paragraph, start))
        {
            return null;
        }

        return Between(paragraph, start, end);
    }

    public static List<int> Objects(Paragraph paragraph)
    {
        var owned = Typed(paragraph).ToHashSet();
        var objects = new List<int>();
        var position = 0;
        // Boundary stays set from a begin or separate marker until an end marker, so a begin seen
        // while it is set is not counted again. Only the first marker in each run is read.
        var boundary = false;

        foreach (var child in paragraph.ChildElements)
        {
            if (child is Run run && owned.Contains(run))
            {
                position += TextOf(run).Length;
            }
            else if (child is Run field && field.Elements<FieldChar>().FirstOrDefault()?.FieldCharType?.Value is { } marker)
            {
                if (marker == FieldCharValues.Begin && !boundary)
                {
                    objects.Add(position);
                }

                boundary = marker != FieldCharValues.End;
            }
            else if (child is SdtRun or SimpleField or Hyperlink)
            {
                // For "ab", a hyperlink, then "c", the list is [2].
                objects.Add(position);
            }
        }

        return objects;
    }

    public static bool Adjacent(IReadOnlyList<Run> runs)
    {
        var owned = runs.ToHashSet();

        // Needs at least one run; the last run is not itself checked.
        for (OpenXmlElement? element = runs[0]; element is not null && element != runs[^1]; element = element.NextSibling())
        {
            if (!owned.Contains<OpenXmlElement>(element))
            {
                // Bookmarks, spelling-error marks and empty text-only runs may sit
                // between the runs; anything else breaks the sequence.
                var bookmark = element is BookmarkStart or BookmarkEnd or ProofError;
                var empty = element is Run run && TextOf(run).Length == 0 && OnlyText([run]);

                if (!bookmark && !empty)
                {
                    return false;
                }
            }
        }

        return true;
    }

    public static bool OnlyText(IEnumerable<OpenXmlElement> runs)
    {
        // An empty sequence, or a run with no children, counts as text only.
        return runs.All(run => run.ChildElements.All(child => child is Text or RunProperties));
    }
}
