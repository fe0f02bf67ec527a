namespace Lornetec.HttpListener.Create.Configuration
{
    /// <summary>Where the desktop service looks to resolve a person's details. Entra ID (Azure AD) is the default; Active Directory remains for on-premises firms.</summary>
    public static class DirectorySources
    {
        /// <summary>Microsoft Entra ID.</summary>
        public const string Entra = "entra";

        /// <summary>Active Directory.</summary>
        public const string ActiveDirectory = "activeDirectory";

        /// <summary>
        /// An unset key resolves to Entra, because Parse maps null to Entra.
        /// </summary>
        public static string Of(ICreateSettings settings) => Parse(settings.Get("directory.source"));

        /// <summary>
        /// Absent and unrecognized both resolve to Entra ID. Match is case-insensitive and
        /// tolerates surrounding whitespace and a dash.
        /// </summary>
        public static string Parse(string value)
        {
            // Every dash is removed, not just one. For example, " Active-Directory " becomes
            // "ActiveDirectory".
            var canonical = value?.Trim().Replace("-", string.Empty, System.StringComparison.Ordinal);
            // Anything other than activeDirectory, including null and "ad", gives Entra.
            return canonical?.Equals(ActiveDirectory, System.StringComparison.OrdinalIgnoreCase) is true
                ? ActiveDirectory
                : Entra;
        }
    }
}
