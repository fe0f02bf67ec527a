namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// A document system needs profile answers before it files a document; it carries the questions,
/// so nothing is filed until they are answered.
/// </summary>
public sealed class ProfileNeededException(string message, IReadOnlyList<ProfileQuestion> questions) : Exception(message)
{
    /// <summary>The questions to answer before the document files.</summary>
    public IReadOnlyList<ProfileQuestion> Questions { get; } = questions;
}
