namespace Lornetec.HttpListener.Create.Extensibility;

/// <summary>Where a plug-in registers its extensions.</summary>
public interface IExtensionRegistrar
{
    /// <summary>Adds <paramref name="extension"/> under the named <see cref="ExtensionPoints">extension point</see>.</summary>
    void Add<TExtension>(string extensionPoint, TExtension extension) where TExtension : class;
}
