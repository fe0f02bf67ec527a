using System.IO.Compression;
using System.Security.Cryptography;
using Lornetec.HttpListener.Create.Extensibility;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// The files one migration works through, in the order they were added: each read once into
/// memory with the folder it was found in, what it is, and what has been said about it. Files
/// the library's kept list names but this session has not been given stand as remembered, with
/// no bytes, until they are added again.
/// </summary>
public sealed class MigrationWorkspace
{
    /// <summary>How many folder levels inside the chosen one are walked.</summary>
    public const int MaxDepth = 6;

    /// <summary>How many files one folder adds.</summary>
    public const int MaxFiles = 1000;

    /// <summary>The largest file read.</summary>
    public const long MaxBytes = 64L * 1024 * 1024;

    // The names Create reads: Word, Rich Text, PDF, HotDocs and docassemble files, and the zips
    // that carry them.
    private static readonly string[] Readable =
    [
        ".docx", ".dotx", ".docm", ".dotm", ".doc", ".dot", ".rtf", ".pdf", ".wpd", ".wpt",
        ".ttx", ".hft", ".hpt", ".cmp", ".hdl", ".anx", ".xml", ".yml", ".yaml", ".zip", ".hdpkg",
    ];

    private readonly object _gate = new();
    private readonly List<Entry> _entries = [];

    /// <summary>The migration records of the library, by template id, as last read.</summary>
    public IReadOnlyDictionary<string, MigrationRecord> Records { get; set; } =
        new Dictionary<string, MigrationRecord>(StringComparer.Ordinal);

    /// <summary>The reader the owner picked for a file, by the file's key.</summary>
    public Dictionary<string, string> Readers { get; } = new(StringComparer.Ordinal);

    /// <summary>The kept list as it was last read or written, to skip writing it unchanged.</summary>
    public byte[]? Saved { get; set; }

    /// <summary>Whether the kept list has been read into this workspace.</summary>
    public bool Restored { get; set; }

    /// <summary>The files, in the order they were added.</summary>
    public IReadOnlyList<Entry> Entries
    {
        get
        {
            lock (_gate)
                return [.. _entries];
        }
    }

    /// <summary>Whether a file of this name is one a migration reads.</summary>
    public static bool Reads(string name) =>
        Readable.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether the file is a HotDocs library: the firm's index of its templates.</summary>
    public static bool IsLibraryName(string fileName) =>
        Path.GetExtension(fileName).Equals(".hdl", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the file is one a template is drafted from.</summary>
    public static bool IsTemplate(Entry entry) => entry.Kind is "template" or "word97" or "rtf";

    /// <summary>The file's bytes; a remembered file has none to give.</summary>
    /// <exception cref="FileNotFoundException">The file was not added in this session.</exception>
    public static byte[] Bytes(Entry entry) =>
        entry.Held ?? throw new FileNotFoundException($"{entry.Name} was listed in an earlier session and is not here now.");

    /// <summary>The file a template is drafted from, as a Word file: an old Word or Rich Text file is converted.</summary>
    /// <exception cref="InvalidDataException">An old file is locked or cannot be read.</exception>
    public static (string Name, byte[] Bytes) Template(Entry entry) =>
        entry.Kind is "word97" or "rtf" ? LegacyWordFiles.ToWord(entry.Name, Bytes(entry)) : (entry.Name, Bytes(entry));

    /// <summary>The file a source names: its folder and name, with either slash and in any case, or its key.</summary>
    public Entry? Find(string? source)
    {
        if (string.IsNullOrWhiteSpace(source))
            return null;
        var wanted = source.Trim().Replace('\\', '/').Trim('/');
        lock (_gate)
            return _entries.FirstOrDefault(entry => entry.Id.Equals(wanted, StringComparison.OrdinalIgnoreCase))
                ?? _entries.FirstOrDefault(entry => entry.Key == source);
    }

    /// <summary>The bytes of another file in the entry's folder, by name, or null where there is none.</summary>
    public Func<string, byte[]?> SiblingsOf(Entry entry)
    {
        var beside = Entries.Where(other => !ReferenceEquals(other, entry) && other.Held is not null
            && other.Folder.Equals(entry.Folder, StringComparison.OrdinalIgnoreCase)).ToList();
        return name => beside.FirstOrDefault(other => other.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Held;
    }

    /// <summary>
    /// Adds files given with the folder each was found in; a file of the same folder and name
    /// takes the place of the one there. Gives the sources of the files added.
    /// </summary>
    public IReadOnlyList<string> AddFiles(IEnumerable<(string Name, byte[] Bytes, string Folder)> files, TemplateImporterRegistry importers)
    {
        var added = new List<string>();
        lock (_gate)
        {
            foreach (var (name, bytes, folder) in files)
                if (Path.GetFileName(name.Replace('\\', '/')) is { Length: > 0 } leaf)
                    added.AddRange(Add(leaf, bytes, Clean(folder ?? string.Empty), null));
            Link(importers);
        }
        return added;
    }

    /// <summary>
    /// Adds every file Create reads in a folder on this computer and the folders inside it, up to
    /// <see cref="MaxDepth"/> levels down. Gives notes on what was left out, then the sources added.
    /// </summary>
    /// <exception cref="DirectoryNotFoundException">There is no such folder.</exception>
    public IReadOnlyList<string> AddFolder(string folder, TemplateImporterRegistry importers)
    {
        var root = new DirectoryInfo(folder.Trim());
        if (!root.Exists)
            throw new DirectoryNotFoundException($"There is no folder at {folder}.");

        var files = new List<(string Name, byte[] Bytes, string Folder)>();
        var notes = new List<string>();
        int others = 0, tooLarge = 0;
        Walk(root, string.Empty, 0);
        if (others > 0)
            notes.Add($"{others} other {(others == 1 ? "file was" : "files were")} left out: Create reads Word, Rich Text, PDF, HotDocs and docassemble files");
        if (tooLarge > 0)
            notes.Add($"{tooLarge} {(tooLarge == 1 ? "file is" : "files are")} larger than 64 MB and left out");
        return [.. notes.Distinct(), .. AddFiles(files, importers)];

        // Returns false once the cap is reached, which stops the whole walk.
        bool Walk(DirectoryInfo directory, string path, int depth)
        {
            foreach (var file in directory.EnumerateFiles().OrderBy(file => file.Name, StringComparer.OrdinalIgnoreCase))
            {
                if (!Reads(file.Name))
                {
                    others++;
                    continue;
                }
                if (files.Count >= MaxFiles)
                {
                    notes.Add($"the folder has more than {MaxFiles} Word files; the first {MaxFiles} were added: add its folders one at a time for the rest");
                    return false;
                }
                if (file.Length > MaxBytes)
                {
                    tooLarge++;
                    continue;
                }
                files.Add((file.Name, File.ReadAllBytes(file.FullName), path));
            }

            var below = directory.EnumerateDirectories().OrderBy(sub => sub.Name, StringComparer.OrdinalIgnoreCase).ToList();
            if (depth >= MaxDepth)
            {
                if (below.Count > 0)
                    notes.Add($"folders more than {MaxDepth} deep under the one chosen were left out: choose a deeper folder for those");
                return true;
            }
            return below.All(sub => Walk(sub, path.Length == 0 ? sub.Name : path + "/" + sub.Name, depth + 1));
        }
    }

    /// <summary>Takes every file out, remembered ones too.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            _entries.Clear();
            Readers.Clear();
        }
    }

    /// <summary>Takes the named files out, with whatever was opened out of them.</summary>
    public void Remove(params string[] sources)
    {
        var gone = sources.Select(Find).OfType<Entry>().Select(entry => entry.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        lock (_gate)
        {
            _entries.RemoveAll(entry => gone.Contains(entry.Id) || gone.Any(id => entry.Folder.StartsWith(id + "/", StringComparison.OrdinalIgnoreCase) || entry.Folder.Equals(id, StringComparison.OrdinalIgnoreCase)));
            foreach (var entry in _entries.Where(entry => entry.ComponentOf is { } of && gone.Contains(of)))
                entry.ComponentOf = null;
        }
    }

    /// <summary>The list kept in the library, so the next session starts where this one left off.</summary>
    public List<Listed> List()
    {
        lock (_gate)
            return [.. _entries.Select(entry => new Listed(entry.Key, entry.Name, entry.Folder, entry.Size))];
    }

    /// <summary>Takes in a kept list: each file not here already stands as remembered.</summary>
    public void Remember(IEnumerable<Listed> listed)
    {
        lock (_gate)
        {
            foreach (var kept in listed.Where(kept => kept is { Key.Length: > 0, Name.Length: > 0 }))
            {
                var folder = Clean(kept.Folder ?? string.Empty);
                var id = folder.Length == 0 ? kept.Name : folder + "/" + kept.Name;
                if (_entries.Any(entry => entry.Key == kept.Key || entry.Id.Equals(id, StringComparison.OrdinalIgnoreCase)))
                    continue;
                _entries.Add(new Entry
                {
                    Id = id, Key = kept.Key, Name = kept.Name, Folder = folder, Size = kept.Size, Kind = "remembered",
                });
            }
        }
    }

    // Adds one file, replacing one of the same source or a remembered one of the same content;
    // a zip is opened and what it carries is added under it. Gives the sources added.
    private IEnumerable<string> Add(string name, byte[] bytes, string folder, string? path)
    {
        var id = folder.Length == 0 ? name : folder + "/" + name;
        var key = Convert.ToHexStringLower(SHA256.HashData(bytes));
        _entries.RemoveAll(entry => entry.Id.Equals(id, StringComparison.OrdinalIgnoreCase)
            || entry.Kind == "remembered" && entry.Key == key);
        var entry = new Entry
        {
            Id = id, Key = key, Name = name, Folder = folder, Path = path, Size = bytes.LongLength,
            Kind = KindOf(name, bytes), Held = bytes,
        };
        _entries.Add(entry);
        var added = new List<string> { id };
        if (entry.Kind == "archive" && path is null)
        {
            var opened = Opened(bytes).SelectMany(inner =>
                Add(inner.Name, inner.Bytes, inner.Folder.Length == 0 ? id : id + "/" + inner.Folder, inner.Path)).ToList();
            if (opened.Count > 0)
                entry.Kind = "opened";
            added.AddRange(opened);
        }
        return added;
    }

    // What a file is, by its name and first bytes.
    private static string KindOf(string name, byte[] bytes)
    {
        var extension = Path.GetExtension(name).ToLowerInvariant();
        if (IsLibraryName(name))
            return "library";
        if (extension == ".cmp")
            return "component";
        if (extension is ".zip" or ".hdpkg" && bytes.AsSpan().StartsWith("PK\u0003\u0004"u8))
            return "archive";
        if (LegacyWordFiles.Converts(name, bytes))
            return VbaCompoundFile.HasMagic(bytes) ? "word97" : "rtf";
        return WordFile.Is(name, bytes) || extension == ".pdf" && bytes.AsSpan().StartsWith("%PDF"u8) ? "template" : "other";
    }

    // The files a zip carries that Create reads; a damaged zip carries none.
    private static List<(string Name, byte[] Bytes, string Folder, string Path)> Opened(byte[] bytes)
    {
        var found = new List<(string, byte[], string, string)>();
        try
        {
            using var archive = new ZipArchive(new MemoryStream(bytes, false), ZipArchiveMode.Read);
            foreach (var item in archive.Entries.Where(item => item.Length is > 0 and <= MaxBytes && Reads(item.Name)).Take(MaxFiles))
            {
                using var stream = item.Open();
                using var copy = new MemoryStream();
                stream.CopyTo(copy);
                var path = item.FullName.Replace('\\', '/');
                found.Add((item.Name, copy.ToArray(), Clean(System.IO.Path.GetDirectoryName(path) ?? string.Empty), path));
            }
        }
        catch (InvalidDataException)
        {
            found.Clear();
        }
        return found;
    }

    // Which template each component file is read with, and what a HotDocs library says of the
    // templates it names.
    private void Link(TemplateImporterRegistry importers)
    {
        var listed = _entries.Where(entry => entry.Kind == "library").SelectMany(entry =>
        {
            using var stream = new MemoryStream(entry.Held!, false);
            return HotDocsLibrary.Read(stream);
        }).ToList();
        foreach (var template in _entries.Where(IsTemplate))
        {
            var item = listed.FirstOrDefault(item => item.File.Equals(template.Name, StringComparison.OrdinalIgnoreCase));
            template.LibraryTitle = item?.Title ?? template.LibraryTitle;
            template.LibraryDescription = item?.Description ?? template.LibraryDescription;
        }
        foreach (var component in _entries.Where(entry => entry.Kind == "component"))
        {
            component.ComponentOf = _entries.FirstOrDefault(template => template.Kind != "component"
                && template.Folder.Equals(component.Folder, StringComparison.OrdinalIgnoreCase)
                && importers.Importers.SelectMany(importer => importer.SiblingsOf(template.Name))
                    .Concat(HotDocsComponents.NamesBeside(template.Name))
                    .Concat(listed.Where(item => item.File.Equals(template.Name, StringComparison.OrdinalIgnoreCase)).Select(item => item.Component).OfType<string>())
                    .Contains(component.Name, StringComparer.OrdinalIgnoreCase))?.Id;
        }
    }

    // A folder path with forward slashes and no slash at either end.
    private static string Clean(string folder) => folder.Trim().Replace('\\', '/').Trim('/');

    /// <summary>One file of the migration, with what has been worked out about it.</summary>
    public sealed class Entry
    {
        /// <summary>The source the file is asked for by: its folder and name.</summary>
        public required string Id { get; init; }

        /// <summary>What the file's records are found by: the hash of its bytes.</summary>
        public required string Key { get; init; }

        public required string Name { get; init; }

        /// <summary>The folder it was found in, relative to the one chosen; empty at the top.</summary>
        public required string Folder { get; init; }

        /// <summary>Where it sits inside the zip that carried it, for a file opened out of one.</summary>
        public string? Path { get; init; }

        public long Size { get; init; }

        /// <summary>
        /// "template", "word97" or "rtf" (drafted from), "component", "library", "archive" (a zip
        /// with nothing Create reads), "opened" (a zip whose files are listed under it), "other",
        /// or "remembered" (listed in an earlier session, not added in this one).
        /// </summary>
        public required string Kind { get; set; }

        /// <summary>For a HotDocs component file: the source of the template it is read with.</summary>
        public string? ComponentOf { get; set; }

        /// <summary>What a HotDocs library beside it calls the template.</summary>
        public string? LibraryTitle { get; set; }

        /// <summary>How a HotDocs library beside it describes the template.</summary>
        public string? LibraryDescription { get; set; }

        /// <summary>The clause wording's shingles, once assessed, for finding files alike.</summary>
        public IReadOnlySet<string> Shingles { get; set; } = new HashSet<string>();

        /// <summary>The last assessment, with the stamp of everything it rests on.</summary>
        public (string Stamp, MigrationAssessment Assessment)? Assessed { get; set; }

        /// <summary>The last proof, with the stamp of everything it rests on.</summary>
        public (string Stamp, MigrationProof Proof)? Proved { get; set; }

        internal byte[]? Held { get; init; }
    }

    /// <summary>One file of the list kept in the library.</summary>
    public sealed record Listed(string Key, string Name, string Folder, long Size);
}
