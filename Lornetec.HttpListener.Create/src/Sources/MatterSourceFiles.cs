using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Sources;

/// <summary>
/// The files one matter source writes under the data root: the catalogue it changes, the state the reader
/// keeps, and the connector that serves them.
/// </summary>
/// <param name="ConnectorId">The id the client reaches this source's served dropdown under.</param>
/// <param name="Label">The connector's label.</param>
/// <param name="Matters">The catalogue file the reader writes.</param>
/// <param name="State">The state file the reader keeps.</param>
/// <param name="HandKept">Whether the catalogue is kept by hand.</param>
public sealed record MatterSourceFiles(
    string ConnectorId,
    string Label,
    string Matters,
    string State,
    bool HandKept)
{
    /// <summary>The files of a matter <paramref name="source"/>, relative to the data root.</summary>
    public static MatterSourceFiles For(FirmMatterSource source, string dataRoot, string listState, string? connectionLabel = null)
    {
        // Both the id and the system must be "sharepoint-list"; a source with only one of them
        // matching falls through to the other cases. Its state path is passed in as it is.
        if (source.Id == "sharepoint-list" && source.System == "sharepoint-list")
        {
            return new MatterSourceFiles("matters", "matter list", Path.Combine(dataRoot, "matters.json"), listState, true);
        }

        // Matches only when the id is the one derived from the source's own connection. A
        // mismatched iManage source falls through to the "source-" files below.
        if (source.System == "imanage-workspaces" && source.Connection is string id && source.Id == MatterSourceList.ImanageId(id))
        {
            return new MatterSourceFiles(
                "imanage-matters-" + id,
                (connectionLabel ?? id) + " workspaces",
                Path.Combine(dataRoot, "matters", id + ".json"),
                Path.Combine(dataRoot, "matters", id + ".delta.json"),
                HandKept: false);
        }

        // The "source-" prefix keeps these files apart from the iManage files in the same folder,
        // which are named by connection id.
        return new MatterSourceFiles(
            "matters-" + source.Id,
            "matter source " + source.Id,
            Path.Combine(dataRoot, "matters", "source-" + source.Id + ".json"),
            Path.Combine(dataRoot, "matters", "source-" + source.Id + ".delta.json"),
            HandKept: false);
    }
}
