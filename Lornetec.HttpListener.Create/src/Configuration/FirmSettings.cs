/*
 * Reads, checks and writes a firm's settings document and the small JSON that names a template's
 * current version. Read hands the file text to Parse, and Parse accepts a document only when
 * Problems finds nothing wrong, so a file with any error is treated as absent rather than partly
 * used. Problems checks the firm id, the connections (through ProblemsOf and ProfileProblem), the
 * matter fields and the settings, and delegates other parts to their own types. It gathers every
 * message instead of stopping at the first. Reading and writing share one set of serializer
 * options, so a document written by ToJson reads back the same way.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lornetec.HttpListener.Create.Services;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>What a firm changes about Lornetec Create, for everyone in it.</summary>
public static class FirmSettings
{
    /// <summary>
    /// The settings folder name and the file name inside it.
    /// </summary>
    public const string Folder = "_firm-settings", File = "firm.json";

    /// <summary>
    /// A profile value that starts with this prefix is a fixed value rather than a binding path, so
    /// ProfileProblem lets it contain spaces.
    /// </summary>
    public const string ProfileConstant = "=";

    /// <summary>
    /// The firm's _firm-settings\firm.json, or null when there is none to read.
    /// </summary>
    public static FirmSettingsDocument? Read(string path)
    {
        try
        {
            // A missing file gives null without reading.
            return System.IO.File.Exists(path) ? Parse(AtomicFile.ReadAllText(path)) : null;
        }
        catch (IOException)
        {
            // Only IOException is caught here; any other exception from the read reaches the
            // caller.
            return null;
        }
    }

    /// <summary>
    /// The document a settings file says, or null when it isn't one Create can use.
    /// </summary>
    public static FirmSettingsDocument? Parse(string json)
    {
        try
        {
            var parsed = JsonSerializer.Deserialize<FirmSettingsDocument>(json, Options);
            // Deserialize returns null for the JSON literal null. A parsed document with even one
            // problem is rejected as a whole.
            return parsed is null || Problems(parsed).Count > 0 ? null : parsed;
        }
        catch (JsonException)
        {
            // Malformed JSON or a value of the wrong type gives null instead of an exception.
            return null;
        }
    }

    /// <summary>
    /// Writes without validating, and omits null properties because of Options.
    /// </summary>
    public static string ToJson(FirmSettingsDocument document) => JsonSerializer.Serialize(document, Options);

    /// <summary>The version a current-template file names, or null when the file isn't one.</summary>
    public static int? ParseCurrent(string json)
    {
        try
        {
            var parsed = JsonSerializer.Deserialize<TemplateCurrent>(json, Options);
            // Only a positive version counts, so a missing, zero or negative version gives null;
            // {"version": 3} gives 3.
            return parsed is not { Version: > 0 } ? null : parsed.Version;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes any number given, including ones ParseCurrent would reject.
    /// </summary>
    public static string CurrentJson(int version) => JsonSerializer.Serialize(new TemplateCurrent
        { Version = version }, Options);

    /// <summary>What's wrong with a firm settings file, in words a lawyer reads.</summary>
    public static IReadOnlyList<string> Problems(FirmSettingsDocument document)
    {
        // Every problem is collected so a lawyer can fix them all at once; an empty list is what
        // Parse requires.
        var problems = new List<string>();
        // A missing firm id is allowed; only one that is present must parse as a GUID.
        if (document.FirmId is { } id && !Guid.TryParse(id, out _))
        {
            problems.Add("The firm id is a GUID.");
        }

        // Connection ids are compared case-sensitively. An invalid id is never added to this set,
        // so it gets only the format message and no duplicate message.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var connection in document.Connections)
        {
            if (!FirmConnection.IsValidId(connection.Id))
            {
                problems.Add(
                    $"'{connection.Id}' is not a connection id: lower-case letters, digits and hyphens, at most 40.");
            }
            else if (!seen.Add(connection.Id))
            {
                problems.Add($"Two connections are called '{connection.Id}'.");
            }

            // Each connection's own problems are prefixed with its label or system name, through
            // NameOf.
            problems.AddRange(ProblemsOf(connection).Select(problem => $"{NameOf(connection)}: {problem}"));
        }

        // Libraries are checked against the connections, which is why both are passed.
        problems.AddRange(LibraryList.Problems(document.Libraries, document.Connections));

        // Matter field names collide ignoring case, so "Client" and "client" count as two fields
        // with the same name.
        var fields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in document.MatterFields)
        {
            if (!MatterResolver.IsCustomName(field.Name))
            {
                problems.Add($"'{field.Name}' is not a matter field name: a letter, then letters and digits, at most 40.");
            }
            else if (!fields.Add(field.Name))
            {
                problems.Add($"Two matter fields are called '{field.Name}'.");
            }
        }

        // Matter sources are checked against both the connections and the matter fields they may
        // refer to.
        problems.AddRange(MatterSourceList.Problems(document.MatterSources, document.Connections,
            document.MatterFields));
        problems.AddRange(PartyRole.Problems(document.PartyRoles));

        // An unset rule is allowed; a set one must be exactly one of SameMatterRules.All.
        if (document.SameMatterBy is { } rule && !SameMatterRules.All.Contains(rule))
        {
            problems.Add($"Matters in two sources are the same by {string.Join(" or ", SameMatterRules.All)}, not '{rule}'.");
        }

        // Settable is case-sensitive, so "Filing" is reported as not a setting.
        foreach (var key in document.Settings.Keys.Where(key => !Settable.ContainsKey(key)))
        {
            problems.Add($"'{key}' is not a setting a firm sets.");
        }

        if (document.Settings.TryGetValue("documentAnswers", out var kept) && !AnswersKept.Values.Contains(kept))
        {
            problems.Add($"Answers kept inside documents is {string.Join(", ", AnswersKept.Values)}, not '{kept}'.");
        }

        // A blank or whitespace-only folder passes as "no log"; any other value is checked after
        // trimming.
        if (document.Settings.TryGetValue("firmLog.folder", out var log)
                && !string.IsNullOrWhiteSpace(log) && FirmLogSettings.Problem(log.Trim()) is { } problem)
        {
            problems.Add(problem);
        }

        // These on/off checks compare exactly, so "On" or "ON" is reported.
        if (document.Settings.TryGetValue("firmLog.matters", out var mattersInIt) && mattersInIt is not ("on" or "off"))
        {
            problems.Add($"Recording matters in the usage log is on or off, not '{mattersInIt}'.");
        }

        if (document.Settings.TryGetValue("filing.lawyersChoose", out var lawyersChoose) && lawyersChoose is not ("on" or "off"))
        {
            problems.Add($"Lawyers choosing where they file is on or off, not '{lawyersChoose}'.");
        }

        // Only tokens the pattern names but Filing does not know are reported; the message lists
        // every allowed token in braces.
        if (document.Settings.TryGetValue("filing.name", out var namePattern)
            && Filing.UnknownTokens(namePattern) is { Count: > 0 } unknownTokens)
        {
            problems.Add(
                $"Document names can say {string.Join(", ", Filing.NameTokens.Select(token => $"{{{token}}}"))}, not {string.Join(", ", unknownTokens.Select(token => $"{{{token}}}"))}.");
        }

        // The only value allowed is "one"; leaving the key out means the whole firm.
        if (document.Settings.TryGetValue("seats", out var seats) && seats != "one")
        {
            problems.Add($"Who uses Lornetec Create is one, or unset for a firm, not '{seats}'.");
        }

        if (document.Settings.TryGetValue("fourEyes", out var fourEyes) && fourEyes is not ("on" or "off"))
        {
            problems.Add($"Four-eyes publishing is on or off, not '{fourEyes}'.");
        }

        // Missing drafting aids count as no placeholders.
        foreach (var marks in (document.DraftingAids?.Placeholders ?? Array.Empty<PlaceholderMarks>())
                     .Where(marks => !DraftingAids.IsUsable(marks)))
        {
            problems.Add($"'{marks}' is not a placeholder: it needs a mark it starts with and one it ends with, each without spaces.");
        }

        // A template must be a fully qualified path ending in a Word template extension, checked
        // by IsWordTemplatePath.
        if (document.AttachTemplate is { } template && !IsWordTemplatePath(template))
        {
            problems.Add($"'{template}' is not a Word template's full path, such as \\\\server\\templates\\Firm.dotx.");
        }

        if (document.Proposals is { } proposals && proposals is not ("on" or "off"))
        {
            problems.Add($"Lawyers proposing clauses is on or off, not '{document.Proposals}'.");
        }

        if (document.Settings.TryGetValue("filing.oneDrive", out var oneDrive) && oneDrive is not ("on" or "off"))
        {
            problems.Add($"Filing to a lawyer's own OneDrive is on or off, not '{oneDrive}'.");
        }

        if (document.Settings.TryGetValue("filing.docId", out var docIds) && docIds is not ("on" or "off"))
        {
            problems.Add($"Stamping the DocID is on or off, not '{docIds}'.");
        }

        // Format and placement checks are delegated; each returns a message or null.
        if (document.Settings.TryGetValue("filing.docIdFormat", out var format)
            && DocIdStamp.FormatProblem(format) is { } formatProblem)
        {
            problems.Add(formatProblem);
        }

        if (document.Settings.TryGetValue("filing.docIdPlacement", out var placement)
            && DocIdStamp.PlacementProblem(placement) is { } placementProblem)
        {
            problems.Add(placementProblem);
        }

        if (document.Settings.TryGetValue("filing.docIdOldStamps", out var oldStamps)
            && oldStamps is not ("replace" or "remove" or "leave"))
        {
            problems.Add($"Other tools' DocIDs are replaced, removed or left, not '{oldStamps}'.");
        }

        // An empty list means the document is usable.
        return problems;
    }

    /// <summary>Whether a path is a Word template's full path.</summary>
    private static bool IsWordTemplatePath(string path)
    {
        // A relative path such as templates\Firm.dotx is refused before its extension is looked
        // at.
        if (!Path.IsPathFullyQualified(path))
        {
            return false;
        }

        // The extension is lowercased first, so Firm.DOTX passes while Firm.docx does not.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".dotx" or ".dotm" or ".dot";
    }

    /// <summary>What a connection's profile entry has wrong with it, or null when nothing.</summary>
    public static string? ProfileProblem(string field, string? value)
    {
        // A field name must be non-blank, have no surrounding whitespace and be at most 255
        // characters.
        if (string.IsNullOrWhiteSpace(field) || field.Trim() != field || field.Length > 255)
        {
            return $"'{field}' is not a profile field: its name in the system, without spaces around it.";
        }

        if (string.IsNullOrWhiteSpace(value))
        {
            return $"the profile's {field} needs a binding path, or a value after {ProfileConstant}.";
        }

        // Only binding paths may not contain whitespace; "=New York" passes, while "matter client"
        // fails.
        if (!value.StartsWith(ProfileConstant, StringComparison.Ordinal) && value.Any(char.IsWhiteSpace))
        {
            return $"the profile's {field} is '{value}': a binding path such as matter.client.number, or a value after {ProfileConstant} such as {ProfileConstant}CORR.";
        }

        return null;
    }

    /// <summary>
    /// The label is used when one is set; otherwise the name is built from the system, or is "A
    /// connection" for an unknown system.
    /// </summary>
    private static string NameOf(FirmConnection connection) => string.IsNullOrWhiteSpace(connection.Label)
        ? (FirmSystems.All.Contains(connection.System) ? $"The new {FirmSystems.Name(connection.System)}" : "A connection")
        : connection.Label;

    /// <summary>
    /// An unknown system gives one problem and stops, since every later check depends on knowing
    /// the system.
    /// </summary>
    private static IEnumerable<string> ProblemsOf(FirmConnection connection)
    {
        if (!FirmSystems.All.Contains(connection.System))
        {
            yield return $"'{connection.System}' is not a system Create connects to: {string.Join(", ", FirmSystems.All)}.";
            yield break;
        }

        var microsoft365 = connection.System == "microsoft365";
        var imanage = connection.System == "imanage";
        // Each row pairs a field with whether this system takes it; a field that is set but not
        // taken is reported. For example, a folder connection with a server gets "… has no
        // server."
        foreach (var (name, value, accepted) in new (string, string?, bool)[]
        {
            ("tenant id", connection.TenantId, microsoft365),
            ("cloud", connection.Cloud, microsoft365),
            ("client id", connection.ClientId, microsoft365 || imanage),
            ("server", connection.Server, imanage), ("library", connection.Library, imanage),
            ("folder", connection.Folder, imanage || microsoft365), ("document class", connection.DocumentClass, imanage),
            ("cabinet", connection.Cabinet, connection.System == "netdocuments"),
            ("region", connection.Region, connection.System == "netdocuments"),
            ("path", connection.Path, connection.System == "folder"),
        })
        {
            if (value is not null && !accepted)
            {
                yield return $"{FirmSystems.Name(connection.System)} has no {name}.";
            }
        }

        // Only iManage connections may list libraries.
        if (connection.Libraries is not null && !imanage)
        {
            yield return $"{FirmSystems.Name(connection.System)} has no libraries.";
        }

        if (connection.TenantId is { } tenant && !Guid.TryParse(tenant, out _))
        {
            yield return "the tenant id is the long number on Entra's Overview, such as 1a2b3c4d-5e6f-4a7b-8c9d-0e1f2a3b4c5d.";
        }

        if (connection.ClientId is { } client && !Guid.TryParse(client, out _))
        {
            // The message differs by system, since for iManage a blank client id falls back to
            // Lornetec's own app.
            yield return imanage
                ? "the iManage app's client id is the long number your iManage administrator registered the app with, in the form 3f2a9c1e-7b4d-4e8a-9c21-5d6e7f8a9b0c. Leave it blank to use Lornetec's own app."
                : "the client id is the long number on the app's Overview in Entra.";
        }

        // Cloud names are compared case-sensitively.
        if (connection.Cloud is { } cloud && cloud is not ("public" or "usgov" or "china"))
        {
            yield return "the cloud is public, usgov or china.";
        }

        if (imanage)
        {
            if (!Uri.TryCreate(connection.Server, UriKind.Absolute, out var root) || root.Scheme != Uri.UriSchemeHttps
                                                                                       || root.AbsolutePath != "/")
            {
                yield return "the server is iManage Work's https:// address with no path, such as https://cloudimanage.com.";
            }

            if (connection.Libraries is { } libraries)
            {
                // The list must not be empty, and "*" must stand alone. For example, ["*",
                // "LONDON"] fails, while ["LONDON", "NY"] passes when each name is valid.
                if (libraries.Count == 0
                    || (libraries.Contains("*") ? libraries.Count > 1 : !libraries.All(IsValidLibraryName)))
                {
                    yield return "the libraries are every one each person can see (*), or their names in iManage: letters, digits, _ and -.";
                }

                // When a library list is given, the single library is optional but must be valid
                // if set.
                if (connection.Library is { } alsoDefault && !IsValidLibraryName(alsoDefault))
                {
                    yield return "the library is its name in iManage, such as LONDON: letters, digits, _ and -.";
                }
            }
            else if (!IsValidLibraryName(connection.Library))
            {
                // Without a library list, a valid single library is required.
                yield return "the library is its name in iManage, such as LONDON: letters, digits, _ and -.";
            }
        }

        if (connection.Profile is { } profile)
        {
            // A profile on a system without one is reported, but its entries are still checked.
            if (!microsoft365 && !imanage)
            {
                yield return $"{FirmSystems.Name(connection.System)} has no profile Create fills.";
            }

            foreach (var (field, value) in profile)
            {
                if (ProfileProblem(field, value) is { } problem)
                {
                    yield return problem;
                }
            }
        }

        if (connection.Region is { } region && !NetDocumentsRegions.All.Contains(region))
        {
            yield return $"the region is one of {string.Join(", ", NetDocumentsRegions.All)}.";
        }

        // A folder connection needs a path, and that path must be fully qualified.
        if (connection.System == "folder" && (connection.Path is not { } folder || !Path.IsPathFullyQualified(folder)))
        {
            yield return "the path is a full folder or share, such as \\\\server\\matters.";
        }
    }

    /// <summary>
    /// A null, blank or whitespace-only name fails; otherwise only ASCII letters, digits, '-' and
    /// '_' are allowed.
    /// </summary>
    internal static bool IsValidLibraryName(string? library)
        => !string.IsNullOrWhiteSpace(library)
        && library.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>The section a firm setting belongs to.</summary>
    public enum Section
    {
        Connections,
        Systems,
        /// <summary>
        /// In Settable, only culture belongs to this section.
        /// </summary>
        Defaults,
    }

    /// <summary>The settings a firm may set, and the section each belongs to.</summary>
    public static readonly IReadOnlyDictionary<string, Section> Settable = new Dictionary<string, Section>(StringComparer.Ordinal)
    {
        ["filing"] = Section.Systems, ["filing.oneDrive"] = Section.Systems,
        ["filing.docId"] = Section.Systems, ["filing.docIdFormat"] = Section.Systems,
        ["filing.docIdPlacement"] = Section.Systems,
        ["filing.docIdStyle"] = Section.Systems, ["filing.docIdOldStamps"] = Section.Systems,
        ["filing.docIdOldStampFields"] = Section.Systems,
        ["matterList.site"] = Section.Systems, ["matterList.list"] = Section.Systems,
        ["directory.source"] = Section.Systems, ["directory.server"] = Section.Systems,
        ["directory.searchBase"] = Section.Systems, ["directory.admissionAttribute"] = Section.Systems,
        ["culture"] = Section.Defaults, ["errorReports"] = Section.Systems,
        ["usageStatistics"] = Section.Systems, ["documentAnswers"] = Section.Systems,
        ["firmLog.folder"] = Section.Systems, ["firmLog.matters"] = Section.Systems,
        ["fourEyes"] = Section.Systems, ["seats"] = Section.Systems,
        ["filing.lawyersChoose"] = Section.Systems, ["filing.name"] = Section.Systems,
    };

    /// <summary>
    /// The web defaults give camelCase property names and case-insensitive reading. Nulls are left
    /// out when writing, so unset optional fields do not appear in firm.json.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
