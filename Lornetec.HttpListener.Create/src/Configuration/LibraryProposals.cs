using System.CodeDom.Compiler;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Lornetec.HttpListener.Create.Models;

namespace Lornetec.HttpListener.Create.Configuration;

public static partial class LibraryProposals
{
    /// <summary>
    /// Each proposal sits at "_proposals/&lt;id&gt;/" with its record, its Word file and, once
    /// decided, its decision.
    /// </summary>
    public const string Folder = "_proposals";
    public const string RecordFile = "proposal.json";
    public const string WordFile = "proposal.docx";
    public const string DecisionFile = "decision.json";
    public const string AboutFile = "about.txt";

    public const string SetUpNeeded =
        "Lawyers can send clauses only once they can write to the library's _proposals folder. "
        + "Create makes the folder when you publish; then give your lawyers' group Contribute on it "
        + "(SharePoint: the folder's Manage access) or Modify (a network share), and on nothing else.";

    public const string NoAccess =
        "You can't send clauses to the library yet. Ask your firm's template owner.";

    private static readonly JsonSerializerOptions Json = new(CreateJson.Options)
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private const string About =
        "Clauses lawyers sent from Word for the clause library's owners to consider, one folder each. "
        + "Lornetec Create reads them on the Clauses page.\r\n"
        + "Lawyers need Contribute (SharePoint) or Modify (a share) on this folder only. Delete nothing "
        + "here by hand: Create records what became of each.\r\n";

    /// <summary>
    /// Eight random lowercase hex digits after the kind. IsValidId accepts only the "clause-" kind
    /// in this form, so the two must change together.
    /// </summary>
    public static string NewId(string kind) => kind + "-" + RandomNumberGenerator.GetHexString(8, true);

    /// <summary>
    /// The id becomes a path segment. The anchored pattern keeps "/" and ".." out of the paths
    /// built from it.
    /// </summary>
    public static bool IsValidId(string? id) => id is not null && IdPattern().IsMatch(id);

    [GeneratedRegex("^clause-[0-9a-f]{8}$")]
    private static partial Regex IdPattern();

    public static string PathOf(string id, string file) => $"{Folder}/{id}/{file}";

    public static Task SetUpAsync(ILibraryPublisher library, CancellationToken cancellationToken)
        => library.CreateAsync($"{Folder}/{AboutFile}", Encoding.UTF8.GetBytes(About), cancellationToken);

    /// <summary>
    /// Whether the signed-in lawyers can send clauses: null when they can, otherwise the words to
    /// show.
    /// </summary>
    public static async Task<string?> RefusalAsync(
        ILibraryPublisher library,
        CancellationToken cancellationToken)
    {
        // An unavailable library gets its own message without asking the library anything.
        if (!library.IsAvailable)
            return "Your firm hasn't set up a library to send clauses to.";

        // Any reason the library gives is replaced by NoAccess. Its own words are never shown.
        return await library.RefusalAsync(Folder, cancellationToken).ConfigureAwait(false) is null
            ? null
            : NoAccess;
    }

    /// <summary>
    /// Create both files, or — if either fails — take away whatever the first one wrote, so no
    /// folder is ever left half written. Returns the proposal's id, which is its name.
    /// </summary>
    public static async Task<string> ProposeAsync(
        ILibraryPublisher library,
        ProposalRecord record,
        byte[] wordFile,
        CancellationToken cancellationToken)
    {
        // A new id on every call. A clash fails in CreateAsync rather than overwriting another
        // proposal.
        string id = NewId(record.Kind);
        var written = new List<string>();

        try
        {
            // The Word file first: a record that names a file that isn't there is the messy half of
            // the pair, and this order never leaves one behind.
            await CreateAsync(library, PathOf(id, WordFile), wordFile, written, cancellationToken).ConfigureAwait(false);
            await CreateAsync(
                    library,
                    PathOf(id, RecordFile),
                    JsonSerializer.SerializeToUtf8Bytes(record, Json),
                    written,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch when (written.Count > 0)
        {
            // Reached only when something was written. If the Word file itself failed, the
            // exception goes on untouched.
            foreach (string path in written)
            {
                try
                {
                    // This uses CancellationToken.None so that a cancelled request still takes
                    // back what it wrote.
                    await library.DeleteAsync(path, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is LibraryWriteException or IOException or UnauthorizedAccessException)
                {
                    // A blank folder is not worth covering the first refusal.
                }
            }

            // The caller sees the first failure, not a cleanup error.
            throw;
        }

        return id;
    }

    private static async Task CreateAsync(
        ILibraryPublisher library,
        string path,
        byte[] content,
        List<string> written,
        CancellationToken cancellationToken)
    {
        // False means the path already exists. That counts as failure, so an existing file is
        // never overwritten.
        if (!await library.CreateAsync(path, content, cancellationToken).ConfigureAwait(false))
        {
            throw new LibraryWriteException($"'{path}' is already in the library.");
        }

        // A path is added only after its write succeeds, so cleanup deletes only this call's
        // files.
        written.Add(path);
    }

    /// <summary>
    /// Every proposal's folder the lawyers may see, oldest first. One that can't be read is left
    /// out.
    /// </summary>
    public static async Task<IReadOnlyList<Proposal>> ListAsync(LibraryTree tree, CancellationToken cancellationToken)
    {
        var found = new List<Proposal>();
        // With no _proposals folder, the list is empty.
        IReadOnlyList<LibraryItem> folders = await tree.ListAsync(Folder, cancellationToken).ConfigureAwait(false)
                                            ?? Array.Empty<LibraryItem>();

        foreach (LibraryItem folder in folders)
        {
            // Loose files such as about.txt are skipped.
            if (!folder.IsFolder)
                continue;

            // The folder name is the id. Odd names, unreadable records and unknown kinds all come
            // back null.
            Proposal? proposal = await ReadAsync(tree, folder.Name, cancellationToken).ConfigureAwait(false);
            if (proposal is not null)
            {
                found.Add(proposal);
            }
        }

        var ordered = new List<Proposal>();
        // OrderBy is stable, so proposals with equal times keep their listing order.
        ordered.AddRange(found.OrderBy(proposal => proposal.Record.Proposed.At));
        return [.. ordered];
    }

    public static async Task<Proposal?> ReadAsync(LibraryTree tree, string id, CancellationToken cancellationToken)
    {
        if (!IsValidId(id))
            return null;

        ProposalRecord? record = Parse<ProposalRecord>(
            await tree.ReadAsync(PathOf(id, RecordFile), cancellationToken).ConfigureAwait(false));

        if (record is null || !ProposalRecord.Kinds.Contains(record.Kind))
            return null;

        // A decision that is missing or unreadable leaves the proposal undecided.
        ProposalDecision? decision = Parse<ProposalDecision>(
            await tree.ReadAsync(PathOf(id, DecisionFile), cancellationToken).ConfigureAwait(false));

        return new Proposal(id, record, decision);
    }

    /// <summary>The Word file's bytes.</summary>
    public static Task<byte[]?> WordFileAsync(LibraryTree tree, string id, CancellationToken cancellationToken)
        => IsValidId(id)
            ? tree.ReadAsync(PathOf(id, WordFile), cancellationToken)
            : Task.FromResult<byte[]?>(null);

    /// <summary>
    /// Whether the decision is now the last word. False when one was already there — whoever
    /// decides first owns the proposal's record, so no two people write a different decision for
    /// the same place.
    /// </summary>
    public static Task<bool> DecideAsync(
        ILibraryPublisher library,
        string id,
        ProposalDecision decision,
        CancellationToken cancellationToken)
        => library.CreateAsync(
            PathOf(id, DecisionFile),
            JsonSerializer.SerializeToUtf8Bytes(decision, Json),
            cancellationToken);

    /// <summary>
    /// No file gives null, and so does a file holding only the JSON literal null.
    /// </summary>
    private static T? Parse<T>(byte[]? bytes)
        where T : class
    {
        if (bytes is null)
            return null;

        try
        {
            return JsonSerializer.Deserialize<T>(bytes, Json);
        }
        catch (JsonException)
        {
            // A hand-edited file this deploy can't read is a proposal nobody can act on.
            return null;
        }
    }
}
