namespace Lornetec.HttpListener.Create.Sources;

/// <summary>One imported matter: its source, and the values at the mapped paths.</summary>
/// <param name="From">The source it came from.</param>
/// <param name="Values">The examples by target field.</param>
public sealed record MatterExample(
    string From,
    IReadOnlyDictionary<string, string> Values);
