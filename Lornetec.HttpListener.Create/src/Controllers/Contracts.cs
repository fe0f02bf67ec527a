using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Controllers;

// Shared wire contracts.

/// <summary>An initial answer to prefill a template's questions with (refill flow).</summary>
public sealed record RefillAnswer(string FieldId, string Value, string Source, string From);

/// <summary>A reference to a template by id and name.</summary>
public sealed record TemplateRef(string Id, string Name);

/// <summary>A rendered worksheet document as sent to the client.</summary>
public sealed record RenderedDocument(
    string DocId,
    int TemplateVersion,
    IReadOnlyList<RenderedSlotWire> Slots,
    IReadOnlyList<Lornetec.HttpListener.Create.Services.RegionWire> Regions,
    IReadOnlyDictionary<string, string> Answers,
    IReadOnlyDictionary<string, Lornetec.HttpListener.Create.Services.AnchorPlacement> Anchors,
    RenderLayout Layout);

/// <summary>One resolved fillable slot, as it appears on the wire (<c>slots[]</c>).</summary>
public sealed record RenderedSlotWire(
    string SlotId,
    string FieldId,
    string Text,
    string Region,
    string Filled);

/// <summary>The layout half of a rendered document: the runs and the repeat indexes.</summary>
public sealed record RenderLayout(
    IReadOnlyDictionary<string, string> Runs,
    IReadOnlyList<string> Repeats);

/// <summary>The filled document serialized to save.</summary>
public sealed record FilledPart(string DocumentPart);

/// <summary>Result of recovering answers back out of a fetched document.</summary>
public sealed record RecoveredAnswers(
    string DocId,
    IReadOnlyDictionary<string, string> Answers,
    IReadOnlyDictionary<string, string> Filled,
    string MatterId);
