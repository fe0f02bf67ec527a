namespace Lornetec.Licensing.Store;

/// <summary>Where the licence file is kept.</summary>
public interface IPersistentLicensePathProvider
{
    string GetPath();
}
