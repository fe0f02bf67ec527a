// Stand-in for Aspose.Words (a paid library no registry serves here), for LegacyWordFiles. The stand-in reads no
// Word file: loading fails as it does for a file that cannot be read, so the caller's own error path answers.
using Aspose.Words.Loading;
using Aspose.Words.Saving;

namespace Aspose.Words;

public sealed class Document
{
    public Document(Stream stream, LoadOptions loadOptions)
    {
        throw new FileCorruptedException("The document cannot be loaded: this build has no converter for old Word files.");
    }

    public bool HasMacros => throw new NotSupportedException();

    public void Save(Stream stream, SaveOptions saveOptions) => throw new NotSupportedException();
}

/// <summary>What loading throws for a file it cannot read.</summary>
public sealed class FileCorruptedException(string message) : Exception(message);
