namespace Lornetec.Licensing.Store;

/// <summary>Keeps the activated licence between runs.</summary>
public interface ILicenseStore
{
    /// <summary>The stored licence, or null when there is none or it can't be read.</summary>
    StoredLicense? Load();

    void Save(StoredLicense licence);

    void Delete();
}
