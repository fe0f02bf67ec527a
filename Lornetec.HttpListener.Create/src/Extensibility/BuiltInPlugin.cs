using System;
using System.Linq;
using Lornetec.HttpListener.Create.Extensibility;

namespace Lornetec.HttpListener.Create.Extensibility;

/// <summary>
/// A plugin built into Create, which registers the extensions it is given.
/// </summary>
public sealed class BuiltInPlugin : ICreatePlugin
{
    private readonly Action<IExtensionRegistrar> _register;

    /// <summary>A plugin that registers what Create comes with.</summary>
    /// <param name="manifest">What the plugin is and what it provides.</param>
    /// <param name="register">Registers its extensions.</param>
    public BuiltInPlugin(PluginManifest manifest, Action<IExtensionRegistrar> register)
    {
        _register = register;
        Manifest = manifest;
    }

    public PluginManifest Manifest { get; }

    /// <summary>
    /// Each call runs the delegate again, so calling Register twice registers every extension
    /// twice.
    /// </summary>
    public void Register(IExtensionRegistrar registrar) => _register(registrar);

    /// <summary>Describes a plugin within this assembly.</summary>
    /// <param name="id">The plugin's id.</param>
    /// <param name="name">The plugin's name.</param>
    /// <param name="points">The extension points it provides extensions to.</param>
    public static PluginManifest Describe(string id, string name, params string[] points) =>
        new PluginManifest { Id = id, Name = name, Provides = points.ToHashSet(StringComparer.Ordinal) };

    /// <summary>An integration a built-in plugin offers.</summary>
    /// <param name="kind">The extension point it is chosen for.</param>
    /// <param name="id">What the extension registered under it is found by.</param>
    /// <param name="label">What Settings shows it as.</param>
    /// <param name="description">What it is, under Label.</param>
    public static PluginIntegration Integration(string kind, string id, string label, string description) =>
        new() { Kind = kind, Id = id, Label = label, Description = description };

    /// <summary>Create's own plugin.</summary>
    public static BuiltInPlugin Core()
    {
        // Provides compares ordinally, so "Binding-Resolver" would be a different point from the
        // "binding-resolver" used in the registrations below.
        var manifest = Describe(
            "lornetec.core", "Lornetec Create",
            "binding-resolver", "template-format", "clause-bank", "library-backend");
        // The kinds "filing", "matters" and "contacts" are not among the points this plugin
        // provides. They name the extension points each integration is chosen for.
        manifest.Integrations = [
            Integration("filing", "demo", "Demo folder", "Files to a folder per matter on this computer, for trying Create out."),
            Integration("matters", "demo", "Demo matters", "The demo firm's matters, until a matter system is set."),
            Integration("contacts", "matter-contacts", "Matter contacts", "The people each matter lists, from whichever system holds the matter."),
        ];

        // The resolvers for entity paths, in the order they are asked.
        return new BuiltInPlugin(manifest, registrar =>
        {
            // The registry asks resolvers in this order. A path with no outright entry and no
            // family goes to the first of these four that answers it, so reordering can change
            // which resolver gives its value. Two of them naming the same path or overlapping
            // prefixes would make the registry throw.
            registrar.Add<IBindingResolver>("binding-resolver", new Services.DirectoryResolver());
            registrar.Add<IBindingResolver>("binding-resolver", new Services.MatterResolver());
            registrar.Add<IBindingResolver>("binding-resolver", new Services.ComputedResolver());
            registrar.Add<IBindingResolver>("binding-resolver", new Services.ContactsResolver());

            // The formats a template may be written in.
            registrar.Add<ITemplateImporter>("template-format", new Services.ContentControlImporter());
            registrar.Add<ITemplateImporter>("template-format", new Services.BookmarkImporter());
            registrar.Add<ITemplateImporter>("template-format", new Services.PlaceholderImporter());
            registrar.Add<ITemplateImporter>("template-format", new Services.WordFieldImporter());
            registrar.Add<ITemplateImporter>("template-format", new Services.VbaTemplateImporter());
            registrar.Add<ITemplateImporter>("template-format", new Services.PdfFormImporter());

            // One markup importer for each known markup grammar.
            foreach (var grammar in Services.MarkupGrammars.All)
                registrar.Add<ITemplateImporter>("template-format", new Services.MarkupTemplateImporter(grammar));

            // The ways clauses are taken into a clause bank.
            registrar.Add<IClauseBankImporter>("clause-bank", new Services.GlossaryClauseBank());
            registrar.Add<IClauseBankImporter>("clause-bank", new Services.HeadingClauseBank());
            registrar.Add<IClauseBankImporter>("clause-bank", new Services.ContentControlClauseBank());
            registrar.Add<IClauseBankImporter>("clause-bank", new Services.PastedClauseBank());

            // Where a template library is kept in a folder.
            registrar.Add<ITemplateLibraryBackendFactory>("library-backend", new Configuration.FolderLibraryBackend.Factory());
        });
    }

    /// <summary>A plugin that files documents to the given demo folder.</summary>
    public static BuiltInPlugin Demo(string folder) => new(
        Describe("lornetec.demo", "Demo folder", "dms-target"), registrar =>
        {
            // The folder argument becomes the target's root as given, and no connection is
            // supplied.
            registrar.Add<IDmsTarget>("dms-target", new Services.FolderDmsTarget(
                folderRoot: folder, displayName: "SharePoint (demo)", platform: "demo", connection: null));
        });
}
