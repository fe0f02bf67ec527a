/*
 * Runs a timer on the injected clock that first fires one day after Start and then daily. Each
 * tick validates the stored licence offline, picks a renewal trigger from that reading and asks
 * the activator to renew if due. It then raises the licence event with a fresh validation, since
 * renewal may have replaced the stored licence. Errors inside a tick are logged and swallowed.
 * Dispose stops the timer, and a later Start creates a new one.
 */
using Lornetec.Licensing.Validation;
using log4net;

namespace Lornetec.Licensing.Activation.Activator;

/// <summary>
/// Once a day: renews the licence when it is due, or at once when it no longer validates, and
/// tells listeners the result.
/// </summary>
public sealed class DailyLicenseCheck : IDisposable
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(DailyLicenseCheck));

    private static readonly TimeSpan Period = TimeSpan.FromDays(1);

    private readonly LicenseActivator _activator;
    private readonly IOfflineLicenseValidator _validator;
    private readonly ILicenseEvents _events;
    private readonly TimeProvider _clock;
    private ITimer? _timer;

    public DailyLicenseCheck(LicenseActivator activator, IOfflineLicenseValidator validator, ILicenseEvents events, TimeProvider clock)
    {
        _activator = activator;
        _validator = validator;
        _events = events;
        _clock = clock;
    }

    /// <summary>
    /// The ??= makes a repeated Start do nothing while a timer exists. The task is discarded, so
    /// CheckAsync has to catch its own exceptions.
    /// </summary>
    public void Start() => _timer ??= _clock.CreateTimer(_ => _ = CheckAsync(), null, Period, Period);

    private async Task CheckAsync()
    {
        try
        {
            // A valid licence renews only once a day has passed since the last validation; any
            // other status renews now.
            LicenseRenewalTrigger trigger = _validator.Validate().Status == LicenseStatus.Valid
                ? LicenseRenewalTrigger.LastValidationDaysAgo
                : LicenseRenewalTrigger.OnValidationFailure;
            await _activator.RenewIfDue(trigger).ConfigureAwait(false);
            _events.Raise(_validator.Validate());
        }
        catch (Exception exception)
        {
            Log.Error("The daily licence check failed.", exception);
        }
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
    }
}
