namespace Lornetec.HttpListener.Create.Controllers;

/// <summary>
/// One copy of a companion already made for the main document: its document and the copy it is
/// (null where the companion is not repeatable).
/// </summary>
public sealed record CompanionMade(string DocId, string? Copy);

/// <summary>
/// A declared companion that is not offered, with why (<see cref="Services.CompanionOffer.SkippedBecause"/>).
/// </summary>
public sealed record CompanionSkipped(string TemplateId, string Label, string Reason);
