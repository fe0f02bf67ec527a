namespace WellaNor.App;

/// <summary>A connection to an LDAP directory (on-premises Active Directory), searched a page at a time.</summary>
internal interface ILdapDirectory : IDisposable
{
    /// <summary>The directory's own search base, from its root entry.</summary>
    string DefaultNamingContext();

    /// <summary>One page of the search; a null cookie starts it, and the page's cookie is null after the last.</summary>
    LdapPage Search(LdapQuery query, byte[]? cookie);
}
