using System.IO;

namespace Lornetec.HttpListener.Create.Launch;

/// <summary>
/// Where one licence's copy of a firm's library lives, and the files it keeps in it.
/// </summary>
public sealed record LibraryFolder(string Root)
{
    /// <summary>
    /// Templates.
    /// </summary>
    public const string TemplatesName = "templates";

    /// <summary>
    /// The journal of this library's syncs.
    /// </summary>
    public const string JournalName = "library-sync.json";

    /// <summary>
    /// What this machine has seen of this library's templates.
    /// </summary>
    public const string TreeName = "library-tree.json";

    /// <summary>
    /// The check marks made against this library's templates.
    /// </summary>
    public const string CheckedName = "templates-checked.json";

    /// <summary>
    /// These names are the same as the pieces the data folder moves into a library folder, so a
    /// library is found by the same paths before and after the move.
    /// </summary>
    public string Templates => Path.Combine(Root, TemplatesName);

    public string Journal => Path.Combine(Root, JournalName);

    public string Tree => Path.Combine(Root, TreeName);

    public string Checked => Path.Combine(Root, CheckedName);
}
