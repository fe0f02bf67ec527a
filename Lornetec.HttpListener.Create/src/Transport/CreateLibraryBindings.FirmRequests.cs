/*
 * Holds private record types that name the fields of each firm, matter, template submission and
 * log request handled by this partial class, along with an exception for rejections. The records
 * only carry values and hold no logic. Rejected turns a CreateError into JSON text that becomes
 * its Message.
 */
using System.Text.Json;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Controllers;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Services;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>Create library bindings.</summary>
public sealed partial class CreateLibraryBindings : IDisposable
{
    private sealed record MakeQuestionRequest(string Id, string Wording, string Label);

    private sealed record ClauseWordingChange(string Id, ClauseWording Wording);

    private sealed record FieldRef(string Id, string Field);

    private sealed record TestRequest(string Id, IReadOnlyList<AnswerDto> Answers);

    private sealed record MatterAnswersRequest(string Id, string MatterId);

    private sealed record MatterSearchRequest(string? Query);

    private sealed record MatterRememberRequest(string Id);

    private sealed record MatterSourceSearch(FirmMatterSource Source, string? Term);

    private sealed record IdentityRequest(string Name);

    private sealed record FirmPublishRequest(FirmSettingsDocument Settings, bool Confirmed);

    private sealed record FirmRollBackRequest(int Version, bool Confirmed);

    private sealed record FirmVersionRequest(int Version);

    /// <summary>
    /// GateReason defaults to null, so a positional call may leave it out; the other five strings
    /// must always be passed.
    /// </summary>
    private sealed record SubmitRequest(
            string Id,
            string Action,
            string MustUpdate,
            string Notes,
            string SupersededBy,
            string GateReason = null
        );

    private sealed record SubmissionRef(
            string TemplateId,
            string SubmissionId
        );

    private sealed record SubmissionThumbnailRef(
            string TemplateId,
            string SubmissionId,
            bool Small
        );

    private sealed record RejectRequest(
            string TemplateId,
            string SubmissionId,
            string Reason
        );

    private sealed record LogExportRequest(
            string From,
            string To,
            IReadOnlyList<string> Events
        );

    private sealed record LibrarySelectRequest(string Key);

    /// <summary>
    /// The error object is not kept on the exception; only its serialized text survives, so
    /// whatever catches it must read Message to get the error back.
    /// </summary>
    private sealed class Rejected : Exception
    {
        /// <summary>
        /// The error is serialized with CreateJson.Options before the base constructor runs, so the
        /// Message text follows those options.
        /// </summary>
        public Rejected(CreateError error)
            : base(JsonSerializer.Serialize(error, CreateJson.Options))
        {
        }
    }
}
