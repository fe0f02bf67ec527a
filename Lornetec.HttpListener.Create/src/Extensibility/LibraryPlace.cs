namespace Lornetec.HttpListener.Create.Extensibility;

/// <summary>How a template library is reached beyond its location: the connection the firm named for it, and the
/// folder where the backend may keep state of its own for the workspace that uses it.</summary>
public sealed record LibraryPlace(string? Connection, string? StateFolder);
