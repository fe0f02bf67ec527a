using System;
using System.Collections.Generic;
using System.Linq;
using Lornetec.Settings;
using Lornetec.Settings.Policy;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// What one clause of a family says about itself: its id, name and version,
/// its <paramref name="Position"/> in the family and its
/// <paramref name="NegotiationNotes"/>.
/// </summary>
public sealed record ClausePositionMember(
    string ClauseId,
    string Name,
    int Version,
    string Position,
    string NegotiationNotes);

/// <summary>
/// One clause family: its preferred clause and the <c>fallback</c> and
/// <c>walkAway</c> positions alternating with it. <see cref="Members"/>
/// puts the preferred clause first and the positions in a deterministic
/// order.
/// </summary>
public sealed record ClauseFamily(
    Template Preferred,
    IReadOnlyList<Template> Positions)
{
    /// <summary>
    /// The preferred clause always comes first. Positions keep the order they were given, which is
    /// PositionsOf order when the family is built by FamilyOf.
    /// </summary>
    public IEnumerable<Template> Members => Positions.Prepend(Preferred);
}

/// <summary>
/// The rule behind clause positions: what <c>position</c> and
/// <c>positionOf</c> may say, and which clauses make a family. Only a clause
/// is a position; a position names a clause that exists and that is not
/// itself a position, so there is no chain. A position asks only the
/// questions of the family's preferred clause, with the same types and the
/// same choices.
/// </summary>
public static class ClausePositions
{
    public const string Preferred = "preferred";
    public const string Fallback = "fallback";
    public const string WalkAway = "walkAway";

    /// <summary>
    /// Known excludes Preferred, and its order sets the order in the "fallback or walkAway"
    /// messages.
    /// </summary>
    public static readonly IReadOnlyList<string> Known = [
        Fallback, WalkAway,
    ];

    /// <summary>
    /// Whether a version's claim is well-formed on its own terms. Null when
    /// it is.
    /// </summary>
    public static string? VersionProblem(Template version)
    {
        // Non-clauses are rejected first, so a template never reaches the position messages below.
        if (!version.IsClause && (version.PositionOf != null || version.Position != null))
        {
            return "only a clause can be a negotiating position of another";
        }

        if (!version.IsClause && version.NegotiationNotes != null)
        {
            return "only a clause carries negotiation notes";
        }

        // With neither field set the version is a plain clause, and notes alone are allowed on it.
        if (version.PositionOf == null && version.Position == null)
        {
            return null;
        }

        if (version.PositionOf == null)
        {
            return "it says it is a " + version.Position + " position but not of which clause";
        }

        if (version.Position == null)
        {
            return "it is a position of '" + version.PositionOf + "' but does not say which: "
                + string.Join(" or ", Known);
        }

        // Known holds only fallback and walkAway, so no version can claim "preferred". Being
        // preferred follows from having no PositionOf.
        if (!Known.Contains(version.Position))
        {
            return "'" + version.Position + "' is not a position: " + string.Join(" or ", Known);
        }

        if (!TemplateId.IsValid(version.PositionOf))
        {
            return "'" + version.PositionOf + "' is not a clause id";
        }

        // Only a direct self-reference is caught here. Longer chains need the library and are
        // caught by LibraryProblem.
        return version.PositionOf == version.Id ? "a clause cannot be a position of itself" : null;
    }

    /// <summary>
    /// Whether publishing a version as part of its library holds. Null when
    /// it does. A clause cannot be a position of another while it has
    /// positions of its own, nor of a clause that is itself a position; a
    /// family has one walk-away position; and a position's questions must
    /// agree with its preferred clause's, checked whichever of the two is
    /// offered.
    /// </summary>
    public static string? LibraryProblem(Template version, ITemplateLibrary library)
    {
        // Templates that are not clauses take no part in families, and VersionProblem already
        // rejects any position claim they make.
        if (!version.IsClause)
        {
            return null;
        }

        // A library entry under this clause's own id is left out, so a clause is never counted
        // among its own positions.
        var positions = PositionsOf(library, version.Id).Where(position => position.Id != version.Id).ToList();
        // Publishing a preferred clause rechecks every position already published against it,
        // because a change to its questions could break them. The first problem in PositionsOf
        // order is returned, or null when there are no positions.
        if (version.PositionOf == null)
        {
            return positions
                .Select(position => QuestionProblem(position, version))
                .FirstOrDefault(problem => problem != null);
        }

        // The preferred clause must already be in the library and must be a clause, so it has to
        // be published before its positions.
        var preferred = library.Find(version.PositionOf);
        if (preferred == null || !preferred.IsClause)
        {
            return "it is a position of clause '" + version.PositionOf
                + "', which the library does not offer; publish that clause first";
        }

        // Positions go one level deep only: a position must name the head, not another position.
        if (preferred.PositionOf != null)
        {
            return $"it is a position of '{version.PositionOf}', which is itself a position of "
                + $"'{preferred.PositionOf}'; name the preferred clause";
        }

        // A clause that has positions of its own and also became a position would make a two-level
        // chain, which the family rule forbids.
        if (positions.Count > 0)
        {
            return string.Join(", ", positions.Select(position => "'" + position.Id + "'"))
                + " " + (positions.Count == 1 ? "is a position" : "are positions")
                + " of this clause, so it cannot be a position of another";
        }

        // The walk-away check skips this clause's own id, so republishing the existing walk-away
        // does not clash with itself. Fallbacks have no such limit.
        if (version.Position == WalkAway)
        {
            var existing = PositionsOf(library, version.PositionOf)
                .FirstOrDefault(other => other.Id != version.Id && other.Position == WalkAway);
            if (existing != null)
            {
                return $"'{version.PositionOf}' already has a walk-away position, '{existing.Id}'; a family has one";
            }
        }

        // This is the same question check as for a preferred clause, run from the position's side.
        return QuestionProblem(version, preferred);
    }

    /// <summary>
    /// Whether retiring a clause would leave something dangling. Null when
    /// it does not: nothing is a position of it.
    /// </summary>
    public static string? RetireProblem(ITemplateLibrary library, string id)
    {
        var positions = PositionsOf(library, id).ToList();
        // Positions are named by Name here, where LibraryProblem names them by id. Every position
        // counts, fallback or walk-away.
        return positions is not { Count: > 0 }
            ? null
            : string.Join(", ", positions.Select(position => "'" + position.Name + "'"))
                + " " + (positions.Count == 1 ? "is a position" : "are positions")
                + " of this clause. Retire " + (positions.Count == 1 ? "it" : "them")
                + " first, or publish " + (positions.Count == 1 ? "it" : "them")
                + " as a position of another clause.";
    }

    /// <summary>
    /// The family a clause belongs to, or null when there is none: its
    /// preferred clause has no positions, or is missing, not a clause, or
    /// itself a position of another.
    /// </summary>
    public static ClauseFamily? FamilyOf(ITemplateLibrary library, Template clause)
    {
        // A position names the head of its family, and any other clause is looked up as a head
        // itself.
        var preferred = clause.PositionOf ?? clause.Id;
        var head = library.Find(preferred);
        // A head that is itself a position means a chain, and a chain belongs to no family.
        if (head == null || !head.IsClause || head.PositionOf != null)
        {
            return null;
        }

        var positions = PositionsOf(library, preferred).ToList();
        // A preferred clause with no positions has no family. A position always gets one, even
        // before it is in the library, when Positions comes back empty.
        return positions.Count == 0 && clause.PositionOf == null ? null : new ClauseFamily(head, positions);
    }

    /// <summary>
    /// What this clause is in a family. A clause that is not a position of
    /// another is the preferred one; a position that does not say which is a
    /// fallback.
    /// </summary>
    public static string PositionOfClause(Template clause) =>
        clause.PositionOf == null ? Preferred : clause.Position ?? Fallback;

    /// <summary>The member a clause contributes, for a family listing.</summary>
    public static ClausePositionMember Member(Template clause) =>
        new(clause.Id, clause.Name, clause.Version, PositionOfClause(clause), clause.NegotiationNotes);

    /// <summary>
    /// The family member a draft already holds instead of this clause, as an
    /// id: the first, by ordinal id, of the held clauses in the same family.
    /// Null when the draft holds the clause itself, or nothing of its family.
    /// </summary>
    public static string? HeldInPlaceOf(ITemplateLibrary library, string clauseId, IReadOnlyDictionary<string, int> held) =>
        held.ContainsKey(clauseId) ? null : FamilyId(library.Find(clauseId)) is { } family
            ? held
                .Where(pair => FamilyId(library.Find(pair.Key, pair.Value) ?? library.Find(pair.Key)) == family)
                .Select(pair => pair.Key)
                .Order(StringComparer.Ordinal)
                .FirstOrDefault()
            : null;

    /// <summary>
    /// The positions of a preferred clause, in a deterministic order: the
    /// walk-away last, then by name, then by id.
    /// </summary>
    public static IEnumerable<Template> PositionsOf(ITemplateLibrary library, string preferredId) =>
        library.Ids
            .Select(id => library.Find(id))
            .OfType<Template>()
            .Where(clause => clause.IsClause && clause.PositionOf == preferredId)
            .OrderBy(clause => clause.Position == WalkAway)
            .ThenBy(clause => clause.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(clause => clause.Id, StringComparer.Ordinal);

    /// <summary>
    /// This is the id a family is known by. A position gives its PositionOf and any other clause
    /// gives its own id, so a fallback with positionOf "indemnity" and the clause "indemnity" both
    /// give "indemnity". The result is null for a missing template or one that is not a clause.
    /// Whether the head exists is not checked here.
    /// </summary>
    private static string? FamilyId(Template? clause) =>
        clause is { IsClause: true } ? clause.PositionOf ?? clause.Id : null;

    /// <summary>
    /// Only the position's questions are checked, so the preferred clause may ask more questions
    /// that the position leaves out. The first disagreement found is returned.
    /// </summary>
    private static string? QuestionProblem(Template position, Template preferred)
    {
        foreach (var question in position.Fields)
        {
            var asked = preferred.Field(question.Id);
            if (asked == null)
            {
                return $"'{position.Id}' asks '{question.Id}', which its preferred clause '{preferred.Id}' does not; "
                    + "a position asks only its preferred clause's questions";
            }

            if (asked.Type != question.Type)
            {
                return $"'{position.Id}' asks '{question.Id}' as {question.Type} and '{preferred.Id}' as {asked.Type}; "
                    + "a family asks a question one way";
            }

            // Codes are sorted ordinally, so their order does not matter but repeats do. {"b","a"}
            // matches {"a","b"}, but {"a","a","b"} does not match {"a","b"}.
            var offered = question.Options.Select(option => option.Code).Order(StringComparer.Ordinal);
            var ofPreferred = asked.Options.Select(option => option.Code).Order(StringComparer.Ordinal);
            if (!offered.SequenceEqual(ofPreferred))
            {
                return $"'{position.Id}' offers {Codes(question)} for '{question.Id}' and '{preferred.Id}' "
                    + $"{Codes(asked)}; a family offers one set of choices";
            }
        }

        return null;
    }

    /// <summary>
    /// Codes are listed in the question's own order, not the sorted order they were compared in.
    /// </summary>
    private static string Codes(TemplateField question) =>
        question.Options.Count == 0
            ? "no choices"
            : string.Join(", ", question.Options.Select(option => option.Code));
}

/// <summary>
/// The keys of the settings Create reads, whether the person set them or the
/// firm did. A firm's value for one is read with
/// <see cref="ICreatePolicy.Pinned"/>.
/// </summary>
public static class CreateSettingKeys
{
    /// <summary>
    /// These strings are the keys that settings and pinned values are looked up by. Changing one
    /// changes which stored value is read.
    /// </summary>
    public const string TemplateLibrary = "templateLibrary";
    public const string Libraries = "libraries";
    public const string Filing = "filing";
    public const string OneDriveFallback = "filing.oneDrive";
    public const string DocIdStamp = "filing.docId";
    public const string DocIdFormat = "filing.docIdFormat";
    public const string DocIdPlacement = "filing.docIdPlacement";
    public const string DocIdStyle = "filing.docIdStyle";
    public const string DocIdOldStamps = "filing.docIdOldStamps";
    public const string DocIdOldStampFields = "filing.docIdOldStampFields";
    public const string MatterListSite = "matterList.site";
    public const string MatterListName = "matterList.list";
    public const string MatterSources = "matterSources";
    public const string Microsoft365Tenant = "microsoft365.tenant";
    public const string DirectorySource = "directory.source";
    public const string DirectoryServer = "directory.server";
    public const string DirectorySearchBase = "directory.searchBase";
    public const string DirectoryAdmissionAttribute = "directory.admissionAttribute";
    public const string Culture = "culture";
    public const string ErrorReports = "errorReports";
    public const string UsageStatistics = "usageStatistics";
    public const string DocumentAnswers = "documentAnswers";
    public const string FirmLogFolder = "firmLog.folder";
    public const string FirmLogMatters = "firmLog.matters";
    public const string FourEyes = "fourEyes";
    public const string Seats = "seats";
    public const string FilingName = "filing.name";
    public const string LicenceTrialUrl = "licence.trialUrl";
    public const string LicenceBuyUrl = "licence.buyUrl";
    public const string FilingLawyersChoose = "filing.lawyersChoose";
    /// <summary>
    /// This key does not share the "filing." prefix that the other filing keys use.
    /// </summary>
    public const string FilingFolder = "documentsFolder";

    /// <summary>Where the person or the firm chooses to have saved documents filed.</summary>
    public static string? FilingTarget(ICreateSettings settings) => settings.Get(Filing)
        ?? (string.IsNullOrWhiteSpace(settings.Get(FilingFolder)) ? null : "folder");

    /// <summary>
    /// Whether the firm published the document stamp as the person's choice,
    /// rather than as its answer.
    /// </summary>
    public static bool LawyersChooseFiling(FirmSettingsDocument? firm) =>
        firm?.Settings.TryGetValue(FilingLawyersChoose, out var published) == true
        && string.Equals(published, "on", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether a seats setting says one-seat working.</summary>
    public static bool IsOneSeat(string? seats) =>
        string.Equals(seats?.Trim(), "one", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether the firm's seats setting says one-seat working. Only the
    /// firm's value counts, not the person's.
    /// </summary>
    public static bool IsOneSeat(this ICreateSettings settings) =>
        settings.SourceOf(Seats) == SettingSource.Firm && IsOneSeat(settings.Get(Seats));

    /// <summary>
    /// Pinned switches are reported in this form, which IsOn reads back: "off" is off and anything
    /// else is on.
    /// </summary>
    public static string OnOff(bool on) => on ? "on" : "off";

    /// <summary>Whether a setting is on: anything but "off" counts as on.</summary>
    public static bool IsOn(this ICreateSettings settings, string key) => settings.Get(key) != "off";

    /// <summary>The policy behind each of the named text settings.</summary>
    internal static readonly IReadOnlyDictionary<string, StringSetting> ByName =
        new Dictionary<string, StringSetting>(StringComparer.Ordinal)
        {
            [TemplateLibrary] = CreateLibraryPolicy.TemplateLibrary,
            [Libraries] = CreateLibraryPolicy.Libraries,
            [Filing] = CreateFilingPolicy.Target,
            [MatterListSite] = CreateMattersPolicy.ListSite,
            [MatterListName] = CreateMattersPolicy.ListName,
            [MatterSources] = CreateMattersPolicy.Sources,
            [DirectorySource] = CreateDirectoryPolicy.Source,
            [DirectoryServer] = CreateDirectoryPolicy.Server,
            [DirectorySearchBase] = CreateDirectoryPolicy.SearchBase,
            [DirectoryAdmissionAttribute] = CreateDirectoryPolicy.AdmissionAttribute,
            [FirmLogFolder] = CreateLogPolicy.Folder,
            [DocIdFormat] = CreateFilingPolicy.DocIdFormat,
            [DocIdPlacement] = CreateFilingPolicy.DocIdPlacement,
            [DocIdStyle] = CreateFilingPolicy.DocIdStyle,
            [DocIdOldStamps] = CreateFilingPolicy.DocIdOldStamps,
            [DocIdOldStampFields] = CreateFilingPolicy.DocIdOldStampFields,
        };
}

internal static class CreateLibraryPolicy
{
    private static readonly SettingsNamespace Settings = new("Create\\Library");

    /// <summary>
    /// The empty default means unset. Pinned reports a text setting only when the firm's value is
    /// non-empty.
    /// </summary>
    [ManagedPolicy(
        PolicyName = "TemplateLibrary",
        DisplayNameKey = "TemplateLibrary",
        ExplainTextKey = "TemplateLibrary_Explain",
        PresentationLabelKey = "TemplateLibrary_Label",
        SupportedOn = "WellaNor_1_1",
        PolicyClass = PolicyClass.Machine)]
    public static readonly StringSetting TemplateLibrary =
        Settings.LoadString("TemplateLibrary", "", TierScope.Local);

    [ManagedPolicy(
        PolicyName = "TemplateLibraries",
        DisplayNameKey = "TemplateLibraries",
        ExplainTextKey = "TemplateLibraries_Explain",
        PresentationLabelKey = "TemplateLibraries_Label",
        SupportedOn = "WellaNor_1_1_7",
        PolicyClass = PolicyClass.Machine,
        IsLargeText = true)]
    public static readonly StringSetting Libraries =
        Settings.LoadString("Libraries", "", TierScope.Local);
}

internal static class CreateMattersPolicy
{
    private static readonly SettingsNamespace Settings = new("Create\\Matters");

    [ManagedPolicy(
        PolicyName = "MatterListSite",
        DisplayNameKey = "MatterListSite",
        ExplainTextKey = "MatterListSite_Explain",
        PresentationLabelKey = "MatterListSite_Label",
        SupportedOn = "WellaNor_1_1",
        PolicyClass = PolicyClass.Machine)]
    public static readonly StringSetting ListSite = Settings.LoadString("ListSite", "", TierScope.Local);

    [ManagedPolicy(
        PolicyName = "MatterListName",
        DisplayNameKey = "MatterListName",
        ExplainTextKey = "MatterListName_Explain",
        PresentationLabelKey = "MatterListName_Label",
        SupportedOn = "WellaNor_1_1",
        PolicyClass = PolicyClass.Machine)]
    public static readonly StringSetting ListName = Settings.LoadString("ListName", "", TierScope.Local);

    [ManagedPolicy(
        PolicyName = "MatterSources",
        DisplayNameKey = "MatterSources",
        ExplainTextKey = "MatterSources_Explain",
        PresentationLabelKey = "MatterSources_Label",
        SupportedOn = "WellaNor_1_1_7",
        PolicyClass = PolicyClass.Machine,
        IsLargeText = true)]
    public static readonly StringSetting Sources =
        Settings.LoadString("Sources", "", TierScope.Local);
}

internal static class CreateDirectoryPolicy
{
    private static readonly SettingsNamespace Settings = new("Create\\Directory");

    [ManagedPolicy(
        PolicyName = "DirectorySource",
        DisplayNameKey = "DirectorySource",
        ExplainTextKey = "DirectorySource_Explain",
        PresentationLabelKey = "DirectorySource_Label",
        SupportedOn = "WellaNor_1_1",
        PolicyClass = PolicyClass.Machine)]
    public static readonly StringSetting Source = Settings.LoadString("Source", "", TierScope.Local);

    [ManagedPolicy(
        PolicyName = "DirectoryServer",
        DisplayNameKey = "DirectoryServer",
        ExplainTextKey = "DirectoryServer_Explain",
        PresentationLabelKey = "DirectoryServer_Label",
        SupportedOn = "WellaNor_1_1",
        PolicyClass = PolicyClass.Machine)]
    public static readonly StringSetting Server = Settings.LoadString("Server", "", TierScope.Local);

    [ManagedPolicy(
        PolicyName = "DirectorySearchBase",
        DisplayNameKey = "DirectorySearchBase",
        ExplainTextKey = "DirectorySearchBase_Explain",
        PresentationLabelKey = "DirectorySearchBase_Label",
        SupportedOn = "WellaNor_1_1",
        PolicyClass = PolicyClass.Machine)]
    public static readonly StringSetting SearchBase =
        Settings.LoadString("SearchBase", "", TierScope.Local);

    [ManagedPolicy(
        PolicyName = "DirectoryAdmissionAttribute",
        DisplayNameKey = "DirectoryAdmissionAttribute",
        ExplainTextKey = "DirectoryAdmissionAttribute_Explain",
        PresentationLabelKey = "DirectoryAdmissionAttribute_Label",
        SupportedOn = "WellaNor_1_1",
        PolicyClass = PolicyClass.Machine)]
    public static readonly StringSetting AdmissionAttribute =
        Settings.LoadString("AdmissionAttribute", "", TierScope.Local);
}
