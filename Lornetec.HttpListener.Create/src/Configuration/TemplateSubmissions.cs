using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Services;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>The review queue's place in a shared library: the submissions folder.</summary>
public static partial class TemplateSubmissions
{
    /// <summary>The template folder's review-queue sub-folder.</summary>
    public const string Folder = "submissions";

    /// <summary>The file a submitter's computer wrote: who, when, what to.</summary>
    public const string RecordFile = "submission.json";

    /// <summary>The reviewer's verdict: written once, never changed.</summary>
    public const string DecisionFile = "decision.json";

    /// <summary>The ID a new submission is named after: the version being offered, or <c>retire</c>. Eight hex
    /// digits on top keep two submitters from choosing the same one; a clash is checked for at write time.</summary>
    public static string NewId(SubmissionRecord record) => (record.Action switch
    {
        "publish" => record.Version?.ToString(System.Globalization.CultureInfo.InvariantCulture),
        _ => "retire"
    }) + "-" + RandomNumberGenerator.GetHexString(8, lowercase: true);

    /// <summary>The ID shape this library uses; what refuses a path that is not one in
    /// <see cref="ReadAsync">reading</see> it.</summary>
    public static bool IsValidId(string? id) => id is not null && IdPattern().IsMatch(id);

    /// <summary>
    /// An ID is one to nine digits or retire, a hyphen, then exactly eight lowercase hex digits,
    /// such as 12-0a1b2c3d. The anchors keep out a slash or dot, so an ID can never step outside
    /// its folder.
    /// </summary>
    [GeneratedRegex("^([0-9]{1,9}|retire)-[0-9a-f]{8}$")]
    private static partial Regex IdPattern();

    /// <summary>The library path of <paramref name="file"/> in submission <paramref name="submissionId"/>.</summary>
    public static string PathOf(string templateId, string submissionId, string file) =>
        $"{templateId}/{Folder}/{submissionId}/{file}";

    /// <summary>The submissions a library holds: every valid-shaped sub-folder of each template's submissions folder
    /// that reads, oldest first.</summary>
    public static async Task<IReadOnlyList<Submission>> ListAsync(LibraryTree tree, CancellationToken cancellationToken)
    {
        List<Submission> found = [];
        // A library that cannot be listed gives null, which is read here as an empty library.
        var folders = await tree.ListAsync("", cancellationToken).ConfigureAwait(false);
        foreach (var template in folders ?? Array.Empty<LibraryItem>())
        {
            // Only folders named like a template ID are walked, and loose files at the root are
            // skipped.
            if (!template.IsFolder || !TemplateId.IsValid(template.Name))
            {
                continue;
            }

            var queue = await tree.ListAsync(template.Name + "/" + Folder, cancellationToken).ConfigureAwait(false);
            foreach (var child in queue ?? Array.Empty<LibraryItem>())
            {
                Submission? submission;
                // The shape check runs first, so ReadAsync never builds a path from an arbitrary
                // folder name. A submission that does not read is skipped, not treated as an
                // error.
                if (child.IsFolder && IsValidId(child.Name)
                    && (submission = await ReadAsync(tree, template.Name, child.Name, cancellationToken).ConfigureAwait(false)) is not null)
                {
                    found.Add(submission);
                }
            }
        }

        // OrderBy is stable, so submissions with the same time keep the order the library listed
        // them in.
        return [.. found.OrderBy(submission => submission.Record.Submitted.At)];
    }

    /// <summary>One submission's pieces as they stand: what it asks for, what it sends, what was decided about it.</summary>
    public static async Task<Submission?> ReadAsync(LibraryTree tree, string templateId, string id, CancellationToken cancellationToken)
    {
        // Both IDs are checked before any path is built from them.
        if (!TemplateId.IsValid(templateId) || !IsValidId(id))
        {
            return null;
        }

        var record = await ReadJsonAsync<SubmissionRecord>(tree, PathOf(templateId, id, RecordFile), cancellationToken).ConfigureAwait(false);
        // Any other action, or a record that does not parse, makes the whole submission
        // unreadable.
        if (record is null || record.Action is not ("publish" or "retire"))
        {
            return null;
        }

        // With no verdict file, or one that does not parse, the decision is null.
        var decision = await ReadJsonAsync<SubmissionDecision>(tree, PathOf(templateId, id, DecisionFile), cancellationToken).ConfigureAwait(false);
        return new Submission(templateId, id, record, decision);
    }

    /// <summary>
    /// Property names match whatever their case, so a file written with other casing still reads.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(CreateJson.Options) { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>Decoded files by library, path and the file's <i>stamp</i>, so reading a file again after nothing
    /// changed costs no decode.</summary>
    private static readonly ConcurrentDictionary<(string Library, string Path, string Stamp), object> Kept = new();

    /// <summary>A library's JSON file at <paramref name="path"/>, kept decoded by its stamp; a <c>null</c> when there
    /// is no such file or what is there does not parse. A changed file is a new stamp, so an old copy is never served
    /// as the current one.</summary>
    private static async Task<T?> ReadJsonAsync<T>(LibraryTree tree, string path, CancellationToken cancellationToken) where T : class
    {
        var file = await tree.FileAsync(path, cancellationToken).ConfigureAwait(false);
        if (file is null)
        {
            return null;
        }

        // A file without a stamp is never looked up or kept, so it is decoded on every read.
        if (file.Stamp is { } stamp && Kept.TryGetValue((tree.Description, path, stamp), out var decoded))
        {
            return decoded as T;
        }

        var read = Parse<T>(await tree.ReadAsync(file, cancellationToken).ConfigureAwait(false));
        // Only a decode that succeeds is kept, so a broken file is read again each time.
        if (read is not null && file.Stamp is { } kept)
        {
            Kept[(tree.Description, path, kept)] = read;
        }

        return read;
    }

    /// <summary>One template's current directions: <c>null</c> when the library has none, an
    /// <see cref="InvalidDataException"/> when what it has does not read.</summary>
    public static async Task<TemplateCurrent?> CurrentAsync(LibraryTree tree, string templateId, CancellationToken cancellationToken)
    {
        // A missing file gives null and a broken one throws, so callers can tell no directions
        // from unreadable ones.
        var bytes = await tree.ReadAsync(templateId + "/current.json", cancellationToken).ConfigureAwait(false);
        return bytes is null ? null : Parse<TemplateCurrent>(bytes) ?? throw new InvalidDataException(
            $"The library's current.json for '{templateId}' does not read.");
    }

    /// <summary>Whether two sets of directions agree on version, status and successor, compared exactly; two
    /// <c>null</c>s agree.</summary>
    public static bool SameCurrent(TemplateCurrent? a, TemplateCurrent? b) =>
        a is not null && b is not null
            ? a.Version == b.Version && string.Equals(a.Status, b.Status, StringComparison.Ordinal)
                && string.Equals(a.SupersededBy, b.SupersededBy, StringComparison.Ordinal)
            : a is null && b is null;

    /// <summary>Submits: writes the package then the record into a new folder in the library, all together or, a write
    /// failing, not at all. Returns the new ID; a <see cref="LibraryWriteException"/> names a file already there. A
    /// publishing files its <paramref name="thumbnail"/> with it when one is given.</summary>
    public static async Task<string> SubmitAsync(
        ILibraryPublisher library, string templateId, SubmissionRecord record, Template version,
        byte[] wordTemplate, CancellationToken cancellationToken, TemplateThumbnail? thumbnail = null)
    {
        // The random suffix makes a clash unlikely; CreateAsync refusing an existing path is what
        // catches one.
        var id = NewId(record);
        List<string> written = [];
        try
        {
            if (record.Action == "publish")
            {
                // The package goes first and the record last. ReadAsync returns null until the
                // record exists, so a listing never shows a publishing submission whose files are
                // still being written.
                await CreateAsync(library, PathOf(templateId, id, "template.docx"), wordTemplate, written, cancellationToken).ConfigureAwait(false);
                await CreateAsync(library, PathOf(templateId, id, "template.json"),
                    JsonSerializer.SerializeToUtf8Bytes(version, Json), written, cancellationToken).ConfigureAwait(false);
                if (thumbnail is not null)
                {
                    // Both thumbnail paths are listed before the call because its writes are not
                    // tracked one by one. A failure partway still has both taken back.
                    written.Add(PathOf(templateId, id, "thumbnail.png"));
                    written.Add(PathOf(templateId, id, "thumbnail-small.png"));
                    await TemplatePublishing.FileThumbnailAsync(library, $"{templateId}/{Folder}/{id}", thumbnail, cancellationToken).ConfigureAwait(false);
                }
            }

            await CreateAsync(library, PathOf(templateId, id, RecordFile), JsonSerializer.SerializeToUtf8Bytes(record, Json), written, cancellationToken).ConfigureAwait(false);
            return id;
        }
        catch
        {
            // A half-published package is never left behind: take back whatever the library kept.
            foreach (var path in written)
            {
                // CancellationToken.None lets a cancelled submit still remove what it wrote.
                await library.DeleteAsync(path, CancellationToken.None).ConfigureAwait(false);
            }

            throw;
        }
    }

    private static async Task CreateAsync(ILibraryPublisher library, string path, byte[] content, List<string> written, CancellationToken cancellationToken)
    {
        // A path joins the list only after the library created it, so taking back never deletes
        // another submitter's file.
        if (!await library.CreateAsync(path, content, cancellationToken).ConfigureAwait(false))
        {
            throw new LibraryWriteException($"'{path}' is already in the library.");
        }

        written.Add(path);
    }

    /// <summary>Files a thumbnail drawn later for a submission the review has not decided yet: <c>false</c> when the
    /// library cannot be listed or the submission is no longer pending.</summary>
    public static async Task<bool> FileLateThumbnailAsync(ILibraryPublisher library, string templateId, string id,
        TemplateThumbnail drawn, CancellationToken cancellationToken)
    {
        using (var tree = await library.TreeAsync(cancellationToken).ConfigureAwait(false))
        {
            // An unlistable library, an invalid ID or a decided submission all give false without
            // writing.
            if (tree is null || await ReadAsync(tree, templateId, id, cancellationToken).ConfigureAwait(false) is not { IsPending: true })
            {
                return false;
            }
        }

        return await TemplatePublishing.CreateThumbnailAsync(library, $"{templateId}/{Folder}/{id}", drawn, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Records a review's verdict, written once: <c>false</c> when a verdict is already there.</summary>
    public static Task<bool> DecideAsync(
        ILibraryPublisher library, Submission submission, SubmissionDecision decision, CancellationToken cancellationToken) =>
        library.CreateAsync(PathOf(submission.TemplateId, submission.Id, DecisionFile),
            JsonSerializer.SerializeToUtf8Bytes(decision, Json), cancellationToken);

    /// <summary>A publishing submission's version form with its Word template; <c>null</c> when either is missing or
    /// the form does not read.</summary>
    public static async Task<(Template Form, byte[] Binding)?> FilesAsync(LibraryTree tree, Submission submission, CancellationToken cancellationToken)
    {
        var form = await tree.ReadAsync(PathOf(submission.TemplateId, submission.Id, "template.json"), cancellationToken).ConfigureAwait(false);
        var binding = await tree.ReadAsync(PathOf(submission.TemplateId, submission.Id, "template.docx"), cancellationToken).ConfigureAwait(false);
        // Both files are read before either is checked, and a form that does not parse counts as
        // missing.
        if (form is null || binding is null || Parse<Template>(form) is not { } parsed)
        {
            return null;
        }

        return (parsed, binding);
    }

    /// <summary>The thumbnail a submission offers, kept with it in its folder; <c>null</c> unless both of its files
    /// read.</summary>
    public static async Task<TemplateThumbnail?> ThumbnailAsync(LibraryTree tree, Submission submission, CancellationToken cancellationToken)
    {
        var large = await ThumbnailFileAsync(tree, submission.TemplateId, submission.Id, small: false, cancellationToken).ConfigureAwait(false);
        if (large is null)
        {
            return null;
        }

        var small = await ThumbnailFileAsync(tree, submission.TemplateId, submission.Id, small: true, cancellationToken).ConfigureAwait(false);
        return small is null ? null : new TemplateThumbnail(large, small);
    }

    /// <summary>One of a submission's two thumbnail PNGs; <c>null</c> for an invalid template or submission ID.</summary>
    public static Task<byte[]?> ThumbnailFileAsync(LibraryTree tree, string templateId, string id, bool small, CancellationToken cancellationToken) =>
        TemplateId.IsValid(templateId) && IsValidId(id)
            ? tree.ReadAsync(PathOf(templateId, id, small ? "thumbnail-small.png" : "thumbnail.png"), cancellationToken)!
            : Task.FromResult<byte[]?>(null);

    private static T? Parse<T>(byte[]? bytes) where T : class
    {
        try
        {
            // Only JsonException is caught; null bytes, or a file holding JSON null, give null.
            return bytes is null ? null : JsonSerializer.Deserialize<T>(bytes, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
