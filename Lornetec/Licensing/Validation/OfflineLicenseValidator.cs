/*
 * Builds a LicenseSnapshot from the stored licence alone. It loads the file, checks the signature
 * over the raw text and parses the terms. It then requires a recognised product, this machine's
 * fingerprint and an end date. Missing storage gives NotActivated, and any failed check gives
 * Invalid. Only a licence passing all checks gets its details copied, its key masked and a Valid
 * or Expired status.
 */
using Lornetec.Licensing.Activation.Server;
using Lornetec.Licensing.Store;
using Newtonsoft.Json;

namespace Lornetec.Licensing.Validation;

/// <summary>
/// Checks the stored licence offline: the server's signature over it, the product, this machine,
/// and the end date.
/// </summary>
public sealed class OfflineLicenseValidator : IOfflineLicenseValidator
{
    private readonly ILicenseStore _store;
    private readonly IEncryptionWrapper _signatures;
    private readonly ISystemFingerprintProvider _fingerprint;
    private readonly OfflineLicenseValidatorConfig _config;
    private readonly TimeProvider _clock;

    public OfflineLicenseValidator(
        ILicenseStore store,
        IEncryptionWrapper signatures,
        ISystemFingerprintProvider fingerprint,
        OfflineLicenseValidatorConfig config,
        TimeProvider clock)
    {
        _store = store;
        _signatures = signatures;
        _fingerprint = fingerprint;
        _config = config;
        _clock = clock;
    }

    public LicenseSnapshot Validate()
    {
        StoredLicense? stored = _store.Load();
        if (stored is null)
        {
            return LicenseSnapshot.None;
        }

        // Nothing in the text is believed before the signature over it checks out.
        if (!_signatures.Verify(stored.Licence, stored.Signature))
        {
            return new LicenseSnapshot { Status = LicenseStatus.Invalid };
        }

        // Text that is not valid JSON throws to the caller here. A JSON null gives null terms,
        // which the next check reports as Invalid.
        LicenseTerms? terms = JsonConvert.DeserializeObject<LicenseTerms>(stored.Licence);
        // A licence without an end date is Invalid rather than unlimited. The fingerprint must
        // match exactly, so a licence file copied to another machine reads Invalid.
        if (terms?.Product is null || !_config.IsValidProduct(terms.Product) ||
            terms.Fingerprint != _fingerprint.GetFingerprint() || terms.ExpiresOnUtc is null)
        {
            return new LicenseSnapshot { Status = LicenseStatus.Invalid, Product = terms?.Product };
        }

        return new LicenseSnapshot
        {
            Status = terms.ExpiresOnUtc > _clock.GetUtcNow().UtcDateTime ? LicenseStatus.Valid : LicenseStatus.Expired,
            Product = terms.Product,
            CustomerName = terms.CustomerName,
            ExpiresOnUtc = terms.ExpiresOnUtc,
            IsTrial = terms.IsTrial,
            LicenseType = terms.LicenseType,
            MaskedProductKey = Mask(terms.ProductKey),
        };
    }

    /// <summary>"ABCD-EFGH-IJKL" becomes "****-****-IJKL".</summary>
    private static string? Mask(string? key)
    {
        if (key is null)
        {
            return null;
        }

        string[] parts = key.Split('-');
        // Every group but the last is starred at its own length. A key with no hyphen is one group
        // and stays as it is, and "AB-" becomes "**-".
        for (int i = 0; i < parts.Length - 1; i++)
        {
            parts[i] = new string('*', parts[i].Length);
        }

        return string.Join('-', parts);
    }
}
