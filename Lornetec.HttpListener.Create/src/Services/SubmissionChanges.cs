using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Transport;
using Lornetec.WebFrame.Abstractions;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// What reshaping a working copy changed, reading both sides.
/// </summary>
///
/// <param name="Published">
/// Either template in the published comparison reshaped to match the working copy, or null when no
/// guide or too few changes ran against it.
/// </param>
[BridgeContract(typeof(ISubmissionChanges))]
public sealed record SubmissionChanges
{
    /// <summary>
    /// All three parts are optional, so a record with none set is valid and readers must handle
    /// each one being null.
    /// </summary>
    public Template? Form { get; init; }

    public Template? Published { get; init; }

    public SubmissionWording? Wording { get; init; }
}
