namespace Lornetec.Licensing;

/// <summary>Tells listeners the licence changed, with the new reading.</summary>
public interface ILicenseEvents
{
    event EventHandler<LicenseSnapshot> Changed;

    /// <summary>Raises <see cref="Changed"/>; the SDK calls it after every change it makes.</summary>
    void Raise(LicenseSnapshot licence);
}
