using System.Collections.Generic;
using Lornetec.HttpListener.Create.Services;

namespace Lornetec.HttpListener.Create.Controllers;

/// <summary>
/// One catalogue entry for a template version.
/// </summary>
public sealed record TemplateSummary(
    string Id,
    string Library,
    string Name,
    string Description,
    string Kind,
    string Category,
    IReadOnlyList<string> Tags,
    int Version,
    int FieldCount,
    IReadOnlyList<string> Requires,
    string NeedsNewerCreate,
    string Sample = null);

/// <summary>One library as Create sees it.</summary>
public sealed record TemplateLibraryState(string Key, string Name, bool Primary, string State);

/// <summary>
/// The found slot tags together with their reconciliation against the template.
/// </summary>
public sealed record TemplateSlotsResult(
    IReadOnlyList<FoundSlot> Slots,
    SlotReconciliation Reconciliation);

/// <summary>Re-scan result.</summary>
public sealed record TemplatesRefreshed(int TemplateCount, string TemplateRoot);
