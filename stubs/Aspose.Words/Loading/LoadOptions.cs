// Stand-in for Aspose.Words (a paid library no registry serves here), for LegacyWordFiles: how a document loads.
namespace Aspose.Words.Loading;

public sealed class LoadOptions
{
    public IResourceLoadingCallback? ResourceLoadingCallback { get; set; }
}

/// <summary>Asked about each external resource a document links while it loads.</summary>
public interface IResourceLoadingCallback
{
    ResourceLoadingAction ResourceLoading(ResourceLoadingArgs args);
}

public enum ResourceLoadingAction
{
    Skip,
}

public sealed class ResourceLoadingArgs
{
}
