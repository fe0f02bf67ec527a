using System;
using System.Collections.Generic;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Models;

namespace Lornetec.HttpListener.Create.Services;

/// Flat representation of a template library, for the API response.
public sealed record LibraryDraftListing
{
    public IReadOnlyList<LibraryDraft> Drafts { get; init; }

    /// <summary>
    /// Left null by the constructor, so a listing carries a problem only when one is assigned.
    /// </summary>
    public string? Problem { get; init; }

    public LibraryDraftListing()
    {
        // Starts as the shared empty array, so a listing built without Drafts still enumerates
        // without a null check. An object initializer that sets Drafts runs after this constructor
        // and replaces this value.
        Drafts = Array.Empty<LibraryDraft>();
    }
}

/// A decision about a field, to apply to the given templates.
public sealed record MigrationDecisionChange(
    string Field,
    string Label,
    string Type,
    IReadOnlyList<string> TemplateIds,
    TemplateBinding? Binding = null,
    IReadOnlyList<TemplateEnumOption>? Options = null
);

/// A field marked as not a question.
public sealed record MigrationNotAQuestion(
    string Field,
    IReadOnlyList<string> TemplateIds
);

/// A decision to forget.
public sealed record MigrationDecisionUndo(
    string TemplateId,
    string Field
);

/// A migration to reverse.
public sealed record MigrationUndo(
    IReadOnlyList<string> TemplateIds,
    string? Reason = null
);

/// A document brought in by a ready-made importer.
public sealed record MigrationImportRow(
    string Source,
    string Id,
    string Name,
    string? Importer = null
);

/// Template-level migration state to save.
public sealed record MigrationRecordChange(
    string TemplateId,
    string? Source = null,
    string? State = null,
    string? Reason = null,
    IReadOnlyDictionary<string, bool>? Checks = null,
    IReadOnlyList<string>? Answered = null,
    string? AssignedTo = null
);
