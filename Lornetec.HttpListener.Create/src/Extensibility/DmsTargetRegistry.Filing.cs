using Lornetec.HttpListener.Create.Services;

namespace Lornetec.HttpListener.Create.Extensibility;

public sealed partial class DmsTargetRegistry
{
    /// <summary>
    /// Files a filing through the system its matter's connection names, else the active system; a
    /// filing without a matter goes to the target that files without one.
    /// </summary>
    public Task<FiledDocument> FileAsync(DmsFiling filing, CancellationToken cancellationToken) =>
        (filing.Matter is null ? WithoutMatter(Current) : For(filing.Matter.Connection)).FileAsync(filing, cancellationToken);
}
