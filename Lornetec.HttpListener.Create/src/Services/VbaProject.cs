using System.Buffers.Binary;
using System.Text;
using DocumentFormat.OpenXml.Packaging;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>A macro module's source, its kind from the compiled module info in its dir records</summary>
/// <param name="Name">The module's name</param>
/// <param name="Kind">standard, class, form or document</param>
/// <param name="Lines">The decompressed source, its Attribute header stripped</param>
public sealed record VbaModule(string Name, string Kind, IReadOnlyList<string> Lines)
{
    /// <summary>A runnable module, sat in the project file as a module rather than as code behind a document or a form</summary>
    public const string Standard = "standard";

    /// <summary>A class module</summary>
    public const string Class = "class";

    /// <summary>A form's code</summary>
    public const string Form = "form";

    /// <summary>A document's or a workbook's code</summary>
    public const string Document = "document";
}

/// <summary>A document's macro project, its modules' source and the part it occupies</summary>
/// <param name="Status">How far Create could read it</param>
/// <param name="Modules">The modules, in compile order</param>
/// <param name="Problem">What an <see cref="VbaStatus.Unreadable"/> or <see cref="VbaStatus.NoSource"/> project could not give, for the user to act on</param>
public sealed record VbaProject(VbaStatus Status, IReadOnlyList<VbaModule> Modules, string? Problem = null)
{
    /// <summary>Nothing for a document to carry</summary>
    public static readonly VbaProject None = new(VbaStatus.None, []);

    /// <summary>The most modules of one project that Create reads</summary>
    public const int MaxModules = 500;

    /// <summary>Whether a stored project's code could not be read</summary>
    public bool IsLocked => Status == VbaStatus.Locked;

    /// <summary>The forms' controls, every one with its caption</summary>
    public IReadOnlyList<VbaFormControl> Controls { get; init; } = [];

    /// <summary>Each form's caption, its name to the caption Create shows</summary>
    public IReadOnlyDictionary<string, string> Captions => VbaForms.CaptionsOf(Controls);

    static VbaProject()
    {
        // Module source is stored in a Windows code page, which this runtime only knows
        // once the code page provider is registered
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>The macro project a document stores</summary>
    /// <param name="document">The document to read</param>
    public static VbaProject Of(WordprocessingDocument document)
    {
        VbaProjectPart? part = document.MainDocumentPart?.VbaProjectPart;
        if (part is null)
            return None;

        using Stream source = part.GetStream(FileMode.Open, FileAccess.Read);
        using MemoryStream buffer = new();

        byte[] pumped = new byte[81920];
        int seen;
        while ((seen = source.Read(pumped)) > 0)
        {
            // Checked before each write, so the buffer never grows past 64 MiB (67,108,864 bytes);
            // a project exactly that size is still read.
            if (buffer.Length + seen > 64L * 1024 * 1024)
                return new VbaProject(VbaStatus.Unreadable, [], "the macro project is larger than Create reads");

            buffer.Write(pumped, 0, seen);
        }

        // Only an over-large part is turned away here. Every parsing failure is caught inside
        // Read.
        return Read(buffer.ToArray());
    }

    /// <summary>The macro project a vbaProject.bin holds</summary>
    /// <param name="bin">A vbaProject.bin's bytes</param>
    public static VbaProject Read(byte[] bin)
    {
        try
        {
            VbaCompoundFile compound = VbaCompoundFile.Open(bin);
            // Decompressed dir and module source are each capped at 16 MiB, so a small compressed
            // stream cannot expand without bound.
            DirInfo dir = ReadDir(VbaCompression.Decompress(compound.Read("VBA/dir")
                                                        ?? throw new InvalidDataException("it has no VBA/dir stream"),
                                                       16 * 1024 * 1024));

            ProjectInfo project = ProjectStream(compound.Read("PROJECT"), dir.CodePage);
            List<VbaModule> modules = [];
            bool anySource = false;
            // Modules past the first 500 are dropped without any Problem being recorded.
            foreach (DirModule module in dir.Modules.Take(MaxModules))
            {
                byte[]? body = compound.Read("VBA/" + module.StreamName);
                // A module whose stream is missing, or whose source offset lies past its end, is
                // still listed by name and kind but with no lines.
                if (body is null || module.Offset > (uint) body.Length)
                {
                    modules.Add(new VbaModule(module.Name, KindOf(module, project), []));
                    continue;
                }

                // An offset equal to the stream's length means nothing follows the compiled part,
                // so there is nothing to decompress.
                byte[] source = module.Offset == (uint) body.Length
                    ? []
                    : VbaCompression.Decompress(body.AsSpan((int) module.Offset), 16 * 1024 * 1024);

                List<string> lines = Lines(Encoding.GetEncoding(dir.CodePage).GetString(source));
                anySource |= lines.Count > 0;
                modules.Add(new VbaModule(module.Name, KindOf(module, project), lines));
            }

            IReadOnlyList<VbaFormControl> controls = VbaForms.Controls(compound, dir.CodePage);

            // NoSource outranks Locked. A project with no modules at all is Readable or Locked,
            // never NoSource.
            if (modules.Count > 0 && !anySource)
                return new VbaProject(VbaStatus.NoSource, modules, "its modules hold no source") { Controls = controls };

            return new VbaProject(project.Locked ? VbaStatus.Locked : VbaStatus.Read, modules)
            {
                Controls = controls,
            };
        }
        catch (Exception problem) when (problem is InvalidDataException or ArgumentException
                                                or NotSupportedException)
        {
            return new VbaProject(VbaStatus.Unreadable, [], problem.Message);
        }
    }

    /// <summary>A module's code, its own header held back and its framing stripped</summary>
    private static List<string> Lines(string source)
    {
        // CRLF is replaced first; otherwise each CRLF would become two breaks and leave an extra
        // blank line.
        List<string> lines = source.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n').Split('\n').ToList();

        // The Attribute lines at the top describe the module rather than being its code.
        // What is left from the first line that is not one is the code, less the blank
        // lines it ends with
        int begins = lines.FindIndex(line => !line.StartsWith("Attribute VB_", StringComparison.OrdinalIgnoreCase));
        // When every line is an Attribute line, FindIndex gives -1 and the module has no code.
        lines = begins >= 0 ? lines[begins..] : [];
        // Text ending in a newline leaves an empty last entry after Split, and it is dropped here.
        while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[^1]))
            lines.RemoveAt(lines.Count - 1);

        return lines;
    }

    /// <summary>The dir stream's code page, and each module's name with where its source starts</summary>
    private static DirInfo ReadDir(byte[] dir)
    {
        // Used when no two-byte code page record comes first. Names read before that record are
        // decoded as 1252.
        int codePage = 1252;
        List<DirModule> modules = [];
        string? name = null, streamName = null, internalName = null;
        uint offset = 0;
        bool procedural = true;

        int at = 0;
        // A trailing fragment shorter than a record header ends the walk without an error.
        while (at + 6 <= dir.Length)
        {
            ushort record = BinaryPrimitives.ReadUInt16LittleEndian(dir.AsSpan(at));
            var size = BinaryPrimitives.ReadUInt32LittleEndian(dir.AsSpan(at + 2));
            at += 6;

            if (record == 0x0009) // PROJECTVERSION, its size field not counting the six bytes after it
            {
                at += 6;
                continue;
            }

            if (record == 0x0010) // TERMINATOR
                break;

            // Bounds are checked before the casts to int, so a size near uint.MaxValue throws
            // instead of wrapping.
            if (size > dir.Length - at)
                throw new InvalidDataException("a dir record runs past the end of the stream");

            ReadOnlySpan<byte> value = dir.AsSpan(at, (int) size);
            at += (int) size;

            switch (record)
            {
                case 0x0003 when size == 2: // PROJECTCODEPAGE
                    codePage = BinaryPrimitives.ReadUInt16LittleEndian(value);
                    break;
                // A new name starts a module, so nothing carries over from the module before it.
                case 0x0019: // MODULENAME, in the project's code page
                    name = Encoding.GetEncoding(codePage).GetString(value);
                    streamName = null;
                    internalName = null;
                    offset = 0;
                    procedural = true;
                    break;
                case 0x001A: // MODULESTREAMNAME, in the project's code page
                    internalName = Encoding.GetEncoding(codePage).GetString(value);
                    break;
                case 0x0032: // the stream name again, in UTF-16
                    streamName = Encoding.Unicode.GetString(value);
                    break;
                // A source offset is only taken from a four-byte record. Otherwise it stays 0.
                case 0x0031 when size == 4:
                    offset = BinaryPrimitives.ReadUInt32LittleEndian(value);
                    break;
                case 0x0021: // MODULETYPE, procedural the ordinary sort of module
                    procedural = true;
                    break;
                // A non-procedural module; its finer kind comes from the PROJECT stream.
                case 0x0022:
                    procedural = false;
                    break;
                case 0x002B: // MODULEEND closes the module
                    // An end without a preceding name adds nothing. Clearing the name stops a
                    // repeated end from adding the module twice.
                    if (name is not null)
                    {
                        // The UTF-16 stream name is preferred, then the code-page one, then the
                        // module's own name.
                        modules.Add(new DirModule(name, streamName ?? internalName ?? name, offset, procedural));
                        name = null;
                    }

                    break;
            }
        }

        return new DirInfo(codePage, modules);
    }

    private sealed record DirModule(string Name, string StreamName, uint Offset, bool Procedural);
    private sealed record DirInfo(int CodePage, IReadOnlyList<DirModule> Modules);

    /// <summary>Whether the PROJECT stream marks the project locked, and each module's kind it names</summary>
    private static ProjectInfo ProjectStream(byte[]? stream, int codePage)
    {
        if (stream is null)
            return new ProjectInfo(false, new Dictionary<string, string>());

        // Kinds are looked up by module name ignoring case, though the keys matched in the switch
        // below are case-sensitive.
        Dictionary<string, string> kinds = new(StringComparer.OrdinalIgnoreCase);
        bool locked = false;
        foreach (string line in Encoding.GetEncoding(codePage).GetString(stream).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
        {
            // Stops at the first section header, so later sections cannot set kinds or the lock.
            if (line.StartsWith('['))
                break; // the sections that follow are not the project's own lines
            
            int equals = line.IndexOf('=');
            // Lines with no '=' or with an empty key are skipped.
            if (equals <= 0)
                continue;

            string key = line[..equals], value = line[(equals + 1)..];
            switch (key)
            {
                case "Document":
                    // Only the part before the first '/' is the module's name.
                    kinds[value.Split('/')[0]] = VbaModule.Document;
                    break;
                case "BaseClass":
                    kinds[value] = VbaModule.Form;
                    break;
                case "Class":
                    kinds[value] = VbaModule.Class;
                    break;
                case "DPB":
                    // Anything but a single zero byte means the project is password protected
                    byte[]? recovered = VbaProjectEncryption.Decrypt(value.Trim('"'));
                    // A null result from Decrypt also marks the project locked.
                    locked |= recovered is not { Length: 1 } or not [0x00];
                    break;
                case "GC":
                    // Anything but a single FF byte means the project cannot be viewed
                    byte[]? gc = VbaProjectEncryption.Decrypt(value.Trim('"'));
                    locked |= gc is not { Length: 1 } or not [0xFF];
                    break;
            }
        }

        return new ProjectInfo(locked, kinds);
    }

    /// <summary>
    /// A module's kind, the PROJECT's Document, BaseClass and Class lines when it says one,
    /// otherwise what the dir gives, a procedural module standard and the rest classes
    /// </summary>
    private static string KindOf(DirModule module, ProjectInfo project)
        => project.Kinds.TryGetValue(module.Name, out string? kind)
            ? kind
            : module.Procedural
                ? VbaModule.Standard
                : VbaModule.Class;

    private sealed record ProjectInfo(bool Locked, IReadOnlyDictionary<string, string> Kinds);
}
