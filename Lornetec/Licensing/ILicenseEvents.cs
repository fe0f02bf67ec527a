namespace Lornetec.Licensing;

/// <summary>Tells listeners the licence changed, with the new reading.</summary>
public interface ILicenseEvents
{
    event EventHandler<LicenseSnapshot> Changed;
}
