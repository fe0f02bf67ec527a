using Aspose.Words.Loading;
using Aspose.Words.Saving;
using Lornetec.ThirdParty.License;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Lifting the legacy Word formats into the modern ones, so that everything behind the door
/// answers in the format the people using it write their templates in.
/// </summary>
public static class LegacyWordFiles
{
    /// <summary>
    /// Sets the Aspose.Words licence once, before the first document is loaded.
    /// </summary>
    private static readonly Lazy<bool> Licensed = new(() =>
    {
        using MemoryStream stream = new LicenseRepository(new WordsOnly()).GetWordsLicense();
        // Lazy's default mode runs this once even under concurrent first calls. If it throws, the
        // same exception is rethrown on every later access.
        new Aspose.Words.License().SetLicense(stream);
        return true;
    });

    /// <summary>
    /// Whether the bytes are an old binary Word file named <c>.doc</c> or <c>.dot</c>, or an RTF
    /// file, either of which is converted before it is read.
    /// </summary>
    public static bool Converts(string fileName, byte[] bytes) =>
        VbaCompoundFile.HasMagic(bytes)
            && (Path.GetExtension(fileName).ToLowerInvariant() is ".doc" or ".dot")
        || bytes.Length > 5
            && bytes[0] == '{' && bytes[1] == '\\' && bytes[2] == 'r' && bytes[3] == 't' && bytes[4] == 'f';

    /// <summary>
    /// Converts the file to Word's own format, keeping its name and its contents.
    /// </summary>
    /// <remarks>
    /// A template (read as one, or named <c>.dot</c>) comes out as <c>.dotx</c>, or <c>.dotm</c>
    /// where it carries macros; anything else comes out as <c>.docx</c>, or <c>.docm</c> where it
    /// carries macros.
    /// </remarks>
    /// <exception cref="InvalidDataException">
    /// The file is locked with a password, or it cannot be read.
    /// </exception>
    public static (string FileName, byte[] Bytes) ToWord(string fileName, byte[] bytes)
    {
        // The licence has to be set before the first document is loaded.
        _ = Licensed.Value;

        using MemoryStream source = new(bytes, false);
        Aspose.Words.FileFormatInfo format;
        Aspose.Words.Document document;
        try
        {
            // Detection reads from the stream, so the position is put back to 0 before the
            // document is loaded.
            format = Aspose.Words.FileFormatUtil.DetectFileFormat(source);
            if (format.IsEncrypted)
            {
                // The catch filter lets this exception through as it is, so the password message
                // reaches the caller unwrapped.
                throw new InvalidDataException(
                    "it is locked with a password: open it in Word, remove the password, save it, and add it again");
            }

            source.Position = 0;
            // Linked external resources are skipped rather than fetched while loading.
            document = new(source, new()
            {
                ResourceLoadingCallback = new NothingFetched(),
            });
        }
        catch (Exception exception) when (exception is not (InvalidDataException or OutOfMemoryException))
        {
            // Any other failure except running out of memory is wrapped, with its own message, as
            // unreadable.
            throw new InvalidDataException($"it could not be read ({exception.Message})", exception);
        }

        // A template is one detected as .dot or named .dot in any case. "Letter.dot" with macros
        // becomes "Letter.dotm", and "Letter.rtf" becomes "Letter.docx".
        bool template = format.LoadFormat is Aspose.Words.LoadFormat.Dot
            || Path.GetExtension(fileName).Equals(".dot", StringComparison.OrdinalIgnoreCase);
        (Aspose.Words.SaveFormat save, string extension) = template
            ? (document.HasMacros
                ? (Aspose.Words.SaveFormat.Dotm, ".dotm")
                : (Aspose.Words.SaveFormat.Dotx, ".dotx"))
            : (document.HasMacros
                ? (Aspose.Words.SaveFormat.Docm, ".docm")
                : (Aspose.Words.SaveFormat.Docx, ".docx"));

        using MemoryStream destination = new();
        // The created, last-saved and last-printed properties are not set to the time of the
        // conversion.
        document.Save(destination, new Aspose.Words.Saving.OoxmlSaveOptions(save)
        {
            UpdateLastSavedTimeProperty = false,
            UpdateCreatedTimeProperty = false,
            UpdateLastPrintedProperty = false,
        });
        return (Path.ChangeExtension(fileName, extension), destination.ToArray());
    }

    /// <summary>Grants the Aspose.Words licence and no other.</summary>
    private sealed class WordsOnly : IThirdPartyLicenseAccessControl
    {
        /// <summary>
        /// Only the Words licence is granted. Every other product answers false.
        /// </summary>
        public bool CanUseAsposeCellsLicense() => false;
        public bool CanUseAsposeSlidesLicense() => false;
        public bool CanUseAsposeWordsLicense() => true;
        public bool CanUseApryseLicense() => false;
        public bool CanUseTungstenLicense() => false;
    }

    /// <summary>Skips every external resource without fetching it.</summary>
    private sealed class NothingFetched : Aspose.Words.Loading.IResourceLoadingCallback
    {
        /// <summary>
        /// Every resource is answered with Skip, whatever it is.
        /// </summary>
        public Aspose.Words.Loading.ResourceLoadingAction ResourceLoading(Aspose.Words.Loading.ResourceLoadingArgs args) =>
            Aspose.Words.Loading.ResourceLoadingAction.Skip;
    }
}
