using System.Collections.Generic;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Sources;

namespace Lornetec.HttpListener.Create.Controllers;

/// <summary>The answers given earlier, keyed by question.</summary>
public sealed record EarlierAnswers(IReadOnlyDictionary<string, string> Answers);

/// <summary>A start that is waiting to be taken up.</summary>
public sealed record PendingStartWire(PendingStartOffer Start);

/// <summary>The matter, folder and origin of a start waiting to be taken up.</summary>
public sealed record PendingStartOffer(
    MatterRecord Matter,
    string FolderChoice,
    ChosenFolder Folder,
    string From,
    string? FilesTo = null);

/// <summary>Reports whether the pending start for a matter was taken.</summary>
public sealed record StartDoneRequest(string MatterId, bool Taken);
