/*
 * Guidance text with an id and a list of field names, empty by default.
 */
namespace Lornetec.HttpListener.Create.Configuration;

public sealed class TemplateGuidance
{
    public required string Id { get; init; }

    public required string Text { get; init; }

    public IReadOnlyList<string> Fields { get; init; } = [];
}
