using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Lornetec.HttpListener.Create.Services;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// The schema a template is stamped with, worked out from the features it uses, and the first
/// desktop version that reads each schema.
/// </summary>
public static class TemplateFormat
{
    /// <summary>The schema 2 Create writes: one flat story.</summary>
    public const int Flat = 2;

    /// <summary>The schema 3 Create writes from now on: regions with conditions.</summary>
    public const int Logic = 3;

    /// <summary>The schema 4 Create writes from now on: people lists and pickers.</summary>
    public const int People = 4;

    /// <summary>The schema 5 Create writes from now on: computed numbers written as words.</summary>
    public const int Printing = 5;

    /// <summary>The schema 6 Create writes from now on: capitals, and values worked out from others.</summary>
    public const int Calculations = 6;

    /// <summary>The schema 7 Create writes from now on: computed rows conditioned, repeated lists totalled, your rules.</summary>
    public const int CountsAndFormats = 7;

    /// <summary>The highest one this Create writes, and the highest one it reads.</summary>
    public const int Known = CountsAndFormats;

    /// <summary>The first Create that reads schema 3.</summary>
    public const string LogicDesktop = "1.1.7";

    /// <summary>The first Create that understands a schema-4 person.</summary>
    public const string PeopleDesktop = "1.1.17";

    /// <summary>The first Create that computes money, as words or in figures.</summary>
    public const string PrintingDesktop = "1.1.31";

    /// <summary>The first Create that computes a number from others.</summary>
    public const string CalculationsDesktop = "1.1.37";

    /// <summary>The first Create that conditions computed rows, totals a repeated section's own column, and applies a statement's rules.</summary>
    public const string CountsAndFormatsDesktop = "1.1.39";

    /// <summary>A template with a list, a contact, or a bound slot that names a person's fields.</summary>
    public const string PeopleLists = "people lists";

    /// <summary>A template whose words are capitalised or spelled out.</summary>
    public const string CapitalsOrWords = "capitals or words";

    /// <summary>A template that works out a number from others rather than asking for it.</summary>
    public const string NewCalculations = "calculations";

    /// <summary>A template that conditions a calculated row, totals a repeated list's own column, or applies a statement's rules.</summary>
    public const string CountsOrFormats = "counts, number formats, dates before or lists joined their own way";

    /// <summary>What makes a template need schema 3 or later — empty means a flat one.</summary>
    public static IReadOnlyList<string> LogicIn(Template template, byte[]? wordTemplate = null)
    {
        // Nested fields are looked at only one level down; a nested field's own fields are not
        // searched.
        var fields = template.Fields.Concat(template.Fields.SelectMany(field => field.Fields)).ToList();
        var regions = template.Regions.Values.ToList();
        // Features are reported in this list's order, whatever order the template declares things
        // in.
        var features = new (string Feature, bool Present)[]
        {
            ("conditions",
                fields.Any(field => field.When != null) || regions.Any(region => region.When != null)),
            ("regions", regions.Count > 0),
            ("repeats",
                regions.Any(region => region.Repeat != null) || fields.Any(field => field.Type == "list")),
            ("clause choices",
                regions.Any(region => region.Clause != null || region.Clauses != null)
                || fields.Any(field => field.Type == "clauses")),
            ("clause terms",
                template.Terms is { Count: > 0 } || template.ClauseTerms is { Count: > 0 }
                || template.ClauseAnswers is { Count: > 0 } || template.ClauseDefaults is { Count: > 0 }),
            ("worked-out values", fields.Any(field => field.Compute != null)),
            ("blocks", regions.Any(region => region.Block != null)),
            ("clause styles", template.ClauseStyles is { Count: > 0 }),
            ("references", wordTemplate != null && HasReferences(wordTemplate)),
            (PeopleLists, UsesPeople(template)),
            (CapitalsOrWords, template.Slots.Values.Any(slot => slot.InCapitals || slot.PrintsWords)),
            (NewCalculations, fields.Any(field => field.Compute is { IsCalculation: true })),
            (CountsOrFormats,
                fields.Any(field => field.Compute is { IsCountOrFormat: true })
                || template.Slots.Values.Any(slot => slot.JoinsOwnWay)),
        };
        // An empty result means the template is flat.
        return [.. features.Where(feature => feature.Present).Select(feature => feature.Feature)];
    }

    /// <summary>
    /// This looks at the same one-level set of fields as LogicIn, so both agree on what a template
    /// holds.
    /// </summary>
    private static bool UsesPeople(Template template) =>
        template.Fields.Concat(template.Fields.SelectMany(field => field.Fields)).Any(field =>
            field.People != null
            || (field.Binding?.EntityPath is { } path
                && (MatterResolver.RoleOf(path) != null
                    || ComputedResolver.SalutationListOf(path) != null)));

    /// <summary>A template's file with the schema its features in <paramref name="wordTemplate"/> call for — or the flat one with no minimum desktop, when it uses none.</summary>
    public static Template Stamped(Template version, byte[] wordTemplate)
    {
        // The checks run from the highest schema down, so the highest feature present decides. For
        // example, a template with people lists and calculations gets schema 6 and "1.1.37". Any
        // feature without its own schema falls to schema 3.
        var passed = LogicIn(version, wordTemplate);
        return passed is []
            ? version with { Schema = Flat, MinDesktopVersion = null }
            : passed.Contains(CountsOrFormats) ? version with { Schema = CountsAndFormats, MinDesktopVersion = CountsAndFormatsDesktop }
            : passed.Contains(NewCalculations) ? version with { Schema = Calculations, MinDesktopVersion = CalculationsDesktop }
            : passed.Contains(CapitalsOrWords) ? version with { Schema = Printing, MinDesktopVersion = PrintingDesktop }
            : passed.Contains(PeopleLists) ? version with { Schema = People, MinDesktopVersion = PeopleDesktop }
            : version with { Schema = Logic, MinDesktopVersion = LogicDesktop };
    }

    /// <summary>The naming a template deserves when it needs a newer desktop than this one.</summary>
    public static string? TooNew(Template version) =>
        version.Schema > Known
            ? version.MinDesktopVersion is { } minimum
                ? $"This template needs Lornetec Create {minimum} or later; update from Settings."
                : "This template needs a newer Lornetec Create; update from Settings."
            : null;

    /// <summary>Whether a word template's own parts hold a reference. The question reads the package's word parts and nothing else; a file that is not a package at all holds none.</summary>
    private static bool HasReferences(byte[] wordTemplate)
    {
        // Only a file that is not a package is caught. Any other failure while reading propagates
        // to the caller.
        try
        {
            // The archive is read only and held in memory; nothing is written back to the caller's
            // bytes.
            using var archive = new ZipArchive(new MemoryStream(wordTemplate), ZipArchiveMode.Read);
            // Only entries under "word/" that end in ".xml" are searched, and both tests are
            // case-sensitive.
            foreach (var entry in archive.Entries.Where(entry =>
                entry.FullName.StartsWith("word/", StringComparison.Ordinal)
                && entry.FullName.EndsWith(".xml", StringComparison.Ordinal)))
            {
                using var reader = new StreamReader(entry.Open());
                var text = reader.ReadToEnd();
                // The first part holding either marker ends the search, and the remaining parts
                // are not read.
                if (text.Contains("_dcc_", StringComparison.Ordinal)
                    || text.Contains("w:val=\"ref:", StringComparison.Ordinal))
                    return true;
            }
        }
        catch (InvalidDataException)
        {
            // Bytes that are not a zip package count as holding no references.
            return false;
        }
        return false;
    }
}
