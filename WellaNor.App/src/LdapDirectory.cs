/*
 * Opens and binds one LDAP v3 connection in the constructor, then serves every read over it until
 * Dispose. DefaultNamingContext reads the server's root entry to find a base DN. Search returns
 * one page of a subtree search at a time, and the caller passes back the cookie from each LdapPage
 * to get the next. Attribute values come back as strings, except the names in BinaryAttributes,
 * which come back as byte arrays.
 */
using System.DirectoryServices.Protocols;
using System.Net;
using Lornetec.HttpListener.Create.Configuration;

namespace WellaNor.App;

/// <summary>
///     Read one entry, or page through a tree, over LDAP v3. The bind uses TLS, or
///     Negotiate with signing and sealing. The connection is made over TCP, not as a
///     connectionless UDP "ping".
/// </summary>
internal sealed class LdapDirectory : ILdapDirectory
{
    /// <summary>
    /// Matched without regard to case. Search reads the values of these names as byte[] rather than
    /// string, because they hold binary data.
    /// </summary>
    internal static readonly HashSet<string> BinaryAttributes =
        new(StringComparer.OrdinalIgnoreCase) { "objectGUID", "objectSid" };

    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);
    private readonly LdapConnection connection;

    public LdapDirectory(LdapAddress? server, NetworkCredential? credential = null)
    {
        // A null server gives an identifier with no host. Otherwise a missing port defaults by
        // mode: a host with Tls and no port uses 636, and one without Tls uses 389.
        var directory = server is null
            ? new LdapDirectoryIdentifier((string?)null)
            : new LdapDirectoryIdentifier(server.Host, server.Port ?? (server.Tls ? 636 : 389));

        connection = new LdapConnection(directory, credential, AuthType.Negotiate) { Timeout = Timeout };
        var options = connection.SessionOptions;
        options.ProtocolVersion = 3;
        // Referrals are handed back rather than followed, so every request stays on this one
        // server.
        options.ReferralChasing = ReferralChasingOptions.None;
        if (server?.Tls is true)
            options.SecureSocketLayer = true;
        else
        {
            options.Signing = true;     // without TLS, sign and seal the session instead
            options.Sealing = true;
        }

        // Because the bind happens here, a bad credential or an unreachable server throws from the
        // constructor, before any search is made.
        connection.Bind();
    }

    public static ILdapDirectory Connect(string server) => new LdapDirectory(LdapAddress.Parse(server));

    public string DefaultNamingContext()
    {
        // A base-scope search with a null DN reads the rootDSE, the server's root entry.
        var root = (SearchResponse)connection.SendRequest(
            new SearchRequest(null, "(objectClass=*)", SearchScope.Base, "defaultNamingContext"), Timeout);
        var entry = root.Entries.Count > 0 ? root.Entries[0] : null;
        return entry?.Attributes["defaultNamingContext"]?.GetValues(typeof(string)).OfType<string>().FirstOrDefault()
            ?? throw new InvalidOperationException(
                "The directory server did not name its domain (no defaultNamingContext); set a search base.");
    }

    public LdapPage Search(LdapQuery query, byte[]? cookie)
    {
        // An empty cookie asks for the first page, and a cookie from the previous response
        // continues from where it stopped.
        var search = new SearchRequest(query.SearchBase, query.Filter, SearchScope.Subtree, [.. query.Attributes])
        {
            Controls = { new PageResultRequestControl(query.PageSize) { Cookie = cookie ?? [] } },
        };
        var response = (SearchResponse)connection.SendRequest(search, Timeout);

        var entries = new List<LdapEntry>(response.Entries.Count);
        foreach (SearchResultEntry result in response.Entries)
        {
            var values = new Dictionary<string, IReadOnlyList<object>>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in result.Attributes.AttributeNames)
            {
                DirectoryAttribute attribute = result.Attributes[name]!;
                // GetValues converts every value to the requested type, so each list holds only
                // strings or only byte arrays.
                values[name] = attribute.GetValues(BinaryAttributes.Contains(name) ? typeof(byte[]) : typeof(string));
            }
            entries.Add(new LdapEntry(result.DistinguishedName, values));
        }

        // A response with no paging control gives a null cookie, and the server marks the last
        // page with an empty one.
        var next = response.Controls.OfType<PageResultResponseControl>().FirstOrDefault()?.Cookie;
        return new LdapPage(entries, next);
    }

    public void Dispose() => connection.Dispose();
}
