using System;
using System.Threading.Tasks;

namespace Lornetec.HttpListener.Create.Licensing;

/// <summary>
/// What the model runs on. One implementation needs no key, for the preview. The other checks the machine against
/// Lornetec, so a key can be put in.
/// </summary>
public interface ICreateLicence : IDisposable
{
    /// <summary>
    /// Start checking. The model calls it once, before anything uses the licence.
    /// </summary>
    void Start();

    /// <summary>
    /// True while the first reading is still in hand.
    /// </summary>
    bool Initializing { get; }

    /// <summary>
    /// How the model may be used just now.
    /// </summary>
    CreateLicenceStatus Status { get; }

    /// <summary>
    /// The status changed, or Initializing went.
    /// </summary>
    event Action Changed;

    /// <summary>
    /// Put a product key on the machine.
    /// </summary>
    Task<CreateActivationResult> ActivateAsync(string productKey);

    /// <summary>
    /// Check again, now.
    /// </summary>
    Task<CreateLicenceStatus> RefreshAsync();

    /// <summary>
    /// Take the key off the machine. Synchronous, since it is the thing running on the way out.
    /// </summary>
    CreateLicenceStatus Deactivate();

    /// <summary>
    /// Check again before refusing, so a renewal counts. Defaults to reporting the current status.
    /// </summary>
    public Task<CreateLicenceStatus> RenewBeforeRefusingAsync() => Task.FromResult(Status);
}
