namespace Lornetec.Licensing.Validation;

/// <summary>Reads the stored licence and checks it without asking the server.</summary>
public interface IOfflineLicenseValidator
{
    LicenseSnapshot Validate();
}
