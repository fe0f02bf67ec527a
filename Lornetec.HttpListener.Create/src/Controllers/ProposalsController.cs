using System.Linq;

using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Sources;
using Lornetec.HttpListener.Create.Telemetry;

using Microsoft.AspNetCore.Mvc;

namespace Lornetec.HttpListener.Create.Controllers;

/// <summary>
/// Clauses taken from documents.
/// </summary>
/// <remarks>
/// Create writes a clause as a proposal, never as a template. The proposal goes to the library
/// where the firm's clauses live.
/// </remarks>
[ApiController]
[Route("create/v1/proposals")]
public sealed class ProposalsController(
    TemplateCatalogue catalogue, CreateHostContext host, CreateSystems systems) : ControllerBase
{
    private readonly TemplateCatalogue catalogue = catalogue;
    private readonly CreateHostContext   host    = host;
    private readonly CreateSystems       systems = systems;

    /// <summary>
    /// Up to this many words, a whole clause. A selection with more is refused.
    /// </summary>
    public const int MaxWords = 5000;

    // How much of the wording a preview shows.
    private const int PreviewLength = 600;

    /// <summary>
    /// Whether this firm takes clauses from documents at all, and whether the library will take them.
    /// </summary>
    /// <param name="check">
    /// Whether to ask the library, too, if it will take them.
    /// </param>
    [HttpGet]
    [ProducesResponseType<ProposalsStatus>(StatusCodes.Status200OK)]
    public async Task<ActionResult<ProposalsStatus>> Status([FromQuery] bool check = false)
    {
        // Missing firm settings count as off.
        var on = host.Settings.Firm?.ProposalsOn ?? false;

        string? refusal = null;
        if (on && check)
        {
            // With no library configured, Refusal stays null, so a null Refusal does not mean the
            // library accepts.
            var library = systems.Publisher;
            if (library is not null)
                refusal = await LibraryProposals.RefusalAsync(library, HttpContext.RequestAborted)
                                                .ConfigureAwait(false);
        }

        return Ok(new ProposalsStatus(On: on, Refusal: refusal));
    }

    /// <summary>
    /// A wording as the Panel read it: what it is, and what it is nearest already.
    /// </summary>
    /// <remarks>
    /// A dry reading that writes nothing. The Word text is not echoed back: only a preview, a
    /// suggested name and the nearest clause in the library are returned.
    /// </remarks>
    [HttpPost("clause/read")]
    [ProducesResponseType<ProposalRead>(StatusCodes.Status200OK)]
    public ActionResult<ProposalRead> Read(ProposalReadRequest request)
    {
        var off = Off();
        if (off is not null) return off;

        var selection = Wording(request.Ooxml);
        if (selection is null)
            return UnprocessableEntity(Unreadable);

        // Words are runs between spaces only. A tab or line break does not split them, so "a\nb"
        // counts as one word.
        var problem = Problem(selection.Text);
        if (problem is not null)
            return UnprocessableEntity(problem);

        // Closest may find nothing, and then Like is null. A similarity of 0.8349 is returned as
        // 0.83.
        var nearest = ClauseSimilarity.Closest(ClauseSimilarity.Shingles(selection.Text), LibraryClauses(), 0.7);
        var like    = nearest is { } found
            ? new ProposalLike(found.Item1.Id, found.Item1.Name, Math.Round(found.Item2, 2))
            : null;

        // Text of exactly 600 characters is returned whole. Longer text is cut to 600, trailing
        // whitespace is trimmed and "…" is added, so a preview is at most 601 characters.
        return Ok(new ProposalRead(
            Preview: selection.Text.Length <= PreviewLength
                         ? selection.Text
                         : selection.Text[..PreviewLength].TrimEnd() + "…",
            Name: NameFrom(selection.Text),
            Like: like));
    }

    /// <summary>
    /// Sends a proposal to the library the firm's clauses live in.
    /// </summary>
    [HttpPost]
    [ProducesResponseType<ProposalSent>(StatusCodes.Status201Created)]
    public async Task<IActionResult> Propose(ProposalRequest request)
    {
        var off = Off();
        if (off is not null) return off;

        // Checks run in order: firm setting, kind, name, earlier version, wording, library, then
        // the library's own refusal. The first to fail answers.
        if (!ProposalRecord.Kinds.Contains(request.Kind))
            return BadRequest(new CreateError
                                  {
                                      Code    = "proposalKindUnknown",
                                      Message = $"Create cannot take a proposal of kind '{request.Kind}'."
                                  });

        if (string.IsNullOrWhiteSpace(request.Name))
            return UnprocessableEntity(new CreateError
                                           {
                                               Code    = "nameMissing",
                                               Message = "Give the clause a name."
                                           });

        if (request.VersionOf is { } versionOf)
        {
            // The id must name a clause. A template with that id is refused just as an unknown id
            // is.
            var existing = catalogue.Find(versionOf);
            if (existing?.IsClause != true)
                return UnprocessableEntity(new CreateError
                                               {
                                                   Code    = "clauseNotFound",
                                                   Message = "The library no longer has that clause: save it as a new clause."
                                               });
        }

        var selection = Wording(request.Ooxml);
        if (selection is null)
            return UnprocessableEntity(Unreadable);

        if (Problem(selection.Text) is { } problem)
            return UnprocessableEntity(problem);

        var library = systems.Publisher;
        // Status looks only at whether a library exists. A send also needs it to be available.
        if (library is null || !library.IsAvailable)
            return Conflict(new CreateError
                                {
                                    Code    = "noLibrary",
                                    Message = "Your firm hasn't set up a library to send clauses to."
                                });

        // Who sent it, as they are known, or the name the machine reports.
        var proposer = host.App?.SignedInAs
                    ?? systems.Directory.CurrentUser()?.Email
                    ?? Environment.UserName;

        // The library is asked again at send time, whatever an earlier Status check said. This
        // comes after every local check, so a bad request never costs a round trip.
        if (await LibraryProposals.RefusalAsync(library, HttpContext.RequestAborted).ConfigureAwait(false)
                is { } refusal)
            return StatusCode(StatusCodes.Status403Forbidden,
                              new CreateError { Code = "proposalsNoAccess", Message = refusal });

        string id;
        try
        {
            // The name and document are trimmed, and a blank document becomes null. The text is
            // sent as read, not trimmed.
            id = await LibraryProposals.ProposeAsync(
                     library,
                     new ProposalRecord
                         {
                             Kind      = request.Kind,
                             Name      = request.Name.Trim(),
                             Text      = selection.Text,
                             Document  = string.IsNullOrWhiteSpace(request.Document) ? null : request.Document.Trim(),
                             VersionOf = request.VersionOf,

                             Proposed = new SubmissionStep(host.Clock.GetUtcNow(),
                                                            proposer.Trim(),
                                                            ById: host.App?.SignedInId,
                                                            Note: null)
                         },
                     selection.Docx,
                     HttpContext.RequestAborted).ConfigureAwait(false);
        }
        catch (LibraryWriteException ex)
        {
            // Only a LibraryWriteException becomes a 409. Other exceptions from the library
            // propagate.
            return Conflict(new CreateError { Code = "proposalNotSent", Message = "It was not sent: " + ex.Message });
        }

        // How many words were sent, not what they were.
        host.Telemetry.Track(TelemetryEvent.Of("Proposal.Sent",
                                                ("kind",       request.Kind),
                                                ("newVersion", request.VersionOf is not null),
                                                ("words",      selection.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length)));

        return StatusCode(StatusCodes.Status201Created, new ProposalSent(id));
    }

    /// <summary>
    /// Nothing to do while the firm has not turned them on.
    /// </summary>
    /// <remarks>
    /// Refused with a 409.
    /// </remarks>
    private ConflictObjectResult? Off()
        => host.Settings.Firm?.ProposalsOn == true
               ? null
               : Conflict(new CreateError { Code = "proposalsOff", Message = "Your firm does not take clauses from documents." });

    // Some wording, and no more than MaxWords words of it.
    private static CreateError? Problem(string text)
        => text.Length == 0
               ? new CreateError { Code = "selectionEmpty", Message = "Select the wording in the document first." }
               : text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length > MaxWords
                     ? new CreateError
                           {
                               Code    = "selectionTooLong",
                               Message = $"That is more than {MaxWords} words: select one clause."
                           }
                     : null;

    // What the document has, as a package the rest of Create can read, and the words in it.
    //
    // Content controls are unwrapped: their content is kept where the control stood, and the
    // control itself removed.
    private static Selection? Wording(string ooxml)
    {
        if (string.IsNullOrWhiteSpace(ooxml)) return null;

        try
        {
            using var stream = new MemoryStream();
            // Editing through FromFlatOpcString writes the changed package into stream only when
            // flat is disposed, so this block must close before stream.ToArray reads it.
            using (var flat = WordprocessingDocument.FromFlatOpcString(ooxml, stream, isEditable: true))
            {
                // Read backwards: nested content controls are all descendants, and unwrapping an
                // outer one first would take its children out of reach.
                foreach (var control in flat.MainDocumentPart?.Document?.Body?.Descendants<SdtElement>()
                                            .Reverse().ToList() ?? [])
                {
                    // Block, run, row and cell controls all keep their content in an element named
                    // sdtContent, so matching by local name covers each kind. A control without
                    // one is removed with nothing kept.
                    var content = control.ChildElements.FirstOrDefault(element => element.LocalName == "sdtContent");
                    // The children are copied to a list first because moving them changes the
                    // collection. Inserting each before the control keeps them in their order.
                    foreach (var child in content?.ChildElements.ToList() ?? [])
                    {
                        child.Remove();
                        control.InsertBeforeSelf(child);
                    }

                    control.Remove();
                }
            }

            // These are the bytes after the content controls were unwrapped. They are also what is
            // sent to the library as the Word file.
            var docx = stream.ToArray();
            // The text is read from a read-only copy of those bytes, so the words and the sent
            // file always come from the same package.
            using var opened = WordprocessingDocument.Open(new MemoryStream(docx, writable: false),
                                                           isEditable: false,
                                                           WordFile.Settings);

            return new Selection(docx, ClauseText.Of(ClauseBlocks.Body(opened)));
        }
        catch (Exception ex) when (ex is System.Xml.XmlException
                                    or IOException
                                    or DocumentFormat.OpenXml.Packaging.OpenXmlPackageException
                                    or InvalidOperationException
                                   || WordFile.Unreadable(ex))
        {
            return null;
        }
    }

    // The first words of the first line of the wording, for a proposal that arrived without a name.
    // Nothing when that line has no words or more than eight.
    private static string? NameFrom(string text)
    {
        // Leading words that are numbering – digits with brackets and points, like "4.2" or "(3)" –
        // are skipped, so the name is the title after them.
        static bool IsNumber(string word)
            => word.Any(char.IsDigit) && word.All(c => char.IsDigit(c) || c is '(' or ')' or '.');

        // Only the first line is used, and ".", ":" and ";" are trimmed from its end before
        // splitting. "4.2 Confidentiality." gives "Confidentiality". A line of only numbering,
        // such as "(3)", leaves no words and gives null.
        var title = text.Split('\n', 2)[0]
                        .Trim()
                        .TrimEnd('.', ':', ';')
                        .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                        .SkipWhile(IsNumber)
                        .ToList();

        // A line of nine or more words is taken to be wording, not a title.
        return title.Count is > 0 and <= 8 ? string.Join(' ', title) : null;
    }

    // The library's clauses whose Word file is there, read where they sit.
    private IEnumerable<ClauseSimilarity.Candidate> LibraryClauses()
    {
        var primary = catalogue.In(catalogue.Primary, true);

        // Ids that no longer resolve, or resolve to something other than a Template, are dropped.
        // The Word file's presence is checked again each time the sequence is enumerated.
        return primary.Ids.Select(id => catalogue.Find(id)).OfType<Template>()
                       .Where(clause => clause.IsClause && System.IO.File.Exists(clause.WordTemplatePath))
                       .Select(clause => ClauseSimilarity.Candidate.Of(clause.Id,
                                                                       clause.Name,
                                                                       ClauseText.Standard(clause)));
    }

    private sealed record Selection(byte[] Docx, string Text);

    /// <summary>
    /// One shared instance serves every unreadable reply.
    /// </summary>
    private static readonly CreateError Unreadable = new()
                                                         {
                                                             Code    = "selectionUnreadable",
                                                             Message = "Word did not give Create the selected words. Select them again, then try again."
                                                         };
}
