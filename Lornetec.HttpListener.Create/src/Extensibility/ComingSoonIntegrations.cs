/*
 * Holds a fixed, read-only list of integration entries of three kinds (filing, matters and
 * contacts), built once when the class is first used. Each entry goes through a helper that fixes
 * its Kind and passes the rest to New, so an entry's kind comes from the helper chosen, not from
 * its id. Ids repeat across kinds: "clio" is both a matters and a contacts entry, told apart only
 * by Kind.
 */
using System.Collections.Generic;
using Lornetec.HttpListener.Create.Extensibility;

namespace Lornetec.HttpListener.Create.Extensibility;

/// <summary>
/// Integrations not built yet, listed in Settings for the customer to see what is coming.
/// </summary>
public static class ComingSoonIntegrations
{
    /// <summary>
    /// Every entry made through this helper has the kind "filing".
    /// </summary>
    private static PluginIntegration Filing(string id, string label, string description) => New("filing", id, label, description);

    /// <summary>
    /// Every entry made through this helper has the kind "matters".
    /// </summary>
    private static PluginIntegration Matters(string id, string label, string description) => New("matters", id, label, description);

    /// <summary>
    /// Every entry made through this helper has the kind "contacts".
    /// </summary>
    private static PluginIntegration Contacts(string id, string label, string description) => New("contacts", id, label, description);

    /// <summary>
    /// The one place this list's entries are built; the kind helpers differ only in the kind string
    /// they pass.
    /// </summary>
    private static PluginIntegration New(string kind, string id, string label, string description) =>
        new() { Id = id, Kind = kind, Label = label, Description = description };

    /// <summary>The filing, matter and contact integrations listed as coming.</summary>
    public static readonly IReadOnlyList<PluginIntegration> All = [
        Filing("worldox", "Worldox", "Files to Worldox on the firm's own servers."),
        Filing("epona", "Epona DMS", "Files to the matter in Epona DMS."),
        Matters("intapp", "Intapp", "Matters and clients from Intapp."),
        Matters("clio", "Clio", "Matters, clients and parties from Clio Manage."),
        Matters("leap", "LEAP", "Matters, clients and parties from LEAP."),
        Matters("smokeball", "Smokeball", "Matters, clients and parties from Smokeball."),
        Matters("actionstep", "Actionstep", "Matters and clients from Actionstep."),
        Matters("aderant", "Aderant Expert", "Matters and clients from Aderant Expert."),
        Matters("elite3e", "Elite 3E", "Matters and clients from Elite 3E."),
        Contacts("interaction", "Intapp InterAction", "Clients' and other firms' people from InterAction."),
        Contacts("salesforce", "Salesforce", "Contacts and accounts from Salesforce."),
        Contacts("dynamics365", "Microsoft Dynamics 365", "Contacts and accounts from Dynamics 365."),
        Contacts("clio", "Clio contacts", "The people on Clio Manage's matters and contact list."),
    ];
}
