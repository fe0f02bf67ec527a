namespace Lornetec.HttpListener.Create.Controllers;

using Lornetec.HttpListener.Create.Sources;

/// <summary>
/// The matter shelf's answer to a request: the matters on offer, and why a probe failed.
/// </summary>
/// <param name="Matters">Every matter on offer.</param>
/// <param name="Recent">The matters recently worked on.</param>
/// <param name="Mine">The signed-in user's own matters.</param>
/// <param name="Problem">Why the probe failed, in words the reader can act on.</param>
/// <param name="FolderChoiceByMatter">The folder chosen for each matter.</param>
/// <param name="FilesToByMatter">The folder each matter's documents are filed to.</param>
/// <param name="Note">What the last copy-into-Word call said happened, if anything.</param>
public sealed record LiveMatterPage(
    IReadOnlyList<MatterRecord> Matters,
    IReadOnlyList<MatterRecord> Recent,
    IReadOnlyList<MatterRecord> Mine,
    string Problem,
    IReadOnlyDictionary<string, string> FolderChoiceByMatter,
    IReadOnlyDictionary<string, string> FilesToByMatter,
    string? Note = null);
