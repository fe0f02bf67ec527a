using System.Text.Json;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Services;
using log4net;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// Where template versions are written: somewhere that can be read back, and that any
/// number of computers can see. <see cref="FolderLibraryPublisher"/> writes to a directory that several computers
/// mount.
/// </summary>
public interface ILibraryPublisher
{
    /// <summary>What the user is looking at when they have to hunt for the file by hand</summary>
    string Description { get; }

    Task WriteAsync(string path, byte[] content, CancellationToken cancellationToken);

    /// <summary>
    /// Writes <paramref name="content"/> only where nothing is at <paramref name="path"/> yet:
    /// <c>true</c> when written, <c>false</c> when something already exists under that <paramref name="path"/>.
    /// Callers need to consider that a refusal like this is a customer error, not a crash.
    /// </summary>
    /// <remarks>
    /// Checking the path before writing is racy, since two computers putting up
    /// the same version would both see it free: the write itself either happens or says that it is taken.
    ///
    /// In the folder library it is the filesystem's <see cref="FileMode.CreateNew"/>.
    /// </remarks>
    Task<bool> CreateAsync(string path, byte[] content, CancellationToken cancellationToken);

    /// <summary>Removes what is at <paramref name="path"/>.</summary>
    Task DeleteAsync(string path, CancellationToken cancellationToken);

    // Remaining members have default implementations to make future editing of the interface easier
    // where the library used for storage cannot or does not need to do more.

    /// <summary>Whether the library can be reached; <c>true</c> unless a library says otherwise.</summary>
    bool IsAvailable => true;

    /// <summary>
    /// What the library refuses to do, phrased as a user would be told it, or
    /// <c>null</c> when it can be written to.
    /// </summary>
    Task<string?> RefusalAsync(CancellationToken cancellationToken) => Task.FromResult<string?>(null);

    // Same contract as RefusalAsync, but checked where the work is going.
    Task<string?> RefusalAsync(string folder, CancellationToken cancellationToken) => RefusalAsync(cancellationToken);

    /// <summary>
    /// What is at <paramref name="path"/>, <c>null</c> when nothing is there.
    /// </summary>
    Task<byte[]?> ReadAsync(string path, CancellationToken cancellationToken) => Task.FromResult<byte[]?>(null);

    /// <summary>The whole library, or <c>null</c> where it cannot be listed.</summary>
    Task<LibraryTree?> TreeAsync(CancellationToken cancellationToken) => Task.FromResult<LibraryTree?>(null);
}

/// <summary>
/// A template library that is a folder, on this computer or on a team's shared drive.
/// </summary>
public sealed class FolderLibraryPublisher(string root) : ILibraryPublisher
{
    /// <summary>Shown when the library can be read but not written to.</summary>
    public const string ReadOnlyLibrary =
        "You can read the template library but not publish to it. Ask whoever runs it for write access.";

    /// <summary>
    /// <see cref="FolderLibraryPublisher.ReadOnlyLibrary"/> for the other kind of failure: a path that fails for another
    /// reason is not a read only library, it is one that cannot be reached, and says so.
    /// </summary>
    public const string Unreachable =
        "Lornetec Create could not reach the template library to check that you can publish to it. " +
        "Check you are signed in and the library can be reached, then read it again.";

    /// <summary>The library's root</summary>
    private readonly string _root = Path.GetFullPath(root);

    /// <summary>
    /// The full path, so that a person looking for a file by hand knows where to go.
    /// </summary>
    public string Description => _root;

    /// <summary>
    /// The whole library, where <see cref="FolderLibrarySource"/> says a library is: the documents at the root and the
    /// team folders.
    ///
    /// <para>Where the root is not there yet there is nothing in the library, and saying what is true
    /// beats refusing to hand out an empty one.</para>
    /// </summary>
    public Task<LibraryTree?> TreeAsync(CancellationToken cancellationToken) =>
        Task.FromResult<LibraryTree?>(
            new(
                Directory.Exists(_root)
                    ? new FolderLibrarySource(_root)
                    : new NothingYet(_root),
                null));

    public async Task<byte[]?> ReadAsync(string path, CancellationToken cancellationToken)
    {
        var target = Path.GetFullPath(Path.Combine(_root, path));

        // The separator is appended so that a sibling such as "/lib-old" next to a root of "/lib"
        // does not pass as inside it. The root itself also fails, because a full path equal to the
        // root has no trailing separator.
        if (!target.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new LibraryWriteException($"'{path}' is outside the template library.");

        return File.Exists(target) ? await File.ReadAllBytesAsync(target, cancellationToken).ConfigureAwait(false) : null;
    }

    public Task<string?> RefusalAsync(CancellationToken cancellationToken) =>
        Task.FromResult<string?>(ShareRefusal(_root));

    /// <summary>
    /// The folder is taken relative to the library root.
    /// </summary>
    public Task<string?> RefusalAsync(string folder, CancellationToken cancellationToken) =>
        Task.FromResult<string?>(ShareRefusal(Path.Combine(_root, folder)));

    /// <summary>
    /// Why the nearest existing step towards <paramref name="folder"/> cannot be written, or
    /// <c>null</c> when it can.
    ///
    /// <para>The nearest existing step is checked since the folder itself might not have been
    /// made yet. There is no better way to find out than to try.</para>
    /// </summary>
    public static string? ShareRefusal(string folder)
    {
        var checking = NearestExisting(folder);
        // Null means not even the top of the path exists, for example a drive that is not mounted.
        // That is reported as unreachable, not as read only.
        if (checking == null) return Unreachable;

        try
        {
            // Creating and putting away, without writing a byte, is what answers it.
            using (new FileStream(
                       Path.Combine(checking, $".create-write-check-{Guid.NewGuid():N}"),
                       FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
            {
            }

            return null;
        }
        catch (UnauthorizedAccessException)
        {
            // Reaching an existing folder and being denied there is what marks the library as read
            // only.
            return ReadOnlyLibrary;
        }
        catch (IOException)
        {
            // Any other I/O failure is treated as the share being out of reach, so the user is not
            // told to ask for access they may already have.
            return Unreachable;
        }
    }

    /// <returns>The nearest step at or above <paramref name="folder"/> that is there to be tried</returns>
    private static string? NearestExisting(string folder)
    {
        // GetDirectoryName returns null above the top of the path, and that ends the walk.
        for (var step = Path.GetFullPath(folder); step != null; step = Path.GetDirectoryName(step))
            if (Directory.Exists(step)) return step;

        return null;
    }

    public async Task WriteAsync(string path, byte[] content, CancellationToken cancellationToken)
    {
        var target = Resolve(path);

        // Written aside and moved into place, so nobody reading the library sees a half written file.
        var staged = target + ".publishing";
        await File.WriteAllBytesAsync(staged, content, cancellationToken).ConfigureAwait(false);
        // The move overwrites because current.json is replaced on every publish and every
        // retirement.
        File.Move(staged, target, overwrite: true);
    }

    public async Task<bool> CreateAsync(string path, byte[] content, CancellationToken cancellationToken)
    {
        var target = Resolve(path);

        FileStream file;
        try
        {
            // CreateNew is the check and the write in one step. If two computers race, exactly one
            // of them gets the file.
            file = new FileStream(target, FileMode.CreateNew, FileAccess.Write);
        }
        // Only something already being there is a refusal; anything else is the share not being reachable or not
        // allowing the write, which is not the template already being published and must not read as such.
        catch (IOException) when (File.Exists(target)) { return false; }

        try
        {
            await using (file)
                await file.WriteAsync(content, cancellationToken).ConfigureAwait(false);
            // A false return is only ever produced by the exception filter above, when the file
            // already exists.
            return true;
        }
        catch
        {
            // A file this call created but could not fill is taken back, so the version stays free.
            File.Delete(target);
            throw;
        }
    }

    public Task DeleteAsync(string path, CancellationToken cancellationToken)
    {
        var target = Resolve(path);

        // The path can name a whole folder as well as a single file, and a folder goes with
        // everything in it.
        if (Directory.Exists(target))
            Directory.Delete(target, recursive: true);
        else
            File.Delete(target);

        // A team folder emptied takes itself away with what it held.
        for (var up = Path.GetDirectoryName(target); up != null && IsInside(_root, up)
                                                            && !Directory.EnumerateFileSystemEntries(up).Any();
             up = Path.GetDirectoryName(up))
            Directory.Delete(up);

        return Task.CompletedTask;
    }

    /// <summary>
    /// A path that would land outside the library is refused rather than written.
    /// </summary>
    private string Resolve(string path)
    {
        // Combine followed by GetFullPath collapses any ".." segments before the containment
        // check, so "a/../../x" is judged by where it really lands.
        var target = Path.GetFullPath(Path.Combine(_root, path));
        if (!IsInside(_root, target))
            throw new ArgumentException($"'{path}' is not inside the library.", nameof(path));

        // Parent folders are made here, so a version folder that does not exist yet is ready for
        // CreateNew or the staged write. DeleteAsync also goes through this, and its upward loop
        // removes any empty folders left behind.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        return target;
    }

    /// <summary>
    /// <paramref name="path"/> is below where the library is.
    /// </summary>
    internal static bool IsInside(string root, string path)
    {
        // Worked through with a root of /lib: /lib/a/b gives "a/b" and is inside. /lib gives "."
        // and is not. /lib-old gives "../lib-old" and is not. On Windows, a path on another drive
        // comes back rooted and is not inside either.
        var relative = Path.GetRelativePath(Path.GetFullPath(root), Path.GetFullPath(path));
        // Only ".." on its own or followed by a separator means upward, so an entry whose name
        // merely begins with two dots still counts as inside.
        return relative != "." && relative != ".." &&
               !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) &&
               !Path.IsPathRooted(relative);
    }

    /// <summary>
    /// Until something is published there is no folder to list. What the publisher is saying is still true, that there
    /// is nothing there, and it beats a refusal to hand out an empty library.
    /// </summary>
    private sealed class NothingYet(string root) : ILibrarySource
    {
        public string Description => root;

        public Task<IReadOnlyList<LibraryItem>> ChildrenAsync(string folderId, CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyList<LibraryItem>>(Array.Empty<LibraryItem>());

        /// <summary>
        /// ChildrenAsync never lists anything, so no item handed here can have come from this
        /// source.
        /// </summary>
        public Task<Stream> OpenAsync(LibraryItem file, CancellationToken cancellationToken) =>
            throw new FileNotFoundException(file.Name);
    }
}

public sealed class LibraryWriteException(string message) : Exception(message);

public sealed class PublishRefusedException(string message) : Exception(message);

/// <summary>
/// Publishing template versions to a library, and retiring them.
/// </summary>
public static partial class TemplatePublishing
{
    /// <summary>
    /// The library's JSON form, indented since these files are the ones a person is sent to look at.
    /// </summary>
    private static readonly JsonSerializerOptions Form = new(CreateJson.Options) { WriteIndented = true };

    private static readonly ILog Log = LogManager.GetLogger(typeof(TemplatePublishing));

    /// <summary>
    /// The version a template's form is published as, built from its form and from what each slot
    /// means, which the form itself declares only by name.
    /// <paramref name="previous"/> is <c>null</c> for a template that is not published at all yet, so its first version (1).
    /// </summary>
    public static Template NextVersion(
        Template form, IReadOnlyDictionary<string, TemplateSlotDefinition> slots, Template? previous)
    {
        // A template not published yet starts at version 1 with nothing retired.
        if (previous is null) return form with { Version = 1, Slots = slots, Retired = new(), MustUpdate = null };

        // The number always comes from the previous version. Whatever Version the form carries is
        // ignored.
        var version = previous.Version + 1;

        // Ids are compared ordinally, so "Name" and "name" are different fields.
        var declared = form.Fields.Select(field => field.Id).ToHashSet(StringComparer.Ordinal);
        // A field whose id appears in a current field's PreviousIds was renamed, not retired. For
        // example, with previous fields a, b, d and new fields a and c (where c lists b as a
        // previous id), only d is retired, with In set to this new version.
        var renamedAway = form.Fields.SelectMany(field => field.PreviousIds).ToHashSet(StringComparer.Ordinal);

        return form with
        {
            Id = previous.Id,
            Version = version,
            Slots = slots,
            MustUpdate = null,
            Retired = new TemplateRetired
            {
                // Everything previously declared, whether or not this version still uses it,
                // keeps the slot it had: a document produced before this version names them,
                // and a newer template wearing an old name is the ambiguity this exists to prevent.
                Slots = new List<string>(previous.Retired.Slots.Concat(previous.Slots.Keys.Where(slot => !slots.ContainsKey(slot)))
                    .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)),
                Regions = new List<string>(previous.Retired.Regions.Concat(
                        previous.Regions.Keys.Where(region => !form.Regions.ContainsKey(region)))
                    .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)),

                // A version's answers are its business and persist as each was given: a document
                // produced before a field was retired still reads its answers as they were.
                Fields =
                [
                    ..previous.Retired.Fields,
                    ..previous.Fields
                        .Where(field => !declared.Contains(field.Id) && !renamedAway.Contains(field.Id))
                        .Select(field => new RetiredField { Id = field.Id, In = version })
                ],
            },
        };
    }

    /// <summary>
    /// Writes one version of a template to the library: the Word file itself, and its form next to it,
    /// written as <c>template.json</c>, then points <c>current.json</c> at the new version.
    /// </summary>
    public static async Task PublishAsync(
        ILibraryPublisher library, Template version, byte[] wordTemplate, CancellationToken cancellationToken,
        TemplateThumbnail? thumbnail = null)
    {
        // Checking runs before anything is written, so a refused version leaves nothing in the
        // library.
        version = Checked(version, wordTemplate);

        // Invariant culture keeps the folder name the same on every computer, whatever its
        // regional settings.
        var folder = $"{version.Id}/versions/{version.Version.ToString(System.Globalization.CultureInfo.InvariantCulture)}";

        // Created, never overwritten: a second owner publishing the same version is refused
        // rather than written on top of the first.
        if (!await library.CreateAsync($"{folder}/template.docx", wordTemplate, cancellationToken).ConfigureAwait(false))
            throw new PublishRefusedException(AlreadyPublished(version));

        // The form written is the one checked above, so what a reader of the library opens
        // matches the Word file next to it.
        var formCreated = false;
        // The cleanup uses CancellationToken.None, so a cancelled publish still removes the Word
        // file rather than leaving a version without its form.
        try
        {
            // formCreated stays false both when the form is refused and when CreateAsync throws.
            // The finally block relies on that to take the Word file back in either case.
            formCreated = await library.CreateAsync($"{folder}/template.json",
                JsonSerializer.SerializeToUtf8Bytes(version, Form), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Whatever stops the form's write, such as a refusal or a network that has gone, the Word file
            // is taken back with it, so no version stands without its form.
            if (!formCreated)
                await library.DeleteAsync($"{folder}/template.docx", CancellationToken.None).ConfigureAwait(false);
        }

        // Reaching here means the form's path was already taken even though the Word file was
        // free, and that is reported the same way as a taken version.
        if (!formCreated)
            throw new PublishRefusedException(AlreadyPublished(version));

        // The thumbnail is filed after the version, which stands without it.
        if (thumbnail != null)
            await FileThumbnailAsync(library, folder, thumbnail, cancellationToken).ConfigureAwait(false);

        // Points current.json at this version.
        await library.WriteAsync($"{version.Id}/current.json",
            JsonSerializer.SerializeToUtf8Bytes(new TemplateCurrent { Version = version.Version }, Form),
            cancellationToken).ConfigureAwait(false);
    }

    /// <returns>
    /// <paramref name="version"/> as the library should receive it: its <see cref="Template.Requires"/> as the Word file it is
    /// written with asks for, its format stamped from that file, and checked against the template rules.
    ///
    /// <para>This is the one place a version starts being written to the library, which every writer goes
    /// through.</para>
    /// </returns>
    public static Template Checked(Template version, byte[] wordTemplate)
    {
        // Requirements are worked out here, where every version starts being written, so no writer can skip them.
        var asked = TemplateRequirements.Of(wordTemplate);
        version = version with
        {
            Requires = asked, AlsoRequires = TemplateRequirements.Added(version.AlsoRequires, asked)
        };

        // The format is stamped from the same bytes that PublishAsync writes as template.docx.
        version = TemplateFormat.Stamped(version, wordTemplate);

        // Checked from a copy here, since TemplateRules reads a file or a folder and a template's checks need both,
        // but this one may not have been written anywhere yet for them to read.
        var checking = Path.Combine(Path.GetTempPath(), $"create-publish-{Guid.NewGuid():N}");
        // The Guid gives each check its own folder, so publishes running at the same time do not
        // check each other's files.
        Directory.CreateDirectory(checking);
        try
        {
            File.WriteAllBytes(Path.Combine(checking, "template.docx"), wordTemplate);
            // Only the copy being checked points at the temporary folder. The version returned
            // keeps its own Directory.
            if (TemplateRules.Problem(version with { Directory = checking }) is { } problem)
                throw new PublishRefusedException(
                    $"Version {version.Version} of '{version.Id}' cannot be published: {problem}.");
        }
        finally
        {
            // The folder is removed whether the check passes or throws, including when a version
            // is refused.
            Directory.Delete(checking, recursive: true);
        }

        // What is returned here is what PublishAsync serialises as template.json.
        return version;
    }

    /// <summary>
    /// This is the message for a path that was already taken, never for a share that could not be
    /// written.
    /// </summary>
    private static string AlreadyPublished(Template version) =>
        $"Version {version.Version} of '{version.Id}' is already in the library: " +
        "another owner has published since this computer last synced. " +
        "Sync, check their version, and publish again.";

    /// <summary>
    /// Marks the one in the library unusable, with the version that replaced it when it has been
    /// superseded, as <c>current.json</c> carries both. This does not touch the designs
    /// made from it.
    /// </summary>
    public static Task RetireAsync(
        ILibraryPublisher library, Template current, CancellationToken cancellationToken,
        string? supersededBy = null) =>
        RetireAsync(library, current.Id, current.Version, cancellationToken, supersededBy);

    /// <summary>
    /// The pointer is overwritten rather than created, because retiring replaces a current.json
    /// that already exists. The version number is kept alongside the retired status.
    /// </summary>
    public static Task RetireAsync(
        ILibraryPublisher library, string id, int version, CancellationToken cancellationToken,
        string? supersededBy = null) =>
        library.WriteAsync($"{id}/current.json",
            JsonSerializer.SerializeToUtf8Bytes(
                new TemplateCurrent { Version = version, Status = "retired", SupersededBy = supersededBy }, Form),
            cancellationToken);
}

/// <summary>
/// A region of a template: the condition it is shown under and what fills or repeats it.
/// </summary>
public sealed class TemplateRegion
{
    public TemplateCondition When { get; init; } = null!;

    public string Repeat { get; init; } = null!;

    public string Clause { get; init; } = null!;

    public string Clauses { get; init; } = null!;

    public string Block { get; init; } = null!;

    public IReadOnlyDictionary<string, string> Terms { get; init; } = null!;

    public IReadOnlyDictionary<string, string> ClauseStyles { get; init; } = null!;

    public string Description { get; init; } = null!;
}

/// <summary>
/// A condition on a template's answers, written the way the version file says it.
/// </summary>
public sealed class TemplateCondition
{
    /// <summary>The question asked, as written in the library</summary>
    public string Field { get; init; } = null!;
    
    /// <summary>
    /// Make sure you always compare to the <b>value</b> of the chosen answer rather than the selected answer's label,
    /// which is what is shown.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("equals")]
    public string EqualTo { get; init; } = null!;

    /// <summary>
    /// The answer is any of these values.
    /// </summary>
    public IReadOnlyList<string> In { get; init; }  = null!;

    /// <summary>
    /// Whether the question was actually answered, regardless of
    /// what the answer was.
    /// </summary>
    public bool? Answered { get; init; } = null!;

    /// <summary>
    /// For a count field, the least number given.
    /// </summary>
    public int? AtLeast { get; init; }

    /// <summary>
    /// For a count field, the most number given.
    /// </summary>
    public int? AtMost { get; init; }

    /// <summary>
    /// An answer with several values includes this one.
    /// </summary>
    public string Includes { get; init; } = null!;

    /// <summary>
    /// The condition that must not hold.
    /// </summary>
    public TemplateCondition Not { get; init; } = null!;

    /// <summary>
    /// Conditions that must all hold.
    /// </summary>
    public IReadOnlyList<TemplateCondition> All { get; init; } = null!;

    /// <summary>
    /// Conditions of which at least one must hold.
    /// </summary>
    public IReadOnlyList<TemplateCondition> Any { get; init; } = null!;
}
