using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>One versioned document or a folder of other library items.</summary>
public sealed record LibraryItem(string Id, string Name, bool IsFolder, string? Stamp = null);

/// <summary>Summary of one sync run.</summary>
public sealed record LibrarySyncResult(
    int VersionsInstalled,
    int Withdrawn,
    IReadOnlyList<string> Problems,
    int PointersChanged = 0);
