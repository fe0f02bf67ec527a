using System;
using System.Globalization;
using Lornetec.Licensing.Activation.Activator;
using Lornetec.Licensing.Activation.ProductKeys;
using Lornetec.Settings;

namespace Lornetec.HttpListener.Create.Licensing
{
    /// <summary>
    /// Textual settings backed by the SDK's <see cref="SettingsNamespace"/>
    /// in user scope: the trial, the key origin and the last validation under
    /// Validator, and the activated key under Create\Activation.
    /// </summary>
    internal sealed class CreateLicenseActivationSettings : ILicenseActivationSettings
    {
        /// <summary>
        /// Changing these namespaces or the key names below loses every value already stored under
        /// them.
        /// </summary>
        private readonly SettingsNamespace _validator = new SettingsNamespace("Validator");
        private readonly SettingsNamespace _activation = new SettingsNamespace("Create\\Activation");

        /// <summary>
        /// The remembered trial setting for a product id (empty when there
        /// is none).
        /// </summary>
        public string GetTrialSettingForProductId(string productId)
        {
            // Stored per product as "trial_" plus the id, for example "trial_lornetec-create".
            // Empty means nothing has been recorded.
            return _validator.LoadString("trial_" + productId, "", TierScope.User, false).Value;
        }

        /// <summary>
        /// Records the trial setting for a product id.
        /// </summary>
        public void SetTrialSettingForProductId(string productId, string value)
        {
            _validator.LoadString("trial_" + productId, "", TierScope.User, false).Value = value;
        }

        /// <summary>Records the origin of the stored key.</summary>
        public void SaveActivationKeyOrigin(ProductKeyOrigin origin)
        {
            _validator.LoadString(KeyOriginKey, "", TierScope.User, false).Value = origin.ToString();
        }

        /// <summary>The origin of the stored key, defaulting to the application's.</summary>
        public ProductKeyOrigin GetActivationKeyOrigin()
        {
            // Empty or unrecognised text falls back to Application. Enum.TryParse also accepts a
            // bare number, even one with no named member.
            return Enum.TryParse(_validator.LoadString(KeyOriginKey, "",
                       TierScope.User, false).Value, out ProductKeyOrigin origin)
                ? origin
                : ProductKeyOrigin.Application;
        }

        /// <summary>The product key last activated (empty when there is none).</summary>
        public string GetActivatedProductKey()
        {
            return _activation.LoadString("ActivatedProductKey", "",
                TierScope.User, false).Value;
        }

        /// <summary>Records the product key last activated.</summary>
        public void SetActivatedProductKey(string productKey)
        {
            _activation.LoadString("ActivatedProductKey", "",
                TierScope.User, false).Value = productKey;
        }

        /// <summary>The time of the last successful licence validation, UTC.</summary>
        public DateTime? GetLastLicenseValidation()
        {
            // Written with "o", a UTC time ends in Z and parses back with Utc kind, so
            // ToUniversalTime leaves it unchanged. Empty or unparseable text gives null.
            return DateTime.TryParse(
                _validator.LoadString(LastValidationKey, "", TierScope.User, false).Value,
                CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime at)
                ? at.ToUniversalTime()
                : (DateTime?)null;
        }

        /// <summary>Records the time of the last successful licence validation.</summary>
        public void SetLastLicenseValidation(DateTime utcNow)
        {
            // A value of Unspecified kind is treated as local and shifted by ToUniversalTime
            // before it is stored.
            _validator.LoadString(LastValidationKey, "", TierScope.User, false).Value =
                utcNow.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
        }

        private const string LastValidationKey = "lastValidation";
        private const string KeyOriginKey = "activationPolicy";
    }
}
