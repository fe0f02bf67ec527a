namespace Lornetec.HttpListener.Create.Services;

/// <summary>What happened to a document, and who, or what, did it.</summary>
public sealed record MigrationStep(System.DateTimeOffset At, string By);
