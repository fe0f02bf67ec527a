using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>What Create takes as a Word file, and how it opens one.</summary>
public static class WordFile
{
    private static readonly string[] Extensions = [".docx", ".dotx", ".docm", ".dotm"];

    /// <summary>Opening settings for every Word file Create reads: markup-compatibility content is processed the way
    /// current Word writes it, so alternate content from newer versions reads as its fallback.</summary>
    public static OpenSettings Settings => new()
    {
        MarkupCompatibilityProcessSettings = new MarkupCompatibilityProcessSettings(
            MarkupCompatibilityProcessMode.ProcessAllParts, FileFormatVersions.Microsoft365),
    };

    /// <summary>Whether a file is a Word document or template: a Word file name (or none, as the pane's Word file comes)
    /// and a zip package's first bytes.</summary>
    public static bool Is(string? fileName, ReadOnlySpan<byte> head) =>
        (string.IsNullOrEmpty(fileName) || Extensions.Contains(Path.GetExtension(fileName), StringComparer.OrdinalIgnoreCase))
        && head.StartsWith("PK\u0003\u0004"u8);

    /// <summary>Whether a failure opening or reading a file means it is not a readable Word file, rather than a fault of Create's.</summary>
    public static bool Unreadable(Exception failure) =>
        failure is OpenXmlPackageException or InvalidDataException or FileFormatException or XmlException or NotSupportedException;
}
