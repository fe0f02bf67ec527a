namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Raised only when Lornetec's native diff library cannot be loaded for this
/// process.
/// </summary>
public sealed class ComparisonUnavailableException(Exception inner)
    : Exception("Lornetec's comparison could not load on this computer.", inner);
