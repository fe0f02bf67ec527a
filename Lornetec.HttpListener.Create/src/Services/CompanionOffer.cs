namespace Lornetec.HttpListener.Create.Services;

using Configuration;

/// <summary>
/// One companion an order can add: the template as declared, the template being offered — declared where the folder's
/// pair resolves, the folder's own reading otherwise — and the reason an untouched row takes nothing: doubled, drifted,
/// licence-refused, old payload. Menu and assembly act on one value, so the screen's choices and the redact's are the
/// same choices.
/// </summary>
public sealed record CompanionOffer(TemplateCompanion Declared, Template Template, string? SkippedBecause);
