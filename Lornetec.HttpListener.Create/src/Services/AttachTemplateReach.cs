using Lornetec.HttpListener.Create.Transport;
using Lornetec.WebFrame.Abstractions;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Whether the Word template a firm attaches to generated documents can be reached from this computer,
/// with a note for the person when it cannot.
/// </summary>
[BridgeContract(typeof(IAttachTemplateReach))]
public sealed record AttachTemplateReach(bool Found, string? Note)
{
    /// <summary>How long a network share may take to answer before it counts as unreachable.</summary>
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(3);

    /// <summary>Looks for the file at <paramref name="path"/>, giving up after <paramref name="wait"/>
    /// (an unreachable share can hang the lookup far longer).</summary>
    public static async Task<AttachTemplateReach> CheckAsync(string path, TimeSpan wait, CancellationToken cancellationToken)
    {
        Task<bool> exists = Task.Run(() => File.Exists(path), cancellationToken);
        if (await Task.WhenAny(exists, Task.Delay(wait, cancellationToken)).ConfigureAwait(false) != exists)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return new AttachTemplateReach(false,
                $"{path} did not answer within {wait.TotalSeconds:0} seconds. Check that the share is reachable from lawyers' computers.");
        }
        return await exists.ConfigureAwait(false)
            ? new AttachTemplateReach(true, null)
            : new AttachTemplateReach(false, $"There is no file at {path} that this computer can reach. Check the path and that lawyers can open it.");
    }
}
