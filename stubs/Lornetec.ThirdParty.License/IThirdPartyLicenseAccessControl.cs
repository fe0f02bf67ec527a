// Stand-in for the maker's Lornetec.ThirdParty.License: which third-party licences a caller may have handed to it.
namespace Lornetec.ThirdParty.License;

public interface IThirdPartyLicenseAccessControl
{
    bool CanUseAsposeCellsLicense();
    bool CanUseAsposeSlidesLicense();
    bool CanUseAsposeWordsLicense();
    bool CanUseApryseLicense();
    bool CanUseTungstenLicense();
}
