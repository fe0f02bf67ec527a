using Lornetec.Licensing.Activation.ProductKeys;

namespace Lornetec.Licensing.Activation.Activator;

/// <summary>Activates a product key with the licence server.</summary>
public interface ILicenseActivator
{
    /// <summary>Asks the server for a licence for <paramref name="productKey"/> and stores it when one is issued.</summary>
    Task<ActivationResponse?> Activate(string productKey, ProductKeyOrigin origin);
}
