namespace Lornetec.HttpListener.Create.Services;

/// <summary>The fields between braces in a template's name pattern, as answered on the filing
/// panel of a page.</summary>
public sealed record NameParts(string Template, string? Matter = null, string? Client = null, string? FirstAnswer = null, DateOnly? Date = null);
