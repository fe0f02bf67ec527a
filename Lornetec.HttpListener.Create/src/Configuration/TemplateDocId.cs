/*
 * Document id settings: an off switch plus optional format and placement strings.
 */
namespace Lornetec.HttpListener.Create.Configuration;

public sealed class TemplateDocId
{
    public bool Off { get; init; }

    public string? Format { get; init; }

    public string? Placement { get; init; }
}
