using System;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Services;

namespace Lornetec.HttpListener.Create.Sources;

public sealed record CreateSystems(
    IFirmDirectory Directory,
    IMatterSource Matters,
    IContactSource Contacts,
    IDmsTarget Dms,
    ILibraryPublisher Publisher,
    Func<System.Threading.CancellationToken,
         System.Threading.Tasks.Task> AfterPublish,
    IDesktopCompare Compare,
    Services.DocumentRecords Documents,
    Services.FavouriteStore Favourites,
    string DraftsRoot,
    string DraftingAidsPath)
{
    public ILibraryWorkspaces Libraries { get; init; } = null;

    public MatterSourceHosts LiveMatters { get; init; } = null;

    public FiledCopyChecks FiledCopies { get; init; } = new ();

    public DraftTitles DraftTitles { get; init; } = new ();

    /// <summary>
    /// The thumbnails shown over the catalogue.
    /// </summary>
    public ITemplateThumbnailRenderer Thumbnails { get; init; } =
        NoThumbnails.Instance;

    /// <summary>
    /// Where to go for this template -- its own library's tree, or this
    /// one's. Without a publisher a primary template has no workspace.
    /// </summary>
    public LibraryWorkspace WorkspaceFor(TemplateCatalogue.Member member)
    {
        if (member.Primary)
        {
            return Publisher is null
                ? null
                : new LibraryWorkspace(Publisher, AfterPublish, DraftsRoot);
        }

        // Null when no library workspaces are set.
        return Libraries?.For(member.Key);
    }

    /// <summary>
    /// This set as the member's library finds it.
    /// </summary>
    /// <remarks>
    /// The publisher, its after-publish step and the root the drafts are
    /// kept under are taken from the member's library, so a shared
    /// template resolves in that template's library, not this one's.
    /// </remarks>
    public CreateSystems For(TemplateCatalogue.Member member)
    {
        // A primary template already resolves in this set, so it is returned as is rather than
        // copied.
        if (member.Primary) return this;

        var workspace = WorkspaceFor(member);

        // Without a workspace the copy cannot publish, because its publisher and after-publish
        // step are both null. Drafts go under a per-key folder, e.g. root "drafts" and key "x"
        // give "drafts/@x".
        if (workspace is null)
        {
            return this with
            {
                Publisher = null,
                AfterPublish = null,
                DraftsRoot = System.IO.Path.Combine(
                    DraftsRoot, $"@{member.Key}"),
            };
        }

        // Only these three members change. The directory, matters and other sources stay shared
        // with this set.
        return this with
        {
            Publisher = workspace.Publisher,
            AfterPublish = workspace.AfterPublish,
            DraftsRoot = workspace.DraftsRoot,
        };
    }
}
