using System;
using System.Text.RegularExpressions;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// Where an Active Directory is, and where in it a person is to be found.  Split out from the directory
/// so that what the operator may type — a host, with or without a port; an `ldap` or `ldaps` address —
/// reads as tests, with no server to ask.
/// </summary>
public sealed partial record LdapAddress(string Host, int? Port, bool Tls, string? SearchBase)
{
  /// <summary>The port `ldaps` means when none is given.</summary>
  public const int LdapsPort = 636;

  /// <summary>
  /// Reads what an operator may type: a bare host, <c>host:389</c>, <c>ldap://host/ou=..</c>, or
  /// <c>ldaps://host</c>.  A bare host is plain `ldap` and leaves the search base to be discovered;
  /// `ldaps`, or port 636, is encrypted.
  /// </summary>
  /// <returns>The location, or null if nothing here could be one.</returns>
  public static LdapAddress? Parse(string? value)
  {
    var text = value?.Trim();

    if (string.IsNullOrEmpty(text))
      return null;

    // Anything with "://" has to be a valid ldap or ldaps URI. It never falls back to the
    // host-and-port form.
    if (text.Contains("://", StringComparison.Ordinal))
    {
      if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)
          || uri.Scheme is not ("ldap" or "ldaps")
          || uri.Host.Length == 0)
        return null;

      // The path `ou=Legal,dc=acme,dc=com` is percent-encoded once it is a URI; what is wanted is the DN
      // text it stands for, so it is unescaped once.
      var baseText = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'));
      var encrypted = uri.Scheme == "ldaps";
      // No port is kept when the URI gives none or the scheme's default, so null means "the
      // default for this scheme".
      int? onPort = uri.IsDefaultPort || uri.Port < 0 ? null : uri.Port;

      return new LdapAddress(
        uri.Host,
        onPort,
        encrypted || uri.Port == LdapsPort,
        baseText.Length > 0 ? baseText : null);
    }

    var match = HostAndPort().Match(text);

    if (!match.Success)
      return null;

    int? port = match.Groups["port"].Success
      ? int.Parse(match.Groups["port"].Value, System.Globalization.CultureInfo.InvariantCulture)
      : null;

    // The pattern allows up to five digits, so 99999 matches. The range is enforced here, and 0 is
    // refused too, so "dc1:70000" gives null.
    if (port is > 65535 or 0)
      return null;

    // A bare host never carries a search base. Only port 636 makes it encrypted.
    return new LdapAddress(match.Groups["host"].Value, port, port == LdapsPort, SearchBase: null);
  }

  /// <summary>A text of the kind Active Directory says an object is by.</summary>
  public static bool IsDistinguishedName(string? value) =>
    value is not null && DistinguishedName().IsMatch(value.Trim());

  /// <summary>
  /// The name of an attribute of a person's record — not a path into one, which is a grammar the
  /// configuration does not ask an administrator to learn.
  /// </summary>
  public static bool IsAttributeName(string? value) => value is not null && AttributeName().IsMatch(value.Trim());

  /// <summary>
  /// The host is letters, digits, dots and hyphens, starting and ending alphanumeric, as in
  /// "dc1.firm.local:389".
  /// </summary>
  [GeneratedRegex(@"^(?<host>[A-Za-z0-9](?:[A-Za-z0-9.-]*[A-Za-z0-9])?)(?::(?<port>\d{1,5}))?$")]
  private static partial Regex HostAndPort();

  // Not a full RFC 2253 — no typed OID, no hex escape — but every form a directory is usually compared as.
  [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9-]*=(?:\\.|[^,\\])+(?:,\s*[A-Za-z][A-Za-z0-9-]*=(?:\\.|[^,\\])+)*$")]
  private static partial Regex DistinguishedName();

  /// <summary>
  /// "mail" passes, while "user.mail" or "1mail" do not.
  /// </summary>
  [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9-]*$")]
  private static partial Regex AttributeName();
}
