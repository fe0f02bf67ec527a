namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// The Word files a migration read, each with the folder it was found in, and notes on what
/// was left out.
/// </summary>
public sealed record MigrationFiles(
    IReadOnlyList<(string Name, byte[] Bytes, string Folder)> Files,
    IReadOnlyList<string> Notes);
