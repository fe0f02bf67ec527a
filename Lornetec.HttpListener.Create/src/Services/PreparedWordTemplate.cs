/*
 * Immutable record with no behaviour that bundles the raw .docx bytes with the slot, control,
 * guidance, region and note data that go with it; the four required members must be set in an
 * object initializer.
 */
using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

public sealed class PreparedWordTemplate
{
    public required byte[] Docx { get; init; }
    public required IReadOnlyDictionary<string, TemplateSlotDefinition> Slots { get; init; }
    public required IReadOnlyList<PreparedControl> Controls { get; init; }
    public required IReadOnlyList<string> UndeclaredFields { get; init; }
    /// <summary>
    /// Unlike the other optional members, this has no default, so it stays null unless set.
    /// </summary>
    public IReadOnlyDictionary<string, string> Terms { get; init; }
    public IReadOnlyList<TemplateGuidance> Guidance { get; init; } = Array.Empty<TemplateGuidance>();
    public IReadOnlyDictionary<string, TemplateRegion> Regions { get; init; } = new Dictionary<string, TemplateRegion>();
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
}
