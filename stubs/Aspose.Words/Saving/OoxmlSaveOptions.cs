// Stand-in for Aspose.Words (a paid library no registry serves here), for LegacyWordFiles: how a document saves to
// an Office Open XML format.
namespace Aspose.Words.Saving;

public abstract class SaveOptions
{
    public bool UpdateLastSavedTimeProperty { get; set; }
    public bool UpdateCreatedTimeProperty { get; set; }
    public bool UpdateLastPrintedProperty { get; set; }
}

public sealed class OoxmlSaveOptions : SaveOptions
{
    public OoxmlSaveOptions(SaveFormat saveFormat)
    {
    }
}
