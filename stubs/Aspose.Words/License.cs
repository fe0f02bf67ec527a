// Stand-in for Aspose.Words (a paid library no registry serves here), for LegacyWordFiles. The stand-in converts
// nothing and has no licensed mode: SetLicense reads no licence and changes nothing.
namespace Aspose.Words;

public sealed class License
{
    public void SetLicense(Stream stream)
    {
    }
}
