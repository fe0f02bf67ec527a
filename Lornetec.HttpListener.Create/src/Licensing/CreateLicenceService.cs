using System;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Lornetec.Ioc;
using Lornetec.Licensing;
using Lornetec.Licensing.Activation;
using Lornetec.Licensing.Activation.Activator;
using Lornetec.Licensing.Activation.ProductKeys;
using Lornetec.Licensing.Activation.Server;
using Lornetec.Licensing.Store;
using Lornetec.Licensing.Validation;
using Lornetec.Settings;
using Lornetec.Utilities.NetStandard;
using log4net;

namespace Lornetec.HttpListener.Create.Licensing
{
    /// <summary>
    /// The SDK dependencies the licence service may reuse.  Every one is
    /// optional.  Omitted ones fall back to the defaults the service or the
    /// container provides.
    /// </summary>
    public sealed record CreateLicenceDependencies
    {
        /// <summary>The HTTP client the activation server is called with.</summary>
        public IHttpClientProvider? Http { get; init; }

        /// <summary>Identifies this machine when a key is activated.</summary>
        public ISystemFingerprintProvider? Fingerprint { get; init; }

        /// <summary>Verifies the signature on the response.</summary>
        public IEncryptionWrapper? Signatures { get; init; }

        /// <summary>Where the activated licence is saved.</summary>
        public ILicenseStore? LicenceFile { get; init; }

        /// <summary>
        /// Textual settings store written to / read from. Falls back to
        /// <c>CreateLicenseActivationSettings</c> when null.
        /// </summary>
        public ILicenseActivationSettings? Settings { get; init; }

        /// <summary>Where a policy key is read from.</summary>
        public IProductKeyPolicyReader? PolicyKeys { get; init; }

        /// <summary>
        /// The time provider the service and the SDK use.
        /// <see cref="TimeProvider.System"/> when not set.
        /// </summary>
        public TimeProvider? Clock { get; init; }
    }

    /// <summary>
    /// The SDK's activation machinery registered for the Create mount.
    /// </summary>
    /// <remarks>
    /// Activation, validation, the product key reader and the policy reader
    /// are the SDK's, resolved from a container built here.
    /// </remarks>
    public sealed class CreateLicenceService : ICreateLicence, IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(CreateLicenceService));

        /// <summary>The product modifier a product key must carry.</summary>
        public const string ProductName = "lornetec-create";

        /// <summary>The namespace of the product key policy Create reads.</summary>
        public const string PolicyNamespace = "Create";

        /// <summary>
        /// How often an expired licence may be renewed on a request.  The
        /// renewal runs at most this often.
        /// </summary>
        internal static readonly TimeSpan RenewalInterval = TimeSpan.FromMinutes(1);

        private readonly LicenseActivator _activator;
        private readonly IOfflineLicenseValidator _validator;
        private readonly ILicenseEvents _events;
        private readonly DailyLicenseCheck _daily;
        private readonly IProductKeyPolicyReader _policyKeys;
        private readonly TimeProvider _clock;

        // One renewal at a time, however many requests arrive while it runs,
        // and no second one until the interval has passed.  _renewal is what
        // the waiting requests join and reads back their outcome from.
        private readonly object _renewalLock = new();
        private Task<CreateLicenceStatus>? _renewal;
        private DateTimeOffset _renewalAsked;

        private volatile bool _initializing = true;
        private volatile bool _keyFromPolicy;
        private readonly ILicenseActivationSettings _settings;

        /// <summary>
        /// Builds the service from the container the SDK registers.
        /// </summary>
        public CreateLicenceService() : this(new CreateLicenceDependencies())
        { }

        /// <summary>
        /// Builds the service with the given dependencies in place of the
        /// container's.
        /// </summary>
        public CreateLicenceService(CreateLicenceDependencies parts)
        {
            // The policy reader is kept here as well as handed to the product key reader, so that
            // ReadPolicy and the SDK read keys from the same source.
            _policyKeys = parts.PolicyKeys ?? ProductKeyPolicyReaderFactory.Current;
            _clock = parts.Clock ?? TimeProvider.System;
            // One settings instance serves both the container and Status. The activator's writes,
            // such as the trial setting, are then what RenewalHasFailedBefore reads.
            ILicenseActivationSettings activationSettings = parts.Settings ?? new CreateLicenseActivationSettings();
            _settings = activationSettings;

            ContainerBuilder builder = new ContainerBuilder();
            IocContainer ioc = new IocContainer(builder);
            new LicenseValidationModule().Register(ioc);
            new Lornetec.Licensing.Activation.LicenseActivationModule().Register(ioc);

            // A single path provider, so the directory is worked out from the same environment for
            // every store that resolves it.
            builder.RegisterType<CreateLicencePath>()
                   .As<IPersistentLicensePathProvider>()
                   .SingleInstance();

            builder.RegisterInstance(parts.Fingerprint ?? new DesktopSystemFingerprintProvider())
                   .As<ISystemFingerprintProvider>();
            builder.RegisterInstance(activationSettings)
                   .As<ILicenseActivationSettings>();
            // The activated key is read through a delegate, so each read sees whatever the
            // activator last saved rather than a value captured here.
            builder.RegisterInstance(new ProductKeyReader(
                    new ProductKeyReaderConfig
                    {
                        GetActivatedProductKeyFunc = activationSettings.GetActivatedProductKey,
                        PolicyNamespace = PolicyNamespace
                    },
                    _policyKeys))
                   .As<IProductKeyReader>();
            // The product check ignores case, so "Lornetec-Create" passes as well as
            // "lornetec-create".
            builder.RegisterInstance(new OfflineLicenseValidatorConfig
                   {
                       IsValidProduct = name =>
                           string.Equals(name, ProductName, StringComparison.OrdinalIgnoreCase)
                   });
            builder.RegisterInstance(new LicenseActivatorConfig
                   {
                       ManagedKeysReplace = _ => true
                   });

            // Optional overrides: each falls back to the SDK's registration.
            if (parts.Http is { } http)
                builder.RegisterInstance(http).As<IHttpClientProvider>();
            // ExternallyOwned stops the container disposing the caller's wrapper; the caller keeps
            // ownership of it.
            if (parts.Signatures is { } signatures)
                builder.RegisterInstance(signatures).As<IEncryptionWrapper>().ExternallyOwned();
            if (parts.LicenceFile is { } licenceFile)
                builder.RegisterInstance(licenceFile).As<ILicenseStore>();
            // The clock is registered only when one is given. Otherwise the SDK's own registration
            // stands, while _clock falls back to TimeProvider.System.
            if (parts.Clock is { } clock)
                builder.RegisterInstance(clock).As<TimeProvider>();

            IContainer container = builder.Build();
            _activator = container.Resolve<LicenseActivator>();
            _validator = container.Resolve<IOfflineLicenseValidator>();
            _events = container.Resolve<ILicenseEvents>();
            _daily = container.Resolve<DailyLicenseCheck>();
            // This subscribes only after every resolve has succeeded, so a constructor that throws
            // leaves no handler attached.
            _events.Changed += OnLicenceChanged;
        }

        /// <summary>
        /// Fired after every change to the licence state, from whichever
        /// thread made it.
        /// </summary>
        public event Action? Changed;

        /// <summary>
        /// Begins the startup checks without waiting for them.
        /// </summary>
        public void Start()
        {
            // The checks run on the thread pool so that host startup never waits on the activation
            // server. Started is replaced on each call.
            Started = Task.Run(StartAsync);
        }

        /// <summary>The task that performs the startup checks. Tests await it.</summary>
        internal Task Started { get; private set; } = Task.CompletedTask;

        /// <summary>
        /// Validates and renews according to policy, then starts the daily
        /// licence check.
        /// </summary>
        private async Task StartAsync()
        {
            try
            {
                // The policy flag is read first, so the Changed raised at the end reports
                // KeyFromPolicy as well as the licence.
                this.ReadPolicy();
                _activator.OnStartup();

                LicenseSnapshot validation = _validator.Validate();
                // A licence that does not validate is passed the never-validated trigger. A valid
                // one gets only the days-since-validation trigger.
                bool needsRenewal = validation.Status != LicenseStatus.Valid;
                LicenseRenewalResult renewal = await _activator
                    .RenewIfDue(needsRenewal
                        ? LicenseRenewalTrigger.LastValidationNeverSet
                        : LicenseRenewalTrigger.LastValidationDaysAgo)
                    .ConfigureAwait(false);

                // Validated again because the renewal may have replaced the licence read above.
                LicenseSnapshot status = _validator.Validate();
                Log.Info(status.Status == LicenseStatus.Valid
                    ? $"Licensed to {status.CustomerName} until {status.ExpiresOnUtc:u}"
                      + (status.IsTrial ? ", a trial" : string.Empty) + "."
                    : $"Not licensed ({status.Status}, {renewal.Outcome}); " +
                      "Create's routes stay closed until activation.");
            }
            catch (Exception ex)
            {
                // The host keeps running; a phone-home failure is never a crash.
                Log.Error("The licence check at start failed.", ex);
            }
            finally
            {
                // Cleared in finally so that Initializing never stays true after a failed check,
                // and listeners hear about the end either way.
                _initializing = false;
                this.Changed?.Invoke();
            }

            // Separate from the startup check so that the daily check starts
            // even when the first check failed.
            try { _daily.Start(); }
            catch (Exception ex)
            {
                Log.Error("The daily licence check did not start.", ex);
            }
        }

        /// <summary>True until the startup check has finished.</summary>
        public bool Initializing => _initializing;

        /// <inheritdoc />
        public CreateLicenceStatus Status
        {
            get
            {
                // The licence is validated on every read, with no caching, so each call reflects
                // the current file and clock.
                LicenseSnapshot snapshot = _validator.Validate();
                bool valid = snapshot.Status == LicenseStatus.Valid;
                // An expired licence still carries an expiry date. Its type and key mask are then
                // shown even though it is not valid.
                bool hasLicence = valid || snapshot.ExpiresOnUtc is not null;

                // DaysRemaining rounds up: 1.2 days left gives 2, and 0.1 gives 1. A non-empty
                // trial setting is taken to mean a renewal failed before.
                return new CreateLicenceStatus(
                    Licensed: valid,
                    LicensedTo: valid ? snapshot.CustomerName : null,
                    DaysRemaining: valid && snapshot.ExpiresOnUtc is { } expires
                        ? (int)Math.Ceiling((expires - DateTimeProvider.UtcNow).TotalDays)
                        : null,
                    IsTrial: valid && snapshot.IsTrial,
                    ExpiresOn: snapshot.ExpiresOnUtc is { } expiresUtc
                        ? new DateTimeOffset(DateTime.SpecifyKind(expiresUtc, DateTimeKind.Utc))
                        : null,
                    Expired: snapshot.Status == LicenseStatus.Expired,
                    KeyFromPolicy: _keyFromPolicy,
                    LicenceType: hasLicence ? snapshot.LicenseType : null,
                    ProductKey: hasLicence ? snapshot.MaskedProductKey : null,
                    TrialUsed:
                        !string.IsNullOrEmpty(_settings.GetTrialSettingForProductId(ProductName)));
            }
        }

        /// <summary>
        /// The key without surrounding whitespace and without a leading
        /// product modifier ("lornetec-create:").
        /// </summary>
        public static string NormalisedKey(string productKey)
        {
            // A null key throws here. " Lornetec-Create: ABC " becomes "ABC", because the modifier
            // match ignores case and the remainder is trimmed again.
            string trimmed = productKey.Trim();
            const string modifier = ProductName + ":";
            return trimmed.StartsWith(modifier, StringComparison.OrdinalIgnoreCase)
                ? trimmed.Substring(modifier.Length).Trim()
                : trimmed;
        }

        /// <inheritdoc />
        public async Task<CreateActivationResult> ActivateAsync(string productKey)
        {
            ActivationResponse? response = await _activator
                .Activate(NormalisedKey(productKey), ProductKeyOrigin.ManagedString)
                .ConfigureAwait(false);

            // Status is read after the call, so both outcomes carry the state the activation left
            // behind. A null response maps to "other" with the default message.
            return response is { IsSuccess: true }
                ? new CreateActivationResult(Status, null, null)
                : new CreateActivationResult(
                    Status,
                    ErrorCode(response),
                    response?.FriendlyErrorMessage ?? "The product key was not accepted.");
        }

        /// <inheritdoc />
        public async Task<CreateLicenceStatus> RefreshAsync()
        {
            // Unlike the renewal before refusing, exceptions from here reach the caller.
            this.ReadPolicy();
            await _activator.RenewIfDue(LicenseRenewalTrigger.Manual).ConfigureAwait(false);
            return Status;
        }

        /// <inheritdoc />
        /// <remarks>
        /// One request that finds the licence lapsed runs a single renewal
        /// and waits for it.  Requests arriving while that renewal runs wait
        /// on the same task rather than starting their own.  One that arrives
        /// within <see cref="RenewalInterval"/> of the last renewal gets the
        /// current status at once.
        /// </remarks>
        public Task<CreateLicenceStatus> RenewBeforeRefusingAsync()
        {
            lock (_renewalLock)
            {
                Task<CreateLicenceStatus>? running = _renewal;
                // Requests arriving while a renewal runs share its task and its outcome.
                if (running is not null && !running.IsCompleted)
                {
                    return running;
                }

                DateTimeOffset now = _clock.GetUtcNow();
                // _renewalAsked starts at DateTimeOffset's default, so the first request always
                // renews. If a renewal was asked at 10:00:00, a request at 10:00:40 gets the
                // status as it is, and one at 10:01:00 renews again.
                if (now - _renewalAsked < RenewalInterval)
                {
                    return Task.FromResult(Status);
                }
                // The stamp is set when a renewal starts, not when it ends. A renewal that
                // outlasts the interval is therefore followed by another on the next request after
                // it completes.
                _renewalAsked = now;

                // The task is stored before the lock is released, so the next request finds it.
                // Its code up to the first await, including ReadPolicy, runs while the lock is
                // held.
                return _renewal = RenewForUserAsync();
            }
        }

        /// <summary>
        /// Renews after a failed validation, then reads the result back.
        /// </summary>
        private async Task<CreateLicenceStatus> RenewForUserAsync()
        {
            try
            {
                this.ReadPolicy();
                await _activator.RenewIfDue(LicenseRenewalTrigger.OnValidationFailure).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A phone-home failure is not a crash: the reader gets the
                // current status.
                Log.Warn("The licence renewal before refusing a request failed.", ex);
            }
            // Reached on success and on failure, so waiting requests always receive a status
            // rather than an exception.
            return Status;
        }

        /// <inheritdoc />
        public CreateLicenceStatus Deactivate()
        {
            // Blocks the calling thread until deactivation completes.
            _activator.Deactivate().GetAwaiter().GetResult();
            return Status;
        }

        /// <summary>
        /// Records whether the product key policy holds a key.
        /// </summary>
        private void ReadPolicy()
        {
            try
            {
                // True only when the policy holds at least one key. On a read failure the previous
                // value is kept.
                _keyFromPolicy = _policyKeys.ReadPolicyKeys(PolicyNamespace).Any();
            }
            catch (Exception ex)
            {
                Log.Warn("The product key policy could not be read.", ex);
            }
        }

        /// <summary>
        /// Passes a licence change to the listeners.  Invoked on whichever
        /// thread made it, and never allowed to fail it.
        /// </summary>
        private void OnLicenceChanged(object? sender, LicenseSnapshot licence)
        {
            // A failing listener is logged and swallowed, so it never breaks the SDK code that
            // changed the licence.
            try { this.Changed?.Invoke(); }
            catch (Exception ex) { Log.Warn("A licence change listener failed.", ex); }
        }

        /// <summary>
        /// The server's error as a short code for the status page.
        /// </summary>
        private static string ErrorCode(ActivationResponse? response) => response?.ErrorType switch
        {
            ActivationErrorType.CouldNotConnect => "couldNotConnect",
            ActivationErrorType.TooMuchConnectionAttempts => "tooMany",
            ActivationErrorType.LicenseKeyRecordNotFound => "notFound",
            ActivationErrorType.LicenseKeyUnauthorisedForProduct => "productMismatch",
            ActivationErrorType.LicenseExpired => "expired",
            _ => "other"
        };

        /// <inheritdoc />
        public void Dispose()
        {
            // Unsubscribed first, so no Changed is raised while the daily check is being torn
            // down.
            _events.Changed -= OnLicenceChanged;

            // Stops the daily licence check.
            _daily.Dispose();
        }
    }
}
