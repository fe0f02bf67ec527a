using Lornetec.HttpListener.Create.Services;

namespace Lornetec.HttpListener.Create.Extensibility;

/// <summary>Everything Create can be told to do beyond its own code.</summary>
/// <remarks>
/// Built once, when the extensions are created, and read-only afterwards — there is deliberately
/// no "add one later" here, because two requests finding different sets of resolvers is exactly
/// the kind of difference that is impossible to reproduce.
/// </remarks>
public sealed record CreateExtensions
{
    /// <summary>The binding resolvers Create can use.</summary>
    public required BindingResolverRegistry Resolvers { get; init; }

    /// <summary>The template formats Create can import.</summary>
    public required TemplateImporterRegistry Importers { get; init; }

    /// <summary>Where Create looks for clause text — by default its own sources, which take a
    /// clause's words from its own document.</summary>
    public ClauseBankImporterRegistry ClauseBanks { get; init; } =
        new([
            new GlossaryClauseBank(),
            new HeadingClauseBank(),
            new ContentControlClauseBank(),
            new PastedClauseBank(),
        ]);

    /// <summary>The matter interfaces Create can be run from.</summary>
    public MatterConnectorRegistry MatterConnectors { get; init; } = new(Array.Empty<IMatterConnector>());

    /// <summary>The writers of document profiles.</summary>
    public IReadOnlyList<IProfileWriter> ProfileWriters { get; init; } = Array.Empty<IProfileWriter>();

    /// <summary>Every plugin the host knows of.</summary>
    public PluginRegistry Plugins { get; init; } = new();

    /// <summary>Builds the registries the given plugins bring — the built-in ones included, since they are plugins like any other.</summary>
    public static CreateExtensions From(PluginRegistry plugins) =>
        new()
        {
            Resolvers = new BindingResolverRegistry(plugins.All<IBindingResolver>("binding-resolver")),
            Importers = new TemplateImporterRegistry(plugins.All<ITemplateImporter>("template-format")),
            ClauseBanks = new ClauseBankImporterRegistry(plugins.All<IClauseBankImporter>("clause-bank")),
            MatterConnectors = new MatterConnectorRegistry(plugins.All<IMatterConnector>("matter-connector")),
            ProfileWriters = plugins.All<IProfileWriter>("profile-writer"),
            Plugins = plugins,
        };

    /// <summary>The built-in connectors alone — a local Create with nothing downloaded.</summary>
    public static CreateExtensions BuiltIn()
    {
        // A fresh registry, so nothing loaded into another one is picked up.
        PluginRegistry plugins = new();
        // Only the core built-in plugin is loaded, so each registry holds just what it provides.
        plugins.Load(BuiltInPlugin.Core());
        // From sets every registry from the plugins, so the default initializers, including the
        // four clause banks above, do not apply here. They are used only when an instance is built
        // without From.
        return From(plugins);
    }
}
