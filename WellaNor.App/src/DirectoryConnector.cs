/*
 * Gathers the enabled users from Microsoft Graph, plus the signed-in user and their manager, and
 * merges them into a JSON directory file on disk. SyncAsync stops early when the settings name
 * another directory source or no Graph client is available. It then collects people page by page,
 * reads the current file and writes the merged result under StoreLock. The length of the merged
 * "people" array becomes the connector result.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Sources;
using log4net;
using GraphUser = Microsoft.Graph.Models.User;

namespace WellaNor.App;

/// <summary>
/// Syncs the directory from Azure AD, via Microsoft Graph.
/// </summary>
internal sealed class DirectoryConnector(
    IGraphClients graph,
    string directoryPath,
    GraphThrottle? throttle = null,
    ICreateSettings? settings = null) : ICreateConnector
{
    /// <summary>
    /// These scopes are requested when the Graph client is created, before any user is read.
    /// </summary>
    public static readonly string[] Scopes =
    [
        "User.Read",
        "User.Read.All",
    ];

    private static readonly ILog Log = LogManager.GetLogger(typeof(DirectoryConnector));

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>
    /// When no throttle is passed, a fresh GraphThrottle is created per connector, so page requests
    /// from separate instances are not paced together.
    /// </summary>
    private readonly GraphThrottle _throttle = throttle ?? new GraphThrottle(null);

    public string Id => "directory";
    public string Label => "directory";
    public bool NeedsMicrosoft365 => true;
    public string Integration => "entra";

    public async Task<ConnectorResult> SyncAsync(
        ConnectorContext context,
        CancellationToken cancellationToken)
    {
        // With null settings, no source check is made and the sync always proceeds.
        if (settings != null && DirectorySources.Of(settings) != "entra")
        {
            return ConnectorResult.NotSynced();
        }

        // A null client ends the sync as not synced rather than throwing.
        using var client = await graph.ClientAsync(Scopes).ConfigureAwait(false);
        if (client is null)
        {
            return ConnectorResult.NotSynced();
        }


        // SelectFields limits the reply to the fields ToUser reads; a null reply is an error,
        // unlike a missing manager.
        var me = await client.Me.GetAsync(request => request.QueryParameters.Select = SelectFields,
                                         cancellationToken).ConfigureAwait(false)
                 ?? throw new InvalidOperationException("Graph did not return the signed-in user.");

        string? managerId;
        // Only a 404 means "no manager"; any other Graph error propagates and fails the sync.
        try
        {
            var manager = await client.Me.Manager.GetAsync(
                          request => request.QueryParameters.Select = ["id"],
                          cancellationToken).ConfigureAwait(false);
            managerId = manager?.Id;
        }
        catch (Microsoft.Graph.Models.ODataErrors.ODataError rejected)
           when (rejected.ResponseStatusCode == 404)
        {
            // No manager on record: that is fine.
            managerId = null;
        }

        var directory = new List<DirectoryUser>();
        // Pages of up to 999 enabled accounts are followed through OdataNextLink. Each page
        // callback returns its size so GraphPages can enforce the 50,000-person cap.
        await GraphPages.EachAsync(
            token => client.Users.GetAsync(request =>
            {
                request.QueryParameters.Select = SelectFields;
                request.QueryParameters.Top = 999;
                request.QueryParameters.Filter = "accountEnabled eq true";
            }, token),
            (next, token) => client.Users.WithUrl(next).GetAsync(cancellationToken: token),
            page => page.OdataNextLink,
            page =>
            {
                var people = page.Value ?? [];
                directory.AddRange(people.Select(ToUser));
                return people.Count;
            },
            maxItems: 50000,
            what: "people in Entra",
            throttle: _throttle,
            cancellationToken: cancellationToken).ConfigureAwait(false);

        // The signed-in user is added if the paged list lacks them, for example when the cap cut
        // the list short.
        if (directory.All(user => user.Id != me.Id))
        {
            directory.Add(ToUser(me));
        }

        // The manager is fetched on their own when the list lacks them. A 404 leaves them out
        // without failing the sync.
        if (managerId != null && directory.All(user => user.Id != managerId))
        {
            try
            {
                var manager = await client.Users[managerId].GetAsync(
                              request => request.QueryParameters.Select = SelectFields,
                              cancellationToken).ConfigureAwait(false);
                if (manager != null)
                {
                    directory.Add(ToUser(manager));
                }
            }
            catch (Microsoft.Graph.Models.ODataErrors.ODataError rejected)
               when (rejected.ResponseStatusCode == 404)
            {
                // The manager could not be looked up: they are left out of the list.
            }
        }

        // Reading, merging and writing all happen inside one lock, so another writer cannot change
        // the file between the read and the write.
        var merged = StoreLock.With(directoryPath, () =>
        {
            var result = DirectoryMerge.Merge(
                ToUser(me),
                managerId,
                directory,
                Read(),
                "Entra",
                DateTimeOffset.Now);

            AtomicFile.WriteAllText(
                directoryPath,
                result.ToJsonString(Indented));

            return result;
        });

        // A missing or non-array "people" node counts as 0.
        var count = (merged["people"] as JsonArray)?.Count ?? 0;
        Log.Info(
            $"Directory synced from Entra: {count} people, " +
            $"signed in as {me.UserPrincipalName}");

        // The summary uses the singular only for exactly 1, so 0 reads "0 people".
        return new ConnectorResult(
            true,
            count == 1 ? "1 person" : $"{count} people",
            count);
    }

    /// <summary>
    /// What is on file now.
    /// </summary>
    private JsonNode? Read() =>
        File.Exists(directoryPath) ? JsonNode.Parse(AtomicFile.ReadAllText(directoryPath)) : null;

    private static readonly string[] SelectFields =
    [
        "id", "displayName", "jobTitle", "department", "officeLocation", "businessPhones", "mail",
        "userPrincipalName", "onPremisesSamAccountName",
    ];

    /// <summary>
    /// One person's basic fields, for the merge.
    /// </summary>
    internal static DirectoryUser ToUser(GraphUser user) => new(
        user.Id!,
        user.DisplayName,
        user.JobTitle,
        user.OfficeLocation,
        user.BusinessPhones?.FirstOrDefault(),
        user.UserPrincipalName,
        user.Mail,
        user.OnPremisesSamAccountName,
        user.Department,
        null);
}
