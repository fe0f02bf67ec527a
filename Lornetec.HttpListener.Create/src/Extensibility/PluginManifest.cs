using System.Collections.Generic;
using System.Linq;

namespace Lornetec.HttpListener.Create.Extensibility;

/// <summary>
/// The kinds of integration a plugin can add to the settings screen.
/// </summary>
public static class IntegrationKinds
{
    public const string Filing = "filing";
    public const string Matters = "matters";

    /// <summary>
    /// Client information for outgoing drafts — a system of record (a practice-management system) that
    /// supplies a client's details to fill in a form.
    /// </summary>
    public const string Contacts = "contacts";

    /// <summary>
    /// An organisational directory on the firm's network.
    /// </summary>
    public const string Directory = "directory";

    /// <summary>
    /// The position in this list is the section order on the settings screen, and Rank reads it
    /// from here.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [
        Filing, Matters, Contacts, Directory,
    ];
}

/// <summary>
/// One integration a plugin offers.
/// </summary>
public sealed record PluginIntegration
{
    /// <summary>A short name unique within the plugin, e.g. "saos".</summary>
    public required string Id { get; init; }

    /// <summary>One of <see cref="IntegrationKinds"/>.</summary>
    public required string Kind { get; init; }

    /// <summary>Shown in the integration picker, e.g. "Solicitors Accounts Online".</summary>
    public required string Label { get; init; }

    /// <summary>An optional line of supporting copy in the integration picker.</summary>
    public string Description { get; init; } = string.Empty;
}

/// <summary>One entry a plugin asks to show in Settings → Integrations.</summary>
/// <param name="Available">
/// True where the admin can choose it now. False where it is shown as coming soon (see
/// <see cref="ComingSoonIntegrations"/>).
/// </param>
public sealed record CatalogueEntry(PluginIntegration Integration, bool Available);

public static class IntegrationCatalogue
{
    /// <summary>
    /// Everything loaded plugins offer, together with the integrations reserved as coming soon, ranked the
    /// way the screen shows them: integrations of the same kind together in a fixed order, available ones
    /// before their coming-soon placeholders.
    /// </summary>
    public static IReadOnlyList<CatalogueEntry> From(PluginRegistry plugins)
    {
        // Plugins that did not load offer nothing, and a null Integrations list counts as empty.
        return From(
            plugins.Installed
                .Where(plugin => plugin.Loaded)
                .SelectMany(plugin => plugin.Manifest.Integrations ?? System.Array.Empty<PluginIntegration>()),
            ComingSoonIntegrations.All);
    }

    /// <summary>The ranking over plain offers, so it can be tested apart from the loaded plugins.</summary>
    public static IReadOnlyList<CatalogueEntry> From(
        IEnumerable<PluginIntegration> available,
        IEnumerable<PluginIntegration> comingSoon)
    {
        var entries = new List<CatalogueEntry>();
        var seen = new HashSet<(string Kind, string Id)>();
        foreach (var integration in available)
        {
            // The first offer of a given kind and id wins. Later duplicates, even from other
            // plugins, are dropped without notice.
            if (seen.Add((integration.Kind, integration.Id))) entries.Add(new CatalogueEntry(integration, true));
        }
        // Reserving a name does not preempt a plugin that has since grown into it.
        foreach (var integration in comingSoon)
        {
            if (seen.Add((integration.Kind, integration.Id))) entries.Add(new CatalogueEntry(integration, false));
        }

        var ranked = new List<CatalogueEntry>();
        // Sort order is kind position, then available before coming soon, then arrival order
        // within each group. For example, a coming-soon filing entry still ranks above an
        // available matters entry.
        ranked.AddRange(entries
            .Select((entry, index) => (Entry: entry, Index: index))
            .OrderBy(item => Rank(item.Entry.Integration.Kind))
            .ThenBy(item => item.Entry.Available ? 0 : 1)
            .ThenBy(item => item.Index)
            .Select(item => item.Entry));
        return [.. ranked];
    }

    private static int Rank(string kind)
    {
        var index = IntegrationKinds.All.ToList().IndexOf(kind);
        // Kinds not in the list sort after every known kind, and the later sort keys keep their
        // order among themselves.
        return index >= 0 ? index : int.MaxValue;
    }
}

/// <summary>What a plugin is and which extension points it adds to; it may register under those points only.</summary>
public sealed record PluginManifest
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    /// <summary>The <see cref="ExtensionPoints">extension points</see> the plugin registers under, compared ordinally.</summary>
    public IReadOnlySet<string> Provides { get; init; } = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>The integrations it offers in Settings.</summary>
    public IReadOnlyList<PluginIntegration>? Integrations { get; set; }
}
