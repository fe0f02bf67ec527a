/*
 * Serves the clause library endpoints: listing and searching clauses, placing one as a Word
 * content control, comparing versions or positions, reporting placed clauses that have moved on,
 * and matching paragraphs. Most actions call Document first, which points the instance fields
 * _templates and _own at the requested library, so every later lookup in that request reads from
 * it. List and Match skip that step and work across the catalogue's members. Clause text is always
 * produced the same way: AssembledDocument fills a clause with the answers and the host template,
 * and the body blocks are read back. Any ComparisonUnavailableException from a comparison becomes
 * a 409.
 */
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Sources;
using Lornetec.HttpListener.Create.Telemetry;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Lornetec.HttpListener.Create.Controllers;

/// <summary>
/// The clause library: listing and searching clauses, placing one into a
/// document, comparing versions and positions, and checking or matching a
/// document's text against the library. Every action that names a library
/// resolves it first (<see cref="Document"/>) and answers against that
/// library rather than the whole catalogue.
/// </summary>
[ApiController]
[Route("create/v1/clauses")]
public sealed class ClausesController : ControllerBase
{
    /// <summary>
    /// Values of List's kind filter; any other value, or none, leaves the list unfiltered by
    /// fields.
    /// </summary>
    public const string StandardKind  = "standard";
    public const string QuestionsKind = "questions";

    /// <summary>
    /// Shared across all members; used for member lookups, scopes and cross-library finds.
    /// </summary>
    private readonly TemplateCatalogue _catalogue;
    private readonly CreateHostContext _host;

    /// <summary>
    /// Which library this request is about — the primary's unless an action
    /// points it at a document's library (Document).
    /// </summary>
    private ITemplateLibrary _templates;

    /// <summary>
    /// The same library, read only — where a host template is looked up.
    /// </summary>
    private ITemplateLibrary _own;

    /// <summary>
    /// Until Document runs, _templates is the primary member's clause view and _own is the
    /// catalogue itself. ASP.NET Core builds a new controller for each request, so changes Document
    /// makes last only for that request.
    /// </summary>
    public ClausesController(TemplateCatalogue catalogue, CreateHostContext host)
    {
        _catalogue = catalogue;
        _host      = host;
        _templates = catalogue.In(catalogue.Primary, clauses: true);
        _own       = catalogue;
    }

    /// <summary>
    /// Point this request at a document's library. Returns a conflict when the
    /// id is not one the catalogue knows, null otherwise.
    /// </summary>
    private ConflictObjectResult Document(string? libraryId)
    {
        // A null member means the id is not one the catalogue knows; the conflict body comes from
        // DocumentsController.LibraryNotHere.
        TemplateCatalogue.Member? member = _catalogue.ForDocument(libraryId);
        if (member is null)
            return Conflict(DocumentsController.LibraryNotHere(_catalogue, libraryId,
                _host.Settings));

        // Both fields are replaced together, one with the clause view and one with the non-clause
        // view, so clause and host-template lookups read from the same member.
        _templates = _catalogue.In(member, clauses: true);
        _own       = _catalogue.In(member, clauses: false);
        // Null tells callers to go on; they test the result with "is { } notFound" and return it
        // if set.
        return null;
    }

    /// <summary>
    /// Does not call Document, so it lists what the whole catalogue offers, not one document's
    /// library.
    /// </summary>
    [HttpGet]
    [ProducesResponseType(typeof(PaneClauseList), StatusCodes.Status200OK)]
    public IActionResult List(
        [FromQuery] string?  query,
        [FromQuery] string?  category,
        [FromQuery] string?  kind,
        [FromQuery] int?     limit,
        [FromQuery] string?  tag = null)
    {
        // Only offered templates flagged as clauses take part.
        List<Template> offered = _catalogue.Offered().Where(template => template.IsClause).ToList();

        // Which family of positions each clause belongs to; a family is listed
        // once, under its preferred member.
        Dictionary<string, ClauseFamily?> families = offered.ToDictionary(clause => clause.Key,
            clause => ClausePositions.FamilyOf(_catalogue.ScopeOf(clause), clause),
            StringComparer.Ordinal);
        // A clause with no family is kept; a family member is kept only if it is the family's
        // preferred one. With preferred A and alternates B and C, only A is listed, and B and C
        // show up in A's Positions.
        List<Template> entries = offered.Where(clause =>
            families[clause.Key] is not { } family || family.Preferred.Id == clause.Id).ToList();

        // Category counts are taken from entries before the category, tag and kind filters, so the
        // counts stay the same whatever the caller filters on. The query is lazy and is run at the
        // ToList further down.
        IEnumerable<CategoryCount> categories = entries
            .GroupBy(clause => clause.Category, StringComparer.Ordinal)
            .Select(group => new CategoryCount(group.Key, group.Count()));

        // An empty or missing category keeps every category.
        IEnumerable<Template> observed = entries;
        if (!string.IsNullOrEmpty(category))
            observed = observed.Where(clause => clause.Category == category);
        observed = observed.Where(clause => TemplateTags.Has(clause, tag));
        observed = kind switch
        {
            // Standard clauses are the ones with nothing to ask.
            StandardKind  => observed.Where(clause => clause.Fields.Count == 0),
            QuestionsKind => observed.Where(clause => clause.Fields.Count > 0),
            _             => observed,
        };

        // An empty query sorts by name, ignoring case. Otherwise ranking weighs the name 3,
        // description, tags and category 2, and wording, positions wording and library name 1.
        // Including positions wording lets a listed preferred clause be found by the text of its
        // alternates.
        SearchQuery request = SearchQuery.Parse(query);
        IEnumerable<Template> ordered = request.IsEmpty
            ? observed.OrderBy(clause => clause.Name, StringComparer.CurrentCultureIgnoreCase)
            : request.Rank(observed, clause => new SearchFields(
                new(SearchText.Of(clause.Name),        3, SearchFieldKind.Words),
                new(SearchText.Of(clause.Description), 2, SearchFieldKind.Words),
                new(SearchText.Of(ClauseOverviews.Wording(clause)), 1, SearchFieldKind.Words),
                new(SearchText.Of(PositionsWording(families[clause.Key])), 1, SearchFieldKind.Words),
                new(SearchText.Of(LibraryOf(clause)),  1, SearchFieldKind.Words),
                new(SearchText.Of(string.Join(' ', clause.Tags)), 2, SearchFieldKind.Words),
                new(SearchText.Of(clause.Category), 2, SearchFieldKind.Words)));

        // Materialised once, so the count and the Take below use the same results.
        List<Template> matches = ordered.ToList();

        // How many matches the limit left out.
        int morePublished = limit is { } cap and > 0 ? Math.Max(0, matches.Count - cap) : 0;

        // A missing, zero or negative limit returns every match and morePublished 0. With 25
        // matches and limit 10, ten are returned and morePublished is 15.
        IEnumerable<Template> chosen = limit is { } count and > 0
            ? matches.Take(count)
            : matches;

        // Position is set only for family members. Positions repeats the clause shape for each of
        // the family's positions, so the pane can show alternates without a second request.
        // Library is null when the catalogue holds one library.
        List<PaneClause> list = chosen.Select(clause => new PaneClause(
            Id:             clause.Key,
            Library:        LibraryOf(clause),
            Name:           clause.Name,
            Description:    clause.Description,
            Version:        clause.Version,
            Category:       clause.Category,
            Fields:         clause.Fields.Select(field => field.Label).ToArray(),
            Text:           Wording(clause),
            VersionNote:    clause.Published?.Notes,
            MustUpdate:     clause.MustUpdate?.Reason,
            Terms:          clause.Terms is { Count: > 0 },
            Tags:           clause.Tags,
            Position:       families[clause.Key] is null ? null : ClausePositions.PositionOfClause(clause),
            NegotiationNotes: clause.NegotiationNotes,
            Positions: families[clause.Key] is { } family ? family.Positions.Select(position => new PaneClausePosition(
                Id:             position.Key,
                Name:           position.Name,
                Description:    position.Description,
                Version:        position.Version,
                Category:       position.Category,
                Fields:         position.Fields.Select(field => field.Label).ToArray(),
                Text:           Wording(position),
                VersionNote:    position.Published?.Notes,
                MustUpdate:     position.MustUpdate?.Reason,
                Terms:          position.Terms is { Count: > 0 },
                Tags:           position.Tags,
                Position:       ClausePositions.PositionOfClause(position),
                NegotiationNotes: position.NegotiationNotes)).ToArray() : null)).ToList();

        List<CategoryCount> categoryCounts = categories.ToList();
        // Tag counts, like category counts, come from the unfiltered entries.
        List<TagCount> tagCounts = TemplateTags.Counted(entries).Select(entry => new TagCount(entry.Tag, entry.Count)).ToList();

        return Ok(new PaneClauseList(list, categoryCounts, tagCounts, morePublished));
    }

    [HttpPost("{clauseId}/placed")]
    [ProducesResponseType(typeof(PlacedClause), StatusCodes.Status200OK)]
    public IActionResult Placed(string clauseId, ClauseAtCursorRequest request)
    {
        // Resolve the document's library first; every lookup below depends on it.
        if (Document(request.LibraryId) is { } notFound)
            return notFound;

        // A clause found by search or generation, or an id that names its
        // library, is looked up across the whole catalogue.
        bool byLineage  = request.From is "search" or "generated";
        // Any '@' in the id sends the lookup to the whole catalogue. Otherwise the requested
        // version is tried in the document's library, then its live entry.
        bool pointedAt  = byLineage || clauseId.Contains('@', StringComparison.Ordinal);
        Template? clause = !pointedAt
                ? (request.ClauseVersion is { } version ? _templates.Find(clauseId, version) : null)
                  ?? _templates.Find(clauseId)
                : _catalogue.Find(clauseId);

        // A missing template and a template that is not a clause both give the same 404.
        if (clause is not { IsClause: true })
            return NotFound(new CreateError
            {
                Code    = "templateNotFound",
                Message = $"No clause '{clauseId}' is published to {_catalogue.Root}.",
            });

        // If the document's own library holds a clause under this id from another member, placing
        // the foreign one would leave two clauses sharing one id in the document. For example, a
        // clause found by search in a second library, when the document's library has its own
        // clause of that id, is refused.
        if (_own.Find(clause.Id) is { IsClause: true } owned
            && _catalogue.MemberOf(owned) != _catalogue.MemberOf(clause))
        {
            return Conflict(new CreateError
            {
                Code    = "clauseClash",
                Message = $"This document's library has its own clause '{owned.Name}' under the same id, so {clause.Name} from {_catalogue.MemberOf(clause).Name} cannot go into it. Put in the library's own, or copy the wording.",
            });
        }

        // The host template comes from _own, so it belongs to the document's library.
        Dictionary<string, string> answers = AnswersOf(request.Answers);
        Template? host = HostOf(request.TemplateId, request.TemplateVersion);

        // Questions answered neither by the request nor by the host template
        // take the host's clause default, else the field's own default.
        List<AnswerDto> defaults = clause.Fields
            .Where(field => string.IsNullOrWhiteSpace(answers.GetValueOrDefault(field.Id))
                         && host?.ClauseAnswers?.ContainsKey(field.Id) is not true)
            .Select(field => new AnswerDto { FieldId = field.Id,
                                             Value   = host?.ClauseDefaults?.GetValueOrDefault(field.Id)
                                                       ?? field.Default ?? string.Empty,
                                             Source  = "default" })
            .Where(answer => answer.Value.Length > 0)
            .ToList();
        // Defaults with empty values were dropped above, so they never overwrite an answer with an
        // empty string.
        foreach (AnswerDto answer in defaults)
            answers[answer.FieldId] = answer.Value;

        // Logic is scoped to the clause's own member, which can differ from the document's library
        // when the clause was found across the catalogue.
        LogicSources logic = new(_catalogue.ScopeOf(clause));
        // The assembled document is disposed at the end of the action, after RegionOoxml.Block has
        // read it.
        using var built = AssembledDocument.Open(clause, answers, logic, host);
        Body body = built.Document.MainDocumentPart!.Document!.Body!;
        // The clause body is wrapped in a block content control with the clause name as alias, id
        // and version in the tag, and a random positive id. The blocks are deep-cloned because the
        // originals are removed from the same body just below.
        var region = new SdtBlock(
            new SdtProperties(
                new SdtAlias     { Val = clause.Name },
                new Tag          { Val = ClauseTag.Of(clause.Id, clause.Version) },
                new SdtId        { Val = Random.Shared.Next(1, int.MaxValue) }),
            new SdtContentBlock(ClauseBlocks.Body(built.Document).Select(block => block.CloneNode(true)).ToArray()));

        // Everything except section properties is removed, and ToList is needed because elements
        // are removed while they are listed. After the prepend the body holds only the region and
        // the section properties.
        foreach (OpenXmlElement element in body.ChildElements.Where(element => element is not SectionProperties).ToList())
            element.Remove();

        body.PrependChild(region);

        // The clause id appears both in the logic path and as the plain id, together with the kind
        // "clause" and the version placed.
        var placed = new PlacedRegion(
            LogicPath.Clause(clause.Id), clause.Id,
            null, null,
            LogicPath.Clause(clause.Id), "clause", clause.Id, clause.Version);

        // Only requests that say where the clause came from are logged. "swap" is recorded as
        // clauseSwapped and any other value as clausePlaced; the library name is recorded only
        // when the catalogue holds several.
        if (request.From is not null)
        {
            _host.FirmLog.Record(new FirmLogEntry(
                request.From == "swap" ? "clauseSwapped" : "clausePlaced",
                "clause",
                clause.Id,
                clause.Version)
            {
                DocumentId = request.DocumentId,
                MatterId   = request.MatterId,
                Library    = !_catalogue.Several ? null : _catalogue.MemberOf(clause).Name,
            });
        }

        // Unanswered lists the label of every field except conditional paragraphs, including
        // fields that were filled from defaults; Defaulted says which of them were.
        return Ok(new PlacedClause(
            ClauseId:        clause.Id,
            Version:         clause.Version,
            Name:            clause.Name,
            Ooxml:           RegionOoxml.Block(built, placed),
            Unanswered:      clause.Fields.Where(field => field.Type != "conditionalParagraph").Select(field => field.Label).ToArray(),
            Defaulted:       defaults));
    }

    /// <summary>
    /// Which of the placed clauses have moved on in the library since they
    /// went in.
    /// </summary>
    [HttpPost("updates")]
    [ProducesResponseType(typeof(ClauseUpdates), StatusCodes.Status200OK)]
    public IActionResult Updates(ClauseUpdatesRequest request)
    {
        // Detection runs against the document's library, as set by Document.
        if (Document(request.LibraryId) is { } notFound)
            return notFound;
        return Ok(new ClauseUpdates(
            RefillStructure.Updates(request.Clauses, _templates)));
    }

    /// <summary>
    /// A redline of one clause version against another version, another
    /// position of the same clause, or the text held in the document.
    /// </summary>
    [HttpPost("{clauseId}/compare")]
    [ProducesResponseType(typeof(ClauseCompared), StatusCodes.Status200OK)]
    public IActionResult Compare(string clauseId, ClauseCompareRequest request)
    {
        // All lookups below use the document's library.
        if (Document(request.LibraryId) is { } notFound)
            return notFound;

        // The base side is the requested From version, else the live entry. The other side is
        // nothing when document text is given, then the Other clause, then the To version, else
        // the live entry.
        Template? one   = request.From is not null ? _templates.Find(clauseId, request.From.Value)
                                                    : _templates.Find(clauseId);
        Template? other = request.Text is not null ? null
                        : request.Other is not null ? _templates.Find(request.Other)
                                                    : request.To is not null ? _templates.Find(clauseId, request.To.Value)
                                                                             : _templates.Find(clauseId);
        // When the base clause was found, the failure is on the other side, so the message names
        // Other if given, else the clause id.
        if (one is not { IsClause: true } || (request.Text is null && other is not { IsClause: true }))
            return NotFound(new CreateError
            {
                Code    = "templateVersionNotFound",
                Message = $"This computer does not have that version of clause '{(one?.IsClause == true ? request.Other ?? clauseId : clauseId)}'.",
            });

        // A position belongs to its own clause — another clause is not one.
        if (request.Text is null && request.Other is not null && !SameFamily(one, other!))
        {
            // 400 rather than 404: the other clause exists but is in another library or family.
            return BadRequest(new CreateError
            {
                Code    = "notAPosition",
                Message = $"'{other!.Id}' is not a position of the same clause as '{clauseId}'.",
            });
        }

        Dictionary<string, string> answers = AnswersOf(request.Answers);
        Template? host = HostOf(request.TemplateId, request.TemplateVersion);

        try
        {
            // Both sides are filled with the same answers and host template, so the redline shows
            // wording differences, not answer differences. Held text is shaped by
            // ClauseText.AsHeld, with the filled clause as reference, before it is compared.
            string filled = Filled(one, answers, host);
            var result = ClauseRedline.Compare(filled,
                request.Text is not null ? ClauseText.AsHeld(request.Text, filled) : Filled(other!, answers, host));
            // Against tells the pane which kind of comparison ran; To is null when the comparison
            // is against the document.
            return Ok(new ClauseCompared(
                ClauseId:      clauseId,
                Name:          one.Name,
                From:          one.Version,
                To:            other?.Version,
                Against:       request.Text is not null ? "document" : request.Other is not null ? "clause" : "version",
                OtherClauseId: request.Other is not null ? other?.Id   : null,
                OtherName:     request.Other is not null ? other?.Name : null,
                Changes:       result.Changes,
                Summary:       result.Summary,
                Segments:      result.Segments));
        }
        catch (ComparisonUnavailableException failed)
        {
            // Shown when comparison cannot run; the message tells the user to reinstall.
            return Conflict(new CreateError
            {
                Code    = "compareUnavailable",
                Message = failed.Message + " Reinstall Lornetec Create to restore it.",
            });
        }
    }

    /// <summary>
    /// The positions held for each of the requested clauses.
    /// </summary>
    [HttpPost("positions")]
    [ProducesResponseType(typeof(HeldPositions), StatusCodes.Status200OK)]
    public IActionResult Positions(ClausePositionsRequest request)
    {
        // Positions are looked up in the document's library.
        if (Document(request.LibraryId) is { } notFound)
            return notFound;
        // The playbook is null when there is no host template or no playbook for it; positions are
        // then returned without verdicts.
        Func<string, PlaybookVerdict?> playbook = PlaybookOf(HostOf(request.TemplateId, request.TemplateVersion),
            AnswersOf(request.Answers));
        return Ok(new HeldPositions(PositionsOf(request, playbook).ToList()));
    }

    /// <summary>
    /// A clause with no positions answers nothing. Each position carries its
    /// playbook verdict where there is one.
    /// </summary>
    private IEnumerable<HeldPosition> PositionsOf(ClausePositionsRequest request, Func<string, PlaybookVerdict?>? playbook) =>
        request.Clauses
            .Select(pair => (pair.Key, pair.Value, Clause: _templates.Find(pair.Key, pair.Value) ?? _templates.Find(pair.Key)))
            .Where(entry => entry.Clause is { IsClause: true })
            .Select(entry => (entry.Key, entry.Value, entry.Clause, Family: ClausePositions.FamilyOf(_catalogue.ScopeOf(entry.Clause!), entry.Clause!)))
            .Where(entry => entry.Family is not null)
            .Select(entry => new HeldPosition(
                entry.Key,
                entry.Value,
                entry.Clause!.Name,
                ClausePositions.PositionOfClause(entry.Clause),
                entry.Clause.NegotiationNotes,
                new ClauseRef(entry.Family!.Preferred.Id, entry.Family.Preferred.Name),
                entry.Family.Members.Select(member => new PositionMember(
                    ClauseId: member.Id,
                    Name:     member.Name,
                    Version:  member.Version,
                    Position: ClausePositions.PositionOfClause(member),
                    NegotiationNotes: member.NegotiationNotes,
                    Playbook: playbook?.Invoke(member.Id))).ToList(),
                playbook?.Invoke(entry.Key)));

    /// <summary>
    /// What has gone stale, been edited or left the library since each placed
    /// clause went in.
    /// </summary>
    [HttpPost("check")]
    [ProducesResponseType(typeof(ClauseCheckReport), StatusCodes.Status200OK)]
    public IActionResult Check(ClauseCheckRequest request)
    {
        // The timer starts after the library is resolved, so a failed lookup is not measured.
        if (Document(request.LibraryId) is { } notFound)
            return notFound;

        // Elapsed time goes into the telemetry event once the check is done.
        TelemetryTimer timed = TelemetryTimer.Start();
        Dictionary<string, string> answers = AnswersOf(request.Answers);
        Template? host = HostOf(request.TemplateId, request.TemplateVersion);
        ClauseCheckReport report;
        try
        {
            // ClauseCheck gets the clauses as held, the document's library, a filler that applies
            // this document's answers, and the playbook, which may be null.
            report = ClauseCheck.Run(request.Clauses, _templates,
                // Each library clause as the document's answers fill it.
                clause => Filled(clause, answers, host), PlaybookOf(host, answers));
        }
        catch (ComparisonUnavailableException failed)
        {
            return Conflict(new CreateError
            {
                Code    = "compareUnavailable",
                Message = failed.Message + " Reinstall Lornetec Create to restore it.",
            });
        }

        // Only counts, whether a template id was sent, and the time taken are tracked, not clause
        // ids or text.
        _host.Telemetry.Track(TelemetryEvent.Of("Clauses.Checked",
            ("clauses",         report.Counts.Clauses),
            ("unchanged",       report.Counts.Unchanged),
            ("edited",          report.Counts.Edited),
            ("outOfDate",       report.Counts.OutOfDate),
            ("notInLibrary",    report.Counts.NotInLibrary),
            ("notApproved",     report.Counts.NotApproved),
            ("createDocument",  request.TemplateId is not null),
            ("ms",              timed.Elapsed)));

        return Ok(report);
    }

    /// <summary>
    /// One place for the wording used in both search and responses.
    /// </summary>
    private static string Wording(Template clause) => ClauseOverviews.Wording(clause);

    /// <summary>
    /// Each position contributes its name and wording, joined by newlines; a clause with no family
    /// contributes empty text to the search.
    /// </summary>
    private static string PositionsWording(ClauseFamily? family) =>
        family is null ? string.Empty
                       : string.Join('\n', family.Positions.SelectMany(position =>
                             new[] { position.Name, Wording(position) }));

    /// <summary>
    /// Whether both clauses are in the same library and members of one
    /// clause family.
    /// </summary>
    private bool SameFamily(Template one, Template other) =>
        _catalogue.MemberOf(one) == _catalogue.MemberOf(other)
        && ClausePositions.FamilyOf(_catalogue.ScopeOf(one), one) is { } family
        && family.Members.Any(member => member.Id == other.Id)
        && family.Members.Any(member => member.Id == one.Id);

    /// <summary>
    /// A clause's text as the document's answers make it.
    /// </summary>
    private string Filled(Template clause, IReadOnlyDictionary<string, string> answers, Template? host)
    {
        // Assembled with the clause's own member scope; only the body text is kept, and the
        // document is disposed before returning.
        using var built = AssembledDocument.Open(clause, answers,
            new LogicSources(_catalogue.ScopeOf(clause)), host);
        return ClauseText.Of(ClauseBlocks.Body(built.Document));
    }

    /// <summary>
    /// The name of the clause's library, or null when the catalogue holds only
    /// one library.
    /// </summary>
    private string LibraryOf(Template clause) => !_catalogue.Several ? null
                                                                     : _catalogue.MemberOf(clause).Name;

    /// <summary>One answer per field; the last one given wins.</summary>
    private static Dictionary<string, string> AnswersOf(IReadOnlyList<AnswerDto> answers) =>
        answers.GroupBy(answer => answer.FieldId)
               .ToDictionary(group => group.Key, group => group.Last().Value);

    /// <summary>
    /// The verdict for a clause id under a document's playbook — or null when
    /// there is no host template or no playbook for it. Verdicts read against
    /// the document's own answers.
    /// </summary>
    private Func<string, PlaybookVerdict?>? PlaybookOf(Template? host, IReadOnlyDictionary<string, string> answers)
    {
        // The firm's settings may hold no playbooks, which leads to the same null as a missing
        // host template.
        if (host is null || Playbooks.For(_host.Settings.Firm?.Playbooks, host.Id, _templates) is not { } playbook)
            return null;
        // The answer scope is built once from the host and the questions its answers make asked,
        // then reused for each clause id the returned function is called with.
        AnswerScope scope = new(host, Conditions.Asked(host, answers));
        return clauseId => Playbooks.Verdict(playbook, _templates, clauseId, scope);
    }

    /// <summary>
    /// The document's own template — the requested version if given and held,
    /// else the live entry; null when no id is given or the library does not
    /// hold it.
    /// </summary>
    private Template? HostOf(string? templateId, int? templateVersion)
    {
        // With no template id, no host template is used for filling, defaults or playbooks.
        if (templateId is not { } id)
            return null;

        // A requested version that is not held falls back to the live entry instead of failing.
        return (templateVersion is { } version ? _own.Find(id, version) : null)
            ?? _own.Find(id);
    }

    /// <summary>
    /// Which library clause, if any, each of a document's paragraphs matches,
    /// across every library in the catalogue.
    /// </summary>
    [HttpPost("match")]
    [ProducesResponseType(typeof(ParagraphMatchReport), StatusCodes.Status200OK)]
    public IActionResult Match(ParagraphMatchRequest request)
    {
        // Does not call Document; every member of the catalogue is searched, whatever library the
        // document is in.
        TelemetryTimer timed = TelemetryTimer.Start();
        ParagraphMatchReport report;
        try
        {
            // Each member gives its non-clause view, a key that is null for the primary member and
            // the member key otherwise, and an index built from that view for this request.
            report = ParagraphMatch.Run(request.Candidates,
                _catalogue.Members.Select(member =>
                {
                    ITemplateLibrary library = _catalogue.In(member, clauses: false);
                    // Leaving the primary member's key null lets matches from the primary library
                    // show no library key.
                    return (library, member.Primary ? null : member.Key, ParagraphMatch.IndexOf(library));
                }).ToList());
        }
        catch (ComparisonUnavailableException failed)
        {
            return Conflict(new CreateError
            {
                Code    = "compareUnavailable",
                Message = failed.Message + " Reinstall Lornetec Create to restore it.",
            });
        }

        // More records how many matches the report left out, alongside the counts of each outcome
        // and the time taken.
        _host.Telemetry.Track(TelemetryEvent.Of("Paragraphs.Matched",
            ("candidates",   report.Counts.Candidates),
            ("unchanged",    report.Counts.Unchanged),
            ("edited",       report.Counts.Edited),
            ("different",    report.Counts.Different),
            ("outOfDate",    report.Counts.OutOfDate),
            ("notInLibrary", report.Counts.NotInLibrary),
            ("positions",    report.Counts.Positions),
            ("more",         report.More),
            ("ms",           timed.Elapsed)));

        return Ok(report);
    }
}
