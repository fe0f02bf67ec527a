/*
 * Immutable records with init-only properties and no behaviour that carry migration data: a
 * module's name, kind and source lines; per-source drafting outcomes gathered into an import
 * result; a listing of progress records; and questions about shared fields, each grouping drafts
 * from several templates with an optional decision.
 */
using System.Collections.Generic;
using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

public sealed record MigrationModule
{
    public required string Name { get; init; }
    public required string Kind { get; init; }
    public int Lines { get; init; }
    public IReadOnlyList<string> Source { get; init; }
}

public sealed record MigrationDrafted
{
    public required string Source { get; init; }
    public required string Id { get; init; }
    /// <summary>
    /// Required, so every row must state whether drafting succeeded; the nullable texts below stay
    /// null unless they are set.
    /// </summary>
    public required bool Drafted { get; init; }
    public string? Problem { get; init; }
    public string? Error { get; init; }
    public string? Code { get; init; }
    public string? ProgressProblem { get; init; }
}

public sealed record MigrationImported
{
    public required IReadOnlyList<MigrationDrafted> Rows { get; init; }
}

public sealed record MigrationProgressListing
{
    public required IReadOnlyList<MigrationRecordView> Records { get; init; }
    public string? Problem { get; init; }
    public bool CanRecord { get; init; }
}

public sealed record MigrationSharedQuestions
{
    public required IReadOnlyList<MigrationSharedQuestion> Questions { get; init; }
    /// <summary>
    /// Defaults to an empty list rather than null, so callers can enumerate it without a null check
    /// when no bindings are given.
    /// </summary>
    public IReadOnlyList<TemplateBinding> FilledFrom { get; init; } = Array.Empty<TemplateBinding>();
    public string? Problem { get; init; }
}

public sealed record MigrationSharedQuestion
{
    public required string Field { get; init; }
    /// <summary>
    /// Each draft carries its own TemplateId, so one question can gather the same field as drafted
    /// in several templates.
    /// </summary>
    public required IReadOnlyList<MigrationSharedDraft> Drafts { get; init; }
    public MigrationDecisionView? Decision { get; init; }
}

public sealed record MigrationSharedDraft
{
    public required string TemplateId { get; init; }
    public required string Name { get; init; }
    public required string Label { get; init; }
    public required string Type { get; init; }
    public TemplateBinding? Binding { get; init; }
    /// <summary>
    /// Empty by default, so a draft without options still enumerates safely.
    /// </summary>
    public IReadOnlyList<TemplateEnumOption> Options { get; init; } = Array.Empty<TemplateEnumOption>();
    public bool Decided { get; init; }
}
