/*
 * Looks up the DocID of a document open in the document management system and builds a stamp for
 * it, styled by the rules that host settings give for the requested template. FindAsync resolves
 * those rules through RulesOf first, then asks the DMS. A missing rule set, a DMS failure or an
 * unknown document each becomes an outcome carrying a refusal. StampFor skips the DMS call for a
 * document already read. Both paths end in Wire, which resolves the matter and formats the text
 * with the firm's culture and the host clock's local date.
 */
using System.Linq;

using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Controllers;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Sources;
using Lornetec.HttpListener.Create.Telemetry;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Turns a document the user has open in their DMS into a stamp styled by this template's settings.
///
/// The settings is the Library's and the template's, not the request's.
/// </summary>
public sealed class OpenDocIdStamps
{
    private readonly TemplateCatalogue catalogue;
    private readonly CreateSystems systems;
    private readonly CreateHostContext host;

    public OpenDocIdStamps(TemplateCatalogue catalogue, CreateSystems systems, CreateHostContext host)
    {
        this.catalogue = catalogue;
        this.systems = systems;
        this.host = host;
    }

    /// <summary>
    /// Sends one DocId.Stamped event with the outcome, the system name and the caller's origin
    /// label.
    /// </summary>
    public void Track(OpenDocIdStamp found, string from) => this.host.Telemetry.Track(TelemetryEvent.Of(
        "DocId.Stamped", ("outcome", (object)found.Outcome), ("system", (object)found.System), ("from", (object)from)));

    public async Task<OpenDocIdStamp> FindAsync(DocIdRequest request, CancellationToken cancellationToken)
    {
        var rules = this.RulesOf(request);
        // Rules are checked before the DMS is asked, so a template without DocID rules never
        // causes a DMS call.
        if (rules is null)
        {
            // When the firm stamps DocIDs but no rules came back, the template is blamed;
            // otherwise the firm setting is.
            var off = DocIdStamp.On(this.host.Settings)
                ? "Documents from this template get no DocID."
                : "Your firm does not stamp DocIDs.";
            return new OpenDocIdStamp(
                "off", "none", Refusal: new CreateError { Code = "docIdOff", Message = off });
        }

        OpenDocId? found;
        try
        {
            found = await this.systems.Dms.DocIdOfAsync(request.Address, cancellationToken).ConfigureAwait(false);
        }
        catch (DmsTargetException error)
        {
            // Only DmsTargetException becomes an outcome, signedOut or unavailable, both carrying
            // its message; other exceptions propagate.
            return error.SignedOut
                ? new OpenDocIdStamp(
                      "signedOut", "none", Refusal: new CreateError { Code = "signedOut", Message = error.Message })
                : new OpenDocIdStamp(
                      "unavailable", "none",
                      Refusal: new CreateError { Code = "docIdUnavailable", Message = error.Message });
        }

        // A null result is reported as notInDms, with system none.
        if (found is null)
        {
            var absent = "This document isn't open from iManage, NetDocuments or "
                + "SharePoint, so Create can't tell its DocID.";
            return new OpenDocIdStamp(
                "notInDms", "none", Refusal: new CreateError { Code = "notInDms", Message = absent });
        }

        // Only this path carries a stamp and the DMS's system name; every refusal above reports
        // none.
        return new OpenDocIdStamp("stamped", found.System, Wire(found, request.MatterId, rules), null);
    }

    /// <summary>
    /// The ready-made DocID stamp for a document Create has already read.
    /// </summary>
    public DocIdStampWire? StampFor(OpenDocId found, DocIdRequest request)
    {
        // Null here is the same case FindAsync reports as off, and no DMS call is made.
        var rules = this.RulesOf(request);
        return rules is null ? null : this.Wire(found, request.MatterId, rules);
    }

    private DocIdRules? RulesOf(DocIdRequest request)
    {
        // Either id being null, or ForDocument yielding no member, leaves template null, and
        // RulesFor then decides from settings alone.
        var member = request.LibraryId is null ? null : this.catalogue.ForDocument(request.LibraryId);
        var template = request.TemplateId is null || member is null
            ? null
            : this.catalogue.In(member).Find(request.TemplateId);

        return DocIdStamp.RulesFor(this.host.Settings, template);
    }

    private DocIdStampWire Wire(OpenDocId found, string? matterId, DocIdRules rules)
    {
        var matter = DocIdMatter(matterId, found);

        // The firm's culture rather than a locale guessed off the server process.
        var culture = FirmCulture.From(this.host.Settings);
        // The date comes from the host clock's local time, not UTC.
        var today = DateOnly.FromDateTime(this.host.Clock.GetLocalNow().DateTime);

        // OldStamps goes out as its ToString form, lower-cased with the invariant culture, so its
        // casing never depends on the firm culture.
        return new DocIdStampWire(
            DocIdStamp.Text(rules.Format, found.Parts, matter, null, today, culture),
            DocIdStamp.Properties(found.Parts, matter),
            true,
            DocIdStamp.PlacementName(rules.Placement),
            rules.Style,
            rules.OldStamps.ToString().ToLowerInvariant());

        MatterRecord? DocIdMatter(string? matterId, OpenDocId found)
        {
            // An explicit matter id wins only when the matter register finds it; otherwise the
            // DMS's matter number is tried.
            if (matterId is not null)
            {
                var chosen = this.systems.Matters.Find(matterId);
                if (chosen is not null)
                {
                    return chosen;
                }
            }

            // A null or empty DMS matter number leaves the stamp without a matter.
            if (found.MatterNumber is not { Length: > 0 } number)
            {
                return null;
            }

            // Takes the first search hit whose number matches ignoring case: searching 1234.5
            // where only 1234.56 comes back does not match, so a minimal record is built with Id
            // and Number 1234.5 and the DMS client number or empty.
            return this.systems.Matters.Search(number).FirstOrDefault(matter =>
                   string.Equals(matter.Number, number, StringComparison.OrdinalIgnoreCase))
                ?? new MatterRecord
                {
                    Id = number,
                    Number = number,
                    Description = string.Empty,
                    ClientName = string.Empty,
                    ClientNumber = found.ClientNumber ?? string.Empty
                };
        }
    }
}
