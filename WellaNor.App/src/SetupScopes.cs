using System;
using System.Collections.Generic;
using System.Linq;
using Lornetec.HttpListener.Create.Configuration;

namespace WellaNor.App;

/// <summary>
/// The scopes sign-in must ask for, derived from settings rather than fixed.
/// </summary>
internal static class SetupScopes
{
    public static IReadOnlyCollection<string> Of(ICreateSettings settings)
    {
        // SharePoint scopes only when SharePoint is chosen, or a SharePoint location is in play.
        var scopes = new List<string>();
        // SharePoint scopes are added when filing is unset or "microsoft365", the template library
        // is an https URL, a matter list site is set, or any firm library has an https location.
        // Directory scopes are added only when the directory source is "entra". The union drops
        // duplicates.
        scopes.AddRange(
            (settings.Get("filing") is null or "microsoft365" ||
                    settings.Get("templateLibrary") is { } template &&
                    template.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                    !string.IsNullOrWhiteSpace(settings.Get("matterList.site")) ||
                    settings.Firm?.Libraries?.Any(library => library.Location is not null &&
                        library.Location.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) == true
                ? Lornetec.Dms.SharePoint.Auth.SharePointScopes.Default
                : []).Union(DirectorySources.Of(settings) == "entra"
                ? DirectoryConnector.Scopes
                : []));
        return scopes;
    }
}
