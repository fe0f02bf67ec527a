/*
 * Persists the activator's state between runs: a trial marker per product id, the activated key
 * and its origin, and the UTC time of the last successful validation that renewal is timed from.
 */
using Lornetec.Licensing.Activation.ProductKeys;

namespace Lornetec.Licensing.Activation.Activator;

/// <summary>What the activator remembers between runs, besides the licence itself.</summary>
public interface ILicenseActivationSettings
{
    string GetTrialSettingForProductId(string productId);

    void SetTrialSettingForProductId(string productId, string value);

    void SaveActivationKeyOrigin(ProductKeyOrigin origin);

    ProductKeyOrigin GetActivationKeyOrigin();

    string GetActivatedProductKey();

    void SetActivatedProductKey(string productKey);

    DateTime? GetLastLicenseValidation();

    void SetLastLicenseValidation(DateTime utcNow);
}
