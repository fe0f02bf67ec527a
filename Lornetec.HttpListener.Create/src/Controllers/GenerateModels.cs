/*
 * Immutable records that carry a generated document, with its DOCX content as base64 text and its
 * slot texts, plus the companion templates offered or skipped alongside it.
 */
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Services;
using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Controllers
{
    /// <summary>
    /// Fields marked nullable, such as LibraryId, RemadeFrom and HeaderSlots, may be absent, while
    /// CreatedAt and DocumentPart are required strings.
    /// </summary>
    public sealed record GeneratedWire(
      string DocId,
      string TemplateId,
      int TemplateVersion,
      string? LibraryId,
      string? RemadeFrom,
      string CreatedAt,
      string? CreatedOn,
      string DocxBase64,
      IReadOnlyList<WireSlot> Slots,
      string DocumentPart,
      string? HeaderSlots);
    
    /// <summary>
    /// Either identifier may be null; Text is required.
    /// </summary>
    public sealed record WireSlot(string? SlotId, string? FieldId, string Text);
    
    /// <summary>
    /// Keeps the offered companions and the skipped ones in two separate lists.
    /// </summary>
    public sealed record CompanionOffers(IReadOnlyList<CompanionOfferWire> Companions, IReadOnlyList<CompanionSkipped> Skipped);
    
    /// <summary>
    /// Made holds at most one result, while Copies lists any number of them.
    /// </summary>
    public sealed record CompanionOfferWire(
      string TemplateId,
      string Label,
      int Order,
      bool Offered,
      string? Description,
      bool DesktopOnly,
      IReadOnlyList<string> LeavesBlank,
      IReadOnlyList<TemplateField> Asks,
      IReadOnlyList<PrefilledAnswer> Prefilled,
      string? CopyField,
      CompanionMade? Made,
      IReadOnlyList<CompanionMade> Copies);
}
