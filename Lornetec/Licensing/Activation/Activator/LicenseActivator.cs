using Lornetec.Licensing.Activation.ProductKeys;
using Lornetec.Licensing.Activation.Server;
using Lornetec.Licensing.Store;
using Lornetec.Licensing.Validation;
using log4net;

namespace Lornetec.Licensing.Activation.Activator;

/// <summary>
/// Gets and keeps a licence: activates a key with the licence server, renews the stored licence
/// when it is due or has lapsed, asks for a trial once when there is no key at all, and takes the
/// key off the machine. A licence is stored only when its signature checks out.
/// </summary>
public sealed class LicenseActivator : ILicenseActivator
{
    /// <summary>A valid licence is renewed with the server once it was last validated this long ago.</summary>
    public static readonly TimeSpan RenewAfter = TimeSpan.FromDays(1);

    private static readonly ILog Log = LogManager.GetLogger(typeof(LicenseActivator));

    private readonly LicenseServerClient _server;
    private readonly ILicenseStore _store;
    private readonly IEncryptionWrapper _signatures;
    private readonly IOfflineLicenseValidator _validator;
    private readonly ILicenseActivationSettings _settings;
    private readonly IProductKeyReader _keys;
    private readonly ISystemFingerprintProvider _fingerprint;
    private readonly LicenseActivatorConfig _config;
    private readonly ILicenseEvents _events;
    private readonly TimeProvider _clock;

    public LicenseActivator(
        IHttpClientProvider http,
        ILicenseStore store,
        IEncryptionWrapper signatures,
        IOfflineLicenseValidator validator,
        ILicenseActivationSettings settings,
        IProductKeyReader keys,
        ISystemFingerprintProvider fingerprint,
        LicenseActivatorConfig config,
        ILicenseEvents events,
        TimeProvider clock)
    {
        _server = new LicenseServerClient(http);
        _store = store;
        _signatures = signatures;
        _validator = validator;
        _settings = settings;
        _keys = keys;
        _fingerprint = fingerprint;
        _config = config;
        _events = events;
        _clock = clock;
    }

    /// <summary>
    /// At start: activates the policy's key when it should replace the activated one, or asks for
    /// a trial once when there is no key and no licence.
    /// </summary>
    public void OnStartup()
    {
        string? activated = _keys.ActivatedKey();
        string? policyKey = _keys.PolicyKey();
        if (policyKey is not null && policyKey != activated &&
            (activated is null || _config.ManagedKeysReplace(_settings.GetActivationKeyOrigin())))
        {
            Activate(policyKey, ProductKeyOrigin.Policy).GetAwaiter().GetResult();
        }
        else if (activated is null && policyKey is null && _store.Load() is null)
        {
            RequestTrialOnce();
        }
    }

    public async Task<ActivationResponse?> Activate(string productKey, ProductKeyOrigin origin)
    {
        ActivationResponse response = await _server.SendAsync("activate", Request(productKey)).ConfigureAwait(false);
        response = Keep(response);
        if (response.IsSuccess)
        {
            _settings.SetActivatedProductKey(productKey);
            _settings.SaveActivationKeyOrigin(origin);
            Changed();
        }

        return response;
    }

    /// <summary>Renews the stored licence with the server when <paramref name="trigger"/> makes it due.</summary>
    public async Task<LicenseRenewalResult> RenewIfDue(LicenseRenewalTrigger trigger)
    {
        DateTime? last = _settings.GetLastLicenseValidation();
        if (trigger == LicenseRenewalTrigger.LastValidationDaysAgo && last is { } at &&
            _clock.GetUtcNow().UtcDateTime - at < RenewAfter)
        {
            return new LicenseRenewalResult(LicenseRenewalOutcome.NotDue);
        }

        string? key = _keys.ActivatedKey() ?? _keys.PolicyKey();
        if (key is null)
        {
            return new LicenseRenewalResult(LicenseRenewalOutcome.NoKey);
        }

        ActivationResponse response = Keep(await _server.SendAsync("renew", Request(key)).ConfigureAwait(false));
        if (!response.IsSuccess)
        {
            return new LicenseRenewalResult(LicenseRenewalOutcome.Failed);
        }

        Changed();
        return new LicenseRenewalResult(LicenseRenewalOutcome.Renewed);
    }

    /// <summary>Tells the server the key leaves this machine, then forgets the key and the licence.</summary>
    public async Task Deactivate()
    {
        if (_keys.ActivatedKey() is { } key)
        {
            await _server.SendAsync("deactivate", Request(key)).ConfigureAwait(false);
        }

        _store.Delete();
        _settings.SetActivatedProductKey(string.Empty);
        Changed();
    }

    private void RequestTrialOnce()
    {
        if (ProductInfoProvider.Current is not { } product ||
            !string.IsNullOrEmpty(_settings.GetTrialSettingForProductId(product.ProductId)))
        {
            return;
        }

        ActivationResponse response = Keep(_server.SendAsync("trial", new
        {
            product = product.ProductId,
            days = product.TrialLengthDays,
            fingerprint = _fingerprint.GetFingerprint(),
        }).GetAwaiter().GetResult());

        // A trial is asked for once, whatever the answer.
        _settings.SetTrialSettingForProductId(product.ProductId,
            $"{(response.IsSuccess ? "granted" : "refused")} {_clock.GetUtcNow():o}");
        if (response.IsSuccess)
        {
            Changed();
        }
    }

    // A licence is stored, and the validation time recorded, only when its signature checks out.
    private ActivationResponse Keep(ActivationResponse response)
    {
        if (response.License is not { } licence)
        {
            return response;
        }

        if (!_signatures.Verify(licence.Licence, licence.Signature))
        {
            Log.Warn("The licence server's licence did not carry a valid signature; it was not stored.");
            return ActivationResponse.Failed(ActivationErrorType.Other, "The licence could not be verified.");
        }

        _store.Save(licence);
        _settings.SetLastLicenseValidation(_clock.GetUtcNow().UtcDateTime);
        return response;
    }

    private object Request(string productKey) => new
    {
        productKey,
        fingerprint = _fingerprint.GetFingerprint(),
    };

    private void Changed() => _events.Raise(_validator.Validate());
}
