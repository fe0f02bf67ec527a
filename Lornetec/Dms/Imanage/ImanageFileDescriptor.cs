namespace Lornetec.Dms.Imanage;

/// <summary>One document (optionally one version of it) in a library, with the file name it was filed from.</summary>
public sealed record ImanageFileDescriptor(string OriginalFileName, string Library, long DocumentId, long? Version, string? Extension)
{
    /// <summary>The descriptor of a document a REST answer named.</summary>
    public static ImanageFileDescriptor FromRestDocument(string originalFileName, string library, long documentId, long? version, string? extension) =>
        new(originalFileName, library, documentId, version, extension);
}
