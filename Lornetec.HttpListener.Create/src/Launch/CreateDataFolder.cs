using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using log4net;
using System.Linq;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Services;

namespace Lornetec.HttpListener.Create.Launch;

/// <summary>
/// Where the data folder keeps its own things, the template libraries among them. One library is one folder, so a
/// firm with two libraries is two folders side by side.
/// </summary>
public sealed class CreateDataFolder(string root)
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(CreateDataFolder));

    /// <summary>
    /// The parent folder holding each library on its own.
    /// </summary>
    public const string LibrariesFolder = "libraries";

    /// <summary>
    /// The folder of the primary library.
    /// </summary>
    public const string PrimaryFolder = "primary";

    /// <summary>
    /// Compared with the whole root-relative path, so only a matters file at the top of the starter
    /// folder is merged.
    /// </summary>
    private const string MattersName = "matters.json";

    // The single library items that move into a library folder on the way up. Templates and the journal and the tree
    // belong one to a library, while the rest of the data folder stays where it is.
    private static readonly (string name, bool directory)[] SingleLibrary =
    [
        ("templates", true),
        ("library-sync.json", false),
        ("library-tree.json", false),
        ("templates-checked.json", false),
    ];

    public string Root { get; } = root;

    /// <summary>
    /// The primary library: its own folder under the libraries once it has been moved there, and the data folder
    /// itself until then.
    /// </summary>
    public LibraryFolder Primary =>
        Directory.Exists(Path.Combine(Root, LibrariesFolder, PrimaryFolder))
            ? new LibraryFolder(Path.Combine(Root, LibrariesFolder, PrimaryFolder))
            : new LibraryFolder(Root);

    /// <summary>
    /// Where one licence's library lives: the primary library, or a folder named by the entry's key.
    /// </summary>
    public LibraryFolder Library(LibraryEntry entry)
    {
        // A non-primary library's folder is named by the entry's key as given, and is not created
        // here.
        return entry.Primary ? Primary : new LibraryFolder(Path.Combine(Root, LibrariesFolder, entry.Key));
    }

    /// <summary>
    /// The journal of the last syncs of the primary library.
    /// </summary>
    public string LibrarySyncJournal => Primary.Journal;

    /// <summary>
    /// What this machine has seen of the primary library.
    /// </summary>
    public string LibraryTree => Primary.Tree;

    /// <summary>
    /// Moves a template library kept straight in the data folder into the primary library folder. True once it is
    /// there.
    /// </summary>
    public bool MoveIntoLibraries()
    {
        string librariesFolder = Path.Combine(Root, LibrariesFolder);
        string target = Path.Combine(librariesFolder, PrimaryFolder);

        // Checked before the lock is taken, so every start after the move costs only this
        // directory test.
        if (Directory.Exists(target))
        {
            return true;
        }

        // The lock is taken on this folder, so the folder is created first.
        Directory.CreateDirectory(librariesFolder);

        // Another copy of this very routine may hold the lock while it is still moving; waiting it out finds the move
        // already made.
        using var locked = StoreLock.Hold(librariesFolder, MoveWait);

        // Checked again under the lock, because a copy that held it first may have finished the
        // move in the meantime.
        if (Directory.Exists(target))
        {
            return true;
        }

        // Moving piece by piece straight into the place would leave half a library behind whenever one thing would not
        // move. So every piece goes into a staging folder first, and only the one move at the end puts the library in
        // its place.
        string staging = Path.Combine(librariesFolder, ".primary.partial");
        // A staging folder left by an earlier failed start is reused as it is, and the pieces
        // already in it are skipped below.
        Directory.CreateDirectory(staging);
        try
        {
            foreach ((string resting, bool directory) in SingleLibrary)
            {
                string from = Path.Combine(Root, resting);
                string to = Path.Combine(staging, resting);

                // A piece already in staging came from an earlier attempt that could not be put
                // back, so it is not moved a second time.
                if (directory ? Directory.Exists(to) : File.Exists(to))
                {
                    continue;
                }

                if (directory)
                {
                    if (Directory.Exists(from))
                    {
                        AtomicFile.Move(() => Directory.Move(from, to), PieceMoveBudget);
                    }
                }
                else if (File.Exists(from))
                {
                    AtomicFile.Move(() => File.Move(from, to), PieceMoveBudget);
                }
            }

            // The staging folder is moved even where nothing was in the data folder to move.
            AtomicFile.Move(() => Directory.Move(staging, target), PieceMoveBudget);
            Log.Info($"Moved the template library copy into {target}");
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // PutBack is reached only after the move into place failed, so the library is left
            // where it was and the next start tries again.
            Log.Warn($"Could not move the template library copy into {target}; it stays where it is until the next start.", exception);

            // What was already moved goes back, so the data folder is whole again.
            PutBack(staging);
            return false;
        }
    }

    private void PutBack(string staging)
    {
        foreach ((string resting, bool directory) in SingleLibrary)
        {
            string to = Path.Combine(Root, resting);
            string from = Path.Combine(staging, resting);

            try
            {
                // A piece is never moved over one already back in the data folder; if both copies
                // exist, the staged one stays put.
                if (directory && Directory.Exists(from) && !Directory.Exists(to))
                {
                    Directory.Move(from, to);
                }
                else if (!directory && File.Exists(from) && !File.Exists(to))
                {
                    File.Move(from, to);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                Log.Error($"Could not put {from} back as {to}; the next start moves it on.", exception);
            }
        }

        try
        {
            // Staging is deleted only when empty, so a piece that could not go back stays there
            // for the next start to move on.
            if (Directory.Exists(staging) && !Directory.EnumerateFileSystemEntries(staging).Any())
            {
                Directory.Delete(staging);
            }
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Where the matters service remembers the delta cursor it last applied against, kept alongside the matters it
    /// describes.
    /// </summary>
    public string MatterListState => Path.Combine(Root, "matter-list-delta.json");

    /// <summary>
    /// Whether this is the first time this data folder has been used, claiming it.
    ///
    /// Claims once, ever. A flag file claimed with exclusive creation, so two instances starting against the same data
    /// folder do not both decide it is theirs. Returns false where someone already claimed it, and where the folder
    /// already held settings.
    /// </summary>
    public bool ClaimFirstRun(TimeProvider clock)
    {
        string claim = Path.Combine(Root, "first-run.done");

        if (File.Exists(claim))
        {
            return false;
        }

        // Whether there was something here before the claim. A data folder with a settings file in it is being set up
        // again rather than taken for the first time.
        bool alreadySetUp = File.Exists(Path.Combine(Root, "settings.json"));

        try
        {
            // On a first run the folder may not exist yet, and without it the exclusive create
            // would fail.
            Directory.CreateDirectory(Root);

            using FileStream stream = new(claim, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            stream.Write(Encoding.UTF8.GetBytes(clock.GetLocalNow().ToString("o", CultureInfo.InvariantCulture)));
        }
        catch (IOException) when (File.Exists(claim))
        {
            // The create failed because the file now exists, so another instance claimed it
            // between the check above and the create.
            return false;
        }
        catch (IOException exception)
        {
            // Any other failure still answers as the folder stood, so a first run is not lost just
            // because the flag file could not be written.
            Log.Warn("Could not record the first run; Get started may show again.", exception);
        }

        // For example, a fresh folder with no settings.json gives true once, while a folder that
        // already held settings gives false even though the flag is now written.
        return !alreadySetUp;
    }

    /// <summary>
    /// Copy the starter files into Root where nothing is already there. The starter templates go into the primary
    /// library, and only while no template library is named. Never overwrites anything, except a claimed template whose
    /// build copy is newer, and adds missing demo matters to an existing matters file; returns the root-relative paths
    /// that were seeded.
    /// </summary>
    public IReadOnlyList<string> Seed(string starter, string templateLibrary = null)
    {
        if (!Directory.Exists(starter))
        {
            // Without a starter folder nothing is seeded, and the empty list says so.
            return [];
        }

        // The build's templates are seeded only where no template library is named.
        bool libraryFirst = string.IsNullOrWhiteSpace(templateLibrary);

        List<string> seeded = [];

        // Templates already here whose build copy is a newer version of the same line; they are replaced once the rest
        // has been seeded.
        List<(string name, string source, string target)> forward = [];

        // The starter templates seeded now, claimed for the library sync.
        HashSet<string> adopted = new(StringComparer.Ordinal);

        foreach (string source in Directory.EnumerateFiles(starter, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(starter, source);
            // Only paths under the starter's templates folder count as the first library, and the
            // case of that folder name is ignored.
            bool firstLibrary = relative.StartsWith("templates" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

            if (firstLibrary && !libraryFirst)
            {
                continue;
            }

            // Primary.Root is the data folder itself until the library move has been made, so
            // templates can land in either place.
            string target = firstLibrary ? Path.Combine(Primary.Root, relative) : Path.Combine(Root, relative);

            if (File.Exists(target))
            {
                // An existing file is never overwritten here: at most it is queued for replacement
                // or, for the matters file, extended.
                if (MovesForward(relative, source, target))
                {
                    forward.Add((relative, source, target));
                }
                else if (relative == MattersName && AddMissingMatters(source, target))
                {
                    seeded.Add(relative);
                }

                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target));

            File.Copy(source, target);

            Log.Info($"Seeded {target}");

            seeded.Add(relative);

            // The second segment names the template, and a file lying straight in templates names
            // none. For example, templates/leases/x/current.json adopts leases.
            if (firstLibrary &&
                relative.Split(Path.DirectorySeparatorChar) is [LibraryFolder.TemplatesName, var templateId, _, ..])
            {
                adopted.Add(templateId);
            }
        }

        if (adopted.Count > 0)
        {
            try
            {
                // If the claim fails, that is logged and seeding goes on, and the copied files
                // stay.
                TemplateLibrarySync.Claim(LibrarySyncJournal, adopted);
            }
            catch (IOException exception)
            {
                Log.Warn("Could not claim the starter templates for the library sync; a firm library publishing the same ids will not replace them.", exception);
            }
        }

        // The newer build copies, put into place now the rest has been seeded.
        foreach ((string name, string source, string target) in forward)
        {
            // Overwriting is allowed only for entries that MovesForward passed, so nothing else
            // already present is replaced.
            File.Copy(source, target, overwrite: true);

            Log.Info($"Moved {target} on to the build's version");

            seeded.Add(name);
        }

        return seeded;
    }

    // The matters file. Only the demo matters whose id is not there yet are added, so a customer's own matters are
    // left alone.
    private static bool AddMissingMatters(string source, string target)
    {
        try
        {
            if (JsonNode.Parse(File.ReadAllText(source)) is not JsonArray template
                || JsonNode.Parse(File.ReadAllText(target)) is not JsonArray existing)
            {
                return false;
            }

            // An id that is not a JSON string throws InvalidOperationException, which the catch
            // below turns into leaving the file as it was.
            HashSet<string> ids = existing.Select(matter => matter?["id"]?.GetValue<string>()).ToHashSet(StringComparer.Ordinal);
            // A demo matter without an id is never added.
            List<JsonNode> missing = template.Where(matter => matter?["id"]?.GetValue<string>() is { } id && !ids.Contains(id)).ToList();

            if (missing.Count == 0)
            {
                return false;
            }

            foreach (JsonNode matter in missing)
            {
                // The template's own nodes have to be cloned, as a JSON node can only have one parent.
                existing.Add(matter.DeepClone());
            }

            string staging = target + ".seeding";

            // The JSON goes to a side file that is then moved over the target, so a failed write
            // never leaves a half-written matters file.
            File.WriteAllText(staging, existing.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(staging, target, overwrite: true);

            Log.Info($"Added {missing.Count} demo matter(s) to {target}");

            return true;
        }
        catch (Exception exception) when (exception is IOException or JsonException or InvalidOperationException)
        {
            Log.Warn($"Could not add the build's demo matters to {target}; it is kept as it was.", exception);

            return false;
        }
    }

    private bool MovesForward(string relative, string source, string target)
    {
        // Only the current.json of a template this machine has claimed for the library sync.
        if (relative.Split(Path.DirectorySeparatorChar) is not [LibraryFolder.TemplatesName, var templateId, "current.json"] ||
            !TemplateLibrarySync.IsClaimed(LibrarySyncJournal, templateId))
        {
            return false;
        }

        // The build's copy replaces the kept one only while the kept one is active and the build's is a newer version.
        TemplateCurrent kept = TemplateLibrarySync.CurrentOf(Path.GetDirectoryName(target));
        TemplateCurrent built = TemplateLibrarySync.CurrentOf(Path.GetDirectoryName(source));

        // For example, an active kept copy at version 3 gives way to a build copy at version 4,
        // but not to one at version 3. A kept copy that is not active, or a build copy whose
        // current cannot be read, always stays.
        return kept is { Status: "active" } &&
               built is not null &&
               built.Version > kept.Version;
    }

    /// <summary>
    /// The time allowed to wait for the lock while another copy makes the whole move, as against
    /// the two-second budget for each piece.
    /// </summary>
    private static readonly TimeSpan MoveWait = TimeSpan.FromSeconds(30);

    // How long the move of one piece may keep trying.
    private static readonly TimeSpan PieceMoveBudget = TimeSpan.FromSeconds(2);
}
