namespace Lornetec.Licensing;

/// <summary>The SDK's one place that raises <see cref="ILicenseEvents.Changed"/>.</summary>
public sealed class LicenseEvents : ILicenseEvents
{
    public event EventHandler<LicenseSnapshot>? Changed;

    public void Raise(LicenseSnapshot licence) => Changed?.Invoke(this, licence);
}
