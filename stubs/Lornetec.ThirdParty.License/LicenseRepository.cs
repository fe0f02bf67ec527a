// Stand-in for the maker's Lornetec.ThirdParty.License, which hands third-party libraries their licences. The
// stand-in holds no licence text or key: what it hands is empty.
namespace Lornetec.ThirdParty.License;

public sealed class LicenseRepository(IThirdPartyLicenseAccessControl access)
{
    /// <summary>The Aspose.Words licence, for a caller the access control lets have it.</summary>
    public MemoryStream GetWordsLicense() =>
        access.CanUseAsposeWordsLicense()
            ? new MemoryStream([], false)
            : throw new UnauthorizedAccessException("This caller may not use the Aspose.Words licence.");
}
