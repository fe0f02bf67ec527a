/*
 * Defines the private record types that hold fixture, migration, proposal and seed request data
 * for the partial CreateLibraryBindings class. Because they are nested and private, only code
 * inside that class can use them.
 */
namespace Lornetec.HttpListener.Create.Transport;

using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Services;
using System.Collections.Generic;
using System.Text.Json;

public sealed partial class CreateLibraryBindings : IDisposable
{
    /// <summary>
    /// Fixture is nullable, so a change can carry an Id with no fixture at all.
    /// </summary>
    private sealed record FixtureChange(string Id, TemplateGateFixture? Fixture);

    private sealed record FixtureRef(string Id, string Name);

    private sealed record MigrationFolderRequest(string Folder);

    /// <summary>
    /// Folder is nullable, so each upload may name its own folder or none.
    /// </summary>
    private sealed record MigrationFileUpload(string Name, string Base64, string? Folder);

    private sealed record MigrationFilesRequest(IReadOnlyList<MigrationFileUpload> Files);

    private sealed record MigrationSourceRef(string Source);

    private sealed record MigrationRemoveRequest(IReadOnlyList<string> Sources);

    private sealed record MigrationLayoutRequest(string Source, IReadOnlyList<string> Phrases);

    private sealed record MigrationReadAs(string Source, string Importer);

    private sealed record MigrationImportRequest(IReadOnlyList<MigrationImportRow> Rows);

    private sealed partial record MigrationProofRequest(
        string Source,
        IReadOnlyList<MigrationProofAnswer> Answers,
        string? Document = null,
        string? AnswerFile = null,
        string? AnswerFileName = null);

    private sealed record MigrationCompareRequest(string DocumentPath, string MadePath);

    /// <summary>
    /// Report defaults to null, so a request can be built from Sources alone.
    /// </summary>
    private sealed record MigrationEmailRequest(IReadOnlyList<string> Sources, string? Report = null);

    private sealed record ProposalRequest(string Id);

    private sealed record ProposalVersionRequest(string Id, int Version);

    /// <summary>
    /// Ids is a read-only list, so one request can name several seeds.
    /// </summary>
    private sealed record SeedsRequest(IReadOnlyList<string> Ids);
}
