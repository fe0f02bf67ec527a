using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lornetec.HttpListener.Create.Sources;
using log4net;
using Microsoft.Graph;
using Microsoft.Graph.Models;

namespace WellaNor.App;

/// <summary>
/// Looks people up in the signed-in account's Outlook contacts, as Graph's <c>/me/contacts</c>.
/// These are suggested alongside the matters' contacts, not instead of them.
/// </summary>
///
/// <remarks>
/// Contacts come in named folders as well as the default one, so a search asks the default folder
/// and the account's contact folders, and a contact is given once however many places it is found.
///
/// The folder listing is remembered for <see cref="FoldersKept"/> and refreshed in the background
/// by the first search after that.
/// </remarks>
internal sealed class OutlookContactSource : IContactSource, IDisposable
{
    /// <summary>Contacts.Read - every contact, in every folder.</summary>
    public static readonly string[] Scopes = ["Contacts.Read"];

    /// <summary>The properties asked of Graph: a name, an email, a firm, and the firm's address.</summary>
    private static readonly string[] Properties = ["id", "displayName", "companyName", "emailAddresses", "businessAddress"];

    /// <summary>The names a contact is matched by.</summary>
    private static readonly string[] FilterFields = ["givenName", "surname", "displayName", "companyName"];

    /// <summary>How long the folder listing is kept before a search refreshes it.</summary>
    internal static readonly TimeSpan FoldersKept = TimeSpan.FromMinutes(15);

    /// <summary>How soon a listing that failed is tried again.</summary>
    private static readonly TimeSpan RefreshWithin = TimeSpan.FromMinutes(1);

    /// <summary>How many folders are searched for a contact, counting the default one - so the default folder and <c>MostFolders − 1</c> others.</summary>
    internal const int MostFolders = 12;

    /// <summary>How many folders are listed at most.</summary>
    private const int MostListed = 200;

    private static readonly ILog Log = LogManager.GetLogger(typeof(OutlookContactSource));

    /// <summary>The Graph clients searches and the folder listing are made through.</summary>
    private readonly IGraphClients graph;
    private readonly TimeProvider clock;
    /// <summary>Bounds the concurrent contacts calls a search makes.</summary>
    private readonly SemaphoreSlim gate = new(4);
    /// <summary>
    /// Guards folders, listedAt and refreshing, which searches and the background refresh both read
    /// and write.
    /// </summary>
    private readonly Lock @lock = new();
    private IReadOnlyList<string>? folders;
    /// <summary>When <see cref="folders"/> was listed - what keeps its entry for <see cref="FoldersKept"/>.</summary>
    private DateTimeOffset listedAt;

    /// <summary>The one refresh of the folder listing, if one is running.</summary>
    private Task<IReadOnlyList<string>>? refreshing;

    public OutlookContactSource(IGraphClients graph, TimeProvider? clock = null)
    {
        this.graph = graph;
        this.clock = clock ?? TimeProvider.System;
    }

    public void Dispose() => gate.Dispose();

    /// <summary>The refresh of the folder listing under way, or null when none is.</summary>
    internal Task? Listing
    {
        get { lock (@lock) return refreshing; }
    }

    /// <summary>
    /// Looks at what the account holds, matching the words of <paramref name="term"/> against
    /// the contacts' names.
    /// </summary>
    /// <param name="term">Whatever is typed - a name, with a space for a second word.</param>
    /// <param name="cancellationToken">Cancels the Graph call, when something else has been typed.</param>
    /// <returns>The contacts found - none when Graph could not be asked.</returns>
    public async Task<IReadOnlyList<ContactRecord>> SearchAsync(string term, CancellationToken cancellationToken)
    {
        var filter = Filter(term);
        if (filter is null)
            return [];
        try
        {
            using var client = await graph.ClientAsync(Scopes).ConfigureAwait(false);
            // No client means no Graph token for these scopes; the search then offers nothing from
            // Outlook rather than failing.
            if (client is null)
                return [];
            var folders = await FoldersAsync(cancellationToken).ConfigureAwait(false);
            var searched = await SearchedAsync(client, folders, filter, cancellationToken).ConfigureAwait(false);
            // With a single word the longest-word filter equals the first one, and the second call
            // is skipped.
            if (searched.Count == 0 && LongestWordFilter(term) is { } longer && longer != filter)
                // All the words found nothing together - so the longest one alone is tried.
                searched = await SearchedAsync(client, folders, longer, cancellationToken).ConfigureAwait(false);
            return [.. searched.Select(Record)];
        }
        catch (OperationCanceledException)
        {
            // The typing has moved on - nothing is owed this caller any more.
            throw;
        }
        catch (Exception error)
        {
            Log.Warn("Outlook contact search failed; only the matters' contacts are offered.", error);
            return [];
        }
    }

    /// <summary>Asks the first <see cref="MostFolders"/> of <paramref name="folders"/> by <paramref name="filter"/>, all at once but bounded by
    /// <see cref="gate"/>. A contact is given once, from the first folder it is found in.</summary>
    /// <remarks>A folder that cannot be searched costs only that folder: the others are still asked.</remarks>
    private async Task<List<Contact>> SearchedAsync(GraphServiceClient graph, IReadOnlyList<string?> folders, string filter, CancellationToken cancellationToken)
    {
        var pages = await Task.WhenAll(folders.Take(MostFolders).Select(async folder =>
        {
            // The wait is outside the try, so a wait cancelled before a slot is taken never
            // reaches the finally and never releases a slot it does not hold.
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try { return await ContactsAsync(graph, folder, filter, cancellationToken).ConfigureAwait(false); }
            catch (Exception failure) when (failure is not OperationCanceledException)
            {
                Log.Warn($"Outlook contact folder {folder ?? "Contacts"} could not be searched; the others are offered.", failure);
                return new List<Contact>();
            }
            finally { gate.Release(); }
        })).ConfigureAwait(false);
        // Folders are kept in order here, so the first folder holding a contact supplies it.
        return [.. pages.SelectMany(page => page).DistinctBy(contact => contact.Id)];
    }

    /// <summary>The contacts of <paramref name="folder"/> - Graph's default when it is null - matching <paramref name="filter"/>.</summary>
    private static async Task<List<Contact>> ContactsAsync(GraphServiceClient graph, string? folder, string filter, CancellationToken cancellationToken)
    {
        var page = folder is null
            ? await graph.Me.Contacts.GetAsync(request =>
            {
                request.QueryParameters.Select = Properties;
                // Only the first page is read, so a folder gives at most 50 matches.
                request.QueryParameters.Top = 50;
                request.QueryParameters.Filter = filter;
            }, cancellationToken).ConfigureAwait(false)
            : await graph.Me.ContactFolders[folder].Contacts.GetAsync(request =>
            {
                request.QueryParameters.Select = Properties;
                request.QueryParameters.Top = 50;
                request.QueryParameters.Filter = filter;
            }, cancellationToken).ConfigureAwait(false);
        return page?.Value ?? [];
    }

    /// <summary>
    /// The folders the search is asked of: null for Graph's default Contacts folder, then the
    /// account's contact folders, cached for <see cref="FoldersKept"/>.
    /// </summary>
    private async Task<IReadOnlyList<string?>> FoldersAsync(CancellationToken cancellationToken)
    {
        Task<IReadOnlyList<string>> pending;
        using (@lock.EnterScope())
        {
            if (folders is { } listed)
            {
                // A kept listing is served as it is; once it is older than FoldersKept a refresh
                // is started for the searches after this one.
                if (clock.GetUtcNow() - listedAt >= FoldersKept && refreshing is null)
                    refreshing = Task.Run(RefreshedAsync);
                // The null default folder always comes first, so Take(MostFolders) keeps it and
                // cuts only named folders.
                return [null, .. listed];
            }
            // The first search - it waits for the listing.
            pending = refreshing ??= Task.Run(RefreshedAsync);
        }
        // Cancellation here only ends this caller's wait; the shared listing keeps running and
        // still stores its result.
        var listing = await pending.WaitAsync(cancellationToken).ConfigureAwait(false);
        return [null, .. listing];
    }

    /// <summary>
    /// Lists the folders and keeps the listing. When the account cannot be listed, the old listing
    /// (or none) is kept and tried again after <see cref="RefreshWithin"/>.
    /// </summary>
    private async Task<IReadOnlyList<string>> RefreshedAsync()
    {
        try
        {
            var listed = await ListedAsync().ConfigureAwait(false);
            using (@lock.EnterScope())
            {
                if (listed is not null)
                {
                    var fresh = listed;
                    var now = clock.GetUtcNow();
                    folders = fresh;
                    listedAt = now;
                    return folders;
                }
                // Unlisted - the old listing is kept, and dated so that it runs out after RefreshWithin.
                var kept = folders ?? [];
                // Stamping the kept listing FoldersKept minus RefreshWithin in the past makes it
                // stale after RefreshWithin instead of FoldersKept. With 15 and 1 minutes, a
                // failure is dated 14 minutes back, so the next search a minute later starts
                // another listing.
                var retryAt = clock.GetUtcNow() - FoldersKept + RefreshWithin;
                folders = kept;
                listedAt = retryAt;
                return folders;
            }
        }
        finally
        {
            // Cleared on every outcome, so a later stale check can start a new refresh; a task
            // left here would block refreshes for good.
            using (@lock.EnterScope())
                refreshing = null;
        }
    }

    /// <summary>The account's contact-folder ids to search in, or null when the account cannot be listed at all.</summary>
    /// <remarks>An empty list is an answer too - an account with no contact folders (the default one may still hold contacts).</remarks>
    private async Task<IReadOnlyList<string>?> ListedAsync()
    {
        try
        {
            using var graph = await this.graph.ClientAsync(Scopes).ConfigureAwait(false);
            if (graph is null)
                return null;
            // The top folders first, then their children, breadth first; a folder whose children
            // did not come expanded is asked for them.
            var folders = new List<string>();
            var queue = new Queue<ContactFolder>(await ChildFoldersAsync(graph, null).ConfigureAwait(false));
            // At most MostListed ids are kept, however deep or wide the tree is.
            while (queue.TryDequeue(out var each) && folders.Count < MostListed)
            {
                // The same id can be reached twice, through an expanded level and through a
                // separate call. Only its first occurrence is kept.
                if (each.Id is null || folders.Contains(each.Id))
                    continue;
                folders.Add(each.Id);
                // A null ChildFolders means the level was not expanded and is asked for; an empty
                // list means no children and costs no call. The expand reaches two levels, so
                // deeper folders are fetched one parent at a time.
                foreach (var child in each.ChildFolders ?? await ChildFoldersAsync(graph, each.Id).ConfigureAwait(false))
                    queue.Enqueue(child);
            }
            // One of the MostFolders slots goes to the default folder, so only MostFolders − 1
            // named ones fit.
            if (folders.Count > MostFolders - 1)
                Log.Warn($"{folders.Count} Outlook contact folders; a search asks the default folder and the first {MostFolders - 1}.");
            return folders;
        }
        catch (Exception error)
        {
            Log.Warn("Outlook contact folders could not be listed; only the default Contacts folder is searched.", error);
            return null;
        }
    }

    /// <summary>The folders directly under <paramref name="parent"/> - the top folders when it is null.</summary>
    private static async Task<List<ContactFolder>> ChildFoldersAsync(GraphServiceClient graph, string? parent)
    {
        var page = parent is null
            ? await graph.Me.ContactFolders.GetAsync(request =>
            {
                request.QueryParameters.Select = ["id"];
                request.QueryParameters.Top = 100;
                request.QueryParameters.Expand = ["childFolders($select=id;$expand=childFolders($select=id))"];
            }).ConfigureAwait(false)
            : await graph.Me.ContactFolders[parent].ChildFolders.GetAsync(request =>
            {
                request.QueryParameters.Select = ["id"];
                request.QueryParameters.Top = 100;
                request.QueryParameters.Expand = ["childFolders($select=id;$expand=childFolders($select=id))"];
            }).ConfigureAwait(false);
        return page?.Value ?? [];
    }

    /// <summary>
    /// The OData filter for <paramref name="term"/> - every one of its words, each matched
    /// against the start of the names.
    /// </summary>
    /// <returns>null when there is no word to ask for (the call is then not made).</returns>
    internal static string? Filter(string term)
    {
        var words = Words(term);
        // Every word must match some field. "ann smith" gives (startswith(givenName,'ann') or ...)
        // and (startswith(givenName,'smith') or ...).
        return words.Count <= 0 ? null : string.Join(" and ", words.Select(Match));
    }

    /// <summary>The filter on the longest of <paramref name="term"/>'s words - what stands in for <see cref="Filter"/> when it found nothing.</summary>
    /// <returns>null when there is no word to ask for.</returns>
    internal static string? LongestWordFilter(string term)
    {
        var words = Words(term).OrderByDescending(word => word.Length);
        // The ordering is stable, so of equally long words the first typed is used.
        return words.FirstOrDefault() is { } longest ? Match(longest) : null;
    }

    /// <summary>The distinct words to ask of the names - trimmed of brackets, quotes and punctuation, not blank, distinct under <see cref="StringComparer.OrdinalIgnoreCase"/>.</summary>
    private static List<string> Words(string term) =>
        term.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Trim('(', ')', '"', ',', '.', ';'))
            .Where(part => part.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    private static string Match(string word) =>
        "(" + string.Join(" or ", FilterFields.Select(field => $"startswith({field},'{word.Replace("'", "''", StringComparison.Ordinal)}')")) + ")";

    /// <summary>A <see cref="Contact"/> as a contact record.</summary>
    private static ContactRecord Record(Contact contact)
    {
        var address = contact.BusinessAddress;
        return new ContactRecord
        {
            Id = "outlook-" + contact.Id,
            Name = contact.DisplayName ?? string.Empty,
            Organisation = contact.CompanyName ?? string.Empty,
            Email = contact.EmailAddresses?.FirstOrDefault()?.Address ?? string.Empty,
            Address = [.. new[] { Part(address?.Street), string.Join(' ', new[] { address?.City, address?.State, address?.PostalCode }.Select(Part).Where(part => part.Length > 0)) }
                .Where(part => part.Length > 0)],
            SourceId = "outlook",
        };
    }

    /// <summary>
    /// A part of an address, trimmed - null and blank alike giving an empty string,
    /// which the record's filter keeps out afterwards.
    /// </summary>
    private static string Part(string? value) => value?.Trim() ?? string.Empty;
}
