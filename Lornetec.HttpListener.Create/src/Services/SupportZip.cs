using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Sources;
using Lornetec.HttpListener.Create.Telemetry;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>One file in the bundle: its name, <i>what</i> it is for the manifest, and either a file
/// on disk to stream in or a value to write as JSON. <paramref name="Redactable"/> marks whether the
/// redactor rewrites it.</summary>
public sealed record SupportZipFile(
    string Name, string What, string? Path = null, object? Json = null, bool Redactable = true);

/// <summary>Writes one zip to be sent to support: logs and JSON, with the names and paths the
/// user and the firm chose replaced by the redactor unless the user opted out, and a manifest of
/// what each entry holds.</summary>
public static class SupportZip
{
    /// <summary>What the user is told about, mirroring the redactor's rules so the dialog and the
    /// bundle stay in step.</summary>
    public static readonly IReadOnlyList<string> RedactionRules =
    [
        "tokens, keys and passwords",
        "email addresses",
        "addresses past their host (localhost keeps its path, not its query values)",
        "Windows user names in paths",
        "folders and files on shares, and on drives outside Windows', programs' and AppData's own",
        "matter numbers and descriptions, client names and numbers, contacts and people this computer knows",
        "the firm's library, connection and template names",
    ];

    public const string ManifestName = "manifest.json";

    /// <summary>The user's own words for the redactor to find: first <paramref name="more"/>, then
    /// the matters, clients, contacts and people <paramref name="systems"/> knows. A source that
    /// cannot be read adds nothing.</summary>
    public static IEnumerable<string> KnownNames(CreateSystems systems, IEnumerable<string> more)
    {
        // The extra names are yielded before the null check, so they come out even without
        // systems.
        foreach (var name in more)
            yield return name;
        if (systems is null)
            yield break;

        // The search runs only when enumeration reaches this point, and a failed read gives an
        // empty list.
        foreach (var matter in Safely(() => systems.Matters.Search(string.Empty)))
        {
            yield return matter.Number;
            yield return matter.Description;
            yield return matter.ClientName;
            yield return matter.ClientNumber;
            yield return matter.Reference;
            foreach (var contact in matter.Contacts)
            {
                yield return contact.Name;
                yield return contact.Organisation;
            }
        }
        foreach (var person in Safely(() => systems.Directory.People()))
        {
            yield return person.Name;
            foreach (var login in person.Logins)
                yield return login;
        }
    }

    /// <summary>The firm's own words - library names, then each connection's label, library and
    /// cabinet and every library it lists. Nothing when the firm carries no settings.</summary>
    public static IEnumerable<string> FirmNames(FirmSettingsDocument? firm)
    {
        if (firm is null)
            yield break;
        foreach (var library in firm.Libraries)
            yield return library.Name;
        foreach (var connection in firm.Connections)
        {
            yield return connection.Label;
            yield return connection.Library;
            yield return connection.Cabinet;
            foreach (var library in connection.Libraries ?? [])
                yield return library;
        }
    }

    /// <summary>The templates the picker would list - each library's templates under every version
    /// folder, and the firm's top-level drafts - read from their forms, then the reply's own
    /// <paramref name="listed"/> names. A folder that cannot be read adds nothing.</summary>
    public static IEnumerable<string> TemplateNames(IEnumerable<string> libraryRoots, IEnumerable<string> draftsRoots, IEnumerable<string> listed)
    {
        foreach (var root in libraryRoots)
        {
            // Each template is read from root/T/versions/V/template.json. ToList sits inside
            // Safely so that a folder failing while it is enumerated is caught there, not later in
            // the loop.
            foreach (var versions in Safely(() => Folders(root).Select(template => Path.Combine(template, "versions")).ToList()))
                foreach (var version in Safely(() => Folders(versions).ToList()))
                    yield return NameIn(Path.Combine(version, "template.json"));
        }
        foreach (var root in draftsRoots)
            foreach (var draft in Safely(() => Folders(root).ToList()))
                yield return NameIn(Path.Combine(draft, "form.json"));

        foreach (var name in listed)
            yield return name;
    }

    static IEnumerable<string> Folders(string root)
    {
        if (!Directory.Exists(root))
            return [];
        return Directory.EnumerateDirectories(root);
    }

    static string? NameIn(string form)
    {
        try
        {
            // A missing "name" gives null. A non-string "name" makes GetValue throw
            // InvalidOperationException, which is caught and also gives null.
            return System.IO.File.Exists(form)
                ? JsonNode.Parse(System.IO.File.ReadAllText(form))?["name"]?.GetValue<string>()
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only these four exception kinds are absorbed, and any other propagates to the caller.
    /// </summary>
    static IReadOnlyList<T> Safely<T>(Func<IReadOnlyList<T>> read)
    {
        try { return read(); }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>Streams <paramref name="files"/> into one zip, each redactable entry rewritten by
    /// <paramref name="redactor"/> when there is any - <c>null</c> when the user opted out - and a
    /// manifest last: when it was made, the version, what was redacted and what each entry
    /// came to.</summary>
    public static void Write(string zipPath, IEnumerable<SupportZipFile> files, SupportRedactor? redactor, string version, DateTimeOffset made)
    {
        var stereotypes = new List<object>();
        // Create mode makes a new file, and an existing zip at zipPath throws IOException.
        using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            // What an entry's bytes come to, for the manifest: the redaction changes sizes, so
            // only what was actually written is true.
            System.IO.Stream Entry(SupportZipFile file)
            {
                var counted = new CountingStream(archive.CreateEntry(file.Name).Open());
                if (file.Path is { } path)
                    CopyLog(path, counted, file.Redactable ? redactor : null);
                else
                    WriteJson(file.Json, counted, file.Redactable ? redactor : null);
                // Count is final here, because the writers in CopyLog and WriteJson are disposed,
                // and so flushed, before they return. It is the uncompressed size after redaction.
                stereotypes.Add(new { name = file.Name, what = file.What, bytes = counted.Count, redacted = redactor is not null && file.Redactable });
                return counted;
            }
            foreach (var file in files)
            {
                // A file that no longer exists is left out.
                if (file.Path is not null && !System.IO.File.Exists(file.Path))
                    continue;
                // Disposing each entry's stream before the next CreateEntry is required, since a
                // zip in Create mode allows only one open entry at a time.
                using var _ = Entry(file);
            }
            // The manifest is written last so that its entries list covers every file written
            // before it.
            using var manifest = archive.CreateEntry(ManifestName).Open();
            JsonSerializer.Serialize(manifest, new
            {
                made,
                addinVersion = version,
                redacted = redactor is not null,
                redactions = redactor is not null ? (IReadOnlyList<string>)RedactionRules : ["none: names and paths included at the user's choice"],
                entries = stereotypes,
            }, Indented);
        }
    }

    /// <summary>Copies one log into <paramref name="target"/>, through the redactor when there is
    /// one. The log may still be being written: it is opened shared with its writer.</summary>
    static void CopyLog(string path, System.IO.Stream target, SupportRedactor? redactor)
    {
        // Sharing Write and Delete lets the file open while a logger still holds it for writing,
        // or deletes or rotates it.
        using var source = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete);
        if (redactor is null)
        {
            source.CopyTo(target);
            return;
        }
        // The byte order mark is honoured on input. Output is UTF-8 without a mark, and leaveOpen
        // keeps the entry stream open for Entry to count and dispose.
        using var reader = new System.IO.StreamReader(source, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        using var writer = new System.IO.StreamWriter(target, new System.Text.UTF8Encoding(false), bufferSize: -1, leaveOpen: true);
        redactor.Redact(reader, writer);
    }

    static void WriteJson(object? value, System.IO.Stream target, SupportRedactor? redactor)
    {
        var node = JsonSerializer.SerializeToNode(value, Indented);
        if (redactor is not null)
            node = Redacted(node, redactor);
        // Disposing the writer flushes it into target but leaves target open.
        using var writer = new Utf8JsonWriter(target, new JsonWriterOptions { Indented = true });
        // A null value serializes to a null node, so the entry holds the literal null.
        if (node is null)
            writer.WriteNullValue();
        else
            node.WriteTo(writer);
    }

    /// <summary>
    /// Only string values pass through the redactor. Property names, numbers, booleans and nulls
    /// are kept as they are.
    /// </summary>
    static JsonNode? Redacted(JsonNode? node, SupportRedactor redactor) => node switch
    {
        JsonObject obj => new JsonObject(obj.Select(member => KeyValuePair.Create(member.Key, Redacted(member.Value, redactor)))),
        JsonArray arr => new JsonArray(arr.Select(item => Redacted(item, redactor)).ToArray()),
        JsonValue value when value.GetValueKind() == JsonValueKind.String => JsonValue.Create(redactor.Redact(value.GetValue<string>())),
        _ => node?.DeepClone(),
    };

    /// <summary>Counts what has been written to it, for the manifest.</summary>
    sealed class CountingStream(System.IO.Stream inner) : System.IO.Stream
    {
        public long Count { get; private set; }
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => Count;
        public override long Position { get => Count; set => throw new NotSupportedException(); }
        /// <summary>
        /// Both Write overloads are overridden so bytes are counted whichever one the writer calls.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) { inner.Write(buffer, offset, count); Count += count; }
        public override void Write(ReadOnlySpan<byte> buffer) { inner.Write(buffer); Count += buffer.Length; }
        public override void Flush() => inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, System.IO.SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        /// <summary>
        /// Disposing the wrapper closes the entry stream, which completes that entry in the
        /// archive.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
    }
}
