namespace Lornetec.HttpListener.Create.Services;

/// <summary>A cross reference that was found in a document.</summary>
public sealed class FoundReference
{
    /// <summary>The name of the bookmark that the reference points at.</summary>
    public required string Bookmark { get; init; }

    /// <summary>True when the reference is in the body text.</summary>
    public bool InBody { get; init; }

    /// <summary>Receives text to show for the reference.</summary>
    internal Action<string> ShowResult { get; init; } = _ => { };

    /// <summary>Replaces the reference with the given plain text.</summary>
    internal Action<string> ReplaceWithText { get; init; } = _ => { };
}
