// Stand-in for Microsoft.Office.Interop.Word, Word's COM interop assembly (not served here).
// Only the members WellaNor.App calls, in the shapes the interop assembly gives them: interfaces
// over Word's COM objects. Nothing here talks to Word; with the real assembly in its place the
// same calls reach a running Word.
using System.Collections;

namespace Microsoft.Office.Interop.Word;

public delegate void ApplicationEvents4_DocumentBeforeSaveEventHandler(Document Doc, ref bool SaveAsUI, ref bool Cancel);

public delegate void ApplicationEvents4_DocumentBeforePrintEventHandler(Document Doc, ref bool Cancel);

/// <summary>Word itself (Word.Application).</summary>
public interface Application
{
    Documents Documents { get; }

    /// <summary>The number of print jobs Word is still spooling in the background.</summary>
    int BackgroundPrintingStatus { get; }

    event ApplicationEvents4_DocumentBeforeSaveEventHandler DocumentBeforeSave;
    event ApplicationEvents4_DocumentBeforePrintEventHandler DocumentBeforePrint;

    void Quit(object? SaveChanges = null, object? OriginalFormat = null, object? RouteDocument = null);
}

/// <summary>The documents open in Word.</summary>
public interface Documents : IEnumerable
{
    Document Open(object FileName, object? ConfirmConversions = null, object? ReadOnly = null,
        object? AddToRecentFiles = null, object? PasswordDocument = null, object? PasswordTemplate = null,
        object? Revert = null, object? WritePasswordDocument = null, object? WritePasswordTemplate = null,
        object? Format = null, object? Encoding = null, object? Visible = null);
}

public interface Document
{
    string FullName { get; }
    bool Saved { get; set; }
    bool TrackRevisions { get; set; }
    StoryRanges StoryRanges { get; }

    /// <summary>A DocumentProperties collection, reached late-bound.</summary>
    object CustomDocumentProperties { get; }

    CustomXMLParts CustomXMLParts { get; }
    Window ActiveWindow { get; }

    void Close(object? SaveChanges = null, object? OriginalFormat = null, object? RouteDocument = null);
}

public interface StoryRanges : IEnumerable;

public interface Range
{
    string Text { get; set; }
    Range NextStoryRange { get; }
    ContentControls ContentControls { get; }
    Font Font { get; }
}

public interface Font
{
    int Hidden { get; set; }
}

public interface ContentControls : IEnumerable;

public interface ContentControl
{
    string Tag { get; set; }
    Range Range { get; }
    bool LockContents { get; set; }
}

/// <summary>Office's CustomXMLParts, as Word hands it out.</summary>
public interface CustomXMLParts : IEnumerable
{
    CustomXMLParts SelectByNamespace(string NamespaceURI);
}

public interface Window
{
    Pane ActivePane { get; }
}

public interface Pane
{
    Pages Pages { get; }
}

public interface Pages
{
    Page this[int Index] { get; }
}

public interface Page
{
    /// <summary>The page drawn as an enhanced metafile.</summary>
    object EnhMetaFileBits { get; }
}
