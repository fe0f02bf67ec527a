using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using log4net;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Sources;

namespace WellaNor.App;

/// <summary>
/// Reads the people in an Active Directory into the directory store.
/// </summary>
internal sealed class ActiveDirectoryConnector : ICreateConnector
{
    /// <summary>
    /// People, not principals: computer accounts are not anybody you would let sign in — or,
    /// far likelier, send a document to — and there are far more of them than there are people.
    /// Disabled people are excluded for the same reason: they are no longer on the team.
    /// </summary>
    internal const string PeopleFilter = "(&(objectCategory=person)(objectClass=user)(!(userAccountControl:1.2.840.113556.1.4.803:=2)))";

    internal const int PageSize = 1000;

    /// <summary>The attributes common to <c>user</c> and <c>inetOrgPerson</c>.</summary>
    internal static readonly string[] Attributes =
    [
        "objectGUID",
        "objectSid",
        "displayName",
        "title",
        "department",
        "physicalDeliveryOfficeName",
        "telephoneNumber",
        "mail",
        "userPrincipalName",
        "sAMAccountName",
        "manager",
    ];

    private static readonly ILog log = LogManager.GetLogger(typeof(ActiveDirectoryConnector));

    private static readonly JsonSerializerOptions indented = new() { WriteIndented = true };

    private readonly ICreateSettings settings;
    private readonly string storePath;
    private readonly Func<string, ILdapDirectory> connect;
    private readonly Func<string?> mySid;

    public ActiveDirectoryConnector(ICreateSettings settings, string directoryPath, Func<string, ILdapDirectory> connect, Func<string?>? mySid = null)
    {
        this.settings = settings;
        this.storePath = directoryPath;
        this.connect = connect;
        // With no delegate given, the process's Windows identity supplies the SID. If it has no
        // user SID, nobody is matched as the signed-in user.
        this.mySid = mySid ?? (() => WindowsIdentity.GetCurrent().User?.Value);
    }

    public string Id => "active-directory";

    public string Label => "Active Directory";

    public bool NeedsMicrosoft365 => false;

    public string Integration => "active-directory";

    public Task<ConnectorResult> SyncAsync(ConnectorContext context, CancellationToken cancellationToken)
    {
        // Any other configured source reports "not synced" and leaves the store file untouched.
        if (DirectorySources.Of(settings) != "activeDirectory")
            return Task.FromResult(ConnectorResult.NotSynced());

        // The LDAP calls block, so they run on the thread pool. The token cancels a run that has
        // not started, and ReadAll checks it before each page.
        return Task.Run(() => Sync(cancellationToken), cancellationToken);
    }

    private ConnectorResult Sync(CancellationToken cancellationToken)
    {
        // Checked before the attribute is added to the query, so a bad setting fails before any
        // connection is opened.
        string? admissionAttribute = Setting("directory.admissionAttribute");
        if (admissionAttribute != null && !LdapAddress.IsAttributeName(admissionAttribute))
            throw new InvalidOperationException($"The admission attribute '{admissionAttribute}' is not an attribute's name.");

        string? server = Setting("directory.server");
        if (server != null && LdapAddress.Parse(server) == null)
            throw new InvalidOperationException($"The directory server '{server}' is not a server's name or an ldap:// address.");

        using ILdapDirectory ldap = connect(server);

        string searchBase = Setting("directory.searchBase")
            ?? LdapAddress.Parse(server)?.SearchBase
            ?? ldap.DefaultNamingContext();

        (DirectoryUser? me, string? myManagerDistinguishedName, List<DirectoryUser> people)
            = People(ReadAll(ldap, Query(searchBase, admissionAttribute), cancellationToken), admissionAttribute, mySid());

        // Throws so that an empty listing never reaches the merge or the store.
        if (people.Count == 0)
            throw new InvalidOperationException($"Active Directory listed nobody under {searchBase}.");

        // The existing store is read and the merged one written inside the same StoreLock.With
        // callback.
        StoreLock.With(storePath, () =>
        {
            var merged = DirectoryMerge.Merge(
                me ?? new DirectoryUser(null, null, null, null, null, null, null, null, null, null),
                myManagerDistinguishedName,
                people, ReadExisting(),
                "Active Directory",
                DateTimeOffset.Now);

            AtomicFile.WriteAllText(storePath, merged.ToJsonString(indented));
        });

        log.Info($"Directory synced from Active Directory ({searchBase}): {people.Count} people, {(me == null ? "the Windows user not among them" : $"signed in as {me.WindowsLogin}")}");

        // 1 gives "1 person"; 2 gives "2 people".
        return new ConnectorResult(true, people.Count == 1 ? "1 person" : $"{people.Count} people", people.Count);
    }

    internal static LdapQuery Query(string searchBase, string? admissionAttribute)
    {
        // Builds a new array, so the shared static Attributes is never changed.
        IReadOnlyList<string> attributes = admissionAttribute == null ? Attributes : [.. Attributes, admissionAttribute];

        return new(searchBase, PeopleFilter, attributes, PageSize);
    }

    /// <summary>
    /// Every page, followed to the end: a half-read directory would sync as if it were the whole
    /// company.
    /// </summary>
    internal static List<LdapEntry> ReadAll(ILdapDirectory ldap, LdapQuery query, CancellationToken cancellationToken)
    {
        // Checked after each page is added. With 1000 per page, 50 pages (50,000) pass and the
        // 51st (51,000) throws.
        const int safetyLimit = 50_000;

        List<LdapEntry> entries = [];

        // A null cookie asks for the first page.
        byte[]? cookie = null;

        do
        {
            cancellationToken.ThrowIfCancellationRequested();

            LdapPage page = ldap.Search(query, cookie);

            entries.AddRange(page.Entries);

            // A directory in the millions is not a directory to sync to a workstation, and a cookie
            // that never empties must not loop forever. Failing names the problem: the fix is a
            // narrower search base.
            if (entries.Count > safetyLimit)
                throw new InvalidOperationException($"Active Directory listed more than {safetyLimit} people under {query.SearchBase}; set a narrower search base.");

            cookie = page.Cookie;
        }
        while (cookie is { Length: > 0 });

        return entries;
    }

    /// <summary>
    /// Entries that carry no GUID are dropped: there is nothing to merge them against.
    /// </summary>
    internal static (DirectoryUser? Me, string? MyManagerDistinguishedName, List<DirectoryUser> People) People(IReadOnlyList<LdapEntry> entries, string? admissionAttribute, string? mySid)
    {
        // Manager links are distinguished names on the wire; the picture needs the chain, and DNs
        // are not what Lornetec keys people by. A manager who is not among the fetched people —
        // outside the search base — is simply not on the picture.
        var userByDistinguishedName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // A first full pass, because a manager may come after their reports. Duplicate DNs keep
        // the first id; entries without a GUID are left out.
        foreach (LdapEntry entry in entries)
        {
            string? id = IdOf(entry);

            if (id != null)
                userByDistinguishedName.TryAdd(entry.DistinguishedName, id);
        }

        var people = new List<DirectoryUser>(entries.Count);
        DirectoryUser? me = null;
        string? myManagerDistinguishedName = null;

        foreach (LdapEntry entry in entries)
        {
            DirectoryUser user = ToUser(entry, admissionAttribute);

            if (user.Id == null)
                continue;

            people.Add(user);

            // The first SID match wins; with no SID, me stays null.
            if (me == null && mySid != null && SidOf(entry) == mySid)
            {
                me = user;
                // Holds the manager's id, not a DN. It is null when the manager is outside the
                // fetched entries.
                myManagerDistinguishedName = entry.Text("manager") is { } manager
                    ? userByDistinguishedName.GetValueOrDefault(manager)
                    : null;
            }
        }

        return (me, myManagerDistinguishedName, people);
    }

    internal static DirectoryUser ToUser(LdapEntry entry, string? admissionAttribute)
        => new(
            IdOf(entry),
            entry.Text("displayName") ?? entry.Text("sAMAccountName"),
            entry.Text("title"),
            entry.Text("physicalDeliveryOfficeName"),
            entry.Text("telephoneNumber"),
            entry.Text("userPrincipalName"),
            entry.Text("mail"),
            entry.Text("sAMAccountName"),
            entry.Text("department"),
            admissionAttribute == null ? null : entry.Text(admissionAttribute));

    /// <summary>The object GUID, as a <see cref="Guid"/> formats it.</summary>
    private static string? IdOf(LdapEntry entry)
    {
        byte[]? bytes = entry.Bytes("objectGUID");

        // Only exactly 16 bytes count. The result is the 36-character hyphenated form.
        return bytes is { Length: 16 } ? new Guid(bytes).ToString() : null;
    }

    private static string? SidOf(LdapEntry entry)
    {
        try
        {
            // Malformed SID bytes throw ArgumentException. That entry then simply cannot be the
            // signed-in user.
            return entry.Bytes("objectSid") is { } sid ? new SecurityIdentifier(sid, 0).Value : null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    private string? Setting(string key)
    {
        // A whitespace-only setting counts as unset.
        string? value = settings.Get(key)?.Trim();

        return value is { Length: > 0 } ? value : null;
    }

    /// <summary>
    /// A store that is not valid JSON throws, and nothing is written.
    /// </summary>
    private JsonNode? ReadExisting()
        => File.Exists(storePath) ? JsonNode.Parse(AtomicFile.ReadAllText(storePath)) : null;
}
