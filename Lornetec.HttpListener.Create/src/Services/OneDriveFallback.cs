using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Sources;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>What it means that a filing had to put the document in the organiser's own OneDrive.</summary>
public static class OneDriveFallback
{
    /// <summary>No matter was given at all to file the document to.</summary>
    public const string NoMatter = "noMatter";

    /// <summary>The matter has no SharePoint folder in the matter list.</summary>
    public const string NoFolder = "noFolder";

    /// <summary>Why the document went to the organiser's OneDrive: no matter, or a matter with no folder.</summary>
    public static string Reason(MatterRecord? matter) => matter is null ? NoMatter : NoFolder;

    /// <summary>
    /// Whether the organiser's own OneDrive may receive the document at all: yes, unless the
    /// firm's filing setting turns it off.
    /// </summary>
    public static bool Allowed(ICreateSettings settings) =>
        settings.SourceOf("filing.oneDrive") is SettingSource.BuildDefault or SettingSource.Firm
            ? !string.Equals(
                settings.Get("filing.oneDrive")?.Trim(),
                "off",
                StringComparison.OrdinalIgnoreCase)
            : true;

    /// <summary>The message when a document cannot be sent until the organiser chooses a matter.</summary>
    public static string Refused(MatterRecord? matter) => matter is null
        ? "Not filed: choose a matter first. Your firm does not file documents to your own OneDrive. " +
          "The document is still open in Word."
        : "Not filed: matter " + matter.Number + " has no SharePoint folder in your firm's matter " +
          "list, and your firm does not file documents to your own OneDrive. Ask whoever keeps the " +
          "matter list to add the folder, then file again. The document is still open in Word.";

    /// <summary>The notice on the card for a document that was filed to the organiser's OneDrive.</summary>
    public static string Notice(MatterRecord? matter) => matter is null
        ? "No matter was chosen."
        : "Matter " + matter.Number + " has no SharePoint folder in your firm's matter list, so it " +
          "isn't in the matter's folder. Move it if it belongs with the matter, and ask whoever " +
          "keeps the matter list to add the folder.";
}
