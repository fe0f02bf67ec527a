// Stand-in for Aspose.Words (a paid library no registry serves here), for LegacyWordFiles: tells a file's format
// from its first bytes alone (an OLE compound file is taken for .doc, "{\rtf" for RTF). It cannot see a password.
namespace Aspose.Words;

public static class FileFormatUtil
{
    private static readonly byte[] CompoundFile = [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1];

    public static FileFormatInfo DetectFileFormat(Stream stream)
    {
        var start = new byte[8];
        var read = stream.ReadAtLeast(start, start.Length, throwOnEndOfStream: false);
        var format = read == 8 && start.AsSpan().SequenceEqual(CompoundFile) ? LoadFormat.Doc
            : read >= 5 && start.AsSpan(0, 5).SequenceEqual("{\\rtf"u8) ? LoadFormat.Rtf
            : LoadFormat.Unknown;
        return new FileFormatInfo(format, false);
    }
}

public sealed class FileFormatInfo(LoadFormat loadFormat, bool isEncrypted)
{
    public LoadFormat LoadFormat { get; } = loadFormat;
    public bool IsEncrypted { get; } = isEncrypted;
}

public enum LoadFormat
{
    Unknown,
    Doc,
    Dot,
    Rtf,
}

public enum SaveFormat
{
    Docx,
    Docm,
    Dotx,
    Dotm,
}
