using Lornetec.Licensing.Activation.ProductKeys;

namespace Lornetec.Licensing.Activation.Activator;

/// <summary>How the activator treats keys the firm's policy provisions.</summary>
public sealed class LicenseActivatorConfig
{
    /// <summary>
    /// Whether a policy key replaces an activated key that came from the given origin. A policy
    /// key is always used when no key is activated.
    /// </summary>
    public Func<ProductKeyOrigin, bool> ManagedKeysReplace { get; init; } = _ => false;
}
