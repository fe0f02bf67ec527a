namespace Lornetec.HttpListener.Create.Extensibility;

/// <summary>A plug-in: its manifest, and the extensions it registers.</summary>
public interface ICreatePlugin
{
    /// <summary>What the plug-in says about itself.</summary>
    PluginManifest Manifest { get; }

    /// <summary>Registers the plug-in's extensions with <paramref name="registrar"/>.</summary>
    void Register(IExtensionRegistrar registrar);
}
