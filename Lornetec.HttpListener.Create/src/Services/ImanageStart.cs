namespace Lornetec.HttpListener.Create.Services;

using System.Collections.Generic;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Launch;
using Lornetec.HttpListener.Create.Sources;

/// <summary>
/// What Create has made of an iManage Work start link.
/// </summary>
public sealed record ImanageStartOutcome(string Outcome, PendingStart? Start, string Message)
{
    public const string Offered = "offered";
    public const string NoMatter = "noMatter";
    public const string NoConnection = "noConnection";
    public const string Unreadable = "unreadable";
}

public static class ImanageStart
{
    private const string From = "iManage Work";

    public static ImanageStartOutcome Resolve(ImanageStartLink link, IMatterSource matters)
    {
        // The missing connection is checked before the id, so a firm without iManage Work set up
        // gets that reason even when the link carries no id.
        if (link.Problem == ImanageStartOutcome.NoConnection)
        {
            return new ImanageStartOutcome(
                ImanageStartOutcome.NoConnection,
                null,
                "Your firm hasn't added iManage Work to Lornetec Create's firm settings, so Create can't start a document from it.");
        }

        if (link.Id is null)
        {
            return new ImanageStartOutcome(
                ImanageStartOutcome.Unreadable,
                null,
                "iManage Work didn't say which workspace or folder you chose. Try again from the workspace or folder itself.");
        }

        var all = matters.Search(string.Empty);
        var matter = MatterOf(link, all);
        // Id is non-null past the check above, so the message always names something. The
        // workspace name is preferred over the item's own name.
        var named = link.WorkspaceName ?? link.Name ?? link.Id;
        if (matter is null)
        {
            return new(
                ImanageStartOutcome.NoMatter,
                null,
                $"Lornetec Create has no matter for {named}. Start the document in Word, and choose its matter there.");
        }

        // Only a folder link names a save folder. A workspace link leaves that choice for later.
        var folder = link.IsFolder
            ? new ChosenFolder(new DmsLocation("imanage", link.Id).Qualified, $"iManage Work, {link.Name ?? "the folder you chose"}")
            : null;
        var start = new PendingStart(matter, folder, From);
        return new(ImanageStartOutcome.Offered, start, $"Open Create in Word to choose a template for {matter.Number} {matter.Description}.");
    }

    /// <summary>
    /// Which matter the workspace or folder belongs to. The link's own workspace id comes first: it's the identity Create
    /// already keeps in the matter record. The matter number in the name is only for a workspace that's never had that tag,
    /// and the longest number wins, because letting the short one win would quietly open the wrong matter any time a longer
    /// number happens to contain it.
    /// </summary>
    private static MatterRecord? MatterOf(ImanageStartLink link, IReadOnlyList<MatterRecord> matters)
    {
        if (link.WorkspaceId is not null)
        {
            var tagged = ImanageDmsTarget.Workspace(link.WorkspaceId).Locator;
            var byTag = matters.FirstOrDefault(matter => matter.Folder is { TargetId: "imanage" } folder && folder.Locator == tagged);
            if (byTag is not null)
            {
                return byTag;
            }
        }

        // A Work 10 link sends no workspace id at all. Its user-defined value 2 is the iManage matter number, and the
        // client number, when present, narrows it when two clients share a number.
        if (link.Custom2 is { } custom2)
        {
            if (link.Custom1 is { } custom1)
            {
                // A client-and-number match wins even when other clients share the matter number.
                var exact = matters.FirstOrDefault(matter => Same(matter.ClientNumber, custom1) && Same(matter.Number, custom2));
                if (exact is not null)
                {
                    return exact;
                }
            }

            var sameNumber = matters.Where(matter => Same(matter.Number, custom2)).ToList();
            // With several matters on this number and no exact client match, none is guessed here.
            // The workspace name decides instead.
            if (sameNumber.Count == 1)
            {
                return sameNumber[0];
            }
        }

        var name = link.WorkspaceName;
        if (name is null)
        {
            return null;
        }

        // For example, a name containing 1234-56 matches both 1234 and 1234-56, and 1234-56 is
        // chosen. Equal lengths keep list order.
        return matters
            .Where(matter => matter.Number.Length > 0 && name.Contains(matter.Number, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(matter => matter.Number.Length)
            .FirstOrDefault();
    }

    /// <summary>
    /// Trims both sides and ignores case, so " ab12 " and "AB12" are the same.
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
}
