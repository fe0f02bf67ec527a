using System;
using System.Threading.Tasks;

namespace Lornetec.HttpListener.Create.Licensing;

/// <summary>
/// The licence of the preview build. There is nothing to check, so the model opens and is not refused while it runs,
/// and takes no key either.
/// </summary>
public sealed class PreviewCreateLicence : ICreateLicence
{
    /// <summary>
    /// Built once and handed back by every member, so Refresh, Deactivate and a refused activation
    /// all report this same instance.
    /// </summary>
    public CreateLicenceStatus Status { get; } = new(
        Licensed: true,
        Preview: true);

    /// <summary>Nothing happens, which is the point.</summary>
    public void Start() { }

    /// <summary>Never anything to be waiting for.</summary>
    public bool Initializing => false;

    /// <summary>Never changes.</summary>
    public event Action Changed
    {
        // Handlers are dropped rather than kept, since the status never changes and nothing ever
        // raises the event.
        add { }
        remove { }
    }

    /// <summary>
    /// Refuses every key, since the preview needs none. The status stays as it is.
    /// </summary>
    public Task<CreateActivationResult> ActivateAsync(string productKey)
    {
        return Task.FromResult(new CreateActivationResult(
            Status,
            ErrorCode: "preview",
            ErrorMessage: "This preview of Lornetec Create needs no product key."));
    }

    public Task<CreateLicenceStatus> RefreshAsync() => Task.FromResult(Status);

    public CreateLicenceStatus Deactivate() => Status;

    public void Dispose() { }
}
